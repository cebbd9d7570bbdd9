/*
 * Maps MaquinaSmartPOS: a required serial number, an optional activation code, an active flag and
 * a required acquirer link, plus a set of parameter rows keyed by the machine's id.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class MaquinaSmartPOSMap : ClassMap<MaquinaSmartPOS>
    {
        public MaquinaSmartPOSMap()
        {
            Table("MAQUINA_SMART_POS");

            Id(x => x.Id, "MAQUINA_SMART_POS_ID").UnsavedValue(0).GeneratedBy.Assigned();
            Map(x => x.NumeroSerie, "NUM_SERIE").Length(60).Not.Nullable();
            Map(x => x.CodigoAtivacao, "CODIGO_ATIVACAO").Length(64);
            Map(x => x.Ativo, "ATIVO").Not.Nullable();
            References(x => x.Adquirente, "REDE_ADMINISTRADORA_CARTAO_ID").ForeignKey("FK_MAQUINA_SMART_POS_REDE_AC").Not.Nullable();
            // The set uses MAQUINA_SMART_POS_ID, the same column that
            // ValorParametroMaquinaSmartPOSMap references. Because the set is not Inverse,
            // NHibernate also writes that key from this side, and with no cascade each row must be
            // saved separately.
            HasMany(x => x.Parametros).KeyColumn("MAQUINA_SMART_POS_ID").AsSet();
        }
    }
}
