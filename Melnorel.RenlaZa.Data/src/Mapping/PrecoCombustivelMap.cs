/*
 * Maps a fuel price entry to PRECO_COMBUSTIVEL for a movement date and shift. It holds cost, sale
 * prices, ICMS and commission figures, replication fields and an optional fuel link.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class PrecoCombustivelMap : ClassMap<PrecoCombustivel>
    {
        public PrecoCombustivelMap()
        {
            Table("PRECO_COMBUSTIVEL");

            // The flag is read once, when this map is built, so it must hold its final value
            // before the mapping is configured. When it is true the code must assign ids itself;
            // otherwise they come from the GEN_PRECO_COMBUSTIVEL_ID sequence.
            if (CacheDados.UFAdotaPAFECF)
                Id(x => x.Id, "PRECO_COMBUSTIVEL_ID").UnsavedValue(0).GeneratedBy.Assigned();
            else
                Id(x => x.Id, "PRECO_COMBUSTIVEL_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_PRECO_COMBUSTIVEL_ID");

            Map(x => x.DataMovimento, "DAT_MOVIMENTO").Not.Nullable();
            Map(x => x.Turno, "TURNO_ID").Not.Nullable();
            Map(x => x.PrecoCusto, "PRC_CUSTO");
            Map(x => x.PrecoVendaVista, "PRC_VEN_VISTA");
            Map(x => x.PrecoVendaPrazo, "PRC_VEN_PRAZO");
            Map(x => x.PrecoVendaPromocao, "PRC_VEN_PROMOCAO");
            Map(x => x.PercentualICMS, "PER_ICMS");
            Map(x => x.ValorComissao, "VAL_COMISSAO");
            Map(x => x.PercentualComissao, "PER_COMISSAO");
            Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");
            Map(x => x.PFWinId, "PFWIN_ID").Index("IDX_PRECO_COMB_PFWIN_ID");
            Map(x => x.ImpedirReplicacao, "IMPEDIR_REPLICACAO");
            Map(x => x.CadastradoPDV, "CADASTRADO_PDV");
            Map(x => x.ContadorControleReplicacao, "CONTADOR_CONTROLE_REPLICACAO");

            References(x => x.Combustivel, "COMBUSTIVEL_ID").Nullable().ForeignKey("FK_PRECO_COMBUSTIVEL_COMB");
        }
    }
}
