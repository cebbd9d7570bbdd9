/*
 * Numbers the SMTP parameter ids 1 to 7, one per setting, and 0 names no parameter.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum ParametrosEmpresa
    {
        SMTPHabilitarTLS = 1,
        SMTPPassword = 2,
        SMTPPort = 3,
        SMTPRemetenteEmailsGerenciais = 4,
        SMTPSender = 5,
        SMTPServer = 6,
        SMTPUser = 7
    }
}
