/*
 * Maps Conveniado as the subclass with discriminator value 4, keeping its own Matricula and
 * Conveniador reference in CONVENIADO, joined to the parent row on PESSOA_ID.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ConveniadoMap : SubclassMap<Conveniado>
    {
        public ConveniadoMap()
        {
            DiscriminatorValue(4);
            Join("CONVENIADO", j =>
            {
                j.KeyColumn("PESSOA_ID");
                j.Map(x => x.Matricula, "MATRICULA");
                j.References(x => x.Conveniador, "CONVENIADOR_ID").ForeignKey("FK_CONVENIADO_CONVENIADOR");
            });
        }
    }
}
