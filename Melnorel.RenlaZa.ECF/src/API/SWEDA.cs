/*
 * Wraps the fiscal printer driver Convecf.dll in static P/Invoke declarations and turns its int
 * results and status bytes into RetornoECF objects. AnalisarRetornoECF takes the int an ECF_ call
 * returns and maps known codes to messages. For a return of 1 with indicators enabled, it reads
 * ACK, ST1, ST2 and ST3 through ECF_RetornoImpressoraMFD and passes them to
 * AnalisarIndicadoresRetornoECF. VerificarEstadoImpressora follows the same route but analyses the
 * bytes returned by its own status query. Both analysis paths write the static retornoECF field
 * and read the lazily built mensagensST3 table, so every caller in the process shares that state.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Melnorel.RenlaZa.ECF.API
{
    /// <summary>
    /// Every member is static, so an instance carries no state of its own; the result field and the
    /// ST3 table are shared by all code that uses the class, across threads as well.
    /// </summary>
    public class SWEDA
    {
        /// <summary>
        /// This is shared by every analysis call. Each call assigns a new object here, and that
        /// same object is returned to the caller.
        /// </summary>
        private static RetornoECF retornoECF;
        /// <summary>
        /// This is filled on first use by carregarMensagensST3 and keyed by the ST3 code.
        /// </summary>
        private static Dictionary<int, string> mensagensST3;

        #region [ " Descrição de todas as funções " ]

        /// <summary>
        /// The driver entry points return an int code. In this class, 1 is success and other values
        /// are decoded by AnalisarRetornoECF. The VBByRefStr parameters pass strings the driver
        /// writes back, so callers should pre-size them.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_AlteraSimboloMoeda(string SimbMoeda);

        /// <summary>
        /// With VBByRefStr the managed string is passed as a by-reference ANSI buffer of its
        /// current length, and the driver's text is copied back into the caller's string after the
        /// call, so the length passed in bounds what can come back.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_NumeroCaixa([MarshalAs(UnmanagedType.VBByRefStr)]ref string NumeroCaixa);

        /// <summary>
        /// Same single output-string pattern as ECF_NumeroCaixa: NumeroUsuario is both the buffer
        /// sent and the text received.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_NumeroSubstituicoesProprietario([MarshalAs(UnmanagedType.VBByRefStr)]ref string NumeroUsuario);

        /// <summary>
        /// Aliq is sent as text, while ICMS_ISS is a plain int passed by value and never written
        /// back.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_ProgramaAliquota(string Aliq, int ICMS_ISS);

        /// <summary>
        /// Indice is an int by value and Totaliz an input-only string, marshalled as ANSI text
        /// under the default DllImport settings.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_NomeiaTotalizadorNaoSujeitoIcms(int Indice, string Totaliz);

        /// <summary>
        /// Takes no arguments, so the returned int is its only feedback.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_ProgramaHorarioVerao();

        /// <summary>
        /// verao has no MarshalAs attribute, so it travels one way only; anything the driver writes
        /// to it is not seen by the caller.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_CfgHorarioVerao(string verao);

        /// <summary>
        /// This fills ACK and ST1 to ST3 in place. VerificarEstadoImpressora analyses these values
        /// instead of reading them again.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_VerificaEstadoImpressoraMFD(ref int ACK, ref int ST1, ref int ST2, ref int ST3);

        /// <summary>
        /// Unlike ECF_CfgHorarioVerao, Verao is by reference here, so the driver's answer comes
        /// back in the caller's string.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_VerificaHorarioVerao([MarshalAs(UnmanagedType.VBByRefStr)]ref string Verao);

        /// <summary>
        /// Data, Hora and Verao are all input strings; nothing here converts DateTime values, so
        /// the caller supplies the text form.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_ProgramarRelogio(string Data, string Hora, string Verao);

        /// <summary>
        /// Two output strings are filled in one call, and each must be pre-sized on its own,
        /// because every VBByRefStr buffer takes the length of its own string.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_DataHoraImpressora([MarshalAs(UnmanagedType.VBByRefStr)]ref string Data, [MarshalAs(UnmanagedType.VBByRefStr)]ref string Hora);

        /// <summary>
        /// Three output strings in a single call; each is copied back separately after the driver
        /// returns.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_DataHoraGravacaoUsuarioSWBasicoMFAdicional([MarshalAs(UnmanagedType.VBByRefStr)]ref string DataUsuario, [MarshalAs(UnmanagedType.VBByRefStr)]ref string DataSoftware, [MarshalAs(UnmanagedType.VBByRefStr)]ref string Adicional);

        /// <summary>
        /// The totalisers come back as one string rather than as separate values.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_VerificaTotalizadoresNaoFiscaisMFD([MarshalAs(UnmanagedType.VBByRefStr)]ref string Totalizadores);

        [DllImport("Convecf.dll")] public static extern int ECF_VerificaTotalizadoresParciaisMFD([MarshalAs(UnmanagedType.VBByRefStr)]ref string Totalizadores);

        [DllImport("Convecf.dll")] public static extern int ECF_VerificaIndiceAliquotasIss([MarshalAs(UnmanagedType.VBByRefStr)]ref string Indices);

        /// <summary>
        /// CooInicio and CooFim are both written back as text, not as ints.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_InicioFimCOOsMFD([MarshalAs(UnmanagedType.VBByRefStr)]ref string CooInicio, [MarshalAs(UnmanagedType.VBByRefStr)]ref string CooFim);

        [DllImport("Convecf.dll")] public static extern int ECF_DataHoraUltimoDocumentoMFD([MarshalAs(UnmanagedType.VBByRefStr)]ref string DataHoraUltimoDocumentoMFD);

        /// <summary>
        /// ECF_ProgramaArredondamento and ECF_ProgramaTruncamento take no arguments; only their
        /// returned int reports the outcome.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_ProgramaArredondamento();

        [DllImport("Convecf.dll")] public static extern int ECF_ProgramaTruncamento();

        /// <summary>
        /// The four ECF_ApagaTabela entry points take no arguments; their int result can be decoded
        /// by AnalisarRetornoECF like any other.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_ApagaTabelaNomesRelatoriosGerenciais();

        [DllImport("Convecf.dll")] public static extern int ECF_ApagaTabelaAliquotas();

        [DllImport("Convecf.dll")] public static extern int ECF_ApagaTabelaNomesFormasdePagamento();

        [DllImport("Convecf.dll")] public static extern int ECF_ApagaTabelaNomesNaoFiscais();

        /// <summary>
        /// oper is an input string; nothing is written back.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_ProgramaOperador(string oper);

        /// <summary>
        /// indice is declared as a string, not an int, so its text form is what the driver
        /// receives.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_RetornaIndiceComprovanteNaoFiscal(string indice);

        /// <summary>
        /// The ECF_Registry_ entry points take input strings only; ECF_RetornaPath is the
        /// declaration in this group that writes a path back.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_Registry_PathMFD(string Caminho);

        [DllImport("Convecf.dll")] public static extern int ECF_Registry_Path(string caminho);

        [DllImport("Convecf.dll")] public static extern int ECF_Registry_AplMensagem1(string mensagem);

        [DllImport("Convecf.dll")] public static extern int ECF_Registry_AplMensagem2(string mensagem);

        /// <summary>
        /// RetorCaminho is written back through a buffer sized from the string passed in, so its
        /// length must cover the whole path.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_RetornaPath([MarshalAs(UnmanagedType.VBByRefStr)]ref string RetorCaminho);

        [DllImport("Convecf.dll")] public static extern int ECF_Registry_Default();

        [DllImport("Convecf.dll")] public static extern int ECF_Registry_Verao(string verao);

        /// <summary>
        /// meio is an int passed by value and pathtrabalho an input string; the returned int is the
        /// only result.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_AbreConnectC(int meio, string pathtrabalho);

        [DllImport("Convecf.dll")] public static extern int ECF_AbreCupom(string CGC_CPF);

        /// <summary>
        /// ECF_AbreCupomMFD extends ECF_AbreCupom with NOME and ENDERECO; all three are input-only
        /// strings.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_AbreCupomMFD(string CGC_CPF, string NOME, string ENDERECO);

        /// <summary>
        /// Every code, amount, quantity and discount is passed as text; CasasDecimais is the only
        /// int parameter.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_VendeItem(string Codigo, string Descricao, string Aliquota, string TipoQuantidade, string Quantidade, int CasasDecimais, string ValorUnitario, string TipoDesconto, string Desconto);

        /// <summary>
        /// This signature has no TipoQuantidade or CasasDecimais, unlike ECF_VendeItem; the
        /// remaining values are still strings.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_VendeItemTresDecimais(string Codigo, string Descricao, string Aliquota, string Quantidade, string ValorUnitario, string TipoDesconto, string Desconto);

        /// <summary>
        /// ValorUnitario comes before Quantidade here, the reverse of ECF_VendeItem, so positional
        /// arguments cannot be carried over between the two calls unchanged.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_VendeItemDepartamento(string Codigo, string Descricao, string Aliquota, string ValorUnitario, string Quantidade, string Acrescimo, string Desconto, string IndiceDepartamento, string UnidadeMedida);

        [DllImport("Convecf.dll")] public static extern int ECF_CancelaItemAnterior();

        /// <summary>
        /// NumeroItem is a string even though it holds an item number.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_CancelaItemGenerico(string NumeroItem);

        [DllImport("Convecf.dll")] public static extern int ECF_CancelaCupom();

        /// <summary>
        /// Takes the same three identification strings, in the same order, as ECF_AbreCupomMFD.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_CancelaCupomMFD(string CGC_CPF, string NOME, string ENDERECO);

        [DllImport("Convecf.dll")] public static extern int ECF_CancelaRecebimentoNaoFiscalMFD(string CNPJ_CPF, string Nome, string Endereco);

        [DllImport("Convecf.dll")] public static extern int ECF_FechaCupomResumido(string FormaPagamento, string Mensagem);

        /// <summary>
        /// Four input strings, with Parcelas also passed as text; no value is written back.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_EfetuaFormaPagamentoMFD(string FormaPag, string ValorFPag, string Parcelas, string NomeFPag);

        /// <summary>
        /// Takes parameters with the same names as those spread over ECF_IniciaFechamentoCupom,
        /// ECF_EfetuaFormaPagamento and ECF_TerminaFechamentoCupom, plus ValorPago, all in one
        /// call.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_FechaCupom(string FormaPagamento, string AcrescimoDesconto, string TipoAcrescimoDesconto, string ValorAcrescimoDesconto, string ValorPago, string Mensagem);

        [DllImport("Convecf.dll")] public static extern int ECF_IniciaFechamentoCupom(string AcrescimoDesconto, string TipoAcrescimoDesconto, string ValorAcrescimoDesconto);

        [DllImport("Convecf.dll")] public static extern int ECF_IniciaFechamentoRecebimentoNaoFiscalMFD(string TipoOperacao, string TipoAcrDesc, string ValorAcres, string ValorDesc);

        [DllImport("Convecf.dll")] public static extern int ECF_EfetuaFormaPagamento(string FormaPagamento, string ValorFormaPagamento);

        /// <summary>
        /// Compared with ECF_EfetuaFormaPagamento, this signature only adds a trailing Descricao
        /// string.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_EfetuaFormaPagamentoDescricaoForma(string FormaPagamento, string ValorFormaPagamento, string Descricao);

        [DllImport("Convecf.dll")] public static extern int ECF_TerminaFechamentoCupom(string Mensagem);

        /// <summary>
        /// Valor is text, so the amount is sent in whatever string form the caller builds.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_Sangria(string Valor);

        [DllImport("Convecf.dll")] public static extern int ECF_RetornaRegistradoresNaoFiscais([MarshalAs(UnmanagedType.VBByRefStr)]ref string RegistradosNaoFiscais);

        /// <summary>
        /// Both CooInicial and CooAtual are returned, whereas ECF_RetornaCOO below fills a single
        /// buffer.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_COO([MarshalAs(UnmanagedType.VBByRefStr)]ref string CooInicial, [MarshalAs(UnmanagedType.VBByRefStr)]ref string CooAtual);

        [DllImport("Convecf.dll")] public static extern int ECF_EstornoFormasPagamento(string FormaOrigem, string FormaDestino, string Valor);

        [DllImport("Convecf.dll")] public static extern int ECF_AumentaDescricaoItem(string Descricao);

        [DllImport("Convecf.dll")] public static extern int ECF_UsaUnidadeMedida(string UnidadeMedida);

        /// <summary>
        /// The library name is in upper case here; Windows resolves file names without regard to
        /// case, so it loads the same DLL as the Convecf.dll declarations.
        /// </summary>
        [DllImport("CONVECF.DLL")] public static extern int ECF_RetornaCOO([MarshalAs(UnmanagedType.VBByRefStr)]ref string Ret);

        [DllImport("CONVECF.DLL")] public static extern int ECF_ZAUTO();

        [DllImport("CONVECF.DLL")] public static extern int ECF_FechamentoDoDia();

        [DllImport("Convecf.dll")] public static extern int ECF_FechaPortaSerial();

        /// <summary>
        /// ECF_AbrePortaSerial and ECF_FechaPortaSerial take no port parameters;
        /// ECF_RetornaPortaVelocidade is the declaration here that reports a port and speed.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_AbrePortaSerial();

        /// <summary>
        /// This overload and the next bind the same export; C# chooses between them by whether ST3
        /// is supplied. The analysis methods here use ECF_RetornoImpressoraMFD instead.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_RetornoImpressora(ref int ACK, ref int ST1, ref int ST2);

        [DllImport("Convecf.dll")] public static extern int ECF_RetornoImpressora(ref int ACK, ref int ST1, ref int ST2, ref int ST3);

        /// <summary>
        /// ECF_FlagsFiscais returns the flags as one int through a ref parameter, while
        /// ECF_FlagsFiscaisStr returns them as text.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_FlagsFiscais(ref int FlagFis);

        [DllImport("Convecf.dll")] public static extern int ECF_FlagsFiscaisStr([MarshalAs(UnmanagedType.VBByRefStr)]ref string Flags);

        /// <summary>
        /// Four output strings are filled in one call, and each needs its own pre-sized buffer.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_UltimoDocumento([MarshalAs(UnmanagedType.VBByRefStr)]ref string Modo, [MarshalAs(UnmanagedType.VBByRefStr)]ref string Doc, [MarshalAs(UnmanagedType.VBByRefStr)]ref string Fase, [MarshalAs(UnmanagedType.VBByRefStr)]ref string COO);

        /// <summary>
        /// All five parameters are strings, including Mostra, so even a flag is passed as text.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_CapturaDocumentos(string TipoDownload, string COOInicial, string COOFinal, string ArquivoDestino, string Mostra);

        [DllImport("Convecf.dll")] public static extern int ECF_DownloadMF(string Arquivo);

        /// <summary>
        /// Five input strings; the range bounds are sent as text, not as numbers or dates.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_DownloadMFD(string Arquivo, string TipoDownload, string ParametroInicial, string ParametroFinal, string UsuarioECF);

        /// <summary>
        /// zPendente is written back by reference, separately from the returned int.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_VerificaZPendente([MarshalAs(UnmanagedType.VBByRefStr)]ref string zPendente);

        [DllImport("Convecf.dll")] public static extern int ECF_Suprimento(string Valor, string FormaPag);

        [DllImport("Convecf.dll")] public static extern int ECF_ReducoesRestantesMFD([MarshalAs(UnmanagedType.VBByRefStr)]ref string NumeroReducoesRestantes);

        /// <summary>
        /// Data and Hora are input strings. ST3 codes 63 and 66, decoded in
        /// AnalisarIndicadoresRetornoECF, are the only values that set SituacaoReducaoZ.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_ReducaoZ(string Data, string Hora);

        /// <summary>
        /// PathTxt and PathBin are passed as names for the driver to use, not as buffers to read
        /// back.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_ReproduzirMemoriaFiscalMFD(string Tipo, string FxaInicial, string FxaFinal, string PathTxt, string PathBin);

        [DllImport("Convecf.dll")] public static extern int ECF_LeituraX();

        [DllImport("Convecf.dll")] public static extern int ECF_LeituraXSerial();

        [DllImport("Convecf.dll")] public static extern int ECF_ImprimeConfiguracoesImpressora();

        /// <summary>
        /// Reports only through its int; passed to AnalisarRetornoECF, a 0 becomes "Erro de
        /// comunicação com o ECF" and a 1 a success.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_VerificaImpressoraLigada();

        [DllImport("Convecf.dll")] public static extern int ECF_VerificaModeloEcf();

        [DllImport("CONVECF.DLL")] public static extern int ECF_LeituraMemoriaFiscalData(string ZDataInicial, string ZDataFinal);

        [DllImport("CONVECF.DLL")] public static extern int ECF_LeituraMemoriaFiscalDataMFD(string DataInicial, string DataFinal, string Simples);

        /// <summary>
        /// The LeituraMemoriaFiscal declarations pair a start and an end value as strings, either
        /// by date or by reduction counter; the MFD forms add a third string, Simples or Flag.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_LeituraMemoriaFiscalReducao(string ZCRZInicial, string ZCRZFinal);

        [DllImport("Convecf.dll")] public static extern int ECF_LeituraMemoriaFiscalReducaoMFD(string ZCRZInicial, string ZCRZFinal, string Simples);

        [DllImport("Convecf.dll")] public static extern int ECF_ProgramaFormaPagamentoMFD(string FormaPagto, string OperacaoTef);

        [DllImport("Convecf.dll")] public static extern int ECF_NomeiaRelatorioGerencialMFD(string Indice, string Descricao);

        [DllImport("Convecf.dll")] public static extern int ECF_CupomAdicionalMFD();

        [DllImport("Convecf.dll")] public static extern int ECF_LeituraMemoriaFiscalSerialDataMFD(string DataIni, string DataFim, string Flag);

        [DllImport("Convecf.dll")] public static extern int ECF_LeituraMemoriaFiscalSerialData(string ZDataInicial, string ZDataFinal);

        [DllImport("Convecf.dll")] public static extern int ECF_LeituraMemoriaFiscalSerialReducao(string RZInicial, string RZFinal);

        [DllImport("Convecf.dll")] public static extern int ECF_LeituraMemoriaFiscalSerialReducaoMFD(string RZInicial, string RZFinal, string Simples);

        /// <summary>
        /// Each of these reads one identifying value back into a VBByRefStr buffer that has to be
        /// long enough for it.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_NumeroSerieMFD([MarshalAs(UnmanagedType.VBByRefStr)]ref string NumeroSerie);

        [DllImport("Convecf.dll")] public static extern int ECF_VersaoFirmware([MarshalAs(UnmanagedType.VBByRefStr)]ref string VersaoFirmware);

        [DllImport("Convecf.dll")] public static extern int ECF_VersaoFirmwareMFD([MarshalAs(UnmanagedType.VBByRefStr)]ref string VersaoFirmware);

        [DllImport("Convecf.dll")] public static extern int ECF_LerAliquotasComIndice([MarshalAs(UnmanagedType.VBByRefStr)]ref string Aliquotas);

        /// <summary>
        /// Marca, Modelo and Tipo are three separate buffers, each sized by its own string.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_MarcaModeloTipoImpressoraMFD([MarshalAs(UnmanagedType.VBByRefStr)]ref string Marca, [MarshalAs(UnmanagedType.VBByRefStr)]ref string Modelo, [MarshalAs(UnmanagedType.VBByRefStr)]ref string Tipo);

        [DllImport("Convecf.dll")] public static extern int ECF_CNPJMFD([MarshalAs(UnmanagedType.VBByRefStr)]ref string Cnpj);

        [DllImport("Convecf.dll")] public static extern int ECF_InscricaoEstadualMFD([MarshalAs(UnmanagedType.VBByRefStr)]ref string InscricaoEstadual);

        [DllImport("Convecf.dll")] public static extern int ECF_InscricaoMunicipalMFD([MarshalAs(UnmanagedType.VBByRefStr)]ref string InscricaoMunicipal);

        [DllImport("Convecf.dll")] public static extern int ECF_NumeroLoja([MarshalAs(UnmanagedType.VBByRefStr)]ref string NumeroLoja);

        /// <summary>
        /// The Tipo60 entry points take no arguments and report only through their int result.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_RegistrosTipo60();

        [DllImport("Convecf.dll")] public static extern int ECF_RelatorioTipo60Mestre();

        [DllImport("Convecf.dll")] public static extern int ECF_RelatorioTipo60Analitico();

        [DllImport("Convecf.dll")] public static extern int ECF_RelatorioTipo60AnaliticoMFD();

        /// <summary>
        /// Thirteen input strings matched by position; every field, including CEP and Telefone, is
        /// text, so the argument order must follow this list exactly.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_RelatorioSintegraMFD(string Arquivo, string MesInic, string AnoInic, string Razao, string Endereco, string Numero, string Complemento, string Bairro, string Cidade, string CEP, string Telefone, string Fax, string Contato);

        [DllImport("Convecf.dll")] public static extern int ECF_DataHoraReducao([MarshalAs(UnmanagedType.VBByRefStr)]ref string Data, [MarshalAs(UnmanagedType.VBByRefStr)]ref string Hora);

        [DllImport("Convecf.dll")] public static extern int ECF_VersaoDll([MarshalAs(UnmanagedType.VBByRefStr)]ref string Versao);

        [DllImport("Convecf.dll")] public static extern int ECF_AcionaGaveta();

        /// <summary>
        /// Returns the drawer state as text in a by-reference buffer, in contrast to the out int of
        /// ECF_VerificaEstadoGaveta.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_VerificaEstadoGavetaStr([MarshalAs(UnmanagedType.VBByRefStr)]ref string EstadoGav);

        /// <summary>
        /// The counters in this group come back as text in by-reference buffers, not as ints.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_ContadorCupomFiscalMFD([MarshalAs(UnmanagedType.VBByRefStr)]ref string CuponsEmitidos);

        [DllImport("Convecf.dll")] public static extern int ECF_ContadorComprovantesCreditoMFD([MarshalAs(UnmanagedType.VBByRefStr)]ref string Comprovantes);

        [DllImport("Convecf.dll")] public static extern int ECF_ContadorRelatoriosGerenciaisMFD([MarshalAs(UnmanagedType.VBByRefStr)]ref string CRG);

        [DllImport("Convecf.dll")] public static extern int ECF_CupomAberto([MarshalAs(UnmanagedType.VBByRefStr)]ref string Status);

        [DllImport("Convecf.dll")] public static extern int ECF_NumeroCuponsCancelados([MarshalAs(UnmanagedType.VBByRefStr)]ref string NumeroCancelamentos);

        [DllImport("Convecf.dll")] public static extern int ECF_NumeroOperacoesNaoFiscais([MarshalAs(UnmanagedType.VBByRefStr)]ref string NumeroOperacoes);

        /// <summary>
        /// crz receives the value by reference; the returned int only reports whether the call
        /// worked.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_NumeroReducoes([MarshalAs(UnmanagedType.VBByRefStr)]ref string crz);

        [DllImport("Convecf.dll")] public static extern int ECF_NumeroIntervencoes([MarshalAs(UnmanagedType.VBByRefStr)]ref string NumeroIntervencoes);

        [DllImport("Convecf.dll")] public static extern int ECF_ContadoresTotalizadoresNaoFiscais([MarshalAs(UnmanagedType.VBByRefStr)]ref string Contadores);

        [DllImport("Convecf.dll")] public static extern int ECF_GrandeTotal([MarshalAs(UnmanagedType.VBByRefStr)]ref string GrandeTotal);

        [DllImport("Convecf.dll")] public static extern int ECF_MinutosLigada([MarshalAs(UnmanagedType.VBByRefStr)]ref string Minutos);

        [DllImport("Convecf.dll")] public static extern int ECF_DataMovimento([MarshalAs(UnmanagedType.VBByRefStr)]ref string Data);

        [DllImport("Convecf.dll")] public static extern int ECF_DataMovimentoUltimaReducaoMFD([MarshalAs(UnmanagedType.VBByRefStr)]ref string DataMovimentoUltimaRZ);

        [DllImport("Convecf.dll")] public static extern int ECF_DadosUltimaReducao([MarshalAs(UnmanagedType.VBByRefStr)]ref string DadosUltimaReducao);

        [DllImport("Convecf.dll")] public static extern int ECF_DadosUltimaReducaoMFD([MarshalAs(UnmanagedType.VBByRefStr)]ref string DadosUltimaReducao);

        /// <summary>
        /// subTotal is returned as text in the pre-sized buffer.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_SubTotal([MarshalAs(UnmanagedType.VBByRefStr)]ref string subTotal);

        [DllImport("Convecf.dll")] public static extern int ECF_SubTotalizaRecebimentoMFD();

        /// <summary>
        /// This is declared with an out parameter, while the Str variant takes a plain string. Only
        /// this form returns the drawer state as a number.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_VerificaEstadoGaveta(out int EstadoGav);

        [DllImport("Convecf.dll")] public static extern int ECF_VerificaRecebimentoNaoFiscalMFD([MarshalAs(UnmanagedType.VBByRefStr)]ref string Recebimento);

        [DllImport("Convecf.dll")] public static extern int ECF_VerificaRelatorioGerencialMFD([MarshalAs(UnmanagedType.VBByRefStr)]ref string Relatorios);

        [DllImport("Convecf.dll")] public static extern int ECF_VerificaRelatorioGerencialProgMFD([MarshalAs(UnmanagedType.VBByRefStr)]ref string Relatorios);

        /// <summary>
        /// FormasPgto receives all payment forms in one string.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_VerificaFormasPagamentoMFD([MarshalAs(UnmanagedType.VBByRefStr)]ref string FormasPgto);

        [DllImport("Convecf.dll")] public static extern int ECF_MapaResumoMFD();

        [DllImport("Convecf.dll")] public static extern int ECF_MapaResumo();

        /// <summary>
        /// NumeroCupom is written back by reference as text.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_NumeroCupom([MarshalAs(UnmanagedType.VBByRefStr)]ref string NumeroCupom);

        /// <summary>
        /// ValorTroco is returned as text, not as a decimal.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_RetornaTroco([MarshalAs(UnmanagedType.VBByRefStr)]ref string ValorTroco);

        [DllImport("Convecf.dll")] public static extern int ECF_RetornaTipoEcf([MarshalAs(UnmanagedType.VBByRefStr)]ref string Tipo);

        [DllImport("Convecf.dll")] public static extern int ECF_StatusRelatorioGerencial([MarshalAs(UnmanagedType.VBByRefStr)]ref string Status);

        [DllImport("Convecf.dll")] public static extern int ECF_StatusEstendidoMFD(int iStatus);

        /// <summary>
        /// The Status functions in this group each fill one by-reference string.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_StatusCupomFiscal([MarshalAs(UnmanagedType.VBByRefStr)]ref string Status);

        [DllImport("Convecf.dll")] public static extern int ECF_StatusComprovanteNaoFiscalNaoVinculado([MarshalAs(UnmanagedType.VBByRefStr)]ref string Status);

        [DllImport("Convecf.dll")] public static extern int ECF_StatusComprovanteNaoFiscalVinculado([MarshalAs(UnmanagedType.VBByRefStr)]ref string Status);

        [DllImport("Convecf.dll")] public static extern int ECF_IniciaModoTEF();

        [DllImport("Convecf.dll")] public static extern int ECF_AbreComprovanteNaoFiscalVinculado(string FormaPag, string Valor, string NumeroCupom);

        /// <summary>
        /// The MFD form adds CNPJ, Nome and Endereco after the same three leading parameters as
        /// ECF_AbreComprovanteNaoFiscalVinculado.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_AbreComprovanteNaoFiscalVinculadoMFD(string FormaPag, string Valor, string NumeroCupom, string CNPJ, string Nome, string Endereco);

        [DllImport("Convecf.dll")] public static extern int ECF_UsaComprovanteNaoFiscalVinculadoTEF(string Texto);

        [DllImport("Convecf.dll")] public static extern int ECF_UsaComprovanteNaoFiscalVinculado(string Texto);

        [DllImport("Convecf.dll")] public static extern int ECF_FechaComprovanteNaoFiscalVinculado();

        [DllImport("Convecf.dll")] public static extern int ECF_FinalizaModoTEF();

        [DllImport("Convecf.dll")] public static extern int ECF_SegundaViaNaoFiscalVinculadoMFD();

        [DllImport("Convecf.dll")] public static extern int ECF_ReimpressaoNaoFiscalVinculadoMFD();

        [DllImport("Convecf.dll")] public static extern int ECF_EstornoNaoFiscalVinculadoMFD(string CGC, string Nome, string Endereco);

        /// <summary>
        /// Adds a valor string to the three parameters of ECF_TEF_ImprimirResposta; Travar is text
        /// in both.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_TEF_ImprimirRespostaCartao(string path, string MeioPag, string Travar, string valor);

        [DllImport("Convecf.dll")] public static extern int ECF_TEF_ImprimirResposta(string path, string MeioPag, string Travar);

        [DllImport("Convecf.dll")] public static extern int ECF_TEF_FechaRelatorio();

        /// <summary>
        /// Tempo and Travar are strings, not numbers or booleans.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_TEF_EsperarArquivo(string path, string Tempo, string Travar);

        [DllImport("Convecf.dll")] public static extern int ECF_RelatorioGerencialTEF(string Texto);

        [DllImport("Convecf.dll")] public static extern int ECF_UsaRelatorioGerencialMFDTEF(string Texto);

        /// <summary>
        /// iFlag is an int passed by value.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_AtivaDesativaCorteProximoMFD(int iFlag);

        /// <summary>
        /// Guilhotina, Velocidade, Modo and Beep are all input strings.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_ConfigurarECF(string Guilhotina, string Velocidade, string Modo, string Beep);

        [DllImport("Convecf.dll")] public static extern int ECF_RecebimentoNaoFiscal(string IndiceTot, string Valor, string MeioPagamento);

        [DllImport("Convecf.dll")] public static extern int ECF_ProgramarLeiauteCheque(string NumBanco, string LeiauteBanco);

        [DllImport("Convecf.dll")] public static extern int ECF_ProgramaMoedaSingular(string MoedaSingular);

        [DllImport("Convecf.dll")] public static extern int ECF_ProgramaMoedaPlural(string MoedaPlural);

        [DllImport("Convecf.dll")] public static extern int ECF_VerificaStatusChequeStr(string VerificaStatusCheque);

        /// <summary>
        /// Porta and Velocidade are both written back, each into its own buffer.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_RetornaPortaVelocidade([MarshalAs(UnmanagedType.VBByRefStr)]ref string Porta, [MarshalAs(UnmanagedType.VBByRefStr)]ref string Velocidade);

        /// <summary>
        /// The out parameter receives the cheque status as a number, and the Str variant takes it
        /// as text.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_VerificaStatusCheque(out int StatusCheque);

        /// <summary>
        /// Six input strings: Banco, Valor, Nominal, Cidade, Data and Mensagem, passed in this
        /// order.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_ImprimeCheque(string Banco, string Valor, string Nominal, string Cidade, string Data, string Mensagem);

        [DllImport("Convecf.dll")] public static extern int ECF_ImprimeCopiaCheque();

        [DllImport("Convecf.dll")] public static extern int ECF_IncluiCidadeFavorecido(string Cidade, string Nominal);

        /// <summary>
        /// The non-fiscal receipt declarations up to ECF_TotalizaRecebimentoMFD take input strings
        /// only, or no arguments at all.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_AbreRecebimentoNaoFiscalMFD(string CGC, string Nome, string Endereco);

        [DllImport("Convecf.dll")] public static extern int ECF_EfetuaRecebimentoNaoFiscalMFD(string IndiceTotal, string ValorReceb);

        [DllImport("Convecf.dll")] public static extern int ECF_FechaRecebimentoNaoFiscalMFD(string Mensagem);

        [DllImport("Convecf.dll")] public static extern int ECF_AbreRecebimentoNaoFiscal(string indice, string tipoacredesc, string tipovalor, string acredesci, string receb, string texto);

        [DllImport("Convecf.dll")] public static extern int ECF_EfetuaFormaPagamentoNaoFiscal(string FormaPagam, string ValorFormaPagam);

        [DllImport("Convecf.dll")] public static extern int ECF_TotalizaRecebimentoMFD();

        [DllImport("Convecf.dll")] public static extern int ECF_AbreRelatorioGerencial();

        /// <summary>
        /// Relatorio selects the report as text; ECF_AbreRelatorioGerencial above takes no
        /// argument.
        /// </summary>
        [DllImport("Convecf.dll")] public static extern int ECF_AbreRelatorioGerencialMFD(string Relatorio);

        [DllImport("Convecf.dll")] public static extern int ECF_EnviarTextoCNF(string Texto);

        [DllImport("Convecf.dll")] public static extern int ECF_RelatorioGerencial(string Texto);

        [DllImport("Convecf.dll")] public static extern int ECF_UsaRelatorioGerencialMFD(string Texto);

        [DllImport("Convecf.dll")] public static extern int ECF_FechaRelatorioGerencial();

        /// <summary>
        /// This is the status read used by AnalisarRetornoECF and Analisa. It fills four ints by
        /// reference, which both methods set to 0 before the call.
        /// </summary>
        [DllImport("CONVECF.DLL")] public static extern int ECF_RetornoImpressoraMFD(ref int ACK, ref int ST1, ref int ST2, ref int ST3);
        #endregion

        /// <summary>
        /// Analisa o retorno da Impressora SWEDA
        /// </summary>
        /// <param name="respostaECF">Id retorno do Comando executado pela Impressora</param>
        public static RetornoECF AnalisarRetornoECF(int respostaECF)
        {
            // This overload always analyses the status indicators after a return of 1.
            return AnalisarRetornoECF(respostaECF, true);
        }

        /// <summary>
        /// With analisarIndicadores false, or on any non-1 return, the result is built from the
        /// return code alone and the printer is not queried. Only a return of 1 with indicators
        /// enabled reads ACK/ST1/ST2/ST3 and re-derives success from them.
        /// </summary>
        public static RetornoECF AnalisarRetornoECF(int respostaECF, bool analisarIndicadores)
        {
            // Stays empty only for a return of 1; every other case sets it, and it then becomes
            // both Mensagem and the tail of RetornoDetalhadoECF.
            string mensagemAuxiliar = string.Empty;
            // The result is stored in the shared static field, so it is replaced on every call.
            retornoECF = new RetornoECF();
            // Error is the default type; only the code-only path below can change it to Sucesso.
            retornoECF.TipoMensagem = TiposMensagemRetornoECF.Erro;
            // Starts false so that every case except 1 reports failure without having to clear
            // anything.
            retornoECF.SucessoComando = false;

            // Only 1 counts as success. Zero is a communication error, and the listed negative
            // values have fixed messages. Any other value, including other positive numbers, falls
            // to "unknown error" with the code appended.
            switch (respostaECF)
            {
                #region [ " Respostas ECF " ]
                // Each listed negative code has a fixed message. For example, -30 gives Mensagem
                // "Função não compatível com a impressora." and RetornoDetalhadoECF ending in
                // "Erro -30: " followed by that text.
                case -30:
                    mensagemAuxiliar = "Função não compatível com a impressora.";
                    break;
                case -27:
                    // The message names the status 6,0,0,0, the ACK of 6 with zero status bytes
                    // that AnalisarIndicadoresRetornoECF treats as a clean result.
                    mensagemAuxiliar = "Status do ECF diferente de 6,0,0,0 (ACK,ST1,ST2 e ST3)";
                    break;
                case -24:
                    mensagemAuxiliar = "Forma de pagamento não programada";
                    break;
                // Tracing AnalisarRetornoECF(0) gives SucessoComando false, TipoMensagem Erro and
                // RetornoDetalhadoECF "\r\n\r\nErro 0: Erro de comunicação com o ECF".
                case 0:
                    mensagemAuxiliar = "Erro de comunicação com o ECF";
                    break;
                // The only success case, and the only one that can lead to the status bytes being
                // read.
                case 1:
                    retornoECF.SucessoComando = true;
                    break;
                case -2:
                    mensagemAuxiliar = "Parâmetro inválido.";
                    break;
                case -11:
                    // The trailing space is kept, so it also ends up at the end of Mensagem and
                    // RetornoDetalhadoECF.
                    mensagemAuxiliar = "Existe um documento aberto ";
                    break;
                case -8:
                    mensagemAuxiliar = "Erro ao criar ou gravar no arquivo RETORNO.TXT.";
                    break;
                case -6:
                    mensagemAuxiliar = "O mês selecionado ainda não está terminado.";
                    break;
                default:
                    // For example, a return of 5 gives "Erro desconhecido! Retorno = 5", so
                    // positive values above 1 also count as failures.
                    mensagemAuxiliar = "Erro desconhecido! Retorno = " + respostaECF.ToString();
                    break;
                    #endregion
            }

            // With respostaECF 1 and analisarIndicadores true, both conditions are false and
            // control moves to the else branch; any failure, or a success without indicators,
            // returns from this block.
            if (!retornoECF.SucessoComando || !analisarIndicadores)//se for erro ou se a chamada desta função não estiver coberta pela funcionalidade dos indicadores de retorno
            {
                // A success arrives here only when analisarIndicadores is false, and then it has
                // an empty message.
                retornoECF.TipoMensagem = retornoECF.SucessoComando ? TiposMensagemRetornoECF.Sucesso : TiposMensagemRetornoECF.Erro;
                // Only failures fill RetornoDetalhadoECF; on success it keeps whatever value a new
                // RetornoECF starts with.
                if (!retornoECF.SucessoComando)
                {
                    // The leading blank lines let callers append this text directly after their
                    // own message.
                    retornoECF.RetornoDetalhadoECF = "\r\n\r\nErro " + respostaECF.ToString() + ": " + mensagemAuxiliar;
                }
                // For a success this assigns the empty string, so Mensagem is explicitly empty
                // rather than left at its default.
                retornoECF.Mensagem = mensagemAuxiliar;
                return retornoECF;
            }
            else //trabalhando com os indicadores de retorno
            {
                // The status bytes start at zero, so if the driver call leaves them unchanged,
                // they read as "no flags set".
                int ACK, ST1, ST2, ST3;
                ACK = ST1 = ST2 = ST3 = 0;
                // The int this driver call returns is ignored; only the four values it fills by
                // reference are used.
                ECF_RetornoImpressoraMFD(ref ACK, ref ST1, ref ST2, ref ST3);
                // The initial return code is passed along only so it appears in the log and the
                // detailed error. Success is decided from the status bytes.
                return AnalisarIndicadoresRetornoECF(respostaECF, ACK, ST1, ST2, ST3);
            }
        }

        /// <summary>
        /// Analisa os indicadores de retorno da Impressora SWEDA
        /// </summary>
        /// <param name="respostaECF">Id retorno do Comando executado pela Impressora</param>
        private static RetornoECF AnalisarIndicadoresRetornoECF(int respostaECF, int ACK, int ST1, int ST2, int ST3)
        {
            // This replaces the shared static result, so each analysis discards the object built
            // by a previous call. The default is an error type with success true; the checks below
            // only ever clear success.
            retornoECF = new RetornoECF();
            // Only the low-paper branch changes this to Alerta; every other path, including a
            // clean 6,0,0,0 status, keeps Erro even while SucessoComando stays true.
            retornoECF.TipoMensagem = TiposMensagemRetornoECF.Erro;
            retornoECF.SucessoComando = true;

            // Holds the formatted ST3 text; ST1 and ST2 messages go straight into Mensagem and do
            // not use it.
            string mensagemAuxiliar = string.Empty;
            // Set only by the end-of-paper branch; being a local, it can be read later by the ST3
            // = 7 test.
            bool impressoraForaPapel = false;// indica que a Impressora está ou estava sem papel

            // This is formatted before ST1 and ST2 are decremented, so it records the bytes
            // exactly as the printer returned them.
            string retornoECFAnalisado = string.Format("Retorno detalhado -> Resp:{0}, ACK:{1}, ST1:{2}, ST2:{3}, ST3:{4}",
                                                           respostaECF, ACK, ST1, ST2, ST3);

            // Any ACK other than 6 marks the command as failed.
            if (ACK != 6)
            {
                // Any later ST1, ST2 or ST3 message replaces this text; with ACK 0 and all other
                // bytes 0, it is what the caller sees.
                retornoECF.Mensagem = "Problemas ao enviar comando";
                retornoECF.SucessoComando = false;
            }

            #region [ " Estado Impressora ST1 " ]
            // Only the highest set bit of ST1 is reported, because the branches are an else-if
            // chain. For example, ST1 = 192 (128 + 64) gives only the end-of-paper message, and
            // the 64 bit is subtracted from nothing and never examined.
            if (ST1 >= 128)
            {
                // SemPapel set here is read by the low-paper condition and by the ST3 = 11 test
                // further down.
                retornoECF.Mensagem = "Fim do papel, troque a bobina";
                retornoECF.SucessoComando = false;
                retornoECF.SemPapel = true;
                impressoraForaPapel = true;
                ST1 -= 128;
            }
            else if (ST1 >= 64)
            {
                // ST1 is reduced first so the test below sees only the lower bits. With ST1 = 64
                // and ST2 = ST3 = 0, ST1 becomes 0, so low paper is reported as a successful
                // alert. With ST1 = 65, ST1 becomes 1, the condition fails, and no message is set.
                ST1 -= 64;
                // The low-paper warning only applies when nothing else is flagged, ACK is 6 and
                // SemPapel is not set. Otherwise SucessoComando keeps whatever value
                // it already has and the message stays empty or earlier.
                if (ACK == 6 && !retornoECF.SemPapel && ST1 == 0 && ST2 == 0 && ST3 == 0)
                {
                    retornoECF.Mensagem = "A impressora está com pouco papel";

                    // Success is set to true explicitly here, although a non-6 ACK would already
                    // have made it false. That case is excluded by the ACK test above.
                    retornoECF.SucessoComando = true;
                    // Alerta is assigned only here, so TipoMensagem lets a caller tell low paper
                    // apart from a clean success.
                    retornoECF.TipoMensagem = TiposMensagemRetornoECF.Alerta;
                    // ErroImpedeInicializacao is written only in this branch, and only to false.
                    retornoECF.ErroImpedeInicializacao = false;
                }
            }
            else if (ST1 >= 32)
            {
                // Example: ST1 = 40 (32 + 8) reports only this clock message; after the
                // subtraction ST1 is 8, and no later branch reads it.
                retornoECF.Mensagem = "Erro no relógio interno do ECF";
                retornoECF.SucessoComando = false;
                ST1 -= 32;
            }
            else if (ST1 >= 16)
            {
                // A negative ST1 matches none of these branches and leaves Mensagem and
                // SucessoComando as they were.
                retornoECF.Mensagem = "Impressora com erro - Desligue e ligue o ECF";
                retornoECF.SucessoComando = false;
                ST1 -= 16;
            }
            else if (ST1 >= 8)
            {
                // ST1 values from 8 to 15 end here, and the remaining lower bits are not reported.
                retornoECF.Mensagem = "Erro no envio do comando - Favor repetir a operação";
                retornoECF.SucessoComando = false;
                ST1 -= 8;
            }
            else if (ST1 >= 4)
            {
                retornoECF.Mensagem = "Comando inexistente";
                retornoECF.SucessoComando = false;
                ST1 -= 4;
            }
            else if (ST1 >= 2)
            {
                // ST1 = 2 or 3 lands here; for 3, the remaining 1 is not reported.
                retornoECF.Mensagem = "Cupom fiscal aberto - Cancele ou termine a venda";
                retornoECF.SucessoComando = false;
                ST1 -= 2;
            }
            else if (ST1 >= 1)
            {
                // Reached only when ST1 is exactly 1 at this point, since the earlier branches
                // cover every value from 2 upward.
                retornoECF.Mensagem = "Paramêtro inválido";
                retornoECF.SucessoComando = false;
                ST1--;
            }
            #endregion

            #region [ " Estado Impressora ST2 " ]
            // ST2 is decoded like ST1, reporting only its highest set bit. Any message set here
            // overwrites the one from ST1, so when both bytes have flags, Mensagem shows the ST2
            // text.
            if (ST2 >= 128)
            {
                // Because ST2 is checked after ST1, this replaces a message such as "Fim do papel,
                // troque a bobina", while SemPapel stays true.
                retornoECF.Mensagem = "Tipo de parâmetro inválido";
                retornoECF.SucessoComando = false;
                ST2 -= 128;
            }
            else if (ST2 >= 64)
            {
                retornoECF.Mensagem = "Memória fiscal lotada";
                retornoECF.SucessoComando = false;
                ST2 -= 64;
            }
            else if (ST2 >= 32)
            {
                retornoECF.Mensagem = "CMOS não volátil";
                retornoECF.SucessoComando = false;
                ST2 -= 32;
            }
            else if (ST2 >= 16)
            {
                // Example: with respostaECF 1, ACK 6, ST1 0, ST2 16 and ST3 0, the result has
                // Mensagem "Alíquota não programada", SucessoComando false and RetornoDetalhadoECF
                // "\r\n\r\nErro 1: Alíquota não programada".
                retornoECF.Mensagem = "Alíquota não programada";
                retornoECF.SucessoComando = false;
                ST2 -= 16;
            }
            else if (ST2 >= 8)
            {
                retornoECF.Mensagem = "Capacidade de alíquotas esgotada";
                retornoECF.SucessoComando = false;
                ST2 -= 8;
            }
            else if (ST2 >= 4)
            {
                retornoECF.Mensagem = "Cancelamento não permitido";
                retornoECF.SucessoComando = false;
                ST2 -= 4;
            }
            else if (ST2 >= 2)
            {
                retornoECF.Mensagem = "CGC/IE do proprietário não programados";
                retornoECF.SucessoComando = false;
                ST2 -= 2;
            }
            else if (ST2 >= 1)
            {
                // Reached only when ST2 is exactly 1 here; zero or negative values set no ST2
                // message.
                retornoECF.Mensagem = "Comando não executado";
                retornoECF.SucessoComando = false;
                ST2--;
            }
            #endregion

            #region [ " Estado Impressora ST3 " ]
            // The ST3 table is built lazily on first use and then kept in the static field for all
            // later calls.
            if (mensagensST3 == null || mensagensST3.Count == 0)
            {
                // Runs only while the table is missing or empty, and replaces the field with a
                // freshly filled dictionary.
                carregarMensagensST3();
            }
            // ST3 is a code, not a bit field. It is looked up whole in the table, so a value of 0
            // adds no detail and leaves the ST1/ST2 message in place.
            if (ST3 > 0)
            {
                // This appends to RetornoDetalhadoECF, but when the command failed, the assignment
                // below replaces the whole field. The ST3 header therefore survives only on
                // success paths.
                retornoECF.RetornoDetalhadoECF += "\r\nDetalhamento ST3:\r\n";

                // Keys 1 to 215 are present; any other positive value, such as 216, takes the
                // unknown branch below.
                if (mensagensST3.ContainsKey(ST3))
                {
                    // The table stores mostly upper-case text. It is shown in sentence case, for
                    // example "IMPRESSORA SEM PAPEL" becomes "Impressora sem papel". The Replace
                    // restores the capital letters of "Redução Z" that ToLower removed.
                    mensagemAuxiliar = mensagensST3[ST3].Substring(0, 1).ToUpper() + mensagensST3[ST3].Substring(1).ToLower();
                    // For key 66, "Existe uma Redução Z pendente" becomes "Existe uma redução z
                    // pendente" after ToLower, and this Replace restores "Existe uma Redução Z
                    // pendente". The parameterless ToUpper and ToLower follow the current culture.
                    mensagemAuxiliar = mensagemAuxiliar.Replace("redução z", "Redução Z");
                }
                else
                {
                    // Example: ST3 = 300 gives "Erro desconhecido! ST3 = 300", and that text
                    // becomes Mensagem unless one of the paper exceptions below applies.
                    mensagemAuxiliar = "Erro desconhecido! ST3 = " + ST3.ToString();
                }

                // When seuloader stays true, the ST3 text overwrites any message from ST1 or ST2.
                // The ST3 text therefore takes priority whenever it is shown.
                bool seuloader = true;//Seu Loader precisa de todos os erros, exceto erro de papel
                // ST3 = 11 with SemPapel already set keeps the earlier message instead of the ST3
                // text.
                if (ST3 == 11 && retornoECF.SemPapel) seuloader = false;//Erro de papel
                // impressoraForaPapel is set when ST1 reports end of paper, and then this test
                // keeps the earlier message.
                if (ST3 == 7 && impressoraForaPapel) seuloader = false;//Erro Documento Fiscal Aberto

                // ST3 = 13 is exposed as a flag separately from the message, so callers can detect
                // the offline state without parsing text.
                if (ST3 == 13) retornoECF.ImpressoraOffLine = true; //Erro Impressora OffLine

                // ST3 never clears SucessoComando, so a status of ACK 6, ST1 0, ST2 0, ST3 66
                // still returns success, with the pending-reduction text in Mensagem.
                if (seuloader) retornoECF.Mensagem = mensagemAuxiliar; //Mensagem que o Seu Loader Exibe

                // The end-of-day state comes only from ST3: 66 means a reduction is pending and 63
                // means today's reduction was already issued. These codes set the state whether or
                // not the command otherwise succeeded.
                if (ST3 == 66)
                {
                    // For every other ST3 value, including 0, SituacaoReducaoZ keeps the value a
                    // new RetornoECF starts with.
                    retornoECF.SituacaoReducaoZ = SituacoesReducaoZ.RzPendente;
                }
                else if (ST3 == 63)
                {
                    retornoECF.SituacaoReducaoZ = SituacoesReducaoZ.RzEmitida;
                }
            }
            #endregion

            // Failures overwrite RetornoDetalhadoECF with the final Mensagem. The log receives the
            // raw Resp/ACK/ST1/ST2/ST3 line built before any byte was reduced.
            if (!retornoECF.SucessoComando)
            {
                // Uses the final Mensagem together with the driver's return code rather than a
                // status byte; respostaECF 1 with ST2 64 gives "\r\n\r\nErro 1: Memória fiscal
                // lotada".
                retornoECF.RetornoDetalhadoECF = "\r\n\r\nErro " + respostaECF.ToString() + ": " + retornoECF.Mensagem;
                // Only failures are logged; a success, even one carrying an ST3 message, writes
                // nothing to the log.
                Util.GerarLog(TiposLog.ECF, retornoECFAnalisado);
            }

            // The same object stays in the static field until the next analysis call replaces it.
            return retornoECF;
        }

        /// <summary>
        /// These are the messages for each ST3 code from 1 to 215. A key appears only once, so
        /// calling this again just rebuilds the same table. Codes outside the range are reported as
        /// unknown by the caller.
        /// </summary>
        private static void carregarMensagensST3()
        {
            // A fresh dictionary is assigned before any Add, so a second run cannot collide with
            // earlier keys; Add throws only on a repeated key within one run.
            mensagensST3 = new Dictionary<int, string>();
            mensagensST3.Add(1, "COMANDO INVÁLIDO");
            mensagensST3.Add(2, "ERRO DESCONHECIDO");
            mensagensST3.Add(3, "NÚMERO DE PARÂMETRO INVÁLIDO");
            mensagensST3.Add(4, "TIPO DE PARÂMETRO INVÁLIDO");
            mensagensST3.Add(5, "TODAS ALÍQUOTAS JÁ PROGRAMADAS");
            mensagensST3.Add(6, "TOTALIZADOR NÃO FISCAL JÁ PROGRAMADO");
            // ST3 = 7 is one of the two codes whose text can be suppressed: it is kept out of
            // Mensagem when ST1 has reported end of paper.
            mensagensST3.Add(7, "CUPOM FISCAL ABERTO");
            mensagensST3.Add(8, "CUPOM FISCAL FECHADO");
            mensagensST3.Add(9, "ECF OCUPADO");
            mensagensST3.Add(10, "IMPRESSORA EM ERRO");
            // ST3 = 11 is shown only if SemPapel was not already set by ST1; otherwise the
            // end-of-paper message remains.
            mensagensST3.Add(11, "IMPRESSORA SEM PAPEL");
            mensagensST3.Add(12, "IMPRESSORA COM CABEÇA LEVANTADA");
            // ST3 = 13 also sets ImpressoraOffLine, beyond the text "Impressora off line" that it
            // produces.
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
            // After case conversion this reads "Comando maior que 7fh (127d)", because only the
            // first character stays upper case.
            mensagensST3.Add(24, "COMANDO MAIOR QUE 7Fh (127d)");
            mensagensST3.Add(25, "CUPOM FISCAL ABERTO E SEM ITEM");
            // Mixed-case entries still go through the conversion; this one comes out unchanged as
            // "Já foi impresso outro documento após o cupom fiscal".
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
            // The Replace also works inside longer text: this entry becomes "Contador de Redução Z
            // inicial inválido".
            mensagensST3.Add(54, "CONTADOR DE REDUÇÃO Z INICIAL INVÁLIDO");
            mensagensST3.Add(55, "CONTADOR DE REDUÇÃO Z FINAL INVÁLIDO");
            mensagensST3.Add(56, "ERRO DE ALOCAÇÃO");
            mensagensST3.Add(57, "DADOS DO RTC INCORRETOS");
            mensagensST3.Add(58, "DATA ANTERIOR AO ÚLTIMO DOCUMENTO EMITIDO");
            mensagensST3.Add(59, "FORA DE INTERVENÇÃO TÉCNICA");
            mensagensST3.Add(60, "EM INTERVENÇÃO TÉCNICA");
            mensagensST3.Add(61, "ERRO NA MEMÓRIA DE TRABALHO");
            mensagensST3.Add(62, "JÁ HOUVE MOVIMENTO NO DIA");
            // ST3 = 63 sets SituacaoReducaoZ to RzEmitida; its text passes through ToLower and the
            // Replace back to "Já foi emitida a Redução Z de hoje".
            mensagensST3.Add(63, "Já foi emitida a Redução Z de hoje");
            mensagensST3.Add(64, "FORMA DE PAGAMENTO ABERTA");
            mensagensST3.Add(65, "AGUARDANDO PRIMEIRO PROPRIETÁRIO");
            // ST3 = 66 sets SituacaoReducaoZ to RzPendente, independently of whether the command
            // succeeded.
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
            // No "redução z" appears here, so the result is simply "Redução não permitida em
            // intervenção técnica".
            mensagensST3.Add(88, "REDUÇÃO NÃO PERMITIDA EM INTERVENÇÃO TÉCNICA");
            // The Replace does not cover "RZ", so this is shown as "Aguardando rz para entrada em
            // intervenção técnica".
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
            // The escaped quotes put literal double quotes around the word, which ToLower turns
            // into "tarifa" in the displayed text.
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
            // 215 is the highest key, and the table has no gaps between 1 and 215.
            mensagensST3.Add(215, "USUÁRIO JÁ PROGRAMADO");
        }

        /// <summary>
        /// Analisa os indicadores de retorno da Impressora SWEDA por STs
        /// </summary>
        public static void Analisa()
        {
            // Zeroed so that values the driver leaves unchanged read as 0 in the exception text.
            int ACK, ST1, ST2, ST3;
            ACK = ST1 = ST2 = ST3 = 0;
            // Reads the status directly, with no command sent first and the driver's returned int
            // ignored.
            ECF_RetornoImpressoraMFD(ref ACK, ref ST1, ref ST2, ref ST3);
            // Always throws and never returns. The message carries only ST3, for example "Retorno
            // do ST3 : 13", with an inner exception whose text is "ECF.NET SWEDA"; ACK, ST1 and
            // ST2 are read but not reported.
            throw new Exception("Retorno do ST3 : " + ST3.ToString(), new Exception("ECF.NET SWEDA"));
        }

        /// <summary>
        /// Realiza uma chamada da ECF_VerificaEstadoImpressoraMFD e retorna a análise deste comando
        /// </summary>
        public static RetornoECF VerificarEstadoImpressora()
        {
            int ACK, ST1, ST2, ST3;
            // Zeroed first so that, if the driver leaves them untouched, the later analysis sees
            // no flags.
            ACK = ST1 = ST2 = ST3 = 0;

            // The bytes come from this query itself rather than from a separate
            // ECF_RetornoImpressoraMFD read as in AnalisarRetornoECF.
            int retorno = ECF_VerificaEstadoImpressoraMFD(ref ACK, ref ST1, ref ST2, ref ST3);

            // A failed query returns the code-only result. The status bytes would not be
            // meaningful then.
            retornoECF = AnalisarRetornoECF(retorno, false);

            // With retorno -2, for example, the result is "Parâmetro inválido." and the status
            // bytes are never examined.
            if (!retornoECF.SucessoComando)
            {
                return retornoECF;
            }
            else
            {
                // This replaces the result just assigned, so the returned object reflects the
                // status bytes only.
                return AnalisarIndicadoresRetornoECF(retorno, ACK, ST1, ST2, ST3);
            }
        }
    }
}
