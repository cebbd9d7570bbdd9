/*
 * Maps EnvioEmail to ENVIO_EMAIL. Each row is an e-mail record with recipients, subject, message,
 * purpose, responsible application and terminal, status, retry count, next-try and completion
 * times, error text, an optional sale, and its attachments.
 */
using System;
using System.Linq;
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class EnvioEmailMap : ClassMap<EnvioEmail>
    {
        public EnvioEmailMap()
        {

            Table("ENVIO_EMAIL");

            Id(x => x.Id, "ENVIO_EMAIL_ID")
                .UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_ENVIO_EMAIL_ID");

            // All recipients share one 150-character column, which limits how many addresses fit.
            Map(x => x.Destinatarios, "DESTINATARIOS").Length(150);
            Map(x => x.EmailParaCliente, "PARA_CLIENTE");
            Map(x => x.FinalidadeNumerica, "FINALIDADE");
            Map(x => x.Mensagem, "MENSAGEM").CustomType("StringClob").Length(1073741823);
            Map(x => x.Titulo, "TITULO").Length(100);
            Map(x => x.QtdTentativasEnvio, "QTD_TENTATIVAS");
            // APLICATIVO_RESP, NUM_TERMINAL_RESP and SITUACAO share the name IDX_ENVIO_EMAIL_1, so
            // schema generation builds one composite index over all three columns.
            Map(x => x.AplicativoResponsavelNumerico, "APLICATIVO_RESP").Index("IDX_ENVIO_EMAIL_1");
            Map(x => x.NumeroTerminalResponsavel, "NUM_TERMINAL_RESP").Index("IDX_ENVIO_EMAIL_1");
            Map(x => x.SituacaoNumerica, "SITUACAO").Index("IDX_ENVIO_EMAIL_1");
            Map(x => x.DataHoraProximaTentativaEnvio, "DH_PROXIMA_TENTATIVA");
            Map(x => x.DataHoraProcessamentoConcluido, "DH_PROCESSAMENTO_CONCLUIDO").Index("IDX_ENVIO_EMAIL_2");
            Map(x => x.DescricaoErro, "DESCRICAO_ERRO").Length(500);

            References(x => x.Venda, "VENDA_ID").ForeignKey("FK_ENVIO_EMAIL_VENDA");

            // AllDeleteOrphan, unlike Cascade.All, also deletes an attachment row once it is
            // removed from Anexos. Inverse leaves writing ENVIO_EMAIL_ID to the attachment's own
            // mapping.
            HasMany(x => x.Anexos).KeyColumn("ENVIO_EMAIL_ID").Inverse().AsSet().Cascade.AllDeleteOrphan();
        }
    }
}
