/*
 * Maps Conveniado as a subclass in a discriminated hierarchy, selected by the
 * Pessoa.TipoDependencia.Conveniado value. Its MATRICULA column and Conveniador link live in a
 * CONVENIADO table joined on PESSOA_ID.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ConveniadoMap : SubclassMap<Conveniado>
    {
        public ConveniadoMap()
        {
            DiscriminatorValue((int)Pessoa.TipoDependencia.Conveniado);
            Join("CONVENIADO", j =>
            {
                j.KeyColumn("PESSOA_ID");
                j.Map(x => x.Matricula, "MATRICULA");
                j.References(x => x.Conveniador, "CONVENIADOR_ID").ForeignKey("FK_CONVENIADO_CONVENIADOR");
            });
        }
    }
}
