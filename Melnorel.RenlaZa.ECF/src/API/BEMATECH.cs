/*
 * Runs the printer's native commands and turns their outcomes into RetornoECF objects. Each
 * command's int return goes to AnalisarRetornoECF, and only code 1 leads on to a second native
 * call, RetornoImpressoraMFD, whose ACK, ST1, ST2 and ST3 are decoded by
 * AnalisarIndicadoresRetornoECF. Any other code gets a fixed Portuguese text, with nothing more
 * read from the printer. VerificarEstadoImpressora gets the four bytes with its own command, so it
 * checks the return code without the second query and then decodes the bytes directly. The
 * decoders share two static fields: the latest result in retornoECF and the ST3 text table that
 * carregarMensagensST3 fills on first need.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Melnorel.RenlaZa.ECF.API
{
    /// <summary>
    /// Static wrapper over the fiscal printer's native libraries: the extern declarations map the
    /// functions one to one, and the Funcoes region turns their integer return codes and
    /// ACK/ST1/ST2/ST3 status bytes into a RetornoECF with Portuguese messages. No extern here
    /// checks its own result. Pass each one's int return to AnalisarRetornoECF.
    /// </summary>
    class BEMATECH
    {
        #region DLL Functions

        #region Diversos

        /// <summary>
        /// Every BemaFi32.dll import uses the DllImport defaults. String arguments are marshalled
        /// as ANSI text in the system code page, accented Portuguese characters included. The
        /// calling convention is Winapi. Each function returns an int status code.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ProgramaIdAplicativoMFD(String MensagemAplicativo);

        #endregion
        
        #region Formatação de Documentos Fiscais

        /// <summary>
        /// One String goes in by value as an ANSI copy, and the int that comes back is the only
        /// outcome; pass it to AnalisarRetornoECF.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_AlteraSimboloMoeda(String SimboloMoeda);

        /// <summary>
        /// Pairs a text rate with a plain 32-bit int selector. This class checks neither, so any
        /// int the caller picks reaches the library, and the outcome is known only from the
        /// returned code.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ProgramaAliquota(String Aliquota, int ICMS_ISS);

        /// <summary>
        /// An int index, then a String name. NomeiaTotalizadorNaoSujeitoIcms below has exactly the
        /// same shape, so picking the wrong one of the two still compiles.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_NomeiaDepartamento(int Indice, String Departamento);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_NomeiaTotalizadorNaoSujeitoIcms(int Indice, String Totalizador);

        /// <summary>
        /// This and the next two declarations each take one int by value. No range is enforced in
        /// this class, so the caller's number is handed over unchanged.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_LinhasEntreCupons(int Linhas);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_EspacoEntreLinhas(int Dots);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ForcaImpactoAgulhas(int ForcaImpacto);

        /// <summary>
        /// This and the two declarations after it take no arguments, so the returned code is their
        /// only result.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ProgramaHorarioVerao();

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ProgramaArredondamento();

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ProgramaTruncamento();

        #endregion

        #region Cupom Fiscal

        /// <summary>
        /// Takes only the customer document text. AbreCupomMFD takes CGC, Nome and Endereco
        /// instead.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_AbreCupom(String CGC_CPF);

        /// <summary>
        /// Codes, quantities, prices and discounts all cross as text, so their number format and
        /// decimal places are set by the caller, not by this declaration.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_VendeItem(String Codigo, String Descricao, String Aliquota, String TipoQuantidade, String Quantidade, int CasasDecimais, String ValorUnitario, String TipoDesconto, String Desconto);

        /// <summary>
        /// The argument order differs from VendeItem: ValorUnitario comes before Quantidade here,
        /// and IndiceDepartamento and UnidadeMedida end the list. All nine parameters are String,
        /// so a swapped pair compiles and is not caught in this class.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_VendeItemDepartamento(String Codigo, String Descricao, String Aliquota, String ValorUnitario, String Quantidade, String Acrescimo, String Desconto, String IndiceDepartamento, String UnidadeMedida);

        /// <summary>
        /// No arguments. CancelaItemGenerico below takes the item number instead.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_CancelaItemAnterior();

        /// <summary>
        /// The item number crosses as text, not as an int, so its digits and padding are set by the
        /// caller.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_CancelaItemGenerico(String NumeroItem);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_CancelaCupom();

        /// <summary>
        /// A two-string close. FechaCupom below takes six strings, and the IniciaFechamentoCupom,
        /// EfetuaFormaPagamento and TerminaFechamentoCupom declarations together carry the same
        /// parameter names across three calls.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_FechaCupomResumido(String FormaPagamento, String Mensagem);

        /// <summary>
        /// Six strings in a fixed order: payment form, acréscimo/desconto flag, its type, its
        /// value, amount paid, message. Every one is String, so the order is the only guard.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_FechaCupom(String FormaPagamento, String AcrescimoDesconto, String TipoAcrescimoDesconto, String ValorAcrescimoDesconto, String ValorPago, String Mensagem);

        /// <summary>
        /// The three parameters match the acréscimo/desconto part of FechaCupom.
        /// IniciaFechamentoCupomMFD splits the value into separate ValorAcrescimo and ValorDesconto
        /// strings.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_IniciaFechamentoCupom(String AcrescimoDesconto, String TipoAcrescimoDesconto, String ValorAcrescimoDesconto);

        /// <summary>
        /// Payment form and amount, both as text. It can be called repeatedly between the start and
        /// end declarations above and below, once per form the caller passes.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_EfetuaFormaPagamento(String FormaPagamento, String ValorFormaPagamento);

        /// <summary>
        /// Same first two arguments as EfetuaFormaPagamento, plus a trailing Descricao.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_EfetuaFormaPagamentoDescricaoForma(String FormaPagamento, String ValorFormaPagamento, String Descricao);

        /// <summary>
        /// One message string. Its return code is analysed the same way as every other command.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_TerminaFechamentoCupom(String Mensagem);

        /// <summary>
        /// Source form, destination form, then amount, all String, so reversing origin and
        /// destination compiles.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_EstornoFormasPagamento(String FormaOrigem, String FormaDestino, String Valor);

        /// <summary>
        /// One String by value. This and UsaUnidadeMedida below take a single text each.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_AumentaDescricaoItem(String Descricao);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_UsaUnidadeMedida(String UnidadeMedida);

        #endregion

        #region Redução Z, Leitura X, Memória Fiscal, Mapa e Espelho

        /// <summary>
        /// This and LeituraXSerial below take no arguments. Only their names tell them apart.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_LeituraX();

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_LeituraXSerial();

        /// <summary>
        /// Date and time cross as two separate strings. This declaration sets no layout for them,
        /// so the caller must send the text the library expects.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ReducaoZ(String Data, String Hora);

        /// <summary>
        /// Takes free text, while FechaRelatorioGerencial below takes nothing.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_RelatorioGerencial(String Texto);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_FechaRelatorioGerencial();

        /// <summary>
        /// The start bound comes first and the end bound second, both as text. The by-reduction
        /// variant below has the same two-string shape.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_LeituraMemoriaFiscalData(String DataInicial, String DataFinal);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_LeituraMemoriaFiscalReducao(String ReducaoInicial, String ReducaoFinal);

        /// <summary>
        /// The Serial variants here and below have signatures identical to the two above, so only
        /// the entry-point name selects the behaviour.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_LeituraMemoriaFiscalSerialData(String DataInicial, String DataFinal);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_LeituraMemoriaFiscalSerialReducao(String ReducaoInicial, String ReducaoFinal);

        #endregion

        #region Comprovantes Não Fiscais

        /// <summary>
        /// Index, amount and payment form, all as text, in that order.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_RecebimentoNaoFiscal(String IndiceTotalizador, String Valor, String FormaPagamento);

        /// <summary>
        /// Three strings. AbreComprovanteNaoFiscalVinculadoMFD takes the same three and adds CGC,
        /// nome and Endereco.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_AbreComprovanteNaoFiscalVinculado(String FormaPagamento, String Valor, String NumeroCupom);

        /// <summary>
        /// One text argument. The closing declaration after it takes none.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_UsaComprovanteNaoFiscalVinculado(String Texto);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_FechaComprovanteNaoFiscalVinculado();

        /// <summary>
        /// Sangria takes only a value. Suprimento below takes a value and then a payment form.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_Sangria(String Valor);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_Suprimento(String Valor, String FormaPagamento);

        #endregion

        #region Retornos da Impressora

        /// <summary>
        /// Passed by ref so the library can write the value back, which means the variable must be
        /// definitely assigned before the call.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_StatusEstendidoMFD(ref int Status);

        /// <summary>
        /// VBByRefStr hands the native side a buffer built from the passed string and copies its
        /// contents back into the variable afterwards. The string's length sets how much the
        /// function can write, so pass one already as long as the value expected (for example a
        /// string of spaces). The same rule applies to every VBByRefStr parameter below.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_Acrescimos([MarshalAs(UnmanagedType.VBByRefStr)] ref String ValorAcrescimos);

        /// <summary>
        /// A single VBByRefStr buffer, sized by the caller as described for Acrescimos.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_Cancelamentos([MarshalAs(UnmanagedType.VBByRefStr)] ref String ValorCancelamentos);

        /// <summary>
        /// Two independent buffers. CGC and IE each need their own pre-sized string, because each
        /// string's length limits only its own write.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_CGC_IE([MarshalAs(UnmanagedType.VBByRefStr)] ref String CGC, [MarshalAs(UnmanagedType.VBByRefStr)] ref String IE);

        /// <summary>
        /// Two VBByRefStr buffers, first and last COO. Each is sized separately.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_InicioFimCOOsMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref String cCOOInicial, [MarshalAs(UnmanagedType.VBByRefStr)] ref String cCOOFinal);

        /// <summary>
        /// One buffer. A longer text needs a longer initial string, since the buffer length is
        /// fixed at the call.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ClicheProprietario([MarshalAs(UnmanagedType.VBByRefStr)] ref String Cliche);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ContadorBilhetePassagem(String ContadorPassagem);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ContadoresTotalizadoresNaoFiscais([MarshalAs(UnmanagedType.VBByRefStr)] ref String Contadores);

        /// <summary>
        /// One buffer for the last-reduction data. DadosUltimaReducaoMFD further down has the same
        /// shape.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_DadosUltimaReducao([MarshalAs(UnmanagedType.VBByRefStr)] ref String DadosReducao);

        /// <summary>
        /// Date and time come back in two separate buffers, which DataHoraReducao below also uses.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_DataHoraImpressora([MarshalAs(UnmanagedType.VBByRefStr)] ref String Data, [MarshalAs(UnmanagedType.VBByRefStr)] ref String Hora);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_DataHoraReducao([MarshalAs(UnmanagedType.VBByRefStr)] ref String Data, [MarshalAs(UnmanagedType.VBByRefStr)] ref String Hora);

        /// <summary>
        /// Single date buffer. The MFD variant below has the same shape.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_DataMovimento([MarshalAs(UnmanagedType.VBByRefStr)] ref String Data);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_DataMovimentoUltimaReducaoMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref String Data);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_Descontos([MarshalAs(UnmanagedType.VBByRefStr)] ref String ValorDescontos);

        /// <summary>
        /// Same by-reference int shape as StatusEstendidoMFD. The value written back is a plain int
        /// that nothing in this class decodes.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_FlagsFiscais(ref int Flag);

        /// <summary>
        /// One buffer. Numeric totals come back as text, so any arithmetic needs a parse by the
        /// caller.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_GrandeTotal([MarshalAs(UnmanagedType.VBByRefStr)] ref String GrandeTotal);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_MinutosLigada([MarshalAs(UnmanagedType.VBByRefStr)] ref String Minutos);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_MinutosImprimindo([MarshalAs(UnmanagedType.VBByRefStr)] ref String Minutos);

        /// <summary>
        /// By-reference int, filled the same way as Flag above.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_MonitoramentoPapel(ref int Linhas);

        /// <summary>
        /// From here to VerificaAliquotasIss, every declaration except the two with a leading
        /// by-value input takes only VBByRefStr buffers.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_NumeroCaixa([MarshalAs(UnmanagedType.VBByRefStr)] ref String NumeroCaixa);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_NumeroCupom([MarshalAs(UnmanagedType.VBByRefStr)] ref String NumeroCupom);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_NumeroCuponsCancelados([MarshalAs(UnmanagedType.VBByRefStr)] ref String NumeroCancelamentos);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_NumeroIntervencoes([MarshalAs(UnmanagedType.VBByRefStr)] ref String NumeroIntervencoes);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_NumeroLoja([MarshalAs(UnmanagedType.VBByRefStr)] ref String NumeroLoja);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_NumeroOperacoesNaoFiscais([MarshalAs(UnmanagedType.VBByRefStr)] ref String NumeroOperacoes);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_NumeroReducoes([MarshalAs(UnmanagedType.VBByRefStr)] ref String NumeroReducoes);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_NumeroSerie([MarshalAs(UnmanagedType.VBByRefStr)] ref String NumeroSerie);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_NumeroSubstituicoesProprietario([MarshalAs(UnmanagedType.VBByRefStr)] ref String NumeroSubstituicoes);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_RetornoAliquotas([MarshalAs(UnmanagedType.VBByRefStr)] ref String Aliquotas);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_RetornoAliquotasCV0909([MarshalAs(UnmanagedType.VBByRefStr)] ref String Aliquotas);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_SimboloMoeda([MarshalAs(UnmanagedType.VBByRefStr)] ref String SimboloMoeda);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_SubTotal([MarshalAs(UnmanagedType.VBByRefStr)] ref String SubTotal);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_UltimoItemVendido([MarshalAs(UnmanagedType.VBByRefStr)] ref String NumeroItem);

        /// <summary>
        /// Forma is an input passed by value. Only ValorForma is a VBByRefStr buffer that is read
        /// back.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ValorFormaPagamento(String Forma, [MarshalAs(UnmanagedType.VBByRefStr)] ref String ValorForma);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ValorPagoUltimoCupom([MarshalAs(UnmanagedType.VBByRefStr)] ref String ValorCupom);

        /// <summary>
        /// Same split as ValorFormaPagamento: the totalizer goes in by value, and only the value
        /// buffer comes back.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ValorTotalizadorNaoFiscal(String Totalizador, [MarshalAs(UnmanagedType.VBByRefStr)] ref String ValorTotalizador);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_VerificaAliquotasIss([MarshalAs(UnmanagedType.VBByRefStr)] ref String Flag);

        /// <summary>
        /// Both flags are marshalled as unsigned 32-bit values into ordinary int variables.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_FlagsVinculacaoIss([MarshalAs(UnmanagedType.U4)] ref int FlagVincISS_1, [MarshalAs(UnmanagedType.U4)] ref int FlagVincISS_2);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_VerificaEpromConectada([MarshalAs(UnmanagedType.VBByRefStr)] ref String Flag);

        /// <summary>
        /// One buffer, like its neighbours.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_VerificaDepartamentos([MarshalAs(UnmanagedType.VBByRefStr)] ref String Departamentos);

        /// <summary>
        /// Returns only three status bytes. VerificarEstadoImpressora uses the MFD variant, which
        /// adds ST3.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_VerificaEstadoImpressora(ref int ACK, ref int ST1, ref int ST2);

        /// <summary>
        /// One buffer for the payment forms. VerificaFormasPagamentoMFD further down has the same
        /// shape.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_VerificaFormasPagamento([MarshalAs(UnmanagedType.VBByRefStr)] ref String Formas);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_VerificaIndiceAliquotasIss([MarshalAs(UnmanagedType.VBByRefStr)] ref String Flag);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_VerificaIndiceAliquotasIssCV0909([MarshalAs(UnmanagedType.VBByRefStr)] ref String Flag);

        /// <summary>
        /// One buffer. The text returned is not interpreted anywhere in this class.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_VerificaModoOperacao([MarshalAs(UnmanagedType.VBByRefStr)] ref String Modo);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_VerificaRecebimentoNaoFiscal([MarshalAs(UnmanagedType.VBByRefStr)] ref String Recebimentos);

        /// <summary>
        /// A by-reference int. Its value is returned raw, and no mapping to a printer type exists
        /// here.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_VerificaTipoImpressora(ref int TipoImpressora);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_VerificaTotalizadoresNaoFiscais([MarshalAs(UnmanagedType.VBByRefStr)] ref String Totalizadores);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_VerificaTotalizadoresParciais([MarshalAs(UnmanagedType.VBByRefStr)] ref String Totalizadores);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_VerificaTruncamento([MarshalAs(UnmanagedType.VBByRefStr)] ref String Flag);

        /// <summary>
        /// Firmware and DLL version each come back in their own buffer through these two
        /// declarations.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_VersaoFirmware([MarshalAs(UnmanagedType.VBByRefStr)] ref String VersaoFirmware);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_VersaoDll([MarshalAs(UnmanagedType.VBByRefStr)] ref String VersaoDLL);

        #endregion

        #region Configuração, Autenticação e Cheques

        /// <summary>
        /// No arguments, like ImprimeConfiguracoesImpressora and Autenticacao below.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ImprimeConfiguracoes();

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ImprimeConfiguracoesImpressora();

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_Autenticacao();

        /// <summary>
        /// One parameter string by value.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ProgramaCaracterAutenticacao(String Parametros);

        #endregion

        #region Gaveta de Dinheiro

        /// <summary>
        /// No arguments. AcionaGuilhotinaMFD below takes an int cut type by value.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_AcionaGaveta();

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_AcionaGuilhotinaMFD(int tipoCorte);

        /// <summary>
        /// The state is a 16-bit value, and out means the variable needs no initial value.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_VerificaEstadoGaveta(out Int16 EstadoGaveta);

        #endregion

        #region Cheques

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_CancelaImpressaoCheque();

        /// <summary>
        /// Six strings. ImprimeChequeMFD takes the same six, names the first NumeroBanco, and adds
        /// ImpressaoVerso and Linhas.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ImprimeCheque(String Banco, String Valor, String Favorecido, String Cidade, String Data, String Mensagem);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ImprimeCopiaCheque();

        /// <summary>
        /// Cidade comes before Favorecido here, the reverse of their order in ImprimeCheque, so
        /// passing arguments in the cheque's order swaps them.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_IncluiCidadeFavorecido(String Cidade, String Favorecido);

        /// <summary>
        /// ProgramaMoedaPlural and ProgramaMoedaSingular below take one string each and cannot be
        /// told apart by signature.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ProgramaMoedaPlural(String MoedaPlural);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ProgramaMoedaSingular(String MoedaSingular);

        /// <summary>
        /// By-reference int, returned raw.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_VerificaStatusCheque(ref int StatusCheque);

        #endregion

        #region Intermec

        /// <summary>
        /// Value first, then payment form, the same order as Suprimento.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_AberturaDoDia(String Valor, String FormaPagto);

        /// <summary>
        /// No arguments, like FechaPortaSerial below. Nothing in this class calls either one.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_AbrePortaSerial();

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_FechamentoDoDia();

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_FechaPortaSerial();

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ImprimeDepartamentos();

        /// <summary>
        /// This one and the two Tipo60 declarations below take no arguments.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_MapaResumo();

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_RelatorioTipo60Analitico();

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_RelatorioTipo60Mestre();

        /// <summary>
        /// Three-byte status query. AnalisarRetornoECF uses the four-byte RetornoImpressoraMFD
        /// instead.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_RetornoImpressora(ref int ACK, ref int ST1, ref int ST2);

        /// <summary>
        /// No arguments. The result comes only through the return code.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_VerificaImpressoraLigada();

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ResetaImpressora();

        #endregion

        #region Diversos

        /// <summary>
        /// Twelve strings, starting with two print options. AbreBilhetePassagemMFD takes nine
        /// strings, drops the print options, Prefixo and Agente, and adds TipoPassagem at the end.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_AbreBilhetePassagem(String ImprimeValorFinal, String ImprimeEnfatizado, String Embarque, String Destino, String Linha, String Prefixo, String Agente, String Agencia, String Data, String Hora, String Poltrona, String Plataforma);

        /// <summary>
        /// Ten parameters. Quantidade (4th), Vias (9th) and Assina (10th) are ints by value, and
        /// the rest are String.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ImpressaoCarne(String Titulo, String Parcelas, String Datas, int Quantidade, String Texto, String Cliente, String RG_CPF, String Cupom, int Vias, int Assina);

        #endregion

        #region Impressora Fiscal NFP-2100

        /// <summary>
        /// The FIR_ entry points below live in the same BemaFi32.dll, and their returns are
        /// analysed like the FI_ ones.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FIR_AbreConferenciaMesa(String Mesa);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FIR_AbreCupomRestaurante(String Mesa, String CGC_CPF);

        /// <summary>
        /// Same eight-string signature as RegistraVenda below, so only the entry point
        /// distinguishes cancelling from registering.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FIR_CancelaVenda(String Mesa, String Codigo, String Descricao, String Aliquota, String Quantidade, String ValorUnitario, String FlagAcrescimoDesconto, String ValorAcrescimoDesconto);

        /// <summary>
        /// Mesa, then the flag, type and value of the acréscimo/desconto.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FIR_ConferenciaMesa(String Mesa, String FlagAcrescimoDesconto, String TipoAcrescimoDesconto, String ValorAcrescimoDesconto);

        /// <summary>
        /// Three strings. FechaCupomContaDividida below repeats NumeroCupons first and CGC_CPF
        /// last.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FIR_ContaDividida(String NumeroCupons, String ValorPago, String CGC_CPF);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FIR_CardapioPelaSerial();

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FIR_FechaConferenciaMesa(String FlagAcrescimoDesconto, String TipoAcrescimoDesconto, String ValorAcrescimoDesconto);

        /// <summary>
        /// Eight strings: cupons, the three acréscimo/desconto fields, forms, their values, amount
        /// paid, CGC_CPF.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FIR_FechaCupomContaDividida(String NumeroCupons, String FlagAcrescimoDesconto, String TipoAcrescimoDesconto, String ValorAcrescimoDesconto, String FormasPagamento, String ValorFormasPagamento, String ValorPagoCliente, String CGC_CPF);

        /// <summary>
        /// Six strings, in FechaCupom's pattern but with the acréscimo/desconto split into flag,
        /// type and value.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FIR_FechaCupomRestaurante(String FormaPagamento, String FlagAcrescimoDesconto, String TipoAcrescimoDesconto, String ValorAcrescimoDesconto, String ValorFormaPagto, String Mensagem);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FIR_ImprimeCardapio();

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FIR_RegistraVenda(String Mesa, String Codigo, String Descricao, String Aliquota, String Quantidade, String ValorUnitario, String FlagAcrescimoDesconto, String ValorAcrescimoDesconto);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FIR_RegistroVendaSerial(String Mesa);

        /// <summary>
        /// The one int parameter among the FIR_ declarations. The Serial variant below takes no
        /// arguments.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FIR_RelatorioMesasAbertas(int TipoRelatorio);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FIR_RelatorioMesasAbertasSerial();

        /// <summary>
        /// RegistraVenda's eight strings, framed by MesaOrigem first and MesaDestino last.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FIR_TransferenciaItem(String MesaOrigem, String Codigo, String Descricao, String Aliquota, String Quantidade, String ValorUnitario, String FlagAcrescimoDesconto, String ValorAcrescimoDesconto, String MesaDestino);

        /// <summary>
        /// Origin table then destination table. Both are String, so a reversed call compiles.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FIR_TransferenciaMesa(String MesaOrigem, String MesaDestino);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FIR_VerificaMemoriaLivre(String Bytes);

        /// <summary>
        /// Same two-string shape as FechaCupomResumido.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FIR_FechaCupomResumidoRestaurante(String FormaPagamento, String Mensagem);

        #endregion

        #region Impressora Fiscal MFD

        #region Diversos MFD

        /// <summary>
        /// Nine strings. TipoPassagem, absent from the older AbreBilhetePassagem, comes last.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_AbreBilhetePassagemMFD(String Embarque, String Destino, String Linha, String Agencia, String Data, String Hora, String Poltrona, String Plataforma, String TipoPassagem);

        /// <summary>
        /// Six strings: the three of AbreComprovanteNaoFiscalVinculado followed by CGC, nome and
        /// Endereco.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_AbreComprovanteNaoFiscalVinculadoMFD(String FormaPagamento, String Valor, String NumeroCupom, String CGC, String nome, String Endereco);

        /// <summary>
        /// Nine parameters. TipoGeracao (6th) and UnicoArquivo (9th) are ints, and the rest are
        /// String.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ArquivoMFD(String NomeArquivoOrigem, String DadoInicial, String DadoFinal, String TipoDownload, String Usuario, int TipoGeracao, String ChavePublica, String ChavePrivada, int UnicoArquivo);

        /// <summary>
        /// ArquivoMFD's parameters with ArquivoDestino inserted second, which moves TipoGeracao to
        /// the 7th position. Reusing an ArquivoMFD argument list here shifts every later value.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ArquivoMFDPath(String ArquivoOrigem, String ArquivoDestino, String DadoInicial, String DadoFinal, String TipoDownload, String Usuario, int TipoGeracao, String ChavePublica, String ChavePrivada, int UnicoArquivo);

        /// <summary>
        /// Seven strings and no ints. The destination comes first and the range follows it.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_EspelhoMFD(String NomeArquivoDestino, String DadoInicial, String DadoFinal, String TipoDownload, String Usuario, String ChavePublica, String ChavePrivada);

        /// <summary>
        /// Seven strings ending in Usuario. FormatoDadosMF below also takes seven but puts
        /// TipoLeitura fourth and has no Usuario, so the two lists are not interchangeable.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_FormatoDadosMFD(String ArquivoOrigem, String ArquivoDestino, String FormatoDados, String TipoDownload, String DadoInicial, String DadoFinal, String Usuario);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_FormatoDadosMF(String ArquivoOrigem, String ArquivoDestino, String FormatoDados, String TipoLeitura, String TipoDownload, String DadoInicial, String DadoFinal);
        #endregion

        #region Cupom Fiscal MFD

        /// <summary>
        /// This and the other three (CGC, Nome, Endereco) declarations below share one shape.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_AbreCupomMFD(String CGC, String Nome, String Endereco);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_AbreRecebimentoNaoFiscalMFD(String CGC, String Nome, String Endereco);

        /// <summary>
        /// Index as text. The CV0909 variant below has the same signature.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_AbreRelatorioGerencialMFD(String Indice);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_AbreRelatorioGerencialCV0909(String Indice);

        /// <summary>
        /// Item, flag, type, value. The subtotal variants below drop the item.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_AcrescimoDescontoItemMFD(String Item, String AcrescimoDesconto, String TipoAcrescimoDesconto, String ValorAcrescimoDesconto);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_AcrescimoDescontoSubtotalRecebimentoMFD(String cFlag, String cTipo, String cValor);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_AcrescimoDescontoSubtotalMFD(String cFlag, String cTipo, String cValor);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_AutenticacaoMFD(String Linhas, String Texto);

        /// <summary>
        /// Flag then item. The two subtotal cancels below take the flag alone.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_CancelaAcrescimoDescontoItemMFD(String cFlag, String cItem);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_CancelaAcrescimoDescontoSubtotalMFD(String cFlag);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_CancelaAcrescimoDescontoSubtotalRecebimentoMFD(String cFlag);

        /// <summary>
        /// Same three strings as AbreCupomMFD.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_CancelaCupomMFD(String CGC, String Nome, String Endereco);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_CancelaRecebimentoNaoFiscalMFD(String CGC, String Nome, String Endereco);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ComprovantesNaoFiscaisNaoEmitidosMFD(String Comprovantes);

        /// <summary>
        /// One buffer for the CNPJ.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_CNPJMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref String CNPJ);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ContadorComprovantesCreditoMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref String Comprovantes);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ContadorCupomFiscalMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref String CuponsEmitidos);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ContadorFitaDetalheMFD(String ContadorFita);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ContadorOperacoesNaoFiscaisCanceladasMFD(String OperacoesCanceladas);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ContadorRelatoriosGerenciaisMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref String Relatorios);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ContadoresTotalizadoresNaoFiscaisMFD(String Contadores);

        /// <summary>
        /// No arguments.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_CupomAdicionalMFD();

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_DadosUltimaReducaoMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref String DadosReducao);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_DataHoraUltimoDocumentoMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref String cDataHora);

        /// <summary>
        /// Five strings: destination, type, start, end, user. EspelhoMFD orders them destination,
        /// start, end, type, so the two lists differ.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_DownloadMFD(String cArquivoDestino, String cTipoDownload, String cDadoInicial, String cDadoFinal, String cUsuario);

        #region BemaMFD2

        /// <summary>
        /// The only import from BemaMFD2.dll, which is loaded separately from BemaFi32.dll and has
        /// to be present for this call alone.
        /// </summary>
        [DllImport("BemaMFD2.dll")]
        public static extern int BemaGeraRegistrosTipoE(String cArqMFD, String cArqTXT, String cDataInicial, String cDataFim, String cRazao, String cEndereco, String cPAR1, String CMD, String cPAR2, String cPAR3, String cPAR4, String cPAR5, String cPAR6, String cPAR7, String cPAR8, String cPAR9, String cPAR10, String cPAR11, String cPAR12, String cPAR13, String cPAR14);

        #endregion

        /// <summary>
        /// One file string by value.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_DownloadMF(String cArquivo);

        /// <summary>
        /// Four strings. Parcelas and a description follow the two used by EfetuaFormaPagamento.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_EfetuaFormaPagamentoMFD(String FormaPagamento, String ValorFormaPagamento, String Parcelas, String DescricaoFormaPagto);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_EfetuaRecebimentoNaoFiscalMFD(String IndiceTotalizador, String ValorRecebimento);

        /// <summary>
        /// Three identification strings. The Posterior variant below puts form, value and two COOs
        /// in front of them.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_EstornoNaoFiscalVinculadoMFD(String cpfCNPJ, String nome, String endereco);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_EstornoNaoFiscalVinculadoPosteriorMFD(String formaPagamento, String valor, String cooCupom, String cooCDC, String cpfCNPJ, String nome, String endereco);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_FechaRecebimentoNaoFiscalMFD(String Mensagem);

        /// <summary>
        /// One flag string by value.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_HabilitaDesabilitaRetornoEstendidoMFD(String FlagRetorno);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ImprimeChequeMFD(String NumeroBanco, String Valor, String Favorecido, String Cidade, String Data, String Mensagem, String ImpressaoVerso, String Linhas);

        /// <summary>
        /// Same four-string shape as IniciaFechamentoRecebimentoNaoFiscalMFD below. Only the entry
        /// point differs.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_IniciaFechamentoCupomMFD(String AcrescimoDesconto, String TipoAcrescimoDesconto, String ValorAcrescimo, String ValorDesconto);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_IniciaFechamentoRecebimentoNaoFiscalMFD(String AcrescimoDesconto, String TipoAcrescimoDesconto, String ValorAcrescimo, String ValorDesconto);

        /// <summary>
        /// State and municipal registration each have their own buffer declaration.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_InscricaoEstadualMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref String InscricaoEstadual);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_InscricaoMunicipalMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref String InscricaoMunicipal);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_LeituraChequeMFD(String CodigoCMC7);

        /// <summary>
        /// These four take start, end and a FlagLeitura, one more than the older MemoriaFiscal
        /// declarations.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_LeituraMemoriaFiscalDataMFD(String DataInicial, String DataFinal, String FlagLeitura);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_LeituraMemoriaFiscalReducaoMFD(String ReducaoInicial, String ReducaoFinal, String FlagLeitura);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_LeituraMemoriaFiscalSerialDataMFD(String DataInicial, String DataFinal, String FlagLeitura);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_LeituraMemoriaFiscalSerialReducaoMFD(String ReducaoInicial, String ReducaoFinal, String FlagLeitura);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_MapaResumoMFD();

        /// <summary>
        /// Three separate buffers. Each must be pre-sized.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_MarcaModeloTipoImpressoraMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref String Marca, [MarshalAs(UnmanagedType.VBByRefStr)] ref String Modelo, [MarshalAs(UnmanagedType.VBByRefStr)] ref String Tipo);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_MinutosEmitindoDocumentosFiscaisMFD(String Minutos);

        /// <summary>
        /// Index then description, both as text.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_NomeiaRelatorioGerencialMFD(String Indice, String Descricao);

        /// <summary>
        /// Two different serial-number buffers, this one and NumeroSerieMemoriaMFD below.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_NumeroSerieMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref String NumeroSerie);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_NumeroSerieMemoriaMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref String NumeroSerieMFD);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_PercentualLivreMFD(String cMemoriaLivre);

        /// <summary>
        /// Form name, then a TEF option, both String.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ProgramaFormaPagamentoMFD(String FormaPagto, String OperacaoTef);

        /// <summary>
        /// One buffer.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ReducoesRestantesMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref String Reducoes);

        /// <summary>
        /// This and the following no-argument MFD declarations give only a return code.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ReimpressaoNaoFiscalVinculadoMFD();

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_RelatorioTipo60AnaliticoMFD();

        /// <summary>
        /// AnalisarRetornoECF calls this after a successful command to read ACK, ST1, ST2 and ST3.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_RetornoImpressoraMFD(ref int ACK, ref int ST1, ref int ST2, ref int ST3);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_SegundaViaNaoFiscalVinculadoMFD();

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_SubTotalizaCupomMFD();

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_SubTotalizaRecebimentoMFD();

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_TotalLivreMFD(String cMemoriaLivre);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_TamanhoTotalMFD(String cTamanhoMFD);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_TempoOperacionalMFD(String TempoOperacional);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_TotalizaCupomMFD();

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_TotalizaRecebimentoMFD();

        /// <summary>
        /// UsaRelatorioGerencialMFD and the CV0909 variant below take one text argument each.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_UsaRelatorioGerencialMFD(String Texto);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_UsaRelatorioGerencialCV0909(String Texto);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ValorFormaPagamentoMFD(String Forma, String ValorForma);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ValorTotalizadorNaoFiscalMFD(String Totalizador, String ValorTotalizador);

        /// <summary>
        /// VerificarEstadoImpressora uses this; it returns ST3 as well as the three classic bytes.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_VerificaEstadoImpressoraMFD(ref int ACK, ref int ST1, ref int ST2, ref int ST3);

        /// <summary>
        /// From here on, each declaration reads its answer into VBByRefStr buffers.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_VerificaFormasPagamentoMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref String FormasPagamento);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_VerificaRecebimentoNaoFiscalMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref String Recebimentos);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_VerificaRelatorioGerencialMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref String Relatorios);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_VerificaTotalizadoresNaoFiscaisMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref String Totalizadores);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_VerificaTotalizadoresParciaisMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref String Totalizadores);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_VersaoFirmwareMFD([MarshalAs(UnmanagedType.VBByRefStr)] ref String VersaoFirmware);

        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_ModeloImpressora([MarshalAs(UnmanagedType.VBByRefStr)] ref String Modelo);

        /// <summary>
        /// Three buffers, each sized separately.
        /// </summary>
        [DllImport("BemaFi32.dll")]
        public static extern int Bematech_FI_DataHoraGravacaoUsuarioSWBasicoMFAdicional([MarshalAs(UnmanagedType.VBByRefStr)] ref String DataHoraUsuario, [MarshalAs(UnmanagedType.VBByRefStr)] ref String DataHoraFW, [MarshalAs(UnmanagedType.VBByRefStr)] ref String MFAdicional);
        #endregion

        #endregion

        #endregion

        #region Funcoes

        /// <summary>
        /// Every analysis assigns a new instance here before filling it. The field therefore always
        /// holds the latest result, and objects already handed to callers are not changed
        /// afterwards.
        /// </summary>
        private static RetornoECF retornoECF;

        /// <summary>
        /// Built on demand the first time any ST3 is decoded. It stays null until then.
        /// </summary>
        private static Dictionary<int, string> mensagensST3;

        /// <summary>
        /// Reads the printer state in a single call. The status bytes come back in that same call,
        /// so the return code is analysed with analisarIndicadores false to skip a second status
        /// query. If the code is not 1, the bytes are never examined and the return-code result is
        /// returned as is.
        /// </summary>
        public static RetornoECF VerificarEstadoImpressora()
        {
            // Zero-initialised because ref arguments must be definitely assigned before the call.
            int ACK = 0;
            int ST1 = 0;
            int ST2 = 0;
            // Lower case, but it is still the fourth status byte and becomes ST3 below.
            int st3 = 0;

            // The native call runs as the argument, so the four variables are already filled when
            // AnalisarRetornoECF sees the code. Example: code 1 gives SucessoComando true and
            // TipoMensagem Sucesso. Code 0 gives SemComunicacao true.
            retornoECF = AnalisarRetornoECF(Bematech_FI_VerificaEstadoImpressoraMFD(ref ACK, ref ST1, ref ST2, ref st3), false);

            // Any code but 1 stops here, and the bytes the native call may have written are
            // ignored.
            if (!retornoECF.SucessoComando)
                return retornoECF;

            // Replaces the shared result with the decode. The Sucesso object from the line above
            // is discarded. Example: ACK 6 with zero bytes yields success again from
            // AnalisarIndicadoresRetornoECF's own branch.
            return AnalisarIndicadoresRetornoECF(ACK, ST1, ST2, st3);
        }

        /// <summary>
        /// Appends one line to the detailed report: the code padded to four characters, "- ", then
        /// the message. A CRLF is added only if the message lacks one. Example: code 64 with
        /// "Memória fiscal lotada\r\n" gives "64  - Memória fiscal lotada\r\n". The code must print
        /// in at most four characters, otherwise the pad count goes negative and the String
        /// constructor throws.
        /// </summary>
        private static String montarRetornoDetalhado(String retorno, int codigo, String mensagem)
        {
            // ToString runs twice on the same int. Here the codes are the bit values 1 to 128 or
            // an ST3 key up to 215, so at most three digits: 128 becomes "128 - " with one space,
            // and 7 becomes "7   - " with three.
            retorno += (codigo.ToString() 
                        + new String(' ', 4 - codigo.ToString().Length) 
                        + "- " 
                        + mensagem
                        + (mensagem.EndsWith("\r\n") ? String.Empty : "\r\n"));
            
            // Strings are immutable, so the caller must assign this return back to its property,
            // as every call in this class does.
            return retorno;
        }

        /// <summary>
        /// Decodes the status bytes. ST1 and ST2 are read as bit flags, ST3 as a single error
        /// number. A new RetornoECF replaces the shared field, so any object built by the caller
        /// before this is discarded.
        /// </summary>
        private static RetornoECF AnalisarIndicadoresRetornoECF(int ACK, int ST1, int ST2, int ST3)
        {
            // Properties not assigned below keep whatever the RetornoECF constructor gives them.
            retornoECF = new RetornoECF();
            // Defaults to NaoEfetuada. Only ST3 63 or 66 changes it, and the default ACK branch
            // leaves it as is.
            retornoECF.SituacaoReducaoZ = SituacoesReducaoZ.NaoEfetuada;
            // Captured before the bit loops below subtract from ST1 and ST2, so this text keeps
            // the original values, e.g. "ACK: 6, ST1: 66, ST2: 0, ST3: 0".
            retornoECF.CodigosRetornoECF = "ACK: " + ACK 
                                                + ", ST1: " + ST1
                                                + ", ST2: " + ST2
                                                + ", ST3: " + ST3;

            // The codes line ends in CRLF, and each Detalhamento section adds its own leading
            // CRLF, which leaves an empty line between sections. Example: "ACK: 6, ST1: 128, ST2:
            // 0, ST3: 0\r\n\r\nDetalhamento ST1:\r\n128 - A impressora está sem papel\r\n".
            retornoECF.RetornoDetalhadoECF = retornoECF.CodigosRetornoECF + "\r\n";

            // ACK 6 (the ASCII acknowledge byte) and 0 both mean the command reached the printer
            // and the status bytes are meaningful. Any other ACK skips decoding entirely.
            switch (ACK)
            {
                case 0:
                case 6:
                    // All bytes zero is plain success. The method returns here, so the detail
                    // keeps only the codes line with its trailing CRLF untrimmed.
                    if (ST1 == 0 && ST2 == 0 && ST3 == 0)
                    {
                        // ErroImpedeInicializacao is not assigned on this path.
                        retornoECF.SucessoComando = true;
                        retornoECF.TipoMensagem = TiposMensagemRetornoECF.Sucesso;
                        retornoECF.Mensagem = String.Empty;

                        return retornoECF;
                    }

                    // Uses the original byte values. The command still fails, but printer start-up
                    // is not blocked in two cases. The first: ST1 is 0, 2 (receipt open), 64 (low
                    // paper) or 66 (both), ST2 is 0, and ST3 is 0, 63 or 66. The second applies
                    // only on Convenio 0909 printers: ST3 is 7 together with ST2 1 or ST1 2.
                    // Because && binds tighter than ||, the Convenio clause stands on its own.
                    // Example: ST1 66, ST2 0, ST3 66 does not block.
                    if ((ST1 == 0 || ST1 == 2 || ST1 == 64 || ST1 == 66) &&
                        (ST2 == 0 &&
                        (ST3 == 0 || ST3 == 63 || ST3 == 66)) ||
                        (ControleECF.ECFConvenio0909 && ((ST2 == 1 && ST3 == 7) || (ST1 == 2 && ST3 == 7))))
                        retornoECF.ErroImpedeInicializacao = false;
                    else
                        retornoECF.ErroImpedeInicializacao = true;

                    // From here the result stays a failure. The low-paper case below is the only
                    // path that turns it back into success.
                    retornoECF.SucessoComando = false;
                    // TipoMensagem is set to Erro here. Only the low-paper branch below changes
                    // it, to Aviso.
                    retornoECF.TipoMensagem = TiposMensagemRetornoECF.Erro;
                    // Holds the bit value under test. It is also the code montarRetornoDetalhado
                    // prints.
                    int intIndicador = 0;
                    // mensagen keeps the text of the current entry, and retornoECFMsg builds
                    // Mensagem one line per entry shown.
                    string mensagen = String.Empty,
                        retornoECFMsg = String.Empty;
                    // Set only by ST1 bit 2 and read only by the ST3 7 check.
                    bool cupomAberto = false;


                    // ST1 is decoded by testing powers of two from 128 down to 1 and subtracting
                    // each one found. The order matters, because ">=" acts as a bit test only once
                    // every higher bit has been removed. Example: 66 matches 64, leaving 2, then
                    // matches 2, leaving 0. The byte is expected to be 0–255.
                    if (ST1 > 0)
                    {
                        // The section header is written only when at least one ST1 bit is set.
                        retornoECF.RetornoDetalhadoECF += "\r\nDetalhamento ST1:\r\n";
                        // Start of the walk from the highest bit down.
                        intIndicador = 128;

                        // Example ST1 130: 130 ≥ 128, so ST1 becomes 2, and later bit 2 matches,
                        // giving "sem papel" and "Cupom fiscal aberto".
                        if (ST1 >= intIndicador)
                        {
                            ST1 -= intIndicador;
                            mensagen = "A impressora está sem papel";
                            retornoECFMsg += mensagen + "\r\n";
                            retornoECF.RetornoDetalhadoECF = montarRetornoDetalhado(retornoECF.RetornoDetalhadoECF, intIndicador, mensagen);
                            // Remembered so that ST3 11 does not repeat the paper message and so
                            // that low paper cannot count as success when the paper is already
                            // out.
                            retornoECF.SemPapel = true;
                        }

                        intIndicador = 64;
                        // Example ST1 64: only this bit matches. With ST2 and ST3 zero, the check
                        // below turns the result into a warning.
                        if (ST1 >= intIndicador)
                        {
                            ST1 -= intIndicador;
                            mensagen = "A impressora está com pouco papel";
                            retornoECFMsg += mensagen + "\r\n";
                            retornoECF.RetornoDetalhadoECF = montarRetornoDetalhado(retornoECF.RetornoDetalhadoECF, intIndicador, mensagen);

                            // Low paper on its own, with no other ST1 bit and ST2 and ST3 zero, is
                            // reported as a successful command with a warning. ST2 still holds its
                            // original value here. Example: ST1 64, ST2 0, ST3 0 gives
                            // SucessoComando true, TipoMensagem Aviso. ST1 192 stays an error
                            // because SemPapel is set.
                            if (!retornoECF.SemPapel && ST1 == 0 && ST2 == 0 && ST3 == 0)
                            {
                                retornoECF.SucessoComando = true;
                                retornoECF.TipoMensagem = TiposMensagemRetornoECF.Aviso;
                                retornoECF.ErroImpedeInicializacao = false;
                            }
                        }

                        // ST1 32 alone is outside the allowed ST1 values 0, 2, 64 and 66, so
                        // ErroImpedeInicializacao stays true.
                        intIndicador = 32;
                        if (ST1 >= intIndicador)
                        {
                            ST1 -= intIndicador;
                            mensagen = "Erro no relógio";
                            retornoECFMsg += mensagen + "\r\n";
                            retornoECF.RetornoDetalhadoECF = montarRetornoDetalhado(retornoECF.RetornoDetalhadoECF, intIndicador, mensagen);
                        }

                        // Same subtract-and-append pattern as the bits above.
                        intIndicador = 16;
                        if (ST1 >= intIndicador)
                        {
                            ST1 -= intIndicador;
                            mensagen = "Impressora em erro";
                            retornoECFMsg += mensagen + "\r\n";
                            retornoECF.RetornoDetalhadoECF = montarRetornoDetalhado(retornoECF.RetornoDetalhadoECF, intIndicador, mensagen);
                        }

                        // Same pattern. After this test ST1 is at most 7.
                        intIndicador = 8;
                        if (ST1 >= intIndicador)
                        {
                            ST1 -= intIndicador;
                            mensagen = "CMD não iniciado com ESC";
                            retornoECFMsg += mensagen + "\r\n";
                            retornoECF.RetornoDetalhadoECF = montarRetornoDetalhado(retornoECF.RetornoDetalhadoECF, intIndicador, mensagen);
                        }

                        // Only bits 4, 2 and 1 can remain at this point.
                        intIndicador = 4;
                        if (ST1 >= intIndicador)
                        {
                            ST1 -= intIndicador;
                            mensagen = "Comando inexistente";
                            retornoECFMsg += mensagen + "\r\n";
                            retornoECF.RetornoDetalhadoECF = montarRetornoDetalhado(retornoECF.RetornoDetalhadoECF, intIndicador, mensagen);
                        }

                        // Bit 2 is also one of the ST1 values that leave initialization unblocked
                        // when it is the only bit set.
                        intIndicador = 2;
                        if (ST1 >= intIndicador)
                        {
                            ST1 -= intIndicador;
                            // Remembered so that ST3 7 does not repeat the open-receipt message.
                            cupomAberto = true;
                            mensagen = "Cupom fiscal aberto";
                            retornoECFMsg += mensagen + "\r\n";
                            retornoECF.RetornoDetalhadoECF = montarRetornoDetalhado(retornoECF.RetornoDetalhadoECF, intIndicador, mensagen);
                        }

                        // Last bit. For inputs 0–255, ST1 is 0 after this test.
                        intIndicador = 1;
                        if (ST1 >= intIndicador)
                        {
                            ST1 -= intIndicador;
                            mensagen = "Número de parâmetros inválidos";
                            retornoECFMsg += mensagen + "\r\n";
                            retornoECF.RetornoDetalhadoECF = montarRetornoDetalhado(retornoECF.RetornoDetalhadoECF, intIndicador, mensagen);
                        }
                    }

                    // Reset to 128 because the ST1 loop left it at 1. ST2 uses the same
                    // highest-bit-first subtraction.
                    intIndicador = 128;
                    // Entered only for a nonzero ST2. When the low-paper success path has run, ST2
                    // was 0, so this block is skipped.
                    if (ST2 > 0)
                    {
                        retornoECF.RetornoDetalhadoECF += "\r\nDetalhamento ST2:\r\n";

                        // Example ST2 65: 128 does not match, 64 does, and then 1 does, giving two
                        // entries.
                        if (ST2 >= intIndicador)
                        {
                            ST2 -= intIndicador;
                            // ST2 texts already end in CRLF. montarRetornoDetalhado therefore adds
                            // none, while Mensagem gets a second CRLF after each ST2 entry.
                            mensagen = "Tipo de parâmetro inválido\r\n";
                            retornoECFMsg += mensagen + "\r\n";
                            retornoECF.RetornoDetalhadoECF = montarRetornoDetalhado(retornoECF.RetornoDetalhadoECF, intIndicador, mensagen);
                        }

                        // ST2 entries in RetornoDetalhadoECF end with one CRLF each, taken from
                        // the message text itself.
                        intIndicador = 64;
                        if (ST2 >= intIndicador)
                        {
                            ST2 -= intIndicador;
                            mensagen = "Memória fiscal lotada\r\n";
                            retornoECFMsg += mensagen + "\r\n";
                            retornoECF.RetornoDetalhadoECF = montarRetornoDetalhado(retornoECF.RetornoDetalhadoECF, intIndicador, mensagen);
                        }

                        // Same pattern.
                        intIndicador = 32;
                        if (ST2 >= intIndicador)
                        {
                            ST2 -= intIndicador;
                            mensagen = "CMOS não volátil\r\n";
                            retornoECFMsg += mensagen + "\r\n";
                            retornoECF.RetornoDetalhadoECF = montarRetornoDetalhado(retornoECF.RetornoDetalhadoECF, intIndicador, mensagen);
                        }

                        // Same pattern.
                        intIndicador = 16;
                        if (ST2 >= intIndicador)
                        {
                            ST2 -= intIndicador;
                            mensagen = "Alíquota não programada\r\n";
                            retornoECFMsg += mensagen + "\r\n";
                            retornoECF.RetornoDetalhadoECF = montarRetornoDetalhado(retornoECF.RetornoDetalhadoECF, intIndicador, mensagen);
                        }

                        // Same pattern.
                        intIndicador = 8;
                        if (ST2 >= intIndicador)
                        {
                            ST2 -= intIndicador;
                            mensagen = "Capacidade de alíquotas esgotada\r\n";
                            retornoECFMsg += mensagen + "\r\n";
                            retornoECF.RetornoDetalhadoECF = montarRetornoDetalhado(retornoECF.RetornoDetalhadoECF, intIndicador, mensagen);
                        }

                        // Same pattern.
                        intIndicador = 4;
                        if (ST2 >= intIndicador)
                        {
                            ST2 -= intIndicador;
                            mensagen = "Cancelamento não permitido\r\n";
                            retornoECFMsg += mensagen + "\r\n";
                            retornoECF.RetornoDetalhadoECF = montarRetornoDetalhado(retornoECF.RetornoDetalhadoECF, intIndicador, mensagen);
                        }

                        // Same pattern.
                        intIndicador = 2;
                        if (ST2 >= intIndicador)
                        {
                            ST2 -= intIndicador;
                            mensagen = "CGC/IE do proprietário não programados\r\n";
                            retornoECFMsg += mensagen + "\r\n";
                            retornoECF.RetornoDetalhadoECF = montarRetornoDetalhado(retornoECF.RetornoDetalhadoECF, intIndicador, mensagen);
                        }

                        intIndicador = 1;
                        // Restates the failure already set. The low-paper success cannot have run
                        // here, because it requires ST2 to be 0.
                        if (ST2 >= intIndicador)
                        {
                            ST2 -= intIndicador;
                            retornoECF.TipoMensagem = TiposMensagemRetornoECF.Erro;

                            retornoECF.SucessoComando = false;
                            mensagen = "Comando não executado\r\n";
                            retornoECFMsg += mensagen + "\r\n";
                            retornoECF.RetornoDetalhadoECF = montarRetornoDetalhado(retornoECF.RetornoDetalhadoECF, intIndicador, mensagen);
                        }
                    }

                    // A null or empty table is rebuilt before ST3 is looked up.
                    if (mensagensST3 == null || mensagensST3.Count == 0)
                    {
                        // Runs before the ST3 > 0 test, so the table is built on the first
                        // non-success decode even when ST3 is 0.
                        carregarMensagensST3();
                    }

                    // ST3 is one error number, not flags, so it is looked up whole.
                    if (ST3 > 0)
                    {
                        // The section header is written for every nonzero ST3, including the ones
                        // whose message is later suppressed.
                        retornoECF.RetornoDetalhadoECF += "\r\nDetalhamento ST3:\r\n";

                        // Keys run 1 to 215, so for example ST3 216 goes to the unknown branch.
                        if (mensagensST3.ContainsKey(ST3))
                        {
                            // Normalises the table text to sentence case, then restores the
                            // capital in "Redução Z". Example: "IMPRESSORA SEM PAPEL" becomes
                            // "Impressora sem papel", and "Existe uma Redução Z pendente" comes
                            // back unchanged. Other acronyms such as MFD or ICMS end up lower
                            // case. Each table entry must be non-empty, or Substring(0, 1) throws.
                            mensagen = mensagensST3[ST3].Substring(0, 1).ToUpper() + mensagensST3[ST3].Substring(1).ToLower();
                            // ToUpper and ToLower use the current culture, and Replace matches
                            // case-sensitively. Example key 54: "CONTADOR DE REDUÇÃO Z INICIAL
                            // INVÁLIDO" becomes "Contador de redução z inicial inválido", then
                            // "Contador de Redução Z inicial inválido".
                            mensagen = mensagen.Replace("redução z", "Redução Z");
                        }
                        else
                        {
                            // A number missing from the table still yields a message naming the
                            // raw value. Initialization is blocked unless the rule above covered
                            // it.
                            mensagen = "Erro desconhecido! ST3 = " + ST3;
                        }
                        // True unless one of the two duplicate checks below clears it.
                        bool mostraMensagem = true;

                        //Se o ST1 já indicou falta de papel, não repete a mensagem de "Impressora sem papel" do ST3
                        if (ST3 == 11 && retornoECF.SemPapel)
                        {
                            // Example: ST1 128 with ST3 11 gives Mensagem with only "A impressora
                            // está sem papel".
                            mostraMensagem = false;
                        }

                        //Se o ST1 já indicou cupom aberto, não repete a mensagem de "Cupom Fiscal Aberto" do ST3
                        if (ST3 == 07 && cupomAberto)
                        {
                            // Example: ST1 2 with ST3 7 leaves the ST3 text out of Mensagem.
                            mostraMensagem = false;
                        }

                        // Set whenever ST3 is 13, whether or not that message is shown.
                        if (ST3 == 13)
                        {
                            // The only place ImpressoraOffLine is set in this class.
                            retornoECF.ImpressoraOffLine = true;
                        }

                        // Suppression affects only Mensagem. The detailed report below always
                        // receives the ST3 line.
                        if (mostraMensagem)
                        { 
                            retornoECFMsg += mensagen + "\r\n";
                        }
                        // Example: ST3 11 gives "11  - Impressora sem papel" in the detail even
                        // when Mensagem skips it.
                        retornoECF.RetornoDetalhadoECF = montarRetornoDetalhado(retornoECF.RetornoDetalhadoECF, ST3, mensagen);

                        // These two values feed SituacaoReducaoZ. Every other ST3 leaves it at
                        // NaoEfetuada.
                        if (ST3 == 66)
                        {
                            // Together with the start-up rule above, 66 marks a pending reduction
                            // without blocking initialization when ST1 and ST2 allow it.
                            retornoECF.SituacaoReducaoZ = SituacoesReducaoZ.Pendente;
                        }
                        else if (ST3 == 63)
                        {
                            // 63 records that the day's reduction is already done.
                            retornoECF.SituacaoReducaoZ = SituacoesReducaoZ.Efetuada;
                        }
                    }

                    // Every entry was appended with a trailing CRLF, so one is removed to avoid an
                    // empty last line. Example: "A impressora está sem papel\r\nErro no
                    // relógio\r\n" loses only the final CRLF.
                    if (retornoECFMsg.EndsWith("\r\n"))
                    {
                        // Only one CRLF is removed. ST2 entries added two, so a message ending
                        // with an ST2 text still ends with one CRLF.
                        retornoECFMsg = retornoECFMsg.Substring(0, retornoECFMsg.Length - 2);
                    }

                    if (retornoECF.RetornoDetalhadoECF.EndsWith("\r\n"))
                    {
                        // Same single trim on the detail. When an ST2 entry is last, this removes
                        // its only CRLF.
                        retornoECF.RetornoDetalhadoECF = retornoECF.RetornoDetalhadoECF.Substring(0, retornoECF.RetornoDetalhadoECF.Length - 2);
                    }
                    // Example: ST1 64 alone yields "A impressora está com pouco papel".
                    retornoECF.Mensagem = retornoECFMsg;

                    break;

                // The printer did not acknowledge the command. ST1, ST2 and ST3 are ignored, and
                // the detail holds only the codes line.
                default:
                    // Every path through this default sets the same four properties.
                    // SituacaoReducaoZ and the codes line were set above.
                    retornoECF.SucessoComando = false;
                    retornoECF.TipoMensagem = TiposMensagemRetornoECF.Erro;
                    retornoECF.Mensagem = "Falha no recebimento do comando";
                    retornoECF.ErroImpedeInicializacao = true;
                    break;
            }

            // The same object is also left in the shared field, so a later analysis call replaces
            // it there but not in the caller's hands.
            return retornoECF;
        }

        /// <summary>
        /// Public entry point for a command's return code. When the code is 1, the printer's status
        /// bytes are also read and analysed.
        /// </summary>
        public static RetornoECF AnalisarRetornoECF(int respostaECF)
        {
            // Passing true means a success triggers a second native call to read the status bytes.
            return AnalisarRetornoECF(respostaECF, true);
        }

        /// <summary>
        /// Translates a library return code. Only 1 counts as success; 0 is treated as lost
        /// communication, and the listed negative values have fixed texts. With analisarIndicadores
        /// true, a success is then replaced by the status-byte analysis.
        /// </summary>
        private static RetornoECF AnalisarRetornoECF(int respostaECF, bool analisarIndicadores)
        {
            // Stays empty for code 1, so a success that skips the indicators ends with an empty
            // Mensagem.
            String retornoECFMsg = String.Empty;

            // Starts as a failure. Only case 1 changes that.
            retornoECF = new RetornoECF();
            retornoECF.TipoMensagem = TiposMensagemRetornoECF.Erro;
            retornoECF.SucessoComando = false;

            // Example: -2 gives "Parâmetro inválido na função." with SucessoComando false.
            switch (respostaECF)
            {
                // Zero also sets SemComunicacao, which callers can test apart from the other
                // failures.
                case 0:
                    // Zero is the only code that sets SemComunicacao.
                    retornoECFMsg = "Não foi possível estabelecer comunicação com a impressora fiscal.";
                    retornoECF.SemComunicacao = true;                    
                    break;

                case 1:
                    // The only case that leaves SucessoComando true. The block after the switch
                    // relies on it.
                    retornoECF.SucessoComando = true;
                    break;

                case -1:
                    // The negative codes below map to fixed texts only. None of them sets a flag
                    // besides the failure defaults.
                    retornoECFMsg = "Erro de execução na função.";
                    break;

                case -2:
                    retornoECFMsg = "Parâmetro inválido na função.";
                    break;

                case -3:
                    retornoECFMsg = "Alíquota não programada.";
                    break;

                case -4:
                    // The file name here is part of the message text only. Nothing in this class
                    // opens it.
                    retornoECFMsg = "O arquivo de inicialização BemaFI32.ini não foi encontrado no diretório de sistema.";
                    break;

                case -5:
                    retornoECFMsg = "Erro ao abrir a porta de comunicação";
                    break;

                case -6:
                    retornoECFMsg = "Impressora desligada ou desconectada.";
                    break;

                case -7:
                    retornoECFMsg = "Banco não cadastrado no arquivo BemaFI32.ini";
                    break;

                case -8:
                    retornoECFMsg = "Erro ao criar ou gravar no arquivo retornoECF.txt ou Status.txt.";
                    break;

                // Codes -9 to -17 have no case of their own and fall to the default text.
                case -18:
                    retornoECFMsg = "Não foi possível abrir o arquivo INTPOS.001.";
                    break;

                case -19:
                    retornoECFMsg = "Parâmetros diferentes.";
                    break;

                case -20:
                    retornoECFMsg = "Transação cancelada pelo operador.";
                    break;

                case -21:
                    retornoECFMsg = "A transação não foi aprovada.";
                    break;

                case -22:
                    retornoECFMsg = "Não foi possível terminar a impressão.";
                    break;

                case -23:
                    retornoECFMsg = "Não foi possível terminar a operação.";
                    break;

                // Shares its text with -23, so the number is told apart only through
                // RetornoDetalhadoECF.
                case -24:
                    retornoECFMsg = "Não foi possível terminar a operação.";
                    break;

                case -25:
                    retornoECFMsg = "Totalizador não fiscal não programado.";
                    break;

                case -26:
                    retornoECFMsg = "Transação já efetuada.";
                    break;

                case -27:
                    // The text names the ACK, ST1 and ST2 values expected, but the bytes are not
                    // read for this code.
                    retornoECFMsg = "Status da impressora diferente de 6,0,0 (ACK, ST1 e ST2).";
                    break;

                case -28:
                    retornoECFMsg = "Não há informações a serem impressas.";
                    break;

                // Unlisted codes keep the raw number, e.g. -99 gives "Erro desconhecido! Retorno =
                // -99".
                default:
                    // Covers any positive code other than 1 as well, e.g. 2 gives "Erro
                    // desconhecido! Retorno = 2".
                    retornoECFMsg = "Erro desconhecido! Retorno = " + respostaECF;
                    break;
            }

            // On success the object built above is dropped, and the result comes from the four
            // status bytes read by the call below, or from its return code if that read fails.
            if (retornoECF.SucessoComando && analisarIndicadores)
            {
                // Zero-initialised as the ref arguments require.
                int ACK = 0;
                int ST1 = 0;
                int ST2 = 0;
                int ST3 = 0;

                // A second native call after the command itself. The four bytes describe the
                // printer's state after that command.
                int retornoStatus = Bematech_FI_RetornoImpressoraMFD(ref ACK, ref ST1, ref ST2, ref ST3);
                // The recursive call passes false, so a failed status read cannot trigger another
                // status read. Example: 0 gives the no-communication result.
                if (retornoStatus != 1)
                    return AnalisarRetornoECF(retornoStatus, false);

                // The object built above for code 1 is replaced here.
                return AnalisarIndicadoresRetornoECF(ACK, ST1, ST2, ST3);
            }
            else
            {
                // Reached on failure or when indicators are skipped. TipoMensagem is Sucesso only
                // for return code 1 with analisarIndicadores false, as VerificarEstadoImpressora
                // uses it.
                retornoECF.TipoMensagem = retornoECF.SucessoComando ? TiposMensagemRetornoECF.Sucesso : TiposMensagemRetornoECF.Erro;
                // For a failure, the detail is built from the raw code and the text chosen above.
                if (!retornoECF.SucessoComando)
                {
                    // Example: code -6 gives "\r\n\r\nErro -6: Impressora desligada ou
                    // desconectada.". On success this property is not set here.
                    retornoECF.RetornoDetalhadoECF = "\r\n\r\nErro " + respostaECF + ": " + retornoECFMsg;
                }

                // Sucesso results keep an empty Mensagem, and failures get the text from the
                // switch.
                retornoECF.Mensagem = retornoECFMsg;

                // Also left in the shared field.
                return retornoECF;
            }
        }

        /// <summary>
        /// Fills the ST3 text table with keys 1 to 215. Dictionary.Add throws on a repeated key, so
        /// each number may appear only once. Letter case in the texts does not matter because it is
        /// normalised when shown. Keys 7, 11, 13, 63 and 66 also drive logic in
        /// AnalisarIndicadoresRetornoECF.
        /// </summary>
        private static void carregarMensagensST3()
        {
            // Always builds a new dictionary and replaces any existing one.
            mensagensST3 = new Dictionary<int, string>();
            // Key 1 shown as "Comando inválido": first letter upper, the rest lower.
            mensagensST3.Add(1, "COMANDO INVÁLIDO");
            // Shares its wording with the fallback idea but not its text: ST3 2 shows "Erro
            // desconhecido", while an unlisted key shows "Erro desconhecido! ST3 = " plus the
            // number.
            mensagensST3.Add(2, "ERRO DESCONHECIDO");
            mensagensST3.Add(3, "NÚMERO DE PARÂMETRO INVÁLIDO");
            mensagensST3.Add(4, "TIPO DE PARÂMETRO INVÁLIDO");
            mensagensST3.Add(5, "TODAS ALÍQUOTAS JÁ PROGRAMADAS");
            mensagensST3.Add(6, "TOTALIZADOR NÃO FISCAL JÁ PROGRAMADO");
            // Left out of Mensagem when ST1 already reported an open receipt.
            mensagensST3.Add(7, "CUPOM FISCAL ABERTO");
            mensagensST3.Add(8, "CUPOM FISCAL FECHADO");
            mensagensST3.Add(9, "ECF OCUPADO");
            mensagensST3.Add(10, "IMPRESSORA EM ERRO");
            // Left out of Mensagem when ST1 already reported no paper.
            mensagensST3.Add(11, "IMPRESSORA SEM PAPEL");
            mensagensST3.Add(12, "IMPRESSORA COM CABEÇA LEVANTADA");
            // Sets ImpressoraOffLine in addition to its message.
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
            // The digits and letters are lowered too, so this entry displays as "Comando maior que
            // 7fh (127d)".
            mensagensST3.Add(24, "COMANDO MAIOR QUE 7Fh (127d)");
            mensagensST3.Add(25, "CUPOM FISCAL ABERTO E SEM ITEM");
            // Mixed case like this is normalised anyway, so this entry displays unchanged.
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
            // Shown as "Mfd não inicializada" after normalisation. The same happens to keys 44 to
            // 47.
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
            // Gets "Redução Z" restored, as keys 55, 63 and 66 do.
            mensagensST3.Add(54, "CONTADOR DE REDUÇÃO Z INICIAL INVÁLIDO");
            mensagensST3.Add(55, "CONTADOR DE REDUÇÃO Z FINAL INVÁLIDO");
            mensagensST3.Add(56, "ERRO DE ALOCAÇÃO");
            mensagensST3.Add(57, "DADOS DO RTC INCORRETOS");
            mensagensST3.Add(58, "DATA ANTERIOR AO ÚLTIMO DOCUMENTO EMITIDO");
            mensagensST3.Add(59, "FORA DE INTERVENÇÃO TÉCNICA");
            mensagensST3.Add(60, "EM INTERVENÇÃO TÉCNICA");
            mensagensST3.Add(61, "ERRO NA MEMÓRIA DE TRABALHO");
            mensagensST3.Add(62, "JÁ HOUVE MOVIMENTO NO DIA");
            // Also marks SituacaoReducaoZ as Efetuada and does not block initialization.
            mensagensST3.Add(63, "Já foi emitida a Redução Z de hoje");
            mensagensST3.Add(64, "FORMA DE PAGAMENTO ABERTA");
            mensagensST3.Add(65, "AGUARDANDO PRIMEIRO PROPRIETÁRIO");
            // Also marks SituacaoReducaoZ as Pendente and does not block initialization.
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
            // Contains "redução" but not "redução z", so the Replace leaves "Redução não permitida
            // em intervenção técnica" as lowered.
            mensagensST3.Add(88, "REDUÇÃO NÃO PERMITIDA EM INTERVENÇÃO TÉCNICA");
            // "RZ" becomes "rz" after normalisation. Only the spelled-out form is restored.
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
            // Same text as key 103. Duplicate texts are allowed; only duplicate keys would make
            // Add throw.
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
            // The escaped quotes stay in the text, and the word between them is lowered, so the
            // message ends in "diferente de \"tarifa\"".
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
            mensagensST3.Add(213, "CRC DO CLICHE GRÁFICO DIFERENTE DO INFORMADO");
            mensagensST3.Add(214, "INTERVALO INVÁLIDO");
            // Highest key. Raising the ST3 range means adding entries after this one.
            mensagensST3.Add(215, "USUÁRIO JÁ PROGRAMADO");
        }

        #endregion
    }
}
