namespace Melnorel.RenlaZa.SAT
{
    using Melnorel.RenlaZa.Data;
    using Melnorel.RenlaZa.Data.Enum;
    using System;
    using System.Dynamic;
    using System.Text;
    using System.Xml.Linq;

    /// <summary>
    /// Classe que implementação do protocolo com o SAT.
    /// </summary>
    internal partial class MIDe : ISAT
    {
        /// <summary>
        /// Base URL always ending in "/", to which endpoint paths such as "NFCe/Autoriza" are
        /// appended.
        /// </summary>
        private string urlMIDeClient;

        #region Construtor

        /// <summary>
        /// Cria uma instância de MIDeClient usando 'localhost:8089' como default.
        /// </summary>
        public MIDe()
        {
            urlMIDeClient = "http://localhost:8089/";
        }

        /// <summary>
        /// Cria uma instância de MIDeClient esperando o ip e a porta de um MIDe instalado e inicializado.
        /// </summary>
        /// <param name="ipMIDeClient">Endereço IP do computador onde está executando o MIDe.</param>
        /// <param name="portaMIDeClient">Número da porta da URL de comunicação onde o MIDe está instalado e inicializado.</param>
        public MIDe(string ipMIDeClient, int portaMIDeClient)
        {
            urlMIDeClient = string.Format("http://{0}:{1}/", ipMIDeClient, portaMIDeClient);
        }

        /// <summary>
        /// Cria uma instância de MIDeClient esperando a URL de um MIDe instalado e inicializado.
        /// </summary>
        /// <param name="enderecoMIDeClient">Endereço IP e a porta de um MIDe instalado e inicializado.</param>
        public MIDe(string enderecoMIDeClient)
        {
            urlMIDeClient = string.Format("http://{0}/", enderecoMIDeClient);
        }

        #endregion Construtor

        #region Métodos

        /// <summary>
        /// Aplica a codificação padrão (1252) externa sobre o string recebido como parâmetro.
        /// </summary>
        /// <param name="texto">String que deve receber a codificação correta.</param>
        /// <returns>String com a codificação correta.</returns>
        public string AjustarEncoding(string texto)
        {
            // Re-encodes the text between code page 1252 and UTF-8, on Windows-1252 which the
            // platform supports by default in .NET Framework.
            return texto.ToEncoding(Encoding.GetEncoding(1252), Encoding.UTF8);
        }

        /// <summary>
        /// Associa o Equipamento SAT ao Aplicativo Comercial, isto é, envia o CNPJ do estabelecimento comercial e a assinatura resultante do processo de concatenação do CNPJ da Software House com o CNPJ do estabelecimento comercial para o Equipamento SAT.
        /// </summary>
        /// <param name="numeroSessao">Número de sessão associado com a mensagem.</param>
        /// <param name="codigoAtivacao">Código de ativação que deve ser gerado na instalação do equipamento e fornecido para o contribuinte.</param>
        /// <param name="cnpjValue">CNPJ do estabelecimento comercial.</param>
        /// <param name="assinaturaCNPJs">Assinatura resultante do processo de concatenação do CNPJ da Software House com o CNPJ do estabelecimento comercial.</param>
        /// <returns>Texto que representa retorno da função.</returns>
        public string AssociarAssinatura(int numeroSessao, string codigoAtivacao, string cnpjValue, string assinaturaCNPJs)
        {
            // Always returns an empty string and sends nothing to the middleware.
            return string.Empty;
        }

        /// <summary>
        /// Solicita o cancelamento do último CF-e de venda gerado pelo Aplicativo Comercial, enviando o CF-e de cancelamento correspondente.
        /// </summary>
        /// <param name="numeroSessao">Número de sessão associado com a mensagem.</param>
        /// <param name="codigoAtivacao">Código de ativação que deve ser gerado na instalação do equipamento e fornecido para o contribuinte.</param>
        /// <param name="chaveAcessoCFe">Chave de acesso da CF-e.</param>
        /// <param name="dadosCancelamento">XML do cupom de cancelamento.</param>
        /// <returns>Texto que representa retorno da função.</returns>
        public string CancelarUltimaVenda(int numeroSessao, string codigoAtivacao, string chaveAcessoCFe, string dadosCancelamento)
        {
            var retorno = string.Empty;

            #region MIDe

            var satOperacao = OperacaoSAT.CancelarUltimaVenda;

            // The cancellation XML is parsed before the try block, so malformed XML or a missing
            // CFeCanc/infCFe/chCanc node throws to the caller instead of being turned into a
            // return string by tratarExcecao.
            var dados = xmlCancelamentoSATParaJsonMIDe(numeroSessao, dadosCancelamento);

            try
            {
                var resposta = HttpRequest.Post<dynamic>(urlMIDeClient + "NFCe/Cancela", dados, TiposLog.Bravo);

                retorno = tratarRespostaSATMIDe(numeroSessao, resposta, satOperacao);
            }
            catch (Exception ex)
            {
                // Any transport or handling failure becomes a return string, so callers must
                // inspect the text rather than expect an exception.
                retorno = tratarExcecao(ex);
            }

            #endregion MIDe

            return retorno;
        }

        /// <summary>
        /// Converte o XML que foi gerado pelo PDVRenlaZa para Json no formato entendido pelo MIDe,
        /// para que a chamada do ws seja feita tanto para nota normal quanto para cancelamento
        /// </summary>
        private static dynamic xmlCancelamentoSATParaJsonMIDe(int protocolo, string dadosCancelamento)
        {
            dynamic dados = new ExpandoObject();
            XDocument docCancCFeSAT = XDocument.Parse(dadosCancelamento);

            // The same field set is sent for authorization and cancellation, so a cancellation
            // also asks for the XML to be returned.
            dados.devolvexml = true;

            // The session number travels as the middleware's protocol, which is what
            // ConsultarNumeroSessao later looks results up by.
            dados.Protocolo = protocolo;

            // The cash register number is read by tag name from the raw XML string rather than
            // from the parsed document.
            dados.numerocaixa = SAT.ObterValorTagCFeSAT(dadosCancelamento, "numeroCaixa", null, false);

            // The key of the sale being cancelled comes from the chCanc attribute, reduced to its
            // digits only; if the element or attribute is absent, this line throws.
            dados.chNFe = docCancCFeSAT.Element("CFeCanc").Element("infCFe").Attribute("chCanc").Value.ObterApenasNumeros();

            return dados;
        }

        /// <summary>
        /// Consulta no MIDe o resultado do protocolo correspondente ao número de sessão informado.
        /// </summary>
        public string ConsultarNumeroSessao(int numeroSessao, string codigoAtivacao, int numeroSessaoConsultar)
        {
            var retorno = string.Empty;

            try
            {
                #region MIDe

                // The lookup is interpreted as a sale result, so the handler formats it like an
                // EnviarDadosVenda response.
                var satOperacao = OperacaoSAT.EnviarDadosVenda;

                // The session being looked up goes in as the protocol; the response is still
                // tagged with the caller's own numeroSessao.
                var dados = ConsultarProtocolo(string.Empty, numeroSessaoConsultar.ToString());

                retorno = tratarRespostaSATMIDe(numeroSessao, dados, satOperacao);

                #endregion MIDe
            }
            catch (Exception ex)
            {
                retorno = tratarExcecao(ex);
            }

            return retorno;
        }

        /// <summary>
        /// Retorna o status de funcionamento do SAT.
        /// </summary>
        /// <param name="numeroSessao">Número de sessão associado com a mensagem.</param>
        /// <param name="codigoAtivacao">Código de ativação que deve ser gerado na instalação do equipamento e fornecido para o contribuinte.</param>
        /// <returns>Texto que representa retorno da função.</returns>
        public string ConsultarStatusOperacional(int numeroSessao, string codigoAtivacao)
        {
            var retorno = string.Empty;

            try
            {
                #region MIDe

                var satOperacao = OperacaoSAT.ConsultarStatusOperacional;

                var resposta = HttpRequest.Get<dynamic>(urlMIDeClient + "SAT/ConsultarStatus", TiposLog.Bravo);

                // A response without cStat goes through the common handler; when cStat is present,
                // the status code and message are returned directly as "code - message".
                if (resposta.cStat == null)
                {
                    retorno = tratarRespostaSATMIDe(numeroSessao, resposta, satOperacao);
                }
                else
                {
                    retorno = string.Format("{0} - {1}", resposta.cStat, resposta.mensagem);
                }

                #endregion MIDe
            }
            catch (Exception ex)
            {
                retorno = tratarExcecao(ex);
            }

            return retorno;
        }

        /// <summary>
        /// Envia uma solicitação de Venda para o SAT.
        /// </summary>
        /// <param name="numeroSessao">Número de sessão associado com a mensagem.</param>
        /// <param name="codigoAtivacao">Código de ativação que deve ser gerado na instalação do equipamento e fornecido para o contribuinte.</param>
        /// <param name="dadosVenda">XML do CF-e de Venda ou de Cancelamento de CF-e.</param>
        /// <returns>Texto que representa retorno da função</returns>
        public string EnviarDadosVenda(int numeroSessao, string codigoAtivacao, string dadosVenda)
        {
            var retorno = string.Empty;

            var satOperacao = OperacaoSAT.EnviarDadosVenda;

            #region MIDe

            // Conversion runs outside the try block, so a failure while building the request body
            // reaches the caller rather than being returned as text.
            var dados = xmlVendaSATParaJsonMIDe(numeroSessao, dadosVenda);

            try
            {
                var resposta = HttpRequest.Post<dynamic>(urlMIDeClient + "NFCe/Autoriza", dados, TiposLog.Bravo);

                retorno = tratarRespostaSATMIDe(numeroSessao, resposta, satOperacao);
            }
            catch (Exception ex)
            {
                retorno = tratarExcecao(ex);
            }

            #endregion MIDe

            return retorno;
        }

        #endregion Métodos
    }
}
