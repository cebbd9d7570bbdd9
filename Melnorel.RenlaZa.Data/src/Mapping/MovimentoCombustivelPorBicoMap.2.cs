/*
 * Maps MovimentoCombustivelPorBico onto MOV_COMBUST_BICO with a key from a sequence, a many-to-one
 * link to Bico, and per-date, per-shift counter columns. Each counter is stored as given, and the
 * mapping derives none of them from the others.
 */
#region using

using FluentNHibernate.Mapping;

#endregion using

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class MovimentoCombustivelPorBicoMap : ClassMap<MovimentoCombustivelPorBico>
    {
        public MovimentoCombustivelPorBicoMap()
        {
            Table("MOV_COMBUST_BICO");

            Id(x => x.Id, "MOV_COMBUST_BICO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_MOV_COMBUST_BICO_ID");

            References(x => x.Bico, "BICO_ID").ForeignKey("FK_MOV_COMBUST_BICO_BICO");
            Map(x => x.DataMovimento, "DATA_MOV");
            Map(x => x.TurnoMovimento, "TURNO_MOV");
            // Both encerrante readings are stored separately; the mapping does not compute or
            // check the difference between them.
            Map(x => x.EncerranteFinalTurnoAnterior, "ENCERRANTE_FINAL_TURNO_ANT");
            Map(x => x.EncerranteFinal, "ENCERRANTE_FINAL");
            Map(x => x.TotalAfericoes, "QTD_AFERICOES");
            Map(x => x.QuantidadeVariacaoPorManutencao, "QTD_VARIACAO_MANUT");
            Map(x => x.QuantidadeTotalVendidaSemAutomacao, "QTD_VENDIDA_SEM_AUTOMACAO");
            Map(x => x.CaixaAberto, "CAIXA_ABERTO");
            Map(x => x.PFWinId, "PFWIN_ID");
            Map(x => x.DataHoraUltimaAtualizacao, "DAT_HORA_ULT_ATUALIZACAO");
            // TipoCriacaoLinhaNumerico is stored in TIPO_CRIACAO as a plain column, with no length
            // or nullability rule set here.
            Map(x => x.TipoCriacaoLinhaNumerico, "TIPO_CRIACAO");
        }
    }
}
