/*
 * Leitura dos parâmetros da administração remota. O endereço do serviço vem de cfwin.ini
 * ([RENLAZA] UrlAdministracaoRemota); o serviço responde a GET <endereço>/parametros/<nome> com o
 * JSON de RetornoAdministracaoRemota. Sem endereço configurado, ou com falha na consulta, nenhum
 * valor é devolvido e os chamadores usam a cópia local do parâmetro.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Net;
using System.Text;

namespace Melnorel.RenlaZa.Business
{
    public static partial class AdministracaoRemota
    {
        /// <summary>
        /// Devolve o conteúdo do parâmetro remoto (o texto, ou o JSON do conteúdo quando ele é um objeto),
        /// ou null quando o parâmetro não pôde ser lido.
        /// </summary>
        public static string LerParametroRemoto(string nomeParametro)
        {
            string endereco = Configuracao.IniProfile.GetValue("RENLAZA", "UrlAdministracaoRemota", string.Empty);
            if (Util.IsNullOrTrimEmpty(endereco) || Util.IsNullOrTrimEmpty(nomeParametro))
                return null;

            try
            {
                using (WebClient cliente = new WebClient())
                {
                    cliente.Encoding = Encoding.UTF8;
                    string json = cliente.DownloadString(endereco.TrimEnd('/') + "/parametros/" + Uri.EscapeDataString(nomeParametro));
                    RetornoAdministracaoRemota retorno = Util.ToObjectFromJson<RetornoAdministracaoRemota>(json);

                    if (retorno == null || retorno.Erro || retorno.Conteudo == null)
                        return null;

                    return retorno.Conteudo as string ?? retorno.Conteudo.ToString();
                }
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Extra, string.Format("Falha ao ler o parâmetro remoto {0}: {1}", nomeParametro, ex.Message));
                return null;
            }
        }
    }
}
