/*
 * Maps LicenseServerConsulta, where each row records a query's time, key status, offline days,
 * billing type, message, invoice link and blocking days, plus links to the ApiLicenseServer that
 * was used and to a Token.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class LicenseServerConsultaMap : ClassMap<LicenseServerConsulta>
    {
        public LicenseServerConsultaMap()
        {
            Table("LICENSE_SERVER_CONSULTA");

            Id(x => x.Id, "CONSULTA_ID")
                .UnsavedValue(0)
                .GeneratedBy.Sequence("GEN_LICENSE_SERVER_CONSULTA_ID");

            Map(x => x.DataHoraConsulta, "DATA_HORA_CONSULTA");

            Map(x => x.StatusChaveNumerico, "STATUS_CHAVE");

            Map(x => x.DiasOffline, "DIAS_OFFLINE");

            Map(x => x.TipoReguaCobrancaNumerico, "TIPO_REGUA_COBRANCA");

            Map(x => x.Mensagem, "MENSAGEM");

            Map(x => x.LinkFatura, "LINK_FATURA")
                .Length(2048);

            Map(x => x.QtdDiasBloqueio, "QTD_DIAS_BLOQUEIO");

            // API_ID matches the key column name of API_LICENSE_SERVER. Cascade.None here and on
            // Token means both targets must already be stored, and saving a query never changes
            // them.
            References(x => x.ApiLicenseServer, "API_ID")
                .ForeignKey("FK_API_LICENSE_SERVER")
                .Cascade.None();

            References(x => x.Token, "TOKEN_ID")
                .ForeignKey("FK_LICENSE_SERVER_TOKEN")
                .Cascade.None();
        }
    }
}
