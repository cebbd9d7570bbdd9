/*
 * POS usado só para os logs por terminal (ControladorPOSDTEF.POS): os terminais DTEF conversam
 * pelo Service Bus e os SmartPOS pela API web, então nenhum comando de terminal passa por aqui;
 * cada operação de terminal responde que não foi executada.
 */
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.POSWiFi.Business
{
    /// <summary>
    /// Stands in for a terminal driver where no terminal command is sent through this object. Each
    /// display, input, menu, payment, print and status override does nothing, fills its out
    /// parameters with fixed defaults and returns false or 0, so callers take the same path as for
    /// a failed command. Only IniciarComunicacao, DesconectarTerminal and EncerrarComunicacao do
    /// real work, and they only prepare or close the per-terminal log objects through inherited
    /// helpers.
    /// </summary>
    public class POSLog : POS
    {
        /// <summary>
        /// C# requires every out parameter to be assigned before returning, so teclaPressionada is
        /// set to 0; the false return tells the caller that no key was read.
        /// </summary>
        public override bool AguardarPressionamentoTecla(int numeroTerminal, out short teclaPressionada) { teclaPressionada = 0; return false; }
        /// <summary>
        /// The timeout and the flag for showing a timeout message are ignored; the result is the
        /// same as in the overload above.
        /// </summary>
        public override bool AguardarPressionamentoTecla(int numeroTerminal, short _timeOutSeconds, bool apresentarMensagemTempoExcedido, out short teclaPressionada) { teclaPressionada = 0; return false; }
        /// <summary>
        /// Nothing is shown and no beep is sounded, and false reports that the message was not
        /// displayed.
        /// </summary>
        public override bool ApresentarMensagemVisor(int numeroTerminal, string mensagem, TiposMensagemVisor tipoMensagemVisor, TiposAlertaSonoro tipoAlertaSonoro) { return false; }
        public override bool ApresentarMensagemVisor(int numeroTerminal, string mensagem, TiposMensagemVisor tipoMensagemVisor, out short teclaPressionada, TiposAlertaSonoro tipoAlertaSonoro) { teclaPressionada = 0; return false; }
        /// <summary>
        /// apresentandoMsgErroComando is ignored, so a caller showing an error message gets the
        /// same false and key 0 as for any other message.
        /// </summary>
        public override bool ApresentarMensagemVisor(int numeroTerminal, string mensagem, TiposMensagemVisor tipoMensagemVisor, out short teclaPressionada, bool apresentandoMsgErroComando, TiposAlertaSonoro tipoAlertaSonoro) { teclaPressionada = 0; return false; }
        /// <summary>
        /// resposta is set to Nao, so a caller that reads it without checking the false return gets
        /// a refusal rather than a confirmation.
        /// </summary>
        public override bool ApresentarMensagemVisorSimNao(int numeroTerminal, string mensagem, TiposMensagemVisor tipoMensagemVisor, TiposAlertaSonoro tipoAlertaSonoro, out RespostaSimNao resposta) { resposta = RespostaSimNao.Nao; return false; }
        /// <summary>
        /// pagamentoCartao is null and the count is 0, so the return value must be checked before
        /// pagamentoCartao is dereferenced.
        /// </summary>
        public override bool ConfirmarTransacaoTEF(int numeroTerminal, PreVendaTEF preVendaTef, bool apresentarMensagemErroInterno, out DetalhePagamentoCartao pagamentoCartao, out int qtdeTransacoesConfirmadas) { pagamentoCartao = null; qtdeTransacoesConfirmadas = 0; return false; }
        /// <summary>
        /// Closes the log file of this one terminal and returns true, since closing the log is the
        /// only disconnect work this class has.
        /// </summary>
        public override bool DesconectarTerminal(int numeroTerminal) { FecharArquivoLog(numeroTerminal); return true; }
        public override bool DispararAlertaSonoro(int numeroTerminal, TiposAlertaSonoro tipoAlerta) { return false; }
        /// <summary>
        /// Uses the FecharArquivoLog overload that takes no terminal number, unlike the
        /// per-terminal close in DesconectarTerminal.
        /// </summary>
        public override void EncerrarComunicacao() { FecharArquivoLog(); }
        public override bool ExecutarOperacaoAdministrativa(int numeroTerminal, out TransacaoTEFDiscado dadosTransacao) { dadosTransacao = null; return false; }
        /// <summary>
        /// canceladoPeloUsuario is false, so the false return reads as a failed payment rather than
        /// a cancellation by the user.
        /// </summary>
        public override bool ExecutarTransacaoPagamentoTEF(int numeroTerminal, PreVendaTEF preVendaTEF, out TransacaoTEFDiscado dadosTransacao, out TransacaoCliSiTef transacaoCliSiTef, out bool canceladoPeloUsuario) { dadosTransacao = null; transacaoCliSiTef = null; canceladoPeloUsuario = false; return false; }
        /// <summary>
        /// Only numeroTerminais is used, to size the log objects; the company, version, log folder,
        /// TCP port and timeout are ignored. It returns true so that startup can continue.
        /// </summary>
        public override bool IniciarComunicacao(string nomeEmpresa, string nomeVersaoAplicativo, string pastaLogs, int primeiraPortaTCP, int numeroTerminais, int _timeOutSeconds) { InicializarObjetosLog(numeroTerminais); return true; }
        public override bool SolicitarEntradaDadoTerminal(int numeroTerminal, string mensagem, string formato, int numMinimoDigitos, int numMaximoDigitos, bool alfaNumerico, bool mascararCaracteres, out string dadoDigitado) { dadoDigitado = null; return false; }
        /// <summary>
        /// valorInicial is ignored, and dadoDigitado is null just as in the overload without it.
        /// </summary>
        public override bool SolicitarEntradaDadoTerminal(int numeroTerminal, string mensagem, string formato, int numMinimoDigitos, int numMaximoDigitos, bool alfaNumerico, bool mascararCaracteres, out string dadoDigitado, string valorInicial) { dadoDigitado = null; return false; }
        /// <summary>
        /// The index is -1, which is never a valid list position, so a caller that ignores the
        /// false return cannot select the first option by mistake.
        /// </summary>
        public override bool SolicitarSelecaoOpcaoMenu(int numeroTerminal, string tituloMenu, List<string> opcoesMenu, out int indiceOpcaoSelecionada) { indiceOpcaoSelecionada = -1; return false; }
        public override bool SolicitarSelecaoOpcaoMenu(int numeroTerminal, string tituloMenu, List<string> opcoesMenu, out int indiceOpcaoSelecionada, bool apresentarMensagemOperacaoCancelada, bool apresentarMensagemTempoExcedido) { indiceOpcaoSelecionada = -1; return false; }
        /// <summary>
        /// Reports NaoInicializado together with false, so the terminal never appears ready.
        /// </summary>
        public override bool VerificarStatusTerminal(int numeroTerminal, out StatusTerminal status) { status = StatusTerminal.NaoInicializado; return false; }
        public override bool ImprimirDocumentoFiscal(int numeroTerminal, string texto) { return false; }
        public override bool ImprimirComprovanteTEF(int numeroTerminal, PreVendaTEF preVendaTef) { return false; }
        /// <summary>
        /// Returns 0 as the next command id, because this class sends no commands.
        /// </summary>
        public override int ObterNIDProximoComandoTransacaoTEF() { return 0; }
    }

    /// <summary>
    /// O POS do serviço SmartPOS (ControladorSmartPOS.POS): os terminais chamam a API web, então
    /// ele serve aos logs por terminal, como o POSLog.
    /// </summary>
    public class InteracaoSmartPOS : POSLog
    {
    }

    /// <summary>
    /// O POS do serviço POS Auttar (ControladorPOSAuttar.POS): os terminais chamam a API web, então
    /// ele serve aos logs por terminal, como o POSLog.
    /// </summary>
    public class InteracaoPOSAuttar : POSLog
    {
    }
}
