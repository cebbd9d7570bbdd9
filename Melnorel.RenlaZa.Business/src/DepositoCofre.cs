/*
 * Fetches not-yet-sent deposits for a chosen safe from the safe web service and maps them to
 * Data.DepositoCofre records. It stores the new ones, later lists stored deposits that still have
 * no sangria, and confirms their receipt by transaction id. ObterNumeroSerialCofre supplies the
 * serial that the fetch and ObterDepositosCofreSemSangria filter on. Both web calls use the user
 * and decrypted password read from the generic profile settings. Fetch failures are logged, shown
 * to the operator and returned as null instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using System.Xml;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    public class DepositoCofre
    {
        /// <summary>
        /// Obtém do web service do cofre os depósitos ainda não enviados
        /// </summary>
        /// <returns>Depósitos retornados do servidor</returns>
        public static List<Data.DepositoCofre> ObterDepositosDetalhadosNaoEnviados(string numeroSerialCofre)
        {
            DateTime dataInicio, dataFim;
            string usuario, senha;
            // The window reaches this many days back from now, so a value of 7 puts dataInicio
            // seven days before the current moment.
            int DiasDepositos = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.DiasDepositoCofre)); // retorna de quantos dias para trás pode visualizar depósitos

            usuario = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UsuarioCofre);
            senha = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SenhaCofre);
            // The profile holds the password in encrypted form, and it is decrypted before being
            // passed to the web service.
            senha = Sistema.DescriptografarSenha(senha);

            dataInicio = DateTime.Now.AddDays(DiasDepositos * -1);
            dataFim = DateTime.Now;

            List<Data.DepositoCofre> depositos = new List<Data.DepositoCofre>();

            // The service receives dates as dd/MM/yyyy text, so the time of day is dropped and the
            // window covers whole days from dataInicio's date to today's.
            string strDataInicio = dataInicio.ToString("dd/MM/yyyy");
            string strDataFim = dataFim.ToString("dd/MM/yyyy");

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Obtendo dados do cofre");

            XmlNode nodeXML = null;

            try
            {
                WebServiceCofresBrinks.Service ws = new Business.WebServiceCofresBrinks.Service();

                // Serial, dates and credentials are passed positionally. The result is an XmlNode
                // whose children are deposits, or a node named Retorno, which is treated below as
                // no deposits.
                nodeXML = ws.listarDepositosNaoEnviadosCofre(numeroSerialCofre, strDataInicio, strDataFim, usuario, senha);

                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }
            catch (System.Net.WebException ex)
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                string msg = "Ocorreu um erro de conexão ao pesquisar os depósitos: " + Util.GetExceptionDetails(ex);
                Util.GerarLog(TiposLog.Erro, "Erro: " + msg);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível conectar com o serviço de consulta dos depósitos.\r\n\r\nDetalhes:\r\n" + Util.GetExceptionDetails(ex));
                return null;
            }
            catch (Exception ex)
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                string msg = "Ocorreu um erro ao pesquisar os depósitos: " + Util.GetExceptionDetails(ex);
                Util.GerarLog(TiposLog.Erro, "Erro: " + msg);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Ocorreu um erro ao pesquisar os depósitos.\r\n\r\nDetalhes:\r\n" + Util.GetExceptionDetails(ex));
                return null;
            }

            // A null result and a Retorno root both return null, but only the null case warns the
            // operator. Retorno is only logged, with its full XML.
            if (nodeXML == null)
            {
                string erro = "O método listarDepositosNaoEnviadosCofre não retornou nada (null)";
                Util.GerarLog(TiposLog.Erro, "Erro: " + erro);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível obter os depósitos realizados nos cofres.");
                return null;
            }
            else if (nodeXML.Name == "Retorno")
            {
                string erro = "O método listarDepositosNaoEnviadosCofre não retornou depósitos, o xml retornado foi: " + nodeXML.OuterXml;
                Util.GerarLog(TiposLog.Erro, erro);
                return null;
            }

            try
            {
                // cada node filho representa um depósito

                foreach (XmlNode node in nodeXML.ChildNodes)
                {
                    Data.DepositoCofre deposito = new Data.DepositoCofre();

                    // The employee name goes through Util.SubstringEx with a limit of 40.
                    deposito.NomeFuncionario = Util.SubstringEx(node["NOME_FUNC"].InnerText, 40);
                    deposito.NumeroRecibo = Util.ToInt32(node["NUM_RECIBO"].InnerText);
                    deposito.NumeroSerialCofre = node["NUMEROSERIAL"].InnerText;
                    deposito.Valor = Util.ToDouble(node["VALOR"].InnerText);
                    // Turno is read from the DES_CODGEN1 element.
                    deposito.Turno = Util.ToInt32(node["DES_CODGEN1"].InnerText);
                    deposito.TipoDeposito = node["TIPO_DEPOSITO"].InnerText;
                    deposito.IdDepositoEnvelope = Util.ToInt32(node["ID_DEPOSITO_ENVELOPE"].InnerText);
                    deposito.IdDepositoLeitora = Util.ToInt32(node["ID_DEPOSITO_LEITORA"].InnerText);
                    // IdTransacao comes from the first attribute of the root node, not of the
                    // deposit node, so every deposit in one response carries the same value. This
                    // is the id ConfirmarDepositos sends back.
                    deposito.IdTransacao = nodeXML.Attributes[0].InnerText;
                    // New deposits start with no Sangria, which is exactly what
                    // ObterDepositosCofreSemSangria filters on.
                    deposito.Sangria = null;
                    string datahoraDeposito = node["DATA_DEPOSITO"].InnerText;
                    datahoraDeposito += node["HORA_DEPOSITO"].InnerText;
                    // The date text followed directly by the time text must match
                    // dd/MM/yyyyHH:mm:ss. Another format throws and ends in the catch below.
                    DateTime dataHoraOficial = DateTime.ParseExact(datahoraDeposito, "dd/MM/yyyyHH:mm:ss", null);
                    deposito.DataHoraDeposito = dataHoraOficial;

                    depositos.Add(deposito);
                }
            }
            catch (Exception ex)
            {
                string msg = "Ocorreu um erro na leitura do xml de retorno do método listarDepositosNaoEnviadosCofre: " + Util.GetExceptionDetails(ex);
                Util.GerarLog(TiposLog.Erro, "Erro: " + msg);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível identificar os depósitos realizados, houve uma inconsistência nos dados retornados do web service");

                return null;
            }

            return depositos;
        }

        /// <summary>
        /// Returns the upper-cased serial to use, asking the operator when the profile lists
        /// several separated by ';'. It returns null when the operator cancels or no serial is
        /// configured.
        /// </summary>
        public static string ObterNumeroSerialCofre()
        {
            string[] ongs = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NumeroSerialCofre).Split(';');

            List<ItemListaOpcoes> itensLista = new List<ItemListaOpcoes>();

            // A value without ';' splits into one element. For example, "ab1" returns "AB1", and
            // an empty value warns the operator instead.
            if (ongs.Count() > 1)
            {
                int i = 1;

                foreach (string num in ongs)
                {
                    // Empty pieces, such as the one left by a trailing ';', are skipped, and i
                    // numbers only the kept serials starting from 1.
                    if (!Util.IsNullOrEmpty(num))
                    {
                        itensLista.Add(new ItemListaOpcoes(i, num.ToUpper()));
                        i++;
                    }
                }

                if (itensLista.Count > 1)
                {
                    RetornoComunicacaoUsuario ret = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Sangria", itensLista, true, false, "Escolha um cofre:");

                    if (ret.Resultado == TiposRetornoComunicacaoUsuario.Cancelar)
                        return null;

                    // Descricao holds the serial already upper-cased when the list was built.
                    return ((ItemListaOpcoes)ret.Conteudo).Descricao;
                }
                else
                {
                    // Reached when at most one non-empty serial remains. For example, "abc;" and
                    // ";abc" both return "ABC".
                    return itensLista.Count > 0 ? itensLista[0].Descricao : ongs[0].ToUpper();
                }
            }
            else
            {
                if (Util.IsNullOrEmpty(ongs[0]))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O número serial do cofre não está configurado");
                    return null;
                }
                else
                {
                    return ongs[0].ToUpper();
                }
            }
        }

        /// <summary>
        /// Obtem os depósitos no banco que não tem ligação com sangria no banco
        /// </summary>
        /// <returns>Lista de depósitos</returns>
        public static List<Data.DepositoCofre> ObterDepositosCofreSemSangria(string numeroSerialCofre)
        {
            // Loads every deposit that is unlinked and not excluded, ordered by date, then filters
            // by serial in memory below.
            var depositos = DAO.Query<Data.DepositoCofre>(Sistema.Sessao).Where(d => d.Sangria == null && d.ExclusaoDeposito == null).OrderBy(d => d.DataHoraDeposito).ToList();

            List<Data.DepositoCofre> depositosRetorno = new List<Data.DepositoCofre>();

            if (!Util.IsNullOrEmpty(depositos))
            {
                foreach (Data.DepositoCofre dep in depositos)
                {
                    // Serials compare ignoring surrounding spaces and case, so " ab1 " matches
                    // "AB1". A null serial on either side matches nothing.
                    if (dep.NumeroSerialCofre != null && numeroSerialCofre != null && numeroSerialCofre.Trim().ToUpper() == dep.NumeroSerialCofre.Trim().ToUpper())
                        depositosRetorno.Add(dep);
                }
            }

            return depositosRetorno;
        }

        /// <summary>
        /// Returns nothing, so a failed confirmation reaches only the log and the operator.
        /// </summary>
        public static void ConfirmarDepositos(string idTransacao)
        {
            string usuario = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UsuarioCofre);
            string senha = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SenhaCofre);
            senha = Sistema.DescriptografarSenha(senha);

            WebServiceCofresBrinks.Service ws = new Business.WebServiceCofresBrinks.Service();

            XmlNode nodeXML = null;

            try
            {
                nodeXML = ws.ConfirmarRecebimentoDepositos(idTransacao, usuario, senha);
            }
            catch (Exception ex)
            {
                string msg = "Ocorreu um erro ao confirmar os depósitos.\r\n\r\nDetalhes:\r\n" + Util.GetExceptionDetails(ex);
                Util.GerarLog(TiposLog.Erro, "ERRO: " + msg);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msg);
                return;
            }

            if (nodeXML != null && nodeXML.ChildNodes.Count > 0)
            {
                // Success is a first child whose text is "1". Any other response falls through to
                // the error message.
                if (nodeXML.ChildNodes[0].InnerText == "1")
                    return;
            }

            string str = "Houve um erro ao confirmar os depósitos recebidos do cofre.";

            string retorno = string.Empty;

            try
            {
                // The second child holds the service's error detail. When the response is null or
                // has fewer than two children, the empty catch keeps the message without details.
                retorno = nodeXML.ChildNodes[1].InnerText;
                str = str + "\r\n\r\nDetalhes:\r\n" + retorno;
            }
            catch
            {
            }

            Util.GerarLog(TiposLog.Erro, "ERRO: " + str);
            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(str);
        }

        #region Métodos de banco de dados

        public static void AtualizarListaDepositos(List<Data.DepositoCofre> depositos)
        {
            List<ComandoBD> lstComandos = new List<ComandoBD>();

            foreach (Data.DepositoCofre dep in depositos)
                lstComandos.Add(new ComandoBD { Objeto = dep, TipoComando = TipoComandoBD.Update });

            // All updates run as one transaction.
            DAO.ExecutarComandosTransacionados(lstComandos); 
        }

        public static void SalvarListaDepositos(List<Data.DepositoCofre> depositos)
        {
            List<ComandoBD> lstComandos = new List<ComandoBD>();

            foreach (Data.DepositoCofre dep in depositos)
            {
                // Existence is checked with one query per deposit against the database only. Two
                // equal deposits within the same list are therefore both queued.
                if (!VerificarExistenciaDepositoCofre(dep))
                    lstComandos.Add(new ComandoBD { Objeto = dep, TipoComando = TipoComandoBD.Insert });
            }

            DAO.ExecutarComandosTransacionados(lstComandos); 
        }

        private static bool VerificarExistenciaDepositoCofre(Data.DepositoCofre deposito)
        {
            // A deposit exists when a stored one shares its envelope id or its reader id, and only
            // positive ids count. For example, envelope 0 with reader 15 is found only through
            // reader id 15.
            return DAO.Query<Data.DepositoCofre>(Sistema.Sessao).Any(
                d =>
                (d.IdDepositoEnvelope == deposito.IdDepositoEnvelope && d.IdDepositoEnvelope > 0) ||
                (d.IdDepositoLeitora == deposito.IdDepositoLeitora && d.IdDepositoLeitora > 0));
        }

        #endregion
    }
}
