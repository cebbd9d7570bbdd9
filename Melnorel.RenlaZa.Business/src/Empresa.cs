/*
 * Holds the registered company's details: its serial number, names, numeric identifiers and type.
 * The one derived property picks the name to display.
 */
using NHibernate.Linq;
using NHibernate;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
   public class Empresa
    {
       /// <summary>
       /// Numero de série do aplicativo em uso na loja pelo cliente, cadastrado no Sistema Online (CRM)
       /// </summary>
       public string NumeroSerieRegistro{get; set;}

       /// <summary>
       /// Razão Social do cliente
       /// </summary>
       public string RazaoSocial {get; set;}

       /// <summary>
       /// Nome fantasia informado no cadastro no CRM
       /// </summary>
       public string NomeFantasia {get; set;}

       /// <summary>
       /// Identificador no Sistema Online (CRM)
       /// </summary>
       public long IdEmpresa {get; set;}

       /// <summary>
       /// Código da Loja no CRM
       /// </summary>
       public long CodigoCRM { get; set; }

       /// <summary>
       /// Revendedor ou Dono da Aplicação
       /// </summary>
       public TiposEmpresa Tipo { get; set; }

       /// <summary>
       /// Retorna o nome fantasia ou se o mesmo estiver vazio o nome da razão social
       /// </summary>
       public virtual string NomeFantasiaOuRazaoSocial
       {
           // A fantasy name counts as missing when Util.IsNullOrTrimEmpty reports it null or blank
           // after trimming. RazaoSocial is then returned as it is, even if it is itself empty or
           // null.
           get
           {
               if (!Util.IsNullOrTrimEmpty(NomeFantasia))
                   return NomeFantasia;
               else
                   return RazaoSocial;
           }
       }
    }
}
