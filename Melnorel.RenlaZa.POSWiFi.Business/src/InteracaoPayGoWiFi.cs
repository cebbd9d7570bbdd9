/*
 * Drives Wi-Fi payment terminals through the static PayGoWiFi calls. Every public method turns the
 * caller's one-based terminal number into the zero-based index those calls take, appends a null
 * character to each outgoing string, and passes the returned code to tratarRetornoMetodo. That
 * method is the one place where codes become results, log entries, screen messages and exceptions,
 * so blocking errors never reach callers as a plain false. IniciarComunicacao must run first; it
 * also sets the timeout used by prompts, menus and key waits. Sales and administrative operations
 * run as start, add parameters, execute, then read fields and receipt lines with PGW_EFT_GetInfo.
 * A per-terminal cache of the last displayed text is shared by the display, prompt, menu, sale and
 * disconnect methods so that repeated redraws are skipped.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Text;

namespace Melnorel.RenlaZa.POSWiFi.Business
{
    /// <summary>
    /// Implements the POS contract for Wi-Fi terminals. Two values persist between calls, the
    /// timeout and the display cache, and both are shared by every terminal that one instance
    /// serves.
    /// </summary>
    public class InteracaoPayGoWiFi : POS
    {
        /// <summary>
        /// Seconds passed as the timeout to PGW_GetData, PGW_ExecMenu and the default key wait. It
        /// stays 60 until IniciarComunicacao replaces it with its last argument, cast to a 16-bit
        /// value.
        /// </summary>
        private short timeOutSeconds = 60;
        /// <summary>
        /// Last text sent to each terminal's screen, keyed by one-based terminal number and stored
        /// as passed to PGW_Display, with accents removed and the trailing null added. Only
        /// ApresentarMensagemVisor creates the dictionary and adds entries. Other methods overwrite
        /// an existing entry with their own prompt or with an empty string, so the next display of
        /// a matching message is not skipped.
        /// </summary>
        Dictionary<int, string> ultimaMsgApresentadaVisor = null;

        /// <summary>
        /// Sets the two base-class properties that this class never changes afterwards:
        /// ImpressaoViaPOS off and TipoTEF as POSWiFi.
        /// </summary>
        public InteracaoPayGoWiFi()
        {
            ImpressaoViaPOS = false;
            TipoTEF = TiposTEF.POSWiFi;
        }

        /// <summary>
        /// Inicializa a comunicação com os terminais POS WiFi
        /// </summary>
        /// <param name="nomeEmpresa">Nome da empresa/aplicação, utilizada para sinalizar o inicializador</param>
        /// <param name="nomeVersaoAplicativo">Nome da versão da aplicação, utilizada para sinalizar o inicializador</param>
        /// <param name="primeiraPortaTCP">Primeira porta TCP para comunicação com os terminais</param>
        /// <param name="numeroTerminais">Número máximo de terminais possíveis</param>
        /// <returns>Sucesso?</returns>
        public override bool IniciarComunicacao(string nomeEmpresa, string nomeVersaoAplicativo, string pastaLogs, int primeiraPortaTCP, int numeroTerminais, int _timeOutSeconds)
        {
            // Each string gets a trailing null character, the convention every text sent to
            // PayGoWiFi follows in this class.
            string _nomeEmpresa = nomeEmpresa + '\0';
            string _nomeVersaoAplicativo = nomeVersaoAplicativo + '\0';
            string _pastaLogs = pastaLogs + '\0';
            // Port and terminal count are cast to UInt16, the type the call takes.
            UInt16 _primeiraPortaTCP = (UInt16)primeiraPortaTCP;
            UInt16 _numeroTerminais = (UInt16)numeroTerminais;
            Int16 retorno = 0;

            PayGoWiFi.PGW_Init(_nomeEmpresa, _nomeVersaoAplicativo, _pastaLogs, _primeiraPortaTCP, _numeroTerminais, ref retorno);
            // The timeout is stored even when PGW_Init reports a non-blocking code. Terminal
            // number 0 goes to tratarRetornoMetodo, so a failure is logged but no screen message
            // is attempted, because that method only displays for terminals above 0. A blocking
            // code still throws.
            timeOutSeconds = (Int16)_timeOutSeconds;
            return this.tratarRetornoMetodo(0, retorno) == TiposRetornoPayGo.OK;
        }

        /// <summary>
        /// Finaliza a comunicação com os terminais POS WiFi
        /// </summary>
        public override void EncerrarComunicacao()
        {
            // The result of PGW_End is not checked, so closing neither fails nor throws here.
            PayGoWiFi.PGW_End();
        }

        /// <summary>
        /// Verifica o status de comunicação do terminal POS WiFi físico
        /// </summary>
        /// <param name="numeroTerminal">Número do terminal POS WiFi</param>
        /// <param name="status">Status de conexão do terminal POS WiFi</param>
        /// <returns>Sucesso?</returns>
        public override bool VerificarStatusTerminal(int numeroTerminal, out StatusTerminal status)
        {
            // Callers number terminals from 1 and the native calls from 0, so terminal 3 becomes
            // index 2. The original number is still passed to tratarRetornoMetodo for logs and
            // messages, and the same conversion opens every terminal method below.
            UInt16 _numeroTerminal = (UInt16)(numeroTerminal - 1);
            Int16 retornoStatus = 0;
            byte[] macAddress = new byte[20];
            byte[] serialNumber = new byte[50];
            short retorno = 0;

            // Stays Desconectado unless the call returns OK; blocking codes throw before the cast
            // is reached.
            status = StatusTerminal.Desconectado;

            PayGoWiFi.PGW_CheckStatus(_numeroTerminal, ref retornoStatus, macAddress, serialNumber, ref retorno);
            TiposRetornoPayGo ret = tratarRetornoMetodo(numeroTerminal, retorno);
            // The native status value is cast straight to StatusTerminal, so the enum's numbers
            // must match the ones the call reports.
            if (ret == TiposRetornoPayGo.OK)
                status = (StatusTerminal)retornoStatus;
            return ret == TiposRetornoPayGo.OK;
        }

        /// <summary>
        /// Dispara um determinado alerta sonoro no terminal de pagamento POS WiFi
        /// </summary>
        /// <param name="numeroTerminal">Número do terminal POS WiFi</param>
        /// <param name="tipoAlerta">Tipo do alerta sonoro a ser disparado</param>
        /// <returns>Sucesso?</returns>
        public override bool DispararAlertaSonoro(int numeroTerminal, TiposAlertaSonoro tipoAlerta)
        {
            UInt16 _numeroTerminal = (UInt16)(numeroTerminal - 1);
            // The enum value itself is sent as the beep type, so the TiposAlertaSonoro numbering
            // is what the terminal receives.
            Int16 _tipoAlerta = (Int16)tipoAlerta;
            Int16 retorno = 0;

            PayGoWiFi.PGW_Beep(_numeroTerminal, _tipoAlerta, ref retorno);
            TiposRetornoPayGo ret = tratarRetornoMetodo(numeroTerminal, retorno);

            return ret == TiposRetornoPayGo.OK;
        }

        /// <summary>
        /// Same prompt with no initial value, so the buffer starts as null characters only.
        /// </summary>
        public override bool SolicitarEntradaDadoTerminal(int numeroTerminal, string mensagem, string formato, int numMinimoDigitos, int numMaximoDigitos, bool alfaNumerico, bool mascararCaracteres, out string dadoDigitado)
        {
            return this.SolicitarEntradaDadoTerminal(numeroTerminal, mensagem, formato, numMinimoDigitos, numMaximoDigitos, alfaNumerico, mascararCaracteres, out dadoDigitado, null);
        }

        /// <summary>
        /// Shows mensagem as a prompt and reads the typed value from a byte buffer that PGW_GetData
        /// fills in place.
        /// </summary>
        public override bool SolicitarEntradaDadoTerminal(int numeroTerminal, string mensagem, string formato, int numMinimoDigitos, int numMaximoDigitos, bool alfaNumerico, bool mascararCaracteres, out string dadoDigitado, string valorInicial)
        {
            UInt16 _numeroTerminal = (UInt16)(numeroTerminal - 1);
            string _mensagem = Util.RemoverAcentos(mensagem) + '\0';
            string _formato = (formato ?? string.Empty) + '\0';
            // Buffer length is the largest of numMaximoDigitos, the format length and 1. A
            // five-character format with a 4-digit maximum gives 5 bytes, and a zero maximum with
            // no format still gives 1.
            int tamanhoBufferRetorno = numMaximoDigitos;
            if (formato != null)
                if (formato.Length > tamanhoBufferRetorno)
                    tamanhoBufferRetorno = formato.Length;
            if (tamanhoBufferRetorno < 1)
                tamanhoBufferRetorno = 1;
            if (valorInicial == null)
                valorInicial = string.Empty;

            // The initial value is padded with null characters up to the buffer length and encoded
            // with the system code page. PadRight never shortens, so an initial value longer than
            // the buffer makes the buffer as long as that value.
            byte[] _dadoRetorno = Encoding.Default.GetBytes(valorInicial.PadRight(tamanhoBufferRetorno, '\0'));
            UInt16 _numMinDigitos = (UInt16)numMinimoDigitos;
            UInt16 _numMaxDigitos = (UInt16)numMaximoDigitos;
            // Reading order is never inverted by this class.
            bool _inverterOrdemLeitura = false;
            bool _teclasAlfaNumericas = alfaNumerico;
            bool _mascararCaracteres = mascararCaracteres;
            UInt16 timeOut = (UInt16)this.timeOutSeconds;
            Int16 retorno = 0;

            dadoDigitado = string.Empty;

            // Only an existing entry is overwritten with the prompt text. A later
            // ApresentarMensagemVisor with the text that was on screen before this prompt is
            // therefore drawn again instead of being skipped.
            if (ultimaMsgApresentadaVisor != null && ultimaMsgApresentadaVisor.ContainsKey(numeroTerminal))
                ultimaMsgApresentadaVisor[numeroTerminal] = _mensagem;

            PayGoWiFi.PGW_GetData(_numeroTerminal, _mensagem, _formato, _numMinDigitos, _numMaxDigitos, _inverterOrdemLeitura, _teclasAlfaNumericas, _mascararCaracteres, timeOut, _dadoRetorno, ref retorno);
            TiposRetornoPayGo ret = this.tratarRetornoMetodo(numeroTerminal, retorno);
            // Trailing nulls and spaces are cut from the decoded buffer. A timeout or cancellation
            // leaves dadoDigitado empty and returns false, and blocking codes throw.
            if (ret == TiposRetornoPayGo.OK)
                dadoDigitado = Encoding.Default.GetString(_dadoRetorno).TrimEnd(new char[] { '\0', ' ' });

            return ret == TiposRetornoPayGo.OK;
        }

        /// <summary>
        /// Método que apresenta um determinado menu para seleção no terminal POS WiFi conectado
        /// </summary>
        /// <param name="numeroTerminal">Número do terminal POS WiFi</param>
        /// <param name="tituloMenu">Título do menu</param>
        /// <param name="opcoesMenu">Opções do menu</param>
        /// <param name="indiceOpcaoSelecionada">Índice da opção selecionada pelo usuário</param>
        /// <returns>Sucesso?</returns>
        public override bool SolicitarSelecaoOpcaoMenu(int numeroTerminal, string tituloMenu, List<string> opcoesMenu, out int indiceOpcaoSelecionada)
        {
            // The default form shows both the cancel message and the timeout message.
            return this.SolicitarSelecaoOpcaoMenu(numeroTerminal, tituloMenu, opcoesMenu, out indiceOpcaoSelecionada, true, true);
        }

        /// <summary>
        /// Método que apresenta um determinado menu para seleção no terminal POS WiFi conectado
        /// </summary>
        /// <param name="numeroTerminal">Número do terminal POS WiFi</param>
        /// <param name="tituloMenu">Título do menu</param>
        /// <param name="opcoesMenu">Opções do menu</param>
        /// <param name="indiceOpcaoSelecionada">Índice da opção selecionada pelo usuário</param>
        /// <param name="apresentarMensagemOperacaoCancelada">Apresentar mensagem de operação cancelada</param>
        /// <param name="apresentarMensagemTempoExcedido">Apresentar mensagem de tempo excedido</param>
        /// <returns>Sucesso?</returns>
        public override bool SolicitarSelecaoOpcaoMenu(int numeroTerminal, string tituloMenu, List<string> opcoesMenu, out int indiceOpcaoSelecionada, bool apresentarMensagemOperacaoCancelada, bool apresentarMensagemTempoExcedido)
        {
            UInt16 _numeroTerminal = (UInt16)(numeroTerminal - 1);
            Int16 retornoIniciaMenu = 0;
            UInt16 _timeout = (UInt16)timeOutSeconds;
            // The title goes through SubstringEx with 20 and each option text with 18. Accents are
            // then removed and a null terminator is added.
            string _tituloMenu = Util.RemoverAcentos(Util.SubstringEx(tituloMenu, 20)) + '\0';
            indiceOpcaoSelecionada = -1;

            // The menu is built in three steps: PGW_StartMenu, one PGW_AddMenuOption per option,
            // then PGW_ExecMenu. Any step that does not return OK ends the method before the menu
            // is executed.
            PayGoWiFi.PGW_StartMenu(_numeroTerminal, ref retornoIniciaMenu);
            TiposRetornoPayGo ret = this.tratarRetornoMetodo(numeroTerminal, retornoIniciaMenu);
            if (ret != TiposRetornoPayGo.OK)
                return false;

            int contadorOpcoes = 0;
            // A null opcoesMenu throws at the foreach, and an empty list executes a menu with no
            // options. The counter reaches 20 right after the twentieth option is added and the
            // loop stops, so a 25-item list shows only its first twenty items.
            foreach (string opcao in opcoesMenu)
            {
                string _opcao = Util.RemoverAcentos(Util.SubstringEx(opcao, 18)) + '\0';
                PayGoWiFi.PGW_AddMenuOption(_numeroTerminal, _opcao, ref retornoIniciaMenu);
                ret = this.tratarRetornoMetodo(numeroTerminal, retornoIniciaMenu);
                if (ret != TiposRetornoPayGo.OK)
                    return false;
                contadorOpcoes++;
                if (contadorOpcoes >= 20)
                    break;
            }

            // Stores the title as the screen text of an existing cache entry, for the same reason
            // as with data prompts.
            if (ultimaMsgApresentadaVisor != null && ultimaMsgApresentadaVisor.ContainsKey(numeroTerminal))
                ultimaMsgApresentadaVisor[numeroTerminal] = _tituloMenu;

            UInt16 opcaoSelecionada = 0;
            PayGoWiFi.PGW_ExecMenu(_numeroTerminal, _tituloMenu, _timeout, ref opcaoSelecionada, ref retornoIniciaMenu);
            // ExecMenu uses the caller's flags for the timeout and cancel messages and always
            // shows internal errors. On OK the value the terminal reports is returned unchanged;
            // otherwise the index stays -1.
            ret = this.tratarRetornoMetodo(numeroTerminal, retornoIniciaMenu, apresentarMensagemTempoExcedido, true, false, apresentarMensagemOperacaoCancelada);
            if (ret == TiposRetornoPayGo.OK)
                indiceOpcaoSelecionada = opcaoSelecionada;

            return ret == TiposRetornoPayGo.OK;
        }

        /// <summary>
        /// Executa uma transação de TEF para pagamento dos valores da pré venda, com pagamento em cartão de crédito ou débito
        /// </summary>
        /// <param name="numeroTerminal">Número do terminal POS WiFi</param>
        /// <param name="preVendaTEF">Pré venda de TEF</param>
        /// <param name="dadosTransacao">Dados retornados da transação de TEF para impresão</param>
        /// <param name="transacaoCliSiTef">Dados da transação CliSiTef que devem ser armazenados após a geração da VD/Gerencial, caso a transação tenha sido confirmada</param>
        /// <param name="canceladoPeloUsuario">Indica se o usuário cancelou a transação durante a digitação de algum campo (cartão/senha)</param>
        /// <returns>Sucesso?</returns>
        public override bool ExecutarTransacaoPagamentoTEF(int numeroTerminal, PreVendaTEF preVendaTEF, out TransacaoTEFDiscado dadosTransacao, out TransacaoCliSiTef transacaoCliSiTef, out bool canceladoPeloUsuario)
        {
            canceladoPeloUsuario = false;
            Int16 VENDA = 1;
            Int16 retorno = 0;
            UInt16 _numeroTerminal = (UInt16)(numeroTerminal - 1);
            // dadosTransacao is always a fresh object and transacaoCliSiTef is always null, since
            // this class keeps no CliSiTef data.
            dadosTransacao = new TransacaoTEFDiscado();
            transacaoCliSiTef = null;

            // A sale runs as PGW_EFT_Start with operation 1, two PGW_EFT_AddParam calls,
            // PGW_EFT_Exec and then PGW_EFT_GetInfo reads. Each step runs only after the previous
            // one returned OK.
            PayGoWiFi.PGW_EFT_Start(_numeroTerminal, VENDA, ref retorno);
            TiposRetornoPayGo ret = this.tratarRetornoMetodo(numeroTerminal, retorno);
            if (ret != TiposRetornoPayGo.OK)
                return false;

            // The amount goes as whole cents in text. A total of 12.34 becomes 1234 after the
            // multiplication, the rounding to two places absorbs any fractional error in the
            // product, and "1234" is sent with a null terminator. Parameter 6 carries this amount
            // and parameter 7 the currency code string.
            string valorTransacao = Math.Round((preVendaTEF.ValorTotal * 100), 2).ToString() + '\0';
            string codigoMoedaPatrao = "986" + '\0';

            PayGoWiFi.PGW_EFT_AddParam(_numeroTerminal, 6, valorTransacao, ref retorno);
            ret = this.tratarRetornoMetodo(numeroTerminal, retorno);
            if (ret != TiposRetornoPayGo.OK)
                return false;
            PayGoWiFi.PGW_EFT_AddParam(_numeroTerminal, 7, codigoMoedaPatrao, ref retorno);
            ret = this.tratarRetornoMetodo(numeroTerminal, retorno);
            if (ret != TiposRetornoPayGo.OK)
                return false;

            // Clearing an existing cache entry makes the next ApresentarMensagemVisor redraw even
            // a message equal to the previous one.
            if (ultimaMsgApresentadaVisor != null && ultimaMsgApresentadaVisor.ContainsKey(numeroTerminal))
                ultimaMsgApresentadaVisor[numeroTerminal] = "";

            this.GerarLog("Iniciando transação TEF", numeroTerminal);
            PayGoWiFi.PGW_EFT_Exec(_numeroTerminal, ref retorno);
            ret = this.tratarRetornoMetodo(numeroTerminal, retorno);

            // Blocking codes have already thrown inside tratarRetornoMetodo, so this branch sees
            // only cancellation, timeout, missing data or -10. Cancellation sets the flag. -10 is
            // mapped there with no log and no screen message, so here the error code field is
            // read, logged and shown until a key is pressed. Every other case returns false after
            // whatever message tratarRetornoMetodo showed.
            if (ret != TiposRetornoPayGo.OK)
            {
                if (ret == TiposRetornoPayGo.Cancelado)
                {
                    canceladoPeloUsuario = true;
                    return false;
                }
                else if (retorno == -10)
                {
                    //Transação com erro
                    string cod;
                    if (!this.obterDadoTransacaoTEF(numeroTerminal, CamposTransacaoTEF.CodigoErro, out cod))
                        return false;
                    this.GerarLog("Transação TEF sem sucesso, código: " + cod, numeroTerminal);
                    this.ApresentarMensagemVisor(numeroTerminal, "Transação não foi\raprovada. Cód " + cod,
                        TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Alerta);
                }

                return false;
            }

            this.GerarLog("Transação TEF finalizada", numeroTerminal);
            // From here the transaction has run, but an authorization code that is blank or cannot
            // be read still counts as not approved and ends the method with false.
            string cao;
            if (!this.obterDadoTransacaoTEF(numeroTerminal, CamposTransacaoTEF.CodigoAutorizacao, out cao))
                return false;
            dadosTransacao.CodigoAutorizacao = cao;
            if (Util.IsNullOrTrimEmpty(dadosTransacao.CodigoAutorizacao))
            {
                //Não obteve código de autorização
                this.GerarLog("Transação TEF NÃO aprovada", numeroTerminal);
                return false;
            }

            // Approval is recorded before the remaining fields are read. Later steps can still
            // return false, and dadosTransacao then holds what was filled so far, Autorizada
            // included.
            dadosTransacao.Autorizada = true;
            this.GerarLog("Transação TEF aprovada", numeroTerminal);
            this.ApresentarMensagemVisor(numeroTerminal, "Obtendo dados TEF...",
                          TiposMensagemVisor.NaoAguardar, TiposAlertaSonoro.Nenhum);

            // Optional fields follow: one that cannot be read or comes back blank leaves its
            // property at the default.
            if (this.obterDadoTransacaoTEF(numeroTerminal, CamposTransacaoTEF.NomeCartao, out cao))
                if (!Util.IsNullOrTrimEmpty(cao))
                    dadosTransacao.NomeCartao = cao;
            if (this.obterDadoTransacaoTEF(numeroTerminal, CamposTransacaoTEF.RedeAdquirente, out cao))
                if (!Util.IsNullOrTrimEmpty(cao))
                    dadosTransacao.NomeRede = cao;
            if (this.obterDadoTransacaoTEF(numeroTerminal, CamposTransacaoTEF.TipoCartao, out cao))
                if (!Util.IsNullOrTrimEmpty(cao))
                {
                    // Card type 1 is debit and 2 is credit. Any other number, such as 3, becomes
                    // CreditoADebito.
                    int tipoCartao = Util.ToInt32(cao);
                    if (tipoCartao == 1)
                        dadosTransacao.TipoPagamentoTEF = TiposPagamentoTEF.Debito;
                    else if (tipoCartao == 2)
                        dadosTransacao.TipoPagamentoTEF = TiposPagamentoTEF.Credito;
                    else
                        dadosTransacao.TipoPagamentoTEF = TiposPagamentoTEF.CreditoADebito;
                }
            if (this.obterDadoTransacaoTEF(numeroTerminal, CamposTransacaoTEF.TipoFinanciamento, out cao))
                if (!Util.IsNullOrTrimEmpty(cao))
                {
                    // Financing types 1 to 3 map to the three AVista conditions in that order, and
                    // any other value becomes ALojista.
                    int tipoFinanciamento = Util.ToInt32(cao);
                    if (tipoFinanciamento == 1)
                        dadosTransacao.CondicaoPagamentoTEF = CondicoesPagamentoTEF.AVista;
                    else if (tipoFinanciamento == 2)
                        dadosTransacao.CondicaoPagamentoTEF = CondicoesPagamentoTEF.AVistaComJurosComprador;
                    else if (tipoFinanciamento == 3)
                        dadosTransacao.CondicaoPagamentoTEF = CondicoesPagamentoTEF.AVistaComJurosEstabelecimento;
                    else
                        dadosTransacao.CondicaoPagamentoTEF = CondicoesPagamentoTEF.ALojista;
                }

            if (this.obterDadoTransacaoTEF(numeroTerminal, CamposTransacaoTEF.Mensagem, out cao))
                if (!Util.IsNullOrTrimEmpty(cao))
                {
                    // The same text goes to both the customer message and the operator message.
                    dadosTransacao.MensagemCliente = cao;
                    dadosTransacao.MensagemOperador = cao;
                }

            // The read result is ignored. If the read fails cao is empty, the parse below fails
            // and the method ends with a log entry. The expected text is twelve digits: two-digit
            // year, month, day, hours, minutes and seconds.
            this.obterDadoTransacaoTEF(numeroTerminal, CamposTransacaoTEF.DataHoraTransacao, out cao);
            DateTime dataHoraTransacaoTEF;
            if (!DateTime.TryParseExact(cao, "yyMMddHHmmss", null, System.Globalization.DateTimeStyles.NoCurrentDateDefault, out dataHoraTransacaoTEF))
            {
                //Erro na conversão da data/hora
                this.GerarLog("ERRO na conversão da data/hora da transação TEF: " + cao, numeroTerminal);
                return false;
            }

            // Data keeps only the calendar day, while Hora keeps the full parsed date and time.
            dadosTransacao.Data = dataHoraTransacaoTEF.Date;
            dadosTransacao.Hora = dataHoraTransacaoTEF;

            // NSUHost is mandatory: a field that cannot be read ends the sale with false, but a
            // blank one is accepted.
            if (!this.obterDadoTransacaoTEF(numeroTerminal, CamposTransacaoTEF.NSUHost, out cao))
                return false;
            dadosTransacao.NSUTransacao = cao;

            // The final amount comes back in cents, so "1234" divided by 100 and rounded gives
            // 12.34. A blank or unreadable field keeps the default value, and the installment
            // count follows the same pattern.
            this.obterDadoTransacaoTEF(numeroTerminal, CamposTransacaoTEF.ValorFinalOperacao, out cao);
            if (!Util.IsNullOrTrimEmpty(cao))
                dadosTransacao.Valor = Math.Round(Util.ToDouble(cao) / 100, 2);
            this.obterDadoTransacaoTEF(numeroTerminal, CamposTransacaoTEF.NumeroParcelas, out cao);
            if (!Util.IsNullOrTrimEmpty(cao))
                dadosTransacao.NumeroParcelas = Util.ToInt32(cao);

            // The receipt is mandatory. Its lines are stored as the single receipt copy, and
            // failing to read them makes the whole sale return false.
            dadosTransacao.TipoTransacao = TiposTransacaoTEFDiscado.Venda;
            List<string> linhasTextoComprovanteTEF;
            if (!this.obterTextoComprovanteTEF(numeroTerminal, out linhasTextoComprovanteTEF))
                return false;
            dadosTransacao.LinhasComprovanteViaUnica = linhasTextoComprovanteTEF;

            return true;
        }

        /// <summary>
        /// Reads the receipt one line per call. Field ids start at 3000 and rise by one per line,
        /// each read into a 48-byte buffer, until the terminal answers -6 for a missing field,
        /// which ends the list normally. A receipt with no lines therefore gives an empty list and
        /// true. Any other non-OK code shows an error screen with a three-second wait and returns
        /// false, and blocking codes throw.
        /// </summary>
        private bool obterTextoComprovanteTEF(int numeroTerminal, out List<string> linhasTextoComprovanteTEF)
        {
            UInt16 _numeroTerminal = (UInt16)(numeroTerminal - 1);
            Int16 retorno = -1;
            linhasTextoComprovanteTEF = new List<string>();
            int i = 0;

            bool houveErro = false;
            while (true)
            {
                byte[] dadoRetorno = new byte[48];
                PayGoWiFi.PGW_EFT_GetInfo(_numeroTerminal, (Int16)(3000 + (i++)), 48, dadoRetorno, ref retorno);
                TiposRetornoPayGo ret = this.tratarRetornoMetodo(numeroTerminal, retorno);
                if (ret == TiposRetornoPayGo.NaoExisteDadoSolicitado)
                {
                    break;
                }
                else if (ret != TiposRetornoPayGo.OK)
                {
                    houveErro = true;
                    break;
                }
                // new char[1] holds a single null character, so only trailing nulls are cut and
                // spaces are kept.
                string linhaTextoComprovanteTEF = Encoding.Default.GetString(dadoRetorno).TrimEnd(new char[1]);
                linhasTextoComprovanteTEF.Add(linhaTextoComprovanteTEF);
            }

            if (houveErro)
            {
                this.ApresentarMensagemVisor(numeroTerminal, "Erro lendo dados TEF",
                        TiposMensagemVisor.AguardarTempoVisualizacao, TiposAlertaSonoro.Erro);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads one transaction field into a fixed 50-byte buffer, decodes it with the system code
        /// page and trims trailing nulls. On any non-OK result dado stays empty and false is
        /// returned. A missing field (-6) produces no log and no message, so callers that ignore
        /// the result simply get an empty string.
        /// </summary>
        private bool obterDadoTransacaoTEF(int numeroTerminal, CamposTransacaoTEF campo, out string dado)
        {
            dado = string.Empty;
            UInt16 _numeroTerminal = (UInt16)(numeroTerminal - 1);
            UInt16 tamanhoDadoRetorno = 0;
            Int16 _campo = (Int16)campo;
            tamanhoDadoRetorno = 50;


            byte[] dadoRetorno = new byte[tamanhoDadoRetorno];
            Int16 retorno = -1;

            // With extra logging on, the numeric field id is logged before every read.
            if (this.GerarLogsAdicionais)
                this.GerarLog(string.Format("Obtendo dado TEF ({0})", _campo), numeroTerminal);
            PayGoWiFi.PGW_EFT_GetInfo(_numeroTerminal, _campo, tamanhoDadoRetorno, dadoRetorno, ref retorno);
            TiposRetornoPayGo ret = this.tratarRetornoMetodo(numeroTerminal, retorno);
            if (ret != TiposRetornoPayGo.OK)
                return false;

            dado = Encoding.Default.GetString(dadoRetorno).TrimEnd(new char[1]);

            return true;
        }

        /// <summary>
        /// Método que desconecta o terminal POS WiFi
        /// </summary>
        /// <param name="numeroTerminal">Número do terminal POS WiFi</param>
        /// <returns>Sucesso?</returns>
        public override bool DesconectarTerminal(int numeroTerminal)
        {
            // Clearing the cache entry makes the next message for this terminal be drawn even if
            // it equals the last one shown.
            if (ultimaMsgApresentadaVisor != null && ultimaMsgApresentadaVisor.ContainsKey(numeroTerminal))
                ultimaMsgApresentadaVisor[numeroTerminal] = "";
            UInt16 _numeroTerminal = (UInt16)(numeroTerminal - 1);
            Int16 retorno = 0;
            PayGoWiFi.PGW_Disconnect(_numeroTerminal, ref retorno);
            TiposRetornoPayGo ret = this.tratarRetornoMetodo(numeroTerminal, retorno);
            return ret == TiposRetornoPayGo.OK;
        }

        /// <summary>
        /// Método que exibe uma determinada mensagem no visor do terminal POS WiFi
        /// </summary>
        /// <param name="numeroTerminal">Número do terminal POS WiFi</param>
        /// <param name="mensagem">Mensagem que deve ser exibida no visor do terminal POS WiFi</param>
        /// <param name="tipoMensagemVisor">Tipo da mensagem a ser exibida no visor do terminal POS WiFi</param>
        /// <returns>Sucesso?</returns>
        public override bool ApresentarMensagemVisor(int numeroTerminal, string mensagem, TiposMensagemVisor tipoMensagemVisor, TiposAlertaSonoro tipoAlertaSonoro)
        {
            // The pressed key is discarded, and error handling for the display runs normally.
            Int16 teclaPressionada;
            return this.ApresentarMensagemVisor(numeroTerminal, mensagem, tipoMensagemVisor, out teclaPressionada, false, tipoAlertaSonoro);
        }

        /// <summary>
        /// Método que exibe uma determinada mensagem no visor do terminal POS WiFi
        /// </summary>
        /// <param name="numeroTerminal">Número do terminal POS WiFi</param>
        /// <param name="mensagem">Mensagem que deve ser exibida no visor do terminal POS WiFi</param>
        /// <param name="tipoMensagemVisor">Tipo da mensagem a ser exibida no visor do terminal POS WiFi</param>
        /// <returns>Sucesso?</returns>
        public override bool ApresentarMensagemVisor(int numeroTerminal, string mensagem, TiposMensagemVisor tipoMensagemVisor, out Int16 teclaPressionada, TiposAlertaSonoro tipoAlertaSonoro)
        {
            return this.ApresentarMensagemVisor(numeroTerminal, mensagem, tipoMensagemVisor, out teclaPressionada, false, tipoAlertaSonoro);
        }

        /// <summary>
        /// Método que exibe uma determinada mensagem no visor do terminal POS WiFi e solicita uma resposta "Sim" ou "Não"
        /// </summary>
        /// <param name="numeroTerminal">Número do terminal POS WiFi</param>
        /// <param name="mensagem">Mensagem que deve ser exibida no visor do terminal POS WiFi</param>
        /// <param name="tipoMensagemVisor">Tipo da mensagem a ser exibida no visor do terminal POS WiFi</param>
        /// <returns>Sucesso?</returns>
        public override bool ApresentarMensagemVisorSimNao(int numeroTerminal, string mensagem, TiposMensagemVisor tipoMensagemVisor, TiposAlertaSonoro tipoAlertaSonoro, out RespostaSimNao resposta)
        {
            // Starts as Nao, so a failure or any key other than the one checked below answers Nao.
            resposta = RespostaSimNao.Nao;
            Int16 idTeclaPressionada;
            bool retorno = this.ApresentarMensagemVisor(numeroTerminal, mensagem, tipoMensagemVisor, out idTeclaPressionada, false, tipoAlertaSonoro);
            if (idTeclaPressionada == 13) // Tecla verde pressionada
                resposta = RespostaSimNao.Sim;
            return retorno;
        }

        /// <summary>
        /// Método que exibe uma determinada mensagem no visor do terminal POS WiFi
        /// </summary>
        /// <param name="numeroTerminal">Número do terminal POS WiFi</param>
        /// <param name="mensagem">Mensagem que deve ser exibida no visor do terminal POS WiFi</param>
        /// <param name="tipoMensagemVisor">Tipo da mensagem a ser exibida no visor do terminal POS WiFi</param>
        /// <param name="teclaPressionada">Tecla pressionada pelo usuário</param>
        /// <param name="apresentandoMsgErroComando">Indica se já está apresentando uma mensagem de erro de um comando anterior, para não repeti-lo caso tenha ocorrido erro novamente (evitar recurssão infinita)</param>
        /// <param name="tipoAlertaSonoro">Tipo de alerta sonoro (se houver) a ser emitido na apresentação da mensagem</param>
        /// <returns>Sucesso?</returns>
        public override bool ApresentarMensagemVisor(int numeroTerminal, string mensagem, TiposMensagemVisor tipoMensagemVisor, out Int16 teclaPressionada, bool apresentandoMsgErroComando, TiposAlertaSonoro tipoAlertaSonoro)
        {
            // -1 means no key was read, and it stays so when the message needs no key wait.
            teclaPressionada = -1;

            UInt16 _numeroTerminal = (UInt16)(numeroTerminal - 1);
            // métodos de apresentar no visor devem solicitar que a mensagem aparece de forma contínua, 
            // para não haver necessidade de dividir em partes de 20 caracteres a mensagem a ser apresentada
            if (tipoMensagemVisor == TiposMensagemVisor.AguardarPressionamentoTecla)
                mensagem += "\r" + ("*".PadLeft(20));
            string _mensagem = Util.RemoverAcentos(mensagem) + '\0';

            // The dictionary is created on the first display. A text identical to the one cached
            // for this terminal returns true at once: nothing is sent, no beep sounds and no key
            // is awaited.
            if (ultimaMsgApresentadaVisor == null)
                ultimaMsgApresentadaVisor = new Dictionary<int, string>();
            else if (ultimaMsgApresentadaVisor.ContainsKey(numeroTerminal))
                if (ultimaMsgApresentadaVisor[numeroTerminal] == _mensagem)
                    return true;

            // The beep goes out before the text is drawn, and its result does not affect the
            // return value.
            if (tipoAlertaSonoro != TiposAlertaSonoro.Nenhum)
            {
                if (apresentandoMsgErroComando)
                {
                    Int16 retornoAlerta = 0;
                    PayGoWiFi.PGW_Beep(_numeroTerminal, (Int16)tipoAlertaSonoro, ref retornoAlerta);
                    this.tratarRetornoMetodo(numeroTerminal, retornoAlerta, true, true, true, true);
                }
                else
                    this.DispararAlertaSonoro(numeroTerminal, tipoAlertaSonoro);
            }

            Int16 retorno = 0;
            PayGoWiFi.PGW_Display(_numeroTerminal, _mensagem, ref retorno);
            // apresentandoMsgErroComando is passed on so that, when this display is itself showing
            // an error, a failure here is logged but not displayed again. This keeps the error
            // handler from calling back into this method without end.
            TiposRetornoPayGo ret = this.tratarRetornoMetodo(numeroTerminal, retorno, true, true, apresentandoMsgErroComando, true);
            if (ret != TiposRetornoPayGo.OK)
                return false;

            // The cache is updated only after a successful display, so a failed display is tried
            // again on the next call with the same text.
            if (ultimaMsgApresentadaVisor.ContainsKey(numeroTerminal))
                ultimaMsgApresentadaVisor[numeroTerminal] = _mensagem;
            else
                ultimaMsgApresentadaVisor.Add(numeroTerminal, _mensagem);

            // AguardarPressionamentoTecla waits with the configured timeout and shows the timeout
            // message. AguardarTempoVisualizacao waits at most 3 seconds with that message
            // suppressed, so the text stays up that long unless a key ends it sooner. NaoAguardar
            // returns right after drawing.
            if ((tipoMensagemVisor == TiposMensagemVisor.AguardarPressionamentoTecla))
            {
                if (!this.AguardarPressionamentoTecla(numeroTerminal, out teclaPressionada))
                    return false;
            }
            else if ((tipoMensagemVisor == TiposMensagemVisor.AguardarTempoVisualizacao))
            {
                if (!AguardarPressionamentoTecla(numeroTerminal, 3, false, out teclaPressionada))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Método que aguarda o usuário pressionar uma tecla no terminal físico (até o timeout configurado)
        /// </summary>
        /// <param name="numeroTerminal">Número do terminal POS WiFi</param>
        /// <returns>Sucesso?</returns>
        public override bool AguardarPressionamentoTecla(int numeroTerminal, out Int16 teclaPressionada)
        {
            // Uses the timeout set by IniciarComunicacao and shows the timeout message when it
            // expires.
            return this.AguardarPressionamentoTecla(numeroTerminal, this.timeOutSeconds, true, out teclaPressionada);
        }

        public override bool AguardarPressionamentoTecla(int numeroTerminal, Int16 _timeOutSeconds, bool apresentarMensagemTempoExcedido, out Int16 teclaPressionada)
        {
            UInt16 _numeroTerminal = (UInt16)(numeroTerminal - 1);
            UInt16 timeout = (UInt16)_timeOutSeconds;
            Int16 retornoTeclaPressionada = 0;
            Int16 retorno = 0;
            teclaPressionada = 0;

            // PGW_ClearKey runs before every wait, and if it does not return OK no wait happens.
            PayGoWiFi.PGW_ClearKey(_numeroTerminal, ref retorno);
            TiposRetornoPayGo ret = this.tratarRetornoMetodo(numeroTerminal, retorno);

            if (ret != TiposRetornoPayGo.OK)
                return false;

            PayGoWiFi.PGW_WaitKey(_numeroTerminal, timeout, ref retornoTeclaPressionada, ref retorno);
            // The key code is copied before the result is checked, so the out value holds whatever
            // PGW_WaitKey wrote, even on timeout.
            teclaPressionada = retornoTeclaPressionada;
            ret = this.tratarRetornoMetodo(numeroTerminal, retorno, apresentarMensagemTempoExcedido, true);
            return ret == TiposRetornoPayGo.OK;
        }

        /// <summary>
        /// Método que efetua a confirmação de todas as transações TEF realizadas na pré venda passada como parâmetro
        /// </summary>
        /// <param name="numeroTerminal">Número do terminal POS WiFi</param>
        /// <param name="preVendaTef">Pré venda TEF que deseja-se confirmar as transações</param>
        /// <param name="apresentarMensagemErroInterno">Indica se deve apresentar a mensagem de erro interno</param>
        /// <param name="pagamentoCartao">Dados do pagamento em cartão realizado</param>
        /// <param name="qtdeTransacoesConfirmadas">Quantidade de transações confirmadas</param>
        /// <returns>Sucesso?</returns>
        public override bool ConfirmarTransacaoTEF(int numeroTerminal, PreVendaTEF preVendaTef, bool apresentarMensagemErroInterno, out DetalhePagamentoCartao pagamentoCartao, out int qtdeTransacoesConfirmadas)
        {
            // Only one confirmation call is made, so qtdeTransacoesConfirmadas ends as 0 or 1.
            pagamentoCartao = null;
            qtdeTransacoesConfirmadas = 0;
            Int16 confirmacao;
            // The pre-sale state selects the code sent: Finalizada sends 1, NaoAutorizada sends 2
            // and any other state sends 4.
            if (preVendaTef.Situacao == StatusPreVendaTEF.Finalizada)
                confirmacao = 1;
            else if (preVendaTef.Situacao == StatusPreVendaTEF.NaoAutorizada)
                confirmacao = 2;
            else
                confirmacao = 4;
            Int16 retorno = 0;
            UInt16 _numeroTerminal = (UInt16)(numeroTerminal - 1);
            PayGoWiFi.PGW_EFT_Confirm(_numeroTerminal, confirmacao, ref retorno);
            // The raw code is logged before it is handled, so it is recorded even when
            // tratarRetornoMetodo throws.
            this.GerarLog(string.Format("Confirmação transação TEF: {0}, retorno: {1}", confirmacao, retorno), numeroTerminal);
            // Timeout messages are always shown. apresentarMensagemErroInterno only decides
            // whether an internal error (-11) appears on screen, because that code still throws.
            TiposRetornoPayGo ret = this.tratarRetornoMetodo(numeroTerminal, retorno, true, apresentarMensagemErroInterno);
            if (ret == TiposRetornoPayGo.OK)
                qtdeTransacoesConfirmadas++;
            return ret == TiposRetornoPayGo.OK;
        }

        /// <summary>
        /// Método que executa operação administrativa no TEF
        /// </summary>
        /// <param name="numeroTerminal">Número do terminal POS WiFi</param>
        /// <param name="dadosTransacao">Dados retornados da transação de TEF para impressão</param>
        /// <returns>Sucesso?</returns>
        public override bool ExecutarOperacaoAdministrativa(int numeroTerminal, out TransacaoTEFDiscado dadosTransacao)
        {
            UInt16 _numeroTerminal = (UInt16)(numeroTerminal - 1);
            // Administrative operations use operation 2 and add no parameters before execution.
            Int16 ADMINISTRATIVA = 2;
            Int16 retorno = 0;
            dadosTransacao = new TransacaoTEFDiscado();

            PayGoWiFi.PGW_EFT_Start(_numeroTerminal, ADMINISTRATIVA, ref retorno);
            TiposRetornoPayGo ret = this.tratarRetornoMetodo(numeroTerminal, retorno);
            if (ret != TiposRetornoPayGo.OK)
                return false;

            this.GerarLog("Iniciando transação ADM TEF", numeroTerminal);
            PayGoWiFi.PGW_EFT_Exec(_numeroTerminal, ref retorno);
            ret = this.tratarRetornoMetodo(numeroTerminal, retorno);

            // Unlike the sale, a cancellation is not set apart here: it returns false after the
            // cancel message tratarRetornoMetodo shows. Only -10 reads and displays the error
            // code.
            if (ret != TiposRetornoPayGo.OK)
            {
                if (retorno == -10)
                {
                    //Transação com erro
                    string cod;
                    if (!this.obterDadoTransacaoTEF(numeroTerminal, CamposTransacaoTEF.CodigoErro, out cod))
                        return false;
                    this.GerarLog("Transação ADM TEF sem sucesso, código: " + cod, numeroTerminal);
                    this.ApresentarMensagemVisor(numeroTerminal, "Transação não foi\raprovada. Cód " + cod,
                        TiposMensagemVisor.AguardarPressionamentoTecla, TiposAlertaSonoro.Alerta);
                }

                return false;
            }

            this.GerarLog("Transação ADM TEF finalizada", numeroTerminal);

            // The authorization code is optional here. Its read result is ignored, and Autorizada
            // is set only when a non-blank code came back.
            string valorCampo;
            this.obterDadoTransacaoTEF(numeroTerminal, CamposTransacaoTEF.CodigoAutorizacao, out valorCampo);
            if (!Util.IsNullOrTrimEmpty(valorCampo))
                dadosTransacao.CodigoAutorizacao = valorCampo;
            if (!Util.IsNullOrTrimEmpty(dadosTransacao.CodigoAutorizacao))
            {
                dadosTransacao.Autorizada = true;
                this.GerarLog("Transação ADM TEF aprovada", numeroTerminal);
            }

            // Receipt lines are read whether or not the operation was authorized.
            List<string> linhasTextoComprovanteTEF;
            if (!this.obterTextoComprovanteTEF(numeroTerminal, out linhasTextoComprovanteTEF))
                return false;
            dadosTransacao.LinhasComprovanteViaUnica = linhasTextoComprovanteTEF;

            return true;
        }

        /// <summary>
        /// Both printing methods return true without acting, so callers treat printing as done;
        /// ImpressaoViaPOS is false for this class.
        /// </summary>
        public override bool ImprimirDocumentoFiscal(int numeroTerminal, string texto)
        {
            // sem implementação
            return true;
        }
        public override bool ImprimirComprovanteTEF(int numeroTerminal, PreVendaTEF preVendaTef)
        {
            // sem implementação
            return true;
        }

        public override Int32 ObterNIDProximoComandoTransacaoTEF()
        {
            // Não há objeto "CliSiTef" POS WiFi
            // Sempre retornar 0 para poder atender a lógica comum
            return 0;
        }

        /// <summary>
        /// Método que efetua o tratamento de retorno das funções do terminal POS WiFi
        /// </summary>
        /// <param name="numeroTerminal">Número do terminal POS WiFi</param>
        /// <param name="retorno">Valor de retorno da função executada no terminal POS WiFi</param>
        /// <returns>Tipo de retorno correspondente ao código retornado pela função; erros impeditivos lançam exceção</returns>
        private TiposRetornoPayGo tratarRetornoMetodo(int numeroTerminal, Int16 retorno)
        {
            // Default handling, with the timeout, internal-error and cancel messages all shown.
            return tratarRetornoMetodo(numeroTerminal, retorno, true, true, false, true);
        }

        /// <summary>
        /// Lets the caller choose the timeout and internal-error messages while keeping cancel
        /// messages shown.
        /// </summary>
        private TiposRetornoPayGo tratarRetornoMetodo(int numeroTerminal, Int16 retorno, bool apresentarMensagemTempoExcedido, bool apresentarMensagemErroInterno)
        {
            return tratarRetornoMetodo(numeroTerminal, retorno, apresentarMensagemTempoExcedido, apresentarMensagemErroInterno, false, true);
        }

        /// <summary>
        /// Maps a native return code to a result plus side effects. 0 is OK and silent. Timeout
        /// (-4) and -10 give ErroNaoImpeditivo, -5 gives Cancelado and -6 gives
        /// NaoExisteDadoSolicitado, and all of these are returned. Every other code, unknown ones
        /// included, is ErroImpeditivo: it is logged, shown and then thrown as an Exception, so
        /// callers never receive it as a value.
        /// </summary>
        private TiposRetornoPayGo tratarRetornoMetodo(int numeroTerminal, Int16 retorno, bool apresentarMensagemTempoExcedido, bool apresentarMensagemErroInterno, bool tratandoRetornoComandoApresentacaoMsgErro, bool apresentarMensagemOperacaoCancelada)
        {
            // Logging and display start on, and each case turns off what it does not need.
            bool gerarLog = true;
            bool apresentarMensagemVisor = true;
            string mensagem = string.Empty;
            TiposRetornoPayGo resultado = TiposRetornoPayGo.OK;
            TiposAlertaSonoro alerta = TiposAlertaSonoro.Nenhum;

            switch (retorno)
            {
                case 0: //  - Sucesso
                    {
                        gerarLog = false;
                        mensagem = string.Empty;
                        resultado = TiposRetornoPayGo.OK;
                        alerta = TiposAlertaSonoro.Nenhum;
                        break;
                    }
                case -1: //   PGW_INVALID_PARAM         - Parâmetro inválido
                    mensagem = "Parâmetro inválido";
                    resultado = TiposRetornoPayGo.ErroImpeditivo;
                    alerta = TiposAlertaSonoro.Erro;
                    break;
                case -2:
                    mensagem = "Sem conexão";
                    resultado = TiposRetornoPayGo.ErroImpeditivo;
                    alerta = TiposAlertaSonoro.Erro;

                    break; //   PGW_W_NO_CONNECT_YET      - Sem conexão ainda, em tentativa 
                case -3:
                    mensagem = "Terminal ocupado";
                    resultado = TiposRetornoPayGo.ErroImpeditivo;
                    alerta = TiposAlertaSonoro.Erro;
                    break; //   PGW_E_BUSY                - Terminal ocupado 
                // Timeouts are logged only when extra logging is on, and shown only if the caller
                // asked.
                case -4:
                    // Tempo excedido
                    if (!apresentarMensagemTempoExcedido)
                        apresentarMensagemVisor = false;
                    gerarLog = false;
                    mensagem = "Tempo excedido";
                    resultado = TiposRetornoPayGo.ErroNaoImpeditivo;
                    alerta = TiposAlertaSonoro.Alerta;
                    break;
                // Cancellations follow the same rule as timeouts, using the cancel flag, and sound
                // no alert.
                case -5:
                    // Operação de menu cancelada pelo usuário
                    if (!apresentarMensagemOperacaoCancelada)
                        apresentarMensagemVisor = false;
                    gerarLog = false;
                    mensagem = "Operacão cancelada";
                    resultado = TiposRetornoPayGo.Cancelado;
                    alerta = TiposAlertaSonoro.Nenhum;
                    break;
                case -6:
                    gerarLog = false;
                    apresentarMensagemVisor = false;
                    mensagem = "Dado inexistente";
                    resultado = TiposRetornoPayGo.NaoExisteDadoSolicitado;
                    alerta = TiposAlertaSonoro.Nenhum;
                    break; //   PGW_W_DATA_NOT_FOUND      - Dado inexistente -> não é mensagem de operação cancelada
                case -7:
                    mensagem = "Tamanho excedido";
                    resultado = TiposRetornoPayGo.ErroImpeditivo;
                    alerta = TiposAlertaSonoro.Erro;
                    break; //   PGW_E_DATA_SIZE           - Tamanho excedido
                case -8:
                    mensagem = "Erro de conexão";
                    resultado = TiposRetornoPayGo.ErroImpeditivo;
                    alerta = TiposAlertaSonoro.Erro;
                    break; //   PGW_E_CONN               - Erro de conexão
                case -9:
                    mensagem = "Erro de gravação";
                    resultado = TiposRetornoPayGo.ErroImpeditivo;
                    alerta = TiposAlertaSonoro.Erro;
                    break; //   PGW_E_RET_SEND            - Erro de gravação
                // -10 stays silent here because the sale and administrative methods read and show
                // the terminal's own error code themselves.
                case -10:
                    gerarLog = false;
                    apresentarMensagemVisor = false;
                    mensagem = "Transação TEF sem sucesso";
                    resultado = TiposRetornoPayGo.ErroNaoImpeditivo;
                    alerta = TiposAlertaSonoro.Alerta;
                    break; //   PGW_EFT_TRN_NOT_FINISHED  - Transação sem sucesso
                // The flag hides only the screen message; the code is still logged and still
                // throws.
                case -11:
                    if (!apresentarMensagemErroInterno)
                        apresentarMensagemVisor = false;
                    mensagem = "Erro interno";
                    resultado = TiposRetornoPayGo.ErroImpeditivo;
                    alerta = TiposAlertaSonoro.Erro;
                    break; //   PGW_E_TRN             - Erro interno
                case -12:
                    mensagem = "Erro de protocolo";
                    resultado = TiposRetornoPayGo.ErroImpeditivo;
                    alerta = TiposAlertaSonoro.Erro;
                    break; //   PGW_E_PROTOCOL            - Erro de protocolo
                case -13:
                    mensagem = "Falha de segurança";
                    resultado = TiposRetornoPayGo.ErroImpeditivo;
                    alerta = TiposAlertaSonoro.Erro;
                    break; //   PGW_SECURITY_FAIL     - Falha de segurança
                default:
                    mensagem = "Retorno desconhecido";
                    resultado = TiposRetornoPayGo.ErroImpeditivo;
                    alerta = TiposAlertaSonoro.Erro;
                    break;
            }

            // Every non-zero code carries a message, so this block runs for all failures. For
            // example, -3 on terminal 2 logs "Retorno do comando: -3", shows "Terminal ocupado"
            // with an error beep for up to three seconds, and then throws below.
            if (!Util.IsNullOrTrimEmpty(mensagem))
            {
                if (gerarLog || this.GerarLogsAdicionais)
                    this.GerarLog("Retorno do comando: " + retorno.ToString(), numeroTerminal);
                // Skipped when the failing call was itself displaying an error message, and for
                // terminal 0 as used by IniciarComunicacao.
                if (!tratandoRetornoComandoApresentacaoMsgErro)
                    if ((numeroTerminal > 0) && (apresentarMensagemVisor))
                    {
                        Int16 tecla;
                        ApresentarMensagemVisor(numeroTerminal, mensagem, TiposMensagemVisor.AguardarTempoVisualizacao, out tecla, true, alerta);
                    }
            }

            // The throw comes after logging and display, so the terminal shows the reason before
            // control leaves through the exception. The exception text does not include the code.
            if (resultado == TiposRetornoPayGo.ErroImpeditivo)
                throw new Exception("Falha de comunicação com o terminal");

            return resultado;
        }
    }
}
