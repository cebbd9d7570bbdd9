/*
 * Wraps the native CliSiTef interactive TEF API for a point of sale. Inicializar copies the native
 * libraries and clisitef.ini and adjusts the INI, and Configurar connects to the SiTef server.
 * IniciarTransacao opens a function, ContinuarTransacao drives the command loop until the library
 * reports completion, and FinalizarTransacao then confirms or undoes the operation. In the loop,
 * continuarTransacaoCicloAutomatico calls the library again and again, turns each returned command
 * into a screen, a prompt or an automatic answer, and sends the reply back with a continua value.
 * Field values the library returns are stored on the TransacaoCliSiTef, and concluded transactions
 * are gathered in a ConjuntoTransacoesCliSiTef.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using System.Windows.Media;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Data.Enum;
using System.Linq;
using Melnorel.RenlaZa.TEFDedicado.API;

namespace Melnorel.RenlaZa.TEFDedicado
{
    /// <summary>
    /// Métodos disponíveis para manipulação de transações TEFs utilizando a biblioteca CliSiTef. 
    /// </summary>
    public static class CliSiTef
    {
        /// <summary>
        /// Handler type for EventoImprimirComprovante. A handler is given the whole
        /// ConjuntoTransacoesCliSiTef, not a single transaction, so it can reach every receipt
        /// stored in the set, and it returns a bool.
        /// </summary>
        public delegate bool DelegateEventoImprimirComprovante(ConjuntoTransacoesCliSiTef conjuntoTransacoesCliSiTef);
        /// <summary>
        /// Evento que será executado sempre que um comprovante TEF precisar ser impresso pelo PAF.
        /// </summary>
        public static event DelegateEventoImprimirComprovante EventoImprimirComprovante;

        #region enumeradores internos
        /// <summary>
        /// Enumerador interno que representa os códigos dos comandos utilizados pelo CliSiTef.
        /// </summary>
        internal enum ComandosCliSiTef
        {
            /// <summary>
            /// Armazena o valor de um campo pertencente a uma determinada entidade interna do CliSiTef.
            /// </summary>
            ArmazenarValorCampo = 0,
            /// <summary>
            /// Exibe uma mensagem no visor do operador.
            /// </summary>
            ExibirMensagemVisorOperador = 1,
            /// <summary>
            /// Exibe uma mensagem no visor do cliente.
            /// </summary>
            ExibirMensagemVisorCliente = 2,
            /// <summary>
            /// Exibe uma mensagem no visor do operador e no visor do cliente.
            /// </summary>
            ExibirMensagemVisoresOperadorCliente = 3,
            /// <summary>
            /// Armazena um texto que deverá ser utilizado como cabeçalho do próximo menu a ser exibido.
            /// </summary>
            DefinirCabecalhoMenu = 4,
            /// <summary>
            /// Limpa o visor do operador.
            /// </summary>
            LimparVisorOperador = 11,
            /// <summary>
            /// Limpa o visor do cliente.
            /// </summary>
            LimparVisorCliente = 12,
            /// <summary>
            /// Limpa tanto o visor do operador quanto o visor do cliente.
            /// </summary>
            LimparVisoresOperadorCliente = 13,
            /// <summary>
            /// Limpa o cabeçalho do menu a ser exibido.
            /// </summary>
            LimparCabecalhoMenu = 14,
            /// <summary>
            /// Define um cabeçalho global (da aplicação).
            /// </summary>
            DefinirCabecalhoAplicacao = 15,
            /// <summary>
            /// Limpa o cabeçalho global (da aplicação).
            /// </summary>
            LimparCabecalhoAplicacao = 16,
            /// <summary>
            /// Exibe uma pergunta do tipo Sim ou Não.
            /// </summary>
            ExibirPerguntaSimNao = 20,
            /// <summary>
            /// Exibe um menu de opções para o operador escolher.
            /// </summary>
            ExibirMenuOpcoes = 21,
            /// <summary>
            /// Aguarda o usuário pressionar qualquer tecla.
            /// </summary>
            AguardarQualquerTecla = 22,
            /// <summary>
            /// Pergunta ao operador se ele deseja continuar aguardando a resposta de um periférico.
            /// </summary>
            DecidirContinuarAguardandoPeriferico = 23,
            /// <summary>
            /// Solicita a entrada de um dado ao operador e exibe o conteúdo que está sendo digitado. 
            /// </summary>
            SolicitarEntradaDadoSemCaptura = 29,
            /// <summary>
            /// Solicita a entrada de um dado ao operador e não exibe o conteúdo que está sendo digitado. 
            /// </summary>
            SolicitarEntradaDadoGenerico = 30,
            /// <summary>
            /// Solicita a entrada de um cheque: número da agência, da conta corrente e do cheque.
            /// </summary>
            SolicitarDadosCheque = 31,
            /// <summary>
            /// Solicita a entrada de um valor monetário.
            /// </summary>
            SolicitarEntradaValorMonetario = 34,
            /// <summary>
            /// Solicita a leitura de um código de barras.
            /// </summary>
            SolicitarCodigoBarras = 35,
            /// <summary>
            /// Solicita a entrada de um dado ao operador e o mascara com * (asteriscos). 
            /// </summary>
            SolicitarEntradaDadoGenericoMascarado = 41,
            /// <summary>
            /// Exibe um menu de opções para o operador escolher, com opção de navegação diferenciadas (EXIBE = F3 / IMPRIME = F4 / CANCELA = F5).
            /// </summary>
            ExibirMenuOpcoesAvancado = 42
        }

        /// <summary>
        /// Enumerador interno que representa os códigos dos campos utilizados pela biblioteca CliSiTef.
        /// </summary>
        internal enum TiposCamposCliSiTef
        {
            /// <summary>
            /// Informa que todos os campos foram coletados e que a transação pode ser finalizada.
            /// </summary>
            AvisoColetaDadosConcluida = 0,
            /// <summary>
            /// Informa o centro operador na qual a transação foi realizada (centro, débito ou crédito) e o número de parcelas.
            /// </summary>
            ModalidadePagamento = 100,
            /// <summary>
            /// Número do comprovante coletado pelo SiTef em uma transação de consulta cheque ou cheque especial.
            /// </summary>
            ComprovanteCheque = 102,
            /// <summary>
            /// Data e hora da transação.
            /// </summary>
            DataHoraTransacao = 105,
            /// <summary>
            /// Código de autenticação do cheque.
            /// </summary>
            AutenticacaoCheque = 120,
            /// <summary>
            /// Linhas digitáveis do primeiro comprovante.
            /// </summary>
            ComprovanteVia1 = 121,
            /// <summary>
            /// Linhas digitáveis do segundo comprovante.
            /// </summary>
            ComprovanteVia2 = 122,            
            /// <summary>
            /// Código da rede que efetuou a transação.
            /// </summary>
            CodigoRede = 131,
            /// <summary>
            /// Código da bandeira.
            /// </summary>
            CodigoBandeira = 132,
            /// <summary>
            /// Número do cupom do SiTef.
            /// </summary>
            NSUSiTef = 133,
            /// <summary>
            /// Número do cupom do Host.
            /// </summary>
            NSUHost = 134,
            /// <summary>
            /// Códgio da aprovação.
            /// </summary>
            CodigoAutorizacao = 135,
            /// <summary>
            /// Valor sacado (transacao de saque).
            /// </summary>
            ValorSaque = 130,
            /// <summary>
            /// Número do Bin do cartão (6 primeiros dígitos).
            /// </summary>
            Bin = 136,
            /// <summary>
            /// Valor da transação cancelada
            /// </summary>
            ValorTransacaoCancelada = 146,
            /// <summary>
            /// Valor total com desconto
            /// </summary>
            ValorTotalComDesconto = 148,
            /// <summary>
            /// Novo valor do pagamento (parcial )
            /// </summary>
            NovoValorPagamento = 154,
            /// <summary>
            /// Nome instituição principal (bandeira) do programa de fidelidade
            /// </summary>
            NomeInstituicao = 156,
            /// <summary>
            /// Código cadastrado da loja/estabelecimento na rede
            /// </summary>
            CodigoEstabelecimento = 157,
            /// <summary>
            /// Número de parcelas da transação a crédito
            /// </summary>
            NumeroParcelas = 505,

            /// <summary>
            /// Inicialização de fluxo de Pagamento de Contas Consultado.
            /// </summary>
            PagamentoConta = 50,
            /// <summary>
            /// Inicialização de fluxo de Estorno de Pagamento de Contas Consultado.
            /// </summary>
            EstornoPagamentoConta = 51,

            /// <summary>
            /// Data do vencimento do documento (DDMMAAAA).
            /// </summary>
            DataVencimentoDocumentoCorrespondenteBancario = 600,
            /// <summary>
            /// Valor Pago do documento/título em centavos.
            /// </summary>
            ValorPagoCorrespondenteBancario = 601,
            /// <summary>
            /// Valor Original do documento/título em centavos.
            /// </summary>
            ValorOriginalCorrespondenteBancario = 602,
            /// <summary>
            /// Valor dos acréscimos do documento/título em centavos.
            /// </summary>
            ValorAcrescimoCorrespondenteBancario = 603,
            /// <summary>
            /// Valor dos descontos do documento/título em centavos.
            /// </summary>
            ValorDescontoCorrespondenteBancario = 604,
            /// <summary>
            /// Data contábil de pagamento do documento/título (AAAAMMDD).
            /// </summary>
            DataContabilPagamentoCorrespondenteBancario = 605,
            /// <summary>
            /// Índice do documento/título em processamento. Começando de 0.
            /// </summary>
            IndiceDocumentoCorrespondenteBancario = 607,
            /// <summary>
            /// Valor total dos documentos/títulos que estão sendo pagos desta operação em centavos.
            /// </summary>
            ValorTotalTitulosPagosCorrespondenteBancario = 609,
            /// <summary>
            /// NSU (Número Seqüencial Único) da operação de retorno do Correspondente Bancário.
            /// </summary>
            NSUCorrespondenteBancario = 611,
            /// <summary>
            /// NSU (Número Seqüencial Único) da operação de retorno do Correspondente Bancário da operação original (quando é feito estorno)
            /// </summary>
            NSUCorrespondenteBancarioOriginal = 621,
            /// <summary>
            /// NSU (Número Seqüencial Único) da operação de troco
            /// </summary>
            NSUTransacaoCorrespondenteBancario = 614,
            /// <summary>
            /// NSU (Número Seqüencial Único) da operação de troco da operação original (quando é feito estorno)
            /// </summary>
            NSUTransacaoCorrespondenteBancarioOriginal = 620,
            /// <summary>
            /// Tipo do documento/título que está sendo digitado(código de barras ou índice). 0 – Código de Barras 1 – Digitação do Indexador
            /// </summary>
            TipoDocumentoCorrespondenteBancario = 612,
            /// <summary>
            /// Número do documento/título a ser estornado
            /// </summary>
            NumeroDocumentoParaEstornoCorrespondenteBancario = 623,
            /// <summary>
            /// Código de Barras pago caso o tipo do documento seja Código de Barras (valor do campo 612 igual a 0).
            /// </summary>
            CodigoBarrasPagoCorrespondenteBancario = 624,
            /// <summary>
            /// Quantidade de itens de venda requeridos pelo campo 1026 (Código do produto ou Plu).
            /// </summary>
            QuantidadeItens = 1010,
            /// <summary>
            /// Índice do item de venda requerido pelo campo 1026 (Código do produto ou Plu).
            /// </summary>
            IndiceItem = 1011,
            /// <summary>
            /// Descrição do item de venda requerido pelo campo 1026 (Código do produto ou Plu).
            /// </summary>
            DescricaoProduto = 1025,
            /// <summary>
            /// Código do produto host recebida na transação automática.
            /// </summary>
            CodigoProdutoHost = 1116,
            /// <summary>
            /// Tipo de mercadoria da lista de produtos lidos na transação automática.
            /// </summary>
            TipoMercadoria = 1119,
            /// <summary>
            /// Ramo de venda do produto lido na transação automática.
            /// </summary>
            Ramo = 1120,
            /// <summary>
            /// Quantidade de casas decimais de precos unitarios da lista de produtos lidos na transação automática.
            /// </summary>
            CasasDecimaisPrecoUnitario = 1121,
            /// <summary>
            /// Quantidade de casas decimais da quantidade vendida da lista de produtos lidos na transação automática.
            /// </summary>
            CasasDecimaisQntVendida = 1126,
            /// <summary>
            /// Indica a aplição como TEF Dial e habilita transações Cartão Combustível no ValeCard.
            /// </summary>
            CartaoCombustivelValeCard = 3020,
            /// <summary>
            /// Indica transação do ticket car.
            /// </summary>
            TransacaoTicketCar = 3240,            
            /// <summary>
            /// Valor descontado na transação.
            /// </summary>
            Desconto = 4029,
            /// <summary>
            /// Determina que começou o envio do conjunto de produtos lidos. Deve ser enviado pela automação apenas para o PIN pad no caso de passar os produtos lidos em códigos de barras.
            /// </summary>
            InicioEntregaListaProdutos = 5062,
            /// <summary>
            /// Determina que terminou o envio do conjunto de produtos lidos. Deve ser enviado pela automação apenas para o PIN pad no caso de passar os produtos lidos em códigos de barras.
            /// </summary>
            FimEntregaListaProdutos = 5063,
            /// <summary>
            /// Código utilizado para cancelamento de uma venda/troca automática.
            /// </summary>
            CancelamentoTEF = 40,
            /// <summary>
            /// Determina o Correspondente Bancario utilizado na transacao.
            /// </summary>
            CorrespondenteBancario = 5501
        }

        /// <summary>
        /// Enumerador interno que representa o retorno de todo método da biblioteca CliSiTef.
        /// </summary>
        internal enum TiposRetornoCliSiTef
        {
            /// <summary>
            /// A transação deverá continuar.
            /// </summary>
            ContinuarInteracao = 0,
            /// <summary>
            /// Erro durante o processamento.
            /// </summary>
            Erro = 1,
            /// <summary>
            /// A transação chegou ao fim e foi concluída.
            /// </summary>
            InteracaoConcluida = 2
        }
        #endregion

        #region classes internas privadas
        /// <summary>
        /// Pairs the classified outcome of one library call with a message. It is produced only by
        /// tratarRetornoSiTef. The interactive loop keeps calling the library while TipoRetorno is
        /// ContinuarInteracao. Mensagem may be empty, and an empty message means nothing is shown
        /// to the operator at the end of the loop.
        /// </summary>
        internal class RetornoSiTef
        {
            public TiposRetornoCliSiTef TipoRetorno { get; set; }
            public string Mensagem { get; set; }            
            /// <summary>
            /// Convenience constructor for outcomes that carry no text, such as ContinuarInteracao
            /// and InteracaoConcluida. Callers test the message with IsNullOrTrimEmpty, so the
            /// empty string here means there is nothing to display.
            /// </summary>
            public RetornoSiTef(TiposRetornoCliSiTef sucesso) : this(sucesso, string.Empty) { }
            public RetornoSiTef(TiposRetornoCliSiTef sucesso, string mensagem)
            {
                this.TipoRetorno = sucesso;
                this.Mensagem = mensagem;
            }
        }
        #endregion

        #region métodos públicos
        /// <summary>
        /// Configura a biblioteca CliSiTef para que o físico do equipamento seja identificado.
        /// </summary>
        /// <param name="enderecoServidorSiTef">Endereço IP do servidor do SiTef.</param>
        /// <param name="identificacaoEstabelecimento">Código da loja cadastrada no servidor do SiTef.</param>
        /// <param name="identificacaoTerminal">Número de série do equipamento que está sendo configurado.</param>
        /// <param name="parametrosAdicionais">Parâmetros de configuração adicionais. Delimitar com &lt;LF&gt;.</param>
        public static ResultadoMetodo Configurar(string enderecoServidorSiTef, string identificacaoEstabelecimento, string identificacaoTerminal, string parametrosAdicionais)
        {
            // Every string passed to the native API gets an explicit trailing NUL so that the
            // library receives a C-style terminated string. The same pattern is repeated in every
            // call made by this class, so any new argument must follow it.
            string enderecoServidorSiTefZT = enderecoServidorSiTef + '\0';
            string identificacaoEstabelecimentoZT = identificacaoEstabelecimento + '\0';
            string identificacaoTerminalZT = identificacaoTerminal + '\0';
            // The reserved argument of both configuration entry points is always passed as a null
            // pointer.
            IntPtr reservado = IntPtr.Zero;
            int retorno = -1;

            // An empty or blank parameter string selects the basic entry point. Any other text
            // goes through the Ex entry point, which takes the extra parameters, delimited by line
            // feeds, as a fifth argument.
            if (Util.IsNullOrTrimEmpty(parametrosAdicionais))
            {
                // P4 is logged as the constant 0 because the reserved pointer passed to the
                // library is always zero.
                Util.GerarLog(TiposLog.Principal, string.Format("Vai configurar Clisitef. Parâmetros => P1: {0}, P2: {1}, P3: {2}, P4: {3}", enderecoServidorSiTef, identificacaoEstabelecimento, identificacaoTerminal, 0));
                retorno = (int)API.CliSiTef.ConfiguraIntSiTefInterativo(enderecoServidorSiTefZT, identificacaoEstabelecimentoZT, identificacaoTerminalZT, reservado);
            }
            else
            {
                string parametrosAdicionaisZT = parametrosAdicionais + '\0';
                Util.GerarLog(TiposLog.Principal, string.Format("Vai configurar Clisitef (método Ex). Parâmetros => P1: {0}, P2: {1}, P3: {2}, P4: {3}, P5: {4}", enderecoServidorSiTef, identificacaoEstabelecimento, identificacaoTerminal, 0, parametrosAdicionais));
                retorno = (int)API.CliSiTef.ConfiguraIntSiTefInterativoEx(enderecoServidorSiTefZT, identificacaoEstabelecimentoZT, identificacaoTerminalZT, reservado, parametrosAdicionaisZT);                
            }                        

            Util.GerarLog(TiposLog.Principal, "Configurou Clisitef. Retorno: " + retorno);

            // Only 0 counts as success. Every other code becomes a failure, with a message chosen
            // by the switch below, or the generic text when the code is not listed, for example 4,
            // 5 or 9.
            if (retorno == 0)
            {
                return new ResultadoMetodo(true);
            }
            else
            {
                string mensagem = "Erro desconhecido na configuração da CliSiTef";

                switch (retorno)
                {
                    case 1: //Endereco inválido
                        mensagem = "Endereço IP inválido ou não resolvido";
                        break;
                    case 2: //Código da loja inválido
                        mensagem = "Código da loja inválido";
                        break;
                    case 3: //Código do terminal inválido
                        mensagem = "Código de terminal inválido";
                        break;
                    case 6: //Erro na inicialização do TCP/IP
                        mensagem = "Erro na inicialização do TCP/IP";
                        break;
                    case 7: //Falta de memória
                        mensagem = "Falta de memória";
                        break;
                    case 8: //Erro acesso à Biblioteca CliSiTef
                        mensagem = "Não encontrou a CliSiTef ou ela está com problemas";
                        break;
                    case 10: //Erro ao tentar acessar o arquivo: clisitef.ini - verificar se é possível escrever na pasta do PAF
                        mensagem = "Erro de acesso à pasta CliSiTef (possível falta de permissão para escrita)";
                        break;
                }

                if (!Util.IsNullOrTrimEmpty(mensagem))
                {
                    return new ResultadoMetodo(false, mensagem);
                }
                else
                {
                    return new ResultadoMetodo(true);
                }
            }
        }

        /// <summary>
        /// Inicia a estrutura de transações TEFs.
        /// </summary>
        /// <param name="identificacaoOperacao">Número da operação atual.</param>
        /// <param name="dataHoraOperacao">Data e hora da operação.</param>
        public static ConjuntoTransacoesCliSiTef IniciarConjuntoTransacoes(int identificacaoOperacao, DateTime dataHoraOperacao)
        {
            // Only records the operation number and timestamp; nothing is sent to the library
            // here. IniciarTransacao reads both values from this object, and FinalizarTransacao
            // sends the same pair formatted the same way, so they must not change between start
            // and finish.
            ConjuntoTransacoesCliSiTef conjunto = new ConjuntoTransacoesCliSiTef()
            {
                IdentificacaoOperacao = identificacaoOperacao,
                DataHoraOperacao = dataHoraOperacao
            };

            return conjunto;
        }

        /// <summary>
        /// Overload that passes 0 instalments. With that value the instalment-count prompt is shown
        /// to the operator as usual.
        /// </summary>
        public static bool ContinuarTransacao(ConjuntoTransacoesCliSiTef conjunto, TransacaoCliSiTef transacao, Venda vendaAtual, delegateProdutosTicket stringProdutoTicket, FuncoesTEF funcaoTEF)
        {
            return ContinuarTransacao(conjunto, transacao, vendaAtual, stringProdutoTicket, funcaoTEF, 0);
        }

        /// <summary>
        /// quantidadeParcelas above 0 answers the instalment-count prompt without asking the operator.
        /// </summary>
        public static bool ContinuarTransacao(ConjuntoTransacoesCliSiTef conjunto, TransacaoCliSiTef transacao, Venda vendaAtual, delegateProdutosTicket stringProdutoTicket, FuncoesTEF funcaoTEF, int quantidadeParcelas)
        {
            // Runs the whole interactive exchange synchronously. It returns only after the library
            // reports completion or an error, or after the operator cancels.
            bool transacaoConfirmada = continuarTransacaoCicloAutomatico(transacao, vendaAtual, stringProdutoTicket, funcaoTEF, quantidadeParcelas);
            if (!transacaoConfirmada){
                return false;
            }
            // Only transactions the library reports as concluded are added to the set. A failed,
            // refused or cancelled transaction is left out, and the caller just receives false.
            conjunto.Transacoes.Add(transacao);
            return true;            
        }

        /// <summary>
        /// Inicia uma nova transação TEF.
        /// </summary>
        /// <param name="funcao">Tipo da operação (código).</param>                
        /// <param name="valorTransacao">Valor que está sendo cobrado nesta operação.</param>        
        /// <param name="idOperador">Código do operador que está realizando a operação.</param>
        public static TransacaoCliSiTef IniciarTransacao(ConjuntoTransacoesCliSiTef conjunto, int funcao, double valorTransacao, int idOperador, string parametrosAdicionais)
        {
            // Clears the last displayed library message, so that text from an earlier transaction
            // cannot become the subtitle of the barcode prompt or cause the closing pause at the
            // end of the loop.
            CacheDados.UltimaMensagemTransacaoTEF = string.Empty;
            // The function code is passed as an IntPtr, which is the type the API wrapper takes.
            IntPtr funcaoIP = new IntPtr(funcao);
            // The amount is written with two decimals and the current culture's decimal separator.
            // For example, 15.5 becomes 15.50 or 15,50, depending on the culture.
            string valorTransacaoZT = valorTransacao.ToString("0.00") + '\0';
            // The operation number is zero-padded to six digits, so 42 becomes 000042. The date
            // goes as yyyyMMdd and the time as HHmmss. FinalizarTransacao formats both in exactly
            // the same way.
            string identificacaoOperacaoZT = conjunto.IdentificacaoOperacao.ToString("000000") + '\0';
            string dataOperacaoZT = conjunto.DataHoraOperacao.ToString("yyyyMMdd") + '\0';
            string horaOperacaoZT = conjunto.DataHoraOperacao.ToString("HHmmss") + '\0';
            string idOperadorZT = idOperador.ToString("000000") + '\0';
            string parametrosAdicionaisZT = parametrosAdicionais + '\0';            

            // Starts the function. tratarRetornoSiTef maps a return of 10000 to
            // ContinuarInteracao, which is the only outcome that lets the interactive loop begin.
            int result = (int)API.CliSiTef.IniciaFuncaoSiTefInterativo(funcaoIP, valorTransacaoZT, identificacaoOperacaoZT, dataOperacaoZT, horaOperacaoZT, idOperadorZT, parametrosAdicionaisZT);

            string log = "\r\n";
            log += "******************************************************************************\r\n";
            log += "Iniciando transação - cupom " + conjunto.IdentificacaoOperacao.ToString("000000") + " - Data/Hora: " + conjunto.DataHoraOperacao.ToString("dd/MM/yyyy HH:mm:ss") + " - Valor: " + valorTransacao.ToString("0.00") + " - Retorno: " + result.ToString() + "\r\n";
            log += "******************************************************************************";
            Util.GerarLog(TiposLog.Principal, log);

            // Every outcome other than ContinuarInteracao aborts here, including a 0 return, which
            // is classified as InteracaoConcluida. The operator sees the library message, or Erro
            // desconhecido when that message is empty, and the caller receives null instead of a
            // transaction.
            RetornoSiTef resultTratado = tratarRetornoSiTef(result);
            if (resultTratado.TipoRetorno != TiposRetornoCliSiTef.ContinuarInteracao)
            {
                string mensagemErro = resultTratado.Mensagem;
                if (Util.IsNullOrTrimEmpty(mensagemErro))
                {
                    mensagemErro = "Erro desconhecido";
                }

                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemErro);
                return null;
            }
            else
            {
                // The new transaction carries only the operation timestamp and the amount. Card
                // data, receipts, the network code and any changed amount are filled in later,
                // while the loop stores field values the library returns.
                TransacaoCliSiTef trans = new TransacaoCliSiTef()
                {
                    DataHora = conjunto.DataHoraOperacao,
                    Valor = valorTransacao
                };
                return trans;
            }
        }

        /// <summary>
        /// Finaliza uma determinada transação.
        /// </summary>
        /// <param name="conjuntoTransacoes">Conjunto de transações a ser finalizado.</param>
        /// <param name="confirmar">Informa se deve confirmar ou desconfirmar (desfazer) a transação.</param>
        public static bool FinalizarTransacao(ConjuntoTransacoesCliSiTef conjuntoTransacoes, bool confirmar)
        {
            // Delegates using the set's operation number and timestamp, which are the same values
            // sent when its transactions were started.
            return FinalizarTransacao(conjuntoTransacoes.IdentificacaoOperacao, conjuntoTransacoes.DataHoraOperacao, confirmar);
        }

        /// <summary>
        /// Finaliza uma determinada transação.
        /// </summary>
        /// <param name="identificacaoOperacao">Número da operação.</param>
        /// <param name="dataHoraOperacao">Data/hora da operação.</param>
        /// <param name="confirmar">Informa se deve confirmar ou desconfirmar (desfazer) a transação.</param>
        public static bool FinalizarTransacao(int identificacaoOperacao, DateTime dataHoraOperacao, bool confirmar)
        {
            // Per the parameter description, 1 is sent to confirm and 0 to undo.
            short confirmarShort = confirmar ? Convert.ToInt16(1) : Convert.ToInt16(0);
            string identificacaoOperacaoZT = identificacaoOperacao.ToString("000000") + '\0';
            string dataOperacaoZT = dataHoraOperacao.ToString("yyyyMMdd") + '\0';
            string horaOperacaoZT = dataHoraOperacao.ToString("HHmmss") + '\0';
            
            // The library's return code is only written to the log. This method returns true
            // whatever the code is.
            int result = (int)API.CliSiTef.FinalizaTransacaoSiTefInterativo(confirmarShort, identificacaoOperacaoZT, dataOperacaoZT, horaOperacaoZT);

            Util.GerarLog(TiposLog.Principal, (confirmar ? "CONFIRMOU" : "DESCONFIRMOU") + " transação - Ident: " + identificacaoOperacao.ToString() + " - Data/Hora: " + dataHoraOperacao.ToString("dd/MM/yyyy HH:mm:ss") + " - Retorno DLL: " + result.ToString());
            return true;
        }

        /// <summary>
        /// Checks a typed barcode line. It must contain digits only, and then the native validator
        /// decides. On success, the block number reported by the library is carried in the result.
        /// </summary>
        public static ResultadoMetodo ValidarCodigoBarras(string codigoBarras)
        {
            // Any character other than 0-9 fails at once, so callers must strip dots, commas and
            // spaces first, as the barcode prompt in the loop does. An empty string passes this
            // check and goes on to the library.
            if (System.Text.RegularExpressions.Regex.Match(codigoBarras, "[^0-9]", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Success == true)
            {
                return new ResultadoMetodo(false, "Código de barras inválido");
            }
            
            codigoBarras = codigoBarras + '\0';

            ResultadoMetodo resultado;
            // noBloco is filled by the native call through ref. It is returned to the caller only
            // when the call returns 0.
            short noBloco = 0;
            int retorno = (int)API.CliSiTef.ValidaCampoCodigoEmBarras(codigoBarras, ref noBloco);
            // A return of 0 is success. Returns 1 to 4 are reported as the number of the incorrect
            // block, so 3 produces a message naming block 3. Any other value gets the generic
            // invalid-barcode message.
            switch (retorno) {
                case 0:
                    resultado = new ResultadoMetodo(true, "", noBloco);
                    break;
                case 1:
                case 2:
                case 3:
                case 4:
                    resultado = new ResultadoMetodo(false, string.Format("Código de barras inválido. O bloco {0} está incorreto.", retorno));
                    break;
                default:
                    resultado = new ResultadoMetodo(false, "Código de barras inválido.");
                    break;
            }

            return resultado;
        }
        #endregion

        #region métodos privados
        /// <summary>
        /// Classifies every raw return code. 10000 means the interaction goes on, 0 means it
        /// finished, and every positive value is a refusal. Negative values are errors, with a
        /// fixed message for the known codes. Code -5 and unlisted negatives yield an empty
        /// message: the interactive loop then shows nothing, while IniciarTransacao replaces it
        /// with a generic text.
        /// </summary>
        private static RetornoSiTef tratarRetornoSiTef(int retorno)
        {
            if (retorno == 10000)
            {
                return new RetornoSiTef(TiposRetornoCliSiTef.ContinuarInteracao);
            }
            else if (retorno == 0)
            {
                return new RetornoSiTef(TiposRetornoCliSiTef.InteracaoConcluida);
            }
            else if (retorno > 0) 
            {                
                // Every positive code gets the same text, so the specific value reaches only the
                // log lines written by the callers.
                return new RetornoSiTef(TiposRetornoCliSiTef.Erro, "Transação negada pelo administrador");
            }
            else
            {
                // -5 is checked before the others, so it returns an error with an empty message
                // and no text is displayed to the operator at the end of the loop.
                if (retorno == -5)
                {
                    return new RetornoSiTef(TiposRetornoCliSiTef.Erro, "");
                }

                // Negative codes missing from the chain below, such as -7 or -100, keep this empty
                // message.
                string mensagemRetorno = "";                
                
                if (retorno == -1)
                {
                    mensagemRetorno = "Módulo não inicializado";
                }
                else if (retorno == -2)
                {
                    mensagemRetorno = "Operação cancelada pelo operador";
                }
                else if (retorno == -3)
                {
                    mensagemRetorno = "Fornecida uma modalidade inválida";                    
                }
                else if (retorno == -4)
                {
                    mensagemRetorno = "Falta de memória para rodar a função";                    
                }
                else if (retorno == -6)
                {
                    mensagemRetorno = "Operação cancelada pelo usuário";                    
                }
                else if (retorno == -40)
                {
                    mensagemRetorno = "Transação negada pelo SiTef";                    
                }
                else if (retorno == -41)
                {
                    mensagemRetorno = "Dados inválidos";                    
                }
                
                return new RetornoSiTef(TiposRetornoCliSiTef.Erro, mensagemRetorno);
            }
        }

        /// <summary>
        /// One round trip with the library. The four numeric ref parameters and the buffer are sent
        /// and then overwritten with what the library returns for its next command, and
        /// resultadoMetodo receives the raw code. continua is passed by value, so any value the
        /// library writes back into it does not reach the caller.
        /// </summary>
        private static RetornoSiTef continuarTransacao(ref int comando, ref int tipoCampo, ref int tamanhoMinimo, ref int tamanhoMaximo, ref string buffer, ref int resultadoMetodo, int continua)
        {
            //Tamanho máximo que será utilizado no campo buffer
            int tamanhoBuffer = 30000;

            // The ints are wrapped in IntPtr for the native ref parameters and read back with
            // ToInt32 after the call.
            IntPtr comandoIntPtr = new IntPtr(comando);
            IntPtr tipoCampoIntPtr = new IntPtr(tipoCampo);
            IntPtr tamanhoMinimoIntPtr = new IntPtr(tamanhoMinimo);
            IntPtr tamanhoMaximoIntPtr = new IntPtr(tamanhoMaximo);

            //A string buffer deverá tem o tamanho fixo 30000
            byte[] byteArrayBuffer = (new System.Text.ASCIIEncoding().GetBytes((buffer + '\0' + "".PadRight(tamanhoBuffer)).Substring(0, tamanhoBuffer)));
            // The array above always holds exactly 30000 ASCII bytes: the reply, a NUL, then
            // spaces, cut to that size. A reply of 12 therefore becomes the bytes 1, 2, NUL,
            // followed by spaces. ASCIIEncoding turns non-ASCII characters, such as accented
            // letters, into question marks. The same size is passed here as the buffer length, and
            // the library writes its next prompt or field value into the same array.
            IntPtr intPtrBuffer = new IntPtr(tamanhoBuffer);

            IntPtr continuaIntPtr = new IntPtr(continua);

            resultadoMetodo = (int)API.CliSiTef.ContinuaFuncaoSiTefInterativo(ref comandoIntPtr, ref tipoCampoIntPtr, ref tamanhoMinimoIntPtr, ref tamanhoMaximoIntPtr, byteArrayBuffer, intPtrBuffer, continuaIntPtr);

            comando = comandoIntPtr.ToInt32();
            tipoCampo = tipoCampoIntPtr.ToInt32();
            tamanhoMinimo = tamanhoMinimoIntPtr.ToInt32();
            tamanhoMaximo = tamanhoMaximoIntPtr.ToInt32();
            // The returned bytes are decoded as ASCII, and trailing NULs and spaces are removed.
            // Text after an embedded NUL can remain, which is why the loop later cuts the buffer
            // at the first NUL.
            buffer = new System.Text.ASCIIEncoding().GetString(byteArrayBuffer).TrimEnd('\0', ' ');
            continua = continuaIntPtr.ToInt32();

            // This classification decides whether the caller's loop runs another pass.
            return tratarRetornoSiTef(resultadoMetodo);            
        }

        /// <summary>
        /// Drives the command loop for one transaction. Each pass reads the command, field code,
        /// size limits and buffer left by the last library call, and produces a reply in
        /// bufferResposta by showing a screen, asking the operator or answering from the sale. It
        /// then picks the continua value and calls the library again. It returns true only when the
        /// library ends with InteracaoConcluida. A cancellation sends continua -1 and a refusal
        /// sends 1.
        /// </summary>
        private static bool continuarTransacaoCicloAutomatico(TransacaoCliSiTef transacao, Venda venda, delegateProdutosTicket stringProdutoTicket, FuncoesTEF funcaoTEF, int quantidadeParcelas)
        {
            // State exchanged with the library on every call. The first call is made with all of
            // it empty or zero, to fetch the first command.
            int comando = 0;
            int tipoCampo = 0;
            string buffer = string.Empty;
            int tamanhoMinimo = 0;
            int tamanhoMaximo = 0;
            int continua = 0;            
            // int.MinValue marks that there is no result yet before each call. It is only logged
            // and never tested.
            int resultadoMetodo = int.MinValue;
            // Title for the next options menu. DefinirCabecalhoMenu sets it, LimparCabecalhoMenu
            // resets it, and ApresentarListaOpcoes receives it. The yes/no question itself shows
            // the buffer text, not this value.
            string mensagemPerguntaSimNao = "Escolha uma opção";
            RetornoComunicacaoUsuario resultadoMetodoTemp;
            // Countdown of sale items still to report in item-data fields; -1 means no item list
            // has been built yet. tratarCampoSolicitacaoDadoItemVenda reads and changes it through
            // ref, together with the two lists below.
            int indiceItem = -1;   
            // Field codes already answered for the current item. When one of them is requested
            // again, the item handler moves on to the next item.
            List<int> camposDadoItemJaSolicitados = new List<int>();
            List<ItemVenda> itensVenda = new List<ItemVenda>();
            // The Ticket product list is fetched from the delegate at most once per transaction
            // and then sent in pieces. listaCompletaProdutosTicketEnviada becomes true as soon as
            // the first piece is sent, and from then on it drives the automatic yes/no answers.
            bool listaProdutosTicketJaRecuperada = false;
            bool listaCompletaProdutosTicketEnviada = false;
            string listaProdutosTicket = string.Empty;
            // Becomes true after the first accepted barcode. From then on, Back in the barcode
            // prompt asks before discarding the documents already entered.
            bool utilizarCaptura = false;
            // Field codes whose input is taken through a numeric prompt instead of an alphanumeric
            // one. In masked entry, the same list makes the password prompt accept digits only.
            List<int> camposSomenteSenhaNumerica = new List<int>();
            camposSomenteSenhaNumerica.Add(501);
            camposSomenteSenhaNumerica.Add((int)TiposCamposCliSiTef.NumeroParcelas);
            camposSomenteSenhaNumerica.Add(506);
            camposSomenteSenhaNumerica.Add(508);
            camposSomenteSenhaNumerica.Add(510);
            camposSomenteSenhaNumerica.Add(511);
            camposSomenteSenhaNumerica.Add(512);
            camposSomenteSenhaNumerica.Add(513);
            camposSomenteSenhaNumerica.Add(514);
            camposSomenteSenhaNumerica.Add(515);
            camposSomenteSenhaNumerica.Add(516);
            camposSomenteSenhaNumerica.Add(1112);
            camposSomenteSenhaNumerica.Add(502);
            camposSomenteSenhaNumerica.Add(522);
            camposSomenteSenhaNumerica.Add(523);
            camposSomenteSenhaNumerica.Add(1026);
            camposSomenteSenhaNumerica.Add(1027);
            camposSomenteSenhaNumerica.Add(2092);
            camposSomenteSenhaNumerica.Add(600);
            camposSomenteSenhaNumerica.Add(634);
            camposSomenteSenhaNumerica.Add(2061);
            camposSomenteSenhaNumerica.Add(2063);

            // Prompt texts that also force numeric entry when the field code is not in the list
            // above. Matching is a case-sensitive substring search on the prompt text sent by the
            // library.
            List<string> palavrasProibidasKM = new List<string>();
            palavrasProibidasKM.Add("Hodometro");
            palavrasProibidasKM.Add("Forneca os 4 digitos finais do cartao");
            palavrasProibidasKM.Add("Forneca a data da primeira parcela");

            // The first call, made with empty state, asks the library for its first command.
            RetornoSiTef retornoTransacaoTratado = continuarTransacao(ref comando, ref tipoCampo, ref tamanhoMinimo, ref tamanhoMaximo, ref buffer, ref resultadoMetodo, continua);
            Util.GerarLog(TiposLog.Principal, string.Format("Comando: {0}, Tipo Campo: {1}, Tam Mín: {2}, Tam Máx: {3}, Buffer: {4}, Continua: {5}, Retorno: {6}", comando, tipoCampo, tamanhoMinimo, tamanhoMaximo, buffer, continua, resultadoMetodo), TiposLogComunicacao.Retorno);
            // Each pass handles exactly one command and ends with exactly one further library
            // call. The loop stops as soon as that call is classified as anything other than
            // ContinuarInteracao.
            while (retornoTransacaoTratado != null && retornoTransacaoTratado.TipoRetorno == TiposRetornoCliSiTef.ContinuarInteracao)                        
            {
                // Values for the current command: the reply to send, and flags that choose
                // continua after the switch. When ocultarMensagemLogTransacao is true the reply is
                // logged as is; when it is false the log shows only the reply's length.
                string bufferResposta = string.Empty;
                bool transacaoCancelada = false;
                bool transacaoNegada = false;
                bool ocultarMensagemLogTransacao = false;
                bool manterValorParametroContinua = false;

                // Anything after the first NUL is dropped, so only the library's own text is
                // displayed or parsed.
                if (!Util.IsNullOrTrimEmpty(buffer) && buffer.Contains('\0'))
                {
                    buffer = buffer.Substring(0, buffer.IndexOf('\0'));
                }

                ComandosCliSiTef comandoEnum;
                // Codes outside ComandosCliSiTef are only logged. They get an empty reply with
                // continua 0, so the exchange goes on.
                if (Enum.IsDefined(typeof(ComandosCliSiTef), comando))
                {
                    comandoEnum = (ComandosCliSiTef)comando;
                    switch (comandoEnum)
                    {
                        // These commands need no screen action, so the reply stays empty and
                        // continua becomes 0.
                        case ComandosCliSiTef.DefinirCabecalhoAplicacao:
                        case ComandosCliSiTef.LimparCabecalhoAplicacao:
                        case ComandosCliSiTef.ExibirMenuOpcoesAvancado:
                            //Ignorar esse comando
                            break;
                        // The library is handing over a field value. It is stored on the
                        // transaction first, and then some field codes trigger extra checks on
                        // what was stored.
                        case ComandosCliSiTef.ArmazenarValorCampo:                            
                            tratarValorCampoRetornadoCliSiTef(transacao, tipoCampo, buffer);
                            // A Ticket Car transaction with no sale is cancelled unless the
                            // current function is AutorizarPagamentoVenda.
                            if (tipoCampo == (int)TiposCamposCliSiTef.TransacaoTicketCar)
                            {
                                if (venda == null && funcaoTEF != FuncoesTEF.AutorizarPagamentoVenda)
                                {
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Operação não permitida.\r\n\r\nSó é possível utilizar Ticket Car para pagamento de venda.");
                                    transacaoCancelada = true;
                                }
                            }

                            // In homologation mode and without a sale, the product list collected
                            // from the IndiceItem, DescricaoProduto, CodigoProdutoHost,
                            // TipoMercadoria and Ramo fields is shown in an informative grid when
                            // the library signals the end of the list.
                            if (CacheDados.ModoHomologacaoTEF && venda == null && tipoCampo == (int)TiposCamposCliSiTef.FimEntregaListaProdutos)
                            {
                                List<ColunaGridSelecao> colunas = new List<ColunaGridSelecao>();
                                colunas.Add(new ColunaGridSelecao("Indice", "#", 0, TiposCampoPesquisa.Numerico, 0));
                                colunas.Add(new ColunaGridSelecao("CodigoHost", "Código Host", 0, TiposCampoPesquisa.Numerico, 0));
                                colunas.Add(new ColunaGridSelecao("Descricao", "Descrição", 0, TiposCampoPesquisa.Alfanumerico, 0));
                                colunas.Add(new ColunaGridSelecao("TipoMercadoria", "Tipo Mercadoria", 0, TiposCampoPesquisa.Numerico, 0));
                                colunas.Add(new ColunaGridSelecao("Ramo", "Ramo", 0, TiposCampoPesquisa.Numerico, 0));

                                System.Collections.IList registros = new System.Collections.ArrayList();
                                foreach (ProdutoTicketCarSitef item in transacao.ListaProdutosTicketCar)
                                {
                                    registros.Add(item);
                                }

                                CacheDados.ComunicacaoUsuario.ApresentarGridInformativo("Produtos Ticket Car", colunas, registros, "");
                            }
                            break;
                        case ComandosCliSiTef.ExibirMensagemVisorOperador:
                        case ComandosCliSiTef.ExibirMensagemVisorCliente:
                        case ComandosCliSiTef.ExibirMensagemVisoresOperadorCliente:
                            // All three display commands use the same on-screen area. The text is
                            // also kept in UltimaMensagemTransacaoTEF, which becomes the barcode
                            // prompt's subtitle and is compared with the final buffer to decide on
                            // a closing pause.
                            CacheDados.ComunicacaoUsuario.ExibirMensagemTela(buffer, TiposMensagemTela.Area, true);
                            CacheDados.UltimaMensagemTransacaoTEF = buffer;
                            break;
                        case ComandosCliSiTef.DefinirCabecalhoMenu:
                            mensagemPerguntaSimNao = buffer;
                            break;
                        case ComandosCliSiTef.LimparVisorOperador:
                        case ComandosCliSiTef.LimparVisorCliente:
                        case ComandosCliSiTef.LimparVisoresOperadorCliente:
                            
                            // Optional pause of 1.75 seconds, so the operator can read the message
                            // before it is cleared.
                            if(CacheDados.AguardarTempoLimpezaMensagemCliSiTef)
                                System.Threading.Thread.Sleep(1750);

                            CacheDados.ComunicacaoUsuario.LimparMensagemTela();
                            break;
                        case ComandosCliSiTef.LimparCabecalhoMenu:
                            mensagemPerguntaSimNao = "Escolha uma opção";
                            break;
                        // Yes/no replies are 0 for yes and 1 for no. Once a Ticket product piece
                        // has been sent, the question is answered automatically: yes while more of
                        // the list remains, and no once nothing remains. Otherwise the operator
                        // answers.
                        case ComandosCliSiTef.ExibirPerguntaSimNao:
                            ocultarMensagemLogTransacao = true;
                            CacheDados.ComunicacaoUsuario.LimparMensagemTela();
                            bool respostaPerguntaSimNao = false;                            
                            // For example, a list sent in two pieces gives yes after the first
                            // piece and no after the second, without the operator seeing either
                            // question.
                            if (listaCompletaProdutosTicketEnviada && !Util.IsNullOrEmpty(listaProdutosTicket) && listaProdutosTicket.Contains("<#>"))
                            {
                                respostaPerguntaSimNao = true;
                            }
                            else if (listaCompletaProdutosTicketEnviada && Util.IsNullOrEmpty(listaProdutosTicket))
                            {
                                respostaPerguntaSimNao = false;
                            }
                            else
                            {
                                respostaPerguntaSimNao = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(buffer, TiposMensagem.Pergunta);
                            }

                            bufferResposta = (respostaPerguntaSimNao ? "0" : "1");
                            break;
                        case ComandosCliSiTef.ExibirMenuOpcoes:
                            ocultarMensagemLogTransacao = true;
                            CacheDados.ComunicacaoUsuario.LimparMensagemTela();
                            // The buffer holds entries such as 1:Debito;2:Credito. Each entry is
                            // split at the colon, and only entries with exactly one colon become
                            // options, so a description containing a colon is dropped from the
                            // menu.
                            string[] itensMenu = buffer.Split(';');
                            List<ItemListaOpcoes> itensLista = new List<ItemListaOpcoes>();
                            foreach (string item in itensMenu)
                            {
                                string[] propriedades = item.Split(':');
                                if (propriedades.Length == 2)
                                {
                                    int id = Util.ToInt32(propriedades[0]);
                                    string descricao = propriedades[1];
                                    itensLista.Add(new ItemListaOpcoes(id, descricao));
                                }
                            }

                            // This do/while(true) repeats only through continue: choosing Back and
                            // then refusing to cancel shows the menu again. Every other path
                            // reaches the break after the if chain.
                            do
                            {
                                resultadoMetodoTemp = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes(mensagemPerguntaSimNao, itensLista, false, true, mensagemPerguntaSimNao);
                                if (resultadoMetodoTemp.Resultado == TiposRetornoComunicacaoUsuario.Voltar)
                                {                                    
                                    bool confirmarCancelarOperacao = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente cancelar a operação?", TiposMensagem.Pergunta);                                    
                                    if (confirmarCancelarOperacao)
                                    {
                                        transacaoCancelada = true;
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                                else if (resultadoMetodoTemp.Resultado == TiposRetornoComunicacaoUsuario.Confirmar)
                                {                                                                        
                                    // The chosen option's id is sent back as text, so picking
                                    // 2:Credito sends 2.
                                    bufferResposta = ((ItemListaOpcoes)resultadoMetodoTemp.Conteudo).Id + string.Empty;
                                }
                                else
                                {
                                    // Any menu result other than Back or Confirm counts as a
                                    // refusal and is sent with continua 1.
                                    transacaoNegada = true;
                                }

                                break;                                
                            } while (true);

                            break;
                        case ComandosCliSiTef.AguardarQualquerTecla:
                            //Aguardar o usuário pressionar qualquer tecla (e não fechar o comprovante antes da hora)
                            CacheDados.ComunicacaoUsuario.LimparMensagemTela();
                            // The text is shown in the monospaced Courier New font, so fixed-width
                            // columns stay aligned. The loop waits for the operator's OK before
                            // calling the library again.
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(buffer, TiposMensagem.Mensagem, "TEF", new FontFamily("Courier New"));
                            break;
                        case ComandosCliSiTef.DecidirContinuarAguardandoPeriferico:
                            // When the operator chose to stop waiting, the flag is reset for the
                            // next wait and the transaction is cancelled. Otherwise an empty reply
                            // with continua 0 is sent.
                            if (CacheDados.ComunicacaoUsuario.VerificarOpcaoCancelarEsperaRespostaPeriferico())
                            {
                                CacheDados.UsuarioCancelouEsperaPeriferico = false;
                                transacaoCancelada = true;
                            }
                            break;
                        // Generic data entry. Several field codes are answered without asking the
                        // operator, tested in the order of the if chain below. A branch that ends
                        // in break sends its reply, and anything that falls through reaches the
                        // typed prompt at the end of this case.
                        case ComandosCliSiTef.SolicitarEntradaDadoGenerico:
                        case ComandosCliSiTef.SolicitarEntradaDadoSemCaptura:
                            CacheDados.ComunicacaoUsuario.LimparMensagemTela();
                            // For fuel-card transactions, prompts with field -1 or 2061 are
                            // recognised by text: KM, MATRICULA with accents removed, and PLACA;
                            // CONDUTOR is recognised only on 2061. A field -1 prompt containing
                            // DDMMAAAA is a date. The KM, MATRICULA and date flags force numeric
                            // entry below.
                            bool isCampoQuilometragem = ((tipoCampo == -1 || tipoCampo == 2061) && transacao.CartaoCombustivel && buffer.ToUpper().Contains("KM"));
                            bool isCampoMatricula = ((tipoCampo == -1 || tipoCampo == 2061) && transacao.CartaoCombustivel && Util.RemoverAcentos(buffer.ToUpper()).Contains("MATRICULA"));
                            bool isCampoPlaca = ((tipoCampo == -1 || tipoCampo == 2061) && transacao.CartaoCombustivel && buffer.ToUpper().Contains("PLACA"));
                            bool isCampoCondutor = (tipoCampo == 2061 && transacao.CartaoCombustivel && Util.RemoverAcentos(buffer.ToUpper()).Contains("CONDUTOR"));
                            bool isCampoDataAmerciana = (tipoCampo == -1 && buffer.ToUpper().Contains("DDMMAAAA"));

                            // Field 500 is answered with the id of a user who passes a supervisor
                            // password check. Failing the check asks whether to cancel, and
                            // refusing to cancel returns to the password prompt.
                            if (tipoCampo == 500)
                            {
                                do
                                {
                                    Usuario usuario = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Operação administrativa TEF", PapeisUsuario.Supervisor);
                                    if (usuario != null)
                                    {
                                        bufferResposta = usuario.Id + string.Empty;
                                    }
                                    else
                                    {
                                        bool confirmarCancelarOperacao = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente cancelar a operação?", TiposMensagem.Pergunta);                                        
                                        if (confirmarCancelarOperacao)
                                        {
                                            transacaoCancelada = true;
                                        }
                                        else
                                        {
                                            continue;
                                        }
                                    }

                                    break;
                                } while (true);

                                break;
                            }
                            else if (tipoCampo == 1029)
                            {                                                                
                                // Field 1029 is answered with today's date as day, month and
                                // four-digit year without separators.
                                bufferResposta = DateTime.Today.ToString("ddMMyyyy");
                                break;
                            }
                            else if (tipoCampo == (int)TiposCamposCliSiTef.NumeroParcelas && quantidadeParcelas > 0)
                            {
                                // With a preset instalment count, that number is the answer, so 3
                                // is sent as 3 and the operator is not asked.
                                bufferResposta = quantidadeParcelas.ToString();
                                break;
                            }
                            else if (tipoCampo == 1123)
                            {                                
                                // Field 1123 always receives the fixed answer 8, and field 1121
                                // below always receives 3.
                                bufferResposta = "8";
                                break;
                            }
                            else if (tipoCampo == 1121)
                            {
                                bufferResposta = "3";
                                break;
                            }
                            else if (tipoCampo == 1115)
                            {
                                // Field 1115 carries the product list. A fuel card builds it from
                                // the sale; otherwise the Ticket product list is sent, in pieces
                                // when needed. These replies are logged as is.
                                ocultarMensagemLogTransacao = true;
                                if (transacao.CartaoCombustivel)
                                {
                                    // A fuel card needs a sale and must cover the whole remaining
                                    // balance. Otherwise the operator is told why and the
                                    // transaction is cancelled.
                                    if (venda == null)
                                    {
                                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O pagamento com 'Cartão Combustível' é permitido apenas para vendas.", TiposMensagem.Mensagem, "TEF");
                                        transacaoCancelada = true;
                                        break;
                                    }

                                    if (venda.SaldoAPagar > transacao.Valor)
                                    {
                                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é permitido efetuar pagamento parcial com 'Cartão Combustível'.", TiposMensagem.Mensagem, "TEF");
                                        transacaoCancelada = true;
                                        break;
                                    }

                                    // Only accepted items are listed, each as
                                    // code,description,quantity times 100,total times 100, with
                                    // the quantity first truncated to two decimals. For example,
                                    // 2.5 units totalling 12.34 gives ...,250,1234; and every
                                    // entry ends with a semicolon.
                                    foreach (ItemVenda iv in venda.Itens)
                                    {
                                        if (iv.Situacao == SituacoesItemVenda.Aceito)
                                        {
                                            
                                            string codigoProduto = obterCodigoProdutoValeCard(iv);
                                            bufferResposta += string.Format("{0},{1},{2},{3};", codigoProduto, iv.DescricaoItem, Math.Round(Util.TruncarValor(iv.Quantidade, 2) * 100), Math.Round(iv.ValorTotal * 100));
                                        }
                                    }

                                    // continua 10000 is kept for this reply instead of being reset
                                    // to 0 after the switch.
                                    continua = 10000;
                                    manterValorParametroContinua = true;
                                    break;
                                }
                                else
                                {
                                    // The delegate is called once per transaction, with a status
                                    // message shown while it runs. In homologation mode the result
                                    // is shown split at each <#> separator.
                                    if (!listaProdutosTicketJaRecuperada)
                                    {
                                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando produtos...");                                        
                                        listaProdutosTicket = stringProdutoTicket();
                                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();                                    
                                        listaProdutosTicketJaRecuperada = true;

                                        if (CacheDados.ModoHomologacaoTEF && !Util.IsNullOrTrimEmpty(listaProdutosTicket))
                                        {
                                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Produtos PDV<->Ticket Car:\r\n\r\n" +
                                                                                               string.Join("\r\n", listaProdutosTicket.Split(new string[] { "<#>" }, StringSplitOptions.RemoveEmptyEntries)));
                                        }
                                    }

                                    // An empty list before anything was sent cancels the
                                    // transaction. An empty list after pieces were sent is
                                    // answered with an empty reply by the next check.
                                    if (!listaCompletaProdutosTicketEnviada && Util.IsNullOrEmpty(listaProdutosTicket))
                                    {
                                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem itens a serem cadastrados no servidor do Sitef.\nVerifique o cadastro no " + Util.RetaguardaNome + ".", 
                                                                                           TiposMensagem.Mensagem, 
                                                                                           "TEF");
                                        transacaoCancelada = true;
                                        break;
                                    }

                                    if (Util.IsNullOrEmpty(listaProdutosTicket))
                                    {
                                        break;
                                    }

                                    // A list that fits in tamanhoMaximo, or any list when there is
                                    // no limit (0 or less), is sent whole and marked as fully
                                    // sent, which makes the next yes/no question be answered "no".
                                    if (listaProdutosTicket.Length <= tamanhoMaximo || tamanhoMaximo <= 0)
                                    {
                                        // The whole list is sent and cleared, so the following
                                        // yes/no question gets no.
                                        bufferResposta = listaProdutosTicket;
                                        listaProdutosTicket = string.Empty;
                                        listaCompletaProdutosTicketEnviada = true;
                                        break;
                                    }

                                    if (listaProdutosTicket.Length > tamanhoMaximo)
                                    {
                                        // Longer lists are cut to tamanhoMaximo and then shortened
                                        // one character at a time until the piece ends with "<#>",
                                        // so no product is split between two messages. The rest
                                        // stays in listaProdutosTicket for the next request. If no
                                        // "<#>" falls within the limit, the transaction is cancelled.
                                        string novoBufferResposta = listaProdutosTicket.Substring(0, tamanhoMaximo);
                                        // Marked as sent already, so the next yes/no question is
                                        // answered yes while the rest remains. For example, with
                                        // tamanhoMaximo 10 and the 13-character list
                                        // AAA<#>BBBB<#>, the cut AAA<#>BBBB is trimmed to AAA<#>,
                                        // which is sent, and BBBB<#> waits for the next request.
                                        listaCompletaProdutosTicketEnviada = true;

                                        bool executarLacoInterno = false;
                                        do
                                        {
                                            const string TOKEN_SEPARADOR = "<#>";
                                            if (!novoBufferResposta.EndsWith(TOKEN_SEPARADOR))
                                            {
                                                if (novoBufferResposta.Length == 0)
                                                {
                                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Há itens cujo cadastro excede o tamanho permitido pelo servidor do Sitef.", TiposMensagem.Mensagem, "TEF");
                                                    transacaoCancelada = true;
                                                    break;
                                                }

                                                novoBufferResposta = novoBufferResposta.Substring(0, novoBufferResposta.Length - 1);
                                                executarLacoInterno = true;
                                                // continue jumps to the while test, which is true
                                                // here, so trimming repeats one character at a time.
                                                continue;
                                            }
                                            else
                                            {                                                
                                                bufferResposta = novoBufferResposta;
                                                // The piece just sent is removed from the front of
                                                // the list.
                                                listaProdutosTicket = listaProdutosTicket.Substring(novoBufferResposta.Length);
                                                executarLacoInterno = false;
                                            }
                                        } while (executarLacoInterno);
                                        break;
                                    }
                                }
                            }
                            else if ((tipoCampo == 1111 || isCampoPlaca) && venda != null && Util.ObterApenasLetrasENumeros(venda.PlacaVeiculo).Length > 5) //Placa do veículo
                            {
                                // The plate, requested as field 1111 or by a PLACA prompt, comes
                                // from the sale when it has more than five letters and digits.
                                // Punctuation is dropped and, if the result is too long, only the
                                // last tamanhoMaximo characters are kept, so ABC1D23 with a limit
                                // of 6 gives BC1D23.
                                ocultarMensagemLogTransacao = true;
                                bufferResposta = Util.ObterApenasLetrasENumeros(venda.PlacaVeiculo);                                
                                if (tamanhoMaximo > 0 && bufferResposta.Length > tamanhoMaximo)
                                {
                                    bufferResposta = bufferResposta.Substring(bufferResposta.Length - tamanhoMaximo, tamanhoMaximo);
                                }

                                // Outside Ticket Car transactions, this automatic answer is sent
                                // with continua 10000. For Ticket Car, the usual 0 is sent. The
                                // mileage and driver branches below follow the same rule.
                                if (!transacao.TransacaoTicketCar)
                                {
                                    continua = 10000;
                                    manterValorParametroContinua = true;
                                }

                                break;
                            }   
                            else if ((tipoCampo == 1112 || isCampoQuilometragem) && venda != null && venda.Kilometragem > 0)
                            {
                                // Mileage, requested as field 1112 or by a KM prompt, comes from
                                // the sale when it is above zero. It is cut to its last
                                // tamanhoMaximo digits in the same way as the plate.
                                ocultarMensagemLogTransacao = true;
                                bufferResposta = venda.Kilometragem + string.Empty;                                
                                if (tamanhoMaximo > 0 && bufferResposta.Length > tamanhoMaximo)
                                {
                                    bufferResposta = bufferResposta.Substring(bufferResposta.Length - tamanhoMaximo, tamanhoMaximo);
                                }

                                if (!transacao.TransacaoTicketCar)
                                {
                                    continua = 10000;
                                    manterValorParametroContinua = true;
                                }
                                break;
                            }
                            else if (isCampoCondutor && venda != null && !Util.IsNullOrTrimEmpty(venda.Motorista) && Util.ObterApenasNumeros(venda.Motorista) == venda.Motorista &&
                                     venda.Motorista.Length >= tamanhoMinimo && (venda.Motorista.Length <= tamanhoMaximo || tamanhoMaximo <= 0))
                            {
                                // The driver, requested by a CONDUTOR prompt on field 2061, is
                                // taken from the sale only when it is all digits and fits both
                                // size limits. Otherwise the operator types it in the prompt
                                // below.
                                ocultarMensagemLogTransacao = true;
                                bufferResposta = venda.Motorista;                                
                                if (tamanhoMaximo > 0 && bufferResposta.Length > tamanhoMaximo)
                                {
                                    bufferResposta = bufferResposta.Substring(bufferResposta.Length - tamanhoMaximo, tamanhoMaximo);
                                }

                                if (!transacao.TransacaoTicketCar)
                                {
                                    continua = 10000;
                                    manterValorParametroContinua = true;
                                }

                                break;
                            }
                            else if (tipoCampo == 1025 || tipoCampo == 1026 || tipoCampo == 1027 || tipoCampo == 1028 || tipoCampo == 2083)
                            {
                                // Item-data fields go to tratarCampoSolicitacaoDadoItemVenda. When
                                // it returns false, meaning a network it does not fill and a field
                                // other than 1025, the code falls through to the typed prompt.
                                ocultarMensagemLogTransacao = true;
                                bool retornoModuloReemissao = tratarCampoSolicitacaoDadoItemVenda(tipoCampo, ref camposDadoItemJaSolicitados, ref indiceItem, ref venda, ref transacao, ref itensVenda, ref bufferResposta, ref tamanhoMaximo, ref continua, ref manterValorParametroContinua, ref transacaoCancelada);
                                if (transacaoCancelada)
                                {
                                    break;
                                }

                                // A true result with no cancellation means the handler has set the
                                // reply, which may be empty, and it is sent as is.
                                if (retornoModuloReemissao)
                                {
                                    break;
                                }
                            }

                            // Negative limits from the library become 0. In the prompt and the
                            // checks below, 0 means there is no lower bound or no upper bound.
                            if (tamanhoMinimo < 0)
                            {
                                tamanhoMinimo = 0;
                            }

                            if (tamanhoMaximo < 0)
                            {
                                tamanhoMaximo = 0;
                            }

                            do
                            {
                                // Numeric entry is chosen by field code, by the KM, MATRICULA or
                                // date flags, or by one of the listed prompt texts. Everything
                                // else uses the alphanumeric prompt.
                                bool apenasSenhaNumerica = (camposSomenteSenhaNumerica.Contains(tipoCampo) || isCampoQuilometragem || isCampoMatricula || isCampoDataAmerciana);
                                if (!apenasSenhaNumerica)
                                {
                                    foreach (string palavraProibidaKM in palavrasProibidasKM)
                                    {
                                        if (buffer.Contains(palavraProibidaKM))
                                        {
                                            apenasSenhaNumerica = true;
                                            break;
                                        }
                                    }
                                }

                                if (apenasSenhaNumerica)
                                {
                                    resultadoMetodoTemp = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("TEF", buffer, false, 0, null, null, tamanhoMinimo, tamanhoMaximo, false, true, null, true);
                                }
                                else
                                {
                                    resultadoMetodoTemp = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoAlfanumerico("TEF", buffer, tamanhoMinimo, tamanhoMaximo, false, true, null);
                                }

                                // Back asks for confirmation. Yes cancels with continua -1, and no
                                // shows the prompt again.
                                if (resultadoMetodoTemp.Resultado == TiposRetornoComunicacaoUsuario.Voltar)
                                {
                                    bool confirmarCancelarOperacao = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente cancelar a operação?", TiposMensagem.Pergunta);                                    
                                    if (confirmarCancelarOperacao)
                                    {
                                        transacaoCancelada = true;
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                                else if (resultadoMetodoTemp.Resultado == TiposRetornoComunicacaoUsuario.Cancelar)
                                {
                                    // Cancel in the prompt is sent as a refusal, with continua 1,
                                    // not as a cancellation.
                                    transacaoNegada = true;
                                }                                
                                else if (resultadoMetodoTemp.Resultado == TiposRetornoComunicacaoUsuario.Confirmar)
                                {
                                    //Verificar número mínimo e máximo do comando recebido
                                    bufferResposta = resultadoMetodoTemp.Conteudo.ToString().Trim();

                                    // The length is checked after trimming. With limits 4 and 6,
                                    // 12345 passes, while 123 is rejected with a message and the
                                    // prompt is shown again. A maximum of 0 means there is no
                                    // upper limit.
                                    if (bufferResposta.Length < tamanhoMinimo || (bufferResposta.Length > tamanhoMaximo && tamanhoMaximo > 0))
                                    {
                                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("Esse campo deve ter entre {0} e {1} dígitos", tamanhoMinimo, tamanhoMaximo), TiposMensagem.Erro);
                                        bufferResposta = string.Empty;
                                        continue;
                                    }
                                }

                                break;
                            } while (true);

                            break;
                        // Cheque data is requested field by field. Any result other than Confirm
                        // cancels the whole transaction at once, without the confirmation question
                        // used by the other prompts.
                        case ComandosCliSiTef.SolicitarDadosCheque:
                            int compensacao = 0, banco = 0, agencia = 0, separador1 = 0, contaCorrente = 0, separador2 = 0, numeroCheque = 0, separador3 = 0;
                            resultadoMetodoTemp = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("TEF", "Digite o número de compensação do cheque", false, 0, 0, 999, 1, 3, false, false, 0, false);
                            if (resultadoMetodoTemp.Resultado != TiposRetornoComunicacaoUsuario.Confirmar)
                            {
                                transacaoCancelada = true;
                                break;
                            }
                            compensacao = Util.ToInt32(resultadoMetodoTemp.Conteudo.ToString());

                            resultadoMetodoTemp = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("TEF", "Digite o número do banco", false, 0, 0, 999, 1, 3, false, false, 0, false);
                            if (resultadoMetodoTemp.Resultado != TiposRetornoComunicacaoUsuario.Confirmar)
                            {
                                transacaoCancelada = true;
                                break;
                            }
                            banco = Util.ToInt32(resultadoMetodoTemp.Conteudo.ToString());

                            resultadoMetodoTemp = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("TEF", "Digite o número da agência", false, 0, 0, 9999999, 1, 8, false, false, 0, false);
                            if (resultadoMetodoTemp.Resultado != TiposRetornoComunicacaoUsuario.Confirmar)
                            {
                                transacaoCancelada = true;
                                break;
                            }
                            agencia = Util.ToInt32(resultadoMetodoTemp.Conteudo.ToString());                            
                            
                            resultadoMetodoTemp = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("TEF", "Digite o C1", false, 0, 0, 9, 1, 1, false, false, 0, false);
                            if (resultadoMetodoTemp.Resultado != TiposRetornoComunicacaoUsuario.Confirmar)
                            {
                                transacaoCancelada = true;
                                break;
                            }
                            separador1 = Util.ToInt32(resultadoMetodoTemp.Conteudo.ToString());

                            resultadoMetodoTemp = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("TEF", "Digite o número da conta corrente", false, 0, 0, 999999999999, 1, 12, false, false, 0, false);
                            if (resultadoMetodoTemp.Resultado != TiposRetornoComunicacaoUsuario.Confirmar)
                            {
                                transacaoCancelada = true;
                                break;
                            }
                            contaCorrente = Util.ToInt32(resultadoMetodoTemp.Conteudo.ToString());

                            resultadoMetodoTemp = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("TEF", "Digite o C2", false, 0, 0, 9, 1, 1, false, false, 0, false);
                            if (resultadoMetodoTemp.Resultado != TiposRetornoComunicacaoUsuario.Confirmar)
                            {
                                transacaoCancelada = true;
                                break;
                            }
                            separador2 = Util.ToInt32(resultadoMetodoTemp.Conteudo.ToString());

                            resultadoMetodoTemp = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("TEF", "Digite o número do cheque", false, 0, 0, 999999, 1, 6, false, false, 0, false);
                            if (resultadoMetodoTemp.Resultado != TiposRetornoComunicacaoUsuario.Confirmar)
                            {
                                transacaoCancelada = true;
                                break;
                            }
                            numeroCheque = Util.ToInt32(resultadoMetodoTemp.Conteudo.ToString());

                            resultadoMetodoTemp = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("TEF", "Digite o C3", false, 0, 0, 9, 1, 1, false, false, 0, false);
                            if (resultadoMetodoTemp.Resultado != TiposRetornoComunicacaoUsuario.Confirmar)
                            {
                                transacaoCancelada = true;                                
                                break;
                            }
                            separador3 = Util.ToInt32(resultadoMetodoTemp.Conteudo.ToString());

                            // The reply is 0: followed by zero-padded parts with minimum widths:
                            // compensation 3, bank 3, agency 4, C1 1, account 10, C2 1, cheque 6
                            // and C3 1. For example, 18, 1, 1234, 5, 98765, 3, 123 and 7 give
                            // 0:01800112345000009876530001237.
                            bufferResposta = string.Format("0:{0:000}{1:000}{2:0000}{3:0}{4:0000000000}{5:0}{6:000000}{7:0}", compensacao, banco, agencia, separador1, contaCorrente, separador2, numeroCheque, separador3);                                                        
                            break;
                        case ComandosCliSiTef.SolicitarEntradaValorMonetario:
                            CacheDados.ComunicacaoUsuario.LimparMensagemTela();
                            if (tamanhoMinimo < 0)
                            {
                                tamanhoMinimo = 0;
                            }

                            if (tamanhoMaximo < 0)
                            {
                                tamanhoMaximo = 0;
                            }

                            // Field 2083 is the item total and is filled by the item handler
                            // without a prompt. Its return value is ignored here, so when the
                            // handler does not fill this network the reply is sent empty.
                            if (tipoCampo == 2083)
                            {
                                ocultarMensagemLogTransacao = true;
                                tratarCampoSolicitacaoDadoItemVenda(tipoCampo, ref camposDadoItemJaSolicitados, ref indiceItem, ref venda, ref transacao, ref itensVenda, ref bufferResposta, ref tamanhoMaximo, ref continua, ref manterValorParametroContinua, ref transacaoCancelada);
                                break;
                            }

                            do
                            {   
                                // The amount prompt accepts two decimals, from 0.01 to 99999.99,
                                // with the library's size limits.
                                resultadoMetodoTemp = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("TEF", buffer, true, 2, 0.01, 99999.99, tamanhoMinimo, tamanhoMaximo, false, true, null, false);
                                if (resultadoMetodoTemp.Resultado == TiposRetornoComunicacaoUsuario.Voltar)
                                {
                                    bool confirmarCancelarOperacao = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente cancelar a operação?", TiposMensagem.Pergunta);                                    
                                    if (confirmarCancelarOperacao)
                                    {
                                        transacaoCancelada = true;
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                                else if (resultadoMetodoTemp.Resultado == TiposRetornoComunicacaoUsuario.Cancelar)
                                {
                                    transacaoNegada = true;
                                }                                
                                else if (resultadoMetodoTemp.Resultado == TiposRetornoComunicacaoUsuario.Confirmar)
                                {
                                    //Verificar número mínimo e máximo do comando recebido
                                    bufferResposta = resultadoMetodoTemp.Conteudo.ToString().Trim();
                                    string valorDecimais;
                                    // Decimals are normalised on the comma: 12 becomes 12,00 and
                                    // 12,5 becomes 12,50. A value that already has two decimals is
                                    // left unchanged.
                                    if (bufferResposta.IndexOf(",") != -1)
                                    {
                                        valorDecimais = bufferResposta.Substring(bufferResposta.IndexOf(","));
                                    }
                                    else
                                    {
                                        valorDecimais = string.Empty;
                                    }

                                    if (Util.IsNullOrEmpty(valorDecimais))
                                    {
                                        bufferResposta += ",00";
                                    }
                                    else if(valorDecimais.Length < 3)
                                    {
                                        // valorDecimais includes the comma, so ,5 has length 2 and
                                        // one zero is added to reach three characters.
                                        bufferResposta = bufferResposta.PadRight( bufferResposta.Length + (3 - valorDecimais.Length) , '0');
                                    }

                                    // The length check runs on the normalised text, so 12,00
                                    // counts as five characters against the library's limits.
                                    if (bufferResposta.Length < tamanhoMinimo || (bufferResposta.Length  > tamanhoMaximo && tamanhoMaximo > 0))
                                    {
                                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("Esse campo deve ter entre {0} e {1} dígitos", tamanhoMinimo, tamanhoMaximo), TiposMensagem.Erro);
                                        bufferResposta = string.Empty;
                                        continue;
                                    }
                                    
                                }

                                break;
                            } while (true);
                            
                            break;
                        case ComandosCliSiTef.SolicitarCodigoBarras:
                            string codigoBarras = "";
                            string msgInvalido = "";
                            do
                            {
                                // The barcode prompt shows the last library message as its
                                // subtitle and accepts up to 54 characters. After a failed
                                // validation, it is pre-filled with the previously typed code and
                                // shows the error text.
                                resultadoMetodoTemp = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoAlfanumerico(buffer, CacheDados.UltimaMensagemTransacaoTEF, tamanhoMinimo, 54, true, true, codigoBarras, 1, false, true, msgInvalido);
                                if (resultadoMetodoTemp.Resultado == TiposRetornoComunicacaoUsuario.Voltar)
                                {
                                    // Back always replies 2:. Before any barcode was accepted, it
                                    // cancels at once. Afterwards it asks first, and declining
                                    // sends 2: without cancelling.
                                    bufferResposta = "2:";
                                    if (utilizarCaptura)
                                    {
                                        bool confirmarCancelarOperacao = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente cancelar a operação?\r\n\r\nOutros documentos informados nesta transação também serão descartados.", TiposMensagem.Pergunta);                                        
                                        if (confirmarCancelarOperacao)
                                        {
                                            transacaoCancelada = true;
                                        }
                                    }
                                    else
                                    {
                                        transacaoCancelada = true;
                                    }                                                                     
                                }
                                else if (resultadoMetodoTemp.Resultado == TiposRetornoComunicacaoUsuario.Cancelar)
                                {
                                    transacaoNegada = true;
                                    break;
                                }
                                else if (resultadoMetodoTemp.Resultado == TiposRetornoComunicacaoUsuario.Confirmar)
                                {
                                    codigoBarras = resultadoMetodoTemp.Conteudo.ToString();
                                    // Dots, commas and spaces typed with the line are removed
                                    // before the length is measured.
                                    codigoBarras = codigoBarras.Replace(".", "").Replace(",", "").Replace(" ", "");

                                    // 44 characters get the prefix 1: and are sent without further
                                    // validation. Any other length gets 0: and must pass
                                    // ValidarCodigoBarras, so a 47-digit line is validated by the
                                    // library first.
                                    bufferResposta = (codigoBarras.Length == 44 ? "1:" : "0:");

                                    ResultadoMetodo resultadoCodigoBarras = new ResultadoMetodo(true);

                                    if(bufferResposta == "0:")                                       
                                    {
                                        resultadoCodigoBarras = ValidarCodigoBarras(codigoBarras);
                                    }

                                    if (resultadoCodigoBarras.Sucesso)
                                    {
                                        bufferResposta += codigoBarras;
                                        // The accepted code is appended after the prefix, and from
                                        // now on Back asks before cancelling.
                                        utilizarCaptura = true;
                                        break;
                                    }
                                    else
                                    {
                                        // A failed validation shows the error and keeps both the
                                        // code and the message for the next prompt, which then
                                        // asks again.
                                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(resultadoCodigoBarras.Mensagem, TiposMensagem.Erro);
                                        bufferResposta = string.Empty;
                                        msgInvalido = resultadoCodigoBarras.Mensagem;
                                        continue;
                                    }
                                }

                                break;
                            } while (true);
                            
                            break;
                        // Masked entry uses the password prompt. Here the numeric-only decision
                        // uses the field list and the prompt texts, but not the KM, MATRICULA or
                        // date flags.
                        case ComandosCliSiTef.SolicitarEntradaDadoGenericoMascarado:
                            if (tamanhoMinimo < 0)
                            {
                                tamanhoMinimo = 0;
                            }

                            if (tamanhoMaximo < 0)
                            {
                                tamanhoMaximo = 0;
                            }
                                                        
                            do
                            {
                                bool apenasSenhaNumerica = camposSomenteSenhaNumerica.Contains(tipoCampo);
                                if (!apenasSenhaNumerica)
                                {
                                    foreach (string palavraProibidaKM in palavrasProibidasKM)
                                    {
                                        if (buffer.Contains(palavraProibidaKM))
                                        {
                                            apenasSenhaNumerica = true;
                                            break;
                                        }
                                    }
                                }
                                // The third argument allows letters when the field is not
                                // numeric-only. Only the maximum is given to the prompt; the
                                // minimum is checked after entry.
                                resultadoMetodoTemp = CacheDados.ComunicacaoUsuario.SolicitarDigitacaoSenha("TEF", buffer, !apenasSenhaNumerica, tamanhoMaximo);
                                if (resultadoMetodoTemp.Resultado == TiposRetornoComunicacaoUsuario.Voltar)
                                {
                                    bool confirmarCancelarOperacao = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente cancelar a operação?", TiposMensagem.Pergunta);                                    
                                    if (confirmarCancelarOperacao)
                                    {
                                        transacaoCancelada = true;
                                    }
                                    else
                                    {
                                        continue;
                                    }                                    
                                }
                                else if (resultadoMetodoTemp.Resultado == TiposRetornoComunicacaoUsuario.Cancelar)
                                {
                                    transacaoNegada = true;
                                }                                
                                else if (resultadoMetodoTemp.Resultado == TiposRetornoComunicacaoUsuario.Confirmar)
                                {
                                    //Verificar número mínimo e máximo do comando recebido
                                    bufferResposta = resultadoMetodoTemp.Conteudo.ToString().Trim();

                                    if (bufferResposta.Length < tamanhoMinimo || (bufferResposta.Length > tamanhoMaximo && tamanhoMaximo > 0))
                                    {
                                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("Esse campo deve ter entre {0} e {1} dígitos", tamanhoMinimo, tamanhoMaximo), TiposMensagem.Erro);
                                        bufferResposta = string.Empty;
                                        continue;
                                    }
                                }

                                break;
                            } while (true);

                            break;
                        default:
                            Util.GerarLog(TiposLog.Principal, "Comando desconhecido: " + comando, TiposLogComunicacao.Retorno);
                            break;
                    }
                }
                else
                {
                    Util.GerarLog(TiposLog.Principal, "Comando desconhecido: " + comando, TiposLogComunicacao.Retorno);
                }

                #region Tratamento caso a transação seja abortada ou negada

                // The instalment count is taken from the reply to the instalment field when the
                // reply is positive and no count is stored yet. The check uses continua as sent
                // with the previous call, because continua is reset only below.
                if (tipoCampo == (int)TiposCamposCliSiTef.NumeroParcelas && Util.ToInt32(bufferResposta) > 0 && continua == 0 && transacao.NumeroParcelas == 0)
                {                    
                    transacao.NumeroParcelas = Util.ToInt32(bufferResposta);
                }

                //Transação cancelada
                if (transacaoCancelada)
                {
                    // Cancellation takes priority over refusal. continua -1 cancels, 1 refuses and
                    // 0 is the normal reply. A value set by an automatic answer, 10000, is sent
                    // only when manterValorParametroContinua is set.
                    continua = -1;
                }
                else if (transacaoNegada)
                {
                    //Transação negada
                    continua = 1;
                }
                else if (!manterValorParametroContinua)
                {
                    continua = 0;
                }

                #endregion

                //Limpar todos os parâmetros para recebimento do retorno das próximas configurações
                comando = 0;
                // The numeric parameters go back as zero, and the reply becomes the buffer for the
                // next call. The library overwrites them with its next command.
                tipoCampo = 0;
                buffer = bufferResposta;
                tamanhoMinimo = 0;
                tamanhoMaximo = 0;
                resultadoMetodo = int.MinValue;
                
                if (retornoTransacaoTratado != null && retornoTransacaoTratado.TipoRetorno == TiposRetornoCliSiTef.ContinuarInteracao)
                {
                    // Before the call, the buffer is logged as is only when a branch set
                    // ocultarMensagemLogTransacao. Typed replies, which may contain card data, are
                    // logged only by length.
                    string bufferLog = buffer;
                    if (!ocultarMensagemLogTransacao)
                    {
                        bufferLog = "*** Foi enviado buffer com " + (buffer != null ? buffer.Trim().Length + "" : "NULL") + " caracteres" + (buffer == null || buffer.Trim().Length == 0 ? string.Empty : " *** [texto substituído pelo sistema para impedir o possível armazenamento do número do cartão do cliente]");
                    }
                    
                    Util.GerarLog(TiposLog.Principal, string.Format("Comando: {0}, Tipo Campo: {1}, Tam Mín: {2}, Tam Máx: {3}, Buffer: {4}, Continua: {5}", comando, tipoCampo, tamanhoMinimo, tamanhoMaximo, bufferLog, continua), TiposLogComunicacao.Parametro);                                                                                
                    // The reply is sent and the next command is read. The loop condition then
                    // tests the new classification.
                    retornoTransacaoTratado = continuarTransacao(ref comando, ref tipoCampo, ref tamanhoMinimo, ref tamanhoMaximo, ref buffer, ref resultadoMetodo, continua);

                    bufferLog = buffer;
                    // Receipts received in fields 121 and 122 are also logged only by length.
                    if (tipoCampo == (int)TiposCamposCliSiTef.ComprovanteVia1 || tipoCampo == (int)TiposCamposCliSiTef.ComprovanteVia2)
                    {
                        bufferLog = "*** Foi recebido buffer com " + (buffer != null ? buffer.Trim().Length + "" : "NULL") + " caracteres" + (buffer == null || buffer.Trim().Length == 0 ? string.Empty : " *** [texto substituído pelo sistema para impedir o possível armazenamento do número do cartão do cliente]");
                    }

                    Util.GerarLog(TiposLog.Principal, string.Format("Comando: {0}, Tipo Campo: {1}, Tam Mín: {2}, Tam Máx: {3}, Buffer: {4}, Continua: {5}, Retorno: {6}", comando, tipoCampo, tamanhoMinimo, tamanhoMaximo, bufferLog, continua, resultadoMetodo), TiposLogComunicacao.Retorno);
                }
            }

            // If the last displayed message differs from the final buffer, the same optional
            // 1.75-second pause keeps it readable before the screen is cleared.
            if (!Util.IsNullOrEmpty(CacheDados.UltimaMensagemTransacaoTEF) && CacheDados.UltimaMensagemTransacaoTEF != buffer && CacheDados.AguardarTempoLimpezaMensagemCliSiTef)
                System.Threading.Thread.Sleep(1750);

            CacheDados.ComunicacaoUsuario.LimparMensagemTela();
            if (retornoTransacaoTratado == null)
            {
                CacheDados.UltimaMensagemTransacaoTEF = string.Empty;
                return false;
            }
            else if (retornoTransacaoTratado.TipoRetorno == TiposRetornoCliSiTef.InteracaoConcluida)
            {                
                // On success the last message stays in UltimaMensagemTransacaoTEF. Every other
                // outcome clears it.
                return true;
            }
            else
            {
                CacheDados.UltimaMensagemTransacaoTEF = string.Empty;
                // Only non-empty messages are shown, so -5 and unlisted negative codes end without
                // any text for the operator.
                if (retornoTransacaoTratado.TipoRetorno == TiposRetornoCliSiTef.Erro && !Util.IsNullOrTrimEmpty(retornoTransacaoTratado.Mensagem))
                {
                    CacheDados.ComunicacaoUsuario.LimparMensagemTela();
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(retornoTransacaoTratado.Mensagem);
                }

                return false;
            }

        }

        /// <summary>
        /// Obtém o código do produto que deverá ser enviado para efetuar o pagamento utilizando o VALE CARD.
        /// IMPORTANTE: Os códigos de produto, serviços e combustível no Valecard possuem apenas 5 dígitos: 
        ///             00000 a 09999 para Produtos e Combustível
        ///             80000 a 89999 para Serviços
        /// </summary>
        /// <param name="itemVenda"></param>
        /// <returns></returns>
        private static string obterCodigoProdutoValeCard(ItemVenda itemVenda)
        {
            // The code depends on which of product, service or fuel the item has with a positive
            // id, tested in that order.
            string codigoProdutoValeCard = string.Empty;
            // For products, the level-1 ValeCard code is used when positive, otherwise the product
            // id. It is limited to six characters by Util.SubstringEx and left-padded with zeros,
            // so an id of 123 ends as 000123.
            if (itemVenda.Produto != null && itemVenda.Produto.Id > 0)
            {
                if (itemVenda.Produto.ProdutoNivel1 != null && itemVenda.Produto.ProdutoNivel1.CodigoValeCard.GetValueOrDefault() > 0)
                {
                    codigoProdutoValeCard = Util.SubstringEx(itemVenda.Produto.ProdutoNivel1.CodigoValeCard.GetValueOrDefault() + string.Empty, 6).PadLeft(6, '0');
                }
                else
                {
                    codigoProdutoValeCard = Util.SubstringEx(itemVenda.Produto.Id + string.Empty, 6).PadLeft(6, '0');
                }
            }
            else if (itemVenda.Servico != null && itemVenda.Servico.Id > 0)
            {
                // Services get 8 followed by the id padded to five digits, so an id of 42 gives
                // 800042.
                codigoProdutoValeCard = ('8' + string.Empty) + Util.SubstringEx(itemVenda.Servico.Id + string.Empty, 5).PadLeft(5, '0');
            }
            else if (itemVenda.Combustivel != null && itemVenda.Combustivel.Id > 0)
            {
                // Fuels get 9 followed by five digits. Ids 96 and 97 are sent as 4 and 5, so 96
                // gives 900004.
                int idItemTEF = itemVenda.Combustivel.Id;
                if (idItemTEF == 96)
                {
                    idItemTEF = 4;
                }
                else if (idItemTEF == 97)
                {
                    idItemTEF = 5;
                }

                codigoProdutoValeCard = ('9' + string.Empty) + Util.SubstringEx(idItemTEF + string.Empty, 5).PadLeft(5, '0');
            }
            else
            {
                // An item with no product, service or fuel that has a positive id is logged and
                // throws, which stops the whole transaction loop.
                Util.GerarLog(TiposLog.Erro, "Item de venda ID=" + itemVenda.Id + " com entidade de venda desconhecida.");
                throw new Exception("Entidade de venda desconhecida");
            }

            return codigoProdutoValeCard;
        }

        /// <summary>
        /// Answers item-data fields (1025 to 1028 and 2083) from the sale's non-cancelled items. It
        /// returns false only when the network is not 77, 82 or 43 and the field is not 1025, which
        /// tells the caller to prompt the operator. Otherwise it returns true, with abortar set
        /// when the sale is refused. Items are reported from the last one to the first.
        /// </summary>
        private static bool tratarCampoSolicitacaoDadoItemVenda(int tipoCampo, ref List<int> camposDadoItemJaSolicitados, ref int qntdItens, ref Venda venda, ref TransacaoCliSiTef transacao, ref List<ItemVenda> itensVenda, ref string bufferResposta, ref int tamanhoMaximo, ref int continua, ref bool manterValorParametroContinua, ref bool abortar)
        {
            // The network code comes from field 131, already stored on the transaction by an
            // earlier ArmazenarValorCampo command.
            bool isRedeTicketCall = transacao.CodigoRede == 77 || transacao.CodigoRede == 82 || transacao.CodigoRede == 43;
            if (!isRedeTicketCall && tipoCampo != (int)TiposCamposCliSiTef.DescricaoProduto)
            {
                return false;
            }

            #region Itens solicitados
            // The first item-data field of the transaction builds and counts the item list. For
            // field 1025 on other networks, the sale is checked before anything is sent.
            if (qntdItens == -1)
            {
                //Ordenar a lista dos itens                
                obterListaItemVendido(venda, out itensVenda);
                qntdItens = itensVenda.Count();

                if (!isRedeTicketCall && tipoCampo == (int)TiposCamposCliSiTef.DescricaoProduto)
                {
                    
                    // The decimal counts come from fields 1126 and 1121, stored earlier in static
                    // fields that start at 3. These checks apply only with the old Ticket Car
                    // module and outside development mode.
                    if ((CacheDados.UtilizarModuloTicketCarSiTefAntigo && qtdCasasDecimaisQuantidadeTicketCar < 3 && !CacheDados.ModoDesenvolvimento))
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Número de casas decimais para quantidade inválido.\nEntre em contato com a rede Ticket, solicitanto alteração para 3 casas decimais.", TiposMensagem.Mensagem, "TEF");
                        abortar = true;
                        return true;
                    }

                    if ((CacheDados.UtilizarModuloTicketCarSiTefAntigo && qtdCasasDecimaisPrecoUnitarioTicketCar < 3 && !CacheDados.ModoDesenvolvimento))
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Número de casas decimais para preço unitário inválido.\nEntre em contato com a rede Ticket, solicitanto alteração para 3 casas decimais.", TiposMensagem.Mensagem, "TEF");
                        abortar = true;
                        return true;
                    }                    

                    // This check runs after the item list was built, and a null sale yields an
                    // empty list, so the count is 0 here.
                    if (venda == null)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Apenas vendas podem ser pagas com cartões desta rede.", TiposMensagem.Mensagem, "TEF");
                        abortar = true;
                        return true;
                    }

                    // Partial payment is refused: the transaction amount must cover the whole
                    // remaining balance.
                    if (venda.SaldoAPagar > transacao.Valor)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é permitido efetuar pagamento parcial com cartões da rede Ticket.", TiposMensagem.Mensagem, "TEF");
                        abortar = true;
                        return true;
                    }

                    // A limit received in field 1010 caps the number of items; 0 means no limit.
                    if (qntdItens > transacao.QuantidadeItens && transacao.QuantidadeItens > 0)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O pagamento com cartões da rede Ticket é permitido para vendas com no máximo " + transacao.QuantidadeItens + " itens.", TiposMensagem.Mensagem, "TEF");
                        abortar = true;
                        return true;
                    }
                }
            }

            // For example, with 3 items, 1026 and 1027 are answered from the third item. When 1026
            // comes again, the set is cleared and the countdown drops to 2, so the second item is
            // used, and so on.
            if (camposDadoItemJaSolicitados.Contains(tipoCampo))
            {
                camposDadoItemJaSolicitados.Clear();
                qntdItens--;
            }
            camposDadoItemJaSolicitados.Add(tipoCampo);

            // When the countdown reaches 0, the reply is empty and the state goes back to -1, so a
            // later request builds a new item list.
            if (qntdItens > 0)
            {
                if (tamanhoMaximo < 0)
                {
                    tamanhoMaximo = 0;
                }

                if (tipoCampo == (int)TiposCamposCliSiTef.DescricaoProduto)
                {                    
                    if (isRedeTicketCall)
                    {                        
                        // For networks 77, 82 and 43, only the description is sent, cut to the
                        // maximum length.
                        bufferResposta = Util.SubstringEx(itensVenda[qntdItens - 1].DescricaoItem, tamanhoMaximo);
                    }
                    else
                    {
                        if (itensVenda[qntdItens - 1].Combustivel != null)
                        {                                                        
                            // Other networks get description;fiscal code padded to 8 digits,
                            // followed by quantity and price. The text is appended to the reply,
                            // which is empty at the start of each pass.
                            bufferResposta += itensVenda[qntdItens - 1].Combustivel.Descricao + ";" + CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Combustivel, itensVenda[qntdItens - 1].Combustivel).PadLeft(8, '0');
                        }
                        else if(itensVenda[qntdItens - 1].Produto != null)
                        {                            
                            bufferResposta += itensVenda[qntdItens - 1].Produto.Descricao + ";" + CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Produto, itensVenda[qntdItens - 1].Produto).PadLeft(8, '0');
                        }
                        else
                        {
                            bufferResposta += itensVenda[qntdItens - 1].Servico.Descricao + ";" + CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Servico, itensVenda[qntdItens - 1].Servico).PadLeft(8, '0');
                        }

                        if (CacheDados.UtilizarModuloTicketCarSiTefAntigo)
                        {                                                        
                            // The old module sends quantity and unit price as the doubles' default
                            // text, each followed by a semicolon.
                            bufferResposta += ";" + itensVenda[qntdItens - 1].Quantidade + ";" + itensVenda[qntdItens - 1].PrecoUnitario + ";";
                        }
                        else
                        {
                            double qtdVendida = 0;
                            string qtdVendidaStr = "";
                            double precoUnitario = 0;
                            string precoUnitarioStr = "";

                            // The new format sends quantity and price with three decimals and the
                            // total with two, all with separators removed. For example, 1.5 units
                            // at 7.000 totalling 10.50 gives ;1500;7000;1050;.
                            string valorTotalStr = itensVenda[qntdItens - 1].ValorTotal.ToString("0.00").Replace(",", "").Replace(".", "");                                                        
                            // With a monetary discount or surcharge, the unit price is kept and
                            // the quantity is recomputed from the total. Otherwise the quantity is
                            // kept and the unit price is recomputed as the total divided by the
                            // quantity.
                            if (itensVenda[qntdItens - 1].TipoDescontoAcrescimo == TiposDescontoAcrescimo.ValorMonetario)
                            {                                                                
                                precoUnitarioStr = itensVenda[qntdItens - 1].PrecoUnitario.ToString("0.000").Replace(",", "").Replace(".", "");
                                precoUnitario = itensVenda[qntdItens - 1].PrecoUnitario;

                                qtdVendida = calcularQuantidadeUsandoTruncamentoValoresTresCasasDecimais(itensVenda[qntdItens - 1].ValorTotal, itensVenda[qntdItens - 1].PrecoUnitario);
                                qtdVendidaStr = qtdVendida.ToString("0.000").Replace(",", "").Replace(".", "");                                
                            }
                            else
                            {
                                //IMPORTANTE: A função abaixo arrenda pra cima o preço unitário, considerando 3 casas decimais                                                                                                
                                qtdVendida = calcularQuantidadeUsandoTruncamentoValoresTresCasasDecimais(itensVenda[qntdItens - 1].ValorTotal, itensVenda[qntdItens - 1].Quantidade);
                                
                                precoUnitarioStr = qtdVendida.ToString("0.000").Replace(",", "").Replace(".", "");
                                precoUnitario = qtdVendida;
                                
                                qtdVendidaStr = itensVenda[qntdItens - 1].Quantidade.ToString("0.000").Replace(",", "").Replace(".", "");                                
                            }
                            
                            
                            bufferResposta += ";" + qtdVendidaStr + ";" + precoUnitarioStr + ";" + valorTotalStr + ";";
                        }
                    }                    
                }
                else if (tipoCampo == 1026)
                {
                    // Field 1026 sends the ValeCard code for fuel cards and, for other cards, the
                    // fiscal code cut to the maximum length.
                    if (transacao.CartaoCombustivel)
                    {                        
                        bufferResposta = obterCodigoProdutoValeCard(itensVenda[qntdItens - 1]);
                    }
                    else
                    {
                        bufferResposta = Util.SubstringEx(itensVenda[qntdItens - 1].CodigoFiscal, tamanhoMaximo);                        
                    }
                }
                else if (tipoCampo == 1027)
                {                    
                    // Field 1027 sends the quantity recomputed from the total and the price with
                    // two decimals, so that price times quantity, truncated, does not exceed the
                    // total.
                    bufferResposta = Util.SubstringEx(Util.ToString(calcularQuantidadeUsandoTruncamentoValoresDuasCasasDecimais(itensVenda[qntdItens - 1].ValorTotal, itensVenda[qntdItens - 1].PrecoUnitario), "0.00", true), tamanhoMaximo);
                }
                else if (tipoCampo == 1028)
                {                    
                    bufferResposta = Util.SubstringEx(Util.ToString(itensVenda[qntdItens - 1].PrecoUnitario, "0.00", true), tamanhoMaximo);
                }
                else if (tipoCampo == 2083)
                {
                    //ValorTotalItem
                    bufferResposta = Util.SubstringEx(Util.ToString(itensVenda[qntdItens - 1].ValorTotal, "0.00", true), tamanhoMaximo);
                }

                // Outside fuel cards, each reply goes with continua 10000, kept past the switch.
                if (!transacao.CartaoCombustivel)
                {
                    continua = 10000; //Solicitar que o SiTef continue o loop
                    manterValorParametroContinua = true;
                }
            }
            else
            {
                // Reaching the end of the items also clears the repetition set, so a new round
                // starts clean.
                bufferResposta = string.Empty;
                camposDadoItemJaSolicitados.Clear();
                qntdItens = -1;
            }

            return true;
            #endregion
        }

        /// <summary>
        /// Finds a quantity with two decimals, starting from the truncated quotient. It steps up by
        /// 0.01 while the truncated product is below the total, then steps back once if it went
        /// over. For total 10.00 and price 3.00: 3.33 gives 9.99 and 3.34 gives 10.02, so the
        /// result is 3.33.
        /// </summary>
        private static double calcularQuantidadeUsandoTruncamentoValoresDuasCasasDecimais(double valorTotalItem, double precoUnitario)
        {            
            double qtdVendida = Util.TruncarValor(valorTotalItem / precoUnitario, 2);                        
            while (Util.TruncarValor(precoUnitario * qtdVendida, 2) < valorTotalItem)
            {                
                qtdVendida = Math.Round(qtdVendida + 0.01, 2);
            }

            if (Util.TruncarValor(precoUnitario * qtdVendida, 2) > valorTotalItem)
            {
                qtdVendida = Math.Round(qtdVendida - 0.01, 2);
            }

            return qtdVendida;
        }

        /// <summary>
        /// The same search with three decimals, so total 10 and price 3 give 3.333. It is also
        /// called with the quantity as the second argument, to obtain a unit price instead.
        /// </summary>
        private static double calcularQuantidadeUsandoTruncamentoValoresTresCasasDecimais(double valorTotalItem, double precoUnitario)
        {            
            double qtdVendida = Util.TruncarValor(valorTotalItem / precoUnitario, 3);                        
            while (Util.TruncarValor(precoUnitario * qtdVendida, 3) < valorTotalItem)
            {                
                qtdVendida = Math.Round(qtdVendida + 0.001, 3);
            }

            if (Util.TruncarValor(precoUnitario * qtdVendida, 3) > valorTotalItem)
            {
                qtdVendida = Math.Round(qtdVendida - 0.001, 3);
            }

            return qtdVendida;
        }

        /// <summary>
        /// Builds a new list of the sale's items that are not cancelled. A null sale gives an empty
        /// list, which the item handler counts as zero items.
        /// </summary>
        private static void obterListaItemVendido(Venda vendaAtual, out List<ItemVenda> itemVenda)
        {
            itemVenda = new List<ItemVenda>();
            if (vendaAtual != null)
            {
                itemVenda.AddRange(vendaAtual.Itens.Where(iv => iv.Situacao != SituacoesItemVenda.Cancelado).ToList());                
            }
        }

        /// <summary>
        /// Stores one field value returned by the library onto the transaction. Unknown codes and a
        /// null value are ignored. For correspondent-banking transactions, cb starts as the last
        /// record in TransacoesCorrespondenteBancario, so per-document fields land on the most
        /// recent record. IndiceDocumento and EstornoPagamentoConta start a new record.
        /// </summary>
        private static void tratarValorCampoRetornadoCliSiTef(TransacaoCliSiTef transacao, int tipoCampo, string conteudoCampo)
        {            
            TransacaoClisitefCorrespondenteBancario cb = null;
            if (conteudoCampo == null)
            {
                return;
            }

            if (transacao.TipoTransacao == TiposTransacaoCliSiTef.CorrespondenteBancario && transacao.TransacoesCorrespondenteBancario != null)
            {
                cb = transacao.TransacoesCorrespondenteBancario.Last();                
            }            

            if (Enum.IsDefined(typeof(TiposCamposCliSiTef), tipoCampo))
            {
                switch ((TiposCamposCliSiTef)tipoCampo)
                {
                    case TiposCamposCliSiTef.DataHoraTransacao:
                        //YYYYMMDDHHMMSS               
                        DateTime dataConfirmacaoTransacao = DateTime.MinValue;
                        // Date and time arrive as yyyyMMddHHmmss. A value that does not parse
                        // leaves the start timestamp in place.
                        if (DateTime.TryParseExact(conteudoCampo, "yyyyMMddHHmmss", null, System.Globalization.DateTimeStyles.None, out dataConfirmacaoTransacao) && dataConfirmacaoTransacao > DateTime.MinValue)
                        {                            
                            transacao.DataHora = dataConfirmacaoTransacao;
                        }

                        break;
                    case TiposCamposCliSiTef.ComprovanteVia1:
                        //Comprovante via 1 e 2
                        transacao.ComprovanteVia1 = conteudoCampo;
                        break;
                    case TiposCamposCliSiTef.ComprovanteVia2:
                        //Comprovante via 1 e 2
                        transacao.ComprovanteVia2 = conteudoCampo;
                        break;
                    case TiposCamposCliSiTef.CodigoAutorizacao:
                        //Códgio da aprovação
                        //ID Host
                        transacao.CodigoAutorizacao = conteudoCampo;
                        break;
                    case TiposCamposCliSiTef.Bin:
                        //Bin cartão
                        transacao.BinCartao = Util.ToInt32(conteudoCampo);
                        break;
                    case TiposCamposCliSiTef.CodigoBandeira:
                        //Codigo Bandeira
                        transacao.CodigoBandeira = Util.ToInt32(conteudoCampo);
                        break;
                    case TiposCamposCliSiTef.CodigoRede:
                        //Código da rede que efetuou a transação (para estorno)
                        transacao.CodigoRede = Util.ToInt32(conteudoCampo);
                        break;
                    case TiposCamposCliSiTef.NSUHost:
                        //Número do cupom do Host
                        transacao.NSUHost = conteudoCampo;
                        break;
                    case TiposCamposCliSiTef.NSUSiTef:
                        //Número do cupom do SiTef
                        transacao.NSUSitef = conteudoCampo;
                        break;
                    case TiposCamposCliSiTef.ModalidadePagamento:
                        //01 = débito, 02 = crédito, 04 = Carteira Digital, 1E = Manual
                        if (conteudoCampo.Length != 4)
                        {
                            // A value that is not exactly four characters long is ignored.
                            return;
                        }

                        // The first two digits give the type and the last two give the condition.
                        // For example, 0203 is credit with instalments by the administrator, and
                        // 0101 is debit at sight. Other codes map to NaoIdentificado.
                        int tipoPagamento = Util.ToInt32(conteudoCampo.Substring(0, 2));
                        switch (tipoPagamento)
                        {
                            case 1:
                                transacao.TipoPagamentoTEF = TiposPagamentoTEF.Debito;
                                break;
                            case 2:
                                transacao.TipoPagamentoTEF = TiposPagamentoTEF.Credito;
                                break;
                            default:
                                transacao.TipoPagamentoTEF = TiposPagamentoTEF.NaoIdentificado;
                                break;
                        }

                        int condicaoPagamento = Util.ToInt32(conteudoCampo.Substring(2, 2));
                        switch (condicaoPagamento)
                        {
                            case 1:
                                transacao.CondicaoPagamentoTEF = CondicoesPagamentoTEF.AVista;
                                break;
                            case 2:
                                transacao.CondicaoPagamentoTEF = CondicoesPagamentoTEF.ParceladoEstabelecimento;
                                break;
                            case 3:
                                transacao.CondicaoPagamentoTEF = CondicoesPagamentoTEF.ParceladoAdministradora;
                                break;
                            default:
                                transacao.CondicaoPagamentoTEF = CondicoesPagamentoTEF.NaoIdentificado;
                                break;
                        }

                        break;
                    case TiposCamposCliSiTef.NumeroParcelas:
                        //Número de parcelas da transação a crédito (já considerando o caso esp. do SP e MG - 1 para débito e 2 ou mais para crédito)
                        transacao.NumeroParcelas = Util.ToInt32(conteudoCampo);
                        break;
                    case TiposCamposCliSiTef.ValorSaque:
                        if (transacao.TipoTransacao == TiposTransacaoCliSiTef.CorrespondenteBancario)
                        {
                            // For correspondent banking this field is change in cents, so 1234
                            // becomes 12.34. Otherwise it is stored as received.
                            transacao.ValorTrocoCorrespondenteBancario = Math.Round(Util.ToDouble(conteudoCampo) / 100D, 2);
                        }
                        else
                        {
                            transacao.ValorSaque = Util.ToDouble(conteudoCampo);
                        }

                        break;                                       
                    case TiposCamposCliSiTef.QuantidadeItens:
                        transacao.QuantidadeItens = Util.ToInt32(conteudoCampo);
                        break;
                    case TiposCamposCliSiTef.CasasDecimaisQntVendida:
                        // Both decimal counts go into static fields. They outlive this transaction
                        // and are read by the item handler in later ones.
                        qtdCasasDecimaisQuantidadeTicketCar = Util.ToInt32(conteudoCampo);
                        break;
                    case TiposCamposCliSiTef.CasasDecimaisPrecoUnitario:
                        qtdCasasDecimaisPrecoUnitarioTicketCar = Util.ToInt32(conteudoCampo);
                        break;
                    case TiposCamposCliSiTef.AutenticacaoCheque:
                        transacao.CodigoAutenticacaoCheque = conteudoCampo;
                        // The cheque authentication code is also shown to the operator straight
                        // away.
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(conteudoCampo, TiposMensagem.Mensagem);
                        break;
                    case TiposCamposCliSiTef.NomeInstituicao:
                        transacao.NomeInstituicao = conteudoCampo;
                        break;
                    case TiposCamposCliSiTef.CodigoEstabelecimento:
                        transacao.CodigoEstabelecimento = conteudoCampo;
                        break;                    
                    case TiposCamposCliSiTef.CartaoCombustivelValeCard:
                        transacao.CartaoCombustivel = true;
                        break;                    
                    case TiposCamposCliSiTef.NovoValorPagamento:
                        // Amount fields arrive in cents and overwrite the transaction amount, so
                        // 1234 becomes 12.34.
                        transacao.Valor = Math.Round(Util.ToDouble(conteudoCampo) / 100D, 2);
                        break;
                    case TiposCamposCliSiTef.ValorTotalComDesconto:
                        transacao.Valor = Math.Round(Util.ToDouble(conteudoCampo) / 100D, 2);
                        break;
                    case TiposCamposCliSiTef.CancelamentoTEF:
                        transacao.TipoTransacao = TiposTransacaoCliSiTef.Cancelamento;
                        break;
                    case TiposCamposCliSiTef.ValorTransacaoCancelada:
                        transacao.Valor = Math.Round(Util.ToDouble(conteudoCampo) / 100D, 2);
                        break;
                    case TiposCamposCliSiTef.PagamentoConta:
                        transacao.TipoOperacaoCorrespondenteBancario = TipoOperacaoCorrespondenteBancario.Pagamento;
                        break;
                    case TiposCamposCliSiTef.EstornoPagamentoConta:
                        transacao.TipoOperacaoCorrespondenteBancario = TipoOperacaoCorrespondenteBancario.Estorno;                        
                        //Incluir novo registro no array de conteúdo do correspondente bancário
                        cb = new TransacaoClisitefCorrespondenteBancario();
                        if (transacao.TransacoesCorrespondenteBancario == null)
                        {
                            transacao.TransacoesCorrespondenteBancario = new List<TransacaoClisitefCorrespondenteBancario>();
                        }
                        transacao.TransacoesCorrespondenteBancario.Add(cb);
                        break;
                    case TiposCamposCliSiTef.TipoDocumentoCorrespondenteBancario:
                        cb.TipoDocumentoCorrespondenteBancario = (TipoDocumentoPagamentoConta)Util.ToInt32(conteudoCampo);
                        break;
                    case TiposCamposCliSiTef.CodigoBarrasPagoCorrespondenteBancario:
                        cb.CodigoBarrasPagoCorrespondenteBancario = conteudoCampo;
                        break;
                    case TiposCamposCliSiTef.DataVencimentoDocumentoCorrespondenteBancario:                        
                        DateTime dtVenc;
                        // Dates that read as zero or that do not parse as ddMMyyyy are ignored.
                        if (Util.ToInt32(conteudoCampo) > 0 && DateTime.TryParseExact(conteudoCampo, "ddMMyyyy", null, System.Globalization.DateTimeStyles.None, out dtVenc))
                        {
                            cb.DataVencimentoDocumentoCorrespondenteBancario = dtVenc;
                        }
                        break;
                    case TiposCamposCliSiTef.DataContabilPagamentoCorrespondenteBancario:                        
                        DateTime dtContrapg;
                        if (Util.ToInt32(conteudoCampo) > 0 && DateTime.TryParseExact(conteudoCampo, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out dtContrapg))
                        {
                            transacao.DataContabilPagamentoCorrespondenteBancario = dtContrapg;
                        }
                        break;
                    case TiposCamposCliSiTef.ValorOriginalCorrespondenteBancario:
                        cb.ValorOriginalCorrespondenteBancario = Math.Round(Util.ToDouble(conteudoCampo) / 100D, 2);
                        break;
                    case TiposCamposCliSiTef.ValorDescontoCorrespondenteBancario:
                        cb.ValorDescontoCorrespondenteBancario = Math.Round(Util.ToDouble(conteudoCampo) / 100D, 2);
                        break;
                    case TiposCamposCliSiTef.ValorAcrescimoCorrespondenteBancario:
                        cb.ValorAcrescimoCorrespondenteBancario = Math.Round(Util.ToDouble(conteudoCampo) / 100D, 2);
                        break;
                    case TiposCamposCliSiTef.ValorPagoCorrespondenteBancario:
                        cb.ValorPagoCorrespondenteBancario = Math.Round(Util.ToDouble(conteudoCampo) / 100D, 2);
                        break;
                    case TiposCamposCliSiTef.NSUCorrespondenteBancario:
                        cb.NSUCorrespondenteBancario = conteudoCampo;
                        break;
                    case TiposCamposCliSiTef.NSUCorrespondenteBancarioOriginal:
                        cb.NSUCorrespondenteBancarioOriginal = conteudoCampo;
                        break;
                    case TiposCamposCliSiTef.NSUTransacaoCorrespondenteBancario:
                        cb.NSUTransacaoCorrespondenteBancario = conteudoCampo;
                        break;
                    case TiposCamposCliSiTef.NSUTransacaoCorrespondenteBancarioOriginal:
                        cb.NSUTransacaoCorrespondenteBancarioOriginal = conteudoCampo;
                        break;
                    case TiposCamposCliSiTef.NumeroDocumentoParaEstornoCorrespondenteBancario:
                        cb.NumeroDocumentoParaEstornoCorrespondenteBancario = conteudoCampo;
                        break;
                    case TiposCamposCliSiTef.ValorTotalTitulosPagosCorrespondenteBancario:
                        transacao.ValorTotalTitulosPagosCorrespondenteBancario = Math.Round(Util.ToDouble(conteudoCampo) / 100D, 2);
                        break;
                    case TiposCamposCliSiTef.IndiceDocumentoCorrespondenteBancario:
                        //Incluir novo registro no array de conteúdo do correspondente bancário
                        cb = new TransacaoClisitefCorrespondenteBancario();
                        cb.Indice = Util.ToInt32(conteudoCampo);
                        if (transacao.TransacoesCorrespondenteBancario == null)
                        {
                            transacao.TransacoesCorrespondenteBancario = new List<TransacaoClisitefCorrespondenteBancario>();
                        }
                        transacao.TransacoesCorrespondenteBancario.Add(cb);
                        break;
                    case TiposCamposCliSiTef.IndiceItem:
                        // The product list is created on the first index received.
                        if(Util.IsNullOrEmpty(transacao.ListaProdutosTicketCar))
                        {
                            transacao.ListaProdutosTicketCar = new List<ProdutoTicketCarSitef>();
                        }

                        // A new product is added only when the index is higher than the last one,
                        // so a repeated index adds no duplicate entry. The following description,
                        // host code, merchandise type and branch fields fill the last product.
                        if (transacao.ListaProdutosTicketCar.Count == 0 || transacao.ListaProdutosTicketCar.Last().Indice < Util.ToInt32(conteudoCampo))
                        {
                            transacao.ListaProdutosTicketCar.Add(new ProdutoTicketCarSitef() { Indice = Util.ToInt32(conteudoCampo) });
                        }
                        break;
                    case TiposCamposCliSiTef.DescricaoProduto:
                        if (Util.IsNullOrEmpty(transacao.ListaProdutosTicketCar) || transacao.ListaProdutosTicketCar.Last() == null)
                        {
                            return;
                        }
                        transacao.ListaProdutosTicketCar.Last().Descricao = conteudoCampo;
                        break;
                    case TiposCamposCliSiTef.CodigoProdutoHost:
                        if (transacao.ListaProdutosTicketCar.Last() == null)
                        {
                            return;
                        }
                        transacao.ListaProdutosTicketCar.Last().CodigoHost = conteudoCampo;
                        break;
                    case TiposCamposCliSiTef.TipoMercadoria:
                        if (transacao.ListaProdutosTicketCar.Last() == null)
                        {
                            return;
                        }
                        transacao.ListaProdutosTicketCar.Last().TipoMercadoria = conteudoCampo;
                        break;
                    case TiposCamposCliSiTef.Ramo:
                        if (transacao.ListaProdutosTicketCar.Last() == null)
                        {
                            return;
                        }
                        transacao.ListaProdutosTicketCar.Last().Ramo = conteudoCampo;
                        break;
                    case TiposCamposCliSiTef.TransacaoTicketCar:
                        transacao.TransacaoTicketCar = true;
                        break;
                    case TiposCamposCliSiTef.CorrespondenteBancario:
                        //Identificar que a transação será usada para o Correspondente Bancário
                        transacao.TipoTransacao = TiposTransacaoCliSiTef.CorrespondenteBancario;
                        break;
                }
            }
        }
                
        /// <summary>
        /// Inicializa os parâmetros necessários para o funcionamento da DLL que realiza chamadas para o SiTef.
        /// </summary>        
        public static ResultadoMetodo Inicializar(bool habilitarProgramaCieloPremia, bool utilizaTicketCar, bool utilizaValeCard)
        {            
            // Files are copied first, and the INI is edited only when copying reported no error.
            // The first error message becomes the failure result.
            string mensagemErro = string.Empty;
            mensagemErro = copiarArquivosNecessarios();
            if (Util.IsNullOrTrimEmpty(mensagemErro))
            {
                mensagemErro = editarArquivoINI(habilitarProgramaCieloPremia, utilizaTicketCar, utilizaValeCard);
            }

            if (!Util.IsNullOrTrimEmpty(mensagemErro))
            {
                return new ResultadoMetodo(false, mensagemErro);
            }
            else
            {
                return new ResultadoMetodo(true);
            }            
        }

        private static string copiarArquivosNecessarios()
        {
            // The source folder is relative, so it is resolved against the process's current
            // directory. The copies go to the executable's folder and to the system directory.
            string folderXML = @"..\Config";
            string folderRenlaZa = AppDomain.CurrentDomain.BaseDirectory;
            string folderSystem = System.Environment.SystemDirectory;

            //Copiar os arquivos .dll e .ini para a pasta do executável
            List<string> listaArquivos = new List<string>();
            listaArquivos.Add("CliSiTef32.dll");
            listaArquivos.Add("CliSiTef32I.dll");
            listaArquivos.Add("libseppemv.dll");
            listaArquivos.Add("libemv.dll");
            
            string folderArquivoBase = folderXML;

            // In development mode, a test subfolder replaces the source of the libraries when it
            // exists. The INI below still comes from the main folder.
            if (CacheDados.ModoDesenvolvimento && System.IO.Directory.Exists(System.IO.Path.Combine(folderXML, "clisitef para testes")))
            {
                folderArquivoBase = System.IO.Path.Combine(folderXML, "clisitef para testes");
            }

            foreach (string arquivo in listaArquivos)
            {
                // A library is required only when it is in neither the source folder nor the
                // executable's folder. When only the executable's copy exists, the copy attempt
                // below fails silently and that copy is used.
                if (!System.IO.File.Exists(folderArquivoBase + "\\" + arquivo) && !System.IO.File.Exists(folderRenlaZa + "\\" + arquivo))
                {                
                    return "O arquivo '" + arquivo.ToUpper() + "', necessário para o funcionamento correto do TEF, não foi encontrado";
                }

                #region Tratar arquivo CAIXA FÁCIL
                // Copy errors are swallowed for both destinations, so a locked or protected target
                // does not stop initialization.
                try
                {
                    string arquivoDestino = folderRenlaZa + "\\" + arquivo;

                    //Resetar as propriedades do arquivo, em caso de "Somente Leitura" (que estava ocorrendo em algumas máquinas)
                    if (System.IO.File.Exists(arquivoDestino))
                    {
                        System.IO.File.SetAttributes(arquivoDestino, System.IO.FileAttributes.Archive | System.IO.FileAttributes.Normal);
                    }

                    //Copiar o arquivo do XML para a pasta destino
                    System.IO.File.Copy(folderArquivoBase + "\\" + arquivo, arquivoDestino, true);
                }
                catch { }
                #endregion

                #region Tratar arquivo SYSTEM
                try
                {
                    string arquivoDestino = folderSystem + "\\" + arquivo;

                    //Resetar as propriedades do arquivo, em caso de "Somente Leitura" (que estava ocorrendo em algumas máquinas)
                    if (System.IO.File.Exists(arquivoDestino))
                    {
                        System.IO.File.SetAttributes(arquivoDestino, System.IO.FileAttributes.Archive | System.IO.FileAttributes.Normal);
                    }

                    //Copiar o arquivo do XML para a pasta destino
                    System.IO.File.Copy(folderArquivoBase + "\\" + arquivo, arquivoDestino, true);
                }
                catch { }
                #endregion
            }

            //Arquivo .ini necessário para CliSiTef
            string arquivoINI = "clisitef.ini";
            // The INI is copied only when the application folder has none or the source file is
            // newer. Changes written by editarArquivoINI therefore stay until the source changes.
            bool arquivoRenlaZaJaExiste = false;
            bool copiarArquivoSystem = false;

            if(System.IO.File.Exists(folderRenlaZa + "\\" + arquivoINI))
            {
                arquivoRenlaZaJaExiste = true;
            }

            if (System.IO.File.Exists(folderXML + "\\" + arquivoINI))
            {
                if (arquivoRenlaZaJaExiste)
                {
                    System.IO.FileInfo fileiCaixa = new System.IO.FileInfo(folderRenlaZa + "\\" + arquivoINI);
                    System.IO.FileInfo fileiTool = new System.IO.FileInfo(folderXML + "\\" + arquivoINI);

                    if (fileiTool.LastWriteTime > fileiCaixa.LastWriteTime)
                    {                        
                        copiarArquivoSystem = true;
                    }
                }
                else
                {                    
                    copiarArquivoSystem = true;
                }
            }
            else if(!arquivoRenlaZaJaExiste)
            {
                // An INI missing from both places is the only INI error reported.
                return "O arquivo '" + arquivoINI.ToUpper() + "', necessário para o funcionamento correto do TEF, não foi encontrado";
            }

            if(copiarArquivoSystem)
            { 
                #region Tratar arquivo CAIXA FÁCIL
                try
                {
                    string arquivoDestino = folderRenlaZa + "\\" + arquivoINI;

                    //Resetar as propriedades do arquivo, em caso de "Somente Leitura" (que estava ocorrendo em algumas máquinas)
                    if (System.IO.File.Exists(arquivoDestino))
                    {
                        System.IO.File.SetAttributes(arquivoDestino, System.IO.FileAttributes.Archive | System.IO.FileAttributes.Normal);
                    }

                    System.IO.File.Copy(folderXML + "\\" + arquivoINI, arquivoDestino, true);
                }
                catch { }
                #endregion

                #region Tratar arquivo SYSTEM
                try
                {
                    string arquivoDestino = folderSystem + "\\" + arquivoINI;

                    //Resetar as propriedades do arquivo, em caso de "Somente Leitura" (que estava ocorrendo em algumas máquinas)
                    if (System.IO.File.Exists(arquivoDestino))
                    {
                        System.IO.File.SetAttributes(arquivoDestino, System.IO.FileAttributes.Archive | System.IO.FileAttributes.Normal);
                    }

                    System.IO.File.Copy(folderXML + "\\" + arquivoINI, arquivoDestino, true);
                }
                catch { }
                #endregion
            }

            return string.Empty;
        }

        /// <summary>
        /// Rewrites clisitef.ini in the application folder to match the settings: the pinpad port,
        /// the list of enabled extra transactions, and the Accor and CTF network switches. Lines
        /// are read with any line ending and rebuilt with CRLF, and the file is written only when
        /// something changed.
        /// </summary>
        private static string editarArquivoINI(bool habilitarProgramaCieloPremia, bool utilizaTicketCar, bool utilizaValeCard)
        {
            string folderRenlaZa = AppDomain.CurrentDomain.BaseDirectory;            
            string arquivoINI = "clisitef.ini";

            if (!System.IO.File.Exists(folderRenlaZa + "\\" + arquivoINI))
            {
                return "Não foi encontrado o arquivo de configuração do TEF Dedicado.\r\nNão será possível realizar transações TEF.";                
            }
            
            // A port of 0 or less leaves the port line untouched.
            int portaPinpad = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SiTEF_PortaPinPad));

            // The residual TEF profile enables CTF only when its value is exactly s.
            bool habilitarTEF = (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SiTEF_HabilitarTEFResidual) == "s");
            
            // Line endings are normalised to line feeds before splitting, so CRLF, CR and LF files
            // are all read the same way.
            string[] arquivoIni = System.IO.File.ReadAllText(folderRenlaZa + "\\" + arquivoINI).Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            string novoArquivo = string.Empty;
            bool porta1Encontrada = false;
            bool salvarArquivo = false;
            bool porta1Corrigida = false;
            bool secaoTransacoesAtivasEncontrado = false;
            bool secaoGeralEncontrada = false;            
            bool secaoRedesEncontrada = false;
            bool habilitarRedeAccorCorrigida = false;
            bool habilitarRedeCTFCorrigida = false;

            foreach (string linha in arquivoIni)
            {
                string linhaTratada = linha;

                //Corrigir porta do pinpad conforme da configuração atual
                if (!porta1Corrigida && portaPinpad > 0)
                {
                    // After the [PinPadCompartilhado] header, the first line starting with porta=
                    // is checked once. A different value is rewritten with two digits, so 3 gives
                    // Porta=03.
                    if(linha.ToLower().Trim() == "[PinPadCompartilhado]".ToLower())
                    {
                        porta1Encontrada = true;
                    }
                    else if (porta1Encontrada && linha.ToLower().StartsWith("porta="))
                    {
                        porta1Corrigida = true;
                        string[] linhaSplit = linha.Split('=');
                        if (linhaSplit.Length == 2 && Util.ToInt32(linhaSplit[1]) != portaPinpad)
                        {
                            linhaTratada = "Porta=" + portaPinpad.ToString("00");
                            salvarArquivo = true;
                        }
                    }
                }


                if (!secaoTransacoesAtivasEncontrado)
                {                    
                    if(linha.ToLower().Trim() == "[Geral]".ToLower())
                    {
                        secaoGeralEncontrada = true;
                    }
                    else if(secaoGeralEncontrada)
                    {
                        // Only the first enabled-transactions line after [Geral] is edited. It
                        // adds or removes 3240, 3020 and 3323 according to the three flags.
                        if (linha.ToLower().StartsWith("transacoesadicionaishabilitadas") || linha.ToLower().StartsWith("transacoeshabilitadas"))
                        {
                            secaoTransacoesAtivasEncontrado = true;

                            //Rede Ticket = transação 3240
                            if (incluirOuRemoverTransacaoHabilitada(3240, utilizaTicketCar, ref linhaTratada))
                            {
                                salvarArquivo = true;
                            }
                            //VALE CARD = transação 3020
                            if (incluirOuRemoverTransacaoHabilitada(3020, utilizaValeCard, ref linhaTratada))
                            {
                                salvarArquivo = true;                                
                            }

                            //Programa de Cielo PREMIA = transação 3323
                            if (incluirOuRemoverTransacaoHabilitada(3323, habilitarProgramaCieloPremia, ref linhaTratada))
                            {
                                salvarArquivo = true;
                            }
                        }
                    }
                }

                // Once [Redes] has been seen, every later line is checked for the two switches.
                // The header line itself only sets the flag.
                if (secaoRedesEncontrada)
                {
                    if (linha.ToLower().StartsWith("habilitaredeaccor"))
                    {
                        habilitarRedeAccorCorrigida = true;
                        
                        // HabilitaRedeAccor follows the Ticket Car flag: 1 when it is used, 0
                        // otherwise.
                        string valorCerto = "0";
                        if (utilizaTicketCar)
                        {
                            valorCerto = "1";
                        }

                        if (linha.Substring(linha.IndexOf('=') + 1).Trim() != valorCerto)
                        {                            
                            linhaTratada = "HabilitaRedeAccor=" + valorCerto;
                            salvarArquivo = true;
                        }
                    }
                    else if (linha.ToLower().StartsWith("habilitaredectf"))
                    {
                        habilitarRedeCTFCorrigida = true;

                        // HabilitaRedeCTF follows the residual TEF profile in the same way.
                        string valorCerto = "0";
                        if (habilitarTEF)
                        {
                            valorCerto = "1";
                        }

                        if (linha.Substring(linha.IndexOf('=') + 1).Trim() != valorCerto)
                        {
                            linhaTratada = "HabilitaRedeCTF=" + valorCerto;
                            salvarArquivo = true;
                        }
                    }
                }
                else if (linha.ToLower().Trim() == "[Redes]".ToLower())
                {
                    secaoRedesEncontrada = true;
                }

                novoArquivo += linhaTratada + "\r\n";
            }

            // When there is no enabled-transactions line, one is inserted right after [Geral],
            // whose 7 characters are skipped, or appended with a new section. This happens only
            // when at least one transaction is enabled.
            if (!secaoTransacoesAtivasEncontrado)
            {                                
                List<string> transacoesHabilitar = new List<string>();                
                if (utilizaTicketCar)
                    transacoesHabilitar.Add("3240");
                if (utilizaValeCard)
                    transacoesHabilitar.Add("3020");                
                if (habilitarProgramaCieloPremia)
                    transacoesHabilitar.Add("3323"); 

                if (transacoesHabilitar.Count > 0)
                {
                    int posicaoSecaoGeral = novoArquivo.IndexOf("[Geral]");
                    if (posicaoSecaoGeral == -1)
                    {
                        novoArquivo += "\r\n\r\n[Geral]\r\nTransacoesAdicionaisHabilitadas=" + string.Join(";", transacoesHabilitar) + "\r\n";
                    }
                    else
                    {
                        novoArquivo = novoArquivo.Insert(posicaoSecaoGeral + 7, "\r\nTransacoesAdicionaisHabilitadas=" + string.Join(";", transacoesHabilitar)  + "\r\n");
                    }

                    salvarArquivo = true;
                }
            }

            // A missing Accor switch is added only when Ticket Car is used, and a missing CTF
            // switch only when TEF is enabled. Either is inserted after [Redes] or appended with a
            // new section.
            if (utilizaTicketCar && !habilitarRedeAccorCorrigida)
            {                
                int posicaoSecaoRedes = novoArquivo.IndexOf("[Redes]");
                if (posicaoSecaoRedes == -1)
                {
                    novoArquivo += "\r\n\r\n[Redes]\nHabilitaRedeAccor=1\r\n";                    
                }
                else
                {
                    novoArquivo = novoArquivo.Insert(posicaoSecaoRedes + 7, "\r\nHabilitaRedeAccor=1\r\n");
                }

                salvarArquivo = true;
            }

            if (habilitarTEF && !habilitarRedeCTFCorrigida)
            {
                int posicaoSecaoRedes = novoArquivo.IndexOf("[Redes]");
                if (posicaoSecaoRedes == -1)
                {
                    novoArquivo += "\r\n\r\n[Redes]\r\nHabilitaRedeCTF=1\r\n";
                }
                else
                {
                    novoArquivo = novoArquivo.Insert(posicaoSecaoRedes + 7, "\r\nHabilitaRedeCTF=1\r\n");
                }

                salvarArquivo = true;
            }
            
            if (salvarArquivo)
            {
                // The new text is written to clisitef.new, copied over the INI and deleted. The
                // INI is then copied to the system directory, with any error ignored.
                string arquivoTemp = "clisitef.new";
                if(System.IO.File.Exists(folderRenlaZa + "\\" + arquivoTemp))
                {
                    System.IO.File.Delete(folderRenlaZa + "\\" + arquivoTemp);
                }

                System.IO.File.WriteAllText(folderRenlaZa + "\\" + arquivoTemp, novoArquivo);
                System.IO.File.Copy(folderRenlaZa + "\\" + arquivoTemp, folderRenlaZa + "\\" + arquivoINI, true);
                System.IO.File.Delete(folderRenlaZa + "\\" + arquivoTemp);

                try
                {
                    System.IO.File.Copy(folderRenlaZa + "\\" + arquivoINI, System.Environment.SystemDirectory + "\\" + arquivoINI, true);
                }
                catch { }
            }

            return string.Empty;
        }

        /// <summary>
        /// Adds or removes one transaction number in a key=list line and reports whether the line
        /// changed. Splitting on = and ; makes each number a token. For example,
        /// TransacoesAdicionaisHabilitadas=3240;3323 with 3020 added becomes ...=3240;3323;3020,
        /// and removing 3240 gives ...=3323.
        /// </summary>
        private static bool incluirOuRemoverTransacaoHabilitada(int numTransacao, bool incluir, ref string linhaTransacoesHabilitadas)
        {
            string[] linhaTransacoesHabilitadasSplit = linhaTransacoesHabilitadas.Split(new char[] { '=', ';' },StringSplitOptions.RemoveEmptyEntries);
            bool transacaoExisteArquivo = false;
            bool linhaFoiAlterada = false;
            
            foreach (string transacaoAtual in linhaTransacoesHabilitadasSplit)
            {
                if (transacaoAtual.Trim() == numTransacao.ToString())
                {
                    transacaoExisteArquivo = true;
                    break;
                }
            }

            //Incluir a transação na linha de transações ativas
            if (incluir && !transacaoExisteArquivo)
            {
                linhaFoiAlterada = true;
                // A separator is added unless the line already ends with ; or =, so an empty list
                // becomes key=3020.
                if (!linhaTransacoesHabilitadas.EndsWith(";") && !linhaTransacoesHabilitadas.EndsWith("="))
                {
                    linhaTransacoesHabilitadas += ";";
                }

                linhaTransacoesHabilitadas += numTransacao;
            }
            else if (!incluir && transacaoExisteArquivo)
            {
                linhaFoiAlterada = true;
                // Removal first deletes the number with its trailing semicolon, then any remaining
                // bare occurrence of the number, such as one at the end of the line.
                linhaTransacoesHabilitadas = linhaTransacoesHabilitadas.Replace(numTransacao + ";", "").Replace(numTransacao + "", "");
            }

            return linhaFoiAlterada;
        }

        //Quantidade 
        private static double qtdCasasDecimaisQuantidadeTicketCar = 3;
        //Preco
        private static double qtdCasasDecimaisPrecoUnitarioTicketCar = 3;
        #endregion
    }
}
