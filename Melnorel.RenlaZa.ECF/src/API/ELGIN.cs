/*
 * Wraps the native fiscal-printer driver Elgin.dll in static P/Invoke declarations and turns the
 * outcome of a driver call into a RetornoECF. After a driver call, a caller passes its return code
 * to AnalisarRetornoECF. That method first asks the driver for its last error code and text; a
 * non-zero code ends there with the driver message, and otherwise the printer's four status bytes
 * are read and handed to AnalisarIndicadoresRetornoECF. The decoder walks ST1 and ST2 as bit
 * fields from 128 down and looks ST3 up in a lazily filled static table. From these it builds a
 * user message, a code-prefixed detail text and flags for paper, offline, Redução Z and start-up.
 * VerificarEstadoImpressora runs the same path for a plain status query, and the static ST3
 * dictionary is the only state shared between calls.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Melnorel.RenlaZa.ECF.API
{
    /// <summary>
    /// Static P/Invoke bindings to Elgin.dll plus the decoding of its status bytes. Out-string
    /// parameters marked VBByRefStr must be passed as preallocated strings, as AnalisarRetornoECF
    /// does. Declarations without CharSet use the C# DllImport default, which is ANSI.
    /// </summary>
    class ELGIN
    {
        /// <summary>
        /// Declarations with the full attribute set marshal every string as a null-terminated ANSI
        /// copy and bind only to the exact export name given in EntryPoint. They also have the
        /// runtime save the Win32 last-error value after the call, so Marshal.GetLastWin32Error can
        /// read it. Their short result is the driver's 16-bit return code, which widens implicitly
        /// to the int that AnalisarRetornoECF takes.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_AberturaDoDia", SetLastError = true)]
        public static extern short Elgin_AberturaDoDia(string ValorCompra, string FormaPagamento);
        /// <summary>
        /// Three ANSI strings are passed in the order FormaPagamento, Valor, NumeroCupom. P/Invoke
        /// binds arguments by position, not by name, so the C# parameter order must match the
        /// native signature exactly.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_AbreComprovanteNaoFiscalVinculado", SetLastError = true)]
        public static extern short Elgin_AbreComprovanteNaoFiscalVinculado(string FormaPagamento, string Valor, string NumeroCupom);
        /// <summary>
        /// The MFD variant adds three more ANSI strings after the same first three, six in all. A
        /// null string reference reaches the driver as a null pointer rather than as empty text.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_AbreComprovanteNaoFiscalVinculadoMFD", SetLastError = true)]
        public static extern short Elgin_AbreComprovanteNaoFiscalVinculadoMFD(string FormaPagamento, string Valor, string NumeroCupom, string CGC, string Nome, string Endereco);
        /// <summary>
        /// This declaration gives no CharSet, ExactSpelling or SetLastError. Strings still go as
        /// ANSI, but the runtime may also look for the export with an A suffix, and the last-error
        /// value is not captured. The result is read as a 32-bit integer.
        /// </summary>
        [DllImport("Elgin.dll", EntryPoint = "Elgin_AbreCupom")]
        public static extern Int32 Elgin_AbreCupom(string CGC_CPF);
        /// <summary>
        /// Takes the same three consumer strings as the other MFD consumer-data calls here. Unlike
        /// Elgin_AbreCupom above, it returns short and captures the last error.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_AbreCupomMFD", SetLastError = true)]
        public static extern short Elgin_AbreCupomMFD(string CGC, string Nome, string Endereco);
        /// <summary>
        /// A default-settings declaration with no arguments. The first call to any method bound to
        /// Elgin.dll loads the library. If the DLL or this export is missing, the call throws
        /// DllNotFoundException or EntryPointNotFoundException at that point.
        /// </summary>
        [DllImport("Elgin.dll", EntryPoint = "Elgin_AbrePortaSerial")]
        public static extern Int32 Elgin_AbrePortaSerial();
        /// <summary>
        /// Like every call in this class, it blocks the calling thread until the native function
        /// returns, so a slow or unresponsive printer stalls the caller for that long.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_AbreRecebimentoNaoFiscalMFD", SetLastError = true)]
        public static extern short Elgin_AbreRecebimentoNaoFiscalMFD(string CGC, string Nome, string Endereco);
        /// <summary>
        /// It takes no arguments, so the short result is all it returns directly.
        /// AnalisarRetornoECF then asks Elgin_RetornoImpressora for the driver's error code and
        /// text.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_AbreRelatorioGerencial", SetLastError = true)]
        public static extern short Elgin_AbreRelatorioGerencial();
        /// <summary>
        /// Indice is declared as a string here, not as a numeric type, so callers must pass the
        /// index already formatted as text.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_AbreRelatorioGerencialMFD", SetLastError = true)]
        public static extern short Elgin_AbreRelatorioGerencialMFD(string Indice);
        /// <summary>
        /// No arguments; the short code can be passed straight to AnalisarRetornoECF, which reads
        /// the printer state itself afterwards.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_AcionaGaveta", SetLastError = true)]
        public static extern short Elgin_AcionaGaveta();
        /// <summary>
        /// TipoCorte is marshalled by value as a plain 32-bit integer. Which values the driver
        /// accepts is not checked on the managed side.
        /// </summary>
        [DllImport("Elgin.dll", EntryPoint = "Elgin_AcionaGuilhotinaMFD")]
        public static extern Int32 Elgin_AcionaGuilhotinaMFD(Int32 TipoCorte);
        /// <summary>
        /// Four ANSI strings: item, flag, type and value. Every one is passed as text, and no
        /// numeric conversion happens on the managed side.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_AcrescimoDescontoItemMFD", SetLastError = true)]
        public static extern short Elgin_AcrescimoDescontoItemMFD(string Item, string AcrescimoDesconto, string TipoAcrescimoDesconto, string ValorAcrescimoDesconto);
        /// <summary>
        /// The subtotal variants take three strings each (cFlag, cTipo, cValor). The receipt
        /// variant just below has the same shape but binds to a separate export.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_AcrescimoDescontoSubtotalMFD", SetLastError = true)]
        public static extern short Elgin_AcrescimoDescontoSubtotalMFD(string cFlag, string cTipo, string cValor);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_AcrescimoDescontoSubtotalRecebimentoMFD", SetLastError = true)]
        public static extern short Elgin_AcrescimoDescontoSubtotalRecebimentoMFD(string cFlag, string cTipo, string cValor);
        /// <summary>
        /// Four strings again, but bound to the non-fiscal export. Swapping these for the fiscal
        /// item variant above compiles, because both shapes are four strings.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_AcrescimoItemNaoFiscalMFD", SetLastError = true)]
        public static extern short Elgin_AcrescimoItemNaoFiscalMFD(string strNroItem, string strAcrescDesc, string strTipoAcrescDesc, string strValor);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_Acrescimos", SetLastError = true)]
        public static extern short Elgin_Acrescimos(string ValorAcrescimos);
        /// <summary>
        /// A single ANSI string; characters outside the system ANSI code page are converted or
        /// replaced during marshalling.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_AlteraSimboloMoeda", SetLastError = true)]
        public static extern short Elgin_AlteraSimboloMoeda(string SimboloMoeda);
        /// <summary>
        /// iFlag is a 16-bit value passed by value, so a caller holding an int must cast it to
        /// short.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_AtivaDesativaVendaUmaLinhaMFD", SetLastError = true)]
        public static extern short Elgin_AtivaDesativaVendaUmaLinhaMFD(short iFlag);
        /// <summary>
        /// Descricao is converted to the system ANSI code page on the way in. Characters that code
        /// page cannot represent are replaced during the conversion.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_AumentaDescricaoItem", SetLastError = true)]
        public static extern short Elgin_AumentaDescricaoItem(string Descricao);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_Autenticacao", SetLastError = true)]
        public static extern short Elgin_Autenticacao();
        /// <summary>
        /// Both Linhas and Texto are strings, so the line count travels as text, not as a number.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_AutenticacaoMFD", SetLastError = true)]
        public static extern short Elgin_AutenticacaoMFD(string Linhas, string Texto);
        /// <summary>
        /// Two strings, flag first and item second. Both positional, so the order must match the
        /// native export.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_CancelaAcrescimoDescontoItemMFD", SetLastError = true)]
        public static extern short Elgin_CancelaAcrescimoDescontoItemMFD(string cFlag, string cItem);
        /// <summary>
        /// A single string flag. The receipt variant below takes the same single string but binds
        /// to its own export.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_CancelaAcrescimoDescontoSubtotalMFD", SetLastError = true)]
        public static extern short Elgin_CancelaAcrescimoDescontoSubtotalMFD(string cFlag);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_CancelaAcrescimoDescontoSubtotalRecebimentoMFD", SetLastError = true)]
        public static extern short Elgin_CancelaAcrescimoDescontoSubtotalRecebimentoMFD(string cFlag);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_CancelaAcrescimoNaoFiscalMFD", SetLastError = true)]
        public static extern short Elgin_CancelaAcrescimoNaoFiscalMFD(string strNumeroItem, string strAcrecDesc);
        /// <summary>
        /// An Int32 default-settings form with no arguments. Like the short ones, its return code
        /// can be handed straight to AnalisarRetornoECF.
        /// </summary>
        [DllImport("Elgin.dll", EntryPoint = "Elgin_CancelaCupom")]
        public static extern Int32 Elgin_CancelaCupom();
        /// <summary>
        /// The MFD cancel takes the same three consumer strings as Elgin_AbreCupomMFD, in the same
        /// order.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_CancelaCupomMFD", SetLastError = true)]
        public static extern short Elgin_CancelaCupomMFD(string CGC, string Nome, string Endereco);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_CancelaImpressaoCheque", SetLastError = true)]
        public static extern short Elgin_CancelaImpressaoCheque();
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_CancelaItemAnterior", SetLastError = true)]
        public static extern short Elgin_CancelaItemAnterior();
        /// <summary>
        /// NumeroItem is a string, so the item number must be formatted as text by the caller.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_CancelaItemGenerico", SetLastError = true)]
        public static extern short Elgin_CancelaItemGenerico(string NumeroItem);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_CancelaItemNaoFiscalMFD", SetLastError = true)]
        public static extern short Elgin_CancelaItemNaoFiscalMFD(string strNroItem);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_Cancelamentos", SetLastError = true)]
        public static extern short Elgin_Cancelamentos(string ValorCancelamentos);
        /// <summary>
        /// An Int32 default-settings declaration that still takes three ANSI strings. Without
        /// ExactSpelling, the runtime may also try the name with an A suffix.
        /// </summary>
        [DllImport("Elgin.dll", EntryPoint = "Elgin_CancelaRecebimentoNaoFiscalMFD")]
        public static extern Int32 Elgin_CancelaRecebimentoNaoFiscalMFD(string CGC, string Nome, string Endereco);
        /// <summary>
        /// Two ANSI strings. The similar Elgin_CNPJ_IE just below binds to a different export with
        /// the same two-string shape.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_CGC_IE", SetLastError = true)]
        public static extern short Elgin_CGC_IE(string CGC, string IE);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_ClicheProprietario", SetLastError = true)]
        public static extern short Elgin_ClicheProprietario(string Cliche);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_CNPJ_IE", SetLastError = true)]
        public static extern short Elgin_CNPJ_IE(string CNPJ, string IE);
        /// <summary>
        /// With VBByRefStr, the marshaller hands the driver a buffer only as long as the string
        /// passed in and copies its contents back into the managed string after the call. The
        /// caller must therefore pass a string already padded to the expected answer length, as
        /// AnalisarRetornoECF does with its 1024-space buffer.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_CNPJMFD", SetLastError = true)]
        public static extern short Elgin_CNPJMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref string CNPJ);
        /// <summary>
        /// The bar-code calls from here to UPCE each take one ANSI string and differ only in the
        /// export they bind. Their shared layout settings go through Elgin_ConfiguraCodigoBarrasMFD
        /// as shorts.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_CodigoBarrasCODABARMFD", SetLastError = true)]
        public static extern short Elgin_CodigoBarrasCODABARMFD(string Codigo);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_CodigoBarrasCODE128MFD", SetLastError = true)]
        public static extern short Elgin_CodigoBarrasCODE128MFD(string Codigo);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_CodigoBarrasCODE39MFD", SetLastError = true)]
        public static extern short Elgin_CodigoBarrasCODE39MFD(string Codigo);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_CodigoBarrasCODE93MFD", SetLastError = true)]
        public static extern short Elgin_CodigoBarrasCODE93MFD(string Codigo);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_CodigoBarrasEAN13MFD", SetLastError = true)]
        public static extern short Elgin_CodigoBarrasEAN13MFD(string Codigo);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_CodigoBarrasEAN8MFD", SetLastError = true)]
        public static extern short Elgin_CodigoBarrasEAN8MFD(string Codigo);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_CodigoBarrasISBNMFD", SetLastError = true)]
        public static extern short Elgin_CodigoBarrasISBNMFD(string Codigo);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_CodigoBarrasITFMFD", SetLastError = true)]
        public static extern short Elgin_CodigoBarrasITFMFD(string Codigo);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_CodigoBarrasMSIMFD", SetLastError = true)]
        public static extern short Elgin_CodigoBarrasMSIMFD(string Codigo);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_CodigoBarrasPLESSEYMFD", SetLastError = true)]
        public static extern short Elgin_CodigoBarrasPLESSEYMFD(string Codigo);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_CodigoBarrasUPCAMFD", SetLastError = true)]
        public static extern short Elgin_CodigoBarrasUPCAMFD(string Codigo);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_CodigoBarrasUPCEMFD", SetLastError = true)]
        public static extern short Elgin_CodigoBarrasUPCEMFD(string Codigo);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_ComprovantesNaoFiscaisNaoEmitidosMFD", SetLastError = true)]
        public static extern short Elgin_ComprovantesNaoFiscaisNaoEmitidosMFD(string Comprovantes);
        /// <summary>
        /// Five 16-bit values in the order Altura, Largura, pos, Fonte, Margem. Each must fit in a
        /// short, so int values need an explicit cast.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_ConfiguraCodigoBarrasMFD", SetLastError = true)]
        public static extern short Elgin_ConfiguraCodigoBarrasMFD(short Altura, short Largura, short pos, short Fonte, short Margem);
        /// <summary>
        /// The Int32, default-settings form of the VBByRefStr out-string pattern. The counter is
        /// written back into the caller's preallocated string.
        /// </summary>
        [DllImport("Elgin.dll", EntryPoint = "Elgin_ContadorComprovantesCreditoMFD")]
        public static extern Int32 Elgin_ContadorComprovantesCreditoMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref string Comprovantes);
        /// <summary>
        /// Same pattern again: CuponsEmitidos must be a padded string before the call, and the
        /// driver's answer replaces its contents.
        /// </summary>
        [DllImport("Elgin.dll", EntryPoint = "Elgin_ContadorCupomFiscalMFD")]
        public static extern Int32 Elgin_ContadorCupomFiscalMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref string CuponsEmitidos);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_ContadoresTotalizadoresNaoFiscais", SetLastError = true)]
        public static extern short Elgin_ContadoresTotalizadoresNaoFiscais(string Contadores);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_ContadoresTotalizadoresNaoFiscaisMFD", SetLastError = true)]
        public static extern short Elgin_ContadoresTotalizadoresNaoFiscaisMFD(string Contadores);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_ContadorFitaDetalheMFD", SetLastError = true)]
        public static extern short Elgin_ContadorFitaDetalheMFD(string ContadorFita);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_ContadorOperacoesNaoFiscaisCanceladasMFD", SetLastError = true)]
        public static extern short Elgin_ContadorOperacoesNaoFiscaisCanceladasMFD(string OperacoesCanceladas);
        /// <summary>
        /// One more Int32 declaration that fills a single VBByRefStr buffer; its length caps what
        /// the driver can write back.
        /// </summary>
        [DllImport("Elgin.dll", EntryPoint = "Elgin_ContadorRelatoriosGerenciaisMFD")]
        public static extern Int32 Elgin_ContadorRelatoriosGerenciaisMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref string Relatorios);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_CupomAdicionalMFD", SetLastError = true)]
        public static extern short Elgin_CupomAdicionalMFD();
        /// <summary>
        /// Two dates passed as text. Their format is not checked on this side.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_DadosSintegra", SetLastError = true)]
        public static extern short Elgin_DadosSintegra(string DataInicial, string DataFinal);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_DadosUltimaReducao", SetLastError = true)]
        public static extern short Elgin_DadosUltimaReducao(string DadosReducao);
        /// <summary>
        /// Int32 with one VBByRefStr buffer. The buffer must be preallocated long enough for the
        /// data the driver returns.
        /// </summary>
        [DllImport("Elgin.dll", EntryPoint = "Elgin_DadosUltimaReducaoMFD")]
        public static extern Int32 Elgin_DadosUltimaReducaoMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref string DadosReducao);
        /// <summary>
        /// Two VBByRefStr buffers, one for the date and one for the time. Each must be preallocated
        /// separately, since each is copied back on its own.
        /// </summary>
        [DllImport("Elgin.dll", EntryPoint = "Elgin_DataHoraImpressora")]
        public static extern Int32 Elgin_DataHoraImpressora([MarshalAs(UnmanagedType.VBByRefStr)] ref string Data, [MarshalAs(UnmanagedType.VBByRefStr)] ref string Hora);
        [DllImport("Elgin.dll", EntryPoint = "Elgin_DataHoraReducao")]
        public static extern Int32 Elgin_DataHoraReducao([MarshalAs(UnmanagedType.VBByRefStr)] ref string Data, [MarshalAs(UnmanagedType.VBByRefStr)] ref string Hora);
        [DllImport("Elgin.dll", EntryPoint = "Elgin_DataHoraSoftwareBasico")]
        public static extern Int32 Elgin_DataHoraSoftwareBasico([MarshalAs(UnmanagedType.VBByRefStr)] ref string DataSW, [MarshalAs(UnmanagedType.VBByRefStr)] ref string HoraSW);
        /// <summary>
        /// A short-returning declaration with a VBByRefStr buffer. cDataHora must already be long
        /// enough for the driver's answer before the call.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_DataHoraUltimoDocumentoMFD", SetLastError = true)]
        public static extern short Elgin_DataHoraUltimoDocumentoMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref string cDataHora);
        /// <summary>
        /// A single VBByRefStr buffer in the Int32 default-settings form.
        /// </summary>
        [DllImport("Elgin.dll", EntryPoint = "Elgin_DataMovimento")]
        public static extern Int32 Elgin_DataMovimento([MarshalAs(UnmanagedType.VBByRefStr)] ref string Data);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_DataMovimentoUltimaReducaoMFD", SetLastError = true)]
        public static extern short Elgin_DataMovimentoUltimaReducaoMFD(string cDataMovimento);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_Descontos", SetLastError = true)]
        public static extern short Elgin_Descontos(string ValorDescontos);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_DownloadMF", SetLastError = true)]
        public static extern short Elgin_DownloadMF(string Arquivo);
        /// <summary>
        /// Five ANSI strings in fixed order. Arquivo is a file path handed to the driver, so it
        /// goes through the same ANSI conversion as any other text.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_DownloadMFD", SetLastError = true)]
        public static extern short Elgin_DownloadMFD(string Arquivo, string TipoDownload, string ParametroInicial, string ParametroFinal, string UsuarioECF);
        /// <summary>
        /// Two strings, with the payment value passed as text.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_EfetuaFormaPagamento", SetLastError = true)]
        public static extern short Elgin_EfetuaFormaPagamento(string FormaPagamento, string ValorFormaPagamento);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_EfetuaFormaPagamentoDescricaoForma", SetLastError = true)]
        public static extern short Elgin_EfetuaFormaPagamentoDescricaoForma(string FormaPagamento, string ValorFormaPagamento, string DescricaoFormaPagto);
        /// <summary>
        /// Four strings; Parcelas is text here, not a number.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_EfetuaFormaPagamentoMFD", SetLastError = true)]
        public static extern short Elgin_EfetuaFormaPagamentoMFD(string FormaPagamento, string ValorFormaPagamento, string Parcelas, string DescricaoFormaPagto);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_EfetuaRecebimentoNaoFiscalMFD", SetLastError = true)]
        public static extern short Elgin_EfetuaRecebimentoNaoFiscalMFD(string IndiceTotalizador, string ValorRecebimento);
        /// <summary>
        /// Dots is a 16-bit value passed by value.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_EspacoEntreLinhas", SetLastError = true)]
        public static extern short Elgin_EspacoEntreLinhas(short Dots);
        /// <summary>
        /// Three strings, origin before destination. Because both are strings, swapping them still
        /// compiles.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_EstornoFormasPagamento", SetLastError = true)]
        public static extern short Elgin_EstornoFormasPagamento(string FormaOrigem, string FormaDestino, string Valor);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_EstornoNaoFiscalVinculadoMFD", SetLastError = true)]
        public static extern short Elgin_EstornoNaoFiscalVinculadoMFD(string CGC, string Nome, string Endereco);
        /// <summary>
        /// Comando and parametros travel as two separate ANSI strings.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_ExecutaComando", SetLastError = true)]
        public static extern short Elgin_ExecutaComando(string Comando, string parametros);
        /// <summary>
        /// Unlike the VBByRefStr declarations, retorno is a plain ref string. It uses the default
        /// ref-string marshalling rather than the preallocated-buffer form.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_ExecutaLeitura", SetLastError = true)]
        public static extern short Elgin_ExecutaLeitura(string Comando, string parametros, ref string retorno);
        [DllImport("Elgin.dll", EntryPoint = "Elgin_FechaComprovanteNaoFiscalVinculado")]
        public static extern Int32 Elgin_FechaComprovanteNaoFiscalVinculado();
        /// <summary>
        /// Six ANSI strings in fixed order: payment, surcharge or discount flag, its type, its
        /// value, amount paid and message. All of them are passed as text.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_FechaCupom", SetLastError = true)]
        public static extern short Elgin_FechaCupom(string FormaPagamento, string AcrescimoDesconto, string TipoAcrescimoDesconto, string ValorAcrescimoDesconto, string ValorPago, string Mensagem);
        /// <summary>
        /// Two strings, the payment and the message.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_FechaCupomResumido", SetLastError = true)]
        public static extern short Elgin_FechaCupomResumido(string FormaPagamento, string Mensagem);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_FechamentoDoDia", SetLastError = true)]
        public static extern short Elgin_FechamentoDoDia();
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_FechaPortaSerial", SetLastError = true)]
        public static extern short Elgin_FechaPortaSerial();
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_FechaRecebimentoNaoFiscalMFD", SetLastError = true)]
        public static extern short Elgin_FechaRecebimentoNaoFiscalMFD(string Mensagem);
        [DllImport("Elgin.dll", EntryPoint = "Elgin_FechaRelatorioGerencial")]
        public static extern Int32 Elgin_FechaRelatorioGerencial();
        /// <summary>
        /// The flag comes back through a ref short, a pointer to a 16-bit value that the driver
        /// writes into the caller's variable.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_FlagsFiscais", SetLastError = true)]
        public static extern short Elgin_FlagsFiscais(ref short Flag);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_FlagsFiscaisStr", SetLastError = true)]
        public static extern short Elgin_FlagsFiscaisStr(string FlagFiscal);
        /// <summary>
        /// Seven ANSI strings. With this many parameters of one type, swapped arguments compile
        /// without error, so the order is the thing to check.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_FormatoDadosMFD", SetLastError = true)]
        public static extern short Elgin_FormatoDadosMFD(string ArquivoOrigem, string ArquivoDestino, string TipoFormato, string TipoDownload, string ParametroInicial, string ParametroFinal, string UsuarioECF);
        /// <summary>
        /// A short-returning VBByRefStr declaration. GrandeTotal must be padded to the answer
        /// length before the call.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_GrandeTotal", SetLastError = true)]
        public static extern short Elgin_GrandeTotal([MarshalAs(UnmanagedType.VBByRefStr)] ref string GrandeTotal);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_GrandeTotalUltimaReducaoMFD", SetLastError = true)]
        public static extern short Elgin_GrandeTotalUltimaReducaoMFD(string cGT);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_HabilitaDesabilitaRetornoEstendidoMFD", SetLastError = true)]
        public static extern short Elgin_HabilitaDesabilitaRetornoEstendidoMFD(string FlagRetorno);
        /// <summary>
        /// Three strings, consumer identification first.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_IdentificaConsumidor", SetLastError = true)]
        public static extern short Elgin_IdentificaConsumidor(string CNPJ_CPF, string Nome, string Endereco);
        /// <summary>
        /// Six strings for the cheque fields. Valor and Data are text, so formatting them is the
        /// caller's job.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_ImprimeCheque", SetLastError = true)]
        public static extern short Elgin_ImprimeCheque(string Banco, string Valor, string Favorecido, string Cidade, string Data, string Mensagem);
        /// <summary>
        /// Eight strings, two more than Elgin_ImprimeCheque, ending with ImpressaoVerso and Linhas.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_ImprimeChequeMFD", SetLastError = true)]
        public static extern short Elgin_ImprimeChequeMFD(string NumeroBanco, string Valor, string Favorecido, string Cidade, string Data, string Mensagem, string ImpressaoVerso, string Linhas);
        [DllImport("Elgin.dll", EntryPoint = "Elgin_ImprimeConfiguracoesImpressora")]
        public static extern Int32 Elgin_ImprimeConfiguracoesImpressora();
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_ImprimeCopiaCheque", SetLastError = true)]
        public static extern short Elgin_ImprimeCopiaCheque();
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_ImprimeDepartamentos", SetLastError = true)]
        public static extern short Elgin_ImprimeDepartamentos();
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_IncluiCidadeFavorecido", SetLastError = true)]
        public static extern short Elgin_IncluiCidadeFavorecido(string Cidade, string Favorecido);
        /// <summary>
        /// Three strings: flag, type and one value.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_IniciaFechamentoCupom", SetLastError = true)]
        public static extern short Elgin_IniciaFechamentoCupom(string AcrescimoDesconto, string TipoAcrescimoDesconto, string ValorAcrescimoDesconto);
        /// <summary>
        /// Four strings with separate slots for the surcharge and discount values, unlike the
        /// three-argument Elgin_IniciaFechamentoCupom above.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_IniciaFechamentoCupomMFD", SetLastError = true)]
        public static extern short Elgin_IniciaFechamentoCupomMFD(string AcrescimoDesconto, string TipoAcrescimoDesconto, string ValorAcrescimo, string ValorDesconto);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_IniciaFechamentoRecebimentoNaoFiscalMFD", SetLastError = true)]
        public static extern short Elgin_IniciaFechamentoRecebimentoNaoFiscalMFD(string AcrescimoDesconto, string TipoAcrescimoDesconto, string ValorAcrescimo, string ValorDesconto);
        /// <summary>
        /// Two VBByRefStr buffers filled by the driver. Both must be preallocated, and each is
        /// copied back separately.
        /// </summary>
        [DllImport("Elgin.dll", EntryPoint = "Elgin_InicioFimCOOsMFD")]
        public static extern Int32 Elgin_InicioFimCOOsMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref string cCOOIni, [MarshalAs(UnmanagedType.VBByRefStr)] ref string cCOOFim);
        /// <summary>
        /// cGTIni is an object marked AsAny, so its native form is chosen at run time from the type
        /// of the value passed. cGTFim is a plain ANSI string.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_InicioFimGTsMFD", SetLastError = true)]
        public static extern short Elgin_InicioFimGTsMFD([MarshalAs(UnmanagedType.AsAny)] object cGTIni, string cGTFim);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_InscricaoEstadualMFD", SetLastError = true)]
        public static extern short Elgin_InscricaoEstadualMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref string InscricaoEstadual);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_InscricaoMunicipalMFD", SetLastError = true)]
        public static extern short Elgin_InscricaoMunicipalMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref string InscricaoMunicipal);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_LeArquivoRetorno", SetLastError = true)]
        public static extern short Elgin_LeArquivoRetorno(string sCupom);
        /// <summary>
        /// The indicators come back through a ref short that the driver writes in place.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_LeIndicadores", SetLastError = true)]
        public static extern short Elgin_LeIndicadores(ref short indicador);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_LeituraCheque", SetLastError = true)]
        public static extern short Elgin_LeituraCheque(string CodigoCMC7);
        /// <summary>
        /// Three strings: two range bounds and a flag, all as text.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_LeituraMemoriaFiscalData", SetLastError = true)]
        public static extern short Elgin_LeituraMemoriaFiscalData(string DataInicial, string DataFinal, string FlagLeitura);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_LeituraMemoriaFiscalReducao", SetLastError = true)]
        public static extern short Elgin_LeituraMemoriaFiscalReducao(string ReducaoInicial, string ReducaoFinal, string FlagLeitura);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_LeituraMemoriaFiscalSerialData", SetLastError = true)]
        public static extern short Elgin_LeituraMemoriaFiscalSerialData(string DataInicial, string DataFinal, string FlagLeitura);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_LeituraMemoriaFiscalSerialReducao", SetLastError = true)]
        public static extern short Elgin_LeituraMemoriaFiscalSerialReducao(string ReducaoInicial, string ReducaoFinal, string FlagLeitura);
        /// <summary>
        /// An Int32 default-settings form with no arguments.
        /// </summary>
        [DllImport("Elgin.dll", EntryPoint = "Elgin_LeituraX")]
        public static extern Int32 Elgin_LeituraX();
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_LeituraXSerial", SetLastError = true)]
        public static extern short Elgin_LeituraXSerial();
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_LeNomeRelatorioGerencial", SetLastError = true)]
        public static extern short Elgin_LeNomeRelatorioGerencial(string Codigo, string NomeRelatorio);
        /// <summary>
        /// Linhas is a short count passed by value.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_LinhasEntreCupons", SetLastError = true)]
        public static extern short Elgin_LinhasEntreCupons(short Linhas);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_MapaResumo", SetLastError = true)]
        public static extern short Elgin_MapaResumo();
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_MapaResumoMFD", SetLastError = true)]
        public static extern short Elgin_MapaResumoMFD();
        /// <summary>
        /// Three strings in the order Marca, Modelo, Tipo.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_MarcaModeloTipoImpressoraMFD", SetLastError = true)]
        public static extern short Elgin_MarcaModeloTipoImpressoraMFD(string Marca, string Modelo, string Tipo);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_MinutosEmitindoDocumentosFiscaisMFD", SetLastError = true)]
        public static extern short Elgin_MinutosEmitindoDocumentosFiscaisMFD(string Minutos);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_MinutosImprimindo", SetLastError = true)]
        public static extern short Elgin_MinutosImprimindo(string Minutos);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_MinutosLigada", SetLastError = true)]
        public static extern short Elgin_MinutosLigada(string Minutos);
        /// <summary>
        /// A single VBByRefStr buffer. A shorter string passed in limits how much of the model text
        /// can be written back.
        /// </summary>
        [DllImport("Elgin.dll", EntryPoint = "Elgin_ModeloImpressora")]
        public static extern Int32 Elgin_ModeloImpressora([MarshalAs(UnmanagedType.VBByRefStr)] ref string ModeloImpressora);
        /// <summary>
        /// Indice is a short here.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_NomeiaDepartamento", SetLastError = true)]
        public static extern short Elgin_NomeiaDepartamento(short Indice, string Departamento);
        [DllImport("Elgin.dll", EntryPoint = "Elgin_NomeiaRelatorioGerencialMFD")]
        public static extern Int32 Elgin_NomeiaRelatorioGerencialMFD(string Indice, string Descricao);
        /// <summary>
        /// Indice is a 32-bit int here, unlike the short index in Elgin_NomeiaDepartamento. An int
        /// value fits this call directly but needs a cast for that one.
        /// </summary>
        [DllImport("Elgin.dll", EntryPoint = "Elgin_NomeiaTotalizadorNaoSujeitoIcms")]
        public static extern Int32 Elgin_NomeiaTotalizadorNaoSujeitoIcms(int Indice, string Totalizador);
        /// <summary>
        /// Several Int32 declarations from here each fill one VBByRefStr buffer. The length of the
        /// string passed in caps what the driver can write back.
        /// </summary>
        [DllImport("Elgin.dll", EntryPoint = "Elgin_NumeroCaixa")]
        public static extern Int32 Elgin_NumeroCaixa([MarshalAs(UnmanagedType.VBByRefStr)] ref string NumeroCaixa);
        [DllImport("Elgin.dll", EntryPoint = "Elgin_NumeroCupom")]
        public static extern Int32 Elgin_NumeroCupom([MarshalAs(UnmanagedType.VBByRefStr)] ref string NumeroCupom);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_NumeroCuponsCancelados", SetLastError = true)]
        public static extern short Elgin_NumeroCuponsCancelados(string NumeroCancelamentos);
        [DllImport("Elgin.dll", EntryPoint = "Elgin_NumeroIntervencoes")]
        public static extern Int32 Elgin_NumeroIntervencoes([MarshalAs(UnmanagedType.VBByRefStr)] ref string NumeroIntervencoes);
        [DllImport("Elgin.dll", EntryPoint = "Elgin_NumeroLoja")]
        public static extern Int32 Elgin_NumeroLoja([MarshalAs(UnmanagedType.VBByRefStr)] ref string NumeroLoja);
        [DllImport("Elgin.dll", EntryPoint = "Elgin_NumeroOperacoesNaoFiscais")]
        public static extern Int32 Elgin_NumeroOperacoesNaoFiscais([MarshalAs(UnmanagedType.VBByRefStr)] ref string NumeroOperacoes);
        [DllImport("Elgin.dll", EntryPoint = "Elgin_NumeroReducoes")]
        public static extern Int32 Elgin_NumeroReducoes([MarshalAs(UnmanagedType.VBByRefStr)] ref string NumeroReducoes);
        /// <summary>
        /// NumeroSerie is a VBByRefStr buffer here, while Elgin_NumeroSerieCriptografado below
        /// takes a plain string of the same name.
        /// </summary>
        [DllImport("Elgin.dll", EntryPoint = "Elgin_NumeroSerie")]
        public static extern Int32 Elgin_NumeroSerie([MarshalAs(UnmanagedType.VBByRefStr)] ref string NumeroSerie);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_NumeroSerieCriptografado", SetLastError = true)]
        public static extern short Elgin_NumeroSerieCriptografado(string NumeroSerie);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_NumeroSerieDescriptografado", SetLastError = true)]
        public static extern short Elgin_NumeroSerieDescriptografado(string NumeroSerieCriptografado, string NumeroSerieDesCriptografado);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_NumeroSerieMemoriaMFD", SetLastError = true)]
        public static extern short Elgin_NumeroSerieMemoriaMFD(string NumeroSerieMFD);
        [DllImport("Elgin.dll", EntryPoint = "Elgin_NumeroSubstituicoesProprietario")]
        public static extern Int32 Elgin_NumeroSubstituicoesProprietario([MarshalAs(UnmanagedType.VBByRefStr)] ref string NumeroSubstituicoes);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_PercentualLivreMFD", SetLastError = true)]
        public static extern short Elgin_PercentualLivreMFD(string cMemoriaLivre);
        /// <summary>
        /// The rate is text, and ICMS_ISS is a 16-bit value passed by value.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_ProgramaAliquota", SetLastError = true)]
        public static extern short Elgin_ProgramaAliquota(string Aliquota, short ICMS_ISS);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_ProgramaArredondamento", SetLastError = true)]
        public static extern short Elgin_ProgramaArredondamento();
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_ProgramaBaudRate", SetLastError = true)]
        public static extern short Elgin_ProgramaBaudRate(string BaudRate);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_ProgramaCaracterAutenticacao", SetLastError = true)]
        public static extern short Elgin_ProgramaCaracterAutenticacao(string parametros);
        /// <summary>
        /// Two strings, FormaPagto and OperacaoTef.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_ProgramaFormaPagamentoMFD", SetLastError = true)]
        public static extern short Elgin_ProgramaFormaPagamentoMFD(string FormaPagto, string OperacaoTef);
        [DllImport("Elgin.dll", EntryPoint = "Elgin_ProgramaHorarioVerao")]
        public static extern Int32 Elgin_ProgramaHorarioVerao();
        [DllImport("Elgin.dll", EntryPoint = "Elgin_ProgramaIdAplicativoMFD")]
        public static extern Int32 Elgin_ProgramaIdAplicativoMFD(string NomeAplicativo);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_ProgramaMoedaPlural", SetLastError = true)]
        public static extern short Elgin_ProgramaMoedaPlural(string MoedaPlural);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_ProgramaMoedaSingular", SetLastError = true)]
        public static extern short Elgin_ProgramaMoedaSingular(string MoedaSingular);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_ProgramaOperador", SetLastError = true)]
        public static extern short Elgin_ProgramaOperador(string NomeOperador);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_ProgramaTruncamento", SetLastError = true)]
        public static extern short Elgin_ProgramaTruncamento();
        /// <summary>
        /// Three strings: totalizer index, value and payment, all as text.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_RecebimentoNaoFiscal", SetLastError = true)]
        public static extern short Elgin_RecebimentoNaoFiscal(string IndiceTotalizador, string Valor, string FormaPagamento);
        /// <summary>
        /// Data and Hora are passed as text.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_ReducaoZ", SetLastError = true)]
        public static extern short Elgin_ReducaoZ(string Data, string Hora);
        [DllImport("Elgin.dll", EntryPoint = "Elgin_ReducoesRestantesMFD")]
        public static extern Int32 Elgin_ReducoesRestantesMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref string Reducoes);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_RegistrosTipo60", SetLastError = true)]
        public static extern short Elgin_RegistrosTipo60();
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_ReimpressaoNaoFiscalVinculadoMFD", SetLastError = true)]
        public static extern short Elgin_ReimpressaoNaoFiscalVinculadoMFD();
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_RelatorioGerencial", SetLastError = true)]
        public static extern short Elgin_RelatorioGerencial(string Texto);
        /// <summary>
        /// Fourteen arguments in fixed positions: one short followed by thirteen ANSI strings.
        /// P/Invoke binds by position, so the order must match the native signature exactly.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_RelatorioSintegraMFD", SetLastError = true)]
        public static extern short Elgin_RelatorioSintegraMFD(short iRelatorios, string cArquivo, string cMes, string cAno, string cRazaoSocial, string cEndereco, string cNumero, string cComplemento, string cBairro, string cCidade, string cCEP, string cTelefone, string cFax, string cContato);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_RelatorioTipo60Analitico", SetLastError = true)]
        public static extern short Elgin_RelatorioTipo60Analitico();
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_RelatorioTipo60AnaliticoMFD", SetLastError = true)]
        public static extern short Elgin_RelatorioTipo60AnaliticoMFD();
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_RelatorioTipo60Mestre", SetLastError = true)]
        public static extern short Elgin_RelatorioTipo60Mestre();
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_ResetaImpressora", SetLastError = true)]
        public static extern short Elgin_ResetaImpressora();
        /// <summary>
        /// The Int32 form with one VBByRefStr buffer. The result comes back as text in that buffer.
        /// </summary>
        [DllImport("Elgin.dll", EntryPoint = "Elgin_RetornoAliquotas")]
        public static extern Int32 Elgin_RetornoAliquotas([MarshalAs(UnmanagedType.VBByRefStr)] ref string Aliquotas);
        /// <summary>
        /// Returns the driver's last error code in i and its text in ErrorMsg. ErrorMsg must
        /// already be long enough to hold the text.
        /// </summary>
        [DllImport("Elgin.dll", EntryPoint = "Elgin_RetornoImpressora")]
        public static extern Int32 Elgin_RetornoImpressora(ref int i, [MarshalAs(UnmanagedType.VBByRefStr)] ref string ErrorMsg);
        /// <summary>
        /// Valor is a string, so an amount must be formatted as text by the caller before the call.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_Sangria", SetLastError = true)]
        public static extern short Elgin_Sangria(string Valor);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_SegundaViaNaoFiscalVinculadoMFD", SetLastError = true)]
        public static extern short Elgin_SegundaViaNaoFiscalVinculadoMFD();
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_SimboloMoeda", SetLastError = true)]
        public static extern short Elgin_SimboloMoeda(string SimboloMoeda);
        /// <summary>
        /// iStatus is a ref int, so the driver writes a 32-bit value directly into the caller's
        /// variable.
        /// </summary>
        [DllImport("Elgin.dll", EntryPoint = "Elgin_StatusEstendidoMFD")]
        public static extern Int32 Elgin_StatusEstendidoMFD(ref int iStatus);
        /// <summary>
        /// A short-returning VBByRefStr declaration. SubTotal must be preallocated like the other
        /// out-string buffers.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_SubTotal", SetLastError = true)]
        public static extern short Elgin_SubTotal([MarshalAs(UnmanagedType.VBByRefStr)] ref string SubTotal);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_SubTotalComprovanteNaoFiscalMFD", SetLastError = true)]
        public static extern short Elgin_SubTotalComprovanteNaoFiscalMFD(string cSubTotal);
        /// <summary>
        /// Two strings, value then payment.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_Suprimento", SetLastError = true)]
        public static extern short Elgin_Suprimento(string Valor, string FormaPagamento);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_TamanhoTotalMFD", SetLastError = true)]
        public static extern short Elgin_TamanhoTotalMFD(string cTamanhoMFD);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_TempoOperacionalMFD", SetLastError = true)]
        public static extern short Elgin_TempoOperacionalMFD(string TempoOperacional);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_TerminaFechamentoCupom", SetLastError = true)]
        public static extern short Elgin_TerminaFechamentoCupom(string Mensagem);
        /// <summary>
        /// Ten arguments: three ANSI strings followed by seven shorts, from iAltura to iColunas.
        /// The shorts are positional, so their order must match the native export.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_TerminaFechamentoCupomCodigoBarrasMFD", SetLastError = true)]
        public static extern short Elgin_TerminaFechamentoCupomCodigoBarrasMFD(string cMensagem, string cTipoCodigo, string cCodigo, short iAltura, short iLargura, short iPosicaoCaracteres, short iFonte, short iMargem, short iCorrecaoErros, short iColunas);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_TotalDiaTroco", SetLastError = true)]
        public static extern short Elgin_TotalDiaTroco(string TotalDiaTroco);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_TotalDocTroco", SetLastError = true)]
        public static extern short Elgin_TotalDocTroco(string TotalDocTroco);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_TotalLivreMFD", SetLastError = true)]
        public static extern short Elgin_TotalLivreMFD(string cMemoriaLivre);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_UltimoItemVendido", SetLastError = true)]
        public static extern short Elgin_UltimoItemVendido(string NumeroItem);
        /// <summary>
        /// An Int32 default-settings form taking one ANSI string.
        /// </summary>
        [DllImport("Elgin.dll", EntryPoint = "Elgin_UsaComprovanteNaoFiscalVinculado")]
        public static extern Int32 Elgin_UsaComprovanteNaoFiscalVinculado(string Texto);
        /// <summary>
        /// One ANSI string of text. An embedded NUL character would end the native string early,
        /// because it is passed null-terminated.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_UsaRelatorioGerencialMFD", SetLastError = true)]
        public static extern short Elgin_UsaRelatorioGerencialMFD(string Texto);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_ValorFormaPagamento", SetLastError = true)]
        public static extern short Elgin_ValorFormaPagamento(string FormaPagamento, string Valor);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_ValorFormaPagamentoMFD", SetLastError = true)]
        public static extern short Elgin_ValorFormaPagamentoMFD(string FormaPagamento, string Valor);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_ValorPagoUltimoCupom", SetLastError = true)]
        public static extern short Elgin_ValorPagoUltimoCupom(string ValorCupom);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_ValorTotalizadorNaoFiscal", SetLastError = true)]
        public static extern short Elgin_ValorTotalizadorNaoFiscal(string Totalizador, string Valor);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_ValorTotalizadorNaoFiscalMFD", SetLastError = true)]
        public static extern short Elgin_ValorTotalizadorNaoFiscalMFD(string Totalizador, string Valor);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_VendaBruta", SetLastError = true)]
        public static extern short Elgin_VendaBruta(string VendaBruta);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_VendaLiquida", SetLastError = true)]
        public static extern short Elgin_VendaLiquida(string VendaLiquida);
        /// <summary>
        /// Nine arguments: five strings, the short CasasDecimais in sixth place, then three more
        /// strings. Quantidade and ValorUnitario are text, not numbers.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_VendeItem", SetLastError = true)]
        public static extern short Elgin_VendeItem(string Codigo, string Descricao, string Aliquota, string TipoQuantidade, string Quantidade, short CasasDecimais, string ValorUnitario, string TipoDesconto, string Desconto);
        /// <summary>
        /// Nine ANSI strings, so values such as the price, quantity and department index are all
        /// passed as text.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_VendeItemDepartamento", SetLastError = true)]
        public static extern short Elgin_VendeItemDepartamento(string Codigo, string Descricao, string Aliquota, string ValorUnitario, string Quantidade, string Acrescimo, string Desconto, string IndiceDepartamento, string UnidadeMedida);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_VerificaAliquotasICMS", SetLastError = true)]
        public static extern short Elgin_VerificaAliquotasICMS(string Flag);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_VerificaAliquotasIss", SetLastError = true)]
        public static extern short Elgin_VerificaAliquotasIss(string Flag);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_VerificaDepartamentos", SetLastError = true)]
        public static extern short Elgin_VerificaDepartamentos(string Departamentos);
        /// <summary>
        /// The drawer state comes back through a ref short written by the driver.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_VerificaEstadoGaveta", SetLastError = true)]
        public static extern short Elgin_VerificaEstadoGaveta(ref short EstadoGaveta);
        /// <summary>
        /// The string counterpart of Elgin_VerificaEstadoGaveta. It takes a plain string rather
        /// than a ref short.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_VerificaEstadoGavetaStr", SetLastError = true)]
        public static extern short Elgin_VerificaEstadoGavetaStr(string EstadoGaveta);
        /// <summary>
        /// The short variant returns only ACK, ST1 and ST2, so it cannot feed the ST3 decoding.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_VerificaEstadoImpressora", SetLastError = true)]
        public static extern short Elgin_VerificaEstadoImpressora(ref short ACK, ref short ST1, ref short ST2);
        /// <summary>
        /// The int variant used by the status analysis. Its four outputs are the ACK, ST1, ST2 and
        /// ST3 bytes decoded in AnalisarIndicadoresRetornoECF.
        /// </summary>
        [DllImport("Elgin.dll", EntryPoint = "Elgin_VerificaEstadoImpressoraMFD")]
        public static extern Int32 Elgin_VerificaEstadoImpressoraMFD(ref int ACK, ref int ST1, ref int ST2, ref int ST3);
        /// <summary>
        /// A string variant of the status read. Like the short one above, it has no ST3 argument.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_VerificaEstadoImpressoraStr", SetLastError = true)]
        public static extern short Elgin_VerificaEstadoImpressoraStr(string ACK, string ST1, string ST2);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_VerificaFormasPagamento", SetLastError = true)]
        public static extern short Elgin_VerificaFormasPagamento(string Formas);
        /// <summary>
        /// VBByRefStr in the short-returning form; FormasPagamento must be preallocated.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_VerificaFormasPagamentoMFD", SetLastError = true)]
        public static extern short Elgin_VerificaFormasPagamentoMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref string FormasPagamento);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_VerificaImpressoraLigada", SetLastError = true)]
        public static extern short Elgin_VerificaImpressoraLigada();
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_VerificaIndiceAliquotasICMS", SetLastError = true)]
        public static extern short Elgin_VerificaIndiceAliquotasICMS(string Flag);
        /// <summary>
        /// The Int32 default-settings form with a VBByRefStr Flag, while
        /// Elgin_VerificaIndiceAliquotasICMS just above takes a plain string.
        /// </summary>
        [DllImport("Elgin.dll", EntryPoint = "Elgin_VerificaIndiceAliquotasIss")]
        public static extern Int32 Elgin_VerificaIndiceAliquotasIss([MarshalAs(UnmanagedType.VBByRefStr)] ref string Flag);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_VerificaModoOperacao", SetLastError = true)]
        public static extern short Elgin_VerificaModoOperacao(string Modo);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_VerificaRecebimentoNaoFiscal", SetLastError = true)]
        public static extern short Elgin_VerificaRecebimentoNaoFiscal(string Recebimentos);
        [DllImport("Elgin.dll", EntryPoint = "Elgin_VerificaRecebimentoNaoFiscalMFD")]
        public static extern Int32 Elgin_VerificaRecebimentoNaoFiscalMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref string Recebimentos);
        /// <summary>
        /// The flag is returned through a ref short.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_VerificaReducaoZAutomatica", SetLastError = true)]
        public static extern short Elgin_VerificaReducaoZAutomatica(ref short Flag);
        [DllImport("Elgin.dll", EntryPoint = "Elgin_VerificaRelatorioGerencialMFD")]
        public static extern Int32 Elgin_VerificaRelatorioGerencialMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref string Relatorios);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_VerificaSensorPoucoPapelMFD", SetLastError = true)]
        public static extern short Elgin_VerificaSensorPoucoPapelMFD(string Flag);
        /// <summary>
        /// StatusCheque is a ref short that the driver fills in.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_VerificaStatusCheque", SetLastError = true)]
        public static extern short Elgin_VerificaStatusCheque(ref short StatusCheque);
        /// <summary>
        /// TipoImpressora is a ref short; the Str variant below takes a plain string instead.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_VerificaTipoImpressora", SetLastError = true)]
        public static extern short Elgin_VerificaTipoImpressora(ref short TipoImpressora);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_VerificaTipoImpressoraStr", SetLastError = true)]
        public static extern short Elgin_VerificaTipoImpressoraStr(string TipoImpressora);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_VerificaTotalizadoresNaoFiscais", SetLastError = true)]
        public static extern short Elgin_VerificaTotalizadoresNaoFiscais(string Totalizadores);
        /// <summary>
        /// An Int32 form with a VBByRefStr buffer for the totalizers.
        /// </summary>
        [DllImport("Elgin.dll", EntryPoint = "Elgin_VerificaTotalizadoresNaoFiscaisMFD")]
        public static extern Int32 Elgin_VerificaTotalizadoresNaoFiscaisMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref string Totalizadores);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_VerificaTotalizadoresParciais", SetLastError = true)]
        public static extern short Elgin_VerificaTotalizadoresParciais(string Totalizadores);
        /// <summary>
        /// A short-returning VBByRefStr declaration. Totalizadores must be padded to the answer
        /// length before the call.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_VerificaTotalizadoresParciaisMFD", SetLastError = true)]
        public static extern short Elgin_VerificaTotalizadoresParciaisMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref string Totalizadores);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_VerificaTruncamento", SetLastError = true)]
        public static extern short Elgin_VerificaTruncamento(string Flag);
        /// <summary>
        /// The pending flag is returned through a ref short.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_VerificaZPendente", SetLastError = true)]
        public static extern short Elgin_VerificaZPendente(ref short Flag);
        /// <summary>
        /// A single VBByRefStr buffer; the firmware text is copied back into the caller's string.
        /// </summary>
        [DllImport("Elgin.dll", EntryPoint = "Elgin_VersaoFirmware")]
        public static extern Int32 Elgin_VersaoFirmware([MarshalAs(UnmanagedType.VBByRefStr)] ref string VersaoFirmware);
        /// <summary>
        /// Exports with the RFD_ and Wind_ prefixes come from the same Elgin.dll and are bound by
        /// exact name like the rest.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "RFD_ConvertedaMFD", SetLastError = true)]
        public static extern short RFD_ConvertedaMFD(string CRZ);
        /// <summary>
        /// Two dates passed as text.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "RFD_ConvertedaMFDData", SetLastError = true)]
        public static extern short RFD_ConvertedaMFDData(string DataInicial, string DataFinal);
        /// <summary>
        /// No arguments and a short result.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Wind_AcionaGaveta", SetLastError = true)]
        public static extern short Wind_AcionaGaveta();
        /// <summary>
        /// Returns Int32 and takes an int, even though it carries the full attribute set used by
        /// the short-returning declarations. The result type follows the declared signature, not
        /// the attributes.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Wind_AcionaGuilhotina", SetLastError = true)]
        public static extern Int32 Wind_AcionaGuilhotina(int Modo);
        /// <summary>
        /// Modo is a short here, not the int taken by Wind_AcionaGuilhotina.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Wind_AcionaGuilhotinaParcial", SetLastError = true)]
        public static extern short Wind_AcionaGuilhotinaParcial(short Modo);
        /// <summary>
        /// LarguraPapel is a short passed by value.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Wind_AjustaLarguraPapel", SetLastError = true)]
        public static extern short Wind_AjustaLarguraPapel(short LarguraPapel);
        /// <summary>
        /// The same five-short layout as Elgin_ConfiguraCodigoBarrasMFD, with the third value named
        /// PosicaoCaracteres.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Wind_ConfiguraCodigoBarras", SetLastError = true)]
        public static extern short Wind_ConfiguraCodigoBarras(short Altura, short Largura, short PosicaoCaracteres, short Fonte, short Margem);
        /// <summary>
        /// One ANSI string. An embedded NUL character would end the native string early, because it
        /// is passed null-terminated.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Wind_EnviaBuffer", SetLastError = true)]
        public static extern short Wind_EnviaBuffer(string Buffer);
        /// <summary>
        /// One string followed by five shorts for letter type and styles, each passed by value.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Wind_EnviaBufferFormatado", SetLastError = true)]
        public static extern short Wind_EnviaBufferFormatado(string Buffer, short TipoLetra, short Italico, short Sublinhado, short Expandido, short Enfatizado);
        /// <summary>
        /// The buffer length is passed separately from the string itself.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Wind_EnviaComando", SetLastError = true)]
        public static extern short Wind_EnviaComando(string Buffer, short TamanhoBuffer);
        /// <summary>
        /// NomeArquivo is a file path passed as ANSI text, and Modo is a short.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Wind_ImprimeBitmap", SetLastError = true)]
        public static extern short Wind_ImprimeBitmap(string NomeArquivo, short Modo);
        /// <summary>
        /// Three shorts follow the file name, in the order EscalaX, EscalaY, Angulo.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Wind_ImprimeBmpEspecial", SetLastError = true)]
        public static extern short Wind_ImprimeBmpEspecial(string NomeArquivo, short EscalaX, short EscalaY, short Angulo);
        /// <summary>
        /// The Wind_ bar-code calls mirror the Elgin_ MFD ones, taking one ANSI string each.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Wind_ImprimeCodigoBarrasCODABAR", SetLastError = true)]
        public static extern short Wind_ImprimeCodigoBarrasCODABAR(string Codigo);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Wind_ImprimeCodigoBarrasCODE128", SetLastError = true)]
        public static extern short Wind_ImprimeCodigoBarrasCODE128(string Codigo);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Wind_ImprimeCodigoBarrasCODE39", SetLastError = true)]
        public static extern short Wind_ImprimeCodigoBarrasCODE39(string Codigo);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Wind_ImprimeCodigoBarrasCODE93", SetLastError = true)]
        public static extern short Wind_ImprimeCodigoBarrasCODE93(string Codigo);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Wind_ImprimeCodigoBarrasEAN13", SetLastError = true)]
        public static extern short Wind_ImprimeCodigoBarrasEAN13(string Codigo);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Wind_ImprimeCodigoBarrasEAN8", SetLastError = true)]
        public static extern short Wind_ImprimeCodigoBarrasEAN8(string Codigo);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Wind_ImprimeCodigoBarrasISBN", SetLastError = true)]
        public static extern short Wind_ImprimeCodigoBarrasISBN(string Codigo);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Wind_ImprimeCodigoBarrasITF", SetLastError = true)]
        public static extern short Wind_ImprimeCodigoBarrasITF(string Codigo);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Wind_ImprimeCodigoBarrasMSI", SetLastError = true)]
        public static extern short Wind_ImprimeCodigoBarrasMSI(string Codigo);
        /// <summary>
        /// Unlike the other Wind_ bar-code calls, the data string comes last here, after four
        /// shorts.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Wind_ImprimeCodigoBarrasPDF417", SetLastError = true)]
        public static extern short Wind_ImprimeCodigoBarrasPDF417(short NivelCorrecaoErros, short Altura, short Largura, short Colunas, string Codigo);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Wind_ImprimeCodigoBarrasPLESSEY", SetLastError = true)]
        public static extern short Wind_ImprimeCodigoBarrasPLESSEY(string Codigo);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Wind_ImprimeCodigoBarrasUPCA", SetLastError = true)]
        public static extern short Wind_ImprimeCodigoBarrasUPCA(string Codigo);
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Wind_ImprimeCodigoBarrasUPCE", SetLastError = true)]
        public static extern short Wind_ImprimeCodigoBarrasUPCE(string Codigo);
        /// <summary>
        /// There is no out parameter, so the state is the short return value itself.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Wind_VerificaEstadoGaveta", SetLastError = true)]
        public static extern short Wind_VerificaEstadoGaveta();
        /// <summary>
        /// As with the drawer check above, the answer is the short result itself.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Wind_VerificaFimPapel", SetLastError = true)]
        public static extern short Wind_VerificaFimPapel();
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Wind_VerificaPoucoPapel", SetLastError = true)]
        public static extern short Wind_VerificaPoucoPapel();

        /// <summary>
        /// A .NET Boolean is marshalled as a 4-byte Win32 BOOL by default.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_LeMemoriasBinario", SetLastError = true)]
        public static extern Int32 Elgin_LeMemoriasBinario(string NomeArquivo, string SerieECF, Boolean AguardaConcluirLeitura);

        /// <summary>
        /// Under CharSet.Ansi the char parameter is passed as a single ANSI byte.
        /// </summary>
        [DllImport("Elgin.dll", CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "Elgin_GeraArquivoATO17Binario", SetLastError = true)]
        public static extern Int32 Elgin_GeraArquivoATO17Binario(string ArquivoBinario, string ArquivoTexto, string PeriodoIni, string PeriodoFim, char TipoPeriodo, string Usuario, string TipoLeitura);
        /// <summary>
        /// Turns the result of a driver call into a RetornoECF. Success is decided by the code from
        /// Elgin_RetornoImpressora, not by respostaECF, which appears only in the detailed text. If
        /// that code is non-zero the driver message is returned at once. Otherwise the status bytes
        /// are read again and analysed.
        /// </summary>
        public static RetornoECF AnalisarRetornoECF(int respostaECF)
        {
            // Elgin_RetornoImpressora writes its message into an existing VBByRefStr buffer, so
            // the string must be allocated at full size (1024 characters) before the call.
            string MensagemESC = new string(' ', 1024);
            // A fresh result object is built per call, so nothing from an earlier call carries
            // over.
            RetornoECF retorno = new RetornoECF();
            // Starts as an error. The field is only changed on the driver-error path, so the
            // status analysis builds its own result instead of reusing this one.
            retorno.TipoMensagem = TiposMensagemRetornoECF.Erro;
            // SucessoComando starts true and is cleared only when the driver reports a non-zero
            // error code below. The branch that follows keys off this flag alone.
            retorno.SucessoComando = true;
            // Receives the driver's error code from Elgin_RetornoImpressora through a ref int.
            int nMensagemEsc = 0;
            // nMensagemEsc starts at 0, so if the driver does not write it, the call is treated as
            // successful.
            ELGIN.Elgin_RetornoImpressora(ref nMensagemEsc, ref MensagemESC);
            // A non-zero code counts as a driver failure whatever respostaECF was. For example,
            // respostaECF = -1 with a code of 0 still continues to the status-byte check.
            if (nMensagemEsc != 0)
            {
                // Marks the failure that the next block turns into the final result.
                retorno.SucessoComando = false;
                // The buffer comes back padded with NULs and spaces. NULs are replaced first so
                // that Trim can remove the padding.
                retorno.Mensagem = MensagemESC.Replace('\0', ' ').Trim();
            }
            // verificando se foi retorno bem sucedido
            if (!retorno.SucessoComando)
            {
                // Inside this branch SucessoComando is already false, so the conditional picks
                // Erro.
                retorno.TipoMensagem = retorno.SucessoComando ? TiposMensagemRetornoECF.SemErro : TiposMensagemRetornoECF.Erro;
                // se foi com erro tem que tratar
                if (!retorno.SucessoComando)
                {
                    // The detailed text starts with two line breaks, then the numeric respostaECF
                    // and the trimmed driver text. For example, respostaECF = 5 with driver text
                    // "X" gives "\r\n\r\nErro 5: X".
                    retorno.RetornoDetalhadoECF = "\r\n\r\nErro " + respostaECF + ": " + MensagemESC.Replace('\0', ' ').Trim();
                }
                // The user message is the trimmed driver text without the code prefix, so callers
                // show only the driver's wording.
                retorno.Mensagem = MensagemESC.Replace('\0', ' ').Trim();
                // Returns before any status bytes are read, so this method does not set SemPapel,
                // ImpressoraOffLine, SituacaoReducaoZ or ErroImpedeInicializacao on this path.
                return retorno;
            }
            #region Situação Impressora
            // The four bytes are zero-initialised because the status call writes them through ref.
            // If it wrote nothing, all four would stay 0, which the decoder reads as full success.
            int ACK = 0;
            int ST1 = 0;
            int ST2 = 0;
            int ST3 = 0;
            // Reached only when the driver reported no error. The printer's ACK/ST1/ST2/ST3 bytes
            // then decide the final result, and the return value of this call is not checked.
            ELGIN.Elgin_VerificaEstadoImpressoraMFD(ref ACK, ref ST1, ref ST2, ref ST3);
            // The decoder returns a new object, so the Erro type set at the start of this method
            // is discarded on this path.
            return AnalisarIndicadoresRetornoECF(ACK, ST1, ST2, ST3);
            #endregion
        }

        /// <summary>
        /// Reads the printer state and turns it into a RetornoECF. Driver errors from the read are
        /// returned first, otherwise the status bytes are decoded.
        /// </summary>
        public static RetornoECF VerificarEstadoImpressora()
        {
            // Filled through ref by the MFD status call below, and they keep the values from that
            // first read.
            int ACK = 0;
            int ST1 = 0;
            int ST2 = 0;
            int ST3 = 0;
            // AnalisarRetornoECF queries the printer status a second time on its own. The bytes
            // decoded on the success path below are the ones from this first call.
            RetornoECF retorno = AnalisarRetornoECF(Elgin_VerificaEstadoImpressoraMFD(ref ACK, ref ST1, ref ST2, ref ST3));
            // SucessoComando is false both for a driver error and when the inner second status
            // read decoded to an error. Either of those is returned unchanged.
            if (!retorno.SucessoComando)
            {
                return retorno;
            }
            // Reached only when the inner decode was full success or a low-paper alert. The first
            // read's bytes are then decoded again into a fresh result.
            return AnalisarIndicadoresRetornoECF(ACK, ST1, ST2, ST3);
        }

        /// <summary>
        /// Decodes the four status bytes into user text (Mensagem), code-prefixed detail text
        /// (RetornoDetalhadoECF) and the flags for no paper, offline, Redução Z state and blocked
        /// start-up. The parameters are changed in place while their bits are consumed.
        /// </summary>
        private static RetornoECF AnalisarIndicadoresRetornoECF(int ACK, int ST1, int ST2, int ST3)
        {
            // A new RetornoECF is built here, with no link to any object the caller holds.
            RetornoECF retorno = new RetornoECF();
            // Normal is the default, and only ST3 codes 66 and 63 change it.
            retorno.SituacaoReducaoZ = SituacoesReducaoZ.Normal;
            // The raw bytes are captured before the bit loops subtract from them, so this string
            // always shows the values as received.
            retorno.CodigosRetornoECF = "ACK: " + ACK + ", ST1: " + ST1 + ", ST2: " + ST2 + ", ST3: " + ST3;
            // The detailed text opens with the raw codes line, and headings and per-bit lines are
            // appended to it below.
            retorno.RetornoDetalhadoECF = retorno.CodigosRetornoECF + "\r\n";
            // ACK 6 and ACK 0 are the only accepted acknowledgements. Anything else means the
            // command was not received, so the status bytes are not decoded at all and start-up is
            // blocked.
            if (ACK != 0 && ACK != 6)
            {
                // On this path RetornoDetalhadoECF holds only the raw codes line with its trailing
                // break, because the trimming at the end of the method is never reached.
                retorno.SucessoComando = false;
                retorno.TipoMensagem = TiposMensagemRetornoECF.Erro;
                retorno.Mensagem = "Falha no recebimento do comando";
                // Start-up is blocked here without consulting the status bytes. For example, ACK =
                // 1 with ST1 = ST2 = ST3 = 0 still returns this error.
                retorno.ErroImpedeInicializacao = true;
                return retorno;
            }
            // All three status bytes at zero is the only full success. It returns before the
            // start-up rule and the bit decoding run.
            if (ST1 == 0 && ST2 == 0 && ST3 == 0)
            {
                // Full success needs ACK 0 or 6 and all three status bytes at zero.
                retorno.SucessoComando = true;
                retorno.TipoMensagem = TiposMensagemRetornoECF.SemErro;
                // Empty message on full success, so callers can show nothing.
                retorno.Mensagem = string.Empty;
                // ErroImpedeInicializacao is not assigned on this path, so it keeps the value a
                // new RetornoECF starts with.
                return retorno;
            }
            // Start-up is blocked unless ST1 holds nothing or only "cupom fiscal aberto" (2)
            // and/or "pouco papel" (64), ST2 is zero, and ST3 is 0, 63 (Redução Z already issued)
            // or 66 (Redução Z pending). For example, ST1 = 66, ST2 = 0, ST3 = 66 still allows
            // start-up, while ST1 = 128 (no paper) or any ST2 bit blocks it. This is computed from
            // the raw bytes before the bit loops below subtract from them.
            retorno.ErroImpedeInicializacao = !((ST1 == 0 || ST1 == 2 || ST1 == 64 || ST1 == 66)
                && ST2 == 0
                && (ST3 == 0 || ST3 == 63 || ST3 == 66));
            // From here on, any set bit makes the result an error, except the low-paper alert
            // below.
            retorno.SucessoComando = false;
            // Error is the working assumption, and only the low-paper-only case below turns it
            // back into success.
            retorno.TipoMensagem = TiposMensagemRetornoECF.Erro;

            // ret builds the user message one line per problem, and RetornoDetalhadoECF builds the
            // same lines prefixed by their code. Both have the trailing line break removed at the
            // end.
            int cont;
            // msg holds the text of the bit being handled. It is reused for each bit and then for
            // the ST3 line.
            string msg = string.Empty;
            // ret collects only the user-facing lines, while the detail lines go straight into
            // RetornoDetalhadoECF.
            string ret = string.Empty;
            // Set only by the ST1 bit 2. It suppresses the duplicate ST3 code 7 further down.
            bool existeErroCupomAberto = false;
            // Primeiro Bloco de Retorno.
            if (ST1 > 0)
            {
                // Each status byte that has any bit set gets its own heading in the detailed text.
                retorno.RetornoDetalhadoECF += "\r\nDetalhamento ST1:\r\n";
                // Se falta Papel
                cont = 128;
                // ST1 is a bit field decoded from the highest weight down by subtracting each
                // weight once it is matched. The order 128, 64, ..., 1 must be kept, or a smaller
                // test would match part of a larger bit. Example: ST1 = 194 = 128 + 64 + 2 gives
                // "sem papel", "pouco papel" and "cupom fiscal aberto", and leaves ST1 at 0.
                if (ST1 >= cont)
                {
                    // Subtracting the weight leaves only the lower bits, so the next test against
                    // 64 sees the remainder. For example, ST1 = 130 becomes 2 here.
                    ST1 -= cont;
                    // Paper-out is both in the message and in the SemPapel flag that callers
                    // check.
                    msg = "A impressora está sem papel";
                    // Each user line ends in CRLF, and the last one is trimmed after all three
                    // bytes are decoded.
                    ret = ret + msg + "\r\n";
                    // The detail line is prefixed with the weight, giving "128 - A impressora está
                    // sem papel".
                    retorno.RetornoDetalhadoECF = montarRetornoDetalhado(retorno.RetornoDetalhadoECF, cont, msg);
                    // Read by the low-paper alert rule and the ST3 code 11 rule, so it must be set
                    // before both.
                    retorno.SemPapel = true;
                }

                // Se pouco Papel
                cont = 64;
                // Tested on what is left of ST1 after the 128 bit was removed, so it matches only
                // when the 64 bit itself is set. For example, ST1 = 192 reaches this test as 64.
                if (ST1 >= cont)
                {
                    // ST1 loses the 64 weight before the alert check, which relies on the
                    // remainder being 0.
                    ST1 -= cont;
                    msg = "A impressora está com pouco papel";
                    ret = ret + msg + "\r\n";
                    retorno.RetornoDetalhadoECF = montarRetornoDetalhado(retorno.RetornoDetalhadoECF, cont, msg);
                    // Low paper on its own is downgraded to an alert that counts as success. ST1
                    // has already lost 128 and 64 here, so ST1 == 0 means no lower ST1 bit is set.
                    // Example: ST1 = 64, ST2 = 0, ST3 = 0 gives Alerta, SucessoComando true and no
                    // start-up block. Any other bit in any byte keeps it an error.
                    if (!retorno.SemPapel && ST1 == 0 && ST2 == 0 && ST3 == 0)
                    {
                        // On the other side, ST1 = 66 leaves 2 here, so this block is skipped. The
                        // result then stays Erro, although the start-up rule above already left
                        // ErroImpedeInicializacao false.
                        retorno.SucessoComando = true;
                        // Alerta lets callers warn about low paper without treating the command as
                        // failed.
                        retorno.TipoMensagem = TiposMensagemRetornoECF.Alerta;
                        // Keeps the alert consistent with the start-up rule, so a low-paper-only
                        // status never blocks start-up.
                        retorno.ErroImpedeInicializacao = false;
                    }
                }

                // Se relógio apresenta erro
                cont = 32;
                // A clock error has no flag of its own. It only adds a message line and keeps the
                // result an error.
                if (ST1 >= cont)
                {
                    ST1 -= cont;
                    msg = "Erro no relógio";
                    ret = ret + msg + "\r\n";
                    retorno.RetornoDetalhadoECF = montarRetornoDetalhado(retorno.RetornoDetalhadoECF, cont, msg);
                }

                 // Se Erro de Impressora 
                cont = 16;
                // For example, ST1 = 16 alone leaves 0 after this step and adds the detail line
                // "16  - Impressora em erro".
                if (ST1 >= cont)
                {
                    ST1 -= cont;
                    msg = "Impressora em erro";
                    ret = ret + msg + "\r\n";
                    retorno.RetornoDetalhadoECF = montarRetornoDetalhado(retorno.RetornoDetalhadoECF, cont, msg);
                }

                // Se CMD não iniciado com ESC
                cont = 8;
                // ST1 is below 16 by now, since every higher weight has been removed, so only the
                // 8 bit can match here.
                if (ST1 >= cont)
                {
                    ST1 -= cont;
                    msg = "CMD não iniciado com ESC";
                    ret = ret + msg + "\r\n";
                    retorno.RetornoDetalhadoECF = montarRetornoDetalhado(retorno.RetornoDetalhadoECF, cont, msg);
                }

                 // Se Comando Inexistente
                cont = 4;
                // For example, ST1 = 5 = 4 + 1 adds this line and leaves 1 for the last test.
                if (ST1 >= cont)
                {
                    ST1 -= cont;
                    msg = "Comando inexistente";
                    ret = ret + msg + "\r\n";
                    retorno.RetornoDetalhadoECF = montarRetornoDetalhado(retorno.RetornoDetalhadoECF, cont, msg);
                }

                 // Se Cupom fiscal aberto
                cont = 2;
                // The start-up rule tolerates "cupom fiscal aberto" (ST1 = 2), yet it still leaves
                // SucessoComando false, because any set bit does.
                if (ST1 >= cont)
                {
                    ST1 -= cont;
                    // Must be set before the ST3 block, which reads it.
                    existeErroCupomAberto = true;
                    msg = "Cupom fiscal aberto";
                    ret = ret + msg + "\r\n";
                    retorno.RetornoDetalhadoECF = montarRetornoDetalhado(retorno.RetornoDetalhadoECF, cont, msg);
                }

                  // Se Número de parâmetros inválidos
                cont = 1;
                // The last weight. For any ST1 from 0 to 255, ST1 is 0 after this step; a larger
                // value would keep a remainder that no line reports.
                if (ST1 >= cont)
                {
                    ST1 -= cont;
                    msg = "Número de parâmetros inválidos";
                    ret = ret + msg + "\r\n";
                    retorno.RetornoDetalhadoECF = montarRetornoDetalhado(retorno.RetornoDetalhadoECF, cont, msg);
                }
            }

            // Segundo Bloco de Retorno.
            cont = 128;
            // cont is reset to 128 so the first ST2 test uses the top weight. ST1 decoding above
            // changes only ST1, so ST2 is still the raw value here.
            if (ST2 > 0)
            {
                // Heading is added only when ST2 has a bit set, matching the ST1 rule.
                retorno.RetornoDetalhadoECF += "\r\nDetalhamento ST2:\r\n";
                // Uses the same highest-first subtraction as ST1, so the eight tests must stay in
                // order from 128 down to 1.
                if (ST2 >= cont)
                {
                    ST2 -= cont;
                    // The ST2 texts already end in a line break, so montarRetornoDetalhado adds no
                    // second one to the detailed text.
                    msg = "Tipo de parâmetro inválido\r\n";
                    // msg already ends in CRLF, so ret gets no extra break here, unlike the ST1
                    // lines.
                    ret = ret + msg;
                    retorno.RetornoDetalhadoECF = montarRetornoDetalhado(retorno.RetornoDetalhadoECF, cont, msg);
                }

                cont = 64;
                // For example, ST2 = 80 = 64 + 16 matches here and reaches the 16 test below with
                // 16 left.
                if (ST2 >= cont)
                {
                    ST2 -= cont;
                    msg = "Memória fiscal lotada\r\n";
                    ret = ret + msg;
                    retorno.RetornoDetalhadoECF = montarRetornoDetalhado(retorno.RetornoDetalhadoECF, cont, msg);
                }

                cont = 32;
                if (ST2 >= cont)
                {
                    ST2 -= cont;
                    msg = "Erro na Memória RAM\r\n";
                    ret = ret + msg;
                    retorno.RetornoDetalhadoECF = montarRetornoDetalhado(retorno.RetornoDetalhadoECF, cont, msg);
                }

                // Continuing the example, ST2 = 80 arrives here as 16, matches, and leaves 0 for
                // the lower tests.
                cont = 16;
                if (ST2 >= cont)
                {
                    ST2 -= cont;
                    msg = "Alíquota não programada\r\n";
                    ret = ret + msg;
                    retorno.RetornoDetalhadoECF = montarRetornoDetalhado(retorno.RetornoDetalhadoECF, cont, msg);
                }

                // Only the 8, 4, 2 and 1 weights can remain at this point.
                cont = 8;
                if (ST2 >= cont)
                {
                    ST2 -= cont;
                    msg = "Capacidade de alíquotas esgotada\r\n";
                    ret = ret + msg;
                    retorno.RetornoDetalhadoECF = montarRetornoDetalhado(retorno.RetornoDetalhadoECF, cont, msg);
                }

                // For example, ST2 = 6 = 4 + 2 reports this line and then the CNPJ/IE line.
                cont = 4;
                if (ST2 >= cont)
                {
                    ST2 -= cont;
                    msg = "Cancelamento não permitido\r\n";
                    ret = ret + msg;
                    retorno.RetornoDetalhadoECF = montarRetornoDetalhado(retorno.RetornoDetalhadoECF, cont, msg);
                }

                // ST2 is below 4 here, so only the 2 and 1 weights remain.
                cont = 2;
                if (ST2 >= cont)
                {
                    ST2 -= cont;
                    msg = "CNPJ/IE do proprietário não programados\r\n";
                    ret = ret + msg;
                    retorno.RetornoDetalhadoECF = montarRetornoDetalhado(retorno.RetornoDetalhadoECF, cont, msg);
                }

                // For example, ST2 = 1 adds the single detail line "1   - Comando não executado".
                cont = 1;
                if (ST2 >= cont)
                {
                    ST2 -= cont;
                    // Bit 1 of ST2 sets error again explicitly. In practice this happens after the
                    // low-paper alert could have applied, but that alert already requires ST2 ==
                    // 0.
                    retorno.TipoMensagem = TiposMensagemRetornoECF.Erro;
                    retorno.SucessoComando = false;
                    msg = "Comando não executado\r\n";
                    ret = ret + msg;
                    retorno.RetornoDetalhadoECF = montarRetornoDetalhado(retorno.RetornoDetalhadoECF, cont, msg);
                }
            }

            // The ST3 table is filled on first use and kept in the static field for later calls.
            if (mensagensST3 == null || mensagensST3.Count == 0)
            {
                // Runs on the first decode that gets this far, even one where ST3 is 0, because
                // the check comes before ST3 is looked at.
                carregarMensagensST3();
            }
            // Terceiro Bloco de Retorno.
            if (ST3 > 0)
            {
                // Heading for the single ST3 code.
                retorno.RetornoDetalhadoECF += "\r\nDetalhamento ST3:\r\n";
                // Codes missing from the table still produce a line that shows the number, so no
                // status is silently dropped.
                if (mensagensST3.ContainsKey(ST3))
                {
                    // The table text is upper case, so it is turned into sentence case for
                    // display. Example: "COMANDO INVÁLIDO" becomes "Comando inválido".
                    // Substring(0, 1) needs a non-empty entry, which every entry in the table is.
                    msg = mensagensST3[ST3].Substring(0, 1).ToUpper() + mensagensST3[ST3].Substring(1).ToLower();
                    // The lower-casing above also turns "Redução Z" in codes 63 and 66 into
                    // "redução z". This restores the capital, e.g. "Existe uma redução z pendente"
                    // becomes "Existe uma Redução Z pendente".
                    msg = msg.Replace("redução z", "Redução Z");
                }
                else
                {
                    // For example, ST3 = 250 gives "Erro desconhecido! ST3 = 250" in both the user
                    // message and the detail text.
                    msg = "Erro desconhecido! ST3 = " + ST3;
                }
                // isErro decides only whether the ST3 line reaches the user message. It does not
                // touch SucessoComando, which is already false here.
                bool isErro = true;

                // Code 11 repeats "sem papel" when ST1 already reported it, so it is left out of
                // the user message. It is still written to the detailed text below.
                if (ST3 == 11 && retorno.SemPapel)
                {
                    // For example, ST1 = 128 with ST3 = 11 shows "A impressora está sem papel"
                    // once to the user, while the detail text lists both the ST1 line and the ST3
                    // line.
                    isErro = false;
                }

                // Code 7 repeats the ST1 "cupom fiscal aberto" bit, so it is kept out of the user
                // message under the same rule as code 11.
                if (ST3 == 7 & existeErroCupomAberto)
                {
                    // The non-short-circuit & evaluates both operands; with two bools the result
                    // is the same as with &&.
                    isErro = false;
                }

                // Code 13 only raises the offline flag. It is still reported as an error message.
                if (ST3 == 13)
                {
                    // ImpressoraOffLine is set only here, so this method leaves it unset for every
                    // other status.
                    retorno.ImpressoraOffLine = true;
                }

                if (isErro)
                {
                    // The ST3 line is the last one added to ret, so when it is added, its CRLF is
                    // the one trimmed below.
                    ret = ret + msg + "\r\n";
                }

                // The ST3 code gets the same four-column padding. For example, ST3 = 66 gives "66
                // - Existe uma Redução Z pendente".
                retorno.RetornoDetalhadoECF = montarRetornoDetalhado(retorno.RetornoDetalhadoECF, ST3, msg);

                // The Redução Z state comes only from ST3. It stays at the Normal value set at the
                // start unless ST3 is exactly 66 (pending) or 63 (already issued today).
                if (ST3 == 66)
                {
                    // 66 - Existe uma Redução Z pendente
                    retorno.SituacaoReducaoZ = SituacoesReducaoZ.Pendente;
                }
                else if (ST3 == 63)
                {
                    // 63 - Já foi emitida a Redução Z de hoje
                    retorno.SituacaoReducaoZ = SituacoesReducaoZ.Emitida;
                }
            }

            // Every appended line ends in "\r\n". Only the last one is removed, so the message has
            // no trailing blank line.
            if (ret.EndsWith("\r\n"))
            {
                // For example, ret = "Erro no relógio\r\nImpressora em erro\r\n" becomes "Erro no
                // relógio\r\nImpressora em erro".
                ret = ret.Substring(0, ret.Length - 2);
            }
            // Same trailing line break removal for the detailed text.
            if (retorno.RetornoDetalhadoECF.EndsWith("\r\n"))
            {
                // The raw codes line, every heading and every detail line end in CRLF, so the
                // detail text always ends in one here and exactly two characters are removed.
                retorno.RetornoDetalhadoECF = retorno.RetornoDetalhadoECF.Substring(0, retorno.RetornoDetalhadoECF.Length - 2);
            }
            // For a low-paper-only alert this is the single line "A impressora está com pouco
            // papel".
            retorno.Mensagem = ret;
            return retorno;
        }

        /// <summary>
        /// Appends one detail line with the code left-justified in four columns. Example: code 2
        /// gives "2   - msg" and code 128 gives "128 - msg". A line break is added only if the
        /// message does not already end in one.
        /// </summary>
        private static string montarRetornoDetalhado(string retorno, int codigo, string mensagem)
        {
            // The pad length is 4 minus the digit count of the code. A code of four or more digits
            // would give a negative count, which the String constructor rejects with
            // ArgumentOutOfRangeException.
            retorno = retorno + codigo.ToString() + new String(' ', (4 - codigo.ToString().Length)) + "- " + mensagem + (mensagem.EndsWith("\r\n") ? string.Empty : "\r\n");
            return retorno;
        }

        /// <summary>
        /// Shared by all calls and filled only once, by carregarMensagensST3.
        /// </summary>
        private static Dictionary<int, string> mensagensST3;

        /// <summary>
        /// Maps each ST3 code, 1 to 213, to its message. Dictionary.Add throws on a repeated key,
        /// so each code must appear only once. Texts 63 and 66 must keep "Redução Z" with that
        /// capitalisation, because the display code restores exactly that spelling.
        /// </summary>
        private static void carregarMensagensST3()
        {
            // A new dictionary replaces the field before the entries are added, so a repeated call
            // rebuilds the table instead of failing on duplicate keys.
            mensagensST3 = new Dictionary<int, string>();
            // Codes run from 1 to 213 without gaps, so any ST3 in that range finds a text and any
            // other value takes the unknown-code branch.
            mensagensST3.Add(1, "COMANDO INVÁLIDO");
            mensagensST3.Add(2, "ERRO DESCONHECIDO");
            mensagensST3.Add(3, "NÚMERO DE PARÂMETRO INVÁLIDO");
            mensagensST3.Add(4, "TIPO DE PARÂMETRO INVÁLIDO");
            mensagensST3.Add(5, "TODAS ALÍQUOTAS JÁ PROGRAMADAS");
            mensagensST3.Add(6, "TOTALIZADOR NÃO FISCAL JÁ PROGRAMADO");
            mensagensST3.Add(7, "CUPOM FISCAL ABERTO");
            mensagensST3.Add(8, "CUPOM FISCAL FECHADO");
            mensagensST3.Add(9, "ECF OCUPADO");
            mensagensST3.Add(10, "IMPRESSORA EM ERRO");
            mensagensST3.Add(11, "IMPRESSORA SEM PAPEL");
            mensagensST3.Add(12, "IMPRESSORA COM CABEÇA LEVANTADA");
            mensagensST3.Add(13, "IMPRESSORA OFF LINE");
            mensagensST3.Add(14, "ALÍQUOTA NÃO PROGRAMADA");
            mensagensST3.Add(15, "TERMINADOR DE STRING FALTANDO");
            mensagensST3.Add(16, "ACRÉSCIMO OU DESCONTO MAIOR QUE O TOTAL DO CUPOM FISCAL");
            mensagensST3.Add(17, "CUPOM FISCAL SEM ITEM VENDIDO");
            mensagensST3.Add(18, "COMANDO NÃO EFETIVADO");
            mensagensST3.Add(19, "SEM ESPAÇO PARA NOVAS FORMAS DE PAGAMENTO");
            mensagensST3.Add(20, "FORMA DE PAGAMENTO NÃO PROGRAMADA");
            mensagensST3.Add(21, "ÍNDICE MAIOR QUE NÚMERO DE FORMA DE PAGAMENTO");
            mensagensST3.Add(22, "FORMAS DE PAGAMENTO ENCERRADAS");
            mensagensST3.Add(23, "CUPOM NÃO TOTALIZADO");
            // After the display conversion this becomes "Comando maior que 7fh (127d)", because
            // ToLower affects every letter after the first, including the hex suffix.
            mensagensST3.Add(24, "COMANDO MAIOR QUE 7Fh (127d)");
            mensagensST3.Add(25, "CUPOM FISCAL ABERTO E SEM ITEM");
            // Already in mixed case, but the display conversion still lowercases everything after
            // the first letter, so it shows unchanged as "Já foi impresso outro documento após o
            // cupom fiscal".
            mensagensST3.Add(26, "Já foi impresso outro documento após o cupom fiscal");
            mensagensST3.Add(27, "CANCELAMENTO JÁ EFETUADO");
            mensagensST3.Add(28, "COMPROVANTE DE CRÉDITO OU DÉBITO NÃO PERMITIDO OU JÁ EMITIDO");
            mensagensST3.Add(29, "MEIO DE PAGAMENTO NÃO PERMITE TEF");
            mensagensST3.Add(30, "SEM COMPROVANTE NÃO FISCAL ABERTO");
            mensagensST3.Add(31, "COMPROVANTE DE CRÉDITO OU DÉBITO JÁ ABERTO");
            mensagensST3.Add(32, "REIMPRESSÃO NÃO PERMITIDA");
            mensagensST3.Add(33, "COMPROVANTE NÃO FISCAL JÁ ABERTO");
            mensagensST3.Add(34, "TOTALIZADOR NÃO FISCAL NÃO PROGRAMADO");
            mensagensST3.Add(35, "CUPOM NÃO FISCAL SEM ÍTEM VENDIDO");
            mensagensST3.Add(36, "ACRÉSCIMO E DESCONTO MAIOR QUE TOTAL CNF");
            mensagensST3.Add(37, "MEIO DE PAGAMENTO NÃO INDICADO");
            mensagensST3.Add(38, "MEIO DE PAGAMENTO DIFERENTE DO TOTAL DO RECEBIMENTO");
            mensagensST3.Add(39, "NÃO PERMITIDO MAIS DE UMA SANGRIA OU SUPRIMENTO");
            mensagensST3.Add(40, "RELATÓRIO GERENCIAL JÁ PROGRAMADO");
            mensagensST3.Add(41, "RELATÓRIO GERENCIAL NÃO PROGRAMADO");
            mensagensST3.Add(42, "RELATÓRIO GERENCIAL NÃO PERMITIDO");
            // The display conversion also lowercases acronyms, so this shows as "Mfd não
            // inicializada".
            mensagensST3.Add(43, "MFD NÃO INICIALIZADA");
            mensagensST3.Add(44, "MFD AUSENTE");
            mensagensST3.Add(45, "MFD SEM NÚMERO DE SÉRIE");
            mensagensST3.Add(46, "MFD JÁ INICIALIZADA");
            mensagensST3.Add(47, "MFD LOTADA");
            mensagensST3.Add(48, "CUPOM NÃO FISCAL ABERTO");
            mensagensST3.Add(49, "MEMÓRIA FISCAL DESCONECTADA");
            mensagensST3.Add(50, "MEMÓRIA FISCAL SEM NÚMERO DE SÉRIE DA MFD");
            mensagensST3.Add(51, "MEMÓRIA FISCAL LOTADA");
            mensagensST3.Add(52, "DATA INICIAL INVÁLIDA");
            mensagensST3.Add(53, "DATA FINAL INVÁLIDA");
            // This entry also contains "REDUÇÃO Z", so the decoder's Replace restores it too,
            // giving "Contador de Redução Z inicial inválido".
            mensagensST3.Add(54, "CONTADOR DE REDUÇÃO Z INICIAL INVÁLIDO");
            // Displayed as "Contador de Redução Z final inválido" by the same
            // lowercase-then-Replace steps.
            mensagensST3.Add(55, "CONTADOR DE REDUÇÃO Z FINAL INVÁLIDO");
            mensagensST3.Add(56, "ERRO DE ALOCAÇÃO");
            mensagensST3.Add(57, "DADOS DO RTC INCORRETOS");
            mensagensST3.Add(58, "DATA ANTERIOR AO ÚLTIMO DOCUMENTO EMITIDO");
            mensagensST3.Add(59, "FORA DE INTERVENÇÃO TÉCNICA");
            mensagensST3.Add(60, "EM INTERVENÇÃO TÉCNICA");
            mensagensST3.Add(61, "ERRO NA MEMÓRIA DE TRABALHO");
            mensagensST3.Add(62, "JÁ HOUVE MOVIMENTO NO DIA");
            // Displayed as "Já foi emitida a Redução Z de hoje", and the decoder also maps this
            // code to SituacoesReducaoZ.Emitida.
            mensagensST3.Add(63, "Já foi emitida a Redução Z de hoje");
            mensagensST3.Add(64, "FORMA DE PAGAMENTO ABERTA");
            mensagensST3.Add(65, "AGUARDANDO PRIMEIRO PROPRIETÁRIO");
            // One of the three ST3 values, with 0 and 63, that do not block start-up on their own.
            mensagensST3.Add(66, "Existe uma Redução Z pendente");
            mensagensST3.Add(67, "ECF OU LOJA IGUAL A ZERO");
            mensagensST3.Add(68, "CUPOM ADICIONAL NÃO PERMITIDO");
            mensagensST3.Add(69, "DESCONTO MAIOR QUE TOTAL VENDIDO EM ICMS");
            mensagensST3.Add(70, "RECEBIMENTO NÃO FISCAL NULO NÃO PERMITIDO");
            mensagensST3.Add(71, "ACRÉSCIMO OU DESCONTO MAIOR QUE TOTAL NÃO FISCAL");
            mensagensST3.Add(72, "MEMÓRIA FISCAL LOTADA PARA NOVO CARTUCHO");
            mensagensST3.Add(73, "ERRO DE GRAVAÇÃO NA MF");
            mensagensST3.Add(74, "ERRO DE GRAVAÇÃO NA MFD");
            mensagensST3.Add(75, "DADOS DO RTC ANTERIORES AO ÚLTIMO DOC ARMAZENADO");
            mensagensST3.Add(76, "MEMÓRIA FISCAL SEM ESPAÇO PARA GRAVAR LEITURAS DA MFD");
            mensagensST3.Add(77, "MEMÓRIA FISCAL SEM ESPAÇO PARA GRAVAR VERSAO DO SB");
            mensagensST3.Add(78, "DESCRIÇÃO IGUAL A DEFAULT NÃO PERMITIDO");
            mensagensST3.Add(79, "EXTRAPOLADO NÚMERO DE REPETIÇÕES PERMITIDAS");
            mensagensST3.Add(80, "SEGUNDA VIA DO COMPROVANTE DE CRÉDITO OU DÉBITO NÃO PERMITIDO");
            mensagensST3.Add(81, "PARCELAMENTO FORA DA SEQUÊNCIA");
            mensagensST3.Add(82, "COMPROVANTE DE CRÉDITO OU DÉBITO ABERTO");
            mensagensST3.Add(83, "TEXTO COM SEQUÊNCIA DE ESC INVÁLIDA");
            mensagensST3.Add(84, "TEXTO COM SEQUÊNCIA DE ESC INCOMPLETA");
            mensagensST3.Add(85, "VENDA COM VALOR NULO");
            mensagensST3.Add(86, "ESTORNO DE VALOR NULO");
            mensagensST3.Add(87, "FORMA DE PAGAMENTO DIFERENTE DO TOTAL DA SANGRIA");
            mensagensST3.Add(88, "REDUÇÃO NÃO PERMITIDA EM INTERVENÇÃO TÉCNICA");
            // The abbreviation is only lowercased, so this shows as "Aguardando rz para entrada em
            // intervenção técnica"; the Replace matches only the full "redução z".
            mensagensST3.Add(89, "AGUARDANDO RZ PARA ENTRADA EM INTERVENÇÃO TÉCNICA");
            mensagensST3.Add(90, "FORMA DE PAGAMENTO COM VALOR NULO NÃO PERMITIDO");
            mensagensST3.Add(91, "ACRÉSCIMO E DESCONTO MAIOR QUE VALOR DO ÍTEM");
            mensagensST3.Add(92, "AUTENTICAÇÃO NÃO PERMITIDA");
            mensagensST3.Add(93, "TIMEOUT NA VALIDAÇÃO");
            mensagensST3.Add(94, "COMANDO NÃO EXECUTADO EM IMPRESSORA BILHETE DE PASSAGEM");
            mensagensST3.Add(95, "COMANDO NÃO EXECUTADO EM IMPRESSORA DE CUPOM FISCAL");
            mensagensST3.Add(96, "CUPOM NÃO FISCAL FECHADO");
            mensagensST3.Add(97, "PARÂMETRO NÃO ASCII EM CAMPO ASCII");
            mensagensST3.Add(98, "PARÂMETRO NÃO ASCII NUMÉRICO EM CAMPO ASCII NUMÉRICO");
            mensagensST3.Add(99, "TIPO DE TRANSPORTE INVÁLIDO");
            mensagensST3.Add(100, "DATA E HORA INVÁLIDA");
            mensagensST3.Add(101, "SEM RELATÓRIO GERENCIAL OU COMPROVANTE DE CRÉDITO OU DÉBITO ABERTO");
            mensagensST3.Add(102, "NÚMERO DO TOTALIZADOR NÃO FISCAL INVÁLIDO");
            mensagensST3.Add(103, "PARÂMETRO DE ACRÉSCIMO OU DESCONTO INVÁLIDO");
            mensagensST3.Add(104, "ACRÉSCIMO OU DESCONTO EM SANGRIA OU SUPRIMENTO NÃO PERMITIDO");
            mensagensST3.Add(105, "NÚMERO DO RELATÓRIO GERENCIAL INVÁLIDO");
            mensagensST3.Add(106, "FORMA DE PAGAMENTO ORIGEM NÃO PROGRAMADA");
            mensagensST3.Add(107, "FORMA DE PAGAMENTO DESTINO NÃO PROGRAMADA");
            mensagensST3.Add(108, "ESTORNO MAIOR QUE FORMA PAGAMENTO");
            mensagensST3.Add(109, "CARACTER NUMÉRICO NA CODIFICAÇÃO GT NÃO PERMITIDO");
            mensagensST3.Add(110, "ERRO NA INICIALIZAÇÃO DA MF");
            mensagensST3.Add(111, "NOME DO TOTALIZADOR EM BRANCO NÃO PERMITIDO");
            mensagensST3.Add(112, "DATA E HORA ANTERIORES AO ÚLTIMO DOC ARMAZENADO");
            mensagensST3.Add(113, "PARÂMETRO DE ACRÉSCIMO OU DESCONTO INVÁLIDO");
            mensagensST3.Add(114, "ÍTEM ANTERIOR AOS TREZENTOS ÚLTIMOS");
            mensagensST3.Add(115, "ÍTEM NÃO EXISTE OU JÁ CANCELADO");
            mensagensST3.Add(116, "CÓDIGO COM ESPAÇOS NÃO PERMITIDO");
            mensagensST3.Add(117, "DESCRICAO SEM CARACTER ALFABÉTICO NÃO PERMITIDO");
            mensagensST3.Add(118, "ACRÉSCIMO MAIOR QUE VALOR DO ÍTEM");
            mensagensST3.Add(119, "DESCONTO MAIOR QUE VALOR DO ÍTEM");
            mensagensST3.Add(120, "DESCONTO EM ISS NÃO PERMITIDO");
            mensagensST3.Add(121, "ACRÉSCIMO EM ÍTEM JÁ EFETUADO");
            mensagensST3.Add(122, "DESCONTO EM ÍTEM JÁ EFETUADO");
            mensagensST3.Add(123, "ERRO NA MEMÓRIA FISCAL CHAMAR CREDENCIADO");
            mensagensST3.Add(124, "AGUARDANDO GRAVAÇÃO NA MEMÓRIA FISCAL");
            mensagensST3.Add(125, "CARACTER REPETIDO NA CODIFICAÇÃO DO GT");
            mensagensST3.Add(126, "VERSÃO JÁ GRAVADA NA MEMÓRIA FISCAL");
            mensagensST3.Add(127, "ESTOURO DE CAPACIDADE NO CHEQUE");
            mensagensST3.Add(128, "TIMEOUT NA LEITURA DO CHEQUE");
            mensagensST3.Add(129, "MÊS INVÁLIDO");
            mensagensST3.Add(130, "COORDENADA INVÁLIDA");
            mensagensST3.Add(131, "SOBREPOSIÇÃO DE TEXTO");
            mensagensST3.Add(132, "SOBREPOSIÇÃO DE TEXTO NO VALOR");
            mensagensST3.Add(133, "SOBREPOSIÇÃO DE TEXTO NO EXTENSO");
            mensagensST3.Add(134, "SOBREPOSIÇÃO DE TEXTO NO FAVORECIDO");
            mensagensST3.Add(135, "SOBREPOSIÇÃO DE TEXTO NA LOCALIDADE");
            mensagensST3.Add(136, "SOBREPOSIÇÃO DE TEXTO NO OPCIONAL");
            mensagensST3.Add(137, "SOBREPOSIÇÃO DE TEXTO NO DIA");
            mensagensST3.Add(138, "SOBREPOSIÇÃO DE TEXTO NO MÊS");
            mensagensST3.Add(139, "SOBREPOSIÇÃO DE TEXTO NO ANO");
            mensagensST3.Add(140, "USANDO MFD DE OUTRO ECF");
            // Displayed as "Primeiro dado diferente de esc ou 1c", because ToLower also applies to
            // acronyms and hex digits.
            mensagensST3.Add(141, "PRIMEIRO DADO DIFERENTE DE ESC OU 1C");
            mensagensST3.Add(142, "NÃO PERMITIDO ALTERAR SEM INTERVENÇÃO TÉCNICA");
            mensagensST3.Add(143, "DADOS DA ÚLTIMA RZ CORROMPIDOS");
            mensagensST3.Add(144, "COMANDO NÃO PERMITIDO NO MODO INICIALIZAÇÃO");
            mensagensST3.Add(145, "AGUARDANDO ACERTO DE RELÓGIO");
            mensagensST3.Add(146, "MFD JÁ INICIALIZADA PARA OUTRA MF");
            mensagensST3.Add(147, "AGUARDANDO ACERTO DO RELÓGIO OU DESBLOQUEIO PELO TECLADO");
            mensagensST3.Add(148, "VALOR FORMA DE PAGAMENTO MAIOR QUE MÁXIMO PERMITIDO");
            mensagensST3.Add(149, "RAZÃO SOCIAL EM BRANCO");
            mensagensST3.Add(150, "NOME DE FANTASIA EM BRANCO");
            mensagensST3.Add(151, "ENDEREÇO EM BRANCO");
            mensagensST3.Add(152, "ESTORNO DE CDC NÃO PERMITIDO");
            mensagensST3.Add(153, "DADOS DO PROPRIETÁRIO IGUAIS AO ATUAL");
            mensagensST3.Add(154, "ESTORNO DE FORMA DE PAGAMENTO NÃO PERMITIDO");
            mensagensST3.Add(155, "DESCRIÇÃO FORMA DE PAGAMENTO IGUAL JÁ PROGRAMADA");
            mensagensST3.Add(156, "ACERTO DE HORÁRIO DE VERÃO SÓ IMEDIATAMENTE APÓS RZ");
            mensagensST3.Add(157, "IT NÃO PERMITIDA MF RESERVADA PARA RZ");
            mensagensST3.Add(158, "SENHA CNPJ INVÁLIDA");
            mensagensST3.Add(159, "TIMEOUT NA INICIALIZAÇÃO DA NOVA MF");
            mensagensST3.Add(160, "NÃO ENCONTRADO DADOS NA MFD");
            mensagensST3.Add(161, "SANGRIA OU SUPRIMENTO DEVEM SER ÚNICOS NO CNF");
            mensagensST3.Add(162, "ÍNDICE DA FORMA DE PAGAMENTO NULO NÃO PERMITIDO");
            mensagensST3.Add(163, "UF DESTINO INVÁLIDA");
            mensagensST3.Add(164, "TIPO DE TRANSPORTE INCOMPATÍVEL COM UF DESTINO");
            // The quotes are escaped with backslashes in the C# literal and appear as plain quotes
            // in the message.
            mensagensST3.Add(165, "DESCRIÇÃO DO PRIMEIRO ÍTEM DO BILHETE DE PASSAGEM DIFERENTE DE \"TARIFA\"");
            mensagensST3.Add(166, "AGUARDANDO IMPRESSÃO DE CHEQUE OU AUTENTICAÇÃO");
            mensagensST3.Add(167, "NÃO PERMITIDO PROGRAMAÇAO CNPJ IE COM ESPAÇOS EM BRANCO");
            mensagensST3.Add(168, "NÃO PERMITIDO PROGRAMAÇÃO UF COM ESPAÇOS EM BRANCO");
            mensagensST3.Add(169, "NÚMERO DE IMPRESSÕES DA FITA DETALHE NESTA INTERVENÇÃO TÉCNICA ESGOTADO");
            mensagensST3.Add(170, "CF JÁ SUBTOTALIZADO");
            mensagensST3.Add(171, "CUPOM NÃO SUBTOTALIZADO");
            mensagensST3.Add(172, "ACRÉSCIMO EM SUBTOTAL JÁ EFETUADO");
            mensagensST3.Add(173, "DESCONTO EM SUBTOTAL JÁ EFETUADO");
            mensagensST3.Add(174, "ACRÉSCIMO NULO NÃO PERMITIDO");
            mensagensST3.Add(175, "DESCONTO NULO NÃO PERMITIDO");
            mensagensST3.Add(176, "CANCELAMENTO DE ACRÉSCIMO OU DESCONTO EM SUBTOTAL NÃO PERMITIDO");
            mensagensST3.Add(177, "DATA INVÁLIDA");
            mensagensST3.Add(178, "VALOR DO CHEQUE NULO NÃO PERMITIDO");
            mensagensST3.Add(179, "VALOR DO CHEQUE INVÁLIDO");
            mensagensST3.Add(180, "CHEQUE SEM LOCALIDADE NÃO PERMITIDO");
            mensagensST3.Add(181, "CANCELAMENTO ACRÉSCIMO EM ÍTEM NÃO PERMITIDO");
            mensagensST3.Add(182, "CANCELAMENTO DESCONTO EM ÍTEM NÃO PERMITIDO");
            mensagensST3.Add(183, "NÚMERO MÁXIMO DE ÍTENS ATINGIDO");
            mensagensST3.Add(184, "NÚMERO DE ÍTEM NULO NÃO PERMITIDO");
            mensagensST3.Add(185, "MAIS QUE DUAS ALÍQUOTAS DIFERENTES NO BILHETE DE PASSAGEM NÃO PERMITIDO");
            mensagensST3.Add(186, "ACRÉSCIMO OU DESCONTO EM ITEM NÃO PERMITIDO");
            mensagensST3.Add(187, "CANCELAMENTO DE ACRÉSCIMO OU DESCONTO EM ITEM NÃO PERMITIDO");
            mensagensST3.Add(188, "CLICHE JÁ IMPRESSO");
            mensagensST3.Add(189, "TEXTO OPCIONAL DO CHEQUE EXCEDEU O MÁXIMO PERMITIDO");
            mensagensST3.Add(190, "IMPRESSÃO AUTOMÁTICA NO VERSO NÃO PERMITIDO NESTE EQUIPAMENTO");
            mensagensST3.Add(191, "TIMEOUT NA INSERÇÃO DO CHEQUE");
            mensagensST3.Add(192, "OVERFLOW NA CAPACIDADE DE TEXTO DO COMPROVANTE DE CRÉDITO OU DÉBITO");
            mensagensST3.Add(193, "PROGRAMAÇÃO DE ESPAÇOS ENTRE CUPONS MENOR QUE O MÍNIMO PERMITIDO");
            mensagensST3.Add(194, "EQUIPAMENTO NÃO POSSUI LEITOR DE CHEQUE");
            mensagensST3.Add(195, "PROGRAMAÇÃO DE ALÍQUOTA COM VALOR NULO NÃO PERMITIDO");
            mensagensST3.Add(196, "PARÂMETRO BAUD RATE INVÁLIDO");
            mensagensST3.Add(197, "CONFIGURAÇÃO PERMITIDA SOMENTE PELA PORTA DOS FISCO");
            // Digits are not affected by the case conversion, so the message keeps "11".
            mensagensST3.Add(198, "VALOR TOTAL DO ITEM EXCEDE 11 DÍGITOS");
            mensagensST3.Add(199, "PROGRAMAÇÃO DA MOEDA COM ESPAÇOS EM BRACO NÃO PERMITIDO");
            mensagensST3.Add(200, "CASAS DECIMAIS DEVEM SER PROGRAMADAS COM 2 OU 3");
            mensagensST3.Add(201, "NÃO PERMITE CADASTRAR USUÁRIOS DIFERENTES NA MESMA MFD");
            mensagensST3.Add(202, "IDENTIFICAÇÃO DO CONSUMIDOR NÃO PERMITIDA PARA SANGRIA OU SUPRIMENTO");
            mensagensST3.Add(203, "CASAS DECIMAIS EM QUANTIDADE MAIOR DO QUE A PERMITIDA");
            mensagensST3.Add(204, "CASAS DECIMAIS DO UNITÁRIO MAIOR DO QUE O PERMITIDA");
            mensagensST3.Add(205, "POSIÇÃO RESERVADA PARA ICMS");
            mensagensST3.Add(206, "POSIÇÃO RESERVADA PARA ISS");
            mensagensST3.Add(207, "TODAS AS ALÍQUOTAS COM A MESMA VINCULAÇÃO NÃO PERMITIDO");
            mensagensST3.Add(208, "DATA DE EMBARQUE ANTERIOR A DATA DE EMISSÃO");
            mensagensST3.Add(209, "ALÍQUOTA DE ISS NÃO PERMITIDA SEM INSCRIÇÃO MUNICIPAL");
            mensagensST3.Add(210, "RETORNO PACOTE CLICHE FORA DA SEQUÊNCIA");
            mensagensST3.Add(211, "ESPAÇO PARA ARMAZENAMENTO DO CLICHE ESGOTADO");
            mensagensST3.Add(212, "CLICHE GRÁFICO NÃO DISPONÍVEL PARA CONFIRMAÇÃO");
            // The last and highest code. ST3 values above 213 fall through to the unknown-code
            // message.
            mensagensST3.Add(213, "CRC DO CLICHE GRÁFICO DIFERENTE DO INFORMADO");
        }
    }
}
