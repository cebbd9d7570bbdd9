/*
 * Fetches deposits not yet sent from a remote safe through a web service, turns each XML child
 * node into a Data.DepositoCofre entity, and stores the new ones in the local database. It also
 * reads already stored deposits that have no sangria, and confirms a transaction back to the
 * service. The service user and password come from profile settings, and the password is decrypted
 * before each call. ObterNumeroSerialCofre yields the serial that the fetch and the local query
 * filter on. The IdTransacao copied onto every fetched deposit is the kind of id
 * ConfirmarDepositos sends back.
 */
using System;
using System.Collections.Generic;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Data.ObjetosDinamicos;
using System.Transactions;
using System.Xml;
using Melnorel.RenlaZa.Data.CacheDados;
using System.Xml.Serialization;
using System.Net;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Static helpers only; the class shares its name with the Data.DepositoCofre entity, which is
    /// why the entity is always written with a namespace prefix.
    /// </summary>
    public class DepositoCofre
    {
        /// <summary>
        /// Returns null on any connection, service or parsing failure, and when the service answers
        /// with a Retorno node. A response with no child nodes yields an empty list.
        /// </summary>
        public static List<Melnorel.RenlaZa.Data.DepositoCofre> ObterDepositosDetalhadosNaoEnviados(String numeroSerialCofre)
        {
            DateTime dataInicio;
            DateTime dataFim;
            string usuarioApp;
            string senhaApp;

            // Sets how many days back the query window starts; with a setting of 5, the window
            // runs from five days before now until now.
            int diasRetroacaoObterDepositosCofreComSangria = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.PDiasRetroObterDepositosCofreComSangria));

            usuarioApp = LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.PUsuarioAppCofre);
            senhaApp = LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.PSenhaAppCofre);
            senhaApp = Sistema.DescriptografarSenha(senhaApp);

            dataInicio = DateTime.Now.AddDays((diasRetroacaoObterDepositosCofreComSangria * -1));
            dataFim = DateTime.Now;

            List<Data.DepositoCofre> depositos = new List<Data.DepositoCofre>();
            // Only the day/month/year part is sent, so the time of day is dropped from both window
            // ends.
            string strDataInicial = dataInicio.ToString("dd/MM/yyyy");
            string strDataFinal = dataFim.ToString("dd/MM/yyyy");

            // The status set here is hidden on the success path and in both catch blocks, so it
            // never stays on screen after the call.
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Obtendo dados do cofre");
            System.Xml.XmlNode retorno = null;
            try
            {
                Melnorel.RenlaZa.Business.WebServiceCofresBrinks.Service objWebServiceCofre = new Melnorel.RenlaZa.Business.WebServiceCofresBrinks.Service();
                retorno = objWebServiceCofre.listarDepositosNaoEnviadosCofre(numeroSerialCofre, strDataInicial, strDataFinal, usuarioApp, senhaApp);
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            }
            catch (WebException ex)
            {
                // WebException is caught before the general Exception so connection failures get
                // their own user message.
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                string erro = "Ocorreu um erro de conexão ao pesquisar os depósitos: " + Util.GetExceptionDetails(ex);
                Util.GerarLog(TiposLog.RegistrarErro, "Erro: " + erro);
                ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível conectar com o serviço de consulta dos depósitos.\r\n\r\nDetalhes:\r\n" + Util.GetExceptionDetails(ex));
                return null;
            }
            catch (Exception ex)
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                string erro = "Ocorreu um erro ao pesquisar os depósitos: " + Util.GetExceptionDetails(ex);
                Util.GerarLog(TiposLog.RegistrarErro, "Erro: " + erro);
                ComunicacaoUsuario.ApresentarMensagemOK("Ocorreu um erro ao pesquisar os depósitos.\r\n\r\nDetalhes:\r\n" + Util.GetExceptionDetails(ex));
                return null;
            }

            if (retorno == null)
            {
                string erro = "O método listarDepositosNaoEnviadosCofre não retornou nada (null)";
                Util.GerarLog(TiposLog.RegistrarErro, "Erro: " + erro);
                ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível obter os depósitos realizados nos cofres.");
                return null;
            }

            // A root node named Retorno means no deposits; this case is only logged, with the full
            // XML, and the user sees no message.
            if (retorno.Name == "Retorno")
            {
                string msg = "O método listarDepositosNaoEnviadosCofre não retornou depósitos, o xml retornado foi: " + retorno.OuterXml;
                Util.GerarLog(TiposLog.RegistrarErro, msg);
                return null;
            }
            else
            {
                try
                {
                    // Each child of the root is one deposit. A missing element makes the indexer
                    // return null and InnerText throw, which lands in the catch below and discards
                    // every deposit already read.
                    foreach (System.Xml.XmlNode xmlDeposito in retorno.ChildNodes)
                    {
                        Melnorel.RenlaZa.Data.DepositoCofre deposito = new Data.DepositoCofre();

                        deposito.NomeFuncionario = Util.SubstringEx(xmlDeposito["NOME_FUNC"].InnerText, 40);
                        deposito.NumeroRecibo = Util.ToInt32(xmlDeposito["NUM_RECIBO"].InnerText);
                        deposito.NumeroSerialCofre = xmlDeposito["NUMEROSERIAL"].InnerText;
                        deposito.Valor = Util.ToDouble(xmlDeposito["VALOR"].InnerText);
                        // The shift number is read from the DES_CODGEN1 element.
                        deposito.Turno = Util.ToInt32(xmlDeposito["DES_CODGEN1"].InnerText);
                        deposito.TipoDeposito = xmlDeposito["TIPO_DEPOSITO"].InnerText;

                        deposito.IdDepositoEnvelope = Util.ToInt32(xmlDeposito["ID_DEPOSITO_ENVELOPE"].InnerText);
                        deposito.IdDepositoLeitora = Util.ToInt32(xmlDeposito["ID_DEPOSITO_LEITORA"].InnerText);
                        // The transaction id is the first attribute of the root node, so every
                        // deposit in one response shares it; a root without attributes throws
                        // here.
                        deposito.IdTransacao = retorno.Attributes[0].InnerText;
                        // A null Sangria is what ObterDepositosCofreSemSangria selects on.
                        deposito.Sangria = null;

                        // The date and time texts are joined with no separator, which is why the
                        // format puts HH:mm:ss straight after dd/MM/yyyy; the null provider means
                        // the current culture is used.
                        DateTime dataDeposito = System.DateTime.ParseExact(xmlDeposito["DATA_DEPOSITO"].InnerText + xmlDeposito["HORA_DEPOSITO"].InnerText, "dd/MM/yyyyHH:mm:ss", null);

                        deposito.DataHoraDeposito = dataDeposito;

                        depositos.Add(deposito);
                    }
                }
                catch (Exception e)
                {
                    // Any parsing error drops the whole batch rather than returning the deposits
                    // read so far.
                    string erro = "Ocorreu um erro na leitura do xml de retorno do método listarDepositosNaoEnviadosCofre: " + Util.GetExceptionDetails(e);
                    Util.GerarLog(TiposLog.RegistrarErro, "Erro: " + erro);
                    ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível identificar os depósitos realizados, houve uma inconsistência nos dados retornados do web service");
                    return null;
                }
            }
            return depositos;
        }

        /// <summary>
        /// Reads a semicolon-separated list of serials and returns one of them, upper-cased, or
        /// null when none is configured or the user cancels.
        /// </summary>
        public static string ObterNumeroSerialCofre()
        {
            string numerosSerial = LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.PNumeroSerialCofre);
            string[] serials = numerosSerial.Split(';');


            List<ItemListaOpcoes> itens = new List<ItemListaOpcoes>();
            // More than one part means the value contains a semicolon; for "a;b;", three parts
            // give two non-empty items, and the list is shown.
            if (serials.Count() > 1)
            {
                // Option ids are numbered from 1 and only count non-empty entries.
                int i = 1;
                foreach (string s in serials)
                {
                    if (!Util.IsNullOrEmpty(s))
                    {
                        itens.Add(new ItemListaOpcoes(i, s.ToUpper()));
                        i++;
                    }
                }
                if (itens.Count > 1)
                {
                    Data.Interfaces.RetornoComunicacaoUsuario respostaUsuario = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Sangria", itens, true, false, "Escolha um cofre:");

                    if (respostaUsuario.Resultado == Data.Interfaces.TiposRetornoComunicacaoUsuario.Cancelar)
                    {
                        return null;
                    }

                    // The chosen option's description is the upper-cased serial built above.
                    return ((Data.Interfaces.ItemListaOpcoes)respostaUsuario.Conteudo).Descricao;
                }
                else
                {
                    // This returns the only non-empty entry, as in ";abc", or null when there is
                    // none.
                    return itens.Count > 0 ? itens[0].Descricao : null;
                }
            }
            else
            {
                // With no semicolon there is a single part; an empty value means nothing is
                // configured.
                if (Util.IsNullOrEmpty(serials[0]))
                {
                    ComunicacaoUsuario.ApresentarMensagemOK("O número serial do cofre não está configurado");
                    return null;
                }

                return serials[0].ToUpper();
            }
        }

        /// <summary>
        /// Loads every stored deposit with no sangria and no exclusion, ordered by deposit time,
        /// then keeps in memory those whose serial matches. A null serial gives an empty list.
        /// </summary>
        public static List<Data.DepositoCofre> ObterDepositosCofreSemSangria(String numeroSerialCofre)
        {
            List<Data.DepositoCofre> depositos = DAO.Query<Data.DepositoCofre>(Sistema.Sessao)
                .Where(d => d.Sangria == null && d.ExclusaoDeposito == null)
                .OrderBy(d => d.DataHoraDeposito)
                .ToList();

            List<Data.DepositoCofre> depTemp = new List<Data.DepositoCofre>();

            if (!Util.IsNullOrEmpty(depositos))
            {
                foreach (Data.DepositoCofre dep in depositos)
                {
                    // Both sides are trimmed and upper-cased, so " abc " matches "ABC".
                    if (dep.NumeroSerialCofre != null && numeroSerialCofre != null && numeroSerialCofre.Trim().ToUpper() == dep.NumeroSerialCofre.Trim().ToUpper())
                    {
                        depTemp.Add(dep);
                    }
                }
            }
            return depTemp;
        }

        /// <summary>
        /// Success is signalled by the first child node's text being "1"; any other answer is
        /// logged and shown to the user.
        /// </summary>
        public static void ConfirmarDepositos(string idTransacao)
        {
            string usuarioApp = LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.PUsuarioAppCofre);
            string senhaApp = LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.PSenhaAppCofre);
            senhaApp = Sistema.DescriptografarSenha(senhaApp);

            Melnorel.RenlaZa.Business.WebServiceCofresBrinks.Service objWebServiceCofre = new Melnorel.RenlaZa.Business.WebServiceCofresBrinks.Service();
            System.Xml.XmlNode retorno = null;
            try
            {
                retorno= objWebServiceCofre.ConfirmarRecebimentoDepositos(idTransacao, usuarioApp, senhaApp);
            }
            catch (Exception ex)
            {
                string erro = "Ocorreu um erro ao confirmar os depósitos.\r\n\r\nDetalhes:\r\n" + Util.GetExceptionDetails(ex);
                Util.GerarLog(TiposLog.RegistrarErro, "ERRO: " + erro );
                ComunicacaoUsuario.ApresentarMensagemOK(erro);
                return;
            }

            if(retorno != null && retorno.ChildNodes.Count > 0 && retorno.ChildNodes[0].InnerText == "1")
                  return;

            string msgErro = "Houve um erro ao confirmar os depósitos recebidos do cofre.";

            string detalhesErro = string.Empty;
            
            // Details come from the second child node. When retorno is null or has fewer children,
            // the exception is swallowed and the message goes out without details.
            try
            {
               detalhesErro = retorno.ChildNodes[1].InnerText;
               msgErro += "\r\n\r\nDetalhes:\r\n" + detalhesErro;        
            }catch { }

            Util.GerarLog(TiposLog.RegistrarErro, "ERRO: " + msgErro);
            ComunicacaoUsuario.ApresentarMensagemOK(msgErro);
        }

        /// <summary>
        /// Builds one update command per deposit and runs them all in a single transactional batch.
        /// </summary>
        public static void AtualizarListaDepositos(List<Data.DepositoCofre> depositos)
        {
            List<ComandoBD> comandos = new List<ComandoBD>();
            foreach (Data.DepositoCofre deposito in depositos)
            {
                comandos.Add(new ComandoBD() { Objeto = deposito, TipoComando = TipoComandoBD.Atualizar });
            }
            DAO.ExecutarComandosTransacionados(comandos);
        }

        /// <summary>
        /// Queues an insert only for deposits not already stored. Each existence check runs its own
        /// query before the batch executes, so the check only sees rows stored earlier.
        /// </summary>
        public static void SalvarListaDepositos(List<Data.DepositoCofre> depositos)
        {

            List<ComandoBD> comandos = new List<ComandoBD>();
            foreach (Data.DepositoCofre deposito in depositos)
            {
                if (!VerificarExistenciaDepositoCofre(deposito))
                {
                    comandos.Add(new ComandoBD() { Objeto = deposito, TipoComando = TipoComandoBD.Inserir });
                }
            }
            DAO.ExecutarComandosTransacionados(comandos);
        }

        /// <summary>
        /// A deposit counts as stored when its envelope id or its reader id matches a stored one.
        /// Ids of zero or below never match, so deposits lacking one kind of id are not all treated
        /// as equal. For example, with envelope 0 and reader 7, only a stored reader id of 7
        /// matches.
        /// </summary>
        private static bool VerificarExistenciaDepositoCofre(Data.DepositoCofre deposito)
        {
            return DAO.Query<Data.DepositoCofre>(Sistema.Sessao).Any(d =>
                (d.IdDepositoEnvelope == deposito.IdDepositoEnvelope && d.IdDepositoEnvelope > 0) ||
                (d.IdDepositoLeitora == deposito.IdDepositoLeitora && d.IdDepositoLeitora > 0));
        }
    }
}
