/*
 * Wraps the native card-payment driver in one static class that loads the library at run time,
 * binds the exports it calls to delegate fields, and registers managed callbacks through which the
 * driver asks the cashier for card numbers, dates, values and choices via gerenciadorTelas. Each
 * Realizar method formats its arguments into fixed-width text buffers, calls one driver export,
 * reads back the control number and records which function ran in ultimaFuncaoExecutada.
 * ObterDadosUltimaTransacao then reads the driver's last-transaction logs, slices them at fixed
 * offsets and loads the receipt file. FinalizarConjuntoTransacoes confirms or undoes every
 * collected transaction before closing the operation, and Finalizar stops the driver, frees the
 * callback handles and unloads the library.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System.Text;
using System.Globalization;

namespace Melnorel.RenlaZa.TEFDedicado
{
    /// <summary>
    /// All members are static, so the library handle, the bound delegates, the callback handles,
    /// the screen manager and the last-function marker are shared by the whole process. Two
    /// transactions run at the same time would overwrite each other's ultimaFuncaoExecutada and
    /// read each other's last-transaction log, because the driver keeps only one such log.
    /// </summary>
    public static class DTEF
    {
        #region Nome das DLLs do DPOS, manipulação de DLLs e Funções utilizadas

        /// <summary>
        /// Bare file name handed to LoadLibrary, so Windows resolves it through its normal DLL
        /// search order rather than from a fixed folder.
        /// </summary>
        private static readonly string nomeDLL = "DPOSDRV.DLL";
        /// <summary>
        /// Module handle returned by LoadLibrary; zero means no library is loaded.
        /// GetDelegateFromDLL resolves every export against it, and descarregarDLL frees it and
        /// sets it back to zero.
        /// </summary>
        private static IntPtr dllHandle = IntPtr.Zero;

        /// <summary>
        /// The driver is loaded with these Win32 calls instead of static DllImport declarations, so
        /// a missing DLL shows up as a zero handle that Inicializar turns into a failure result
        /// rather than as an exception on first use.
        /// </summary>
        [DllImport("kernel32")]
        private static extern IntPtr LoadLibrary(string pFilename);

        [DllImport("kernel32")]
        private static extern IntPtr FreeLibrary(IntPtr pDll);

        /// <summary>
        /// Returns the address of a named export, or zero when the module has no export with that
        /// name; GetDelegateFromDLL wraps it.
        /// </summary>
        [DllImport("kernel32")]
        private static extern IntPtr GetProcAddress(IntPtr pDll, String pFunction);

        #endregion

        #region Funções exportadas a C++

        /// <summary>
        /// Every driver entry point below follows one pattern: a StdCall delegate type that mirrors
        /// the native signature, plus a static field that Inicializar fills through
        /// GetDelegateFromDLL. Only the fields Inicializar assigns hold a callable delegate; any
        /// other field stays null and invoking it throws NullReferenceException, so a new call
        /// needs a matching binding line in Inicializar.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void _VersaoDPOS(System.Text.StringBuilder versao);
        private static _VersaoDPOS dllVersaoDPOS;

        #region Funções de transações TEF

        /// <summary>
        /// StringBuilder arguments are marshalled as writable character buffers whose size comes
        /// from the builder's capacity, so the driver can write back into them. The third buffer
        /// returns the control number that RealizarTransacaoCartaoFrota parses after the call; this
        /// three-buffer form is used only for the OUTROS card type.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int _TransacaoCartaoFrota(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle);
        private static _TransacaoCartaoFrota dllTransacaoCartaoFrota = null;

        /// <summary>
        /// Takes the six-digit control number of a fleet transaction; resolverPendenciaTransacao
        /// picks it when the transaction's FuncaoTEFUsada is CartaoFrota.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int _ConfirmaCartaoFrota(System.Text.StringBuilder numeroControle);
        private static _ConfirmaCartaoFrota dllConfirmaCartaoFrota = null;

        /// <summary>
        /// Extended fleet entry used for every fleet card type except OUTROS;
        /// RealizarTransacaoCartaoFrota builds the product, vehicle, driver, odometer, services,
        /// permission and reserved buffers to the widths this call reads.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCartaoFrotaCompleta(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle, System.Text.StringBuilder tipoProduto, System.Text.StringBuilder codigoVeiculo, System.Text.StringBuilder codigoCondutor, System.Text.StringBuilder kilometragem, System.Text.StringBuilder dadosServicos, System.Text.StringBuilder permiteAlteracao, System.Text.StringBuilder reservado);
        private static _TransacaoCartaoFrotaCompleta dllTransacaoCartaoFrotaCompleta = null;

        /// <summary>
        /// Credit sale entry: value as twelve digits in cents, coupon as six digits and a control
        /// number buffer the driver fills. RealizarTransacaoCartaoCredito calls it and tags the
        /// result CartaoCredito.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCartaoCredito(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle);
        private static _TransacaoCartaoCredito dllTransacaoCartaoCredito = null;

        /// <summary>
        /// Debit sale entry with the same three buffers as the credit entry; the result is tagged
        /// Debito so its confirmation goes through ConfirmaCartaoDebito.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCartaoDebito(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle);
        private static _TransacaoCartaoDebito dllTransacaoCartaoDebito = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCartaoParceleMais(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle, System.Text.StringBuilder codigoTabela);
        private static _TransacaoCartaoParceleMais dllTransacaoCartaoParceleMais = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCartaoParceleMaisCompleta(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle, System.Text.StringBuilder codigoTabela, System.Text.StringBuilder numeroParcelas, System.Text.StringBuilder valorParcela, System.Text.StringBuilder vencimentoPrimeiraParcela, System.Text.StringBuilder permiteAlteracao);
        private static _TransacaoCartaoParceleMaisCompleta dllTransacaoCartaoParceleMaisCompleta = null;

        /// <summary>
        /// Voucher sale entry with the same three buffers; confirmation later uses
        /// ConfirmaCartaoVoucher.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCartaoVoucher(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle);
        private static _TransacaoCartaoVoucher dllTransacaoCartaoVoucher = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCheque(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle, System.Text.StringBuilder quantidadeDeCheques, System.Text.StringBuilder periodicidadeDeCheques, System.Text.StringBuilder dataPrimeiroCheque, System.Text.StringBuilder carenciaPrimeiroCheque);
        private static _TransacaoCheque dllTransacaoCheque = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCelular(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle);
        private static _TransacaoCelular dllTransacaoCelular = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCancelamentoCelular(System.Text.StringBuilder numeroControle);
        private static _TransacaoCancelamentoCelular dllTransacaoCancelamentoCelular = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCancelamentoGarantiaCheque(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroControle);
        private static _TransacaoCancelamentoGarantiaCheque dllTransacaoCancelamentoGarantiaCheque = null;

        /// <summary>
        /// Takes only the control number buffer; RealizarTransacaoCancelamento sends six zeros and
        /// reads back whatever number the driver writes into it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCancelamentoPagamento(System.Text.StringBuilder numeroControle);
        private static _TransacaoCancelamentoPagamento dllTransacaoCancelamentoPagamento = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _EstornoPreAutorizacaoRedecard(System.Text.StringBuilder numeroControle);
        private static _EstornoPreAutorizacaoRedecard dllEstornoPreAutorizacaoRedecard = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoConfirmacaoPreAutorizacao(System.Text.StringBuilder numeroControle);
        private static _TransacaoConfirmacaoPreAutorizacao dllTransacaoConfirmacaoPreAutorizacao = null;

        /// <summary>
        /// The last parameter is a byte array, passed as a pointer to its bytes, so the driver sees
        /// exactly the number of bytes the caller allocated; the other four are writable text
        /// buffers.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCancelamentoPagamentoCompleta(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle, System.Text.StringBuilder permiteAlteracao, byte[] reservado);
        private static _TransacaoCancelamentoPagamentoCompleta dllTransacaoCancelamentoPagamentoCompleta = null;

        /// <summary>
        /// Besides credit sales, this is the fallback confirmation in resolverPendenciaTransacao
        /// for every function other than debit, voucher and fleet, which includes administrative
        /// functions and both cancellation paths.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ConfirmaCartaoCredito(System.Text.StringBuilder numeroControle);
        private static _ConfirmaCartaoCredito dllConfirmaCartaoCredito = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ConfirmaCartaoDebito(System.Text.StringBuilder numeroControle);
        private static _ConfirmaCartaoDebito dllConfirmaCartaoDebito = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ConfirmaCartaoVoucher(System.Text.StringBuilder numeroControle);
        private static _ConfirmaCartaoVoucher dllConfirmaCartaoVoucher = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ConfirmaDebitoBeneficiario(System.Text.StringBuilder numeroControle);
        private static _ConfirmaDebitoBeneficiario dllConfirmaDebitoBeneficiario = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ConfirmaCartao(System.Text.StringBuilder numeroControle);
        private static _ConfirmaCartao dllConfirmaCartao = null;

        /// <summary>
        /// Single undo entry used for every transaction type when FinalizarConjuntoTransacoes is
        /// called with confirmar false.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _DesfazCartao(System.Text.StringBuilder numeroControle);
        private static _DesfazCartao dllDesfazCartao = null;

        /// <summary>
        /// Closes the whole operation; FinalizarConjuntoTransacoes calls it only after every
        /// transaction in the set was confirmed or undone with a zero return.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _FinalizaTransacao();
        private static _FinalizaTransacao dllFinalizaTransacao = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoConsultaParcelas(System.Text.StringBuilder numeroControle);
        private static _TransacaoConsultaParcelas dllTransacaoConsultaParcelas = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoConsultaParcelasCredito(System.Text.StringBuilder numeroControle);
        private static _TransacaoConsultaParcelasCredito dllTransacaoConsultaParcelasCredito = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoConsultaParcelasCelular(System.Text.StringBuilder numeroControle);
        private static _TransacaoConsultaParcelasCelular dllTransacaoConsultaParcelasCelular = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoPreAutorizacao(System.Text.StringBuilder numeroControle);
        private static _TransacaoPreAutorizacao dllTransacaoPreAutorizacao = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoPreAutorizacaoCartaoCredito(System.Text.StringBuilder numeroControle);
        private static _TransacaoPreAutorizacaoCartaoCredito dllTransacaoPreAutorizacaoCartaoCredito = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoPreAutorizacaoCartaoFrota(System.Text.StringBuilder numeroControle);
        private static _TransacaoPreAutorizacaoCartaoFrota dllTransacaoPreAutorizacaoCartaoFrota = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoFuncaoEspecial();
        private static _TransacaoFuncaoEspecial dllTransacaoFuncaoEspecial = null;

        /// <summary>
        /// Fills the control number buffer; RealizarTransacaoResumoVendas calls it with six zeros
        /// and tags it as an administrative function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoResumoVendas(System.Text.StringBuilder numeroControle);
        private static _TransacaoResumoVendas dllTransacaoResumoVendas = null;

        #endregion

        #region Funções para obter dados adicionais de uma transação TEF

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _ObtemCodigoRetorno(System.Text.StringBuilder iCodigoRetorno, byte[] pCodigoRetorno);
        private static _ObtemCodigoRetorno dllObtemCodigoRetorno = null;

        /// <summary>
        /// Writes the last transaction's log into the caller's byte array without receiving a
        /// length, so the array must already be large enough for what the driver writes;
        /// obterDadosUltimaTransacao passes 256-byte arrays and calls it twice, once for each log.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _ObtemLogUltimaTransacao(byte[] logUltimaTransacao);
        private static _ObtemLogUltimaTransacao dllObtemLogUltimaTransacao = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _ObtemLogUltimaTransacaoTeleMarketing(int numeroPDV, byte[] logUltimaTransacao);
        private static _ObtemLogUltimaTransacaoTeleMarketing dllObtemLogUltimaTransacaoTeleMarketing = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _ObtemLogUltimaTransacaoTeleMarketingMultiLoja(System.Text.StringBuilder numeroEmpresa, System.Text.StringBuilder numeroLoja, System.Text.StringBuilder numeroPDV, byte[] logUltimaTransacao);
        private static _ObtemLogUltimaTransacaoTeleMarketingMultiLoja dllObtemLogUltimaTransacaoTeleMarketingMultiLoja = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _ObtemComprovanteTransacao(System.Text.StringBuilder numeroControle, byte[] comprovante, byte[] comprovanteReduzido);
        private static _ObtemComprovanteTransacao dllObtemComprovanteTransacao = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _DadosUltimaTransacaoDiscada(byte[] dadosUltimaTransacaoDiscada);
        private static _DadosUltimaTransacaoDiscada dllDadosUltimaTransacaoDiscada = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _DadosUltimaTransacaoCB(byte[] logTitulo);
        private static _DadosUltimaTransacaoCB dllDadosUltimaTransacaoCB = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCartaoCreditoCompleta(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle, System.Text.StringBuilder pTipoOperacao, System.Text.StringBuilder numeroParcelas, System.Text.StringBuilder valorParcela, System.Text.StringBuilder valorTaxaServico, System.Text.StringBuilder permiteAlteracao, byte[] reservado);
        private static _TransacaoCartaoCreditoCompleta dllTransacaoCartaoCreditoCompleta = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCartaoDebitoCompleta(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle, System.Text.StringBuilder tipoOperacao, System.Text.StringBuilder numeroParcelas, System.Text.StringBuilder sequenciaParcela, System.Text.StringBuilder dataDebito, System.Text.StringBuilder valorParcela, System.Text.StringBuilder valorTaxaServico, System.Text.StringBuilder permiteAlteracao, byte[] reservado);
        private static _TransacaoCartaoDebitoCompleta dllTransacaoCartaoDebitoCompleta = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCartaoVoucherCompleta(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle, byte[] reservado);
        private static _TransacaoCartaoVoucherCompleta dllTransacaoCartaoVoucherCompleta = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoChequeCompleta(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle, System.Text.StringBuilder quantidadeCheques, System.Text.StringBuilder periodicidadeCheques, System.Text.StringBuilder dataPrimeiroCheque, System.Text.StringBuilder carenciaPrimeiroCheque, System.Text.StringBuilder tipoDocumento, System.Text.StringBuilder numeroDocumento, System.Text.StringBuilder quantidadeChequesEx, System.Text.StringBuilder pSequenciaCheque, System.Text.StringBuilder camaraCompensacao, System.Text.StringBuilder numeroBanco, System.Text.StringBuilder numeroAgencia, System.Text.StringBuilder numeroContaCorrente, System.Text.StringBuilder numeroCheque, System.Text.StringBuilder dataDeposito, System.Text.StringBuilder valorCheque, System.Text.StringBuilder dataNascimentoCliente, System.Text.StringBuilder telefoneCliente, System.Text.StringBuilder cMC7, System.Text.StringBuilder permiteAlteracao, byte[] reservado);
        private static _TransacaoChequeCompleta dllTransacaoChequeCompleta = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCartaoPrivateLabelCompleta(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle, System.Text.StringBuilder tipoOperacao, System.Text.StringBuilder numeroParcelas, System.Text.StringBuilder valorEntrada, System.Text.StringBuilder valorTaxaServico, System.Text.StringBuilder permiteAlteracao, byte[] reservado);
        private static _TransacaoCartaoPrivateLabelCompleta dllTransacaoCartaoPrivateLabelCompleta = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoSimulacaoPrivateLabel(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle);
        private static _TransacaoSimulacaoPrivateLabel dllTransacaoSimulacaoPrivateLabel = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoConsultaPrivateLabel(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle);
        private static _TransacaoConsultaPrivateLabel dllTransacaoConsultaPrivateLabel = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoPagamentoPrivateLabel(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle);
        private static _TransacaoPagamentoPrivateLabel dllTransacaoPagamentoPrivateLabel = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoDebitoBeneficiario(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder tipoBeneficio, System.Text.StringBuilder numeroBeneficio, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle);
        private static _TransacaoDebitoBeneficiario dllTransacaoDebitoBeneficiario = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ObtemInfTransacaoDebitoParcelado(byte[] dadosParcelas);
        private static _ObtemInfTransacaoDebitoParcelado dllObtemInfTransacaoDebitoParcelado = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ConsultaParametrosCB(byte[] parametros);
        private static _ConsultaParametrosCB dllConsultaParametrosCB = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ConsultaPagamentoCB(System.Text.StringBuilder tipoConta, System.Text.StringBuilder codigoBarrasDigitado, System.Text.StringBuilder codigoBarrasLido, System.Text.StringBuilder valorTitulo, System.Text.StringBuilder valorDesconto, System.Text.StringBuilder valorAcrescimo, System.Text.StringBuilder dataVencimento, System.Text.StringBuilder formaDePagamento, System.Text.StringBuilder trilhaDoCartao, System.Text.StringBuilder tipoSenha, System.Text.StringBuilder senha, System.Text.StringBuilder NSUcartao, System.Text.StringBuilder tipoCMC7, System.Text.StringBuilder numeroControle, byte[] mensagemTEF, byte[] imprimeComprovante, byte[] parametros, byte[] parametros2);
        private static _ConsultaPagamentoCB dllConsultaPagamentoCB = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoPagamentoCB(System.Text.StringBuilder tipoConta, System.Text.StringBuilder codigoBarrasDigitado, System.Text.StringBuilder codigoBarrasLido, System.Text.StringBuilder valorTitulo, System.Text.StringBuilder valorDesconto, System.Text.StringBuilder valorAcrescimo, System.Text.StringBuilder dataVencimento, System.Text.StringBuilder FormaPagamento, System.Text.StringBuilder trilhaCartao, System.Text.StringBuilder tipoSenha, System.Text.StringBuilder NSUCartao, System.Text.StringBuilder tipoCMC7, System.Text.StringBuilder CMC7, System.Text.StringBuilder parametros, System.Text.StringBuilder parametros2, System.Text.StringBuilder numeroControle);
        private static _TransacaoPagamentoCB dllTransacaoPagamentoCB = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCancelamentoCB(System.Text.StringBuilder tipoConta, System.Text.StringBuilder codigoBarrasDigitado, System.Text.StringBuilder codigoBarrasLido, System.Text.StringBuilder valorTitulo, System.Text.StringBuilder NSUCartao, System.Text.StringBuilder numeroControle);
        private static _TransacaoCancelamentoCB dllTransacaoCancelamentoCB = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _InicializaSessaoCB(System.Text.StringBuilder numeroControle);
        private static _InicializaSessaoCB dllInicializaSessaoCB = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _FinalizaSessaoCB(System.Text.StringBuilder numeroControle);
        private static _FinalizaSessaoCB dllFinalizaSessaoCB = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoResumoRecebimentosCB(System.Text.StringBuilder tipoRecebimento, System.Text.StringBuilder numeroControle);
        private static _TransacaoResumoRecebimentosCB dllTransacaoResumoRecebimentosCB = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _UltimaMensagemTEF(byte[] mensagem);
        private static _UltimaMensagemTEF dllUltimaMensagemTEF = null;

        /// <summary>
        /// Takes no arguments and returns no control number. RealizarTransacaoReimpressaoCupom tags
        /// it as an administrative function, so if transaction data are fetched afterwards,
        /// preencherDadosTransacao may fall back to ULTIMO.PRN for the receipt.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoReimpressaoCupom();
        private static _TransacaoReimpressaoCupom dllTransacaoReimpressaoCupom = null;

        #endregion

        #region Funções sem integração no Posto

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ConfiguraDPOS();
        private static _ConfiguraDPOS dllConfiguraDPOS = null;

        /// <summary>
        /// Starts the driver's session; Inicializar calls it only after every callback is
        /// registered, and Finalizar ends the session with FinalizaDPOS before freeing those
        /// callbacks.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _InicializaDPOS();
        private static _InicializaDPOS dllInicializaDPOS = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _FinalizaDPOS();
        private static _FinalizaDPOS dllFinalizaDPOS = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoFechamento(System.Text.StringBuilder dataMovimetno, System.Text.StringBuilder quantidadeVendas, System.Text.StringBuilder valorTotalVendas, System.Text.StringBuilder quantidadeVendasCanceladas, System.Text.StringBuilder valorTotalVendasCanceladas, byte[] reservado, System.Text.StringBuilder numeroControle, byte[] mensagemOperador);
        private static _TransacaoFechamento dllTransacaoFechamento = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ObtemUltimoErro(byte[] erro);
        private static _ObtemUltimoErro dllObtemUltimoErro = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _DadosUltimaTransacaoNaoAprovada(byte[] dadosTransacaoNaoAprovada);
        private static _DadosUltimaTransacaoNaoAprovada dllDadosUltimaTransacaoNaoAprovada = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoColeta(System.Text.StringBuilder tipoCartao, System.Text.StringBuilder valorTransacao, byte[] trilha1, byte[] trilha2, byte[] trilha3, System.Text.StringBuilder parametros);
        private static _TransacaoColeta dllTransacaoColeta = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoColetaCartao(System.Text.StringBuilder tipoCartao, byte[] trilha1, byte[] trilha2, byte[] trilha3);
        private static _TransacaoColetaCartao dllTransacaoColetaCartao = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoColetaSenha(System.Text.StringBuilder valor, byte[] senha);
        private static _TransacaoColetaSenha dllTransacaoColetaSenha = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoColetaSenhaCartao(System.Text.StringBuilder tipoCartao, System.Text.StringBuilder valor, byte[] trilha2, byte[] reservado, byte[] senha);
        private static _TransacaoColetaSenhaCartao dllTransacaoColetaSenhaCartao = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ColetaPlanoPagamento(System.Text.StringBuilder descricaoFormaPagamento, System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder tipoFormaPagamento, System.Text.StringBuilder numeroControle, System.Text.StringBuilder numeroParcelas, System.Text.StringBuilder valorAcrescimo, System.Text.StringBuilder valorEntrada, System.Text.StringBuilder valorTotal, System.Text.StringBuilder codigoPlano, System.Text.StringBuilder plano, System.Text.StringBuilder parcelas);
        private static _ColetaPlanoPagamento dllColetaPlanoPagamento = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoAdministrativaTEFDiscado(System.Text.StringBuilder numeroControle);
        private static _TransacaoAdministrativaTEFDiscado dllTransacaoAdministrativaTEFDiscado = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ExportaPlanos();
        private static _ExportaPlanos dllExportaPlanos = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ColetaChequesPre(byte[] descricaoPlanoPagamento, byte[] parcelas);
        private static _ColetaChequesPre dllColetaChequesPre = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoQuantidade(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder valorTransacaoMaximo, System.Text.StringBuilder numeroCupom);
        private static _TransacaoQuantidade dllTransacaoQuantidade = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoValor(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder valorTransacaoMaximo, System.Text.StringBuilder numeroCupom);
        private static _TransacaoValor dllTransacaoValor = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCartaoCreditoConfirmada(System.Text.StringBuilder multiLoja, System.Text.StringBuilder numeroLoja, System.Text.StringBuilder numeroPDV, System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle, System.Text.StringBuilder numeroCartao, System.Text.StringBuilder dataVencimento, System.Text.StringBuilder CVV2, System.Text.StringBuilder tipoOperacao, System.Text.StringBuilder numeroParcelas, System.Text.StringBuilder valorTaxaServico, byte[] mensagemTEF, byte[] reservado);
        private static _TransacaoCartaoCreditoConfirmada dllTransacaoCartaoCreditoConfirmada = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCancelamentoConfirmada(System.Text.StringBuilder multiLoja, System.Text.StringBuilder numeroLoja, System.Text.StringBuilder numeroPDV, System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroControle, System.Text.StringBuilder numeroCartao, byte[] mensagemTEF, byte[] reservado);
        private static _TransacaoCancelamentoConfirmada dllTransacaoCancelamentoConfirmada = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _PreAutorizacaoCreditoConfirmada(System.Text.StringBuilder multiLoja, System.Text.StringBuilder numeroLoja, System.Text.StringBuilder numeroPDV, System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle, System.Text.StringBuilder numeroCartao, System.Text.StringBuilder dataVencimento, System.Text.StringBuilder CVV2, System.Text.StringBuilder valorTaxaServico, System.Text.StringBuilder numeroAutorizacao, byte[] mensagemTEF, byte[] reservado);
        private static _PreAutorizacaoCreditoConfirmada dllPreAutorizacaoCreditoConfirmada = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ConfPreAutorizacaoCreditoConfirmada(System.Text.StringBuilder multiLoja, System.Text.StringBuilder numeroLoja, System.Text.StringBuilder numeroPDV, System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle, System.Text.StringBuilder dataPreAutor, System.Text.StringBuilder numeroCartao, System.Text.StringBuilder dataVencimento, System.Text.StringBuilder CVV2, System.Text.StringBuilder tipoOperacao, System.Text.StringBuilder numeroParcelas, byte[] mensagemTEF, byte[] reservado);
        private static _ConfPreAutorizacaoCreditoConfirmada dllConfPreAutorizacaoCreditoConfirmada = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoManualPOSCompleta(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder codigoEstabelecimento, System.Text.StringBuilder data, System.Text.StringBuilder hora, System.Text.StringBuilder numeroAutorizadora, System.Text.StringBuilder numeroCartao, System.Text.StringBuilder tipoOperacao, System.Text.StringBuilder numeroParcelas, System.Text.StringBuilder dataPreDatado, System.Text.StringBuilder numeroControle);
        private static _TransacaoManualPOSCompleta dllTransacaoManualPOSCompleta = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCartaoFidelidade(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder compraPontos, System.Text.StringBuilder quantidadeItensTaxaVariavel, System.Text.StringBuilder itensTaxaVariavel, System.Text.StringBuilder numeroControle);
        private static _TransacaoCartaoFidelidade dllTransacaoCartaoFidelidade = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoDebitoFidelidade(System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle);
        private static _TransacaoDebitoFidelidade dllTransacaoDebitoFidelidade = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ExtratoCartaoAutorizadorDirecao(System.Text.StringBuilder numeroCartao, System.Text.StringBuilder numeroControle);
        private static _ExtratoCartaoAutorizadorDirecao dllExtratoCartaoAutorizadorDirecao = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ConfirmaCartaoFidelidade(System.Text.StringBuilder numeroCupom);
        private static _ConfirmaCartaoFidelidade dllConfirmaCartaoFidelidade = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _RecebimentoAutorizadorDirecao(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCartao, System.Text.StringBuilder numeroControle);
        private static _RecebimentoAutorizadorDirecao dllRecebimentoAutorizadorDirecao = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _EstornoRecebimentoAutorizadorDirecao(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCartao, System.Text.StringBuilder numeroControle);
        private static _EstornoRecebimentoAutorizadorDirecao dllEstornoRecebimentoAutorizadorDirecao = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _RecebimentoCarneAutorizadorDirecao(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCartao, System.Text.StringBuilder dataVencimento, System.Text.StringBuilder numeroControle);
        private static _RecebimentoCarneAutorizadorDirecao dllRecebimentoCarneAutorizadorDirecao = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoPagamentoConvenio(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle);
        private static _TransacaoPagamentoConvenio dllTransacaoPagamentoConvenio = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ConfirmaConvenio(System.Text.StringBuilder numeroCupom);
        private static _ConfirmaConvenio dllConfirmaConvenio = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoSaqueRedecard(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupomFiscal, System.Text.StringBuilder numeroControle);
        private static _TransacaoSaqueRedecard dllTransacaoSaqueRedecard = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoSaque(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupomFiscal, System.Text.StringBuilder numeroCupom);
        private static _TransacaoSaque dllTransacaoSaque = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCDC1MIN(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupomFiscal, System.Text.StringBuilder numeroCupom);
        private static _TransacaoCDC1MIN dllTransacaoCDC1MIN = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoSIMparcelado(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupomFiscal, System.Text.StringBuilder numeroCupom);
        private static _TransacaoSIMparcelado dllTransacaoSIMparcelado = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCartaoCreditoIATA(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupomFiscal, System.Text.StringBuilder numeroCupom);
        private static _TransacaoCartaoCreditoIATA dllTransacaoCartaoCreditoIATA = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCartaoCreditoIATAConfirmada(System.Text.StringBuilder multiLoja, System.Text.StringBuilder numeroLoja, System.Text.StringBuilder numeroPDV, System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle, System.Text.StringBuilder numeroCartao, System.Text.StringBuilder dataVencimento, System.Text.StringBuilder CVV2, System.Text.StringBuilder tipoOperacao, System.Text.StringBuilder numeroParcelas, System.Text.StringBuilder valorTaxaServico, System.Text.StringBuilder valorEntrada, byte[] mensagemTEF, byte[] reservado);
        private static _TransacaoCartaoCreditoIATAConfirmada dllTransacaoCartaoCreditoIATAConfirmada = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCartaoPrivateLabel(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle);
        private static _TransacaoCartaoPrivateLabel dllTransacaoCartaoPrivateLabel = null;

        /// <summary>
        /// Balance query with coupon and control number buffers; RealizarTransacaoConsultaSaldo
        /// tags it as an administrative function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoConsultaSaldo(System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle);
        private static _TransacaoConsultaSaldo dllTransacaoConsultaSaldo = null;

        /// <summary>
        /// Takes only the control number buffer; RealizarTransacaoAtualizacaoParametrosCartao calls
        /// it with six zeros.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoAtualizacaoParametrosCartao(System.Text.StringBuilder numeroControle);
        private static _TransacaoAtualizacaoParametrosCartao dllTransacaoAtualizacaoParametrosCartao = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoConsultaSaldoCelular(System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle);
        private static _TransacaoConsultaSaldoCelular dllTransacaoConsultaSaldoCelular = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoConsultaSaldoCompleta(System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle, System.Text.StringBuilder tipoCartao, System.Text.StringBuilder permiteAlteracao, byte[] reservado);
        private static _TransacaoConsultaSaldoCompleta dllTransacaoConsultaSaldoCompleta = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ColetaCartaoDebito(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder parametrosTEF, System.Text.StringBuilder mensagemOperador);
        private static _ColetaCartaoDebito dllColetaCartaoDebito = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ConsisteDadosCartaoDebito(System.Text.StringBuilder ultimosDigitos, System.Text.StringBuilder codigoSeguranca, byte[] mensagemOperador);
        private static _ConsisteDadosCartaoDebito dllConsisteDadosCartaoDebito = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ColetaSenhaCartaoDebito(System.Text.StringBuilder numeroControle, byte[] mensagemOperador);
        private static _ColetaSenhaCartaoDebito dllColetaSenhaCartaoDebito = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ConsultaParametrosPBM(System.Text.StringBuilder numeroCupom, byte[] quantidadeRedes, byte[] dadosRedes, byte[] mensagemOperador);
        private static _ConsultaParametrosPBM dllConsultaParametrosPBM = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ConsultaProdutosPBM(System.Text.StringBuilder numeroCupom, System.Text.StringBuilder redePBM, System.Text.StringBuilder trilha1, System.Text.StringBuilder trilha2, System.Text.StringBuilder digitado, System.Text.StringBuilder autorizacao, byte[] dadosCRM, int tipoVenda, byte[] valorTotalMedicamentos, byte[] valorVista, byte[] valorCartao, byte[] codigoCredenciado, byte[] quantidadeMedicamentos, byte[] medicamentos, byte[] reservado, System.Text.StringBuilder numeroControle, byte[] mensagemOperador);
        private static _ConsultaProdutosPBM dllConsultaProdutosPBM = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoVendaPBM(System.Text.StringBuilder valorTotalMedicamentos, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder redePBM, System.Text.StringBuilder trilha1, System.Text.StringBuilder trilha2, System.Text.StringBuilder digitado, System.Text.StringBuilder autorizacao, System.Text.StringBuilder nSUConsulta, System.Text.StringBuilder dadosCRM, System.Text.StringBuilder tipoVenda, System.Text.StringBuilder valorVista, System.Text.StringBuilder valorCartao, System.Text.StringBuilder codigoCredenciado, System.Text.StringBuilder regraNegocio, byte[] quantidadeMedicamentos, byte[] medicamentos, byte[] reservado, System.Text.StringBuilder numeroControle, System.Text.StringBuilder numeroControleRede, byte[] mensagemOperador);
        private static _TransacaoVendaPBM dllTransacaoVendaPBM = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ConfirmaVendaPBM(System.Text.StringBuilder numeroControle);
        private static _ConfirmaVendaPBM dllConfirmaVendaPBM = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoReimpressaoVendaPBM();
        private static _TransacaoReimpressaoVendaPBM dllTransacaoReimpressaoVendaPBM = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCancelamentoVendaPBM(System.Text.StringBuilder numeroControle);
        private static _TransacaoCancelamentoVendaPBM dllTransacaoCancelamentoVendaPBM = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCancelamentoPreAutorizacaoPBM(System.Text.StringBuilder numeroControle);
        private static _TransacaoCancelamentoPreAutorizacaoPBM dllTransacaoCancelamentoPreAutorizacaoPBM = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoElegibilidadePBM(System.Text.StringBuilder numeroCupom, System.Text.StringBuilder redePBM, System.Text.StringBuilder matricula, System.Text.StringBuilder dadosElegibilidade, System.Text.StringBuilder numeroControle, byte[] numeroControleRede, byte[] nomeCliente, byte[] nomeMedico, byte[] InformaDependente, byte[] listaDependentes, byte[] reservado, byte[] mensagemOperador);
        private static _TransacaoElegibilidadePBM dllTransacaoElegibilidadePBM = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoPreAutorizacaoPBM(System.Text.StringBuilder numeroCupom, System.Text.StringBuilder redePBM, System.Text.StringBuilder autorizacaoElegibilidade, System.Text.StringBuilder dadosFarmaceutico, byte[] quantidadeMedicamentos, byte[] medicamentos, System.Text.StringBuilder numeroControle, byte[] numeroControleRede, byte[] reservado, byte[] mensagemOperador);
        private static _TransacaoPreAutorizacaoPBM dllTransacaoPreAutorizacaoPBM = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCancelamentoPreAutorizacaoPBM_TeleMarketing(System.Text.StringBuilder numeroEmpresa, System.Text.StringBuilder multiLoja, System.Text.StringBuilder numeroLoja, System.Text.StringBuilder numeroPDV, System.Text.StringBuilder matricula, byte[] reservado, System.Text.StringBuilder numeroControle, byte[] MensagemOperador);
        private static _TransacaoCancelamentoPreAutorizacaoPBM_TeleMarketing dllTransacaoCancelamentoPreAutorizacaoPBM_TeleMarketing = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoElegibilidadePBM_TeleMarketing(System.Text.StringBuilder numeroEmpresa, System.Text.StringBuilder multiLoja, System.Text.StringBuilder numeroLoja, System.Text.StringBuilder numeroPDV, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder redePBM, System.Text.StringBuilder Matricula, System.Text.StringBuilder dadosElegibilidade, System.Text.StringBuilder numeroControle, System.Text.StringBuilder numeroControleRede, byte[] nomeCliente, byte[] nomeMedico, System.Text.StringBuilder informaDependente, System.Text.StringBuilder listaDependentes, byte[] reservado, byte[] mensagemOperador);
        private static _TransacaoElegibilidadePBM_TeleMarketing dllTransacaoElegibilidadePBM_TeleMarketing = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoPreAutorizacaoPBM_TeleMarketing(System.Text.StringBuilder numeroEmpresa, System.Text.StringBuilder multiLoja, System.Text.StringBuilder numeroLoja, System.Text.StringBuilder numeroPDV, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder redePBM, System.Text.StringBuilder autorizacaoElegibilidade, System.Text.StringBuilder dadosFarmaceutico, byte[] quantidadeMedicamentos, byte[] medicamentos, System.Text.StringBuilder numeroControle, byte[] numeroControleRede, byte[] reservado, byte[] mensagemOperador);
        private static _TransacaoPreAutorizacaoPBM_TeleMarketing dllTransacaoPreAutorizacaoPBM_TeleMarketing = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ConsultaParametrosPBM_TeleMarketing(System.Text.StringBuilder numeroEmpresa, System.Text.StringBuilder multiLoja, System.Text.StringBuilder numeroLoja, System.Text.StringBuilder numeroPDV, System.Text.StringBuilder numeroCupom, byte[] quantidadeRedes, byte[] dadosRedes, byte[] mensagemOperador);
        private static _ConsultaParametrosPBM_TeleMarketing dllConsultaParametrosPBM_TeleMarketing = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ConsultaProdutosPBM_TeleMarketing(System.Text.StringBuilder numeroEmpresa, System.Text.StringBuilder multiLoja, System.Text.StringBuilder numeroLoja, System.Text.StringBuilder numeroPDV, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder redePBM, System.Text.StringBuilder trilha1, System.Text.StringBuilder trilha2, System.Text.StringBuilder digitado, System.Text.StringBuilder autorizacao, System.Text.StringBuilder dadosCRM, byte[] tipoVenda, byte[] valorTotalMedicamentos, byte[] valorVista, byte[] valorCartao, byte[] codigoCredenciado, byte[] quantidadeMedicamentos, byte[] medicamentos, byte[] reservado, System.Text.StringBuilder numeroControle, byte[] mensagemOperador);
        private static _ConsultaProdutosPBM_TeleMarketing dllConsultaProdutosPBM_TeleMarketing = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoVendaPBM_TeleMarketing(System.Text.StringBuilder numeroEmpresa, System.Text.StringBuilder multiLoja, System.Text.StringBuilder numeroLoja, System.Text.StringBuilder numeroPDV, System.Text.StringBuilder valorTotalMedicamentos, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder redePBM, System.Text.StringBuilder trilha1, System.Text.StringBuilder trilha2, System.Text.StringBuilder digitado, System.Text.StringBuilder autorizacao, System.Text.StringBuilder NSUConsulta, System.Text.StringBuilder dadosCRM, System.Text.StringBuilder tipoVenda, System.Text.StringBuilder valorVista, System.Text.StringBuilder valorCartao, System.Text.StringBuilder codigoCredenciado, System.Text.StringBuilder regraNegocio, byte[] quantidadeMedicamentos, byte[] medicamentos, byte[] reservado, System.Text.StringBuilder numeroControle, byte[] numeroControleRede, byte[] mensagemOperador);
        private static _TransacaoVendaPBM_TeleMarketing dllTransacaoVendaPBM_TeleMarketing = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCancelamentoVendaPBM_TeleMarketing(System.Text.StringBuilder numeroEmpresa, System.Text.StringBuilder multiLoja, System.Text.StringBuilder numeroLoja, System.Text.StringBuilder numeroPDV, System.Text.StringBuilder trilha1, System.Text.StringBuilder trilha2, System.Text.StringBuilder digitado, byte[] reservado, System.Text.StringBuilder numeroControle, byte[] mensagemOperador);
        private static _TransacaoCancelamentoVendaPBM_TeleMarketing dllTransacaoCancelamentoVendaPBM_TeleMarketing = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoAberturaVendaPBM_TeleMarketing(System.Text.StringBuilder numeroEmpresa, System.Text.StringBuilder multiLoja, System.Text.StringBuilder numeroLoja, System.Text.StringBuilder numeroPDV, System.Text.StringBuilder redePBM, System.Text.StringBuilder trilha1, System.Text.StringBuilder trilha2, System.Text.StringBuilder digitado, byte[] reservado, byte[] PedirDadosComplementares, byte[] dadosComplementares, byte[] infoDadosComplementares, byte[] mensagemOperador);
        private static _TransacaoAberturaVendaPBM_TeleMarketing dllTransacaoAberturaVendaPBM_TeleMarketing = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoVendaProdutoPBM_TeleMarketing(System.Text.StringBuilder numeroEmpresa, System.Text.StringBuilder multiLoja, System.Text.StringBuilder numeroLoja, System.Text.StringBuilder numeroPDV, System.Text.StringBuilder redePBM, System.Text.StringBuilder trilha1, System.Text.StringBuilder trilha2, System.Text.StringBuilder digitado, byte[] Medicamento, byte[] reservado, byte[] pedirDadosComplementares, System.Text.StringBuilder dadosComplementares, byte[] infoDadosComplementares, byte[] mensagemOperador);
        private static _TransacaoVendaProdutoPBM_TeleMarketing dllTransacaoVendaProdutoPBM_TeleMarketing = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoFechamentoVendaPBM_TeleMarketing(System.Text.StringBuilder numeroEmpresa, System.Text.StringBuilder multiLoja, System.Text.StringBuilder numeroLoja, System.Text.StringBuilder numeroPDV, System.Text.StringBuilder redePBM, System.Text.StringBuilder trilha1, System.Text.StringBuilder trilha2, System.Text.StringBuilder digitado, System.Text.StringBuilder confirmacao, byte[] reservado, System.Text.StringBuilder autorizacao, System.Text.StringBuilder numeroControle, byte[] mensagemOperador);
        private static _TransacaoFechamentoVendaPBM_TeleMarketing dllTransacaoFechamentoVendaPBM_TeleMarketing = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _InformaDadosMedicamentos(System.Text.StringBuilder indicativoReceita, System.Text.StringBuilder registroProfissional, System.Text.StringBuilder listaMedicamentos);
        private static _InformaDadosMedicamentos dllInformaDadosMedicamentos = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoSaqueSaldo(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle);
        private static _TransacaoSaqueSaldo dllTransacaoSaqueSaldo = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoSaqueExtrato(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle);
        private static _TransacaoSaqueExtrato dllTransacaoSaqueExtrato = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoConsultaAVS(System.Text.StringBuilder numeroControle);
        private static _TransacaoConsultaAVS dllTransacaoConsultaAVS = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoConsultaAVSConfirmada(System.Text.StringBuilder multiLoja, System.Text.StringBuilder numeroLoja, System.Text.StringBuilder numeroPDV, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle, System.Text.StringBuilder numeroCartao, System.Text.StringBuilder dataVencimento, System.Text.StringBuilder CVV2, System.Text.StringBuilder endereco, System.Text.StringBuilder numero, System.Text.StringBuilder apto, System.Text.StringBuilder bloco, System.Text.StringBuilder CEP, System.Text.StringBuilder bairro, System.Text.StringBuilder CPF, byte[] mensagemTEF, byte[] reservado);
        private static _TransacaoConsultaAVSConfirmada dllTransacaoConsultaAVSConfirmada = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoPagamentoContasVisanet(byte[] tipoConta, byte[] codigoBarras, byte[] formaPagamento, byte[] trilhaCartao, byte[] valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle);
        private static _TransacaoPagamentoContasVisanet dllTransacaoPagamentoContasVisanet = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoEspecial(int codigoTransacao, byte[] dados);
        private static _TransacaoEspecial dllTransacaoEspecial = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ConsultaValoresPrePago(System.Text.StringBuilder numeroControle, byte[] mensagemOperador);
        private static _ConsultaValoresPrePago dllConsultaValoresPrePago = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoRecargaCelular(System.Text.StringBuilder codigoArea, System.Text.StringBuilder numeroTelefone, System.Text.StringBuilder numeroControle);
        private static _TransacaoRecargaCelular dllTransacaoRecargaCelular = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ConsultaParametrosTeledata(byte[] dadosTeledata, byte[] mensagemOperador);
        private static _ConsultaParametrosTeledata dllConsultaParametrosTeledata = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ConsultaChequesGarantidos(byte[] tipoDocumento, byte[] numeroDocumento, byte[] dataInicialConsulta, byte[] dataFinalConsulta, System.Text.StringBuilder numeroControle);
        private static _ConsultaChequesGarantidos dllConsultaChequesGarantidos = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoSaqueCompleta(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupomFiscal, System.Text.StringBuilder numeroControle, System.Text.StringBuilder tipoTransacao, System.Text.StringBuilder planoPagamento, System.Text.StringBuilder numeroParcelas, System.Text.StringBuilder permiteAlteracao, System.Text.StringBuilder reservado);
        private static _TransacaoSaqueCompleta dllTransacaoSaqueCompleta = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCartaoCompraSaque(byte[] valorCompra, byte[] valorSaque, byte[] numeroCupom, System.Text.StringBuilder numeroControle);
        private static _TransacaoCartaoCompraSaque dllTransacaoCartaoCompraSaque = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCartaoCompraSaqueCompleta(byte[] valorCompra, byte[] valorSaque, byte[] numeroCupom, System.Text.StringBuilder numeroControle, System.Text.StringBuilder permiteAlteracao);
        private static _TransacaoCartaoCompraSaqueCompleta dllTransacaoCartaoCompraSaqueCompleta = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TesteRedeAtiva(System.Text.StringBuilder numeroEmpresa, System.Text.StringBuilder numeroLoja, System.Text.StringBuilder numeroPDV, System.Text.StringBuilder codigoRede, byte[] statusRede, byte[] mensagemOperador);
        private static _TesteRedeAtiva dllTesteRedeAtiva = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCadastraSenha(System.Text.StringBuilder numeroControle);
        private static _TransacaoCadastraSenha dllTransacaoCadastraSenha = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ConfiguraFluxoExternoDTEF5();
        private static _ConfiguraFluxoExternoDTEF5 dllConfiguraFluxoExternoDTEF5 = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TrataDesfazimento(int tratar);
        private static _TrataDesfazimento dllTrataDesfazimento = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ConsultaTransacao(System.Text.StringBuilder numeroEmpresa, System.Text.StringBuilder numeroLoja, System.Text.StringBuilder numeroPDV, System.Text.StringBuilder solicitacao, byte[] resposta, byte[] mensagemErro);
        private static _ConsultaTransacao dllConsultaTransacao = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoeValeGas(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle, System.Text.StringBuilder numeroValeGas);
        private static _TransacaoeValeGas dllTransacaoeValeGas = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoConsultaeValeGas(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle, System.Text.StringBuilder numeroValeGas, byte[] dadosRetorno);
        private static _TransacaoConsultaeValeGas dllTransacaoConsultaeValeGas = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCancelamentoPadrao(System.Text.StringBuilder numeroControle);
        private static _TransacaoCancelamentoPadrao dllTransacaoCancelamentoPadrao = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ConfiguraModoTeleMarketing(System.Text.StringBuilder modo);
        private static _ConfiguraModoTeleMarketing dllConfiguraModoTeleMarketing = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ConfirmaCartaoTeleMarketing(System.Text.StringBuilder multiLoja, System.Text.StringBuilder numeroLoja, System.Text.StringBuilder numeroPDV, System.Text.StringBuilder numeroControle, byte[] mensagemTEF, System.Text.StringBuilder reservado);
        private static _ConfirmaCartaoTeleMarketing dllConfirmaCartaoTeleMarketing = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _DesfazCartaoTeleMarketing(System.Text.StringBuilder multiLoja, System.Text.StringBuilder numeroLoja, System.Text.StringBuilder numeroPDV, System.Text.StringBuilder numeroControle, byte[] mensagemTEF, System.Text.StringBuilder reservado);
        private static _DesfazCartaoTeleMarketing dllDesfazCartaoTeleMarketing = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoEstatistica(System.Text.StringBuilder numeroControle);
        private static _TransacaoEstatistica dllTransacaoEstatistica = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoInjecaoChaves(System.Text.StringBuilder numeroControle);
        private static _TransacaoInjecaoChaves dllTransacaoInjecaoChaves = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoTrocoSurpresa(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle, byte[] mensagemTEF, System.Text.StringBuilder reservado);
        private static _TransacaoTrocoSurpresa dllTransacaoTrocoSurpresa = null;

        /// <summary>
        /// Receives the fixed-width automation name, version and reserved text that Inicializar
        /// pads to 20, 20 and 256 characters right after starting the driver.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _IdentificacaoAutomacaoComercial(System.Text.StringBuilder nomeAutomacao, System.Text.StringBuilder versaoAutomacao, System.Text.StringBuilder reservado);
        private static _IdentificacaoAutomacaoComercial dllIdentificacaoAutomacaoComercial = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ConsultaTabelasValeGas(System.Text.StringBuilder numeroControle, byte[] mensagemOperador);
        private static _ConsultaTabelasValeGas dllConsultaTabelasValeGas = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _DefineBandeiraTransacao(System.Text.StringBuilder codigoBandeira);
        private static _DefineBandeiraTransacao dllDefineBandeiraTransacao = null;

        /// <summary>
        /// Receives the six-character network selector built by DefinirRedeTransacaoDTEF; the fleet
        /// path sets it before the transaction and resets it to the default afterwards.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _DefineRedeTransacao(System.Text.StringBuilder codigoRede);
        private static _DefineRedeTransacao dllDefineRedeTransacao = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoAbreLote(System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle, byte[] MensagemTEF, byte[] reservado);
        private static _TransacaoAbreLote dllTransacaoAbreLote = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoFechaLote(System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle, byte[] mensagemTEF, byte[] reservado);
        private static _TransacaoFechaLote dllTransacaoFechaLote = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ConfiguraEmpresaLojaPDV(System.Text.StringBuilder numeroEmpresa, System.Text.StringBuilder numeroLoja, System.Text.StringBuilder numeroPDV);
        private static _ConfiguraEmpresaLojaPDV dllConfiguraEmpresaLojaPDV = null;

        /// <summary>
        /// Takes coupon and control number buffers; RealizarTransacaoResgatePremio calls it and
        /// tags the result as an administrative function.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoResgatePremio(System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle);
        private static _TransacaoResgatePremio dllTransacaoResgatePremio = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoVendaPOS(System.Text.StringBuilder CNPJ, System.Text.StringBuilder numeroSerie, System.Text.StringBuilder codigoFrentista, System.Text.StringBuilder CPFCNPJ, System.Text.StringBuilder pagamentoTEF, System.Text.StringBuilder cartaoProprio, System.Text.StringBuilder valor, System.Text.StringBuilder telefoneCliente, System.Text.StringBuilder codigoOrigem, System.Text.StringBuilder saldoPontos, System.Text.StringBuilder codigoPesquisa, System.Text.StringBuilder reservado, System.Text.StringBuilder numeroControle);
        private static _TransacaoVendaPOS dllTransacaoVendaPOS = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoEstornoVendaPOS(System.Text.StringBuilder CNPJ, System.Text.StringBuilder numeroSerie, System.Text.StringBuilder codigoFrentista, System.Text.StringBuilder CPFCNPJ, System.Text.StringBuilder dataEstorno, System.Text.StringBuilder NSUEstorno, System.Text.StringBuilder autorizacaoEstorno, System.Text.StringBuilder saldoPontos, System.Text.StringBuilder numeroControle);
        private static _TransacaoEstornoVendaPOS dllTransacaoEstornoVendaPOS = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _BuscaTabelaDTEF(int tipoTabela, System.Text.StringBuilder numeroControle);
        private static _BuscaTabelaDTEF dllBuscaTabelaDTEF = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoContratacao(System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle);
        private static _TransacaoContratacao dllTransacaoContratacao = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoPrimeiraCompra(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle);
        private static _TransacaoPrimeiraCompra dllTransacaoPrimeiraCompra = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCadastro(System.Text.StringBuilder CNPJ, System.Text.StringBuilder numeroSerie, System.Text.StringBuilder codigoFrentista, System.Text.StringBuilder CPFCNPJ, System.Text.StringBuilder telefoneCliente, System.Text.StringBuilder reservado, System.Text.StringBuilder numeroControle);
        private static _TransacaoCadastro dllTransacaoCadastro = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ProcuraPinPad(byte[] dados);
        private static _ProcuraPinPad dllProcuraPinPad = null;

        /// <summary>
        /// Takes value, coupon, control number and a 128-character reserved buffer whose first
        /// character RealizarFuncoesAdministrativas sets from its flag.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoFuncoesAdministrativas(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle, System.Text.StringBuilder reservado);
        private static _TransacaoFuncoesAdministrativas dllTransacaoFuncoesAdministrativas = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoQuitacaoCartaFrete(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle);
        private static _TransacaoQuitacaoCartaFrete dllTransacaoQuitacaoCartaFrete = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoQuitacaoCartaFreteCompleta(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle, System.Text.StringBuilder numeroCartaFrete, System.Text.StringBuilder quantidadeChegada, System.Text.StringBuilder permiteAlteracao, System.Text.StringBuilder reservado);
        private static _TransacaoQuitacaoCartaFreteCompleta dllTransacaoQuitacaoCartaFreteCompleta = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCartaoCrediario(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle);
        private static _TransacaoCartaoCrediario dllTransacaoCartaoCrediario = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoSimulacaoCrediario(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle);
        private static _TransacaoSimulacaoCrediario dllTransacaoSimulacaoCrediario = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoPagamentoPrivateLabelCompleta(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle, System.Text.StringBuilder indicadorDigitacao, System.Text.StringBuilder codigoBarras, System.Text.StringBuilder numeroCartao, System.Text.StringBuilder codigoRede, System.Text.StringBuilder permiteAlteracao, System.Text.StringBuilder reservado);
        private static _TransacaoPagamentoPrivateLabelCompleta dllTransacaoPagamentoPrivateLabelCompleta = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCargaCartao(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle);
        private static _TransacaoCargaCartao dllTransacaoCargaCartao = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoRecargaCartao(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle);
        private static _TransacaoRecargaCartao dllTransacaoRecargaCartao = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _CadastraPDVTelemarketing(System.Text.StringBuilder numeroEmpresa, System.Text.StringBuilder numeroLoja, System.Text.StringBuilder numeroPDV, byte[] mensagemTEF);
        private static _CadastraPDVTelemarketing dllCadastraPDVTelemarketing = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoCartaoCrediarioCompleta(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle, System.Text.StringBuilder numeroParcelas, System.Text.StringBuilder dataParcela1, System.Text.StringBuilder valorParcela1, System.Text.StringBuilder valorEntrada, System.Text.StringBuilder permiteAlteracao, byte[] reservado);
        private static _TransacaoCartaoCrediarioCompleta dllTransacaoCartaoCrediarioCompleta = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoConsultaPlanos(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroControle, System.Text.StringBuilder reservado, System.Text.StringBuilder planos);
        private static _TransacaoConsultaPlanos dllTransacaoConsultaPlanos = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ConsultaCadastroPDV(byte[] Mensagem);
        private static _ConsultaCadastroPDV dllConsultaCadastroPDV = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _ConsultaCadastroPDVTelemarketing(System.Text.StringBuilder numeroEmpresa, System.Text.StringBuilder numeroLoja, System.Text.StringBuilder numeroPDV, byte[] mensagemTEF);
        private static _ConsultaCadastroPDVTelemarketing dllConsultaCadastroPDVTelemarketing = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoSimulacaoSaque(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle);
        private static _TransacaoSimulacaoSaque dllTransacaoSimulacaoSaque = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoBloqueioCartao(System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle);
        private static _TransacaoBloqueioCartao dllTransacaoBloqueioCartao = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoDesbloqueioCartao(System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle);
        private static _TransacaoDesbloqueioCartao dllTransacaoDesbloqueioCartao = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoConsultaCadastroCPFCompleta(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle, System.Text.StringBuilder tipoOperacao, byte[] docEmissor, System.Text.StringBuilder permiteAlteracao, System.Text.StringBuilder reservado);
        private static _TransacaoConsultaCadastroCPFCompleta dllTransacaoConsultaCadastroCPFCompleta = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoDepositoCompleta(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle, System.Text.StringBuilder tipoOperacao, byte[] docEmissor, byte[] docDestinatario, System.Text.StringBuilder permiteAlteracao, System.Text.StringBuilder reservado);
        private static _TransacaoDepositoCompleta dllTransacaoDepositoCompleta = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoSaqueDomesticoCompleta(System.Text.StringBuilder valorTransacao, System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle, System.Text.StringBuilder tipoOperacao, System.Text.StringBuilder codigoPIN, System.Text.StringBuilder docDestinatario, System.Text.StringBuilder permiteAlteracao, System.Text.StringBuilder reservado);
        private static _TransacaoSaqueDomesticoCompleta dllTransacaoSaqueDomesticoCompleta = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _TransacaoAlteraSenhaUsuarioDTEF(System.Text.StringBuilder numeroCupom, System.Text.StringBuilder numeroControle);
        private static _TransacaoAlteraSenhaUsuarioDTEF dllTransacaoAlteraSenhaUsuarioDTEF = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int _DefineParametroTransacao(int codigoParametro, System.Text.StringBuilder valorParametro, int tamanhoParametro);
        private static _DefineParametroTransacao dllDefineParametroTransacao = null;

        #endregion

        #region Funções de callback da DLL

        #region PDVDisplayTerminal

        /// <summary>
        /// Each callback block pairs a registration export, a GCHandle field, the managed delegate
        /// type and its handler. The handle keeps the delegate object reachable while native code
        /// holds its function pointer; if the delegate were collected, the driver would call into
        /// freed code. Finalizar frees every handle only after FinalizaDPOS.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _RegPDVDisplayTerminal(_CallBackPDVDisplayTerminal cbDisplayTerminal);
        private static _RegPDVDisplayTerminal dllRegPDVDisplayTerminal = null;
        /// <summary>
        /// Allocated in Inicializar and freed in Finalizar; an unallocated handle reports
        /// IsAllocated false, which Finalizar checks before freeing.
        /// </summary>
        private static GCHandle gcHandleDisplayTerminal;
        public delegate void _CallBackPDVDisplayTerminal(System.Text.StringBuilder mensagem);
        /// <summary>
        /// Logs the text and forwards it to gerenciadorTelas as a plain string, so the screen code
        /// never keeps a reference to the driver's marshalled buffer.
        /// </summary>
        private static void CallBackPDVDisplayTerminal(System.Text.StringBuilder mensagem)
        {
            Util.GerarLog(TiposLog.Debug_TEF, "DisplayTerminal: " + mensagem, TiposLogComunicacao.Dpos);
            gerenciadorTelas.DisplayTerminal(mensagem.ToString());
        }

        #endregion

        #region PDVDisplayErro

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _RegPDVDisplayErro(_CallBackPDVDisplayErro cbDisplayErro);
        private static _RegPDVDisplayErro dllRegPDVDisplayErro = null;
        private static GCHandle gcHandleDisplayErro;
        public delegate void _CallBackPDVDisplayErro(System.Text.StringBuilder mensagem);
        /// <summary>
        /// Same flow as the terminal display handler, but declared public, unlike the other
        /// handlers, so it can be called from outside the class as well as by the driver.
        /// </summary>
        public static void CallBackPDVDisplayErro(System.Text.StringBuilder mensagem)
        {
            Util.GerarLog(TiposLog.Debug_TEF, "DisplayErro: " + mensagem, TiposLogComunicacao.Dpos);
            gerenciadorTelas.DisplayErro(mensagem.ToString());
        }

        #endregion

        #region PDVMensagem

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _RegPDVMensagem(_CallBackPDVMensagem cbPDVMensagem);
        private static _RegPDVMensagem dllRegPDVMensagem = null;
        private static GCHandle gcHandleMensagem;
        public delegate void _CallBackPDVMensagem(System.Text.StringBuilder mensagem);
        /// <summary>
        /// Logs the message and passes it to the screen manager's general message display; nothing
        /// is returned to the driver.
        /// </summary>
        private static void CallBackPDVMensagem(System.Text.StringBuilder mensagem)
        {
            Util.GerarLog(TiposLog.Debug_TEF, "Mensagem: " + mensagem, TiposLogComunicacao.Dpos);
            gerenciadorTelas.Mensagem(mensagem.ToString());
        }

        #endregion

        #region PDVBeep

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _RegPDVBeep(_CallBackPDVBeep cbPDVBeep);
        private static _RegPDVBeep dllRegPDVBeep = null;
        private static GCHandle gcHandleBeep;
        public delegate void _CallBackPDVBeep();
        /// <summary>
        /// Carries no data; it only logs and asks the screen manager to beep.
        /// </summary>
        private static void CallBackPDVBeep()
        {
            Util.GerarLog(TiposLog.Debug_TEF, "Beep", TiposLogComunicacao.Dpos);
            gerenciadorTelas.Beep();
        }

        #endregion

        #region PDVSolicitaConfirmacao

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _RegPDVSolicitaConfirmacao(_CallBackPDVSolicitaConfirmacao cbSolicitaConfirmacao);
        private static _RegPDVSolicitaConfirmacao dllRegPDVSolicitaConfirmacao = null;
        private static GCHandle gcHandleSolicitaConfirmacao;
        public delegate int _CallBackPDVSolicitaConfirmacao(System.Text.StringBuilder mensagem);
        /// <summary>
        /// Returns the screen manager's answer unchanged as the driver's result; this code attaches
        /// no meaning to the value and only logs it.
        /// </summary>
        private static int CallBackPDVSolicitaConfirmacao(System.Text.StringBuilder mensagem)
        {
            Util.GerarLog(TiposLog.Debug_TEF, "Solicita confirmação: " + mensagem, TiposLogComunicacao.Dpos);
            int iSim = gerenciadorTelas.SolicitaConfirmacao(mensagem.ToString());
            Util.GerarLog(TiposLog.Debug_TEF, "Resposta confirmação: " + iSim, TiposLogComunicacao.Sistema);
            return iSim;
        }

        #endregion

        #region PDVEntraCartao

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _RegPDVEntraCartao(_CallBackEntraCartao cbEntraCartao);
        private static _RegPDVEntraCartao dllRegPDVEntraCartao = null;
        private static GCHandle gcHandleEntraCartao;
        public delegate int _CallBackEntraCartao(System.Text.StringBuilder label, IntPtr cartao);
        /// <summary>
        /// The driver supplies a prompt and a raw pointer to its own card-number buffer. A zero
        /// result from the screen manager means the cashier confirmed, and only then is the buffer
        /// written; any other value goes back to the driver with the buffer left as it was.
        /// </summary>
        private static int CallBackPDVEntraCartao(StringBuilder label, IntPtr cartao)
        {
            string labelDescricao = label.ToString();
            string numCartao = "";
            Util.GerarLog(TiposLog.Debug_TEF, "EntraCartao: " + labelDescricao, TiposLogComunicacao.Dpos);

            // numCartao starts empty, so the screen is given no suggested number.
            int iRetorno = gerenciadorTelas.EntraCartao(labelDescricao, ref numCartao);
            if (iRetorno == 0) //Usuário confirmou a operação e selecionou um cartão
            {
                //Codifica o número do cartão para enviar para o DPOS
                byte[] baCartao = new byte[numCartao.Length + 1];
                // The typed number plus a terminating NUL is copied straight into native memory;
                // Marshal.Copy does not check the target size, so the driver's buffer must hold at
                // least that many bytes. A 16-digit card writes 17 bytes.
                baCartao = ASCIIEncoding.ASCII.GetBytes(numCartao + '\0');
                Marshal.Copy(baCartao, 0, cartao, baCartao.Length);

                //Grava em um log os 6 primeiros dígitos do cartão informado. Isso facilitará na descoberta de problemas de cartão com o DPOS
                if (numCartao.Length > 6)
                {
                    // Only the first six digits are logged, and only when the number is longer
                    // than six characters; a shorter entry is logged without any digits.
                    Util.GerarLog(TiposLog.Debug_TEF, "Foi informado um cartão começado por " + numCartao.Substring(0, 6), TiposLogComunicacao.Sistema);
                    return iRetorno;
                }

                Util.GerarLog(TiposLog.Debug_TEF, "Foi informado um cartão", TiposLogComunicacao.Sistema);
                return iRetorno;
            }

            Util.GerarLog(TiposLog.Debug_TEF, "Operação cancelada pelo usuário", TiposLogComunicacao.Sistema);
            return iRetorno;
        }

        #endregion

        #region PDVEntraDataValidade

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _RegPDVEntraDataValidade(_CallBackPDVEntraDataValidade cbPDVEntraDataValidade);
        private static _RegPDVEntraDataValidade dllRegPDVEntraDataValidade = null;
        private static GCHandle gcHandleEntraDataValidade;
        /// <summary>
        /// The delegate names its pointer dataValidade and the handler uses the same name; it
        /// points at the driver's date buffer, read before and written after the prompt.
        /// </summary>
        public delegate int _CallBackPDVEntraDataValidade(System.Text.StringBuilder label, IntPtr dataValidade);
        /// <summary>
        /// Reads the driver's suggested value as five raw bytes, shows it for editing and, on a
        /// zero result, writes the edited text plus NUL back to the same address.
        /// </summary>
        private static int CallBackEntraDataValidade(System.Text.StringBuilder label, IntPtr dataValidade)
        {
            string labelDescricao = label.ToString();
            // Exactly five bytes are copied even when the suggestion is shorter, so NUL bytes
            // inside it become NUL characters in the string passed to the screen.
            byte[] dataSugerida = new byte[5];
            Marshal.Copy(dataValidade, dataSugerida, 0, dataSugerida.Length);
            string dataSugeridaFormatada = System.Text.Encoding.ASCII.GetString(dataSugerida);
            Util.GerarLog(TiposLog.Debug_TEF, string.Format("EntraDataValidade: {0} - DataSugerida: {1}", labelDescricao, dataSugeridaFormatada), TiposLogComunicacao.Dpos);

            int iRetorno = gerenciadorTelas.EntraDataValidade(labelDescricao, ref dataSugeridaFormatada);
            if (iRetorno == 0)
            {
                //Codifica o valor para envio ao DPOS
                dataSugerida = ASCIIEncoding.ASCII.GetBytes(dataSugeridaFormatada + '\0');
                // The number of bytes written follows the edited text plus one, not the five bytes
                // that were read, so the edited value must fit the driver's buffer.
                Marshal.Copy(dataSugerida, 0, dataValidade, dataSugerida.Length);
                Util.GerarLog(TiposLog.Debug_TEF, "Data informada: " + dataSugeridaFormatada, TiposLogComunicacao.Sistema);
                return iRetorno;
            }

            Util.GerarLog(TiposLog.Debug_TEF, "Operação cancelada pelo usuário", TiposLogComunicacao.Sistema);
            return iRetorno;
        }  
        #endregion

        #region PDVEntraData

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _RegPDVEntraData(_CallBackEntraData bcEntraData);
        private static _RegPDVEntraData dllRegPDVEntraData = null;
        private static GCHandle gcHandleEntraData;
        public delegate int _CallBackEntraData(System.Text.StringBuilder label, IntPtr dataValidade);
        /// <summary>
        /// Same flow as CallBackEntraDataValidade but with a nine-byte suggestion; the delegate
        /// type calls its pointer dataValidade while the handler calls it data, both being the
        /// driver's date buffer.
        /// </summary>
        private static int CallBackEntraData(System.Text.StringBuilder label, IntPtr data)
        {
            string labelDescricao = label.ToString();
            byte[] dataSugerida = new byte[9];
            // Nine bytes are read regardless of the suggestion's real length, so any trailing NULs
            // are carried into the text shown to the cashier.
            Marshal.Copy(data, dataSugerida, 0, dataSugerida.Length);
            string dataSugeridaFormatada = System.Text.Encoding.ASCII.GetString(dataSugerida);
            Util.GerarLog(TiposLog.Debug_TEF, string.Format("EntraData: {0} - DataSugerida: {1}", labelDescricao, dataSugeridaFormatada), TiposLogComunicacao.Dpos);

            int iRetorno = gerenciadorTelas.EntraData(labelDescricao, ref dataSugeridaFormatada);
            if (iRetorno == 0)
            {
                //Codifica o valor para envio ao DPOS
                dataSugerida = ASCIIEncoding.ASCII.GetBytes(dataSugeridaFormatada + '\0');
                Marshal.Copy(dataSugerida, 0, data, dataSugerida.Length);
                Util.GerarLog(TiposLog.Debug_TEF, "Data informada: " + dataSugeridaFormatada, TiposLogComunicacao.Sistema);
                return iRetorno;
            }

            Util.GerarLog(TiposLog.Debug_TEF, "Operação cancelada pelo usuário", TiposLogComunicacao.Sistema);
            return iRetorno;
        }

        #endregion

        #region PDVEntraCodigoSeguranca

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _RegPDVEntraCodigoSeguranca(_CallBackPDVEntraCodigoSeguranca cbEntraCodigoSeguranca);
        private static _RegPDVEntraCodigoSeguranca dllRegPDVEntraCodigoSeguranca = null;
        private static GCHandle gcHandleEntraCodigoSeguranca;
        public delegate int _CallBackPDVEntraCodigoSeguranca(System.Text.StringBuilder label, IntPtr entraCodigoSeguranca, int tamanhoMax);
        /// <summary>
        /// Prompts for a security code of at most tamanhoMax characters and writes it plus NUL into
        /// the driver's buffer only when the screen returns zero.
        /// </summary>
        private static int CallBackPDVEntraCodigoSeguranca(System.Text.StringBuilder label, IntPtr entraCodigoSeguranca, int tamanhoMax)
        {
            string labelDescricao = label.ToString();
            byte[] codigoSugerido = new byte[tamanhoMax + 1];
            // The suggestion is tamanhoMax+1 NUL characters and is never read from the driver, so
            // the screen always starts blank; for tamanhoMax 4 that is five NULs.
            string codigoSugeridoFormatada = System.Text.Encoding.ASCII.GetString(codigoSugerido);
            Util.GerarLog(TiposLog.Debug_TEF, string.Format("EntraCodigoSeguranca: {0}", labelDescricao), TiposLogComunicacao.Dpos);

            int iRetorno = gerenciadorTelas.EntraCodigoSeguranca(labelDescricao, ref codigoSugeridoFormatada, tamanhoMax);
            if (iRetorno == 0)
            {
                //Codifica o valor para envio ao DPOS
                codigoSugerido = ASCIIEncoding.ASCII.GetBytes(codigoSugeridoFormatada + '\0');
                Marshal.Copy(codigoSugerido, 0, entraCodigoSeguranca, codigoSugerido.Length);
                // Only the length of the entered code is logged, never its digits.
                Util.GerarLog(TiposLog.Debug_TEF, "Foi informado um código com " + codigoSugeridoFormatada.Length + " dígitos", TiposLogComunicacao.Sistema);
                return iRetorno;
            }

            Util.GerarLog(TiposLog.Debug_TEF, "Operação cancelada pelo usuário", TiposLogComunicacao.Sistema);
            return iRetorno;
        }

        #endregion

        #region PDVSelecionaOpcao

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _RegPDVSelecionaOpcao(_CallBackPDVSelecionaOpcao cbPDVSelecionaOpcao);
        private static _RegPDVSelecionaOpcao dllRegPDVSelecionaOpcao = null;
        private static GCHandle gcHandleSelecionaOpcao;
        public delegate int _CallBackPDVSelecionaOpcao(System.Text.StringBuilder label, System.Text.StringBuilder opcoes, ref int opcaoSelecionada);
        /// <summary>
        /// Works on a local copy of the driver's current index so that the ref parameter, which
        /// marshals back to the driver, changes only when the screen returns zero; on cancel the
        /// driver keeps its original index.
        /// </summary>
        private static int CallBackPDVSelecionaOpcao(System.Text.StringBuilder label, System.Text.StringBuilder opcoes, ref int opcaoSelecionada)
        {
            string labelDescricao = label.ToString();
            string opcoesDescricao = opcoes.ToString();
            int opcaoSelecionadaForm = opcaoSelecionada;

            Util.GerarLog(TiposLog.Debug_TEF, string.Format("SelecionaOpcao: {0}, Opções: {1}", labelDescricao, opcoesDescricao), TiposLogComunicacao.Dpos);
            int iRetorno = gerenciadorTelas.SelecionaOpcao(labelDescricao, opcoesDescricao, ref opcaoSelecionadaForm);
            if (iRetorno == 0)
            {
                opcaoSelecionada = opcaoSelecionadaForm;
                Util.GerarLog(TiposLog.Debug_TEF, "Índice da opção selecionada: " + opcaoSelecionada, TiposLogComunicacao.Sistema);
                return iRetorno;
            }
            Util.GerarLog(TiposLog.Debug_TEF, "Operação cancelada pelo usuário", TiposLogComunicacao.Sistema);
            return iRetorno;
        }

        #endregion

        #region PDVEntraValor

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _RegPDVEntraValor(_CallBackPDVEntraValor cbPDVEntraValor);
        private static _RegPDVEntraValor dllRegPDVEntraValor = null;
        private static GCHandle gcHandleEntraValor;
        public delegate int _CallBackPDVEntraValor(System.Text.StringBuilder label, IntPtr valor, System.Text.StringBuilder valorMinimo, System.Text.StringBuilder valorMaximo);
        /// <summary>
        /// Reads the suggested amount and the limits, all in cents, asks the screen for a value
        /// within them and writes the confirmed amount back in the same twelve-digit cents form.
        /// </summary>
        private static int CallBackPDVEntraValor(System.Text.StringBuilder label, System.IntPtr valor, System.Text.StringBuilder valorMinimo, System.Text.StringBuilder valorMaximo)
        {
            byte[] Valor = new byte[12];
            char[] valorASCII = new char[12];
            string labelDescricao = label.ToString();
            // Minimum and maximum arrive as digit strings in cents and are divided by 100; text
            // that does not convert falls back to 0. "000000000500" becomes 5.00.
            decimal valorMinimoTrans = Conversor.ToDecimalDef(valorMinimo.ToString(), 0) / 100.0m;
            decimal valorMaximoTrans = Conversor.ToDecimalDef(valorMaximo.ToString(), 0) / 100.0m;
            
            // Copies exactly twelve bytes of the suggested amount from the driver's buffer before
            // converting them.
            Marshal.Copy(valor, Valor, 0, Valor.Length);
            decimal dValorSugerido = Conversor.ToDecimalDef(ASCIIEncoding.ASCII.GetString(Valor), 0) / 100.0m;
            Util.GerarLog(TiposLog.Debug_TEF, string.Format("EntraValor: {0}, ValorSugerido: {1}", labelDescricao, dValorSugerido), TiposLogComunicacao.Dpos);

            int iRetorno = gerenciadorTelas.EntraValor(labelDescricao, ref dValorSugerido, valorMinimoTrans, valorMaximoTrans);
            if (iRetorno == 0)
            {
                // Converts the edited decimal back to twelve digits in cents with a trailing NUL,
                // 13 bytes in total; 12.5 becomes "000000001250" when the current culture uses a
                // comma decimal separator, which FormataValorDPOS strips.
                Valor = ASCIIEncoding.ASCII.GetBytes(FormataValorDPOS(12, (double)dValorSugerido) + '\0');
                Marshal.Copy(Valor, 0, valor, Valor.Length);
                Util.GerarLog(TiposLog.Debug_TEF, string.Format("Valor informado: {0}", dValorSugerido), TiposLogComunicacao.Sistema);
                return iRetorno;
            }

            Util.GerarLog(TiposLog.Debug_TEF, "Operação cancelada pelo usuário", TiposLogComunicacao.Sistema);
            return iRetorno;
        }

        #endregion

        #region PDVEntraValorEspecial

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _RegPDVEntraValorEspecial(_CallBackPDVEntraValorEspecial cbPDVEntraValorEspecial);
        private static _RegPDVEntraValorEspecial dllRegPDVEntraValorEspecial = null;
        private static GCHandle gcHandleEntraValorEspecial;
        public delegate int _CallBackPDVEntraValorEspecial(System.Text.StringBuilder label, IntPtr valor, System.Text.StringBuilder parametros);
        /// <summary>
        /// Like CallBackPDVEntraValor, but the scale is not fixed at two decimals: the parameters
        /// text carries the minimum in characters 0 to 11, the maximum in 12 to 23 and the number
        /// of decimal places in character 24.
        /// </summary>
        private static int CallBackPDVEntraValorEspecial(System.Text.StringBuilder label, IntPtr valor, System.Text.StringBuilder parametros)
        {
            byte[] Valor = new byte[12];
            char[] valorASCII = new char[12];
            string labelDescricao = label.ToString();
            string parametrosDesfiados = parametros.ToString();

            Marshal.Copy(valor, Valor, 0, Valor.Length);
            string valSug = ASCIIEncoding.ASCII.GetString(Valor);

            // A non-digit scale character falls back to 0, and Math.Pow(10, 0) is 1, so the values
            // are then used unscaled; the parameters text must still have at least 25 characters
            // or Substring throws.
            var tamanhoParam = Conversor.ToIntDef(parametrosDesfiados.Substring(24, 1), 0);

            decimal valorMinimoTrans = Conversor.ToDecimalDef(parametrosDesfiados.Substring(0, 12), 0) / (decimal)Math.Pow(10, tamanhoParam);
            decimal valorMaximoTrans = Conversor.ToDecimalDef(parametrosDesfiados.Substring(12, 12), 0) / (decimal)Math.Pow(10, tamanhoParam);
            // All three values share the same scale: with scale 3, a suggestion "000000012345"
            // becomes 12.345.
            decimal valorSugerido = Conversor.ToDecimalDef(valSug, 0) / (decimal)Math.Pow(10, tamanhoParam);

            Util.GerarLog(TiposLog.Debug_TEF, string.Format("EntraValorEspecial: {0}, ValorSugerido: {1}", labelDescricao, valorSugerido), TiposLogComunicacao.Dpos);

            int iRetorno = gerenciadorTelas.EntraValorEspecial(labelDescricao, ref valorSugerido, valorMinimoTrans, valorMaximoTrans, tamanhoParam);
            if (iRetorno == 0)
            {
                // Written back through the overload that takes the scale, so scale 3 turns 12.345
                // into "000000012345" followed by a NUL.
                Valor = ASCIIEncoding.ASCII.GetBytes(FormataValorDPOS(12, (double)valorSugerido, tamanhoParam) + '\0');
                Marshal.Copy(Valor, 0, valor, Valor.Length);
                Util.GerarLog(TiposLog.Debug_TEF, string.Format("Valor informado: {0}", valorSugerido), TiposLogComunicacao.Sistema);
                return iRetorno;
            }

            Util.GerarLog(TiposLog.Debug_TEF, "Operação cancelada pelo usuário", TiposLogComunicacao.Sistema);
            return iRetorno;
        }

        #endregion

        #region PDVEntraNumero

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _RegPDVEntraNumero(_CallBackPDVEntraNumero cbEntraNumero);
        private static _RegPDVEntraNumero dllRegPDVEntraNumero = null;
        private static GCHandle gcHandleEntraNumero;
        public delegate int _CallBackPDVEntraNumero(System.Text.StringBuilder label, IntPtr numero, System.Text.StringBuilder numeroMinimo, System.Text.StringBuilder numeroMaximo, int minimoDigitos, int maximoDigitos, int digitosExatos);
        /// <summary>
        /// Reads a 13-byte suggestion, shows it with the numeric and digit-count limits and, on
        /// confirmation, writes the digits back without a NUL, then re-reads the buffer as a
        /// NUL-terminated string to detect characters left over from the old content.
        /// </summary>
        private static int CallBackPDVEntraNumero(System.Text.StringBuilder label, System.IntPtr numero, System.Text.StringBuilder numeroMinimo, System.Text.StringBuilder numeroMaximo, int minimoDigitos, int maximoDigitos, int digitosExatos)
        {
            byte[] Numero = new byte[13];
            string labelDescricao = label.ToString();
            // Minimum and maximum come as digit text and are converted to long so the screen can
            // check the range.
            long numeroMinimoTrans = Util.ToInt64(numeroMinimo.ToString());
            long numeroMaximoTrans = Util.ToInt64(numeroMaximo.ToString());
            Marshal.Copy(numero, Numero, 0, Numero.Length);
            string numSug = ASCIIEncoding.ASCII.GetString(Numero);
            Util.GerarLog(TiposLog.Debug_TEF, string.Format("EntraNumero: {0}, NumeroSugerido: {1}", labelDescricao, numSug), TiposLogComunicacao.Dpos);
            
            int iRetorno = gerenciadorTelas.EntraNumero(labelDescricao, ref numSug, numeroMinimoTrans, numeroMaximoTrans, minimoDigitos, maximoDigitos, digitosExatos);
            if (iRetorno == 0)
            {
                // No terminator is added here, so a shorter entry leaves the tail of the previous
                // buffer content in place.
                Numero = ASCIIEncoding.ASCII.GetBytes(numSug);
                Marshal.Copy(Numero, 0, numero, Numero.Length);
                int tamNumero = Marshal.PtrToStringAnsi(numero).Length;

                // When the re-read text is longer than the typed text, than the text of
                // numeroMaximo or than digitosExatos, the buffer is zeroed over the re-read length
                // and rewritten padded with NULs. Example: suggestion "12345", typed "12": the
                // buffer reads back "12345", length 5 is greater than 2, so five NULs are written
                // and then "12" padded to the target width.
                if (tamNumero > numSug.Length || tamNumero > numeroMaximo.ToString().Length || tamNumero > digitosExatos)
                {
                    // Target width is the text length of numeroMaximo unless digitosExatos is
                    // nonzero, in which case the exact digit count wins.
                    int tam = numeroMaximo.ToString().Length;
                    if (digitosExatos != 0)
                        tam = digitosExatos;

                    Numero = ASCIIEncoding.ASCII.GetBytes("".PadRight(tamNumero, '\0'));
                    Marshal.Copy(Numero, 0, numero, Numero.Length);
                    Numero = ASCIIEncoding.ASCII.GetBytes(numSug.Trim().PadRight(tam, '\0'));
                    Marshal.Copy(Numero, 0, numero, Numero.Length);
                }
                Util.GerarLog(TiposLog.Debug_TEF, string.Format("Número informado: {0}", numSug), TiposLogComunicacao.Sistema);

                return iRetorno;
            }

            Util.GerarLog(TiposLog.Debug_TEF, "Operação cancelada pelo usuário", TiposLogComunicacao.Sistema);
            return iRetorno;
        }

        #endregion

        #region PDVOperacaoCancelada

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _RegPDVOperacaoCancelada(_CallBackOperacaoCancelada cbPDVOperacaoCancelada);
        private static _RegPDVOperacaoCancelada dllRegPDVOperacaoCancelada = null;
        private static GCHandle gcHandleOperacaoCancelada;
        public delegate int _CallBackOperacaoCancelada();
        /// <summary>
        /// Logs the call and returns the screen manager's value unchanged as the driver's result.
        /// </summary>
        private static int CallBackPDVOperacaoCancelada()
        {
            Util.GerarLog(TiposLog.Debug_TEF, "OperacaoCancelada", TiposLogComunicacao.Dpos);

            int iRetorno = gerenciadorTelas.OperacaoCancelada();

            Util.GerarLog(TiposLog.Debug_TEF, "Resposta OperacaoCancelada: " + iRetorno, TiposLogComunicacao.Dpos);
            return iRetorno;
        }

        #endregion

        #region PDVSetaOperacaoCancelada

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _RegPDVSetaOperacaoCancelada(_CallBackPDVSetaOperacaoCancelada cbSetaOperacaoCancelada);
        private static _RegPDVSetaOperacaoCancelada dllRegPDVSetaOperacaoCancelada = null;
        private static GCHandle gcHandleSetaOperacaoCancelada;
        /// <summary>
        /// The flag is marshalled as a one-byte boolean, matching a single-byte native bool instead
        /// of the four-byte Win32 BOOL that is the default for bool.
        /// </summary>
        public delegate void _CallBackPDVSetaOperacaoCancelada([MarshalAs(UnmanagedType.I1)] bool cancelada);
        private static void CallBackPDVSetaOperacaoCancelada(bool cancelada)
        {
            Util.GerarLog(TiposLog.Debug_TEF, "SetaOperacaoCancelada: Cancelada: " + (cancelada ? "TRUE" : "FALSE"), TiposLogComunicacao.Dpos);
            gerenciadorTelas.SetaOperacaoCancelada(cancelada);
        }

        #endregion

        #region PDVProcessaMensagens

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _RegPDVProcessaMensagens(_CallBackPDVProcessaMensagem cbProcessaMensagem);
        private static _RegPDVProcessaMensagens dllRegPDVProcessaMensagens = null;
        private static GCHandle gcHandleProcessaMensagem;
        public delegate void _CallBackPDVProcessaMensagem();
        /// <summary>
        /// Carries no data; it only logs and delegates to gerenciadorTelas.ProcessaMensagens.
        /// </summary>
        private static void CallBackPDVProcessaMensagens()
        {
            Util.GerarLog(TiposLog.Debug_TEF, "ProcessaMensagens", TiposLogComunicacao.Dpos);
            gerenciadorTelas.ProcessaMensagens();
        }

        #endregion

        #region PDVEntraString

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _RegPDVEntraString(_CallBackPDVEntraString cbPDVEntraString);
        private static _RegPDVEntraString dllRegPDVEntraString = null;
        private static GCHandle gcHandleEntraString;
        public delegate int _CallBackPDVEntraString(System.Text.StringBuilder label, IntPtr pString, System.Text.StringBuilder tamanhoMaximo);
        /// <summary>
        /// Prompts for free text of a maximum length and writes the trimmed result into the
        /// driver's buffer, padded with NULs to that length, only when the screen returns zero.
        /// </summary>
        private static int CallBackPDVEntraString(System.Text.StringBuilder label, System.IntPtr pString, System.Text.StringBuilder tamanhoMaximo)
        {
            string labelDescricao = label.ToString();
            // The maximum length arrives as text; text that does not convert becomes 0, which
            // leaves an empty seed and zero padding.
            int tamanhoMaximoTrans = Conversor.ToIntDef(tamanhoMaximo.ToString(), 0);

            // The suggestion shown is that many NUL characters, not the driver's current buffer
            // content.
            byte[] str = new byte[tamanhoMaximoTrans];
            string teste = ASCIIEncoding.ASCII.GetString(str);

            Util.GerarLog(TiposLog.Debug_TEF, string.Format("EntraString: {0}, TextoSugerido: {1}", labelDescricao, teste), TiposLogComunicacao.Dpos);
            int iRetorno = gerenciadorTelas.EntraString(labelDescricao, ref teste, tamanhoMaximoTrans.ToString());

            if (iRetorno == 0)
            {
                // PadRight does not cut, so exactly tamanhoMaximo bytes are written for shorter
                // text and the full text, without a terminator, for longer text.
                str = ASCIIEncoding.ASCII.GetBytes(teste.Trim().PadRight(tamanhoMaximoTrans, '\0'));
                Marshal.Copy(str, 0, pString, str.Length);

                // Reading the buffer back up to its first NUL shows whether older characters
                // survived beyond the written text; if so, that span is zeroed and the padded text
                // written again.
                int tamTexto = Marshal.PtrToStringAnsi(pString).Length;

                if (tamTexto > teste.Length)
                {
                    str = ASCIIEncoding.ASCII.GetBytes("".PadRight(tamTexto, '\0'));
                    Marshal.Copy(str, 0, pString, str.Length);
                    str = ASCIIEncoding.ASCII.GetBytes(teste.Trim().PadRight(tamanhoMaximoTrans, '\0'));
                    Marshal.Copy(str, 0, pString, str.Length);
                }

                Util.GerarLog(TiposLog.Debug_TEF, string.Format("Texto informado: {0}", teste), TiposLogComunicacao.Sistema);
                return iRetorno;
            }

            Util.GerarLog(TiposLog.Debug_TEF, "Operação cancelada pelo usuário", TiposLogComunicacao.Sistema);
            return iRetorno;
        }

        #endregion

        #region PDVConsultaAVS

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _RegPDVConsultaAVS(_CallBackPDVConsultaAVS cbConsultaAVS);
        private static _RegPDVConsultaAVS dllRegPDVConsultaAVS = null;
        private static GCHandle gcHandleConsultaAVS;
        public delegate int _CallBackPDVConsultaAVS(IntPtr endereco, IntPtr numero, IntPtr apto, IntPtr bloco, IntPtr CEP, IntPtr bairro, IntPtr CPF);
        /// <summary>
        /// Seven empty fields seeded with NUL characters of fixed lengths are offered to the
        /// screen; on a zero result each edited field plus NUL is copied to its own driver pointer.
        /// The write length follows the edited text, so each driver buffer must fit what the
        /// cashier typed.
        /// </summary>
        private static int CallBackPDVConsultaAVS(IntPtr endereco, IntPtr numero, IntPtr apto, IntPtr bloco, IntPtr CEP, IntPtr bairro, IntPtr CPF)
        {
            byte[] enderecoForm = new byte[97];
            byte[] numeroForm = new byte[17];
            byte[] aptoForm = new byte[9];
            byte[] blocoForm = new byte[33];
            byte[] cepForm = new byte[9];
            byte[] bairroForm = new byte[33];
            byte[] cpfForm = new byte[12];

            string enderecoFormStr = ASCIIEncoding.ASCII.GetString(enderecoForm);
            string numeroFormStr = ASCIIEncoding.ASCII.GetString(numeroForm);
            string aptoFormStr = ASCIIEncoding.ASCII.GetString(aptoForm);
            string blocoFormStr = ASCIIEncoding.ASCII.GetString(blocoForm);
            string cepFormStr = ASCIIEncoding.ASCII.GetString(cepForm);
            string bairroFormStr = ASCIIEncoding.ASCII.GetString(bairroForm);
            string cpfFormStr = ASCIIEncoding.ASCII.GetString(cpfForm);

            // All seven fields are passed by ref, so the screen fills them in place; nothing is
            // logged here, unlike most other handlers.
            int iRetorno = gerenciadorTelas.ConsultaAVS(ref enderecoFormStr, ref numeroFormStr, ref aptoFormStr, ref blocoFormStr, ref cepFormStr, ref bairroFormStr, ref cpfFormStr);
            if (iRetorno == 0)
            {
                enderecoForm = ASCIIEncoding.ASCII.GetBytes(enderecoFormStr + '\0');
                numeroForm = ASCIIEncoding.ASCII.GetBytes(numeroFormStr + '\0');
                aptoForm = ASCIIEncoding.ASCII.GetBytes(aptoFormStr + '\0');
                blocoForm = ASCIIEncoding.ASCII.GetBytes(blocoFormStr + '\0');
                cepForm = ASCIIEncoding.ASCII.GetBytes(cepFormStr + '\0');
                bairroForm = ASCIIEncoding.ASCII.GetBytes(bairroFormStr + '\0');
                cpfForm = ASCIIEncoding.ASCII.GetBytes(cpfFormStr + '\0');

                Marshal.Copy(enderecoForm, 0, endereco, enderecoForm.Length);
                Marshal.Copy(numeroForm, 0, numero, numeroForm.Length);
                Marshal.Copy(aptoForm, 0, apto, aptoForm.Length);
                Marshal.Copy(blocoForm, 0, bloco, blocoForm.Length);
                Marshal.Copy(cepForm, 0, CEP, cepForm.Length);
                Marshal.Copy(bairroForm, 0, bairro, bairroForm.Length);
                Marshal.Copy(cpfForm, 0, CPF, cpfForm.Length);
            }

            return iRetorno;
        }

        #endregion

        #region PDVMensagemAdicional

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _RegPDVMensagemAdicional(_CallBackPDVMensagemAdicional cbPDVMensagemAdicional);
        private static _RegPDVMensagemAdicional dllRegPDVMensagemAdicional = null;
        private static GCHandle gcHandleMensagemAdicional;
        public delegate int _CallBackPDVMensagemAdicional(System.Text.StringBuilder mensagemAdicional);
        /// <summary>
        /// Does not log; the screen manager's value is returned as the driver's result.
        /// </summary>
        private static int CallBackPDVMensagemAdicional(System.Text.StringBuilder mensagemAdicional)
        {
            return gerenciadorTelas.MensagemAdicional(mensagemAdicional.ToString());
        }

        #endregion

        #region PDVImagemAdicional

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _RegPDVImagemAdicional(_CallBackPDVImagemAdicional cbPDVImagemAdicional);
        private static _RegPDVImagemAdicional dllRegPDVImagemAdicional = null;
        private static GCHandle gcHandleImagemAdicional;
        public delegate int _CallBackPDVImagemAdicional(int indiceImagem);
        /// <summary>
        /// The image index from the driver is passed through unchanged and the screen manager's
        /// value returned.
        /// </summary>
        private static int CallBackPDVImagemAdicional(int indiceImagem)
        {
            return gerenciadorTelas.ImagemAdicional(indiceImagem);
        }

        #endregion

        #region PDVEntraCodigoBarras

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _RegPDVEntraCodigoBarras(_CallBackPDVEntraCodigoBarras cbPDVEntraCodigoBarras);
        private static _RegPDVEntraCodigoBarras dllRegPDVEntraCodigoBarras = null;
        private static GCHandle gcHandleEntraCodigoBarras;
        public delegate int _CallBackPDVEntraCodigoBarras(System.Text.StringBuilder label, IntPtr campo);
        /// <summary>
        /// Seeds 49 NUL characters as an empty field and writes the entered text plus NUL into the
        /// driver's buffer only on a zero result.
        /// </summary>
        private static int CallBackPDVEntraCodigoBarras(System.Text.StringBuilder label, IntPtr campo)
        {
            string labelDescricao = label.ToString();
            byte[] campoForm = new byte[49]; //número máximo de caracteres que podem aparecer em um CMC-7
            string campoFormStr = ASCIIEncoding.ASCII.GetString(campoForm);

            int iRetorno = gerenciadorTelas.EntraCodigoBarras(labelDescricao, ref campoFormStr);
            if (iRetorno == 0)
            {
                campoForm = ASCIIEncoding.ASCII.GetBytes(campoFormStr + '\0');
                Marshal.Copy(campoForm, 0, campo, campoForm.Length);
            }
            return iRetorno;
        }

        #endregion

        #region PDVEntraCodigoBarrasLido

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _RegPDVEntraCodigoBarrasLido(_CallBackPDVEtraCodigoBarrasLido cbPDVEntraCodigoBarrasLido);
        private static _RegPDVEntraCodigoBarrasLido dllRegPDVEntraCodigoBarrasLido = null;
        private static GCHandle gcHandleEntraCodigoBarrasLido;
        public delegate int _CallBackPDVEtraCodigoBarrasLido(System.Text.StringBuilder label, IntPtr campo);
        /// <summary>
        /// Uses the same screen method as typed barcode entry, so a read code and a typed code are
        /// handled identically on this side.
        /// </summary>
        private static int CallBackPDVEntraCodigoBarrasLido(System.Text.StringBuilder label, IntPtr campo)
        {
            string labelDescricao = label.ToString();
            byte[] campoForm = new byte[49]; //número máximo de caracteres que podem aparecer em um CMC-7
            string campoFormStr = ASCIIEncoding.ASCII.GetString(campoForm);

            int iRetorno = gerenciadorTelas.EntraCodigoBarras(labelDescricao, ref campoFormStr);

            if (iRetorno == 0)
            {
                campoForm = ASCIIEncoding.ASCII.GetBytes(campoFormStr + '\0');
                Marshal.Copy(campoForm, 0, campo, campoForm.Length);
            }
            return iRetorno;
        }

        #endregion

        #region PDVMensagemAlerta

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _RegPDVMensagemAlerta(_CallBackPDVMensagemAlerta cbPDVMensagemAlerta);
        private static _RegPDVMensagemAlerta dllRegPDVMensagemAlerta = null;
        private static GCHandle gcHandleMensagemAlerta;
        public delegate void _CallBackPDVMensagemAlerta(System.Text.StringBuilder mensagemAlerta);
        /// <summary>
        /// Logs the alert text and forwards it; nothing is returned to the driver.
        /// </summary>
        private static void CallBackPDVMensagemAlerta(System.Text.StringBuilder mensagemAlerta)
        {
            Util.GerarLog(TiposLog.Debug_TEF, "MensagemAlerta: " + mensagemAlerta, TiposLogComunicacao.Dpos);
            gerenciadorTelas.MensagemAlerta(mensagemAlerta.ToString());
        }

        #endregion

        #region PDVPreviewComprovante

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _RegPDVPreviewComprovante(_CallBackPDVPreviewComprovante cbPDVPreviewComprovante);
        private static _RegPDVPreviewComprovante dllRegPDVPreviewComprovante = null;
        private static GCHandle gcHandlePreviewComprovante;
        public delegate int _CallBackPDVPreviewComprovante(System.Text.StringBuilder comprovante);
        /// <summary>
        /// Always returns 0 to the driver, whatever the screen does, after logging the full receipt
        /// text.
        /// </summary>
        private static int CallBackPDVPreviewComprovante(System.Text.StringBuilder comprovante)
        {
            Util.GerarLog(TiposLog.Debug_TEF, "PreviewComprovante: " + comprovante, TiposLogComunicacao.Dpos);
            gerenciadorTelas.PreviewComprovante(comprovante.ToString());

            return 0;
        }

        #endregion

        #region PDVSelecionaPlanos

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _RegPDVSelecionaPlanos(_CallBackPDVSelecionaPlanos cbPDVSelecionaPlanos);
        private static _RegPDVSelecionaPlanos dllRegPDVSelecionaPlanos = null;
        private static GCHandle gcHandleSelecionaPlanos;
        public delegate int _CallBackPDVSelecionaPlanos(int codigoRede, int codigoTransacao, int tipoFinanciamento, int maximoParcelas, IntPtr valorMinimoParcela, int maxDiasPreDatado, IntPtr numeroParcelas, IntPtr valorTransacao, IntPtr valorParcela, IntPtr valorEntrada, IntPtr data);
        /// <summary>
        /// Reads six fixed-width text fields from driver memory, converts the money fields from
        /// cents, lets the screen edit them and, on a zero result, writes each back plus NUL to its
        /// own pointer.
        /// </summary>
        private static int CallBackPDVSelecionaPlanos(int codigoRede, int codigoTransacao, int tipoFinanciamento, int maximoParcelas, System.IntPtr valorMinimoParcela, int maxDiasPreDatado, System.IntPtr numeroParcelas, System.IntPtr valorTransacao, System.IntPtr valorParcela, System.IntPtr valorEntrada, System.IntPtr data)
        {
            // Read sizes per field: 13 bytes for each money field, 3 for the parcel count and 11
            // for the date; the driver's buffers must be at least this large, since Marshal.Copy
            // reads without checking.
            byte[] VMinimoParcela = new byte[13];
            byte[] NumeroParcelas = new byte[3];
            byte[] VTransacao = new byte[13];
            byte[] VParcela = new byte[13];
            byte[] VEntrada = new byte[13];
            byte[] Data = new byte[11];

            Marshal.Copy(valorMinimoParcela, VMinimoParcela, 0, VMinimoParcela.Length);
            Marshal.Copy(numeroParcelas, NumeroParcelas, 0, NumeroParcelas.Length);
            Marshal.Copy(valorTransacao, VTransacao, 0, VTransacao.Length);
            Marshal.Copy(valorParcela, VParcela, 0, VParcela.Length);
            Marshal.Copy(valorEntrada, VEntrada, 0, VEntrada.Length);
            Marshal.Copy(data, Data, 0, Data.Length);

            // Money fields are cent strings; "000000002500" becomes 25.00, and unconvertible text
            // becomes 0.
            decimal _VMinimoParcela = Conversor.ToDecimalDef(ASCIIEncoding.ASCII.GetString(VMinimoParcela), 0);
            _VMinimoParcela = _VMinimoParcela / (100.0m);

            // Parcel count comes from three bytes; "03" followed by its terminator gives 3.
            int _NumeroParcelas = Conversor.ToIntDef(ASCIIEncoding.ASCII.GetString(NumeroParcelas), 0);

            decimal _VTransacao = Conversor.ToDecimalDef(ASCIIEncoding.ASCII.GetString(VTransacao), 0);
            _VTransacao = _VTransacao / (100.0m);

            decimal _VParcela = Conversor.ToDecimalDef(ASCIIEncoding.ASCII.GetString(VParcela), 0);
            _VParcela = _VParcela / (100.0m);

            decimal _VEntrada = Conversor.ToDecimalDef(ASCIIEncoding.ASCII.GetString(VEntrada), 0);
            _VEntrada = _VEntrada / (100.0m);

            string _Data = ASCIIEncoding.ASCII.GetString(Data);

            int iRetorno = gerenciadorTelas.SelecionaPlanos(codigoRede, codigoTransacao, tipoFinanciamento, maximoParcelas, _VMinimoParcela, maxDiasPreDatado, ref _NumeroParcelas, ref _VTransacao, ref  _VParcela, ref _VEntrada, ref _Data);
            if (iRetorno == 0)
            {
                VMinimoParcela = ASCIIEncoding.ASCII.GetBytes(_VMinimoParcela.ToString() + '\0');
                // Parcel count goes back as at least two digits, 3 becoming "03" plus a NUL.
                NumeroParcelas = ASCIIEncoding.ASCII.GetBytes(String.Format("{0:d2}", _NumeroParcelas) + '\0');
                // Money fields are written back with decimal.ToString in the current culture, not
                // multiplied back to cents.
                VTransacao = ASCIIEncoding.ASCII.GetBytes(_VTransacao.ToString() + '\0');
                VParcela = ASCIIEncoding.ASCII.GetBytes(_VParcela.ToString() + '\0');
                VEntrada = ASCIIEncoding.ASCII.GetBytes(_VEntrada.ToString() + '\0');
                Data = ASCIIEncoding.ASCII.GetBytes(_Data + '\0');

                Marshal.Copy(VMinimoParcela, 0, valorMinimoParcela, VMinimoParcela.Length);
                Marshal.Copy(NumeroParcelas, 0, numeroParcelas, NumeroParcelas.Length);
                Marshal.Copy(VTransacao, 0, valorTransacao, VTransacao.Length);
                Marshal.Copy(VParcela, 0, valorParcela, VParcela.Length);
                Marshal.Copy(VEntrada, 0, valorEntrada, VEntrada.Length);
                Marshal.Copy(Data, 0, data, Data.Length);
            }

            return iRetorno;
        }

        #endregion

        #region PDVSelecionaPlanosEx

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _RegPDVSelecionaPlanosEx(_CallBackPDVSelecionaPlanosEx cbSelecionaPlanosEx);
        private static _RegPDVSelecionaPlanosEx dllRegPDVSelecionaPlanosEx = null;
        private static GCHandle gcHandleSelecionaPlanosEx;
        public delegate int _CallBackPDVSelecionaPlanosEx(System.Text.StringBuilder solicitacao, IntPtr retorno);
        /// <summary>
        /// Request text goes to the screen as is; the reply seed is as many NUL characters as the
        /// request length plus one, and the final reply plus NUL is copied to the driver pointer
        /// only on a zero result.
        /// </summary>
        private static int CallBackPDVSelecionaPlanosEx(System.Text.StringBuilder solicitacao, System.IntPtr retorno)
        {
            string solicitacaoForm = solicitacao.ToString();
            byte[] retornoForm = new byte[solicitacaoForm.Length + 1];
            string retornoStr = ASCIIEncoding.ASCII.GetString(retornoForm);

            int iRetorno = gerenciadorTelas.SelecionaPlanosEx(solicitacaoForm, ref retornoStr);
            if (iRetorno == 0)
            {
                retornoForm = ASCIIEncoding.ASCII.GetBytes(retornoStr + '\0');
                Marshal.Copy(retornoForm, 0, retorno, retornoForm.Length);
            }

            return iRetorno;
        }

        #endregion


        #region PDVDadosHistorico

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void _RegPDVDadosHistorico(_CallBackPDVDadosHistorico cbDadosHistorico);
        private static _RegPDVDadosHistorico dllRegPDVDadosHistorico = null;
        private static GCHandle gcHandleDadosHistorico;
        public delegate int _CallBackPDVDadosHistorico(System.Text.StringBuilder parte1, int tamParte1, System.Text.StringBuilder parte2, int tamParte2);
        /// <summary>
        /// Always returns 0; both parts and their declared sizes are forwarded to the screen
        /// manager after logging.
        /// </summary>
        private static int CallBackPDVDadosHistorico(System.Text.StringBuilder parte1, int tamParte1, System.Text.StringBuilder parte2, int tamParte2)
        {
            string sParte1 = parte1.ToString();

            string sParte2 = parte2.ToString();
            var stringLogar = sParte2;
            // When the first part contains "seguran", the second is logged only as asterisks of
            // equal length; gerenciadorTelas still receives the unmasked text.
            if (sParte1.Contains("seguran"))
            {
                stringLogar = new string('*', sParte2.Length);
            }

            Util.GerarLog(TiposLog.Debug_TEF, string.Format("DadosHistorico: Parte1: {0}, Parte2: {1}", sParte1, stringLogar), TiposLogComunicacao.Dpos);
            gerenciadorTelas.DadosHistorico(sParte1, tamParte1, sParte2, tamParte2);
            return 0;
        }

        #endregion

        #endregion

        #endregion

        #region Funções disponíveis para serem chamadas pela DLL

        /// <summary>
        /// Keeps the driver's ini in step with the terminal number given to Inicializar. Only a
        /// stored value above zero that differs is rewritten, so an empty or zero value is left
        /// alone. Example: the ini holds 3 and numeroTerminal is 5, so "5" is written to
        /// Equipamento/Numero PDV. A write failure becomes a false result that stops Inicializar.
        /// </summary>
        private static Melnorel.RenlaZa.Data.ResultadoMetodo configurarNumeroPDV(string caminhoArquivoDposIni)
        {
            String numeroPDV = Util.LerCampoArquivoIni(caminhoArquivoDposIni, "Equipamento", "Numero PDV", string.Empty);

            if (Util.ToInt16(numeroPDV) > 0 && Util.ToInt16(numeroPDV) != numeroTerminal)
            {
                Util.GerarLog(TiposLog.Debug_TEF, String.Format("Vai tentar configurar o número do PDV no arquivo DPOS.ini. Número configurado atualmente no DPOS: {0}. Número configurado no CFWin: {1}",
                    numeroPDV, numeroTerminal));

                try
                {
                    Util.AlterarCampoArquivoIni(caminhoArquivoDposIni, "Equipamento", "Numero PDV", numeroTerminal.ToString());
                    Util.GerarLog(TiposLog.Debug_TEF, String.Format("Conseguiu configurar o número do PDV no arquivo DPOS.ini, para o número {0}", numeroTerminal));
                }
                catch (Exception erCFGPDV)
                {
                    Util.GerarLog(TiposLog.Debug_TEF, String.Format("Não foi possível configurar o número do terminal no arquivo DPOS.ini: " + Util.GetExceptionDetails(erCFGPDV)));
                    return new Melnorel.RenlaZa.Data.ResultadoMetodo(false, "O número do PDV configurado no DPOS está diferente do número configurado no CFWin.\r\nPor favor, revise as configurações.");
                }
            }
            
            return new Melnorel.RenlaZa.Data.ResultadoMetodo(true);
        }

        //Copia DLLs/EXEs que o DPOS irá utilizar (já que, algumas instalações, estão KAKAROTO
        private static string copiarArquivosNecessarios()
        {
            // Returns an empty string on success or an error text. Only a file missing from both
            // ..\Config and the application folder is an error; copy failures are swallowed.
            // ..\Config is relative, so it resolves against the process's current directory, not
            // the executable's folder.
            string caminhoPastaDLL = @"..\Config";
            string caminhoPastaCFWin = AppDomain.CurrentDomain.BaseDirectory;
            string caminhoPastaSystem32 = System.Environment.SystemDirectory;
            List<string> lstArquivos = new List<string>();
            // A single runtime library is listed; adding a name here makes Inicializar require
            // that file in one of the two source folders.
            lstArquivos.Add("msvcr100.dll");
            foreach (string arquivo in lstArquivos)
            {
                //Primeiro verifica se o arquivo da DLL existe no caminho de onde será copiado
                if (!File.Exists(caminhoPastaDLL + @"\" + arquivo) && !File.Exists(caminhoPastaCFWin + @"\" + arquivo))
                    return "O arquivo '" + arquivo.ToUpper() + "', necessário para o funcionamento correto do TEF, não foi encontrado";

                //Copia para a pasta do CFWin
                try
                {
                    string caminhoNovoCFWin = caminhoPastaCFWin + @"\" + arquivo;
                    // Existing targets get their attributes reset so that a read-only flag does
                    // not block the overwrite in File.Copy.
                    if (File.Exists(caminhoNovoCFWin))
                        File.SetAttributes(caminhoNovoCFWin, FileAttributes.Archive | FileAttributes.Normal);
                    // Copies from ..\Config even when the check passed because the file existed
                    // only in the application folder; in that case the copy throws and the empty
                    // catch ignores it.
                    File.Copy(caminhoPastaDLL + @"\" + arquivo, caminhoNovoCFWin, true);
                }
                catch
                {
                }

                //Copia para a pasta System32
                try
                {
                    // Writing into the system folder usually needs administrator rights; without
                    // them this copy fails silently and only the application-folder copy exists.
                    string caminhoNovoSystem32 = caminhoPastaSystem32 + @"\" + arquivo;
                    if (File.Exists(caminhoNovoSystem32))
                        File.SetAttributes(caminhoNovoSystem32, FileAttributes.Archive | FileAttributes.Normal);
                    File.Copy(caminhoPastaDLL + @"\" + arquivo, caminhoNovoSystem32, true);
                }
                catch
                {
                }
            }
            // Reached only when every listed file was found in at least one source folder.
            return string.Empty;
        }

        /// <summary>
        /// Turns an export name into a callable delegate of the requested type. A missing export
        /// makes GetProcAddress return zero and GetDelegateForFunctionPointer throw, which
        /// Inicializar's catch returns as a failure. The delegate type must match the native
        /// signature and StdCall convention exactly; a mismatch is not detected and corrupts the
        /// call at run time.
        /// </summary>
        private static Delegate GetDelegateFromDLL(string pFunction, Type pType)
        {
            return Marshal.GetDelegateForFunctionPointer(GetProcAddress(dllHandle, pFunction), pType);
        }

        #endregion

        #region Variáveis Membro

        /// <summary>
        /// Created in Inicializar before the driver is started; every callback forwards to it and
        /// most hand its return value to the driver as their result.
        /// </summary>
        private static IGerenciadorTelas gerenciadorTelas;
        /// <summary>
        /// Set by each Realizar method after its driver call, whatever the result.
        /// ObterDadosUltimaTransacao copies it into FuncaoTEFUsada, resolverPendenciaTransacao uses
        /// that to pick the confirmation export, and preencherDadosTransacao uses it for the
        /// ULTIMO.PRN fallback.
        /// </summary>
        private static Melnorel.RenlaZa.Data.Enum.FuncoesEspecificasTEF ultimaFuncaoExecutada = Melnorel.RenlaZa.Data.Enum.FuncoesEspecificasTEF.Nenhuma;
        /// <summary>
        /// Set only after the whole start-up succeeds and cleared by Finalizar; while it is true,
        /// Inicializar returns success at once without touching the driver.
        /// </summary>
        private static bool inicializacaoConcluida = false;
        /// <summary>
        /// Terminal number passed to Inicializar; written into the ini by configurarNumeroPDV and
        /// used as the three-digit extension of receipt file names.
        /// </summary>
        private static Int16 numeroTerminal = 0;

        #endregion

        #region Propriedades

        /// <summary>
        /// Folder read from the ini's DIRETORIOS/CUPONS key; Inicializar fails if it is blank or
        /// does not exist, and preencherDadosTransacao reads receipt files from it.
        /// </summary>
        public static string PastaComprovantes { get; private set; }

        #endregion

        #region Métodos

        /// <summary>
        /// Performs start-up in a fixed order and returns the first failure as a result instead of
        /// throwing: ini checks, terminal number, file copies, library load, export binding,
        /// callback registration, driver start and automation identification. Each step relies on
        /// the ones before it, and callbacks must be registered before InicializaDPOS.
        /// </summary>
        public static Melnorel.RenlaZa.Data.ResultadoMetodo Inicializar(Int16 _numeroTerminal)
        {
            Util.GerarLog(TiposLog.Debug_TEF, "Inicializando D-TEF");

            //Verifica se já está inicializado
            if (inicializacaoConcluida)
            {
                Util.GerarLog(TiposLog.Debug_TEF, "D-TEF já foi inicializado!");
                return new Melnorel.RenlaZa.Data.ResultadoMetodo(true);
            }

            // Stored before the ini checks because configurarNumeroPDV compares the ini value
            // against it.
            numeroTerminal = _numeroTerminal;

            //Verifica se o arquivo dposini existe
            string caminhoDpos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "dpos.ini");
            // The driver's ini is looked for only in the Windows folder.
            if (!File.Exists(caminhoDpos))
            {
                return new Melnorel.RenlaZa.Data.ResultadoMetodo(false, String.Format("Não foi encontrado o arquivo com as configurações do D-POS ({0}).\r\nPor favor, verifique se o D-POS e o D-TEF estão instalados corretamente.", caminhoDpos));
            }

            //Busca o caminho da pasta onde serão salvos os comprovantes nos arquivos dposini
            PastaComprovantes = Util.LerCampoArquivoIni(caminhoDpos, "DIRETORIOS", "CUPONS", String.Empty);
            // A blank value is rejected here, before the folder check, so the error names the
            // missing setting rather than a folder.
            if (Util.IsNullOrTrimEmpty(PastaComprovantes))
            {
                return new Melnorel.RenlaZa.Data.ResultadoMetodo(false, "Não foi encontrada a configuração da pasta que conterá os comprovantes TEF");
            }

            //Verifica se o caminho das pastas de comprovantes do D-TEF existe
            if (!Directory.Exists(PastaComprovantes))
            {
                return new Melnorel.RenlaZa.Data.ResultadoMetodo(false, String.Format("A pasta configurada para armazenar os comprovantes TEF não existe ({0})", PastaComprovantes));
            }

            //Configura o número do caixa (do PDV) no DPOSini
            Melnorel.RenlaZa.Data.ResultadoMetodo resultadoNumeroPDV = configurarNumeroPDV(caminhoDpos);
            // A false result from configurarNumeroPDV already carries the message for the cashier,
            // so it is returned as is.
            if (!resultadoNumeroPDV.Sucesso)
            {
                return resultadoNumeroPDV;
            }

            //Copia DLLs/EXEs que o DPOS irá utilizar (já que, algumas instalações, estão KAKAROTO
            String resultadoCopiaArquivos = copiarArquivosNecessarios();
            // An empty text means every required file was found.
            if (!Util.IsNullOrTrimEmpty(resultadoCopiaArquivos))
            {
                return new Melnorel.RenlaZa.Data.ResultadoMetodo(false, resultadoCopiaArquivos);
            }

            // Everything from loading the library onward is inside the try, so a missing export or
            // an exception thrown during start-up becomes a failure result instead of propagating.
            try
            {
                #region Carrega a DLL e define as funções que serão _chamadas_ pelo sistema

                //Carrega a DLL que será utilizada para as _transações TEF_ (chamadas feitas pelo sistema para a DLL)
                dllHandle = LoadLibrary(nomeDLL);
                // LoadLibrary returns zero when the DLL, or any DLL it depends on, cannot be found
                // or loaded.
                if (dllHandle == IntPtr.Zero)
                {
                    return new Melnorel.RenlaZa.Data.ResultadoMetodo(false, String.Format("Não encontrou a DLL '{0}'.\r\nVerifique se o DPOS está instalado corretamente.", nomeDLL));
                }
                else
                {
                    Util.GerarLog(TiposLog.Debug_TEF, "Carregou a DLL " + nomeDLL);
                }

                // Only the exports this class calls are bound; a name missing from the DLL throws
                // here and aborts start-up through the catch.
                dllConfiguraFluxoExternoDTEF5 = (_ConfiguraFluxoExternoDTEF5)GetDelegateFromDLL("ConfiguraFluxoExternoDTEF5", typeof(_ConfiguraFluxoExternoDTEF5));
                dllInicializaDPOS = (_InicializaDPOS)GetDelegateFromDLL("InicializaDPOS", typeof(_InicializaDPOS));
                dllFinalizaDPOS = (_FinalizaDPOS)GetDelegateFromDLL("FinalizaDPOS", typeof(_FinalizaDPOS));
                dllTransacaoCartaoDebito = (_TransacaoCartaoDebito)GetDelegateFromDLL("TransacaoCartaoDebito", typeof(_TransacaoCartaoDebito));
                dllTransacaoCartaoCredito = (_TransacaoCartaoCredito)GetDelegateFromDLL("TransacaoCartaoCredito", typeof(_TransacaoCartaoCredito));
                dllTransacaoCartaoVoucher = (_TransacaoCartaoVoucher)GetDelegateFromDLL("TransacaoCartaoVoucher", typeof(_TransacaoCartaoVoucher));
                dllTransacaoCartaoFrota = (_TransacaoCartaoFrota)GetDelegateFromDLL("TransacaoCartaoFrota", typeof(_TransacaoCartaoFrota));
                dllTransacaoCartaoFrotaCompleta = (_TransacaoCartaoFrotaCompleta)GetDelegateFromDLL("TransacaoCartaoFrotaCompleta", typeof(_TransacaoCartaoFrotaCompleta));
                dllTransacaoFuncoesAdministrativas = (_TransacaoFuncoesAdministrativas)GetDelegateFromDLL("TransacaoFuncoesAdministrativas", typeof(_TransacaoFuncoesAdministrativas));
                dllTransacaoCancelamentoPagamento = (_TransacaoCancelamentoPagamento)GetDelegateFromDLL("TransacaoCancelamentoPagamento", typeof(_TransacaoCancelamentoPagamento));
                dllTransacaoCancelamentoPagamentoCompleta = (_TransacaoCancelamentoPagamentoCompleta)GetDelegateFromDLL("TransacaoCancelamentoPagamentoCompleta", typeof(_TransacaoCancelamentoPagamentoCompleta));
                dllObtemLogUltimaTransacao = (_ObtemLogUltimaTransacao)GetDelegateFromDLL("ObtemLogUltimaTransacao", typeof(_ObtemLogUltimaTransacao));
                dllConfirmaCartaoDebito = (_ConfirmaCartaoDebito)GetDelegateFromDLL("ConfirmaCartaoDebito", typeof(_ConfirmaCartaoDebito));
                dllConfirmaCartaoCredito = (_ConfirmaCartaoCredito)GetDelegateFromDLL("ConfirmaCartaoCredito", typeof(_ConfirmaCartaoCredito));
                dllConfirmaCartaoVoucher = (_ConfirmaCartaoVoucher)GetDelegateFromDLL("ConfirmaCartaoVoucher", typeof(_ConfirmaCartaoVoucher));
                dllConfirmaCartaoFrota = (_ConfirmaCartaoFrota)GetDelegateFromDLL("ConfirmaCartaoFrota", typeof(_ConfirmaCartaoFrota));
                dllDesfazCartao = (_DesfazCartao)GetDelegateFromDLL("DesfazCartao", typeof(_DesfazCartao));
                dllFinalizaTransacao = (_FinalizaTransacao)GetDelegateFromDLL("FinalizaTransacao", typeof(_FinalizaTransacao));
                dllIdentificacaoAutomacaoComercial = (_IdentificacaoAutomacaoComercial)GetDelegateFromDLL("IdentificacaoAutomacaoComercial", typeof(_IdentificacaoAutomacaoComercial));
                dllTransacaoReimpressaoCupom = (_TransacaoReimpressaoCupom)GetDelegateFromDLL("TransacaoReimpressaoCupom", typeof(_TransacaoReimpressaoCupom));
                dllTransacaoConsultaSaldo = (_TransacaoConsultaSaldo)GetDelegateFromDLL("TransacaoConsultaSaldo", typeof(_TransacaoConsultaSaldo));
                dllTransacaoResumoVendas = (_TransacaoResumoVendas)GetDelegateFromDLL("TransacaoResumoVendas", typeof(_TransacaoResumoVendas));
                dllTransacaoResgatePremio = (_TransacaoResgatePremio)GetDelegateFromDLL("TransacaoResgatePremio", typeof(_TransacaoResgatePremio));
                dllTransacaoAtualizacaoParametrosCartao = (_TransacaoAtualizacaoParametrosCartao)GetDelegateFromDLL("TransacaoAtualizacaoParametrosCartao", typeof(_TransacaoAtualizacaoParametrosCartao));
                dllDefineRedeTransacao = (_DefineRedeTransacao)GetDelegateFromDLL("DefineRedeTransacao", typeof(_DefineRedeTransacao));
                dllVersaoDPOS = (_VersaoDPOS)GetDelegateFromDLL("VersaoDPOS", typeof(_VersaoDPOS));

                Util.GerarLog(TiposLog.Debug_TEF, "Carregou funções da DLL que serão acionadas pelo sistema");

                #endregion

                #region Registra as funções de callback disponibilizadas para a DLL

                //Método para gerenciar a exibição de mensagens do DPOS. Sempre que a DLL tentar mostrar alguma informação no painel do PDV,
                //será chamado uma instância do & _CallBackPDVDisplayTerminal
                dllRegPDVDisplayTerminal = (_RegPDVDisplayTerminal)GetDelegateFromDLL("RegPDVDisplayTerminal", typeof(_RegPDVDisplayTerminal));
                // GCHandle.Alloc with the default handle type keeps the delegate reachable without
                // pinning it, and that is enough for the function pointer given to the driver to
                // stay valid; Target returns the same delegate object.
                gcHandleDisplayTerminal = GCHandle.Alloc(new _CallBackPDVDisplayTerminal(CallBackPDVDisplayTerminal));
                //Chamando o método PDVDisplayTerminal, passar o delagate da função a ser chamada pela DLL
                dllRegPDVDisplayTerminal((_CallBackPDVDisplayTerminal)gcHandleDisplayTerminal.Target);

                // Each remaining block repeats the same three steps: bind the registration export,
                // wrap the handler in a delegate held by a GCHandle, and pass that delegate to the
                // driver.
                dllRegPDVDisplayErro = (_RegPDVDisplayErro)GetDelegateFromDLL("RegPDVDisplayErro", typeof(_RegPDVDisplayErro));
                gcHandleDisplayErro = GCHandle.Alloc(new _CallBackPDVDisplayErro(CallBackPDVDisplayErro));
                dllRegPDVDisplayErro((_CallBackPDVDisplayErro)gcHandleDisplayErro.Target);

                dllRegPDVMensagem = (_RegPDVMensagem)GetDelegateFromDLL("RegPDVMensagem", typeof(_RegPDVMensagem));
                gcHandleMensagem = GCHandle.Alloc(new _CallBackPDVMensagem(CallBackPDVMensagem));
                dllRegPDVMensagem((_CallBackPDVMensagem)gcHandleMensagem.Target);

                dllRegPDVBeep = (_RegPDVBeep)GetDelegateFromDLL("RegPDVBeep", typeof(_RegPDVBeep));
                gcHandleBeep = GCHandle.Alloc(new _CallBackPDVBeep(CallBackPDVBeep));
                dllRegPDVBeep((_CallBackPDVBeep)gcHandleBeep.Target);

                dllRegPDVSolicitaConfirmacao = (_RegPDVSolicitaConfirmacao)GetDelegateFromDLL("RegPDVSolicitaConfirmacao", typeof(_RegPDVSolicitaConfirmacao));
                gcHandleSolicitaConfirmacao = GCHandle.Alloc(new _CallBackPDVSolicitaConfirmacao(CallBackPDVSolicitaConfirmacao));
                dllRegPDVSolicitaConfirmacao((_CallBackPDVSolicitaConfirmacao)gcHandleSolicitaConfirmacao.Target);

                dllRegPDVEntraCartao = (_RegPDVEntraCartao)GetDelegateFromDLL("RegPDVEntraCartao", typeof(_RegPDVEntraCartao));
                gcHandleEntraCartao = GCHandle.Alloc(new _CallBackEntraCartao(CallBackPDVEntraCartao));
                dllRegPDVEntraCartao((_CallBackEntraCartao)gcHandleEntraCartao.Target);

                dllRegPDVEntraDataValidade = (_RegPDVEntraDataValidade)GetDelegateFromDLL("RegPDVEntraDataValidade", typeof(_RegPDVEntraDataValidade));
                gcHandleEntraDataValidade = GCHandle.Alloc(new _CallBackPDVEntraDataValidade(CallBackEntraDataValidade));
                dllRegPDVEntraDataValidade((_CallBackPDVEntraDataValidade)gcHandleEntraDataValidade.Target);

                dllRegPDVEntraData = (_RegPDVEntraData)GetDelegateFromDLL("RegPDVEntraData", typeof(_RegPDVEntraData));
                gcHandleEntraData = GCHandle.Alloc(new _CallBackEntraData(CallBackEntraData));
                dllRegPDVEntraData((_CallBackEntraData)gcHandleEntraData.Target);

                dllRegPDVEntraCodigoSeguranca = (_RegPDVEntraCodigoSeguranca)GetDelegateFromDLL("RegPDVEntraCodigoSeguranca", typeof(_RegPDVEntraCodigoSeguranca));
                gcHandleEntraCodigoSeguranca = GCHandle.Alloc(new _CallBackPDVEntraCodigoSeguranca(CallBackPDVEntraCodigoSeguranca));
                dllRegPDVEntraCodigoSeguranca((_CallBackPDVEntraCodigoSeguranca)gcHandleEntraCodigoSeguranca.Target);

                dllRegPDVSelecionaOpcao = (_RegPDVSelecionaOpcao)GetDelegateFromDLL("RegPDVSelecionaOpcao", typeof(_RegPDVSelecionaOpcao));
                gcHandleSelecionaOpcao = GCHandle.Alloc(new _CallBackPDVSelecionaOpcao(CallBackPDVSelecionaOpcao));
                dllRegPDVSelecionaOpcao((_CallBackPDVSelecionaOpcao)gcHandleSelecionaOpcao.Target);

                dllRegPDVEntraValor = (_RegPDVEntraValor)GetDelegateFromDLL("RegPDVEntraValor", typeof(_RegPDVEntraValor));
                gcHandleEntraValor = GCHandle.Alloc(new _CallBackPDVEntraValor(CallBackPDVEntraValor));
                dllRegPDVEntraValor((_CallBackPDVEntraValor)gcHandleEntraValor.Target);

                dllRegPDVEntraValorEspecial = (_RegPDVEntraValorEspecial)GetDelegateFromDLL("RegPDVEntraValorEspecial", typeof(_RegPDVEntraValorEspecial));
                gcHandleEntraValorEspecial = GCHandle.Alloc(new _CallBackPDVEntraValorEspecial(CallBackPDVEntraValorEspecial));
                dllRegPDVEntraValorEspecial((_CallBackPDVEntraValorEspecial)gcHandleEntraValorEspecial.Target);

                dllRegPDVEntraNumero = (_RegPDVEntraNumero)GetDelegateFromDLL("RegPDVEntraNumero", typeof(_RegPDVEntraNumero));
                gcHandleEntraNumero = GCHandle.Alloc(new _CallBackPDVEntraNumero(CallBackPDVEntraNumero));
                dllRegPDVEntraNumero((_CallBackPDVEntraNumero)gcHandleEntraNumero.Target);

                dllRegPDVSetaOperacaoCancelada = (_RegPDVSetaOperacaoCancelada)GetDelegateFromDLL("RegPDVSetaOperacaoCancelada", typeof(_RegPDVSetaOperacaoCancelada));
                gcHandleSetaOperacaoCancelada = GCHandle.Alloc(new _CallBackPDVSetaOperacaoCancelada(CallBackPDVSetaOperacaoCancelada));
                dllRegPDVSetaOperacaoCancelada((_CallBackPDVSetaOperacaoCancelada)gcHandleSetaOperacaoCancelada.Target);

                dllRegPDVOperacaoCancelada = (_RegPDVOperacaoCancelada)GetDelegateFromDLL("RegPDVOperacaoCancelada", typeof(_RegPDVOperacaoCancelada));
                gcHandleOperacaoCancelada = GCHandle.Alloc(new _CallBackOperacaoCancelada(CallBackPDVOperacaoCancelada));
                dllRegPDVOperacaoCancelada((_CallBackOperacaoCancelada)gcHandleOperacaoCancelada.Target);

                dllRegPDVProcessaMensagens = (_RegPDVProcessaMensagens)GetDelegateFromDLL("RegPDVProcessaMensagens", typeof(_RegPDVProcessaMensagens));
                gcHandleProcessaMensagem = GCHandle.Alloc(new _CallBackPDVProcessaMensagem(CallBackPDVProcessaMensagens));
                dllRegPDVProcessaMensagens((_CallBackPDVProcessaMensagem)gcHandleProcessaMensagem.Target);

                dllRegPDVEntraString = (_RegPDVEntraString)GetDelegateFromDLL("RegPDVEntraString", typeof(_RegPDVEntraString));
                gcHandleEntraString = GCHandle.Alloc(new _CallBackPDVEntraString(CallBackPDVEntraString));
                dllRegPDVEntraString((_CallBackPDVEntraString)gcHandleEntraString.Target);

                dllRegPDVConsultaAVS = (_RegPDVConsultaAVS)GetDelegateFromDLL("RegPDVConsultaAVS", typeof(_RegPDVConsultaAVS));
                gcHandleConsultaAVS = GCHandle.Alloc(new _CallBackPDVConsultaAVS(CallBackPDVConsultaAVS));
                dllRegPDVConsultaAVS((_CallBackPDVConsultaAVS)gcHandleConsultaAVS.Target);

                dllRegPDVMensagemAdicional = (_RegPDVMensagemAdicional)GetDelegateFromDLL("RegPDVMensagemAdicional", typeof(_RegPDVMensagemAdicional));
                gcHandleMensagemAdicional = GCHandle.Alloc(new _CallBackPDVMensagemAdicional(CallBackPDVMensagemAdicional));
                dllRegPDVMensagemAdicional((_CallBackPDVMensagemAdicional)gcHandleMensagemAdicional.Target);

                dllRegPDVImagemAdicional = (_RegPDVImagemAdicional)GetDelegateFromDLL("RegPDVImagemAdicional", typeof(_RegPDVImagemAdicional));
                gcHandleImagemAdicional = GCHandle.Alloc(new _CallBackPDVImagemAdicional(CallBackPDVImagemAdicional));
                dllRegPDVImagemAdicional((_CallBackPDVImagemAdicional)gcHandleImagemAdicional.Target);

                dllRegPDVEntraCodigoBarras = (_RegPDVEntraCodigoBarras)GetDelegateFromDLL("RegPDVEntraCodigoBarras", typeof(_RegPDVEntraCodigoBarras));
                gcHandleEntraCodigoBarras = GCHandle.Alloc(new _CallBackPDVEntraCodigoBarras(CallBackPDVEntraCodigoBarras));
                dllRegPDVEntraCodigoBarras((_CallBackPDVEntraCodigoBarras)gcHandleEntraCodigoBarras.Target);

                dllRegPDVEntraCodigoBarrasLido = (_RegPDVEntraCodigoBarrasLido)GetDelegateFromDLL("RegPDVEntraCodigoBarrasLido", typeof(_RegPDVEntraCodigoBarrasLido));
                gcHandleEntraCodigoBarrasLido = GCHandle.Alloc(new _CallBackPDVEtraCodigoBarrasLido(CallBackPDVEntraCodigoBarrasLido));
                dllRegPDVEntraCodigoBarrasLido((_CallBackPDVEtraCodigoBarrasLido)gcHandleEntraCodigoBarrasLido.Target);

                dllRegPDVMensagemAlerta = (_RegPDVMensagemAlerta)GetDelegateFromDLL("RegPDVMensagemAlerta", typeof(_RegPDVMensagemAlerta));
                gcHandleMensagemAlerta = GCHandle.Alloc(new _CallBackPDVMensagemAlerta(CallBackPDVMensagemAlerta));
                dllRegPDVMensagemAlerta((_CallBackPDVMensagemAlerta)gcHandleMensagemAlerta.Target);

                dllRegPDVPreviewComprovante = (_RegPDVPreviewComprovante)GetDelegateFromDLL("RegPDVPreviewComprovante", typeof(_RegPDVPreviewComprovante));
                gcHandlePreviewComprovante = GCHandle.Alloc(new _CallBackPDVPreviewComprovante(CallBackPDVPreviewComprovante));
                dllRegPDVPreviewComprovante((_CallBackPDVPreviewComprovante)gcHandlePreviewComprovante.Target);

                dllRegPDVSelecionaPlanosEx = (_RegPDVSelecionaPlanosEx)GetDelegateFromDLL("RegPDVSelecionaPlanosEx", typeof(_RegPDVSelecionaPlanosEx));
                gcHandleSelecionaPlanosEx = GCHandle.Alloc(new _CallBackPDVSelecionaPlanosEx(CallBackPDVSelecionaPlanosEx));
                dllRegPDVSelecionaPlanosEx((_CallBackPDVSelecionaPlanosEx)gcHandleSelecionaPlanosEx.Target);

                dllRegPDVDadosHistorico = (_RegPDVDadosHistorico)GetDelegateFromDLL("RegPDVDadosHistorico", typeof(_RegPDVDadosHistorico));
                gcHandleDadosHistorico = GCHandle.Alloc(new _CallBackPDVDadosHistorico(CallBackPDVDadosHistorico));
                dllRegPDVDadosHistorico((_CallBackPDVDadosHistorico)gcHandleDadosHistorico.Target);

                Util.GerarLog(TiposLog.Debug_TEF, "Carregou funções de callback que serão acionadas pela DLL");
                #endregion

                // Created before the driver is started, since the callbacks registered above all
                // use it and the driver may call them during start-up.
                gerenciadorTelas = new GerenciadorTelas();

                //Inicializar a comunicação do POSTO com o DPOS;
                //Todas as funções de callback,a partir desse ponto, deverão estar
                //devidamente registradas;
                dllInicializaDPOS();
                Util.GerarLog(TiposLog.Debug_TEF, "Inicializou DPOS");

                //Expõe os dados do PDV para o DPOS
                System.Text.StringBuilder pNomeAutomacao = new System.Text.StringBuilder("Posto Fácil".PadRight(20, ' '));
                // Name and version are padded to 20 characters and the reserved field to 256, with
                // "1" as its first character; the driver reads these fixed widths.
                System.Text.StringBuilder pVersaoAutomacao = new System.Text.StringBuilder(Melnorel.RenlaZa.Data.CacheDados.VersaoSistema.ToString().PadRight(20, ' '));
                System.Text.StringBuilder pReservado = new System.Text.StringBuilder("1".PadRight(256, ' '));
                // Sent after InicializaDPOS, so the driver session exists when it receives the
                // identification.
                dllIdentificacaoAutomacaoComercial(pNomeAutomacao, pVersaoAutomacao, pReservado);

                // Every driver call in this class is followed by Util.ResetFloatingPoint, and
                // start-up does the same after its last driver call.
                Util.ResetFloatingPoint();

                Util.GerarLog(TiposLog.Debug_TEF, "D-TEF inicializado com sucesso");
                // Set last, so any earlier failure leaves the flag false and a later call runs the
                // whole sequence again, including LoadLibrary.
                inicializacaoConcluida = true;
                return new Melnorel.RenlaZa.Data.ResultadoMetodo(true);
            }
            catch (System.Exception ex)
            {
                // Exception details are returned as the failure message; no cleanup of what was
                // already loaded or registered happens here.
                return new Melnorel.RenlaZa.Data.ResultadoMetodo(false, Util.GetExceptionDetails(ex));
            }

        }

        /// <summary>
        /// Stops the driver before freeing the callback handles, because freeing a handle lets its
        /// delegate be collected while native code might still call it, and unloads the library
        /// last. Any exception is only logged, so callers get no signal about whether shutdown
        /// completed.
        /// </summary>
        public static void Finalizar()
        {
            try
            {
                // Called without a null check; if Inicializar never bound this export, the
                // exception is caught below and the handles and library stay as they are.
                dllFinalizaDPOS();
                Util.GerarLog(TiposLog.Debug_TEF, "Finalizou DPOS");

                //free all the gchandles so we should not cause any memory access 
                //exceptions
                if (gcHandleDisplayTerminal.IsAllocated)
                    gcHandleDisplayTerminal.Free();

                // IsAllocated guards each Free, so a handle that was never allocated, for example
                // after a start-up that stopped early, is skipped instead of throwing.
                if (gcHandleDisplayErro.IsAllocated)
                    gcHandleDisplayErro.Free();

                if (gcHandleMensagem.IsAllocated)
                    gcHandleMensagem.Free();

                if (gcHandleBeep.IsAllocated)
                    gcHandleBeep.Free();

                if (gcHandleSolicitaConfirmacao.IsAllocated)
                    gcHandleSolicitaConfirmacao.Free();

                if (gcHandleEntraCartao.IsAllocated)
                    gcHandleEntraCartao.Free();

                if (gcHandleEntraDataValidade.IsAllocated)
                    gcHandleEntraDataValidade.Free();

                if (gcHandleEntraData.IsAllocated)
                    gcHandleEntraData.Free();

                if (gcHandleEntraCodigoSeguranca.IsAllocated)
                    gcHandleEntraCodigoSeguranca.Free();

                if (gcHandleSelecionaOpcao.IsAllocated)
                    gcHandleSelecionaOpcao.Free();

                if (gcHandleEntraValor.IsAllocated)
                    gcHandleEntraValor.Free();

                if (gcHandleEntraValorEspecial.IsAllocated)
                    gcHandleEntraValorEspecial.Free();

                if (gcHandleEntraNumero.IsAllocated)
                    gcHandleEntraNumero.Free();

                if (gcHandleOperacaoCancelada.IsAllocated)
                    gcHandleOperacaoCancelada.Free();

                if (gcHandleSetaOperacaoCancelada.IsAllocated)
                    gcHandleSetaOperacaoCancelada.Free();

                if (gcHandleProcessaMensagem.IsAllocated)
                    gcHandleProcessaMensagem.Free();

                if (gcHandleEntraString.IsAllocated)
                    gcHandleEntraString.Free();

                if (gcHandleConsultaAVS.IsAllocated)
                    gcHandleConsultaAVS.Free();

                if (gcHandleMensagemAdicional.IsAllocated)
                    gcHandleMensagemAdicional.Free();

                if (gcHandleImagemAdicional.IsAllocated)
                    gcHandleImagemAdicional.Free();

                if (gcHandleEntraCodigoBarras.IsAllocated)
                    gcHandleEntraCodigoBarras.Free();

                if (gcHandleEntraCodigoBarrasLido.IsAllocated)
                    gcHandleEntraCodigoBarrasLido.Free();

                if (gcHandleMensagemAlerta.IsAllocated)
                    gcHandleMensagemAlerta.Free();

                if (gcHandlePreviewComprovante.IsAllocated)
                    gcHandlePreviewComprovante.Free();

                if (gcHandleSelecionaPlanos.IsAllocated)
                    gcHandleSelecionaPlanos.Free();

                if (gcHandleSelecionaPlanosEx.IsAllocated)
                    gcHandleSelecionaPlanosEx.Free();

                if (gcHandleDadosHistorico.IsAllocated)
                    gcHandleDadosHistorico.Free();

                // Unloaded only after FinalizaDPOS and after the handles are freed, since the
                // shutdown call needs the library still mapped.
                descarregarDLL();
                inicializacaoConcluida = false;
        
                Util.ResetFloatingPoint();
                Util.GerarLog(TiposLog.Debug_TEF, "D-TEF finalizado");
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Debug_TEF, "Falha na finalização do D-TEF: " + Util.GetExceptionDetails(ex));
            }            
        }

        /// <summary>
        /// Ignores the FreeLibrary result and always returns true; dllHandle is set back to zero
        /// afterwards.
        /// </summary>
        private static bool descarregarDLL()
        {           
            FreeLibrary(dllHandle);
            dllHandle = IntPtr.Zero;
            return true;
        }

        /// <summary>
        /// Creates an empty set tagged with the operation id and time; no driver call happens here.
        /// FinalizarConjuntoTransacoes later walks its Transacoes list to confirm or undo each
        /// entry.
        /// </summary>
        public static Melnorel.RenlaZa.Data.ConjuntoTransacoesDTEF IniciarConjuntoTransacoes(int identificacaoOperacao, DateTime dataHoraOperacao)
        {
            return new Melnorel.RenlaZa.Data.ConjuntoTransacoesDTEF()
            {
                IdentificacaoOperacao = identificacaoOperacao,
                DataHoraOperacao = dataHoraOperacao
            };
        }

        /// <summary>
        /// Same shape as the card methods: fixed-width buffers in, a six-digit control number back,
        /// and true only when the driver returns 0. The flag changes only the first character of
        /// the 128-character reserved buffer.
        /// </summary>
        public static bool RealizarFuncoesAdministrativas(double valorTransacao, int numeroCupom, bool apenasTransacoesPremmia, ref int numeroControle)
        {
            numeroControle = 0;

            // Twelve digits in cents: 12.5 becomes "000000001250" through FormataValorDPOS.
            System.Text.StringBuilder pValorTransacao = new System.Text.StringBuilder(FormataValorDPOS(12, valorTransacao));
            // Coupon as at least six digits: 42 becomes "000042"; numbers above 999999 keep all
            // their digits and widen the buffer.
            System.Text.StringBuilder pNumeroCupom = new System.Text.StringBuilder(String.Format("{0:d6}", numeroCupom));
            // The six-zero seed is both the input value and what sizes the buffer; the driver
            // writes the new control number into it.
            System.Text.StringBuilder pNumeroControle = new System.Text.StringBuilder("000000");

            // Exactly 128 characters either way: "P" followed by 127 spaces, or 128 spaces.
            System.Text.StringBuilder pReservado;
            if (apenasTransacoesPremmia)
                pReservado = new System.Text.StringBuilder("P" + new string(' ', 127));
            else
                pReservado = new System.Text.StringBuilder(new string(' ', 128));

            Util.GerarLog(TiposLog.Debug_TEF, String.Format("Iniciando transação de funções administrativas: Valor: {0:c}, NumCupom: {1}", valorTransacao, numeroCupom));

            var retorno = dllTransacaoFuncoesAdministrativas(pValorTransacao, pNumeroCupom, pNumeroControle, pReservado);
            Util.ResetFloatingPoint();

            // Recorded even when the driver fails, so it always names the last function attempted.
            ultimaFuncaoExecutada = FuncoesEspecificasTEF.Administrativa;
            // Text that does not convert gives 0, so a failed call can still leave 0 in
            // numeroControle.
            numeroControle = Conversor.ToIntDef(pNumeroControle.ToString(), 0);

            Util.GerarLog(TiposLog.Debug_TEF, String.Format("Resultado da transação de funções administrativas: Ret: {0}, NumControle: {1}", retorno, numeroControle));

            return (retorno == 0);
        }

        /// <summary>
        /// Starts a debit sale; unlike the fleet path it sets no network. The result is tagged
        /// Debito so confirmation later goes through ConfirmaCartaoDebito.
        /// </summary>
        public static bool RealizarTransacaoCartaoDebito(double valorTransacao, int numeroCupom, ref int numeroControle)
        {
            numeroControle = 0;

            System.Text.StringBuilder pValorTransacao = new System.Text.StringBuilder(FormataValorDPOS(12, valorTransacao));
            System.Text.StringBuilder pNumeroCupom = new System.Text.StringBuilder(String.Format("{0:d6}", numeroCupom));
            System.Text.StringBuilder pNumeroControle = new System.Text.StringBuilder("000000");

            Util.GerarLog(TiposLog.Debug_TEF, String.Format("Iniciando transação de cartão de débito: Valor: {0:c}, NumCupom: {1}", valorTransacao, numeroCupom));

            var retorno = dllTransacaoCartaoDebito(pValorTransacao, pNumeroCupom, pNumeroControle);
            Util.ResetFloatingPoint();

            ultimaFuncaoExecutada = FuncoesEspecificasTEF.Debito;
            numeroControle = Conversor.ToIntDef(pNumeroControle.ToString(), 0);

            Util.GerarLog(TiposLog.Debug_TEF, String.Format("Resultado da transação de cartão de débito: Ret: {0}, NumControle: {1}", retorno, numeroControle));

            return (retorno == 0);
        }

        /// <summary>
        /// Starts a credit sale with the three standard buffers; tagged Credito, and
        /// confirmation uses ConfirmaCartaoCredito.
        /// </summary>
        public static bool RealizarTransacaoCartaoCredito(double valorTransacao, int numeroCupom, ref int numeroControle)
        {
            numeroControle = 0;

            System.Text.StringBuilder pValorTransacao = new System.Text.StringBuilder(FormataValorDPOS(12, valorTransacao));
            System.Text.StringBuilder pNumeroCupom = new System.Text.StringBuilder(String.Format("{0:d6}", numeroCupom));
            System.Text.StringBuilder pNumeroControle = new System.Text.StringBuilder("000000");

            Util.GerarLog(TiposLog.Debug_TEF, String.Format("Iniciando transação de cartão de crédito: Valor: {0:c}, NumCupom: {1}", valorTransacao, numeroCupom));

            var retorno = dllTransacaoCartaoCredito(pValorTransacao, pNumeroCupom, pNumeroControle);
            Util.ResetFloatingPoint();

            ultimaFuncaoExecutada = FuncoesEspecificasTEF.Credito;
            numeroControle = Conversor.ToIntDef(pNumeroControle.ToString(), 0);

            Util.GerarLog(TiposLog.Debug_TEF, String.Format("Resultado da transação de cartão de crédito: Ret: {0}, NumControle: {1}", retorno, numeroControle));

            return (retorno == 0);
        }

        /// <summary>
        /// Starts a voucher sale with the three standard buffers; tagged Voucher so
        /// confirmation uses ConfirmaCartaoVoucher.
        /// </summary>
        public static bool RealizarTransacaoCartaoVoucher(double valorTransacao, int numeroCupom, ref int numeroControle)
        {
            numeroControle = 0;

            System.Text.StringBuilder pValorTransacao = new System.Text.StringBuilder(FormataValorDPOS(12, valorTransacao));
            System.Text.StringBuilder pNumeroCupom = new System.Text.StringBuilder(String.Format("{0:d6}", numeroCupom));
            System.Text.StringBuilder pNumeroControle = new System.Text.StringBuilder("000000");

            Util.GerarLog(TiposLog.Debug_TEF, String.Format("Iniciando transação de cartão voucher: Valor: {0:c}, NumCupom: {1}", valorTransacao, numeroCupom));

            var retorno = dllTransacaoCartaoVoucher(pValorTransacao, pNumeroCupom, pNumeroControle);
            Util.ResetFloatingPoint();

            ultimaFuncaoExecutada = FuncoesEspecificasTEF.Voucher;
            numeroControle = Conversor.ToIntDef(pNumeroControle.ToString(), 0);

            Util.GerarLog(TiposLog.Debug_TEF, String.Format("Resultado da transação de cartão voucher: Ret: {0}, NumControle: {1}", retorno, numeroControle));

            return (retorno == 0);
        }

        /// <summary>
        /// Builds the extended fleet buffers, selects the network for the given card type, runs
        /// either the simple or the extended fleet export and then resets the network selection.
        /// The field widths depend on the card type, as set below; the result is tagged
        /// Frota.
        /// </summary>
        public static bool RealizarTransacaoCartaoFrota(Melnorel.RenlaZa.Data.Enum.CartaoFrota cartaoFrota, double valorTransacao, int numeroCupom, string dadosServicos, ref int numeroControle, int kilometragem, string placaVeiculo, string cpf, string matricula)
        {
            numeroControle = 0;

            System.Text.StringBuilder pValorTransacao = new System.Text.StringBuilder(FormataValorDPOS(12, valorTransacao));
            System.Text.StringBuilder pNumeroCupom = new System.Text.StringBuilder(String.Format("{0:d6}", numeroCupom));
            System.Text.StringBuilder pNumeroControle = new System.Text.StringBuilder("000000");
            // Product type and vehicle code are fixed placeholders: "0" and twenty zeros.
            System.Text.StringBuilder pTipoProduto = new System.Text.StringBuilder("0");
            System.Text.StringBuilder pCodigoVeiculo = new System.Text.StringBuilder(new string('0', 20));
            // Driver id is left-padded with zeros to 11 characters for FROTA2000 and 15 for the
            // other types; "123" becomes "00000000123" for FROTA2000. Longer values are not cut.
            System.Text.StringBuilder pCodigoCondutor = new System.Text.StringBuilder(matricula.PadLeft((cartaoFrota == Melnorel.RenlaZa.Data.Enum.CartaoFrota.FROTA2000) ? 11 : 15, '0'));
            // Odometer takes 8 digits for EFROTA and FROTA2000 and 10 otherwise, so 45678 becomes
            // "00045678" or "0000045678".
            System.Text.StringBuilder pKilometragem = new System.Text.StringBuilder(kilometragem.ToString().PadLeft((cartaoFrota == Melnorel.RenlaZa.Data.Enum.CartaoFrota.EFROTA || cartaoFrota == Melnorel.RenlaZa.Data.Enum.CartaoFrota.FROTA2000) ? 8 : 10, '0'));
            // The services text is passed exactly as the caller built it, with no padding or
            // checks.
            System.Text.StringBuilder pDadosServicos = new System.Text.StringBuilder(dadosServicos);
            // Passed as "N" for the permiteAlteracao buffer of the extended call.
            System.Text.StringBuilder pPermiteAlteracao = new System.Text.StringBuilder("N");
            // Reserved layout: 11-digit CPF or zeros when it is not valid, 9 zeros, plate digits
            // padded to 4, 9 zeros, a flag that is 1 only for VELOE, zeros up to 255 characters,
            // then a NUL. That is 11+9+4+9+1 = 34 characters before the fill, so 221 zeros follow
            // when the plate gives at most four digits.
            System.Text.StringBuilder pReservado = new System.Text.StringBuilder();
            pReservado.Append((Util.CPFValido(cpf) ? Util.ObterApenasNumeros(cpf) : "0").PadLeft(11, '0'));
            pReservado.Append(new String('0', 9));
            pReservado.Append(Util.ObterApenasNumeros(placaVeiculo).PadLeft(4, '0'));
            pReservado.Append(new String('0', 9));
            pReservado.Append(cartaoFrota == CartaoFrota.VELOE ? "1" : "0");
            // The fill width is computed from the current length, so a plate with more than four
            // digits shifts the later fields and shortens the fill while the total stays 255
            // before the NUL.
            pReservado.Append(new String('0', (255 - pReservado.Length)));
            pReservado.Append('\0');

            Util.GerarLog(TiposLog.Debug_TEF, String.Format("Iniciando transação de cartão frota: Valor: {0:c}, NumCupom: {1}", valorTransacao, numeroCupom));

            // Selects the network before the call so the driver routes this card type; it is reset
            // to NENHUM right after the call so the choice does not carry into the next
            // transaction.
            DefinirRedeTransacaoDTEF(cartaoFrota);

            var retorno = -1;
            //Caso o cupom queira realizar a venda apenas com o cartão de frota
            if (cartaoFrota == Melnorel.RenlaZa.Data.Enum.CartaoFrota.Outros)
            {
                // OUTROS uses the three-buffer export, so the driver id, odometer, services and
                // reserved buffers built above are not sent.
                retorno = dllTransacaoCartaoFrota(pValorTransacao, pNumeroCupom, pNumeroControle);
            }
            else
            {
                retorno = dllTransacaoCartaoFrotaCompleta(pValorTransacao, pNumeroCupom, pNumeroControle, pTipoProduto, pCodigoVeiculo, pCodigoCondutor, pKilometragem, pDadosServicos, pPermiteAlteracao, pReservado);   
            }
            // Runs for both branches, after the driver call returns.
            DefinirRedeTransacaoDTEF(CartaoFrota.Nenhum);
            Util.ResetFloatingPoint();

            ultimaFuncaoExecutada = FuncoesEspecificasTEF.Frota;
            numeroControle = Conversor.ToIntDef(pNumeroControle.ToString(), 0);

            Util.GerarLog(TiposLog.Debug_TEF, String.Format("Resultado da transação de cartão frota: Ret: {0}, NumControle: {1}", retorno, numeroControle));

            return (retorno == 0);
        }

        /// <summary>
        /// Maps each known fleet card to its numeric code in CartaoEspecial, formatted as four
        /// digits, and sends it after the fixed prefix "99"; OUTROS, NENHUM and any other value
        /// send "990000". An enum value of 7 would be sent as "990007".
        /// </summary>
        public static void DefinirRedeTransacaoDTEF(Melnorel.RenlaZa.Data.Enum.CartaoFrota cartaoFrota)
        {            
            string codigoBandeira = string.Empty;

            switch (cartaoFrota)
            {
                case Melnorel.RenlaZa.Data.Enum.CartaoFrota.LOREAL:
                    codigoBandeira = ((int)Melnorel.RenlaZa.Data.Enum.CartaoEspecial.LOREAL).ToString("0000");
                    break;
                case Melnorel.RenlaZa.Data.Enum.CartaoFrota.FROTACARD:
                    codigoBandeira = ((int)Melnorel.RenlaZa.Data.Enum.CartaoEspecial.FROTACARD).ToString("0000");
                    break;
                case Melnorel.RenlaZa.Data.Enum.CartaoFrota.FROTAPALOMA:
                    codigoBandeira = ((int)Melnorel.RenlaZa.Data.Enum.CartaoEspecial.FROTAPALOMA).ToString("0000");
                    break;
                case Melnorel.RenlaZa.Data.Enum.CartaoFrota.VELOE:
                    codigoBandeira = ((int)Melnorel.RenlaZa.Data.Enum.CartaoEspecial.VELOE).ToString("0000");
                    break;
                case Melnorel.RenlaZa.Data.Enum.CartaoFrota.EFROTA:
                    codigoBandeira = ((int)Melnorel.RenlaZa.Data.Enum.CartaoEspecial.EFROTA).ToString("0000");
                    break;
                case Melnorel.RenlaZa.Data.Enum.CartaoFrota.FROTA2000:
                    codigoBandeira = ((int)Melnorel.RenlaZa.Data.Enum.CartaoEspecial.FROTA2000).ToString("0000");
                    break;
                default:
                    codigoBandeira = "0000";
                    break;
            }

            dllDefineRedeTransacao(new System.Text.StringBuilder("99" + codigoBandeira));
        }

        /// <summary>
        /// Must be called right after the Realizar method whose data it reads, because the driver
        /// returns only the last transaction's logs and the function tag comes from
        /// ultimaFuncaoExecutada. The control number argument, not the logs, names the receipt file
        /// and becomes NumeroControle.
        /// </summary>
        public static TransacaoDTEF ObterDadosUltimaTransacao(int numeroControle)
        {
            string ultimaTransacao = string.Empty;
            string ultimaTransacaoEstendido = string.Empty;

            // Both strings start empty; the called method seeds them, lets the driver fill them
            // and returns them as 256-character strings.
            obterDadosUltimaTransacao(ref ultimaTransacao, ref ultimaTransacaoEstendido);

            var transacao = preencherDadosTransacao(ultimaTransacao, ultimaTransacaoEstendido, numeroControle);
            transacao.NumeroControle = numeroControle;
            // The tag set here decides, in resolverPendenciaTransacao, which export confirms this
            // transaction.
            transacao.FuncaoTEFUsada = ultimaFuncaoExecutada;
            return transacao;
        }

        /// <summary>
        /// Versão do DPOS carregado por Inicializar, como o driver a informa (ex. "8.22.9.2").
        /// </summary>
        public static Version ObterVersaoDPOSInstalado()
        {
            System.Text.StringBuilder pVersao = new System.Text.StringBuilder(20);
            dllVersaoDPOS(pVersao);
            Util.ResetFloatingPoint();

            return new Version(pVersao.ToString().Trim());
        }

        #region Métodos de cancelamento de venda

        /// <summary>
        /// numeroControle is both input and output: the original number is sent as six digits and
        /// whatever the driver writes back replaces it. Value and coupon use the usual twelve- and
        /// six-digit widths.
        /// </summary>
        public static bool RealizarTransacaoCancelamentoDireto(double valorTransacao, int numeroCupom, ref int numeroControle)
        {
            System.Text.StringBuilder pNumeroControle = new System.Text.StringBuilder(String.Format("{0:d6}", numeroControle));
            System.Text.StringBuilder pValorTransacao = new System.Text.StringBuilder(FormataValorDPOS(12, valorTransacao));
            System.Text.StringBuilder pNumeroCupom = new System.Text.StringBuilder(String.Format("{0:d6}", numeroCupom));
            //Por enquanto, sempre serão cancelamentos não efetivados
            System.Text.StringBuilder pPermiteAlteracao = new System.Text.StringBuilder(FormataSimNaoDPOS(false));
            byte[] baReservado = ASCIIEncoding.ASCII.GetBytes(String.Format("{0,-158}", string.Empty).ToCharArray());

            Util.GerarLog(TiposLog.Debug_TEF, String.Format("Iniciando transação de cancelamento direto: Valor: {0:c}, NumCupom: {1}, NumControle: {2}", valorTransacao, numeroCupom, numeroControle));

            var retorno = dllTransacaoCancelamentoPagamentoCompleta(pValorTransacao, pNumeroCupom, pNumeroControle, pPermiteAlteracao, baReservado);
            Util.ResetFloatingPoint();

            ultimaFuncaoExecutada = FuncoesEspecificasTEF.Cancelamento;
            // Overwrites the caller's control number; a reply that does not convert sets it to 0.
            numeroControle = Conversor.ToIntDef(pNumeroControle.ToString(), 0);

            Util.GerarLog(TiposLog.Debug_TEF, String.Format("Resultado da transação de cancelamento direto: Ret: {0}, NumControle: {1}", retorno, numeroControle));

            return (retorno == 0);
        }

        /// <summary>
        /// Sends a zero control number as six digits and returns whatever number the driver writes
        /// back. Tagged Cancelamento like the direct cancellation, so its confirmation falls
        /// through to ConfirmaCartaoCredito.
        /// </summary>
        public static bool RealizarTransacaoCancelamento(ref int numeroControle)
        {
            numeroControle = 0;

            System.Text.StringBuilder pNumeroControle = new System.Text.StringBuilder(String.Format("{0:d6}", numeroControle));

            Util.GerarLog(TiposLog.Debug_TEF, String.Format("Iniciando transação de cancelamento (funções administrativas): NumControle: {0}", numeroControle));

            var retorno = dllTransacaoCancelamentoPagamento(pNumeroControle);
            Util.ResetFloatingPoint();

            ultimaFuncaoExecutada = FuncoesEspecificasTEF.Cancelamento;
            numeroControle = Conversor.ToIntDef(pNumeroControle.ToString(), 0);

            Util.GerarLog(TiposLog.Debug_TEF, String.Format("Resultado da transação de cancelamento (funções administrativas): Ret: {0}, NumControle: {1}", retorno, numeroControle));

            return (retorno == 0);
        }

        #endregion

        /// <summary>
        /// Tagged as an administrative function so that, if transaction data are fetched
        /// afterwards, the receipt lookup may fall back to ULTIMO.PRN.
        /// </summary>
        public static bool RealizarTransacaoReimpressaoCupom()
        {
            Util.GerarLog(TiposLog.Debug_TEF, "Iniciando transação de reimpressão");

            var retorno = dllTransacaoReimpressaoCupom();
            Util.ResetFloatingPoint();

            ultimaFuncaoExecutada = FuncoesEspecificasTEF.Administrativa;

            Util.GerarLog(TiposLog.Debug_TEF, String.Format("Resultado da transação de reimpressão: Ret: {0}", retorno));

            return (retorno == 0);
        }

        /// <summary>
        /// Sends six zeros as the control number and returns what the driver writes back; tagged as
        /// an administrative function.
        /// </summary>
        public static bool RealizarTransacaoResumoVendas(ref int numeroControle)
        {
            numeroControle = 0;

            System.Text.StringBuilder pNumeroControle = new System.Text.StringBuilder(String.Format("{0:d6}", numeroControle));
            Util.GerarLog(TiposLog.Debug_TEF, String.Format("Iniciando transação Resumo de Vendas: NumControle: {0}", numeroControle));

            var retorno = dllTransacaoResumoVendas(pNumeroControle);
            Util.ResetFloatingPoint();

            ultimaFuncaoExecutada = FuncoesEspecificasTEF.Administrativa;
            numeroControle = Conversor.ToIntDef(pNumeroControle.ToString(), 0);

            Util.GerarLog(TiposLog.Debug_TEF, String.Format("Resultado da transação Resumo de Vendas: Ret: {0}, NumControle: {1}", retorno, numeroControle));

            return (retorno == 0);
        }

        /// <summary>
        /// Sends the coupon as six digits and a zero control number; the number written back is
        /// returned and the call is tagged as an administrative function.
        /// </summary>
        public static bool RealizarTransacaoConsultaSaldo(int numeroCupom, ref int numeroControle)
        {
            numeroControle = 0;

            System.Text.StringBuilder pNumeroCupom = new System.Text.StringBuilder(String.Format("{0:d6}", numeroCupom));
            System.Text.StringBuilder pNumeroControle = new System.Text.StringBuilder(String.Format("{0:d6}", numeroControle));
            Util.GerarLog(TiposLog.Debug_TEF, String.Format("Iniciando transação de Consulta Saldo: NumCupom: {0}", numeroCupom));

            var retorno = dllTransacaoConsultaSaldo(pNumeroCupom, pNumeroControle);
            Util.ResetFloatingPoint();

            ultimaFuncaoExecutada = FuncoesEspecificasTEF.Administrativa;
            numeroControle = Conversor.ToIntDef(pNumeroControle.ToString(), 0);

            Util.GerarLog(TiposLog.Debug_TEF, String.Format("Resultado da transação de Consulta Saldo: Ret: {0}, NumControle: {1}", retorno, numeroControle));

            return (retorno == 0);
        }

        /// <summary>
        /// Same buffers as the balance query: six-digit coupon in, control number back, tagged as
        /// an administrative function.
        /// </summary>
        public static bool RealizarTransacaoResgatePremio(int numeroCupom, ref int numeroControle)
        {
            numeroControle = 0;

            System.Text.StringBuilder pNumeroCupom = new System.Text.StringBuilder(String.Format("{0:d6}", numeroCupom));
            System.Text.StringBuilder pNumeroControle = new System.Text.StringBuilder(String.Format("{0:d6}", numeroControle));
            Util.GerarLog(TiposLog.Debug_TEF, String.Format("Iniciando transação de Resgate de Premio (Cielo): NumCupom: {0}", numeroCupom));

            var retorno = dllTransacaoResgatePremio(pNumeroCupom, pNumeroControle);
            Util.ResetFloatingPoint();

            ultimaFuncaoExecutada = FuncoesEspecificasTEF.Administrativa;
            numeroControle = Conversor.ToIntDef(pNumeroControle.ToString(), 0);

            Util.GerarLog(TiposLog.Debug_TEF, String.Format("Resultado da transação de Resgate de Premio (Cielo): Ret: {0}, NumControle: {1}", retorno, numeroControle));

            return (retorno == 0);
        }

        /// <summary>
        /// Sends only a zero control number and returns the one written back; tagged as an
        /// administrative function like the other maintenance calls.
        /// </summary>
        public static bool RealizarTransacaoAtualizacaoParametrosCartao(ref int numeroControle)
        {
            numeroControle = 0;

            System.Text.StringBuilder pNumeroControle = new System.Text.StringBuilder(String.Format("{0:d6}", numeroControle));
            Util.GerarLog(TiposLog.Debug_TEF, String.Format("Iniciando transação Atualização Parametros Cartao: NumControle: {0}", numeroControle));

            var retorno = dllTransacaoAtualizacaoParametrosCartao(pNumeroControle);
            Util.ResetFloatingPoint();

            ultimaFuncaoExecutada = FuncoesEspecificasTEF.Administrativa;
            numeroControle = Conversor.ToIntDef(pNumeroControle.ToString(), 0);

            Util.GerarLog(TiposLog.Debug_TEF, String.Format("Resultado da transação Atualização Parametros Cartao: Ret: {0}, NumControle: {1}", retorno, numeroControle));

            return (retorno == 0);
        }

        /// <summary>
        /// Builds a TransacaoDTEF by slicing the two log strings at fixed zero-based offsets, then
        /// loads the receipt. Both strings must have at least 255 characters for the normal log and
        /// 201 for the extended one, since the farthest slices end at indexes 254 and 200; the
        /// 256-byte buffers from obterDadosUltimaTransacao provide that, and shorter input makes
        /// Substring throw.
        /// </summary>
        private static Melnorel.RenlaZa.Data.TransacaoDTEF preencherDadosTransacao(string logNormal, string logEstendido, int numeroControle)
        {
            Melnorel.RenlaZa.Data.TransacaoDTEF transacao = new TransacaoDTEF();

            //BinCartao: pTFNORMAL[61, 72] 6 dígitos
            transacao.BinCartao = Util.ToInt32(logNormal.Substring(61, 6));

            //Código Autorização: pTFNORMAL[166,177] 6 dígitos
            transacao.CodigoAutorizacao = Util.ToInt32(logNormal.Substring(166, 6)).ToString();

            // The three characters at offset 10 decide the record type: CCR credit, CDB debit, FRO
            // fleet, CCV voucher; any other text stays Indefinido and later becomes Outros.
            TipoRegistroTransacaoDTEF tipoRegistro = TipoRegistroTransacaoDTEF.Indefinido;
            string indicativoRede = logNormal.Substring(10, 3);
            if (indicativoRede == "CCR")
                tipoRegistro = TipoRegistroTransacaoDTEF.Credito;
            else if (indicativoRede == "CDB")
                tipoRegistro = TipoRegistroTransacaoDTEF.Debito;
            else if (indicativoRede == "FRO")
                tipoRegistro = TipoRegistroTransacaoDTEF.Frota;
            else if (indicativoRede == "CCV")
                tipoRegistro = TipoRegistroTransacaoDTEF.Voucher;

            //Tipo pagamento: pTFNORMAL[102-103]
            string formaPagamento = logNormal.Substring(102, 2);
            // Installment codes are read only for credit and debit records; an unknown code leaves
            // CondicaoPagamentoTEF at its default value.
            if (tipoRegistro == TipoRegistroTransacaoDTEF.Credito)
            {
                transacao.TipoPagamentoTEF = TiposPagamentoTEF.Credito;
                if (formaPagamento == "AV")
                    transacao.CondicaoPagamentoTEF = CondicoesPagamentoTEF.AVista;
                else if (formaPagamento == "FL")
                    transacao.CondicaoPagamentoTEF = CondicoesPagamentoTEF.ParceladoEstabelecimento;
                else if (formaPagamento == "FA")
                    transacao.CondicaoPagamentoTEF = CondicoesPagamentoTEF.ParceladoAdministradora;
            }
            else if (tipoRegistro == TipoRegistroTransacaoDTEF.Debito)
            {
                transacao.TipoPagamentoTEF = TiposPagamentoTEF.Debito;
                // For debit, PS and PC both map to the administrator-financed condition and PD to
                // post-dated.
                if (formaPagamento == "AV")
                    transacao.CondicaoPagamentoTEF = CondicoesPagamentoTEF.AVista;
                else if (formaPagamento == "PS" || formaPagamento == "PC")
                    transacao.CondicaoPagamentoTEF = CondicoesPagamentoTEF.ParceladoAdministradora;
                else if (formaPagamento == "PD")
                    transacao.CondicaoPagamentoTEF = CondicoesPagamentoTEF.PreDatado;
            }
            else
            {
                // Fleet, voucher and undetermined records all become Outros, with no condition
                // set.
                transacao.TipoPagamentoTEF = TiposPagamentoTEF.Outros;
            }

            //DataHora: pTFNORMAL[13-26]
            DateTime _dataHora;
            // An unparseable date leaves DataHora at its default value; no exception is raised.
            if (DateTime.TryParseExact(logNormal.Substring(13, 14), "ddMMyyyyHHmmss", null, System.Globalization.DateTimeStyles.None, out _dataHora))
                transacao.DataHora = _dataHora;

            //NSU_DTEF: número de controle da transação
            transacao.NSU_DTEF = numeroControle.ToString();

            //NSUHost: pTFESTENDIDO[86-100]; se for igual ao código de autorização, usa o NSU D-TEF
            transacao.NSUHost = logEstendido.Substring(86, 15).Trim();
            // The comparison is numeric, so padding does not matter: host "000000000000123"
            // against authorization "123" counts as equal, and the D-TEF number is used as NSUHost
            // instead.
            if (Util.ToInt64(transacao.NSUHost.Trim()) == Util.ToInt64(transacao.CodigoAutorizacao.Trim()))
            {
                transacao.NSUHost = transacao.NSU_DTEF;
            }

            //NumeroParcelas: pTFNORMAL[104-105]
            transacao.NumeroParcelas = Util.ToInt32(logNormal.Substring(104, 2));
            // A zero installment count is stored as one payment.
            if (transacao.NumeroParcelas == 0) transacao.NumeroParcelas = 1;

            //Valor: pTFNORMAL[46-57]
            transacao.Valor = Math.Round(Util.ToDouble(logNormal.Substring(46, 12)) / 100.0, 2);

            //Valor do desconto pagto antecip: pTFESTENDIDO[50-61]
            transacao.ValorDesconto = Math.Round(Util.ToDouble(logEstendido.Substring(50, 12)) / 100.0, 2);
            // A discount above zero replaces the value with the twelve-digit amount at offset 62
            // of the extended log, so the subtractions below start from that amount.
            if (transacao.ValorDesconto > 0D) //veio desconto, corrigir o valor da transação
                transacao.Valor = Math.Round(Util.ToDouble(logEstendido.Substring(62, 12)) / 100.0, 2);

            //Calculo valor de entrada e taxa
            double dblValorEntrada = 0D;
            double dblValorTaxa = 0D;
            // Entry and service fee are read only for credit and debit; the fee sits at offset 192
            // for credit and 226 for debit.
            if (tipoRegistro == TipoRegistroTransacaoDTEF.Credito || tipoRegistro == TipoRegistroTransacaoDTEF.Debito)
            {
                //Valor Entrada: pTFNORMAL[128-139]
                dblValorEntrada = Math.Round(Util.ToDouble(logNormal.Substring(128, 12)) / 100.0, 2);

                //TaxaServico: se é credito pTFNORMAL[192-203], se é débito pTFNORMAL[226 - 237]
                if (tipoRegistro == TipoRegistroTransacaoDTEF.Credito)
                    dblValorTaxa = Math.Round(Util.ToDouble(logNormal.Substring(192, 12)) / 100.0, 2);
                else
                    dblValorTaxa = Math.Round(Util.ToDouble(logNormal.Substring(226, 12)) / 100.0, 2);
            }

            // Both are taken off the value: 100.00 with a 20.00 entry and a 5.00 fee leaves 75.00.
            if (dblValorEntrada > 0D || dblValorTaxa > 0D)
                transacao.Valor = Math.Round(transacao.Valor - dblValorEntrada - dblValorTaxa, 2);

            //Valor do saque somente débito: pTFNORMAL[214-225]
            if (tipoRegistro == TipoRegistroTransacaoDTEF.Debito)
            {
                // For debit only, a cash-out amount is also removed, after any entry and fee
                // deduction: 150.00 with 50.00 cash-out leaves 100.00.
                transacao.ValorSaque = Math.Round(Util.ToDouble(logNormal.Substring(214, 12)) / 100.0, 2);
                if (transacao.ValorSaque > 0D)
                    transacao.Valor = Math.Round(transacao.Valor - transacao.ValorSaque, 2);
            }

            //Nome Portador: pTFNORMAL[172-191]
            logNormal.Substring(172, 20);

            //ProdutoRede: pTFNORMAL[59-60]
            logNormal.Substring(59, 2);

            //Nome da instituição: pTFNORMAL[247-250]
            string nomeInstituicao = logNormal.Substring(247, 4);

            //Código da rede: pTFNORMAL[251-254]
            string codigoRedeNormal = logNormal.Substring(251, 4);

            //Código da bandeira (antigo): pTFESTENDIDO[74-78]
            string codigoBandeiraEstendidoAntigo = logEstendido.Substring(74, 4);

            //Codigo Bandeira Normal
            logEstendido.Substring(78, 4);

            //Código Bandeira Rede
            string codigoBandeiraRede = logEstendido.Substring(82, 4);

            //TipoRede pTFESTENDIDO[101-102]
            string tipoRede = logEstendido.Substring(101, 2);

            //CodigoRede pTFESTENDIDO[103-110]
            string codigoRedeFormatado = logEstendido.Substring(103, 8);

            //CodigoBandeira pTFESTENDIDO[111-118]
            string codigoBandeiraFormatado = logEstendido.Substring(111, 8);

            //CNPJrede pTFESTENDIDO[119-132]
            string cnpjRedeAdquirente = logEstendido.Substring(119, 14);

            logEstendido.Substring(133, 32);

            // Type 1 takes network and brand from the eight-digit fields at offsets 103 and 111 of
            // the extended log; any other type takes the four-digit network at offset 251 of the
            // normal log and the four-digit brand at offset 74 of the extended log.
            if (Util.ToInt32(tipoRede) == 1)
            {
                transacao.CodigoRede = Util.ToInt32(codigoRedeFormatado);
                transacao.CodigoBandeira = Util.ToInt32(codigoBandeiraFormatado);
            }
            else
            {

                transacao.CodigoRede = Util.ToInt32(codigoRedeNormal);
                transacao.CodigoBandeira = Util.ToInt32(codigoBandeiraEstendidoAntigo);
            }

            // CNPJ and institution name are copied without trimming, so any padding spaces from
            // the log remain.
            transacao.CNPJRedeAdquirente = cnpjRedeAdquirente;
            transacao.NomeInstituicao = nomeInstituicao;

            //Vencimento do cartão
            transacao.VencimentoCartao = logNormal.Substring(98, 4);

            //Nome do portador, pois em vendas desconto AMEX não vem no minuto 
            //e é necessário na reimpressão
            transacao.NomePortadorCartao = logEstendido.Substring(169, 32).Trim();

            //UltimosQuatroDigitosCartao: pTFNORMAL[73 - 76]
            transacao.UltimosQuatroDigitosCartao = logNormal.Substring(73, 4);

            //Código Bandeira Rede
            transacao.CodigoBandeiraRede = Util.ToInt32(codigoBandeiraRede);

            //Tentar carregar o recibo
            string caminho = Path.Combine(PastaComprovantes, String.Format("{0:000000}.{1:000}", Util.ToInt32(transacao.NSU_DTEF), numeroTerminal));

            //Se o arquivo não existir pelo número do DTEF, é alguma buscada reimpressão de venda, neste caso o DPOS trás o arquivo ULTIMO.PRN
            if (!File.Exists(caminho) && ultimaFuncaoExecutada == FuncoesEspecificasTEF.Administrativa)
                caminho = Path.Combine(PastaComprovantes, "ULTIMO.PRN");
            
            // The receipt file name is the control number as six digits plus the terminal as three
            // digits: control 1234 on terminal 5 gives "001234.005". If that file is missing and
            // the last call was administrative, ULTIMO.PRN is used instead; if neither exists,
            // both receipt fields stay unset.
            if (File.Exists(caminho))
            {
                string recibo = File.ReadAllText(caminho);
                if (!Util.IsNullOrTrimEmpty(recibo))
                {
                    // Splits the receipt into two copies at the end of the line holding "(NSU
                    // D-TEF": copy one is everything before that newline, copy two starts at it.
                    // Without the marker, or without a newline after it, the whole text goes to
                    // copy one.
                    int posNSU = recibo.IndexOf("(NSU D-TEF");
                    if (posNSU > -1)
                        posNSU = recibo.IndexOf("\n", posNSU);

                    if (posNSU > -1)
                    {
                        // Text before the newline, minus a trailing carriage return.
                        transacao.ComprovanteVia1 = recibo.Substring(0, posNSU).TrimEnd('\r');
                        // The leading newline is removed here; a carriage return just before it
                        // stays with copy one and is trimmed there.
                        transacao.ComprovanteVia2 = recibo.Substring(posNSU).TrimStart('\n');
                        // Drops any blank CRLF lines left at the start of the second copy.
                        while (transacao.ComprovanteVia2.StartsWith("\r\n"))
                        {
                            transacao.ComprovanteVia2 = transacao.ComprovanteVia2.Substring(2);
                        }
                    }
                    else
                        transacao.ComprovanteVia1 = recibo;
                }
            }
            return transacao;
        }

        /// <summary>
        /// Fills both log strings with one export called twice. The normal buffer is seeded with
        /// the caller's string padded to 256 characters and the extended buffer with "LOGESTENDIDO"
        /// padded to 256; the seed text is the only difference between the two calls. The driver
        /// writes in place, and both arrays are decoded back as ASCII.
        /// </summary>
        private static void obterDadosUltimaTransacao(ref string sLogUltimaTransacao, ref string sLogUltimaTransacaoEstendido)
        {
            //Chama a função, passando a _string_ como parametro, para obtenção do log da última transação
            sLogUltimaTransacaoEstendido = "LOGESTENDIDO";
            // Padding fixes the buffer at 256 bytes for an empty seed; a seed longer than 256
            // characters would make the buffer that long instead.
            byte[] resultado = ASCIIEncoding.ASCII.GetBytes(sLogUltimaTransacao.PadRight(256).ToCharArray());
            byte[] resultadoEstendido = ASCIIEncoding.ASCII.GetBytes(sLogUltimaTransacaoEstendido.PadRight(256).ToCharArray());
            dllObtemLogUltimaTransacao(resultado);
            dllObtemLogUltimaTransacao(resultadoEstendido);
            Util.ResetFloatingPoint();
            // The decoded strings keep all 256 characters, padding included, which is what the
            // fixed offsets in preencherDadosTransacao rely on.
            sLogUltimaTransacao = ASCIIEncoding.ASCII.GetString(resultado);
            sLogUltimaTransacaoEstendido = ASCIIEncoding.ASCII.GetString(resultadoEstendido);

            // Both full logs go to the debug log, trimmed, for tracing what the driver returned.
            Util.GerarLog(TiposLog.Debug_TEF, "Logs da transação:\r\nNormal: " + (sLogUltimaTransacao ?? string.Empty).Trim() + "\r\nEstendido: " + (sLogUltimaTransacaoEstendido ?? string.Empty).Trim());
        }

        /// <summary>
        /// Resolves each transaction in list order with the same confirm flag and stops at the
        /// first failure. Only when all succeed does it call FinalizaTransacao, and the result is
        /// true only if that also returns 0. Transactions resolved before a failure stay resolved,
        /// so running the same set again sends them to the driver a second time.
        /// </summary>
        public static bool FinalizarConjuntoTransacoes(Melnorel.RenlaZa.Data.ConjuntoTransacoesDTEF conjuntoTransacoes, bool confirmar)
        {
            //Finaliza o log de transação e volta a exibir o _display_ do D_POS
            bool existiuPendencia = false;
            // A null list goes straight to FinalizaTransacao, and an empty list does the same.
            if (conjuntoTransacoes.Transacoes != null)
            {
                foreach (var trans in conjuntoTransacoes.Transacoes)
                {
                    if (!resolverPendenciaTransacao(trans, confirmar))
                    {
                        existiuPendencia = true;
                        break;
                    }
                }
            }
            // FinalizaTransacao is not called while a transaction is still pending.
            if (existiuPendencia)
                return false;

            var retorno = dllFinalizaTransacao();
            Util.ResetFloatingPoint();
            Util.GerarLog(TiposLog.Debug_TEF, string.Format("Finalizou operação: Ret: {0}", retorno));

            return retorno == 0;
        }

        /// <summary>
        /// With prosseguirAposFalha, used for pendencies recorded before the terminal was called (undo modes other
        /// than NoCancelamento), a pendency the driver cannot resolve (no transaction behind it) is logged and the
        /// others are still resolved, and FinalizaTransacao is called anyway; without it, as the two-argument form.
        /// </summary>
        public static bool FinalizarConjuntoTransacoes(Melnorel.RenlaZa.Data.ConjuntoTransacoesDTEF conjuntoTransacoes, bool confirmar, bool prosseguirAposFalha)
        {
            if (!prosseguirAposFalha)
                return FinalizarConjuntoTransacoes(conjuntoTransacoes, confirmar);

            if (conjuntoTransacoes.Transacoes != null)
            {
                foreach (var trans in conjuntoTransacoes.Transacoes)
                {
                    if (!resolverPendenciaTransacao(trans, confirmar))
                        Util.GerarLog(TiposLog.Debug_TEF, String.Format("Transação não resolvida: NumControle: {0}", trans.NumeroControle));
                }
            }

            var retorno = dllFinalizaTransacao();
            Util.ResetFloatingPoint();
            Util.GerarLog(TiposLog.Debug_TEF, string.Format("Finalizou operação: Ret: {0}", retorno));

            return retorno == 0;
        }

        /// <summary>
        /// Confirms with the export that matches FuncaoTEFUsada, or undoes with DesfazCartao, using
        /// the stored control number as six digits. Credit, administrative functions and both
        /// cancellation paths all fall to ConfirmaCartaoCredito.
        /// </summary>
        private static bool resolverPendenciaTransacao(Melnorel.RenlaZa.Data.TransacaoDTEF transacao, bool confirmar)
        {
            var numeroControle = new System.Text.StringBuilder(String.Format("{0:d6}", transacao.NumeroControle));
            int retorno = -1;

            if (confirmar)
            {
                //Confirmar a transação TEF;
                Util.GerarLog(TiposLog.Debug_TEF, String.Format("Confirmando transação {0}: NumControle: {1}", Util.GetDescription(transacao.FuncaoTEFUsada), transacao.NumeroControle));
                if (transacao.FuncaoTEFUsada == Melnorel.RenlaZa.Data.Enum.FuncoesEspecificasTEF.Debito)
                    retorno = dllConfirmaCartaoDebito(numeroControle);
                else if (transacao.FuncaoTEFUsada == Melnorel.RenlaZa.Data.Enum.FuncoesEspecificasTEF.Voucher)
                    retorno = dllConfirmaCartaoVoucher(numeroControle);
                else if (transacao.FuncaoTEFUsada == Melnorel.RenlaZa.Data.Enum.FuncoesEspecificasTEF.Frota)
                    retorno = dllConfirmaCartaoFrota(numeroControle);
                else
                    retorno = dllConfirmaCartaoCredito(numeroControle);

                // A failed confirmation becomes success when ExigeConfirmacao is false, so such a
                // transaction never blocks FinalizarConjuntoTransacoes; a failed undo is never
                // overridden.
                if (retorno != 0 && !transacao.ExigeConfirmacao)
                {
                    //Caso tenha retornado != 0 e a transação não exija confirmação, retorna OK mesmo assim.
                    //Isso se deve ao fato de que há uma chance alta de ter retornado erro pois a comunicação com a rede foi perdida antes de receber resposta, e por isso já foi confirmada pelo sistema.
                    Util.GerarLog(TiposLog.Debug_TEF, String.Format("Confirmação retornou {0}, porém transação não requer confirmação.", retorno));
                    retorno = 0;
                }
            }
            else
            {
                //Desconfirmar a transação TEF;
                Util.GerarLog(TiposLog.Debug_TEF, String.Format("Desfazendo transação {0}: NumControle: {1}", Util.GetDescription(transacao.FuncaoTEFUsada), transacao.NumeroControle));
                // One undo export serves every function type; the type tag is only logged on this
                // path.
                retorno = dllDesfazCartao(numeroControle);
            }

            Util.ResetFloatingPoint();
            Util.GerarLog(TiposLog.Debug_TEF, (confirmar ? "CONFIRMOU" : "DESCONFIRMOU") + " transação - NumControle: " + transacao.NumeroControle + " - Retorno DLL: " + retorno);
            // True only for a zero driver return or an overridden confirmation failure.
            return (retorno == 0);
        }

        #endregion

        #region Formatação de valores para o DPOS

        /// <summary>
        /// Produces a cents string: the value is formatted with two decimals in the current
        /// culture, the comma is removed and the result is left-padded with zeros. 12.5 gives
        /// "12,50", then "1250", then "000000001250" for twelve digits. The comma removal expects a
        /// comma decimal separator; longer results are not cut to iQuantDigitos.
        /// </summary>
        private static string FormataValorDPOS(int iQuantDigitos, double dValor)
        {
            return dValor.ToString("0.00").Replace(",", "").PadLeft(iQuantDigitos, '0');
        }

        /// <summary>
        /// Same as the two-decimal overload but with a chosen number of decimals, where 0 gives a
        /// whole number. Scale 3 turns 1.5 into "1,500", then "1500", padded to "000000001500".
        /// </summary>
        private static string FormataValorDPOS(int iQuantDigitos, double dValor, int casasDecimais)
        {
            if (casasDecimais == 0)
                return dValor.ToString("0").PadLeft(iQuantDigitos, '0');

            // Builds the custom format from the scale: 3 gives "0.000".
            string formato = "0." + new string('0', casasDecimais);
            return dValor.ToString(formato).Replace(",", "").PadLeft(iQuantDigitos, '0');
        }

        /// <summary>
        /// Single-character yes or no flag for the driver: "S" for true, "N" for false.
        /// </summary>
        private static string FormataSimNaoDPOS(bool bSim)
        {
            if (bSim)
                return "S";

            return "N";
        }

        /// <summary>
        /// Day, month and two-digit year separated by the current culture's date separator, since
        /// '/' in a custom .NET date format is replaced by it.
        /// </summary>
        private static string FormataDataDPOS(DateTime dtData)
        {
            return String.Format("{0:dd/MM/yy}", dtData);
        }

        #endregion

    }
}
