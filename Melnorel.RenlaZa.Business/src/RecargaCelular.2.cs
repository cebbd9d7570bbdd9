/*
 * Sells mobile phone top-ups through an XML web service reached by HTTP POST. Initialization reads
 * profile settings, builds the service URL and credentials, and loads an operator and product
 * catalogue filtered by the store's state. SolicitarRecargaCelular then walks the cashier through
 * choosing a modality, operator, phone number, product and amount. Online top-ups are authorized
 * during that selection and confirmed only when the receita is closed, after the receipt prints.
 * PIN sales are just recorded at selection, then authorized and confirmed in
 * EncerrarOperacaoReceitaRecargaCelular. All requests share one static connection and the static
 * URL and login fields, so InicializarFuncionalidadeRecargaCelular must succeed before any other
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Interfaces;
using System.Xml.Linq;
using NHibernate.Criterion;
using System.Globalization;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Every member is static, so the whole process shares one set of credentials, one connection
    /// and one catalogue. A second initialization replaces all of them for every later caller.
    /// </summary>
    public class RecargaCelular
    {
        /// <summary>
        /// Stays null until InicializarFuncionalidadeRecargaCelular builds it from the base
        /// address, an optional port, an optional test path segment and the integration script
        /// path.
        /// </summary>
        static string url = null;
        /// <summary>
        /// These three credentials are sent in every request as loja_primaria, nome_primario and
        /// senha_primaria. In development mode they hold the fixed test login. Otherwise they come
        /// from the profile, and the password is decrypted first.
        /// </summary>
        static string loginLoja = null;
        static string loginUsuario = null;
        static string senhaUsuario = null;

        /// <summary>
        /// Shared by every request. Each use must follow the same order: WebPostRequest starts a
        /// new request, Add appends the form fields, and GetResponse sends it and reads the reply.
        /// </summary>
        static ConexaoWeb conexaoRV = null;
        /// <summary>
        /// Holds the catalogue after operators and PIN products have been filtered by state. It
        /// stays null until the first catalogue request parses a valid reply. Selection throws if
        /// it is still null.
        /// </summary>
        static List<OperadoraTelefonia> operadorasDisponiveis = null;

        /// <summary>
        /// Stays false until initialization runs. Printing reads it to decide whether each receipt
        /// gets the test-environment banner.
        /// </summary>
        static bool ambienteTestes;

        /// <summary>
        /// Passed to every GetResponse call as the reply timeout, in seconds.
        /// </summary>
        static int segundosTimeoutWS = 60;
        /// <summary>
        /// Every reply body is decoded as ISO-8859-1 (Latin-1), the same for catalogue,
        /// authorization and confirm/undo calls.
        /// </summary>
        static System.Text.Encoding encodingRetornoWS = System.Text.Encoding.GetEncoding("ISO-8859-1");

        /// <summary>
        /// Returns true only when the feature is switched on, some payment method is usable, the
        /// credentials are configured (outside development mode) and the catalogue holds at least
        /// one operator. The profile checks run before any network access.
        /// </summary>
        public static bool InicializarFuncionalidadeRecargaCelular()
        {
            // Any profile value other than 1 turns the feature off quietly, with no message to the
            // user.
            if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ExibirFuncionalidadeRecargaCelular)) != 1)
            {
                return false;
            }
            // This is rejected only when cash and card are both off and no TEF is running.
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.HabilitarPagamentoRecargaCelularEmDinheiro) == "n" &&
                LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.HabilitarPagamentoRecargaCelularEmCartao) == "n" &&
                !TEF.VerificarExistenciaAlgumTEFIniciado())
            {
                // The message names the payment configuration, and initialization stops before any
                // URL or connection is set up.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Nenhuma forma de pagamento está disponível para a Recarga de Celular."
                    + "\r\n\r\nPor favor, revise a configuração dessa funcionalidade.", TiposMensagem.Erro);
                return false;
            }

            // Development mode skips this check because it uses the fixed test login set below
            // instead of the profile values.
            if (!CacheDados.ModoDesenvolvimento)
            {
                // If any one of store login, user login or password is blank, the feature stays
                // off.
                if (Util.IsNullOrTrimEmpty(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CelularCardLoginLoja))
                    || Util.IsNullOrTrimEmpty(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CelularCardLoginUsuario))
                    || Util.IsNullOrTrimEmpty(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CelularCardSenhaUsuario)))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não será possível efetuar Recargas de Celulares, pois os dados de acesso ao sistema RV não foram configurados.",
                        TiposMensagem.Erro);
                    return false;
                }
            }

            // The port is appended before the path. For example, port 8443 gives the base URL with
            // ":8443" added, then "/integracao_xml.php".
            url = "https://www.cellcard.com.br";

            // Only a value greater than zero adds a port. Zero or a negative value keeps the
            // default port of the scheme.
            int portaURL = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CelularCardPorta));
            if (portaURL > 0)
            {
                url = url + ":" + portaURL.ToString();
            }

            // Development mode inserts the test path before the script name and forces the test
            // login. Because that store login is "teste", ambienteTestes also becomes true below.
            if (CacheDados.ModoDesenvolvimento)
            {
                url = url + "/teste";
                loginLoja = "teste";
                loginUsuario = "teste";
                senhaUsuario = "teste";
            }
            else
            {
                loginLoja = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CelularCardLoginLoja);
                loginUsuario = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CelularCardLoginUsuario);
                // The password is kept encrypted in the profile and is turned back into plain text
                // here, just before it is placed in the request fields.
                senhaUsuario = Sistema.DescriptografarSenha(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CelularCardSenhaUsuario));
            }

            url = url + "/integracao_xml.php";
            // A store login of "teste" marks the test environment, so every receipt printed later
            // carries a test-only banner.
            ambienteTestes = loginLoja == "teste";

            // The processing status stays on screen while ObterOperacoesDisponiveis runs. Any
            // error message that method shows appears on top of it, and the status is hidden only
            // after the call returns.
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Obtendo produtos disponíveis para Recarga de Celular");
            // A new connection object replaces any previous one, so calling initialization again
            // rebuilds the shared connection.
            conexaoRV = new ConexaoWeb();
            bool retorno = ObterOperacoesDisponiveis();
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            // A successful call with an empty catalogue still counts as a failure.
            if (retorno && Util.IsNullOrEmpty(operadorasDisponiveis))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existe nenhuma operadora disponível para Recarga de Celular.",
                    TiposMensagem.Erro, "Recarga de Celular");
                retorno = false;
            }
            // True means the catalogue is loaded and not empty. False means the user has already
            // been shown the reason.
            return retorno;
        }

        /// <summary>
        /// Requests the catalogue and rebuilds operadorasDisponiveis from the reply. It returns
        /// true only if at least one operator still has products after filtering. Every failure
        /// shows its own message and returns false, and exceptions never reach the caller.
        /// </summary>
        public static bool ObterOperacoesDisponiveis()
        {
            try
            {
                // Starts a fresh POST on the shared connection. The fields added below belong to
                // this request only.
                conexaoRV.WebPostRequest(url, false);
                // Transaction code 1 is the one this method sends to get the operator and product
                // list.
                conexaoRV.Add("codigo_transacao", "1");
                conexaoRV.Add("loja_primaria", loginLoja);
                conexaoRV.Add("nome_primario", loginUsuario);
                conexaoRV.Add("senha_primaria", senhaUsuario);
                conexaoRV.Add("versao", "3.95");

                // This call blocks for up to segundosTimeoutWS seconds. A timeout or network error
                // throws, and the catch below handles it.
                string xmlRetorno = conexaoRV.GetResponse(segundosTimeoutWS, encodingRetornoWS);

                // The raw reply is logged only when additional logging is on. A null reply is
                // written as "NULL" so that the log line is still produced.
                if (Sistema.GerarLogsAdicionais)
                {
                    Util.GerarLog(TiposLog.Informativo, "Obtendo operadoras/produtos para recarga de celular. Retorno do WS:\r\n" + (xmlRetorno ?? "NULL"));
                }

                //Assim como na LI S@T, usar uma verificação simples pra saber se retornou XML do WS, já que essa conexão não vai usar WCF
                if (!xmlRetorno.Contains("<cellcard>"))
                {
                    //Se o login e senha não tinham sido alterados por ninguém antes (o que é bem provável), houve alguma mudança no sistema RV, talvez aumento de segurança.
                    //Então essa verificação foi adicionada, pra apresentar a causa dessa falha, diferente da falha de conexão ao WS.
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Falha de autenticação no sistema da RV Tecnologia.\r\nPor favor, revise as configurações de login e senha.",
                        TiposMensagem.Advertencia, "Recarga de Celular");
                    return false;
                }

                // The list is replaced before parsing. An error reply therefore leaves it empty,
                // and it no longer holds the old catalogue.
                operadorasDisponiveis = new List<OperadoraTelefonia>();

                // Malformed XML makes Parse throw. The catch then reports a connection failure
                // instead of a service error.
                XDocument xdoc = XDocument.Parse(xmlRetorno);
                // An erro element anywhere in the reply rejects the whole catalogue, and only the
                // first one is shown. Its codigo and mensagem children must exist. If either is
                // missing, .Value throws and the catch handles it.
                if (!Util.IsNullOrEmpty(xdoc.Descendants("erro")))
                {
                    var erro = xdoc.Descendants("erro").First();
                    var codErro = erro.Element("codigo").Value;
                    var descricaoErro = erro.Element("mensagem").Value;
                    var descricaoErroOperadora = (erro.Element("erroOperadora") != null ? erro.Element("erroOperadora").Value : null);
                    // The operator error line is appended only when erroOperadora exists and is
                    // not blank. Otherwise the {2} placeholder gets an empty string.
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(string.Format("Houve um erro na consulta das operadoras e produtos disponíveis!\r\n\r\nCódigo: {0}\r\nMensagem: {1}{2}.",
                            codErro, descricaoErro, (Util.IsNullOrTrimEmpty(descricaoErroOperadora) ? string.Empty : "\r\nErro Operadora: " + descricaoErroOperadora)),
                        TiposMensagem.Advertencia, "Recarga de Celular");
                    return false;
                }

                // Each operator element is checked in turn. Operators rejected by state, or left
                // with no products, are skipped without any message.
                foreach (var operadora in xdoc.Descendants("operadora"))
                {
                    //Se não vier nenhum estado para a operadora, ela é aceita para qualquer estado
                    if (!Util.IsNullOrEmpty(operadora.Descendants("estadoOperadora")))
                    {
                        // The comparison upper-cases the reply value but not Sistema.Registro.UF,
                        // and it trims nothing. For example, "sp" matches a UF of "SP", but " SP"
                        // with a space does not.
                        bool estadoOperadoraPermitido = false;
                        foreach (var estadoOperadoraElement in operadora.Descendants("estadoOperadora"))
                        {
                            // An operator that lists states is kept only if one of them is the
                            // store's state, Sistema.Registro.UF.
                            if (estadoOperadoraElement.Value.ToUpper() == Sistema.Registro.UF)
                            {
                                estadoOperadoraPermitido = true;
                                break;
                            }
                        }
                        if (!estadoOperadoraPermitido)
                        {
                            continue;
                        }
                    }

                    // codigoOperadora and nomeOperadora are required. If either is missing, .Value
                    // throws and the catalogue request fails in the catch.
                    OperadoraTelefonia operadoraDisponivel = new OperadoraTelefonia();
                    operadoraDisponivel.Codigo = operadora.Element("codigoOperadora").Value;
                    operadoraDisponivel.Nome = operadora.Element("nomeOperadora").Value;
                    operadoraDisponivel.Produtos = new List<ProdutoRecargaTelefone>();

                    // Descendants picks up every nested produto element under this operator, at
                    // any depth.
                    foreach (var produto in operadora.Descendants("produto"))
                    {
                        ProdutoRecargaTelefone produtoTelefonia = new ProdutoRecargaTelefone();
                        produtoTelefonia.Codigo = produto.Element("codigoProduto").Value;
                        produtoTelefonia.Nome = produto.Element("nomeProduto").Value;
                        produtoTelefonia.PrecoVenda = Util.ToDouble(produto.Element("precovendaProduto").Value.Replace('.', ','));
                        // Only the value 1 marks a variable price. Any other value means the
                        // product is sold at PrecoVenda.
                        produtoTelefonia.PrecoVariavel = Util.ToInt32(produto.Element("precoVariavelProduto").Value) == 1;
                        // A validity greater than zero is what later makes the product grid show
                        // the "Validade (dias)" column.
                        produtoTelefonia.DiasValidadeCreditos = Util.ToInt32(produto.Element("validadeProduto").Value);
                        // Minimum, maximum and increment are read for every product. Only
                        // variable-price products use them, when the amount is typed.
                        produtoTelefonia.ValorMinimo = Util.ToDouble(produto.Element("valorMinimoProduto").Value.Replace('.', ','));
                        produtoTelefonia.ValorMaximo = Util.ToDouble(produto.Element("valorMaximoProduto").Value.Replace('.', ','));
                        produtoTelefonia.ValorIncremento = Util.ToDouble(produto.Element("valorIncrementoProduto").Value.Replace('.', ','));
                        produtoTelefonia.DDDsPermitidosParaRecargaOnline = new List<int>();
                        produtoTelefonia.EstadosPermitidosParaRecargaPIN = new List<string>();
                        // The text is upper-cased, so "online", "Online" and "ONLINE" all select
                        // the same modality.
                        string modeloRecarga = produto.Element("modeloRecarga").Value.ToUpper();

                        // ONLINE and PIN map to their own modality. Any other text maps to Ambas,
                        // which both product filtering and operator filtering accept for either
                        // modality.
                        produtoTelefonia.Modalidade =
                            modeloRecarga == "ONLINE" ? ModalidadesRecargaCelular.RecargaOnline :
                            modeloRecarga == "PIN" ? ModalidadesRecargaCelular.VendaPIN :
                            /*CASO_NAO_SUPORTADO*/ModalidadesRecargaCelular.Ambas;

                        // estadoProdutoPermitido records whether the store's state was found.
                        // permissaoEstadosProdutosPIN records whether the list had any state that
                        // was not blank.
                        bool estadoProdutoPermitido = false;
                        bool permissaoEstadosProdutosPIN = false;
                        // Collection stops at the store's state, so
                        // EstadosPermitidosParaRecargaPIN may hold only part of the list. Blank
                        // entries are still added to it.
                        foreach (var estadoProdutoElement in produto.Descendants("estadoProduto"))
                        {
                            string estadoProduto = estadoProdutoElement.Value.ToUpper();
                            if (!Util.IsNullOrTrimEmpty(estadoProduto))
                            {
                                permissaoEstadosProdutosPIN = true;
                            }
                            produtoTelefonia.EstadosPermitidosParaRecargaPIN.Add(estadoProduto);
                            if (estadoProduto == Sistema.Registro.UF)
                            {
                                estadoProdutoPermitido = true;
                                break;
                            }
                        }
                        // If all the states are blank, or there are none, the product counts as
                        // allowed everywhere.
                        if (!permissaoEstadosProdutosPIN)
                        {
                            //Caso não tenha vindo nenhum estado onde o(s) PIN(s) é(são) vendidos, ele(s) é(são) válido(s) para qualquer estado.
                            estadoProdutoPermitido = true;
                        }

                        // The state rule filters only PIN products. Online products are filtered
                        // later by DDD.
                        if (produtoTelefonia.Modalidade == ModalidadesRecargaCelular.VendaPIN && !estadoProdutoPermitido)
                        {
                            continue;
                        }

                        // DDDs are collected for every product that is kept, including PIN
                        // products. Only online filtering in obterProdutosRecargaDisponiveis reads
                        // them.
                        foreach (var dddProduto in produto.Descendants("dddProduto"))
                        {
                            produtoTelefonia.DDDsPermitidosParaRecargaOnline.Add(Util.ToInt32(dddProduto.Value));
                        }

                        // The product is kept only after it passes the PIN state filter above.
                        operadoraDisponivel.Produtos.Add(produtoTelefonia);
                    }

                    // Operators left with no products after filtering are dropped.
                    if (!Util.IsNullOrEmpty(operadoraDisponivel.Produtos))
                    {
                        operadorasDisponiveis.Add(operadoraDisponivel);
                    }
                }
            }
            catch (Exception ex)
            {
                // The log always gets the exception details. The user message below appears only
                // when nothing usable was loaded.
                Util.GerarLog(TiposLog.Informativo, "ERRO ao tentar obter as operadoras/produtos disponíveis para Recarga de Celular: " + Util.GetExceptionDetails(ex));

                // A partial catalogue that is already loaded is kept. The catalogue is still
                // assigned even if parsing failed midway.
                if (Util.IsNullOrEmpty(operadorasDisponiveis))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não foi possível inicializar a funcionalidade de Recarga de Celular."
                        + "\r\n\r\nVerifique a conexão com a Internet e reinicie o sistema quando ela estiver reestabelecida.", TiposMensagem.Advertencia, "Recarga de Celular");
                }
            }

            // Example: an erro reply clears the list before returning, so a later call to this
            // line returns false. A reply whose every operator is filtered out also gives false.
            return !Util.IsNullOrEmpty(operadorasDisponiveis);
        }

        /// <summary>
        /// Solicita uma recarga de celular. Caso a modalidade selecionada seja 'VendaPIN', essa fase é apenas de digitação dos dados, sem solicitar a autorização do WS
        /// </summary>
        public static Data.RecargaCelular SolicitarRecargaCelular(ModalidadesRecargaCelular? modalidadeSolicitada)
        {
            // Each prompt loop below works the same way. A non-confirmed result asks "cancel?".
            // Yes sets cancelouOperacao and the method returns null. No repeats the same prompt.
            // The two flags are reused by every loop in this method.
            bool repetirOperacaoDigitacao = false;
            bool cancelouOperacao = false;

            RetornoComunicacaoUsuario retornoComunicacao;

            //Determinar a modalidade (caso não tenha vindo como parâmetro, de um histórico de operações clicadas, por exemplo)
            if (!modalidadeSolicitada.HasValue)
            {
                // The profile stores the modality zero-based, and the enum is offset by one. An
                // empty or invalid profile value gives 0, which maps to the enum member with value
                // 1.
                ModalidadesRecargaCelular modalidadeRecargaPerfil = (ModalidadesRecargaCelular)(Util.ToInt16(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ModalidadeRecargaCelular)) + 1);
                // When the profile says Ambas, the cashier chooses the modality. Any other profile
                // value is used directly, without asking.
                if (modalidadeRecargaPerfil == ModalidadesRecargaCelular.Ambas)
                {
                    // The ids 1 and 2 are read back after the loop to map the cashier's choice to
                    // VendaPIN or RecargaOnline.
                    List<ItemListaOpcoes> opcoes = new List<ItemListaOpcoes>()
                    {
                        new ItemListaOpcoes(1, "Venda de PIN"),
                        new ItemListaOpcoes(2, "Recarga online")
                    };

                    do
                    {
                        repetirOperacaoDigitacao = false;

                        // retornoComunicacao is overwritten on every pass. After the loop ends
                        // without a cancel, it holds the confirmed choice.
                        retornoComunicacao = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Recarga de Celular", opcoes, true, false, "Selecione a modalidade");
                        if (retornoComunicacao.Resultado != TiposRetornoComunicacaoUsuario.Confirmado)
                        {
                            if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Recarga de Celular", "Deseja realmente cancelar a operação?",
                                TiposMensagem.Pergunta, false))
                            {
                                cancelouOperacao = true;
                            }
                            else
                            {
                                repetirOperacaoDigitacao = true;
                            }
                        }
                    } while (repetirOperacaoDigitacao);

                    if (cancelouOperacao)
                    {
                        return null;
                    }

                    // Ids 1 and 2 are the ones built into the opcoes list above. Any id other than
                    // 1 is treated as online.
                    if (((ItemListaOpcoes)retornoComunicacao.Conteudo).Id == 1)
                    {
                        modalidadeSolicitada = ModalidadesRecargaCelular.VendaPIN;
                    }
                    else
                    {
                        modalidadeSolicitada = ModalidadesRecargaCelular.RecargaOnline;
                    }
                }
                else
                {
                    // The profile value is used as is. It must already be VendaPIN or
                    // RecargaOnline for the later branches to behave as one of the two modalities.
                    modalidadeSolicitada = modalidadeRecargaPerfil;
                }
            }
            //Chegando aqui, modalidadeSolicitada tem um dos dois valores 'verdadeiros' (Venda de PIN ou Recarga Online).

            string modalidadeAsString = (modalidadeSolicitada == ModalidadesRecargaCelular.VendaPIN ? "Venda de PIN" : "Recarga online");

            // operadorasDisponiveis must be filled by InicializarFuncionalidadeRecargaCelular
            // first. If it is still null, this call throws.
            List<OperadoraTelefonia> operadorasSelecionaveisModalidadeSelecionada = encontrarOperadorasComProdutosModalidadeSelecionada(operadorasDisponiveis, modalidadeSolicitada.Value);
            // Operators with at least one product of the chosen modality, or of Ambas, stay
            // selectable. An empty result ends the operation with a message.
            if (Util.IsNullOrEmpty(operadorasSelecionaveisModalidadeSelecionada))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existe nenhuma operadora disponível para essa operação.", TiposMensagem.Exclamacao, modalidadeAsString);
                return null;
            }

            // The grid shows only the operator name, bound to the Nome property.
            List<ColunaGridSelecao> colunasGridOperadoras = new List<ColunaGridSelecao>()
                {
                    new ColunaGridSelecao("Nome", "Operadora", 130, TiposCampoPesquisa.Texto)
                };

            //Selecionar a operadora
            do
            {
                repetirOperacaoDigitacao = false;

                // The operator list passed here is the filtered list from above, so every row has
                // at least one matching product.
                retornoComunicacao = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao(modalidadeAsString, colunasGridOperadoras,
                    operadorasSelecionaveisModalidadeSelecionada, "Selecione a operadora");
                if (retornoComunicacao.Resultado != TiposRetornoComunicacaoUsuario.Confirmado)
                {
                    if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Recarga de Celular", "Deseja realmente cancelar a operação?",
                        TiposMensagem.Pergunta, false))
                    {
                        cancelouOperacao = true;
                    }
                    else
                    {
                        repetirOperacaoDigitacao = true;
                    }
                }
            } while (repetirOperacaoDigitacao);

            if (cancelouOperacao)
            {
                return null;
            }

            // The confirmed grid selection is read as the operator whose Produtos list drives
            // product filtering below.
            OperadoraTelefonia operadoraSelecionada = retornoComunicacao.Conteudo as OperadoraTelefonia;

            // For a PIN sale these stay empty. That makes obterProdutosRecargaDisponiveis skip the
            // DDD filter and leaves the phone line out of the confirmation message.
            string telefoneMaisDDD = string.Empty;
            string DDD = string.Empty;
            string apenasTelefone = string.Empty;
            bool digitouTelefoneTodoCorreto = false;

            //Digitar o telefone (tratar campo DDD+telefone para recarga online. Ou não, para venda de PIN, em que telefone é irrelevante)
            if (modalidadeSolicitada == ModalidadesRecargaCelular.RecargaOnline)
            {
                // The outer loop asks for the number twice and repeats both entries until they
                // match. A cancel in either entry breaks out with digitouTelefoneTodoCorreto still
                // false.
                do
                {
                    string primeiraDigitacaoTelefoneMaisDDD = string.Empty;
                    string segundaDigitacaoTelefoneMaisDDD = string.Empty;
                    do
                    {
                        primeiraDigitacaoTelefoneMaisDDD = string.Empty;
                        repetirOperacaoDigitacao = false;

                        // The widget accepts 10 to 11 digits, for example a 2-digit DDD followed
                        // by an 8- or 9-digit number.
                        retornoComunicacao = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico(modalidadeAsString, "Informe o número do telefone celular, com DDD", false,
                            0, null, null, 10, 11, true, false, null, true);
                        if (retornoComunicacao.Resultado == TiposRetornoComunicacaoUsuario.Confirmado)
                        {
                            primeiraDigitacaoTelefoneMaisDDD = retornoComunicacao.Conteudo as string;
                            // The input widget is already limited to 10 to 11 characters. This
                            // check repeats that limit for the returned text.
                            if (primeiraDigitacaoTelefoneMaisDDD.Length < 10 || primeiraDigitacaoTelefoneMaisDDD.Length > 11)
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O número do telefone, incluindo o DDD, deve ter entre 10 e 11 dígitos.\r\nPor favor, digite novamente o número do telefone com DDD.",
                                    TiposMensagem.Exclamacao, modalidadeAsString);
                                repetirOperacaoDigitacao = true;
                            }
                        }
                        else
                        {
                            if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Recarga de Celular", "Deseja realmente cancelar a operação?",
                                TiposMensagem.Pergunta, false))
                            {
                                cancelouOperacao = true;
                            }
                            else
                            {
                                repetirOperacaoDigitacao = true;
                            }
                        }


                    } while (repetirOperacaoDigitacao);


                    // Breaking the outer loop here skips the second entry. The check after the
                    // loop then returns null.
                    if (cancelouOperacao)
                    {
                        break;
                    }


                    // The second entry is checked the same way as the first. It is compared with
                    // the first only after both are confirmed.
                    do
                    {
                        segundaDigitacaoTelefoneMaisDDD = string.Empty;
                        repetirOperacaoDigitacao = false;

                        retornoComunicacao = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico(modalidadeAsString, "Confirme o número do telefone celular, com DDD", false,
                            0, null, null, 10, 11, true, false, null, true);
                        if (retornoComunicacao.Resultado == TiposRetornoComunicacaoUsuario.Confirmado)
                        {
                            segundaDigitacaoTelefoneMaisDDD = retornoComunicacao.Conteudo as string;
                            if (segundaDigitacaoTelefoneMaisDDD.Length < 10 || segundaDigitacaoTelefoneMaisDDD.Length > 11)
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O número do telefone, incluindo o DDD, deve ter entre 10 e 11 dígitos.\r\nPor favor, digite novamente o número do telefone com DDD.",
                                    TiposMensagem.Exclamacao, modalidadeAsString);
                                repetirOperacaoDigitacao = true;
                            }
                        }
                        else
                        {
                            if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Recarga de Celular", "Deseja realmente cancelar a operação?",
                                TiposMensagem.Pergunta, false))
                            {
                                cancelouOperacao = true;
                            }
                            else
                            {
                                repetirOperacaoDigitacao = true;
                            }
                        }
                    } while (repetirOperacaoDigitacao);


                    if (cancelouOperacao)
                    {
                        break;
                    }


                    // A mismatch shows a message and restarts the outer loop, so both numbers must
                    // be typed again.
                    if (primeiraDigitacaoTelefoneMaisDDD != segundaDigitacaoTelefoneMaisDDD)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Os números digitados não conferem!\r\nPor favor, digite novamente o número do telefone com DDD.",
                            TiposMensagem.Exclamacao, modalidadeAsString);
                    }
                    else
                    {
                        digitouTelefoneTodoCorreto = true;
                        telefoneMaisDDD = primeiraDigitacaoTelefoneMaisDDD;
                    }
                } while (!digitouTelefoneTodoCorreto);


                // This line is reached with false only through a cancel, since a mismatch keeps
                // the loop running.
                if (!digitouTelefoneTodoCorreto)
                {
                    return null;
                }


                //separar o DDD do telefone
                DDD = telefoneMaisDDD.Substring(0, 2);
                // For example, "11987654321" gives a DDD of "11" in the line above and "987654321"
                // here.
                apenasTelefone = telefoneMaisDDD.Substring(2);
            }


            //Escolher o produto

            List<ProdutoRecargaTelefone> produtosRecargaFiltrados =
                obterProdutosRecargaDisponiveis(operadoraSelecionada.Produtos, modalidadeSolicitada.Value, DDD);
            // The empty-list message depends on whether a DDD was typed. A typed DDD points to the
            // DDD filter, and no DDD points to the operator having no product of this modality.
            if (Util.IsNullOrEmpty(produtosRecargaFiltrados))
            {
                if (Util.IsNullOrTrimEmpty(DDD))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existe nenhuma recarga disponível para a operadora selecionada.",
                        TiposMensagem.Exclamacao, modalidadeAsString);
                }
                else
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existe nenhuma recarga disponível para o DDD informado.",
                        TiposMensagem.Exclamacao, modalidadeAsString);
                }

                return null;
            }

            // The product grid always starts with the name column. Price, range and validity
            // columns are added below only when some product needs them.
            List<ColunaGridSelecao> colunasGridProdutos = new List<ColunaGridSelecao>()
                {
                    new ColunaGridSelecao("Nome", "Produto", 80, TiposCampoPesquisa.Texto)
                };

            bool existeProdutoRecargaPrecoFixo;
            bool existeProdutoRecargaPrecoVariavel;
            bool existeProdutoRecargaComValidadeConhecida;
            // Example: a list that mixes fixed-price and variable-price products gets both the
            // price column and the three range columns.
            verificarCaracteristicasProdutos(produtosRecargaFiltrados, out existeProdutoRecargaPrecoFixo, out existeProdutoRecargaPrecoVariavel, out existeProdutoRecargaComValidadeConhecida);
            if (existeProdutoRecargaPrecoFixo)
            {
                colunasGridProdutos.Add(new ColunaGridSelecao("PrecoApresentacaoTelaSelecao", "Preço (R$)", 60, TiposCampoPesquisa.Numerico_2DecimaisComMascara));
            }
            if (existeProdutoRecargaPrecoVariavel)
            {
                colunasGridProdutos.Add(new ColunaGridSelecao("ValorMinimo", "Mínimo (R$)", 60, TiposCampoPesquisa.Numerico_2DecimaisComMascara, 2));
                colunasGridProdutos.Add(new ColunaGridSelecao("ValorMaximo", "Máximo (R$)", 60, TiposCampoPesquisa.Numerico_2DecimaisComMascara, 2));
                colunasGridProdutos.Add(new ColunaGridSelecao("ValorIncremento", "Incremento (R$)", 60, TiposCampoPesquisa.Numerico_2DecimaisComMascara, 2));
            }
            if (existeProdutoRecargaComValidadeConhecida)
            {
                colunasGridProdutos.Add(new ColunaGridSelecao("DiasValidadeCreditos", "Validade (dias)", 80, TiposCampoPesquisa.Numerico_SemDecimais));
            }

            // The grid lists only the products that passed the modality and DDD filters, and the
            // operator's name appears in its prompt.
            do
            {
                repetirOperacaoDigitacao = false;

                retornoComunicacao = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao(modalidadeAsString, colunasGridProdutos,
                    produtosRecargaFiltrados, "Operadora: " + operadoraSelecionada.Nome +
                    "\r\n\r\nSelecione o produto");
                if (retornoComunicacao.Resultado != TiposRetornoComunicacaoUsuario.Confirmado)
                {
                    if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Recarga de Celular", "Deseja realmente cancelar a operação?",
                        TiposMensagem.Pergunta, false))
                    {
                        cancelouOperacao = true;
                    }
                    else
                    {
                        repetirOperacaoDigitacao = true;
                    }
                }
            } while (repetirOperacaoDigitacao);

            if (cancelouOperacao)
            {
                return null;
            }

            // The chosen product decides below whether an amount must be typed.
            ProdutoRecargaTelefone produtoSelecionado = retornoComunicacao.Conteudo as ProdutoRecargaTelefone;


            //Digitar o valor da recarga
            double valorRecarga = 0;
            // Only variable-price products ask for an amount. For fixed-price products
            // valorRecarga stays 0, and later steps fall back to PrecoVenda.
            if (produtoSelecionado.PrecoVariavel)
            {
                // The loop repeats until the cashier confirms a valid amount. A cancel breaks out
                // with confirmouValorDigitado still false.
                bool confirmouValorDigitado = false;
                do
                {
                    // The limits are formatted as currency with the current culture, so the prompt
                    // shows the same rules that the checks below enforce.
                    string mensagemDigitacaoValor = string.Format("Operadora: {0}\r\nProduto: {1}\r\nMínimo: {2:c} - Máximo: {3:c} - Incremento: {4:c}\r\n\r\nInforme o valor da recarga, seguindo as regras acima.",
                        operadoraSelecionada.Nome, produtoSelecionado.Nome, produtoSelecionado.ValorMinimo, produtoSelecionado.ValorMaximo, produtoSelecionado.ValorIncremento);
                    do
                    {
                        repetirOperacaoDigitacao = false;

                        // The widget caps the value at ValorMaximo. A maximum of 0 would then
                        // leave no room for input above zero, although the range checks below skip
                        // a zero limit.
                        retornoComunicacao = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("Recarga de Celular", mensagemDigitacaoValor, true,
                            2, 0, produtoSelecionado.ValorMaximo);
                        if (retornoComunicacao.Resultado != TiposRetornoComunicacaoUsuario.Confirmado)
                        {
                            if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Recarga de Celular", "Deseja realmente cancelar a operação?",
                                TiposMensagem.Pergunta, false))
                            {
                                cancelouOperacao = true;
                            }
                            else
                            {
                                repetirOperacaoDigitacao = true;
                            }
                        }
                    } while (repetirOperacaoDigitacao);


                    if (cancelouOperacao)
                    {
                        break;
                    }


                    valorRecarga = Util.ToDouble(retornoComunicacao.Conteudo as string);
                    // A minimum of zero disables the lower bound. The same applies to the maximum
                    // and increment checks below.
                    if (produtoSelecionado.ValorMinimo > 0 && valorRecarga < produtoSelecionado.ValorMinimo)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("O valor mínimo é {0:c}", produtoSelecionado.ValorMinimo),
                            TiposMensagem.Exclamacao, "Recarga de Celular");
                    }
                    else if (produtoSelecionado.ValorMaximo > 0 && valorRecarga > produtoSelecionado.ValorMaximo)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("O valor máximo é {0:c}", produtoSelecionado.ValorMaximo),
                            TiposMensagem.Exclamacao, "Recarga de Celular");
                    }
                    else if (produtoSelecionado.ValorIncremento > 0 && ((decimal)valorRecarga % (decimal)produtoSelecionado.ValorIncremento) != 0)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("O valor deve ser múltiplo de {0:c}", produtoSelecionado.ValorIncremento),
                            TiposMensagem.Exclamacao, "Recarga de Celular");
                    }
                    else
                    {
                        // Answering no here keeps confirmouValorDigitado false. The loop then asks
                        // for the amount again and does not cancel.
                        confirmouValorDigitado = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Recarga de Celular", "Confirma o valor de " + valorRecarga.ToString("c") + " ?",
                            TiposMensagem.Pergunta, false);
                    }
                } while (!confirmouValorDigitado);

                // This is reached with false only through a cancel in the amount prompt.
                if (!confirmouValorDigitado)
                {
                    return null;
                }
            }


            //Confirmar os dados da recarga
            string mensagemConfirmacaoRecarga = string.Empty;
            // The summary lists operator, product, phone (online only) and value before the final
            // yes/no.
            mensagemConfirmacaoRecarga += "Operadora: " + operadoraSelecionada.Nome + "\r\n";
            mensagemConfirmacaoRecarga += "Produto: " + produtoSelecionado.Nome + "\r\n";
            if (!Util.IsNullOrTrimEmpty(apenasTelefone))
            {
                // The phone line appears only when a number was typed, which means only for online
                // top-ups.
                mensagemConfirmacaoRecarga += "Telefone: " + Util.FormatarTelefone(DDD.ToString() + apenasTelefone.ToString()) + "\r\n";
            }
            // Fixed-price products leave valorRecarga at 0, so the catalogue price is shown
            // instead.
            mensagemConfirmacaoRecarga += "Valor: " + (valorRecarga > 0 ? valorRecarga : produtoSelecionado.PrecoVenda).ToString("c") + "\r\n";
            mensagemConfirmacaoRecarga += "\r\nConfirma essa recarga?";

            // Answering no at the final confirmation returns null at once, with no "cancel?"
            // question.
            if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(modalidadeAsString, mensagemConfirmacaoRecarga, TiposMensagem.Pergunta, false))
            {
                return null;
            }

            Data.RecargaCelular recargaCelular;

            if (modalidadeSolicitada.Value == ModalidadesRecargaCelular.RecargaOnline)
            {
                // An online top-up is authorized right away. If authorization fails, the null
                // result is passed back to the caller.
                recargaCelular = SolicitarAutorizacaoRecarga(modalidadeSolicitada.Value, operadoraSelecionada, produtoSelecionado, DDD, apenasTelefone, valorRecarga);
            }
            else
            {
                // No web call is made here for a PIN sale. Authorization happens when the
                // operation is closed.
                recargaCelular = new Data.RecargaCelular(); //retorno vazio

                // A typed amount takes priority. Fixed-price products get the catalogue
                // PrecoVenda.
                if (valorRecarga > 0)
                {
                    recargaCelular.Valor = valorRecarga;
                }
                else
                {
                    recargaCelular.Valor = produtoSelecionado.PrecoVenda;
                }

                recargaCelular.Modalidade = modalidadeSolicitada.Value;
                // Operator and product rows are looked up or created in the database now, even
                // though a PIN sale has not been authorized yet.
                recargaCelular.Operadora = recuperarSalvarOperadora(operadoraSelecionada.Codigo, operadoraSelecionada.Nome);
                recargaCelular.Produto = recuperarSalvarProduto(recargaCelular.Operadora, produtoSelecionado.Codigo, produtoSelecionado.Nome);

                // This copies the in-memory catalogue onto the persisted operator.
                // solicitarAutorizacaoRecarga later reads Operadora.Produtos to resolve the
                // product name.
                recargaCelular.Operadora.Produtos = operadoraSelecionada.Produtos;
                // The record is returned as Solicitada. EncerrarOperacaoReceitaRecargaCelular
                // later authorizes it through the ref overload.
                recargaCelular.Situacao = SituacoesRecargaTelefone.Solicitada;
            }

            return recargaCelular;
        }

        /// <summary>
        /// Builds a new record from the selection. It returns null if authorization fails,
        /// otherwise the filled record.
        /// </summary>
        public static Data.RecargaCelular SolicitarAutorizacaoRecarga(ModalidadesRecargaCelular modalidadeSolicitada, OperadoraTelefonia operadoraSelecionada,
            ProdutoRecargaTelefone produtoSelecionado, string ddd, string numeroTelefone, double valorDigitadoRecarga)
        {
            Data.RecargaCelular recargaCelular = null;
            return solicitarAutorizacaoRecarga(modalidadeSolicitada, operadoraSelecionada, produtoSelecionado, ddd, numeroTelefone, valorDigitadoRecarga, ref recargaCelular);
        }

        /// <summary>
        /// Authorizes an already existing record, such as a stored PIN sale, using its own
        /// modality, operator, product and value. It returns true when a record came back.
        /// </summary>
        public static bool SolicitarAutorizacaoRecarga(ref Data.RecargaCelular recargaCelular)
        {
            // A stored DDD or phone of 0 becomes null, so the request sends nothing for those
            // fields.
            return solicitarAutorizacaoRecarga(recargaCelular.Modalidade, recargaCelular.Operadora, recargaCelular.Produto, ((recargaCelular.DDD > 0) ? recargaCelular.DDD.ToString() : null),
                ((recargaCelular.Telefone > 0) ? recargaCelular.Telefone.ToString() : null), recargaCelular.Valor, ref recargaCelular) != null;
        }

        /// <summary>
        /// Sends one authorization request and fills the record from the reply. Every failure path
        /// hides the status, shows a message and returns null without touching the ref record. Only
        /// success assigns or updates it.
        /// </summary>
        static Data.RecargaCelular solicitarAutorizacaoRecarga(ModalidadesRecargaCelular modalidadeSolicitada, OperadoraTelefonia operadoraSelecionada,
            ProdutoRecargaTelefone produtoSelecionado, string ddd, string numeroTelefone, double valorDigitadoRecarga, ref Data.RecargaCelular recargaCelular)
        {
            // A new id is made on every call, so authorizing the same record again gives it a new
            // IdentificadorCFWin.
            long identificadorRecargaTelefone = gerarIdTransacao();
            // These defaults remain whenever the reply leaves out the matching element.
            long identificadorHost = 0;
            double valorRecarga = 0;
            DateTime validade = DateTime.MinValue;
            string mensagem = null;
            string NSU = null;
            string PIN = null;
            string lote = null;
            string serie = null;
            string produto = null;
            DateTime datahoraRV = DateTime.MinValue;

            try
            {
                // The status appears before the request, and each exit below hides it before
                // showing any message.
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Solicitando autorização para Recarga de Celular");
                conexaoRV.WebPostRequest(url, false);

                if (modalidadeSolicitada == ModalidadesRecargaCelular.RecargaOnline)
                {
                    // An online top-up sends the product, the phone fields and, for variable-price
                    // products, the amount.
                    conexaoRV.Add("codigo_transacao", "5");
                    conexaoRV.Add("loja_primaria", loginLoja);
                    conexaoRV.Add("nome_primario", loginUsuario);
                    conexaoRV.Add("senha_primaria", senhaUsuario);
                    conexaoRV.Add("versao", "3.95");
                    conexaoRV.Add("compra", identificadorRecargaTelefone.ToString());
                    conexaoRV.Add("produto", produtoSelecionado.Codigo);
                    if (produtoSelecionado.PrecoVariavel)
                    {
                        // The amount is sent only for variable-price products, with a dot as the
                        // decimal separator. For example, 15.5 is sent as "15.00"-style text
                        // "15.50".
                        conexaoRV.Add("valor", Util.ToString(valorDigitadoRecarga, "0.00", '.'));
                    }
                    conexaoRV.Add("ddd", ddd);
                    conexaoRV.Add("fone", numeroTelefone);
                    conexaoRV.Add("id_terminal", Sistema.NumeroTerminal.ToString());
                    conexaoRV.Add("bitBoleto", "0");
                    conexaoRV.Add("usuario_local", Sistema.UltimoCaixa.ResponsavelAtual.Nome);
                }
                else
                {
                    //VENDA DE PIN
                    conexaoRV.Add("codigo_transacao", "3");
                    conexaoRV.Add("loja_primaria", loginLoja);
                    conexaoRV.Add("nome_primario", loginUsuario);
                    conexaoRV.Add("senha_primaria", senhaUsuario);
                    conexaoRV.Add("versao", "3.95");
                    conexaoRV.Add("compra", identificadorRecargaTelefone.ToString());
                    conexaoRV.Add("produto", produtoSelecionado.Codigo);
                    // A PIN sale sends the store's UF and no phone fields.
                    conexaoRV.Add("uf_terminal", Sistema.Registro.UF);
                    conexaoRV.Add("id_terminal", Sistema.NumeroTerminal.ToString());
                    conexaoRV.Add("bitBoleto", "0");
                    conexaoRV.Add("usuario_local", Sistema.UltimoCaixa.ResponsavelAtual.Nome);
                }

                // Network failures and timeouts throw here and land in the catch.
                string xmlRetorno = conexaoRV.GetResponse(segundosTimeoutWS, encodingRetornoWS);

                if (Sistema.GerarLogsAdicionais)
                {
                    Util.GerarLog(TiposLog.Informativo, "Solicitando autorização para recarga. Retorno do WS:\r\n" + (xmlRetorno ?? "NULL"));
                }

                // Any reply without the root tag is taken as an authentication failure, not as a
                // malformed reply. If the response is null, this line throws and the catch treats
                // it as a connection failure.
                if (!xmlRetorno.Contains("<cellcard>"))
                {
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Falha de autenticação no sistema da RV Tecnologia.\r\nPor favor, revise as configurações de login e senha.",
                        TiposMensagem.Advertencia, "Recarga de Celular");
                    return null;
                }

                // Parse failures throw and are handled in the catch.
                XDocument xdoc = XDocument.Parse(xmlRetorno);
                if (!Util.IsNullOrEmpty(xdoc.Descendants("erro")))
                {
                    // Error replies are reported the same way as in the catalogue request, with
                    // the optional operator error line.
                    var erro = xdoc.Descendants("erro").First();
                    var codErro = erro.Element("codigo").Value;
                    var descricaoErro = erro.Element("mensagem").Value;
                    var descricaoErroOperadora = (erro.Element("erroOperadora") != null ? erro.Element("erroOperadora").Value : null);
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(string.Format("A recarga não foi autorizada!\r\n\r\nCódigo: {0}\r\nMensagem: {1}{2}.",
                            codErro, descricaoErro, (Util.IsNullOrTrimEmpty(descricaoErroOperadora) ? string.Empty : "\r\nErro Operadora: " + descricaoErroOperadora)),
                        TiposMensagem.Advertencia, "Recarga de Celular");
                    return null;
                }

                // The first root element carries the reply fields. codigo must exist, or .Value
                // throws.
                var cellcard = xdoc.Descendants("cellcard").First();
                // The service must echo our "compra" id in "codigo". A different value means the
                // answer belongs to another transaction, so nothing is recorded.
                if (Util.ToInt64(cellcard.Element("codigo").Value) != identificadorRecargaTelefone)
                {
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC("A recarga não foi autorizada!\r\n\r\nO código retornado não confere com o enviado!",
                        TiposMensagem.Advertencia, "Recarga de Celular");
                    return null;
                }

                // Every element from here on is optional. A missing one leaves its default from
                // the top of the method.
                if (cellcard.Element("cod_online") != null)
                {
                    identificadorHost = Util.ToInt64(cellcard.Element("cod_online").Value);
                }

                if (cellcard.Element("preco") != null)
                {
                    //não preencher preço venda, passa em branco
                    Util.ToDouble(cellcard.Element("preco").Value.Replace('.', ','));
                }
                if (cellcard.Element("face") != null)
                {
                    // face becomes the record's Valor, with the dot swapped for a comma as in the
                    // catalogue.
                    valorRecarga = Util.ToDouble(cellcard.Element("face").Value.Replace('.', ','));
                }
                if (cellcard.Element("vencimento") != null)
                {
                    DateTime.TryParseExact(cellcard.Element("vencimento").Value, "yyyy-MM-dd", null, DateTimeStyles.None, out validade);
                }
                if (cellcard.Element("pago") != null)
                {
                    //não preencher "pago", passa em branco
                    bool estaPago = cellcard.Element("pago").Value == "1";
                }
                // Values returned by the host override the DDD and phone that were sent.
                if (cellcard.Element("ddd") != null)
                {
                    ddd = cellcard.Element("ddd").Value;
                }
                if (cellcard.Element("fone") != null)
                {
                    numeroTelefone = cellcard.Element("fone").Value;
                }
                // NSU, promotional message, PIN, lot and series are kept as the text received.
                // They are printed later on the receipt when not blank.
                if (cellcard.Element("nsu") != null)
                {
                    NSU = cellcard.Element("nsu").Value;
                }
                if (cellcard.Element("mensagem") != null)
                {
                    mensagem = cellcard.Element("mensagem").Value;
                }
                if (cellcard.Element("pin") != null)
                {
                    PIN = cellcard.Element("pin").Value;
                }
                if (cellcard.Element("lote") != null)
                {
                    lote = cellcard.Element("lote").Value;
                }
                if (cellcard.Element("serie") != null)
                {
                    serie = cellcard.Element("serie").Value;
                }
                // The service may return a product code that differs from the one sent. It is
                // resolved against the operator's catalogue below.
                if (cellcard.Element("produto") != null)
                {
                    produto = cellcard.Element("produto").Value;
                }
                if (cellcard.Element("dataRV") != null)
                {
                    // If the date is missing or fails to parse, datahoraRV stays MinValue, and the
                    // receipt then leaves out its date line.
                    DateTime.TryParseExact(cellcard.Element("dataRV").Value, "yyyy-MM-dd HH:mm:ss",
                        null, DateTimeStyles.None, out datahoraRV);
                }
            }
            catch (Exception ex)
            {
                // Every exception, including a null reply or a missing codigo, is logged and shown
                // as a connection problem.
                Util.GerarLog(TiposLog.Informativo, "ERRO na solicitação de autorização para Recarga de Celular: " + Util.GetExceptionDetails(ex));
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível obter autorização para a recarga."
                            + "\r\n\r\nPor favor, verifique a conexão com a Internet e tente novamente.",
                            TiposMensagem.Advertencia, "Recarga de Celular");
                return null;
            }

            // When called through the ref overload, the existing record is updated in place, so
            // its identity and Receita link are kept.
            recargaCelular = recargaCelular ?? new Data.RecargaCelular();
            // Both ids are stored because the confirm/undo call sends IdentificadorCFWin and
            // checks the reply against both.
            recargaCelular.IdentificadorCFWin = identificadorRecargaTelefone;
            recargaCelular.IdentificadorHost = identificadorHost;
            // If the reply has no "face", the value is set to 0, even when a value was typed.
            recargaCelular.Valor = valorRecarga;
            recargaCelular.NSU = NSU;
            recargaCelular.Modalidade = modalidadeSolicitada;
            // Phone and DDD are written only when they convert to a positive number. Otherwise a
            // record updated through the ref overload keeps the values it already had.
            if (Util.ToInt32(numeroTelefone) > 0)
            {
                recargaCelular.Telefone = Util.ToInt32(numeroTelefone);
            }
            if (Util.ToInt32(ddd) > 0)
            {
                recargaCelular.DDD = Util.ToInt32(ddd);
            }
            recargaCelular.Pin = PIN;
            recargaCelular.Lote = lote;
            recargaCelular.Serie = serie;
            recargaCelular.MensagemPromocional = mensagem;

            string nomeProduto = string.Empty;
            // No product code in the reply means the selected product is used. A code that is not
            // in the operator's list keeps the selected product's name but uses the returned code.
            if (Util.IsNullOrTrimEmpty(produto))
            {
                produto = produtoSelecionado.Codigo;
                nomeProduto = produtoSelecionado.Nome;
            }
            else
            {
                // Through the ref overload, operadoraSelecionada is the record's operator, so its
                // Produtos must have been filled in SolicitarRecargaCelular for this lookup to
                // work.
                ProdutoRecargaTelefone produtoRecarga = encontrarProduto(operadoraSelecionada.Produtos, produto);
                if (produtoRecarga != null)
                {
                    nomeProduto = produtoRecarga.Nome;
                }
                else
                {
                    nomeProduto = produtoSelecionado.Nome;
                }
            }

            // The database rows are looked up or created from the operator code and the final
            // product code.
            recargaCelular.Operadora = recuperarSalvarOperadora(operadoraSelecionada.Codigo, operadoraSelecionada.Nome);
            recargaCelular.Produto = recuperarSalvarProduto(recargaCelular.Operadora, produto, nomeProduto);
            // MinValue is stored when the reply had no usable dataRV.
            recargaCelular.DataHoraHost = datahoraRV;
            // A PIN is sold outright at authorization. An online top-up still needs the confirm
            // call.
            if (recargaCelular.Modalidade == ModalidadesRecargaCelular.RecargaOnline)
            {
                recargaCelular.Situacao = SituacoesRecargaTelefone.Solicitada;
            }
            else
            {
                recargaCelular.Situacao = SituacoesRecargaTelefone.Confirmada;
            }

            // Failure paths hide the processing status before their messages. This path hides it
            // here.
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            // Returns the same object passed by ref when there was one, otherwise the new record.
            return recargaCelular;
        }

        /// <summary>
        /// Returns the first product with an exactly equal code, or null if none matches.
        /// </summary>
        static ProdutoRecargaTelefone encontrarProduto(List<ProdutoRecargaTelefone> produtosOperadora, string codProduto)
        {
            return produtosOperadora.FirstOrDefault(p => p.Codigo == codProduto);
        }

        static ProdutoRecargaTelefone recuperarSalvarProduto(OperadoraTelefonia operadora, string codigoProduto, string nomeProduto)
        {
            // Products are looked up per operator and code, and the row is created on first use.
            // The operator must already be persisted, so that its Id is set.
            ProdutoRecargaTelefone produtoRecarga = DAO.Query<ProdutoRecargaTelefone>(Sistema.Sessao)
                .Where(p => p.Operadora != null && p.Operadora.Id == operadora.Id && p.Codigo == codigoProduto)
                .FirstOrDefault();
            // A new row is saved with the given name. An existing row keeps its stored name even
            // if the service now returns another.
            if (produtoRecarga == null)
            {
                produtoRecarga = new ProdutoRecargaTelefone();
                produtoRecarga.Operadora = operadora;
                produtoRecarga.Codigo = codigoProduto;
                produtoRecarga.Nome = nomeProduto;
                DAO.Salvar(produtoRecarga);
            }
            return produtoRecarga;
        }

        static OperadoraTelefonia recuperarSalvarOperadora(string codigo, string nome)
        {
            // Operators are keyed by code only. A later change of name in the service is not
            // written back.
            OperadoraTelefonia operadora = DAO.Query<OperadoraTelefonia>(Sistema.Sessao)
                .Where(op => op.Codigo == codigo)
                .FirstOrDefault();
            // This runs only when no row has the code. The new row is saved at once with the given
            // name.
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
        /// Confirms every top-up in the list at the host. See finalizarRecargasCelular.
        /// </summary>
        public static ResultadoMetodo ConfirmarRecargasCelular(List<Data.RecargaCelular> recargasCelular)
        {
            return finalizarRecargasCelular(recargasCelular, true);
        }

        /// <summary>
        /// Asks the host to undo every top-up in the list. See finalizarRecargasCelular.
        /// </summary>
        public static ResultadoMetodo DesfazerRecargasCelular(List<Data.RecargaCelular> recargasCelular)
        {
            return finalizarRecargasCelular(recargasCelular, false);
        }

        /// <summary>
        /// Sends one confirm or undo request per top-up, saves the new state of online items and
        /// combines the outcomes into one ResultadoMetodo. Once any item fails, the result stays
        /// false. Its message comes from the latest failure.
        /// </summary>
        static ResultadoMetodo finalizarRecargasCelular(List<Data.RecargaCelular> listaRecargasCelular, bool confirmar)
        {
            // An empty list sends nothing and still reports success. Count is read before any null
            // check, so the list must not be null.
            ResultadoMetodo retorno = new ResultadoMetodo(true); //retorno 'enganoso' se tiver enviado um List<RecargaCelular> vazio
            // The plural flag changes the status text. For example, two items while confirming
            // give "Confirmando recargas de celulares".
            bool recargasPlural = listaRecargasCelular.Count > 1;

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento(string.Format("{0} recarga{1} de celular{2}",
                (confirmar ? "Confirmando" : "Cancelando"), (recargasPlural ? "s" : string.Empty),
                (recargasPlural ? "es" : string.Empty)));

            // One request is sent per item. A failure on one item never stops the loop, so later
            // items are still sent.
            foreach (var recargaCelular in listaRecargasCelular)
            {
                try
                {
                    conexaoRV.WebPostRequest(url, false);

                    conexaoRV.Add("codigo_transacao", "7");
                    conexaoRV.Add("loja_primaria", loginLoja);
                    conexaoRV.Add("nome_primario", loginUsuario);
                    conexaoRV.Add("senha_primaria", senhaUsuario);
                    conexaoRV.Add("versao", "3.95");
                    // The stored IdentificadorCFWin is the same compra id that was sent at
                    // authorization.
                    conexaoRV.Add("compra", recargaCelular.IdentificadorCFWin.ToString());
                    // Both directions use the same transaction code. cod_retorno 0 asks for a
                    // confirm and 1 asks for an undo.
                    conexaoRV.Add("cod_retorno", (confirmar ? "0" : "1"));

                    string xmlRetorno = conexaoRV.GetResponse(segundosTimeoutWS, encodingRetornoWS);

                    if (Sistema.GerarLogsAdicionais)
                    {
                        Util.GerarLog(TiposLog.Informativo, (confirmar ? "Confirmando" : "Cancelando") + " recarga de celular. Retorno do WS:\r\n" + (xmlRetorno ?? "NULL"));
                    }

                    // A missing root tag replaces retorno with a new failed result and moves on to
                    // the next item.
                    if (!xmlRetorno.Contains("<cellcard>"))
                    {
                        // This item fails, and the remaining items in the list are still
                        // processed.
                        retorno = new ResultadoMetodo(false, "Falha de autenticação no sistema da RV Tecnologia.\r\nPor favor, revise as configurações de login e senha.");
                        continue;
                    }

                    XDocument xdoc = XDocument.Parse(xmlRetorno);
                    if (!Util.IsNullOrEmpty(xdoc.Descendants("erro")))
                    {
                        var erro = xdoc.Descendants("erro").First();
                        var codErro = erro.Element("codigo").Value;
                        var descricaoErro = erro.Element("mensagem").Value;
                        var descricaoErroOperadora = (erro.Element("erroOperadora") != null ? erro.Element("erroOperadora").Value : null);
                        // Here too, this item fails and the remaining items are still
                        // processed.
                        retorno = new ResultadoMetodo(false, string.Format("A recarga não foi {2}!\r\nPor favor, avise ao cliente e inutilize o comprovante impresso.\r\n\r\nCódigo: {0}\r\nMensagem: {1}{3}.",
                            codErro, descricaoErro, (confirmar ? "confirmada" : "cancelada"), (Util.IsNullOrTrimEmpty(descricaoErroOperadora) ? string.Empty : "\r\nErro Operadora: " + descricaoErroOperadora)));
                        continue;
                    }

                    // The root must carry codigo and cod_online. If either is missing, .Value
                    // throws and the catch handles it.
                    var cellcard = xdoc.Descendants("cellcard").First();
                    // Both our id and the host id (cod_online) must match the ones stored at
                    // authorization. A host id of 0, because no cod_online was returned, matches
                    // only if the reply also lacks a usable cod_online.
                    if (Util.ToInt64(cellcard.Element("codigo").Value) != recargaCelular.IdentificadorCFWin ||
                        Util.ToInt64(cellcard.Element("cod_online").Value) != recargaCelular.IdentificadorHost)
                    {
                        retorno.Sucesso = false;
                        retorno.Mensagem = "A recarga não foi " + (confirmar ? "confirmada" : "cancelada") + "!\r\n\r\nO código retornado não confere com o enviado!";
                    }
                    else
                    {
                        // For both confirm and undo, cod_retorno 0 means "confirmed" at the host.
                        // A successful undo therefore shows up as a nonzero return.
                        bool confirmacaoRetornadaComSucesso = Util.ToInt32(cellcard.Element("cod_retorno").Value) == 0;

                        // Only online top-ups change state and get saved here. PIN sales are
                        // already marked Confirmada when they are authorized.
                        if (confirmar && confirmacaoRetornadaComSucesso)
                        {
                            if (recargaCelular.Modalidade == ModalidadesRecargaCelular.RecargaOnline)
                            {
                                recargaCelular.Situacao = SituacoesRecargaTelefone.Confirmada;
                                // Only a successful online confirm is saved, as Confirmada.
                                DAO.Salvar(recargaCelular);
                            }
                        }
                        else if (!confirmar && !confirmacaoRetornadaComSucesso)
                        {
                            if (recargaCelular.Modalidade == ModalidadesRecargaCelular.RecargaOnline)
                            {
                                recargaCelular.Situacao = SituacoesRecargaTelefone.Cancelada;
                                DAO.Salvar(recargaCelular);
                            }
                        }
                        else
                        {
                            // This branch covers a confirm refused by the host and an undo
                            // reported as still confirmed. Both leave the record's state
                            // unchanged.
                            retorno.Sucesso = false;
                            retorno.Mensagem = "Houve uma falha " + (confirmar ? "na confirmação" : "no cancelamento") + " da recarga.";
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The message depends on the direction. A failed confirm tells the cashier to
                    // void the receipt, and a failed undo says it will be retried.
                    Util.GerarLog(TiposLog.Informativo, "ERRO " + (confirmar ? "na confirmação" : "no cancelamento") + " da Recarga de Celular: " + Util.GetExceptionDetails(ex));

                    retorno.Sucesso = false;
                    if (confirmar)
                    {
                        retorno.Mensagem = "ATENÇÃO! A recarga de celular NÃO foi efetivada, devido a uma falha de conexão." +
                            "\r\n\r\nPor favor, avise ao cliente e inutilize o comprovante impresso.";
                    }
                    else
                    {
                        retorno.Mensagem = "Não foi possível desfazer a recarga." +
                            "\r\n\r\nO sistema fará uma nova tentativa mais tarde.";
                    }
                }
            }

            // The status is hidden once, after all items have been processed.
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            return retorno;
        }

        /// <summary>
        /// Retorna as operadoras que têm ao menos um produto da modalidade de recarga selecionada (ou de ambas as modalidades)
        /// </summary>
        static List<OperadoraTelefonia> encontrarOperadorasComProdutosModalidadeSelecionada(List<OperadoraTelefonia> operadoras, ModalidadesRecargaCelular modalidadeRecarga)
        {
            // Example: an operator whose products are all PIN is dropped when RecargaOnline is
            // chosen, unless one of its products is Ambas.
            return operadoras.Where(o => o.Produtos.Any(p => p.Modalidade == modalidadeRecarga || p.Modalidade == ModalidadesRecargaCelular.Ambas)).ToList();
        }

        static long gerarIdTransacao()
        {
            int finalMilisegundos = new Random().Next(0, 9);
            // Builds an id from day, hour, minute and second plus one random digit. For example,
            // day 07 at 14:05:09 with digit 3 gives "071405093", which is 71405093 as a long. Two
            // requests in the same second collide only if they draw the same digit. Random.Next(0,
            // 9) excludes 9, so the digit is 0 to 8. The id repeats every month, and the service
            // echoes it back as "codigo" for matching.
            string stringNumeroCompleto = string.Format("{0:ddHHmmss}{1:0}", DateTime.Now, finalMilisegundos);
            long numeroFinal = finalMilisegundos; //valor padrão de retorno
            // The formatted string is always digits, so the fallback of returning just the random
            // digit should not be reached in practice.
            if (long.TryParse(stringNumeroCompleto, out numeroFinal))
            {
                // This always returns the parsed number, because the formatted string is made of
                // digits only.
                return numeroFinal;
            }
            else
            {
                return finalMilisegundos;
            }
        }

        /// <summary>
        /// Sets three flags from the product list, and the product grid adds columns based on them.
        /// </summary>
        static void verificarCaracteristicasProdutos(List<ProdutoRecargaTelefone> produtosModeloEscolhido,
            out bool existeProdutoRecargaPrecoFixo, out bool existeProdutoRecargaPrecoVariavel, out bool existeProdutoRecargaComValidadeConhecida)
        {
            existeProdutoRecargaPrecoVariavel = produtosModeloEscolhido.Any(p => p.PrecoVariavel);
            existeProdutoRecargaPrecoFixo = produtosModeloEscolhido.Any(p => !p.PrecoVariavel);
            // Only products with a validity greater than zero count, so a list where every
            // validity is 0 hides the validity column.
            existeProdutoRecargaComValidadeConhecida = produtosModeloEscolhido.Any(p => p.DiasValidadeCreditos > 0);
        }

        static List<ProdutoRecargaTelefone> obterProdutosRecargaDisponiveis(List<ProdutoRecargaTelefone> produtos,
            ModalidadesRecargaCelular modalidade, string ddd)
        {
            //a princípio, serão mostrados produtos específicos de 'VendaPIN' ou 'RecargaOnline'. Também aceito 'Ambas', mas não é esperado.
            var produtosFiltrados = produtos.Where(p => p.Modalidade == modalidade || p.Modalidade == ModalidadesRecargaCelular.Ambas);

            //caso haja um DDD digitado, mostrar só produtos que atendam a esse DDD.
            if (modalidade == ModalidadesRecargaCelular.RecargaOnline && Util.ToInt32(ddd) > 0)
            {
                // The DDD filter applies only when a DDD greater than zero was typed. Products
                // with an empty DDD list are excluded by it.
                produtosFiltrados = produtosFiltrados.Where(p => p.DDDsPermitidosParaRecargaOnline.Contains(Util.ToInt32(ddd)));
            }

            // ToList runs the deferred filters once and returns a separate list for the grid.
            return produtosFiltrados.ToList();
        }

        /// <summary>
        /// Imprime um relatório gerencial para cada recarga de celular vinculada à receita
        /// </summary>
        /// <param name="receita">receita com recargas de celular vinculadas</param>
        /// <returns>se foram impressos relatórios gerenciais ou não</returns>
        public static bool ImprimirRelatoriosGerenciaisRecargasCelulares(Receita receita)
        {
            // Receita.RecargasCelular must be loaded. Null is not handled.
            List<Data.RecargaCelular> listaRecargasCelular = receita.RecargasCelular.ToList();
            // An empty list counts as printed and returns true without showing any status.
            if (Util.IsNullOrEmpty(listaRecargasCelular))
            {
                return true;
            }

            // The status stays visible for all reports and is hidden once at the end.
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório gerencial com os detalhes da Recarga de Celular");
            // This is the column width of the printer, despite its name. Every line is cut or
            // centred to fit it.
            int NUMERO_LINHAS_IMPRESSORA = ComunicacaoECF.ObterNumeroColunasImpressao();

            // Becomes true on the first failed print, which also ends the loop.
            bool ocorreuErroImpressao = false;

            // Each top-up gets its own management report.
            foreach (var recargaCelular in listaRecargasCelular)
            {
                StringBuilder sb = new StringBuilder();
                // Header and banner lines are centred to the printer width. Data lines are cut to
                // that width by SubstringEx.
                sb.AppendLine(Util.CentralizarTexto("=======================================", NUMERO_LINHAS_IMPRESSORA));
                sb.AppendLine(Util.CentralizarTexto("***       RECARGA DE CELULAR        ***", NUMERO_LINHAS_IMPRESSORA));
                sb.AppendLine(Util.CentralizarTexto("=======================================", NUMERO_LINHAS_IMPRESSORA));
                sb.AppendLine();

                sb.AppendLine(Util.SubstringEx(string.Format("{0}", Sistema.Registro.RazaoSocialOuNomeFantasia), NUMERO_LINHAS_IMPRESSORA));
                // A MinValue date, meaning no usable dataRV came back, leaves the date line out.
                if (recargaCelular.DataHoraHost > DateTime.MinValue)
                {
                    sb.AppendLine(Util.SubstringEx(string.Format("DATA/HORA......: {0:dd/MM/yyyy HH:mm:ss}", recargaCelular.DataHoraHost), NUMERO_LINHAS_IMPRESSORA));
                }
                // Both ids are always printed, including a host id of 0.
                sb.AppendLine(Util.SubstringEx(string.Format("COD COMPRA HOST: {0}", recargaCelular.IdentificadorHost), NUMERO_LINHAS_IMPRESSORA));
                sb.AppendLine(Util.SubstringEx(string.Format("COD COMPRA PF..: {0}", recargaCelular.IdentificadorCFWin), NUMERO_LINHAS_IMPRESSORA));
                // A lot of "0" is treated as absent, like a blank one.
                if (!Util.IsNullOrTrimEmpty(recargaCelular.Lote) && recargaCelular.Lote != "0")
                {
                    // The argument is a string, and strings ignore the :c specifier in
                    // string.Format, so the value prints as received. The same holds for series,
                    // NSU and PIN below.
                    sb.AppendLine(Util.SubstringEx(string.Format("LOTE...........: {0:c}", recargaCelular.Lote), NUMERO_LINHAS_IMPRESSORA));
                }
                if (!Util.IsNullOrTrimEmpty(recargaCelular.Serie))
                {
                    sb.AppendLine(Util.SubstringEx(string.Format("SERIE..........: {0:c}", recargaCelular.Serie), NUMERO_LINHAS_IMPRESSORA));
                }
                if (!Util.IsNullOrTrimEmpty(recargaCelular.NSU))
                {
                    sb.AppendLine(Util.SubstringEx(string.Format("NSU TRANSACAO..: {0:c}", recargaCelular.NSU), NUMERO_LINHAS_IMPRESSORA));
                }
                if (recargaCelular.Operadora != null && !Util.IsNullOrTrimEmpty(recargaCelular.Operadora.Nome))
                {
                    sb.AppendLine(Util.SubstringEx(string.Format("OPERADORA......: {0}", recargaCelular.Operadora.Nome), NUMERO_LINHAS_IMPRESSORA));
                }
                if (recargaCelular.Produto != null && !Util.IsNullOrTrimEmpty(recargaCelular.Produto.Nome))
                {
                    sb.AppendLine(Util.SubstringEx(string.Format("PRODUTO........: {0}", recargaCelular.Produto.Nome), NUMERO_LINHAS_IMPRESSORA));
                }
                // The phone line is printed only for a positive number. The DDD is placed in front
                // of the number before formatting.
                if (recargaCelular.Telefone > 0)
                {
                    sb.AppendLine(Util.SubstringEx(string.Format("TELEFONE.......: {0}", Util.FormatarTelefone(recargaCelular.DDD.ToString() + recargaCelular.Telefone.ToString())), NUMERO_LINHAS_IMPRESSORA));
                }
                // The value is printed in the current culture's currency format.
                sb.AppendLine(Util.SubstringEx(string.Format("VALOR RECARGA..: {0:c}", recargaCelular.Valor), NUMERO_LINHAS_IMPRESSORA));
                if (!Util.IsNullOrTrimEmpty(recargaCelular.Pin))
                {
                    sb.AppendLine(Util.SubstringEx(string.Format("PIN............: {0:c}", recargaCelular.Pin), NUMERO_LINHAS_IMPRESSORA));
                }
                // The banner appears on every receipt while the test login is active.
                if (ambienteTestes)
                {
                    sb.AppendLine();
                    sb.AppendLine(Util.CentralizarTexto("*** OPERACAO REALIZADA EM AMBIENTE DE TESTES ***", NUMERO_LINHAS_IMPRESSORA));
                    sb.AppendLine(Util.CentralizarTexto("***     NAO REPRESENTA UMA RECARGA REAL      ***", NUMERO_LINHAS_IMPRESSORA));
                }
                if (!Util.IsNullOrTrimEmpty(recargaCelular.MensagemPromocional))
                {
                    sb.AppendLine();
                    // The promotional text is split into lines that fit the printer width.
                    foreach (string linhaMensagemPromocional in Util.DividirTextoEmLinhas(recargaCelular.MensagemPromocional, NUMERO_LINHAS_IMPRESSORA))
                    {
                        sb.AppendLine(linhaMensagemPromocional);
                    }
                }

                // Printing stops at the first failure, so later items are not printed.
                if (!ComunicacaoECF.ImprimirRelatorioGerencialComTratamentoReinicioEmCasoErro(Fiscal.IndiceTipoRelatorioGerencialRecargaCelular, string.Empty, sb.ToString()))
                {
                    ocorreuErroImpressao = true;
                    break;
                }
            }

            // Returns false if any report failed.
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            return !ocorreuErroImpressao;
        }

        /// <summary>
        /// The left joins bring in operator and product with each record and still return records
        /// that lack either one.
        /// </summary>
        public static List<Data.RecargaCelular> RecuperarRecargasCelularVinculadasReceita(Receita receita)
        {
            return Sistema.Sessao.CreateCriteria<Data.RecargaCelular>()
                .CreateCriteria("this.Operadora", "Operadora", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                .CreateCriteria("this.Produto", "Produto", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                .Add(Restrictions.Eq("this.Receita.Id", receita.Id))
                .List<Data.RecargaCelular>()
                .ToList();
        }

        /// <summary>
        /// The same query as the single-receita version, but it matches any of the given receita
        /// ids.
        /// </summary>
        public static List<Data.RecargaCelular> RecuperarRecargasCelularVinculadasReceitas(List<Receita> receitas)
        {
            return Sistema.Sessao.CreateCriteria<Data.RecargaCelular>()
                .CreateCriteria("this.Operadora", "Operadora", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                .CreateCriteria("this.Produto", "Produto", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                .Add(Restrictions.In("this.Receita.Id", receitas.Select(r => r.Id).ToArray()))
                .List<Data.RecargaCelular>()
                .ToList();
        }

        /// <summary>
        /// Closes a receita that holds top-ups. It returns true only when the receita was marked
        /// finished and saved.
        /// </summary>
        internal static bool EncerrarOperacaoReceitaRecargaCelular(Receita receita)
        {
            // Stays false on every failure path. Each of those paths has already shown its own
            // message.
            bool operacaoEncerradaComSucesso = false;
            // Only the first item's modality is read, on the assumption that a receita holds
            // top-ups of one kind. An empty RecargasCelular throws here.
            if (receita.RecargasCelular[0].Modalidade == ModalidadesRecargaCelular.RecargaOnline)
            {
                // Online top-ups are printed before they are confirmed at the host. If printing
                // fails, confirm is never sent, and the top-up stays Solicitada.
                if (ImprimirRelatoriosGerenciaisRecargasCelulares(receita))
                {
                    // All online top-ups of the receita are confirmed in one call. The receita is
                    // closed only if every one of them succeeded.
                    var retornoWS = ConfirmarRecargasCelular(receita.RecargasCelular);
                    if (retornoWS.Sucesso)
                    {
                        operacaoEncerradaComSucesso = true;
                        // The receita is marked finished before it is saved as a cash movement.
                        receita.EmAndamento = false;
                        Caixa.SalvarMovimentoCaixa(receita, true);
                    }
                    else
                    {
                        // The message comes from the last failing item in
                        // finalizarRecargasCelular.
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(retornoWS.Mensagem, TiposMensagem.Advertencia, "Recarga de Celular");
                    }
                }
                else
                {
                    // A print failure means no confirm is sent, and the cashier is told the top-up
                    // was not made.
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC("ATENÇÃO! A recarga de celular NÃO foi efetivada, devido ao erro na impressão do comprovante." +
                        "\r\n\r\nPor favor, avise ao cliente e inutilize a parte do comprovante que foi impressa.", TiposMensagem.Advertencia, "Recarga de Celular");
                }
            }
            else //VENDA DE PIN. A autorização é solicitada somente agora, ao encerrar a operação.
            {
                // Only the first record is authorized here, even if the receita holds more.
                Data.RecargaCelular recargaCelular = receita.RecargasCelular[0];
                // PIN sales are authorized only now. The receipt is printed separately, in
                // TratarImpressaoComprovanteRecargaPIN.
                if (SolicitarAutorizacaoRecarga(ref recargaCelular))
                {
                    if (recargaCelular != null)
                    {
                        operacaoEncerradaComSucesso = true;
                        receita.EmAndamento = false;

                        // The state is set to Confirmada before the receita is saved, so the saved
                        // movement carries the confirmed record.
                        recargaCelular.Situacao = SituacoesRecargaTelefone.Confirmada;
                        Caixa.SalvarMovimentoCaixa(receita, true);

                        //Enviar WS de confirmação da Recarga de Celular.
                        ConfirmarRecargasCelular(receita.RecargasCelular);
                    }
                }
            }

            // True only when the receita was closed and saved.
            return operacaoEncerradaComSucesso;
        }

        /// <summary>
        /// Chama DesfazerRecargasCelular para todas RecargaCelular que estão com SituacaoNumerica == 3.
        /// </summary>
        internal static void TratarRecargasCelularAguardandoDesfazimento()
        {
            List<Data.RecargaCelular> recargasAguardandoDesfazimento;
            // 3 stands for AguardandoDesfazimento. Every matching record is retried on each call,
            // because DesfazerRecargasCelular only saves the state of online items that were
            // undone successfully.
            recargasAguardandoDesfazimento = DAO.Query<Data.RecargaCelular>(Sistema.Sessao)
                .Where(rc => rc.SituacaoNumerica == 3)  //3 = SituacoesRecargaTelefone.AguardandoDesfazimento
                .ToList();
            // With nothing pending, the method returns without any network call.
            if (Util.IsNullOrEmpty(recargasAguardandoDesfazimento))
            {
                return;
            }
            // The result is not shown. Records that are not saved as Cancelada keep state 3 and
            // are picked up by the next call.
            DesfazerRecargasCelular(recargasAguardandoDesfazimento);
        }

        /// <summary>
        /// Prints the PIN receipts for a receita. If printing fails, it shows every PIN on screen
        /// so the cashier can pass them on by hand.
        /// </summary>
        internal static void TratarImpressaoComprovanteRecargaPIN(Receita receita)
        {
            // If printing fails, the PINs are shown on screen so the cashier can copy them down.
            // This assumes each item has a Produto.
            if (!ImprimirRelatoriosGerenciaisRecargasCelulares(receita))
            {
                List<string> listaDescricaoPinsRecarga = new List<string>();
                foreach (var recarga in receita.RecargasCelular)
                {
                    // Each entry reads as "product name - PIN: pin". It needs every record to have
                    // a Produto.
                    listaDescricaoPinsRecarga.Add(recarga.Produto.Nome + " - PIN: " + recarga.Pin);
                }

                // With more than one PIN, the message adds "s" to the nouns and "m" to the verb.
                // One PIN keeps the singular text.
                bool recargaPINsPlural = listaDescricaoPinsRecarga.Count > 1;

                // The PIN list is appended after the instructions, one entry per line.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(string.Format("ATENÇÃO! Devido à falha na impressão do{0} comprovante{0}, por favor, anote o{0} PIN{0} e passe ao cliente.\r\nO{0} comprovante{0} também pode{1} ser reimpresso{0} através da tela de Últimos Lançamentos.\r\n\r\n", (recargaPINsPlural ? "s" : string.Empty), (recargaPINsPlural ? "m" : string.Empty)) + string.Join("\r\n", listaDescricaoPinsRecarga),
                    TiposMensagem.Erro, "Recarga de Celular");
            }
        }
    }
}
