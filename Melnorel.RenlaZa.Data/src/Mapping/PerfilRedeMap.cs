/*
 * Maps PerfilRede to PERFIL_REDE_VALOR in the same shape as PerfilEmpresaMap: a sequence key, a
 * PerfilId column and a 40-character value.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class PerfilRedeMap : ClassMap<PerfilRede>
    {
        public PerfilRedeMap()
        {
            Table("PERFIL_REDE_VALOR");

            Id(x => x.Id, "PERFIL_REDE_VALOR_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_PERFIL_REDE_VALOR_ID");

            Map(x => x.PerfilId, "PERFIL_ID");
            Map(x => x.Valor, "VALOR").Length(40);
        }
    }
}
