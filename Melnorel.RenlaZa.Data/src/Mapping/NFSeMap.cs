/*
 * Maps NFSe as the subclass with discriminator value 5, keeping its own fields in the NFS_E table
 * joined to the parent row through DOCUMENTO_FISCAL_ID.
 */
using System;
using System.Linq;
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class NFSeMap : SubclassMap<NFSe>
    {

        public NFSeMap()
        {
            this.DiscriminatorValue(5);

            this.Join("NFS_E", j =>
            {
                j.KeyColumn("DOCUMENTO_FISCAL_ID");

                // NUMERO_RPS and SERIE make up IDX_NUMERO_SERIE_RPS, while NUMERO_NFS_E below is
                // mapped without any index.
                j.Map(x => x.NumeroRPS, "NUMERO_RPS").Index("IDX_NUMERO_SERIE_RPS");
                j.Map(x => x.Serie, "SERIE").Length(5).Index("IDX_NUMERO_SERIE_RPS");
                j.Map(x => x.NumeroNFSe, "NUMERO_NFS_E");
                // IDX_NUM_TERM_SITUACOES_RPS combines NUM_TERMINAL with SITUACAO_PROC_RPS and
                // SITUACAO_CANC, following the same pattern as the NFCe terminal and situation
                // index.
                j.Map(x => x.NumeroTerminalEmissor, "NUM_TERMINAL").Index("IDX_NUM_TERM_SITUACOES_RPS");
                j.Map(x => x.DataHoraUltimaConsultaSituacao, "DAT_HORA_ULT_CONSULTA");
                j.Map(x => x.DataHoraProximaConsultaSituacao, "DAT_HORA_PROX_CONSULTA");
                j.Map(x => x.ValorTotalLiquido, "VALOR_TOTAL_LIQ");
                j.Map(x => x.ProtocoloSolicitacaoGeracao, "PROTOCOLO_SOLICIT_GERACAO").Length(50);
                j.Map(x => x.CodigoVerificacaoGeracao, "COD_VERIFICACAO_GERACAO").Length(50);
                j.Map(x => x.SituacaoProcessamentoRPSNumerica, "SITUACAO_PROC_RPS").Index("IDX_NUM_TERM_SITUACOES_RPS");
                j.Map(x => x.SituacaoCancelamentoNFSeNumerica, "SITUACAO_CANC").Index("IDX_NUM_TERM_SITUACOES_RPS");
                j.Map(x => x.DescricaoMotivoRejeicao, "DESCR_REJEICAO").Length(300);
            });
        }
    }
}
