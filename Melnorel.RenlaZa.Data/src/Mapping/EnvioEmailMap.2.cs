/*
 * Maps EnvioEmail to table ENVIO_EMAIL: recipients, subject, body, retry count and timing, status,
 * completion time and error text. It also holds a link to a sale and owns a set of attachments.
 * Keys come from the GEN_ENVIO_EMAIL_ID sequence.
 */
using FluentNHibernate.Mapping;
using System;
using System.Linq;
using System.Linq.Expressions;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class EnvioEmailMap : ClassMap<EnvioEmail>
    {
        public EnvioEmailMap()
        {
            Table("ENVIO_EMAIL");
            Id(x => x.Id, "ENVIO_EMAIL_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_ENVIO_EMAIL_ID");
            Map(x => x.Destinatarios, "DESTINATARIOS").Length(150);
            Map(x => x.EmailParaCliente, "PARA_CLIENTE");
            Map(x => x.FinalidadeNumerica, "FINALIDADE");
            // The body goes through the StringClob type, so it is stored as large text and not in
            // an ordinary string column.
            Map(x => x.Mensagem, "MENSAGEM").CustomType("StringClob").Length(1073741823);
            Map(x => x.Titulo, "TITULO").Length(100);
            Map(x => x.QtdTentativasEnvio, "QTD_TENTATIVAS");

            // These three columns share the index name IDX_ENVIO_EMAIL_1, so schema generation
            // builds one composite index over application, terminal and status.
            Map(x => x.AplicativoResponsavelNumerico, "APLICATIVO_RESP").Index("IDX_ENVIO_EMAIL_1");
            Map(x => x.NumeroTerminalResponsavel, "NUM_TERMINAL_RESP").Index("IDX_ENVIO_EMAIL_1");
            Map(x => x.SituacaoNumerica, "SITUACAO").Index("IDX_ENVIO_EMAIL_1");

            Map(x => x.DataHoraProximaTentativaEnvio, "DH_PROXIMA_TENTATIVA");
            Map(x => x.DataHoraProcessamentoConcluido, "DH_PROCESSAMENTO_CONCLUIDO").Index("IDX_ENVIO_EMAIL_2");
            Map(x => x.DescricaoErro, "DESCRICAO_ERRO").Length(500);

            References(x => x.Venda, "VENDA_ID").ForeignKey("FK_ENVIO_EMAIL_VENDA");
            // Inverse leaves the attachment side to set ENVIO_EMAIL_ID. AllDeleteOrphan also
            // deletes an attachment once it is removed from Anexos.
            HasMany(x => x.Anexos).KeyColumn("ENVIO_EMAIL_ID").Inverse().AsSet().Cascade.AllDeleteOrphan();
        }
    }
}
