/*
 * Maps NFCe into an inheritance hierarchy: rows whose discriminator is 1 load as NFCe, and its own
 * fields live in the NFC_E table, joined one-to-one to the parent row through DOCUMENTO_FISCAL_ID.
 * Index names shared by several Map calls produce one composite index per name when NHibernate
 * generates the schema.
 */
using System;
using System.Linq;
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class NFCeMap : SubclassMap<NFCe>
    {

        public NFCeMap()
        {
            // This value must differ from the sibling subclasses in this namespace (2 for NFe, 5
            // for NFSe), or NHibernate cannot tell which type a row becomes.
            this.DiscriminatorValue(1);

            this.Join("NFC_E", j =>
            {
                // This column holds the parent row's identifier, and Join reads and writes NFC_E
                // together with the parent table in the same load or save.
                j.KeyColumn("DOCUMENTO_FISCAL_ID");

                // IDX_NUMTERM_SITUACOES_NFCE combines NUM_TERMINAL with
                // SITUACAO_AUTORIZACAO_GERACAO, SITUACAO_AUTORIZACAO_CANC and
                // SITUACAO_NUMERO_PULADO below.
                j.Map(x => x.NumeroTerminalEmissor, "NUM_TERMINAL").Index("IDX_NUMTERM_SITUACOES_NFCE");
                j.Map(x => x.ChaveAcesso, "CHAVE_ACESSO").Length(44);
                j.Map(x => x.DataHoraAutenticacao, "DAT_HORA_AUTENTIC").Index("IDX_DH_AUTENTIC_NFCE");
                // NUMERO and SERIE share IDX_NUMERO_SERIE_NFCE, so a lookup by number plus series
                // can use one index; the index is not declared unique.
                j.Map(x => x.Numero, "NUMERO").Index("IDX_NUMERO_SERIE_NFCE");
                j.Map(x => x.Serie, "SERIE").Length(5).Index("IDX_NUMERO_SERIE_NFCE");
                j.Map(x => x.ValorTotalLiquido, "VALOR_TOTAL_LIQ");
                j.Map(x => x.DescricaoMotivoRejeicao, "DESCR_REJEICAO").Length(300);
                j.Map(x => x.DataHoraUltimaConsultaSituacao, "DAT_HORA_ULT_CONSULTA");
                j.Map(x => x.DataHoraProximaConsultaSituacao, "DAT_HORA_PROX_CONSULTA");
                j.Map(x => x.QtdErrosEnvioContingencia, "QTD_ERROS_ENVIO_CTG");
                j.Map(x => x.DataHoraProximaTentativaEnvioContingencia, "DAT_HORA_PROX_ENVIO_CTG");
                j.Map(x => x.ProtocoloAutorizacaoGeracao, "PROTOCOLO_AUTORIZ_GERACAO").Length(15);
                j.Map(x => x.CodigoRetornoSefazGeracao, "COD_RETORNO_SEFAZ_GERACAO");
                j.Map(x => x.SituacaoEnvioGeracaoNumerica, "SITUACAO_ENVIO_GERACAO");
                j.Map(x => x.SituacaoAutorizacaoGeracaoNumerica, "SITUACAO_AUTORIZACAO_GERACAO").Index("IDX_NUMTERM_SITUACOES_NFCE");
                j.Map(x => x.CodigoRetornoSefazCancelamento, "COD_RETORNO_SEFAZ_CANC");
                j.Map(x => x.SituacaoEnvioCancelamentoNumerica, "SITUACAO_ENVIO_CANC");
                j.Map(x => x.SituacaoAutorizacaoCancelamentoNumerica, "SITUACAO_AUTORIZACAO_CANC").Index("IDX_NUMTERM_SITUACOES_NFCE");
                j.Map(x => x.IdVendaOrigem, "ID_VENDA_ORIGEM");
                j.Map(x => x.TipoUtilizacaoNumeroNumerico, "TIPO_UTILIZACAO_NUMERO");
                j.Map(x => x.ResultadoTratamentoNumeroNumerico, "SITUACAO_NUMERO_PULADO").Index("IDX_NUMTERM_SITUACOES_NFCE");
                j.Map(x => x.QtdEnviosComandoTratamentoNumeroDescartado, "QTD_COMANDOS_ENVIADOS_TRAT_NUM");
                j.Map(x => x.IdNotaSubstituta, "ID_NOTA_SUBSTITUTA");
            });
        }
    }
}
