/*
 * Holds the software vendor's registration details as plain settable strings: names, phone,
 * website, support e-mail and its password, SMTP server and two application message lines.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.Linq;

namespace Melnorel.RenlaZa.Business
{
   public class DadosSoftwareHouseRegistro
    {
       public string RazaoSocial{get; set;}
       public string NomeFantasia{get; set;}
       public string Telefone{get; set;}
       public string WebSite{get; set;}
       public string EMailSuporte{get; set;}
       public string SenhaEMailSuporte{get; set;}
       public string ServidoSMTP{get; set;}
       public string MensagemAplicativoLinha1{get; set;}
       public string MensagemAplicativoLinha2{get; set;}
    }
}
