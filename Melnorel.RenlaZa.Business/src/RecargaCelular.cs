/*
 * Sells mobile phone credit through a provider's XML web service. Static fields hold the endpoint,
 * the credentials, one reusable ConexaoWeb and the carrier catalog, and
 * InicializarFuncionalidadeRecargaCelular must fill them before any other call.
 * SolicitarRecargaCelular walks the operator through modality, carrier, phone number, product and
 * amount. It then either authorizes an online top-up at once or builds a local PIN record, which
 * EncerrarOperacaoReceitaRecargaCelular authorizes later. Every web call follows the same order:
 * WebPostRequest, Add for each parameter, GetResponse, a check for the root tag, then a scan for
 * an erro element. Confirming or undoing, printing receipts on the fiscal printer and saving
 * carriers, products and top-ups through the DAO complete the sale.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Globalization;


namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe responsável por toda a lógica de Recarga de Celular.
    /// </summary>
    public class RecargaCelular
    {
        /// <summary>
        /// Endpoint built by InicializarFuncionalidadeRecargaCelular. It stays null until that
        /// method runs, and every request in this class posts to it.
        /// </summary>
        private static string url = null;
        /// <summary>
        /// Store login, user login and password are sent as loja_primaria, nome_primario and
        /// senha_primaria on every request. A store login of "teste" also switches on
        /// ambienteTestes.
        /// </summary>
        private static string loginLoja = null;
        private static string loginUsuario = null;
        /// <summary>
        /// Holds the password already decrypted by Sistema.DescriptografarSenha, or the fixed test
        /// value in development mode.
        /// </summary>
        private static string senhaUsuario = null;
        /// <summary>
        /// One connection object shared by every web call. Each request begins with WebPostRequest,
        /// adds its parameters, then reads GetResponse, so one request is fully built and sent
        /// before the next begins.
        /// </summary>
        private static ConexaoWeb conexaoRV = null;
        /// <summary>
        /// Catalog kept after filtering by the terminal's state. Only carriers with at least one
        /// surviving product are kept. SolicitarRecargaCelular reads it to build its selection
        /// lists.
        /// </summary>
        private static List<OperadoraTelefonia> operadorasDisponiveis = null;
        /// <summary>
        /// True when the store login is "teste". It makes
        /// ImprimirRelatoriosGerenciaisRecargasCelulares add a banner marking the receipt as a test
        /// operation.
        /// </summary>
        private static bool ambienteTestes = false;
        /// <summary>
        /// Timeout in seconds passed to every GetResponse call.
        /// </summary>
        private static int segundosTimeoutWS = 60;
        /// <summary>
        /// Responses are decoded as ISO-8859-1 before being parsed as XML, so accented carrier and
        /// product names are read correctly.
        /// </summary>
        private static Encoding encodingRetornoWS = Encoding.GetEncoding("ISO-8859-1");


        /// <summary>
        /// Inicializa a funcionalidade de Recarga de Celular, retornando informando se foi possível recuperar as operadoras e produtos.
        /// </summary>
        public static bool InicializarFuncionalidadeRecargaCelular()
        {
            // The feature runs only when this setting converts to exactly 1. Any other value
            // returns false before any setting is validated or any request is made.
            if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PermitirFuncionalidadRecargaCelular)) != 1) return false;

            //Verificando se existe alguma forma de pagamento configurada.
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PermitirRecargaCelularEmDinheiro) == "n" &&
                LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PermitirRecargaCelularEmCartao) == "n"     &&
                !TEF.VerificarExistenciaAlgumTEFIniciado())
            {
                // Reached only when both the cash and card settings read "n" and no TEF session
                // has been started, which leaves no way to take payment for a top-up.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Nenhuma forma de pagamento está disponível para a Recarga de Celular.\r\n\r\nPor favor, revise a configuração dessa funcionalidade.", TiposMensagem.Aviso);
                return false;
            }

            // In development mode the credential check is skipped, because the test credentials
            // set below replace the configured ones.
            if (CacheDados.ModoDesenvolvimento == false)
                if (Util.IsNullOrTrimEmpty(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.LoginRV)) ||
                    Util.IsNullOrTrimEmpty(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.LoginUsuarioRV)) ||
                    Util.IsNullOrTrimEmpty(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SenhaUsuarioRV)))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não será possível efetuar Recargas de Celulares, pois os dados de acesso ao sistema RV não foram configurados.", TiposMensagem.Aviso);
                    return false;
                }

            // The host comes from the cfwin.cfg key "Host WS Recarga Celular RV" (default the RV
            // host). A port setting greater than zero is appended as ":port" after the host. With
            // zero or less, the default port of the scheme is used.
            string hostRV = Util.LerCFG(System.IO.Path.Combine(Util.PastaExecutavel, "cfwin.cfg"), "Host WS Recarga Celular RV");
            url = Util.IsNullOrTrimEmpty(hostRV) ? "https://www.cellcard.com.br" : hostRV.TrimEnd('/');
            int porta = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PortaRV));
            if (porta > 0)
                url += ":" + porta.ToString();

            // Development mode replaces the endpoint (when no host is set) and all three credentials. Because the store
            // login becomes "teste", ambienteTestes is set true a few lines below.
            if (CacheDados.ModoDesenvolvimento)
            {
                url = Util.IsNullOrTrimEmpty(hostRV) ? "https://teste.cellcard.com.br" : url;
                loginLoja = "teste";
                loginUsuario = "teste";
                senhaUsuario = "SENHA_TESTE_PLACEHOLDER";
            }
            else
            {
                loginLoja = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.LoginRV);
                loginUsuario = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.LoginUsuarioRV);
                // The stored password is decrypted before use. The plain value is kept only in the
                // static field.
                senhaUsuario = Sistema.DescriptografarSenha(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SenhaUsuarioRV));
            }
            // The integration path is appended last, after the optional port or the development
            // host override, so it ends up on every endpoint.
            url += "/integracao_xml.php";
            ambienteTestes = loginLoja == "teste";

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Obtendo produtos disponíveis para Recarga de Celular");
            // A fresh connection is created on every initialization. The catalog download below is
            // the first request made on it.
            conexaoRV = new ConexaoWeb();
            // The status message stays visible during the catalog download and is hidden whatever
            // the outcome. The download's result becomes this method's return value.
            bool retornarTrue = ObterOperacoesDisponiveis();
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            return retornarTrue;
        }

        /// <summary>
        /// Obtém a lista de operadoras em que os produtos são compatíveis com todas as modalidades suportadas no estado do caixa.
        /// </summary>
        public static bool ObterOperacoesDisponiveis()
        {
            try
            {
                // Starts a new request. The parameters added below form its body, and GetResponse
                // sends it and waits up to segundosTimeoutWS seconds.
                conexaoRV.WebPostRequest(url, false);
                conexaoRV.Add("codigo_transacao", "1");
                conexaoRV.Add("loja_primaria", loginLoja);
                conexaoRV.Add("nome_primario", loginUsuario);
                conexaoRV.Add("senha_primaria", senhaUsuario);
                conexaoRV.Add("versao", "3.95");
                string retornoWS = conexaoRV.GetResponse(segundosTimeoutWS, encodingRetornoWS);

                // Extra logging stores the whole raw response, or "NULL" when nothing came back.
                if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Comunicacao, "Obtendo operadoras/produtos para recarga de celular. Retorno do WS:\r\n" + (retornoWS ?? "NULL"));

                // Any response without the root tag is shown as an authentication failure and
                // returns false. The existing catalog is kept, because the list is replaced only
                // further down.
                if (!retornoWS.Contains("<cellcard>"))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Falha de autenticação no sistema da RV Tecnologia.\r\nPor favor, revise as configurações de login e senha.", TiposMensagem.Erro, "Recarga de Celular");
                    return false;
                }

                // The catalog is replaced only after the root check passes. A failure before this
                // point leaves the previous catalog in place.
                operadorasDisponiveis = new List<OperadoraTelefonia>();

                XDocument XMLRetorno = XDocument.Parse(retornoWS);

                // An erro element anywhere in the document aborts the load. Only the first one is
                // shown, with its code, its message and, when present and not blank, the carrier
                // error.
                if (!Util.IsNullOrEmpty(XMLRetorno.Descendants("erro")))
                {
                    XElement elemErro = XMLRetorno.Descendants("erro").First();

                    string codigo = elemErro.Element("codigo").Value;
                    string mensagem = elemErro.Element("mensagem").Value;
                    string erroOperadora = elemErro.Element("erroOperadora") != null ? elemErro.Element("erroOperadora").Value : null;

                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(string.Format("Houve um erro na consulta das operadoras e produtos disponíveis!\r\n\r\nCódigo: {0}\r\nMensagem: {1}{2}.", codigo, mensagem, Util.IsNullOrTrimEmpty(erroOperadora) ? string.Empty : "\r\nErro Operadora: " + erroOperadora), TiposMensagem.Erro, "Recarga de Celular");
                    return false;
                }

                // Each carrier is filtered by the terminal's state (Sistema.Registro.UF), then its
                // products are filtered one by one.
                foreach (XElement elemOperadora in XMLRetorno.Descendants("operadora"))
                {
                    //Pulando operadoras que não estão disponíveis para o estado do caixa corrente.
                    //Obs.: Se a TAG "<estadoOperadora>" passado pelo WebServices não estiver presenta no XML, isso
                    //significa que a operadora está disponível para todos os estados brasileiros.
                    if (!Util.IsNullOrEmpty(elemOperadora.Descendants("estadoOperadora")))
                    {
                        // The state tags are uppercased before comparison, so "sp" matches a
                        // terminal registered as "SP". The first match ends the scan.
                        bool encontrouEstadoCaixaNaListaDaOperadora = false;
                        foreach (XElement elemEstadoOperadora in elemOperadora.Descendants("estadoOperadora"))
                        {
                            if (elemEstadoOperadora.Value.ToUpper() == Sistema.Registro.UF)
                            {
                                encontrouEstadoCaixaNaListaDaOperadora = true;
                                break;
                            }
                        }
                        if (!encontrouEstadoCaixaNaListaDaOperadora)
                            continue;
                    }

                    // A new catalog object is built for each carrier, separate from the rows that
                    // recuperarSalvarOperadora stores later.
                    OperadoraTelefonia operadora = new OperadoraTelefonia
                    {
                        Codigo = elemOperadora.Element("codigoOperadora").Value,
                        Nome = elemOperadora.Element("nomeOperadora").Value,
                        Produtos = new List<ProdutoRecargaTelefone>()
                    };

                    foreach (XElement elemProduto in elemOperadora.Descendants("produto"))
                    {
                        ProdutoRecargaTelefone produto = new ProdutoRecargaTelefone
                        {
                            Codigo = elemProduto.Element("codigoProduto").Value,
                            Nome = elemProduto.Element("nomeProduto").Value,
                            PrecoVenda = Util.ToDouble(elemProduto.Element("precovendaProduto").Value.Replace('.', ',')),
                            PrecoVariavel = Util.ToInt32(elemProduto.Element("precoVariavelProduto").Value) == 1,
                            DiasValidadeCreditos = Util.ToInt32(elemProduto.Element("validadeProduto").Value),
                            ValorMinimo = Util.ToDouble(elemProduto.Element("valorMinimoProduto").Value.Replace('.', ',')),
                            ValorMaximo = Util.ToDouble(elemProduto.Element("valorMaximoProduto").Value.Replace('.', ',')),
                            ValorIncremento = Util.ToDouble(elemProduto.Element("valorIncrementoProduto").Value.Replace('.', ',')),
                            DDDsPermitidosParaRecargaOnline = new List<int>(),
                            EstadosPermitidosParaRecargaPIN = new List<string>()
                        };

                        string modeloRecarga = elemProduto.Element("modeloRecarga").Value.ToUpper();
                        // The comparison ignores case. "ONLINE" maps to RecargaOnline, "PIN" maps
                        // to PIN, and any other value, empty included, maps to AmbasModalidades.
                        produto.Modalidade = modeloRecarga == "ONLINE" ? ModalidadesRecargaCelular.RecargaOnline : (modeloRecarga == "PIN" ? ModalidadesRecargaCelular.Pin : ModalidadesRecargaCelular.AmbasModalidades);

                        //Analisando os estados do caixa para ver se o produto pode ser vendido neles, filtrando produtos na modalidade PIN.
                        bool produtoPermitidoParaEstadoCaixaCorrente = false;
                        // Becomes true once any non-blank estadoProduto is seen. A product whose
                        // state tags are all blank, or that has none, counts as sold in every
                        // state.
                        bool produtoAindaNaoFoiMarcadoComEstadosPermitidos = false;
                        foreach (XElement elemEstadoProduto in elemProduto.Descendants("estadoProduto"))
                        {
                            string estadoElem = elemEstadoProduto.Value.ToUpper();
                            if (!Util.IsNullOrTrimEmpty(estadoElem))
                                produtoAindaNaoFoiMarcadoComEstadosPermitidos = true;

                            // Every state read up to and including a match is kept on the product.
                            produto.EstadosPermitidosParaRecargaPIN.Add(estadoElem);

                            // A match marks the product as allowed here and stops reading further
                            // state tags.
                            if (estadoElem == Sistema.Registro.UF)
                            {
                                produtoPermitidoParaEstadoCaixaCorrente = true;
                                break;
                            }
                        }

                        //Se nenhum estado não foi passado pelo XML, então o produto serve para todos os estados.
                        if (!produtoAindaNaoFoiMarcadoComEstadosPermitidos)
                            produtoPermitidoParaEstadoCaixaCorrente = true;

                        //Pulando o produto caso a sua modalidade seja PIN e ele não esteja liberado para o estado corrente.
                        if (produto.Modalidade == ModalidadesRecargaCelular.Pin && !produtoPermitidoParaEstadoCaixaCorrente)
                            continue;

                        //Obtendo todos os DDDs permitidos para o produto de RECARGA ONLINE.
                        foreach (XElement elemDddProduto in elemProduto.Descendants("dddProduto"))
                            produto.DDDsPermitidosParaRecargaOnline.Add(Util.ToInt32(elemDddProduto.Value));

                        // Online and both-modality products always reach this line, whatever the
                        // state check gives. Only PIN products are dropped for the terminal's
                        // state.
                        operadora.Produtos.Add(produto);
                    }

                    // A carrier left with no products after filtering is not offered at all.
                    if (!Util.IsNullOrEmpty(operadora.Produtos))
                        operadorasDisponiveis.Add(operadora);
                }

                // Every carrier was filtered out, so the feature reports that nothing is available
                // and returns false.
                if (Util.IsNullOrEmpty(operadorasDisponiveis))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existe nenhuma operadora disponível para Recarga de Celular.", TiposMensagem.Aviso, "Recarga de Celular");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Network, parsing or missing-element failures land here. The details always go to
                // the communication log.
                Util.GerarLog(TiposLog.Comunicacao, "ERRO ao tentar obter as operadoras/produtos disponíveis para Recarga de Celular: " + Util.GetExceptionDetails(ex));
                
                // The error message appears only when no catalog exists. If a previous load
                // succeeded and this one fails before the list is replaced, the old catalog stays
                // and the method returns true.
                if (Util.IsNullOrEmpty(operadorasDisponiveis))
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não foi possível inicializar a funcionalidade de Recarga de Celular.\r\n\r\nVerifique a conexão com a Internet e reinicie o sistema quando ela estiver reestabelecida.", TiposMensagem.Erro, "Recarga de Celular");
            }

            // Success means at least one carrier is available.
            return !Util.IsNullOrEmpty(operadorasDisponiveis);
        }

        /// <summary>
        /// Solicita a seleção de uma operadora, produto, número do telefone (no caso de Recarga Online) e de autorização da recarga junto ao WebServices RV Tecnologia.
        /// </summary>
        /// <param name="modalidadeSolicitada">Indica a modalidade de recarga que se está solicitando (PIN ou Recarga Online).
        /// Se esse parâmetro não for passado significa que os dois tipos de modalidades estão disponíveis na funcionalidade de Recarga de Celular.</param>
        /// <returns>Dados da recarga caso tenha sido solicitada com sucesso, caso contrário retorna nulo.</returns>
        public static Data.RecargaCelular SolicitarRecargaCelular(ModalidadesRecargaCelular? modalidadeSolicitada)
        {
            // trocarOpcoes makes a selection loop show its dialog again. abortarOperacao is set
            // once the operator confirms a cancel, and it ends the flow with null.
            bool trocarOpcoes = false;
            bool abortarOperacao = false;
            RetornoComunicacaoUsuario resultado;
            string tituloOperacao;

            // A null argument lets the configuration decide the modality. The stored setting is
            // offset by one before being cast to the enum.
            if (!modalidadeSolicitada.HasValue)
            {
                //Obtendo o código da modalidade permitida na funcionalidade (+1 da configuração porque o código do Enum começa com 0 na primeira opção).
                ModalidadesRecargaCelular modalidadeSelecionadaUsuarioNaConfiguracao = (ModalidadesRecargaCelular)(Util.ToInt16(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ModalidadesDisponiveisRecargaCelular)) + 1);

                // When the configuration allows both modalities, the operator chooses one. Any
                // other configured value is used directly.
                if (modalidadeSelecionadaUsuarioNaConfiguracao == ModalidadesRecargaCelular.AmbasModalidades)
                {
                    List<ItemListaOpcoes> opcoes = new List<ItemListaOpcoes>
                    {
                        new ItemListaOpcoes(1, "Venda de PIN"),
                        new ItemListaOpcoes(2, "Recarga online")
                    };

                    // Closing the list asks whether to cancel. Answering no shows the list again,
                    // and answering yes aborts.
                    do
                    {
                        trocarOpcoes = false;
                        resultado = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Recarga de Celular", opcoes, true, false, "Selecione a modalidade");
                        if (resultado.Resultado != TiposRetornoComunicacaoUsuario.Sucesso)
                            if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Recarga de Celular", "Deseja realmente cancelar a operação?", TiposMensagem.Pergunta, false))
                                abortarOperacao = true;
                            else
                                trocarOpcoes = true;
                    } while (trocarOpcoes);

                    if (abortarOperacao)
                        return null;

                    // Option 1 selects PIN and option 2 selects online.
                    if ((resultado.Conteudo as ItemListaOpcoes).Id == 1)
                        modalidadeSolicitada = ModalidadesRecargaCelular.Pin;
                    else
                        modalidadeSolicitada = ModalidadesRecargaCelular.RecargaOnline;
                }
                else
                    modalidadeSolicitada = modalidadeSelecionadaUsuarioNaConfiguracao;
            }

            //Buscando operadoras que possuem produtos na modalidade escolhida.
            tituloOperacao = modalidadeSolicitada == ModalidadesRecargaCelular.Pin ? "Venda de PIN" : "Recarga online";
            // A carrier qualifies when it has at least one product of the chosen modality or of
            // AmbasModalidades.
            List<OperadoraTelefonia> operadorasParaModalidadeSelecionada = encontrarOperadorasComProdutosModalidadeSelecionada(operadorasDisponiveis, modalidadeSolicitada.Value);
            if (Util.IsNullOrEmpty(operadorasParaModalidadeSelecionada))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existe nenhuma operadora disponível para essa operação.", TiposMensagem.Informacao, tituloOperacao);
                return null;
            }

            //Solicitando a operadora a ser utilizada na recarga.
            List<ColunaGridSelecao> colunas = new List<ColunaGridSelecao>
            {
                new ColunaGridSelecao("Nome", "Operadora", 130, TiposCampoPesquisa.Texto)
            };

            // The carrier grid repeats until the operator picks a carrier or confirms the cancel.
            do
            {
                trocarOpcoes = false;
                resultado = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao(tituloOperacao, colunas, operadorasParaModalidadeSelecionada, "Selecione a operadora");
                if (resultado.Resultado != TiposRetornoComunicacaoUsuario.Sucesso)
                    if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Recarga de Celular", "Deseja realmente cancelar a operação?", TiposMensagem.Pergunta, false))
                        abortarOperacao = true;
                    else
                        trocarOpcoes = true;
            } while (trocarOpcoes);

            if (abortarOperacao)
                return null;

            // The carrier object picked in the grid comes from the in-memory catalog, so its
            // Produtos list carries the filtered products and their DDDs.
            OperadoraTelefonia operadoraSelecionada = resultado.Conteudo as OperadoraTelefonia;
            
            string ddd = string.Empty;
            string numerosTelefoneRedigitadosString = string.Empty;
            string numeroTelefoneString = string.Empty;
            bool confirmouDigitacaoNumeroTelefoneCorretamente = false;

            // Only online top-ups ask for a phone number. For PIN, ddd and numeroTelefoneString
            // stay empty.
            if (modalidadeSolicitada == ModalidadesRecargaCelular.RecargaOnline)
            {
                // Each pass asks for the number and then for its confirmation. A mismatch between
                // the two restarts both entries.
                do
                {
                    string numeroTelefoneString1 = string.Empty;
                    string numeroTelefoneString2 = string.Empty;

                    //DDD + número do telefone
                    do
                    {
                        numeroTelefoneString1 = string.Empty;
                        trocarOpcoes = false;
                        // The length is checked again after the dialog returns, whatever limits
                        // the dialog itself enforces, so only 10 or 11 digits, DDD included, get
                        // through.
                        resultado = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico(tituloOperacao, "Informe o número do telefone celular, com DDD", false, 0, null, null, 10, 11, true, false, null, true);
                        if (resultado.Resultado == TiposRetornoComunicacaoUsuario.Sucesso)
                        {
                            numeroTelefoneString1 = resultado.Conteudo as string;
                            //Somente ter tamanho mínimo e máximo se estiver configurado o "Editor"!
                            if (numeroTelefoneString1.Length < 10 || numeroTelefoneString1.Length > 11)
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O número do telefone, incluindo o DDD, deve ter entre 10 e 11 dígitos.\r\nPor favor, digite novamente o número do telefone com DDD.", TiposMensagem.Informacao, tituloOperacao);
                                trocarOpcoes = true;
                            }
                        }
                        else
                        {
                            if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Recarga de Celular", "Deseja realmente cancelar a operação?", TiposMensagem.Pergunta, false))
                                abortarOperacao = true;
                            else
                                trocarOpcoes = true;
                        }
                    } while (trocarOpcoes);

                    // A cancel in the first entry leaves the outer loop with
                    // confirmouDigitacaoNumeroTelefoneCorretamente still false.
                    if (abortarOperacao)
                        break;

                    //Confirmando número do telefone.
                    do
                    {
                        numeroTelefoneString2 = string.Empty;
                        trocarOpcoes = false;
                        resultado = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico(tituloOperacao, "Confirme o número do telefone celular, com DDD", false, 0, null, null, 10, 11, true, false, null, true);
                        if (resultado.Resultado == TiposRetornoComunicacaoUsuario.Sucesso)
                        {
                            numeroTelefoneString2 = resultado.Conteudo as string;
                            //Somente ter tamanho mínimo e máximo se estiver configurado o "Editor"!
                            if (numeroTelefoneString2.Length < 10 || numeroTelefoneString2.Length > 11)
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O número do telefone, incluindo o DDD, deve ter entre 10 e 11 dígitos.\r\nPor favor, digite novamente o número do telefone com DDD.", TiposMensagem.Informacao, tituloOperacao);
                                trocarOpcoes = true;
                            }
                        }
                        else
                        {
                            if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Recarga de Celular", "Deseja realmente cancelar a operação?", TiposMensagem.Pergunta, false))
                                abortarOperacao = true;
                            else
                                trocarOpcoes = true;
                        }
                    } while (trocarOpcoes);

                    if (abortarOperacao)
                        break;

                    // The two entries must match exactly. Otherwise the message is shown and the
                    // outer loop asks for both again.
                    if (numeroTelefoneString1 != numeroTelefoneString2)
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Os números digitados não conferem!\r\nPor favor, digite novamente o número do telefone com DDD.", TiposMensagem.Informacao, tituloOperacao);
                    else
                    {
                        confirmouDigitacaoNumeroTelefoneCorretamente = true;
                        numerosTelefoneRedigitadosString = numeroTelefoneString1;
                    }
                } while (!confirmouDigitacaoNumeroTelefoneCorretamente);

                // The outer loop only ends without confirmation when the operator cancels.
                if (!confirmouDigitacaoNumeroTelefoneCorretamente)
                    return null;

                //Obtendo DDD e número do telefone do número de telefone informado.
                ddd = numerosTelefoneRedigitadosString.Substring(0, 2);
                // The first two digits are the DDD. For example, "11987654321" gives ddd "11" and
                // number "987654321".
                numeroTelefoneString = numerosTelefoneRedigitadosString.Substring(2);
            }

            //Solicitando a produto/recarga a ser efetivado.
            List<ProdutoRecargaTelefone> produtosModeloEscolhido = obterProdutosRecargaDisponiveis(operadoraSelecionada.Produtos, modalidadeSolicitada.Value, ddd);
            // For online top-ups, only products whose DDD list holds the typed DDD are kept. For
            // PIN, the empty DDD means only the modality is filtered. The message below depends on
            // whether a DDD was given.
            if (Util.IsNullOrEmpty(produtosModeloEscolhido))
            {
                if (Util.IsNullOrTrimEmpty(ddd))
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existe nenhuma recarga disponível para a operadora selecionada.", TiposMensagem.Informacao, tituloOperacao);
                else
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existe nenhuma recarga disponível para o DDD informado.", TiposMensagem.Informacao, tituloOperacao);
                return null;
            }

            // The grid always shows the product name. The other columns appear only when at least
            // one listed product needs them.
            colunas = new List<ColunaGridSelecao>
            {
                new ColunaGridSelecao("Nome", "Produto", 80, TiposCampoPesquisa.Texto)
            };
            bool existeProdutoRecargaPrecoFixo;
            bool existeProdutoRecargaPrecoVariavel;
            bool existeProdutoRecargaComValidadeConhecida;
            // Checks whether the list has fixed-price products, variable-price products and
            // products with a known validity.
            verificarCaracteristicasProdutos(produtosModeloEscolhido, out existeProdutoRecargaPrecoFixo, out existeProdutoRecargaPrecoVariavel, out existeProdutoRecargaComValidadeConhecida);
            // The fixed price is shown through PrecoApresentacaoTelaSelecao with 0 as the last
            // column argument. Variable-price products get 2 on their limit columns.
            if (existeProdutoRecargaPrecoFixo)
                colunas.Add(new ColunaGridSelecao("PrecoApresentacaoTelaSelecao", "Preço (R$)", 60, TiposCampoPesquisa.Decimal2, 0));
            if (existeProdutoRecargaPrecoVariavel)
            {
                colunas.Add(new ColunaGridSelecao("ValorMinimo", "Mínimo (R$)", 60, TiposCampoPesquisa.Decimal2, 2));
                colunas.Add(new ColunaGridSelecao("ValorMaximo", "Máximo (R$)", 60, TiposCampoPesquisa.Decimal2, 2));
                colunas.Add(new ColunaGridSelecao("ValorIncremento", "Incremento (R$)", 60, TiposCampoPesquisa.Decimal2, 2));
            }
            // The validity column appears only if some product has more than zero days.
            if (existeProdutoRecargaComValidadeConhecida)
                colunas.Add(new ColunaGridSelecao("DiasValidadeCreditos", "Validade (dias)", 80, TiposCampoPesquisa.NumericoSemMascara, 0));
            

            // The selected carrier's name is shown above the product grid. Closing the grid asks
            // whether to cancel, like the earlier lists.
            do
            {
                trocarOpcoes = false;
                resultado = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao(tituloOperacao, colunas, produtosModeloEscolhido, string.Format("Operadora: {0}\r\n\r\nSelecione o produto", operadoraSelecionada.Nome));
                if (resultado.Resultado != TiposRetornoComunicacaoUsuario.Sucesso)
                    if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Recarga de Celular", "Deseja realmente cancelar a operação?", TiposMensagem.Pergunta, false))
                        abortarOperacao = true;
                    else
                        trocarOpcoes = true;
            } while (trocarOpcoes);

            if (abortarOperacao)
                return null;

            // For fixed-price products valorDigitadoRecarga stays 0, and later steps use
            // PrecoVenda in its place.
            ProdutoRecargaTelefone produtoSelecionado = resultado.Conteudo as ProdutoRecargaTelefone;
            double valorDigitadoRecarga = 0;

            // A variable-price product needs a typed amount that passes the minimum, maximum and
            // increment rules and is then confirmed.
            if (produtoSelecionado.PrecoVariavel)
            {
                bool confirmouValor = false;
                do
                {
                    // The prompt shows the product's limits as currency, so the operator sees the
                    // same rules the checks below enforce.
                    string mensagem = string.Format("Operadora: {0}\r\nProduto: {1}\r\nMínimo: {2:c} - Máximo: {3:c} - Incremento: {4:c}\r\n\r\nInforme o valor da recarga, seguindo as regras acima.", operadoraSelecionada.Nome, produtoSelecionado.Nome, produtoSelecionado.ValorMinimo, produtoSelecionado.ValorMaximo, produtoSelecionado.ValorIncremento);

                    do
                    {
                        trocarOpcoes = false;
                        // The dialog takes a number with two decimals, bounded from 0 up to
                        // ValorMaximo. Its text is converted to a double right after.
                        resultado = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("Recarga de Celular", mensagem, true, 2, 0, produtoSelecionado.ValorMaximo, null, null, true, false, null, false);
                        if (resultado.Resultado != TiposRetornoComunicacaoUsuario.Sucesso)
                            if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Recarga de Celular", "Deseja realmente cancelar a operação?", TiposMensagem.Pergunta, false))
                                abortarOperacao = true;
                            else
                                trocarOpcoes = true;
                    } while (trocarOpcoes);

                    // A confirmed cancel leaves the value loop with confirmouValor false, and the
                    // flow then returns null.
                    if (abortarOperacao)
                        break;

                    valorDigitadoRecarga = Util.ToDouble(resultado.Conteudo as string);

                    // The rules run in order and each limit of zero is skipped: minimum, then
                    // maximum, then the increment. The remainder is taken in decimal so amounts
                    // like 0.50 stay exact. With increment 5, 25.00 passes, while 27.50 leaves
                    // 2.50 and is rejected. Only an amount that passes all three is offered for
                    // confirmation.
                    if (produtoSelecionado.ValorMinimo > 0 && valorDigitadoRecarga < produtoSelecionado.ValorMinimo)
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("O valor mínimo é {0:c}", produtoSelecionado.ValorMinimo), TiposMensagem.Informacao, "Recarga de Celular");
                    else if (produtoSelecionado.ValorMaximo > 0 && valorDigitadoRecarga > produtoSelecionado.ValorMaximo)
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("O valor máximo é {0:c}", produtoSelecionado.ValorMaximo), TiposMensagem.Informacao, "Recarga de Celular");
                    else if (produtoSelecionado.ValorIncremento > 0 && (decimal)valorDigitadoRecarga % (decimal)produtoSelecionado.ValorIncremento != 0)
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("O valor deve ser múltiplo de {0:c}", produtoSelecionado.ValorIncremento), TiposMensagem.Informacao, "Recarga de Celular");
                    else
                        confirmouValor = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Recarga de Celular", "Confirma o valor de " + valorDigitadoRecarga.ToString("c") + " ?", TiposMensagem.Pergunta, false);
                } while (!confirmouValor);

                // Reached only through a cancel, since the loop otherwise runs until the amount is
                // confirmed.
                if (!confirmouValor)
                    return null;
            }
            
            //Apresentando resumo da operação na tela para possível confirmação.
            string resumoOperacao = string.Empty;
            // Summary shown for a final yes/no. The phone line appears only for online top-ups.
            resumoOperacao += "Operadora: " + operadoraSelecionada.Nome + "\r\n";
            resumoOperacao += "Produto: " + produtoSelecionado.Nome + "\r\n";
            if (!Util.IsNullOrTrimEmpty(numeroTelefoneString))
                resumoOperacao += "Telefone: " + Util.FormatarTelefone(ddd.ToString() + numeroTelefoneString.ToString()) + "\r\n";
            // Shows the typed amount when there is one, otherwise the product's fixed price.
            resumoOperacao += "Valor: " + (valorDigitadoRecarga > 0 ? valorDigitadoRecarga : produtoSelecionado.PrecoVenda).ToString("c") + "\r\n";
            resumoOperacao += "\r\nConfirma essa recarga?";
            // Answering no drops the whole request. No web call has been made at this point.
            if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(tituloOperacao, resumoOperacao, TiposMensagem.Pergunta, false))
                return null;

            Data.RecargaCelular recargaCelular;
            // Online top-ups are authorized with the provider right away. PIN sales only build a
            // local record here, and the provider is called when the sale is closed.
            if (modalidadeSolicitada.Value == ModalidadesRecargaCelular.RecargaOnline)
            {
                recargaCelular = SolicitarAutorizacaoRecarga(modalidadeSolicitada.Value, 
                                                             operadoraSelecionada, 
                                                             produtoSelecionado, 
                                                             ddd, 
                                                             numeroTelefoneString,
                                                             valorDigitadoRecarga);
            }
            else
            {
                // The PIN record takes the typed amount or, for fixed-price products, PrecoVenda.
                // Its provider identifiers stay unset until authorization.
                recargaCelular = new Data.RecargaCelular();
                if (valorDigitadoRecarga > 0)
                    recargaCelular.Valor = valorDigitadoRecarga;
                else
                    recargaCelular.Valor = produtoSelecionado.PrecoVenda;
                recargaCelular.Modalidade = modalidadeSolicitada.Value;
                // The carrier is looked up or saved first, because recuperarSalvarProduto filters
                // by the carrier's Id.
                recargaCelular.Operadora = recuperarSalvarOperadora(operadoraSelecionada.Codigo, operadoraSelecionada.Nome);
                recargaCelular.Produto = recuperarSalvarProduto(recargaCelular.Operadora, produtoSelecionado.Codigo, produtoSelecionado.Nome);
                // The catalog's product list is placed on the stored carrier. When this record is
                // authorized later, encontrarProduto can then resolve a product code returned by
                // the provider.
                recargaCelular.Operadora.Produtos = operadoraSelecionada.Produtos;
                // The PIN record starts as Autorizada even though the provider has not been
                // contacted yet.
                recargaCelular.Situacao = SituacoesRecargaTelefone.Autorizada;
            }

            // The top-up is stored here; the caller ties it to its revenue entry and updates it.
            if (recargaCelular != null)
                DAO.Salvar(recargaCelular);
            return recargaCelular;
        }

        /// <summary>
        /// Solicita ao WebServices da RV Tecnologia a autorização da Recarga de Celular de acordo com os parâmetros passados.
        /// </summary>
        /// <param name="modalidadeSolicitada">Modalidade da Recarga de Celular.</param>
        /// <param name="operadoraSelecionada">Operadora selecionada pelo usuário na tela de Recarga de Celular.</param>
        /// <param name="produtoSelecionado">Produto selecionado pelo usuário na tela de Recarga de Celular.</param>
        /// <param name="ddd">DDD informado pelo usuário na tela de Recarga de Celular.</param>
        /// <param name="numeroTelefone">Número do celular informado pelo usuário na tela de Recarga de Celular.</param>
        /// <param name="valorDigitadoRecarga">Valor da recarga digitado pelo usuário na tela de Recarga de Celular.</param>
        /// <returns><b>Dados da recarga caso ela tenha sido autorizada, caso contrário retorna nulo.</b></returns>
        public static Data.RecargaCelular SolicitarAutorizacaoRecarga(ModalidadesRecargaCelular modalidadeSolicitada, OperadoraTelefonia operadoraSelecionada, ProdutoRecargaTelefone produtoSelecionado, string ddd, string numeroTelefone, double valorDigitadoRecarga)
        {
            Data.RecargaCelular recargaCelular = null;
            // Passing a null reference makes the private method create a new record. The result is
            // null on any failure.
            return solicitarAutorizacaoRecarga(modalidadeSolicitada, operadoraSelecionada, produtoSelecionado, ddd, numeroTelefone, valorDigitadoRecarga, ref recargaCelular);
        }

        /// <summary>
        /// Solicita ao WebServices da RV Tecnologia a autorização da Recarga de Celular de acordo com os parâmetros passados via objeto 'RecargaCelular'.
        /// </summary>
        /// <param name="recargaCelular">Objeto que representa a Recarga de Celular.</param>
        /// <returns><b>True caso a recarga tenha sido autorizada com sucesso, caso contrário retorna false.</b></returns>
        public static bool SolicitarAutorizacaoRecarga(ref Data.RecargaCelular recargaCelular)
        {
            // A DDD or phone of zero is sent as null, so a PIN record authorizes without phone
            // fields. The same object is filled in place, and success is reported as a non-null
            // result.
            Data.RecargaCelular rec = solicitarAutorizacaoRecarga(recargaCelular.Modalidade, recargaCelular.Operadora, recargaCelular.Produto, recargaCelular.DDD > 0 ? recargaCelular.DDD.ToString() : null, recargaCelular.Telefone > 0 ? recargaCelular.Telefone.ToString() : null, recargaCelular.Valor, ref recargaCelular);

            return (rec != null);
        }

        /// <summary>
        /// Solicita ao WebServices da RV Tecnologia a autorização da Recarga de Celular de acordo com os parâmetros passados.
        /// Caso o parâmetro 'ref recargaCelular' receba sua referência, serão atualizados os dados do objeto com os retornos de autorização da RV Tecnologia.
        /// </summary>
        /// <returns><b>Objeto RecargaCelular preenchido caso tenha autorizado a recarga com sucesso, caso contrário retorna nulo.</b></returns>
        private static Data.RecargaCelular solicitarAutorizacaoRecarga(ModalidadesRecargaCelular modalidadeSolicitada, OperadoraTelefonia operadoraSelecionada, ProdutoRecargaTelefone produtoSelecionado, string ddd, string numeroTelefone, double valorDigitadoRecarga, ref Data.RecargaCelular recargaCelular)
        {
            // A new transaction id is made on every attempt. The response must echo it back in its
            // codigo element.
            long idTransacao = gerarIdTransacao();
            long idTransacaoHost = 0;
            double valorRecargaFace = 0;
            double valorRecargaPreco = 0;
            DateTime vencimento = DateTime.MinValue;
            bool pago = false;
            string mensagem = null;
            string nsu = null;
            string pin = null;
            string lote = null;
            string serie = null;
            string produto = null;
            DateTime dataHostRV = DateTime.MinValue;

            try
            {
                // The status message is shown for the request. It is hidden at the end of the
                // successful path.
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Solicitando autorização para Recarga de Celular");

                conexaoRV.WebPostRequest(url, false);
                // The online request sends code 5 with DDD and phone, plus the amount when the
                // price varies. The PIN request sends code 3 with the terminal's state. Both carry
                // the terminal number and the current cashier's name.
                if (modalidadeSolicitada == ModalidadesRecargaCelular.RecargaOnline)
                {
                    conexaoRV.Add("codigo_transacao", "5");
                    conexaoRV.Add("loja_primaria", loginLoja);
                    conexaoRV.Add("nome_primario", loginUsuario);
                    conexaoRV.Add("senha_primaria", senhaUsuario);
                    conexaoRV.Add("versao", "3.95");
                    conexaoRV.Add("compra", idTransacao.ToString());
                    conexaoRV.Add("produto", produtoSelecionado.Codigo);
                    // The typed amount is sent with two decimals and a dot separator, so 25
                    // becomes "25.00". Fixed-price products send no amount.
                    if (produtoSelecionado.PrecoVariavel)
                        conexaoRV.Add("valor", Util.ToString(valorDigitadoRecarga, "0.00", '.'));
                    conexaoRV.Add("ddd", ddd);
                    conexaoRV.Add("fone", numeroTelefone);
                    conexaoRV.Add("id_terminal", Sistema.NumeroTerminal.ToString());
                    conexaoRV.Add("bitBoleto", "0");
                    conexaoRV.Add("usuario_local", Sistema.UltimoCaixa.ResponsavelAtual.Nome);
                }
                else
                {
                    conexaoRV.Add("codigo_transacao", "3");
                    conexaoRV.Add("loja_primaria", loginLoja);
                    conexaoRV.Add("nome_primario", loginUsuario);
                    conexaoRV.Add("senha_primaria", senhaUsuario);
                    conexaoRV.Add("versao", "3.95");
                    conexaoRV.Add("compra", idTransacao.ToString());
                    conexaoRV.Add("produto", produtoSelecionado.Codigo);
                    conexaoRV.Add("uf_terminal", Sistema.Registro.UF);
                    conexaoRV.Add("id_terminal", Sistema.NumeroTerminal.ToString());
                    conexaoRV.Add("bitBoleto", "0");
                    conexaoRV.Add("usuario_local", Sistema.UltimoCaixa.ResponsavelAtual.Nome);
                }
                // Sends the request and waits up to segundosTimeoutWS seconds. The response is
                // decoded as ISO-8859-1.
                string retornoWS = conexaoRV.GetResponse(segundosTimeoutWS, encodingRetornoWS);

                // Before logging, every pin element's content is replaced with asterisks.
                // Singleline lets the pattern match content that spans lines.
                if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Comunicacao, "Solicitando autorização para recarga. Retorno do WS:\r\n" + (retornoWS != null ? Regex.Replace(retornoWS, "<pin>.*?</pin>", "<pin>***</pin>", RegexOptions.Singleline) : "NULL"));

                // As in the catalog load, a response without the root tag is reported as an
                // authentication failure and nothing is saved.
                if (!retornoWS.Contains("<cellcard>"))
                {
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Falha de autenticação no sistema da RV Tecnologia.\r\nPor favor, revise as configurações de login e senha.", TiposMensagem.Erro, "Recarga de Celular");
                    return null;
                }

                XDocument XMLRetorno = XDocument.Parse(retornoWS);

                // A provider error stops the authorization and shows the first erro element's code
                // and message, plus the carrier error when present.
                if (!Util.IsNullOrEmpty(XMLRetorno.Descendants("erro")))
                {
                    XElement elemErro = XMLRetorno.Descendants("erro").First();

                    string codigo = elemErro.Element("codigo").Value;
                    string mensagemErro = elemErro.Element("mensagem").Value;
                    string erroOperadora = elemErro.Element("erroOperadora") != null ? elemErro.Element("erroOperadora").Value : null;

                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(string.Format("A recarga não foi autorizada!\r\n\r\nCódigo: {0}\r\nMensagem: {1}{2}.", codigo, mensagemErro, Util.IsNullOrTrimEmpty(erroOperadora) ? string.Empty : "\r\nErro Operadora: " + erroOperadora), TiposMensagem.Erro, "Recarga de Celular");
                    return null;
                }

                XElement elemCellCard = XMLRetorno.Descendants("cellcard").First();
                
                // The echoed codigo must equal the id generated for this attempt, so a response
                // meant for another request is rejected.
                if (Util.ToInt64(elemCellCard.Element("codigo").Value) != idTransacao)
                {
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC("A recarga não foi autorizada!\r\n\r\nO código retornado não confere com o enviado!", TiposMensagem.Erro, "Recarga de Celular");
                    return null;
                }

                // Every field below is optional. A missing element leaves its default of zero,
                // null or DateTime.MinValue.
                if (elemCellCard.Element("cod_online") != null)
                    idTransacaoHost = Util.ToInt64(elemCellCard.Element("cod_online").Value);

                if (elemCellCard.Element("preco") != null)
                    valorRecargaPreco = Util.ToDouble(elemCellCard.Element("preco").Value.Replace('.', ','));

                if (elemCellCard.Element("face") != null)
                    valorRecargaFace = Util.ToDouble(elemCellCard.Element("face").Value.Replace('.', ','));

                // TryParseExact expects "yyyy-MM-dd". If parsing fails, vencimento is set to
                // DateTime.MinValue.
                if (elemCellCard.Element("vencimento") != null)
                    DateTime.TryParseExact(elemCellCard.Element("vencimento").Value, "yyyy-MM-dd", null, DateTimeStyles.None, out vencimento);

                if (elemCellCard.Element("pago") != null)
                    pago = elemCellCard.Element("pago").Value == "1";

                // The DDD and phone from the response replace the ones sent, and those values are
                // what the record stores.
                if (elemCellCard.Element("ddd") != null)
                    ddd = elemCellCard.Element("ddd").Value;

                if (elemCellCard.Element("fone") != null)
                    numeroTelefone = elemCellCard.Element("fone").Value;

                if (elemCellCard.Element("nsu") != null)
                    nsu = elemCellCard.Element("nsu").Value;

                if (elemCellCard.Element("mensagem") != null)
                    mensagem = elemCellCard.Element("mensagem").Value;

                if (elemCellCard.Element("pin") != null)
                    pin = elemCellCard.Element("pin").Value;

                if (elemCellCard.Element("lote") != null)
                    lote = elemCellCard.Element("lote").Value;

                if (elemCellCard.Element("serie") != null)
                    serie = elemCellCard.Element("serie").Value;

                if (elemCellCard.Element("produto") != null)
                    produto = elemCellCard.Element("produto").Value;

                // The provider timestamp must match "yyyy-MM-dd HH:mm:ss" exactly. Otherwise it
                // stays MinValue, and the receipt then leaves out its date line.
                if (elemCellCard.Element("dataRV") != null)
                    DateTime.TryParseExact(elemCellCard.Element("dataRV").Value, "yyyy-MM-dd HH:mm:ss", null, DateTimeStyles.None, out dataHostRV);
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Comunicacao, "ERRO na solicitação de autorização para Recarga de Celular: " + Util.GetExceptionDetails(ex));
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível obter autorização para a recarga.\r\n\r\nPor favor, verifique a conexão com a Internet e tente novamente.", TiposMensagem.Erro, "Recarga de Celular");
                return null;
            }

            //Criando nova instância de RecargaCelular.
            recargaCelular = recargaCelular ?? new Data.RecargaCelular();
            recargaCelular.IdentificadorCFWin = idTransacao;
            recargaCelular.IdentificadorHost = idTransacaoHost;
            // The stored amount is the face value from the response, not the typed amount. Without
            // a face element it is 0.
            recargaCelular.Valor = valorRecargaFace;
            recargaCelular.NSU = nsu;
            recargaCelular.Modalidade = modalidadeSolicitada;
            // Only positive values overwrite DDD and phone, so a PIN record without them keeps its
            // earlier values.
            if (Util.ToInt32(numeroTelefone) > 0) recargaCelular.Telefone = Util.ToInt32(numeroTelefone);
            if (Util.ToInt32(ddd) > 0) recargaCelular.DDD = Util.ToInt32(ddd);
            recargaCelular.Pin = pin;
            recargaCelular.Lote = lote;
            recargaCelular.Serie = serie;
            recargaCelular.MensagemPromocional = mensagem;

            //Obtendo nome de produto para recarga na modalidade PIN (como pode ser donwload de música e o usuário não escolhe o código do produto, no retorno da RV viria o código para download, e aqui ele é trocado pelo código escolhido pelo próprio usuário).
            string nomeProduto = string.Empty;
            // When the provider returns no product code, the chosen product is kept. When it
            // returns one, the name is looked up in the carrier's catalog, and the chosen
            // product's name is used if that lookup fails.
            if (Util.IsNullOrTrimEmpty(produto))
            {
                produto = produtoSelecionado.Codigo;
                nomeProduto = produtoSelecionado.Nome;
            }
            else
            {
                ProdutoRecargaTelefone prod = encontrarProduto(operadoraSelecionada.Produtos, produto);
                if (prod != null)
                    nomeProduto = prod.Nome;
                else
                    nomeProduto = produtoSelecionado.Nome;
            }

            // The carrier is stored before the product, because the product lookup filters on the
            // carrier's database Id.
            recargaCelular.Operadora = recuperarSalvarOperadora(operadoraSelecionada.Codigo, operadoraSelecionada.Nome);
            recargaCelular.Produto = recuperarSalvarProduto(recargaCelular.Operadora, produto, nomeProduto);
            recargaCelular.DataHoraHost = dataHostRV;


            // An online top-up stays Autorizada until finalizarRecargasCelular confirms it. A PIN
            // sale counts as confirmed as soon as it is authorized.
            if (recargaCelular.Modalidade == ModalidadesRecargaCelular.RecargaOnline)
                recargaCelular.Situacao = SituacoesRecargaTelefone.Autorizada;
            else
                recargaCelular.Situacao = SituacoesRecargaTelefone.Confirmada;

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            return recargaCelular;
        }

        /// <summary>
        /// Retorna objeto 'ProdutoRecargaTelefone' de acordo com o código do produto passado.
        /// </summary>
        /// <param name="produtosOperadora">Lista de produtos de uma determinada operadora.</param>
        /// <param name="codProduto">Código do produto a ser encontrado.</param>
        /// <returns></returns>
        private static ProdutoRecargaTelefone encontrarProduto(List<ProdutoRecargaTelefone> produtosOperadora, string codProduto)
        {
            // Returns the first product with exactly that code, or null when none has it.
            return produtosOperadora.FirstOrDefault(p => p.Codigo == codProduto);
        }

        /// <summary>
        /// Busca na tabela a informação de um produto específico, recuperando sua entidade. Caso não tenha sido localizado no banco, é salvo e retornado.
        /// </summary>
        /// <param name="operadora">Operadora do produto a ser recuperado.</param>
        /// <param name="codigoProduto">Código do produto a ser recuperado.</param>
        /// <param name="nomeProduto">Nome do produto a ser recuperado.</param>
        /// <returns></returns>
        private static ProdutoRecargaTelefone recuperarSalvarProduto(OperadoraTelefonia operadora, string codigoProduto, string nomeProduto)
        {
            // A product is matched by carrier Id and code together, so the same code under two
            // carriers gives two rows. The first match wins.
            ProdutoRecargaTelefone produto = DAO.Query<ProdutoRecargaTelefone>(Sistema.Sessao).Where(p => p.Operadora != null && p.Operadora.Id == operadora.Id && p.Codigo == codigoProduto).FirstOrDefault();
            if (produto == null)
            {
                produto = new ProdutoRecargaTelefone();
                produto.Operadora = operadora;
                produto.Codigo = codigoProduto;
                produto.Nome = nomeProduto;
                // A missing product is saved right away with the name given, so later top-ups
                // reuse this row.
                DAO.Salvar(produto);
            }

            return produto;
        }

        /// <summary>
        /// Busca na tabela a informação de uma operadora específica, recuperando sua entidade. Caso não tenha sido localizado no banco, é salvo e retornado.
        /// </summary>
        /// <param name="codigo">Código da operadora a ser recuperada.</param>
        /// <param name="nome">Nome da operadora a ser recuperada.</param>
        /// <returns></returns>
        private static OperadoraTelefonia recuperarSalvarOperadora(string codigo, string nome)
        {
            // A carrier is matched by code only. An existing row keeps its stored name even if the
            // catalog now sends another one.
            OperadoraTelefonia operadora = DAO.Query<OperadoraTelefonia>(Sistema.Sessao).Where(op => op.Codigo == codigo).FirstOrDefault();
            if (operadora == null)
            {
                operadora = new OperadoraTelefonia();
                operadora.Codigo = codigo;
                operadora.Nome = nome;
                DAO.Salvar(operadora);
            }

            return operadora;
        }

        /// <summary>
        /// Confirma as recargas de celular passadas.
        /// </summary>
        /// <returns>Retorna um objeto do tipo ResultadoMetodo com o resultado da operação.</returns>
        public static ResultadoMetodo ConfirmarRecargasCelular(List<Data.RecargaCelular> recargasCelular)
        {
            // Sends cod_retorno 0 for each top-up. Only online records have their state changed
            // and saved here.
            return finalizarRecargasCelular(recargasCelular, true);
        }

        /// <summary>
        /// Cancela as recargas de celular passadas.
        /// </summary>
        /// <returns>Retorna um objeto do tipo ResultadoMetodo com o resultado da operação.</returns>
        public static ResultadoMetodo DesfazerRecargasCelular(List<Data.RecargaCelular> recargasCelular)
        {
            // Sends cod_retorno 1 for each top-up. Only online records are marked Cancelada, and
            // only on the response case handled below.
            return finalizarRecargasCelular(recargasCelular, false);
        }

        /// <summary>
        /// Confirma ou desfaz as recargas de celular.
        /// </summary>
        /// <returns>Retorna um objeto do tipo ResultadoMetodo com o resultado da operação.</returns>
        private static ResultadoMetodo finalizarRecargasCelular(List<Data.RecargaCelular> listaRecargasCelular, bool confirmar)
        {
            // The result starts as success and is turned false by any mismatch, failed result or
            // exception. The message keeps the last failure.
            ResultadoMetodo resultado = new ResultadoMetodo(true);
            // The status text is made plural for more than one item. One gives "Confirmando
            // recarga de celular" and two give "Confirmando recargas de celulares".
            bool plural = listaRecargasCelular.Count > 1;

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento(string.Format("{0} recarga{1} de celular{2}", confirmar ? "Confirmando" : "Cancelando", plural ? "s" : string.Empty, plural ? "es" : string.Empty));
            // One request with code 7 per top-up, identified by IdentificadorCFWin.
            foreach (Data.RecargaCelular recargaCelular in listaRecargasCelular)
            {
                try
                {
                    conexaoRV.WebPostRequest(url, false);
                    conexaoRV.Add("codigo_transacao", "7");
                    conexaoRV.Add("loja_primaria", loginLoja);
                    conexaoRV.Add("nome_primario", loginUsuario);
                    conexaoRV.Add("senha_primaria", senhaUsuario);
                    conexaoRV.Add("versao", "3.95");
                    conexaoRV.Add("compra", recargaCelular.IdentificadorCFWin.ToString());
                    conexaoRV.Add("cod_retorno", confirmar ? "0" : "1");
                    string retornoWS = conexaoRV.GetResponse(segundosTimeoutWS, encodingRetornoWS);

                    if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Comunicacao, (confirmar ? "Confirmando" : "Cancelando") + " recarga de celular. Retorno do WS:\r\n" + (retornoWS ?? "NULL"));

                    // An authentication failure or a provider error fails this top-up, and the
                    // top-ups after it in the list are still processed.
                    if (!retornoWS.Contains("<cellcard>"))
                    {
                        resultado = new ResultadoMetodo(false, "Falha de autenticação no sistema da RV Tecnologia.\r\nPor favor, revise as configurações de login e senha.");
                        continue;
                    }

                    XDocument XMLRetorno = XDocument.Parse(retornoWS);

                    if (!Util.IsNullOrEmpty(XMLRetorno.Descendants("erro")))
                    {
                        XElement elemErro = XMLRetorno.Descendants("erro").First();

                        string codigo = elemErro.Element("codigo").Value;
                        string mensagem = elemErro.Element("mensagem").Value;
                        string erroOperadora = elemErro.Element("erroOperadora") != null ? elemErro.Element("erroOperadora").Value : null;

                        // The provider error reaches the caller inside the result, with a request
                        // to warn the customer and void the printed receipt.
                        resultado = new ResultadoMetodo(false, string.Format("A recarga não foi {2}!\r\nPor favor, avise ao cliente e inutilize o comprovante impresso.\r\n\r\nCódigo: {0}\r\nMensagem: {1}{3}.", codigo, mensagem, confirmar ? "confirmada" : "cancelada", Util.IsNullOrTrimEmpty(erroOperadora) ? string.Empty : "\r\nErro Operadora: " + erroOperadora));
                        continue;
                    }

                    XElement elemCellCard = XMLRetorno.Descendants("cellcard").First();

                    // Both ids must match: codigo against IdentificadorCFWin and cod_online
                    // against IdentificadorHost.
                    if (Util.ToInt64(elemCellCard.Element("codigo").Value) != recargaCelular.IdentificadorCFWin || (Util.ToInt64(elemCellCard.Element("cod_online").Value) != recargaCelular.IdentificadorHost))
                    {
                        resultado.Sucesso = false;
                        resultado.Mensagem = "A recarga não foi " + (confirmar ? "confirmada" : "cancelada") + "!\r\n\r\nO código retornado não confere com o enviado!";
                    }
                    else
                    {
                        // A returned cod_retorno of 0 sets sucessoCancelamentoConfirmacao.
                        bool sucessoCancelamentoConfirmacao = Util.ToInt32(elemCellCard.Element("cod_retorno").Value) == 0;
                        if (confirmar && sucessoCancelamentoConfirmacao)
                        {
                            //Somente setamos aqui a confirmação, caso a operação seja de RECARGA ONLINE, pois, para PIN, a confirmação acontece no final da venda.
                            if (recargaCelular.Modalidade == ModalidadesRecargaCelular.RecargaOnline)
                            {
                                // The online record becomes Confirmada and is saved at once, apart
                                // from the receipt save done by the caller.
                                recargaCelular.Situacao = SituacoesRecargaTelefone.Confirmada;
                                DAO.Salvar(recargaCelular);
                            }
                        }
                        else if (!confirmar && !sucessoCancelamentoConfirmacao)
                        {
                            //Somente setamos aqui o cancelamento, caso a operação seja de RECARGA ONLINE, pois, para PIN, o cancelamento acontece logo após a solicitação.
                            if (recargaCelular.Modalidade == ModalidadesRecargaCelular.RecargaOnline)
                            {
                                // Reached on an undo whose returned cod_retorno is not 0. Only
                                // online records are marked Cancelada and saved here.
                                recargaCelular.Situacao = SituacoesRecargaTelefone.Cancelada;
                                DAO.Salvar(recargaCelular);
                            }
                        }
                        else
                        {
                            // Any other combination marks the whole batch as failed, while the
                            // loop goes on with the next top-up.
                            resultado.Sucesso = false;
                            resultado.Mensagem = "Houve uma falha " + (confirmar ? "na confirmação" : "no cancelamento") + " da recarga.";
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception fails only this item and the loop goes on. The message differs:
                    // a failed confirmation asks the operator to warn the customer, and a failed
                    // undo says it will be tried later.
                    Util.GerarLog(TiposLog.Comunicacao, "ERRO " + (confirmar ? "na confirmação" : "no cancelamento") + " da Recarga de Celular: " + Util.GetExceptionDetails(ex));
                    resultado.Sucesso = false;
                    if (confirmar)
                        resultado.Mensagem = "ATENÇÃO! A recarga de celular NÃO foi efetivada, devido a uma falha de conexão.\r\n\r\nPor favor, avise ao cliente e inutilize o comprovante impresso.";
                    else
                        resultado.Mensagem = "Não foi possível desfazer a recarga.\r\n\r\nO sistema fará uma nova tentativa mais tarde.";
                }
            }
            // Hidden only when the loop runs to the end. The early returns above leave before this
            // line.
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            return resultado;
        }

        /// <summary>
        /// Encontra operadoras que contenham produtos de uma determinada modalidade na sua lista de produtos.
        /// </summary>
        /// <param name="operadoras">Operadoras onde se irá encontrar a lista de operadoras que vendem produtos da modalidade escolhida.</param>
        /// <param name="modalidadeRecarga">Modalidade do produto a ser buscado nas operadoras passadas.</param>
        /// <returns>Retorna uma lista de operadoras com no mínimo um produto contendo a modalidade passada.</returns>
        private static List<OperadoraTelefonia> encontrarOperadorasComProdutosModalidadeSelecionada(List<OperadoraTelefonia> operadoras, ModalidadesRecargaCelular modalidadeRecarga)
        {
            // AmbasModalidades products count for either modality, so such a carrier appears in
            // both the PIN and the online lists.
            return (from o in operadoras where o.Produtos.Any(p => p.Modalidade == modalidadeRecarga || p.Modalidade == ModalidadesRecargaCelular.AmbasModalidades) select o).ToList();
        }

        /// <summary>
        /// Gera identificador único de transação de recarga de celular.
        /// </summary>
        /// <returns>Identificador único de transação de recarga de celular.</returns>
        private static long gerarIdTransacao()
        {
            //Apesar de gerar um idTransacao de 9 caracteres, a RV (curiosamente) aceita múltiplas solicitações de recargas com o mesmo 
            //identificador de transação (por dia, é gerada uma tabela no servidor deles para salvar os dados das recargas).
            Random rnd = new Random();
            // Random.Next(0, 9) gives a digit from 0 to 8.
            int numeroAletorio = rnd.Next(0, 9);
            // The id is day, hour, minute and second followed by the random digit, nine digits in
            // all. For example, the 15th at 14:03:27 with digit 4 gives "151403274". Two ids made
            // in the same second can be equal.
            string idTransacaoString = string.Format("{0:ddHHmmss}{1:0}", DateTime.Now, numeroAletorio);
            long idTransacao = numeroAletorio;
            // If the text cannot be parsed as a long, the bare random digit is returned as the id.
            if (!long.TryParse(idTransacaoString, out idTransacao))
                return numeroAletorio;
            return idTransacao;
        }

        /// <summary>
        /// Identifica a presença de produtos de preço fixo, de preço variável e com validade conhecida entre a lista de produtos passada.
        /// </summary>
        /// <param name="produtosModeloEscolhido">Lista de produtos para verificar as características</param>
        /// <param name="existeProdutoRecargaPrecoFixo">Indica se existe pelo menos um produto com preço fixo.</param>
        /// <param name="existeProdutoRecargaPrecoVariavel">Indica se existe pelo menos um produto com preço variável.</param>
        /// <param name="existeProdutoRecargaComValidadeConhecida">Indica se existe pelo menos um produto com validade conhecida.</param>
        private static void verificarCaracteristicasProdutos(List<ProdutoRecargaTelefone> produtosModeloEscolhido, out bool existeProdutoRecargaPrecoFixo, out bool existeProdutoRecargaPrecoVariavel, out bool existeProdutoRecargaComValidadeConhecida)
        {
            // Each flag is true when at least one product has the trait. A list mixing fixed and
            // variable prices sets both, and the grid shows both column sets.
            existeProdutoRecargaPrecoVariavel = produtosModeloEscolhido.Any(p => p.PrecoVariavel);
            existeProdutoRecargaPrecoFixo = produtosModeloEscolhido.Any(p => !p.PrecoVariavel);
            existeProdutoRecargaComValidadeConhecida = produtosModeloEscolhido.Any(p => p.DiasValidadeCreditos > 0);
        }

        private static List<ProdutoRecargaTelefone> obterProdutosRecargaDisponiveis(List<ProdutoRecargaTelefone> produtos, ModalidadesRecargaCelular modalidade, string ddd)
        {
            // AmbasModalidades products are always kept alongside the requested modality.
            IEnumerable<ProdutoRecargaTelefone> produtosRecarga = produtos.Where(p => p.Modalidade == modalidade || p.Modalidade == ModalidadesRecargaCelular.AmbasModalidades);

            // The DDD filter applies only to online top-ups with a DDD above zero. An online
            // product with an empty DDD list is then excluded.
            if (modalidade == ModalidadesRecargaCelular.RecargaOnline)
                if (Util.ToInt32(ddd) > 0)
                    produtosRecarga = produtosRecarga.Where(p => p.DDDsPermitidosParaRecargaOnline.Contains(Util.ToInt32(ddd)));

            return produtosRecarga.ToList();
        }

        /// <summary>
        /// Imprime os relatórios gerenciais das recargas de celulares feitas de acordo com a receita passada (repetindo um via do comprovante cliente).
        /// </summary>
        /// <param name="receita">A receita que você quer os relatórios feitos.</param>
        /// <returns>Retorna o resultado da operação. <b>TRUE</b> caso a impressão tenha sido impressa corretamente ou se a receita não possua nenhuma recarga de celular vinculada a ela.</returns>
        public static bool ImprimirRelatoriosGerenciaisRecargasCelulares(Receita receita)
        {
            // A receipt with no top-ups counts as printed, and true is returned without touching
            // the printer.
            List<Data.RecargaCelular> recargasCelular = receita.RecargasCelular.ToList();
            if (Util.IsNullOrEmpty(recargasCelular)) return true;

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório gerencial com os detalhes da Recarga de Celular");

            // The printer's column count bounds every line. SubstringEx cuts each field line to
            // that width, and CentralizarTexto centers the headers.
            int colunas = ComunicacaoECF.ObterNumeroColunasImpressao();
            bool imprimiuTodosComprovantes = true;

            foreach (Data.RecargaCelular recarga in recargasCelular)
            {
                StringBuilder txtImpressao = new StringBuilder();
                txtImpressao.AppendLine(Util.CentralizarTexto("=======================================", colunas));
                txtImpressao.AppendLine(Util.CentralizarTexto("***       RECARGA DE CELULAR        ***", colunas));
                txtImpressao.AppendLine(Util.CentralizarTexto("=======================================", colunas));
                txtImpressao.AppendLine();

                txtImpressao.AppendLine(Util.SubstringEx(string.Format("{0}", Sistema.Registro.RazaoSocialOuNomeFantasia), colunas));
                // The date line appears only when the provider sent a timestamp that parsed.
                if (recarga.DataHoraHost > DateTime.MinValue)
                    txtImpressao.AppendLine(Util.SubstringEx(string.Format("DATA/HORA......: {0:dd/MM/yyyy HH:mm:ss}", recarga.DataHoraHost), colunas));
                txtImpressao.AppendLine(Util.SubstringEx(string.Format("COD COMPRA HOST: {0}", recarga.IdentificadorHost), colunas));
                txtImpressao.AppendLine(Util.SubstringEx(string.Format("COD COMPRA PF..: {0}", recarga.IdentificadorCFWin), colunas));
                // A lot of "0" is treated as absent and not printed.
                if (!Util.IsNullOrTrimEmpty(recarga.Lote) && recarga.Lote != "0")
                    txtImpressao.AppendLine(Util.SubstringEx(string.Format("LOTE...........: {0:c}", recarga.Lote), colunas));
                if (!Util.IsNullOrTrimEmpty(recarga.Serie))
                    txtImpressao.AppendLine(Util.SubstringEx(string.Format("SERIE..........: {0:c}", recarga.Serie), colunas));
                if (!Util.IsNullOrTrimEmpty(recarga.NSU))
                    txtImpressao.AppendLine(Util.SubstringEx(string.Format("NSU TRANSACAO..: {0:c}", recarga.NSU), colunas));
                if (recarga.Operadora != null && !Util.IsNullOrTrimEmpty(recarga.Operadora.Nome))
                    txtImpressao.AppendLine(Util.SubstringEx(string.Format("OPERADORA......: {0}", recarga.Operadora.Nome), colunas));
                if (recarga.Produto != null && !Util.IsNullOrTrimEmpty(recarga.Produto.Nome))
                    txtImpressao.AppendLine(Util.SubstringEx(string.Format("PRODUTO........: {0}", recarga.Produto.Nome), colunas));
                // The phone line is printed only for top-ups with a phone. It joins DDD and number
                // before formatting.
                if (recarga.Telefone > 0)
                    txtImpressao.AppendLine(Util.SubstringEx(string.Format("TELEFONE.......: {0}", Util.FormatarTelefone(recarga.DDD.ToString() + recarga.Telefone.ToString())), colunas));
                txtImpressao.AppendLine(Util.SubstringEx(string.Format("VALOR RECARGA..: {0:c}", recarga.Valor), colunas));
                if (!Util.IsNullOrTrimEmpty(recarga.Pin))
                    txtImpressao.AppendLine(Util.SubstringEx(string.Format("PIN............: {0:c}", recarga.Pin), colunas));
                // A test-environment banner is added when the store login is the test login.
                if (ambienteTestes)
                {
                    txtImpressao.AppendLine();
                    txtImpressao.AppendLine(Util.CentralizarTexto("*** OPERACAO REALIZADA EM AMBIENTE DE TESTES ***", colunas));
                    txtImpressao.AppendLine(Util.CentralizarTexto("***     NAO REPRESENTA UMA RECARGA REAL      ***", colunas));
                }

                // The promotional text is split into lines no wider than the printer.
                if (!Util.IsNullOrTrimEmpty(recarga.MensagemPromocional))
                {
                    txtImpressao.AppendLine();
                    //Mensagem promocional não pode exceder o tamanho da área de impressão do ECF.
                    foreach (string linha in Util.DividirTextoEmLinhas(recarga.MensagemPromocional, colunas))
                        txtImpressao.AppendLine(linha);
                }

                // Each top-up is printed as its own management report. The first failure stops the
                // loop, so later top-ups are not printed and the method returns false.
                if (!ComunicacaoECF.ImprimirRelatorioGerencialComTratamentoReinicioEmCasoErro(Fiscal.IndiceTipoRelatorioGerencialRecargaCelular, string.Empty, txtImpressao.ToString()))
                {
                    imprimiuTodosComprovantes = false;
                    break;
                }
            }
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            return imprimiuTodosComprovantes;
        }

        /// <summary>
        /// Recupera todas as recargas de celular associadas a uma determinada receita.
        /// </summary>
        /// <param name="receita">Receita que contém as recargas de celular associadas.</param>
        public static List<Data.RecargaCelular> RecuperarRecargasCelularVinculadasReceita(Receita receita)
        {
            // The inner joins on carrier and product leave out any top-up that lacks either one.
            var query = Sistema.Sessao.CreateCriteria<Data.RecargaCelular>()
                                 .CreateCriteria("this.Operadora", "Operadora", NHibernate.SqlCommand.JoinType.InnerJoin)
                                 .CreateCriteria("this.Produto", "Produto", NHibernate.SqlCommand.JoinType.InnerJoin)
                                 .Add(NHibernate.Criterion.Restrictions.Eq("this.Receita.Id", receita.Id));
            return query.List<Data.RecargaCelular>().ToList();
        }

        /// <summary>
        /// Recupera todas as recargas de celular associadas às receitas passadas.
        /// </summary>
        /// <param name="receitas">Receitas que contêm as recargas de celular associadas.</param>
        public static List<Data.RecargaCelular> RecuperarRecargasCelularVinculadasReceitas(List<Receita> receitas)
        {
            // Same query as for a single receipt, matching any of the given receipt Ids.
            var query = Sistema.Sessao.CreateCriteria<Data.RecargaCelular>()
                                 .CreateCriteria("this.Operadora", "Operadora", NHibernate.SqlCommand.JoinType.InnerJoin)
                                 .CreateCriteria("this.Produto", "Produto", NHibernate.SqlCommand.JoinType.InnerJoin)
                                 .Add(NHibernate.Criterion.Restrictions.In("this.Receita.Id", receitas.Select(r => r.Id).ToArray()));
            return query.List<Data.RecargaCelular>().ToList();
        }

        /// <summary>
        /// Finaliza a operação de venda da receita de recarga de celular que está em andamento.
        /// </summary>
        /// <returns>Retorna se foi possível finalizar a operação da receita de recarga de celular do lado da RV Tecnologia.</returns>
        internal static bool EncerrarOperacaoReceitaRecargaCelular(Receita receita)
        {
            bool retorno = false;
            // The first top-up's modality decides the path for the whole receipt.
            if (receita.RecargasCelular[0].Modalidade == ModalidadesRecargaCelular.RecargaOnline)
            {
                //Imprimindo relatórios gerenciais caso a operação seja online, pois, no PIN, a impressão acontece na tela.
                if (ImprimirRelatoriosGerenciaisRecargasCelulares(receita))
                {
                    //Confirmando a recarga junto ao webservices da Cellcard.
                    ResultadoMetodo finalizacaoRecarga = ConfirmarRecargasCelular(receita.RecargasCelular);
                    // The receipt is closed only after printing and then confirming with the
                    // provider both succeed. A failed confirmation shows its message and leaves
                    // the receipt in progress.
                    if (finalizacaoRecarga.Sucesso)
                    {
                        retorno = true;

                        //Finalizando a receita de recarga.
                        receita.EmAndamento = false;
                        // The save runs after the provider confirmed, so a saved closed receipt
                        // always follows a successful confirmation.
                        Caixa.SalvarMovimentoCaixa(receita, true);
                    }
                    else
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(finalizacaoRecarga.Mensagem, TiposMensagem.Erro, "Recarga de Celular");
                    }
                }
                else
                {
                    // When printing fails, no confirmation is sent, so the online top-up stays
                    // Autorizada on the provider side.
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC("ATENÇÃO! A recarga de celular NÃO foi efetivada, devido ao erro na impressão do comprovante.\r\n\r\nPor favor, avise ao cliente e inutilize a parte do comprovante que foi impressa.", TiposMensagem.Erro, "Recarga de Celular");
                }
            }
            else
            {
                //No caso da receita estar em andamento e na modalidade PIN (por enquanto somente PIN fica em andamento, mas pode ser que no futuro também seja de recargas Online, por isso estou fazendo condições específicas para ação de cada tipo de modalidade) acontece de só ter 1 recarga no momento.
                Data.RecargaCelular recargaCelular = receita.RecargasCelular[0];
                // PIN authorization happens only now, filling the stored record in place with the
                // PIN, ids and provider data.
                if (SolicitarAutorizacaoRecarga(ref recargaCelular))
                {
                    if (recargaCelular != null)
                    {
                        retorno = true;

                        //Finalizando a receita de recarga.
                        receita.EmAndamento = false;
                        recargaCelular.Situacao = SituacoesRecargaTelefone.Confirmada;
                        // The receipt is saved as closed before the confirmation request, and that
                        // request's result is not checked.
                        Caixa.SalvarMovimentoCaixa(receita, true);

                        //Confirmando as recargas na RV (parte futura da operação, para apagar a recarga pendente no sistema deles).
                        ConfirmarRecargasCelular(receita.RecargasCelular);
                    }
                }
            }

            return retorno;
        }

        /// <summary>
        /// Verificar se existem problemas de desfazimento de receitas de recargas de celular e tenta apagar na RV até que consiga.
        /// </summary>
        internal static void TratarRecargasCelularAguardandoDesfazimento()
        {
            // Every top-up saved in the AguardandoDesfazimento state is sent for undo in one
            // batch, and the result is not inspected.
            List<Data.RecargaCelular> recargas = DAO.Query<Data.RecargaCelular>(Sistema.Sessao).Where(rc => rc.SituacaoNumerica == (int)SituacoesRecargaTelefone.AguardandoDesfazimento).ToList();
            if (Util.IsNullOrEmpty(recargas)) return;

            DesfazerRecargasCelular(recargas);
        }

        /// <summary>
        /// Tratativa de impressão de comprovantes em caso de falha de impressão.
        /// </summary>
        /// <param name="receita"></param>
        internal static void TratarImpressaoComprovanteRecargaPIN(Receita receita)
        {
            // Used after a PIN sale. If any receipt fails to print, every PIN on the receipt is
            // shown on screen so the operator can hand it over.
            if (!ImprimirRelatoriosGerenciaisRecargasCelulares(receita))
            {
                List<string> pinsRecargas = new List<string>();
                foreach (Data.RecargaCelular recarga in receita.RecargasCelular)
                    pinsRecargas.Add(recarga.Produto.Nome + " - PIN: " + recarga.Pin);

                bool varios = pinsRecargas.Count > 1;
                // The {0} and {1} slots turn the message plural. With two PINs, "do comprovante"
                // becomes "dos comprovantes" and "pode" becomes "podem". The product name and PIN
                // lines follow the message.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(string.Format("ATENÇÃO! Devido à falha na impressão do{0} comprovante{0}, por favor, anote o{0} PIN{0} e passe ao cliente.\r\nO{0} comprovante{0} também pode{1} ser reimpresso{0} através da tela de Últimos Lançamentos.\r\n\r\n", varios ? "s" : string.Empty, varios ? "m" : string.Empty) + string.Join("\r\n", pinsRecargas), TiposMensagem.Aviso, "Recarga de Celular");
            }
        }
    }
}
