/*
 * Carries the software house's names, phone, website, support e-mail credentials and SMTP server,
 * plus two application message lines; every member is a plain auto-property with no logic.
 */
namespace Melnorel.RenlaZa.Business
{
    public class DadosSoftwareHouseRegistro
    {
        public string RazaoSocial { get; set; }
        public string NomeFantasia { get; set; }
        public string Telefone { get; set; }
        public string WebSite { get; set; }
        public string EMailSuporte { get; set; }
        public string SenhaEMailSuporte { get; set; }
        public string ServidoSMTP { get; set; }

        // Mensagem do aplicativo recuperada do registro
        public string MensagemAplicativoLinha1 { get; set; }
        public string MensagemAplicativoLinha2 { get; set; }

    }
}
