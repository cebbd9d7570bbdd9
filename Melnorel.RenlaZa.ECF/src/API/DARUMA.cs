/*
 * Declares the P/Invoke entry points into DarumaFrameWork.dll and one helper that turns the
 * integer each of them returns into a RetornoECF. A caller invokes an extern, then hands its int
 * result to AnalisarRetornoECF to get the success flag, message type and message text. Values read
 * back from the device arrive through ref int parameters or through VBByRefStr strings. The class
 * has no fields, so every member is static and calls share no managed state.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Runtime.InteropServices;

namespace Melnorel.RenlaZa.ECF.API
{
    /// <summary>
    /// Funções da DarumaFrameWork.dll usadas pela classe Daruma. Cada função devolve um código
    /// inteiro (1 = sucesso) que AnalisarRetornoECF traduz em RetornoECF. Os parâmetros de retorno
    /// são strings já dimensionadas pelo chamador (VBByRefStr), como nas demais APIs.
    /// </summary>
    class DARUMA
    {
        #region Funções da DLL

        /// <summary>
        /// No CharSet or CallingConvention is set, so every import uses the DllImport defaults.
        /// Plain string parameters are marshalled as read-only inputs, and the DLL cannot hand data
        /// back through them.
        /// </summary>
        [DllImport("DarumaFrameWork.dll")] public static extern int eDefinirProduto_Daruma(string produto);
        [DllImport("DarumaFrameWork.dll")] public static extern int regAlterarValor_Daruma(string chave, string valor);
        /// <summary>
        /// With VBByRefStr the marshaller passes the current string as a writable buffer and
        /// afterwards replaces the managed reference with what the DLL wrote. The length of the
        /// string passed in therefore sets how much the DLL can write.
        /// </summary>
        [DllImport("DarumaFrameWork.dll")] public static extern int eVerificarVersaoDLL_Daruma([MarshalAs(UnmanagedType.VBByRefStr)] ref string versao);

        [DllImport("DarumaFrameWork.dll")] public static extern int confCadastrar_ECF_Daruma(string variavel, string valor, string separador);
        [DllImport("DarumaFrameWork.dll")] public static extern int confHabilitarHorarioVerao_ECF_Daruma();
        [DllImport("DarumaFrameWork.dll")] public static extern int confDesabilitarHorarioVerao_ECF_Daruma();

        [DllImport("DarumaFrameWork.dll")] public static extern int eAbrirGaveta_ECF_Daruma();
        [DllImport("DarumaFrameWork.dll")] public static extern int eAcionarGuilhotina_ECF_Daruma(string tipoCorte);
        /// <summary>
        /// A ref int gives the DLL a pointer to the caller's variable, so the status is read from
        /// that variable after the call and not from the return value, which is still the result
        /// code.
        /// </summary>
        [DllImport("DarumaFrameWork.dll")] public static extern int rStatusGaveta_ECF_Daruma(ref int status);

        [DllImport("DarumaFrameWork.dll")] public static extern int iCFAbrir_ECF_Daruma(string cpf, string nome, string endereco);
        /// <summary>
        /// Quantities, prices and discount values are all passed as strings, so their formatting is
        /// up to the caller before the call.
        /// </summary>
        [DllImport("DarumaFrameWork.dll")] public static extern int iCFVender_ECF_Daruma(string aliquota, string quantidade, string precoUnitario, string tipoDescontoAcrescimo, string valorDescontoAcrescimo, string codigoItem, string unidadeMedida, string descricaoItem);
        [DllImport("DarumaFrameWork.dll")] public static extern int iCFCancelarItem_ECF_Daruma(string numeroItem);
        [DllImport("DarumaFrameWork.dll")] public static extern int iCFTotalizarCupom_ECF_Daruma(string tipoDescontoAcrescimo, string valorDescontoAcrescimo);
        [DllImport("DarumaFrameWork.dll")] public static extern int iCFEfetuarPagamento_ECF_Daruma(string formaPagamento, string valor, string informacaoAdicional);
        [DllImport("DarumaFrameWork.dll")] public static extern int iCFEncerrar_ECF_Daruma(string cupomAdicional, string mensagem);
        [DllImport("DarumaFrameWork.dll")] public static extern int iCFCancelar_ECF_Daruma();
        /// <summary>
        /// This call returns two outputs at once: a text buffer through VBByRefStr and a number
        /// through ref int.
        /// </summary>
        [DllImport("DarumaFrameWork.dll")] public static extern int rCFVerificarStatus_ECF_Daruma([MarshalAs(UnmanagedType.VBByRefStr)] ref string estado, ref int estadoCupom);

        [DllImport("DarumaFrameWork.dll")] public static extern int iCNFAbrir_ECF_Daruma(string cpf, string nome, string endereco);
        [DllImport("DarumaFrameWork.dll")] public static extern int iCNFReceberSemDesc_ECF_Daruma(string indiceTotalizador, string valor);
        [DllImport("DarumaFrameWork.dll")] public static extern int iCNFTotalizarComprovantePadrao_ECF_Daruma();
        [DllImport("DarumaFrameWork.dll")] public static extern int iCNFEncerrar_ECF_Daruma(string mensagem);
        [DllImport("DarumaFrameWork.dll")] public static extern int iCNFCancelar_ECF_Daruma();

        [DllImport("DarumaFrameWork.dll")] public static extern int iCCDAbrir_ECF_Daruma(string formaPagamento, string parcelas, string documentoOrigem, string valor, string cpf, string nome, string endereco);
        [DllImport("DarumaFrameWork.dll")] public static extern int iCCDImprimirTexto_ECF_Daruma(string texto);
        [DllImport("DarumaFrameWork.dll")] public static extern int iCCDFechar_ECF_Daruma();
        [DllImport("DarumaFrameWork.dll")] public static extern int iCCDEstornar_ECF_Daruma(string coo, string cpf, string nome, string endereco);

        /// <summary>
        /// Unlike the other index parameters here, this one is marshalled as an int rather than as
        /// a string.
        /// </summary>
        [DllImport("DarumaFrameWork.dll")] public static extern int iRGAbrirIndice_ECF_Daruma(int indice);
        [DllImport("DarumaFrameWork.dll")] public static extern int iRGImprimirTexto_ECF_Daruma(string texto);
        [DllImport("DarumaFrameWork.dll")] public static extern int iRGFechar_ECF_Daruma();

        [DllImport("DarumaFrameWork.dll")] public static extern int iLeituraX_ECF_Daruma();
        [DllImport("DarumaFrameWork.dll")] public static extern int rLeituraXCustomizada_ECF_Daruma(string arquivo);
        [DllImport("DarumaFrameWork.dll")] public static extern int iReducaoZ_ECF_Daruma(string data, string hora);
        [DllImport("DarumaFrameWork.dll")] public static extern int iMFLer_ECF_Daruma(string inicial, string final);
        [DllImport("DarumaFrameWork.dll")] public static extern int iMFLerSerial_ECF_Daruma(string inicial, string final);
        [DllImport("DarumaFrameWork.dll")] public static extern int iSangria_ECF_Daruma(string valor, string mensagem);
        [DllImport("DarumaFrameWork.dll")] public static extern int iSuprimento_ECF_Daruma(string valor, string mensagem);

        [DllImport("DarumaFrameWork.dll")] public static extern int rStatusImpressora_ECF_Daruma([MarshalAs(UnmanagedType.VBByRefStr)] ref string status);
        /// <summary>
        /// This takes an int index, while rRetornarInformacao_ECF_Daruma below takes its index as a
        /// string, so the two calls are not interchangeable.
        /// </summary>
        [DllImport("DarumaFrameWork.dll")] public static extern int rConsultaStatusImpressoraInt_ECF_Daruma(int indice, ref int status);
        [DllImport("DarumaFrameWork.dll")] public static extern int rDataHoraImpressora_ECF_Daruma([MarshalAs(UnmanagedType.VBByRefStr)] ref string data, [MarshalAs(UnmanagedType.VBByRefStr)] ref string hora);
        [DllImport("DarumaFrameWork.dll")] public static extern int rRetornarInformacao_ECF_Daruma(string indice, [MarshalAs(UnmanagedType.VBByRefStr)] ref string retorno);
        [DllImport("DarumaFrameWork.dll")] public static extern int rRetornarDadosReducaoZ_ECF_Daruma([MarshalAs(UnmanagedType.VBByRefStr)] ref string retorno);
        [DllImport("DarumaFrameWork.dll")] public static extern int rVerificarReducaoZ_ECF_Daruma([MarshalAs(UnmanagedType.VBByRefStr)] ref string necessitaZ);
        [DllImport("DarumaFrameWork.dll")] public static extern int rLerAliquotas_ECF_Daruma([MarshalAs(UnmanagedType.VBByRefStr)] ref string aliquotas);
        [DllImport("DarumaFrameWork.dll")] public static extern int rLerCNF_ECF_Daruma([MarshalAs(UnmanagedType.VBByRefStr)] ref string totalizadores);
        [DllImport("DarumaFrameWork.dll")] public static extern int rLerMeiosPagto_ECF_Daruma([MarshalAs(UnmanagedType.VBByRefStr)] ref string meiosPagamento);
        [DllImport("DarumaFrameWork.dll")] public static extern int rLerRG_ECF_Daruma([MarshalAs(UnmanagedType.VBByRefStr)] ref string relatorios);

        /// <summary>
        /// These downloads and reports receive file names and interval bounds as strings and report
        /// only a result code. Any output goes to the named files, not back through a parameter.
        /// </summary>
        [DllImport("DarumaFrameWork.dll")] public static extern int rEfetuarDownloadMF_ECF_Daruma(string arquivo);
        [DllImport("DarumaFrameWork.dll")] public static extern int rEfetuarDownloadMFD_ECF_Daruma(string tipoIntervalo, string inicial, string final, string arquivo);
        [DllImport("DarumaFrameWork.dll")] public static extern int rGerarEspelhoMFD_ECF_Daruma(string tipoIntervalo, string inicial, string final);
        [DllImport("DarumaFrameWork.dll")] public static extern int rGerarRelatorio_ECF_Daruma(string relatorio, string tipoIntervalo, string inicial, string final);
        [DllImport("DarumaFrameWork.dll")] public static extern int rGerarRelatorioOffline_ECF_Daruma(string relatorio, string tipoIntervalo, string inicial, string final, string arquivoMF, string arquivoMFD, string arquivoInfo);

        #endregion

        #region Funções

        /// <summary>
        /// 1 é sucesso; qualquer outro código é falha, e 0 também indica falta de comunicação com o
        /// ECF (SemComunicacao), como nas demais APIs.
        /// </summary>
        public static RetornoECF AnalisarRetornoECF(int respostaECF)
        {
            // A new object is built on every call, so results from different commands never share
            // an instance.
            RetornoECF retornoECF = new RetornoECF();
            // The raw code is kept as text so that callers can still see the exact value after the
            // mapping below.
            retornoECF.CodigosRetornoECF = respostaECF.ToString();
            retornoECF.SucessoComando = respostaECF == 1;
            retornoECF.TipoMensagem = retornoECF.SucessoComando ? TiposMensagemRetornoECF.Sucesso : TiposMensagemRetornoECF.Erro;
            // This method never reads any Z-reduction state from the device, so it always sets
            // NaoEfetuada whatever code it receives.
            retornoECF.SituacaoReducaoZ = SituacoesReducaoZ.NaoEfetuada;

            // On success (code 1), SemComunicacao, Mensagem and RetornoDetalhadoECF are not
            // assigned here, so they keep whatever the new RetornoECF started with.
            if (!retornoECF.SucessoComando)
            {
                // For example, a code of 0 sets SemComunicacao to true and gives the
                // no-communication message, while a code of -6 sets it to false and gives "Erro na
                // execução do comando no ECF. Retorno = -6".
                retornoECF.SemComunicacao = respostaECF == 0;
                retornoECF.Mensagem = respostaECF == 0 ? "Não foi possível estabelecer comunicação com a impressora fiscal." : "Erro na execução do comando no ECF. Retorno = " + respostaECF;
                // Two leading line breaks are placed before "Erro <code>: <message>", so for -6
                // the detail text is a blank line followed by "Erro -6: Erro na execução do
                // comando no ECF. Retorno = -6".
                retornoECF.RetornoDetalhadoECF = "\r\n\r\nErro " + respostaECF + ": " + retornoECF.Mensagem;
            }

            // The method throws no exception for any code; every failure is reported only through
            // the returned object.
            return retornoECF;
        }

        #endregion
    }
}
