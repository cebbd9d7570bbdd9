/*
 * Maps PerfilEmpresa to PERFIL_EMPRESA_VALOR as a plain row of PerfilId and a value of up to 40
 * characters.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class PerfilEmpresaMap : ClassMap<PerfilEmpresa>
    {
        public PerfilEmpresaMap()
        {
            Table("PERFIL_EMPRESA_VALOR");

            Id(x => x.Id, "PERFIL_EMPRESA_VALOR_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_PERFIL_EMPRESA_VALOR_ID");

            // PerfilId is stored as a bare column rather than a mapped reference, so no foreign
            // key is declared for it.
            Map(x => x.PerfilId, "PERFIL_ID");
            Map(x => x.Valor, "VALOR").Length(40);
        }
    }
}
