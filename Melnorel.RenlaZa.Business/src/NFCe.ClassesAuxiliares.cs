/*
 * Declares the native NFC-e entry points, translates their integer return codes into messages, and
 * keeps a per-invoice snapshot used for overdue-transmission alerts. API_NFCe maps each native
 * function one to one. Its TratarRetorno turns a function's result into a "[code] - message"
 * string and a boolean that is true only for codes 1 to 5. DadosBasicosNFCe copies fields from a
 * persisted Data.NFCe through AtualizarDados. Its two alert properties check that snapshot against
 * the shared dictionaries notasContingenciaOffline and notasContingenciaOnline and against the
 * hour thresholds held by the enclosing NFCe class. The snapshot must be filled before either
 * alert is read, because both use Id and DataHoraCPUEncerramento.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
   /// <summary>
   /// Dados e métodos para operação com NFCe
   /// </summary>
   public static partial class NFCe
   {
      #region Classes auxiliares
      /// <summary>
      /// Thin managed facade over DarumaFrameWork.dll. Every method except TratarRetorno is an
      /// extern whose int result should be passed to TratarRetorno. Every text argument is
      /// marshalled as a string, so quantities, prices, rates and item numbers go across as text
      /// formatted by the caller.
      /// </summary>
      private class API_NFCe
      {
         /// <summary>
         /// Modes of the library's CONFIGURACAO\ImpressaoCompleta setting (one digit), numbered in
         /// the order the modes are listed in.
         /// </summary>
         public enum ImpressaoCompleta_ModosGerarAreaCliente
         {
            LayoutEcfPadrao = 0,
            MesmoTextoViaEstabelecimento = 1,
            OutroTexto = 2,
            NaoImprimirEspacoAssinaturaCliente = 3,
            NaoImprimirAreaCliente = 4
         }

         // Métodos 
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int rStatusWS_NFCe_Daruma();

         /// <summary>
         /// Opens an invoice identified only by the consumer's data. The number and series are left
         /// to the library, unlike the variant below.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int aCFAbrir_NFCe_Daruma(string pszCPF, string pszNome, string pszLgr, string psznro, string pszBairro, string pszcMun, string pszMunicipio, string pszUF, string pszCEP);

         /// <summary>
         /// Same opening as aCFAbrir_NFCe_Daruma, but the caller supplies the invoice number and
         /// series as the first two arguments, ahead of the consumer fields.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int aCFAbrirNumSerie_NFCe_Daruma(string pszNumNF, string pszSerieNF, string pszCPF, string pszNome, string pszLgr, string psznro, string pszBairro, string pszcMun, string pszMunicipio, string pszUF, string pszCEP);

         /// <summary>
         /// Registers one sale item. The discount/surcharge type and value travel as a pair, so
         /// both must be given together.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int aCFVender_NFCe_Daruma(string pszCargaTributaria, string pszQuantidade, string pszPrecoUnitario, string pszTipoDescAcresc, string pszValorDescAcresc, string pszCodigoItem, string pszUnidadeMedida, string pszDescricaoItem);

         /// <summary>
         /// Extended item registration that also carries NCM and CFOP. The last parameter is named
         /// for future use and is part of the native signature, so it must still be passed.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int aCFVenderCompleto_NFCe_Daruma(string StrAliquota, string StrQuantidade, string StrPrecoUnitario, string StrTipoDescAcresc, string StrValorDescAcresc, string StrCodigoItem, string StrNCMm, string StrCFOP, string StrUnidadeMedida, string StrDescricaoItem, string StrUsoFuturo);

         /// <summary>
         /// Totalling step. The phase errors in TratarRetorno (-131 to -135) show the native side
         /// enforces this order: open, sell, total, pay, close.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int aCFTotalizar_NFCe_Daruma(string pszTipoDescAcresc, string pszValorDescAcresc);

         /// <summary>
         /// Adds one payment of the given form and value. It can be called more than once to split
         /// payment; -134 is returned when the invoice is not in the payment phase.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int aCFEfetuarPagamento_NFCe_Daruma(string pszFormaPgto, string pszValor);

         /// <summary>
         /// Closes the invoice with a promotional message. The ConfigMsg variant below closes it
         /// with separate customer and tax-authority texts instead.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int tCFEncerrar_NFCe_Daruma(string pszMsgPromocional);

         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int tCFEncerrarConfigMsg_NFCe_Daruma(string StrInfoAdicCliente, string StrInfoAdicFisco, string StrUsoFuturo);

         /// <summary>
         /// This declaration sets no CallingConvention, so it uses the DllImport default, Winapi,
         /// which on Windows resolves to StdCall like the others.
         /// </summary>
         [DllImport("DarumaFrameWork.dll")]
         public static extern int regAlterarValor_Daruma(string pszPathChave, string pszValor);

         /// <summary>
         /// VBByRefStr copies the managed string into a native buffer of the same length and copies
         /// it back afterwards. The caller must therefore pre-fill pszValor with enough characters
         /// to hold the answer.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int regRetornaValorChave_DarumaFramework(string pszProduto,
                                                                       string pszChave,
                                                                       [MarshalAs(UnmanagedType.VBByRefStr)] ref string pszValor);

         /// <summary>
         /// Reads an NFC-e configuration key into strValorRetornado. Like every VBByRefStr
         /// parameter here, the string must be pre-sized before the call.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int regRetornarValor_NFCe_Daruma(string strPathChaveNFCe,
                                                               [MarshalAs(UnmanagedType.VBByRefStr)] ref string strValorRetornado);

         /// <summary>
         /// Writes an NFC-e configuration key; this is the counterpart of
         /// regRetornarValor_NFCe_Daruma.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int regAlterarValor_NFCe_Daruma(string strPathChaveNFCe, string strValor);

         /// <summary>
         /// Selects the product the library addresses; the string is passed through unchanged.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int eDefinirProduto_Daruma(string sProduto);

         /// <summary>
         /// Cancels part of an item's quantity. Asking for more than was sold yields -31 in
         /// TratarRetorno.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int aCFCancelarItemParcial_NFCe_Daruma(string StrNumItem, string StrQuant);

         /// <summary>
         /// Cancels a whole item by its sequential number within the open invoice.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int aCFCancelarItem_NFCe_Daruma(string StrNumItem);

         /// <summary>
         /// Adds a surcharge to an already registered item. The type and value are passed as text.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int aCFLancarAcrescimoItem_NFCe_Daruma(string StrNumItem, string StrTipoAcresc, string StrValorAcresc);

         /// <summary>
         /// Discount counterpart of the item surcharge call, with the same parameter shape.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int aCFLancarDescontoItem_NFCe_Daruma(string StrNumItem, string StrTipoDesc, string StrValorDesc);

         /// <summary>
         /// Removes an item discount. When there is nothing to remove, the code is -21.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int aCFCancelarDescontoItem_NFCe_Daruma(string StrNumItem);

         /// <summary>
         /// Removes an item surcharge; -21 also applies here when no surcharge exists.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int aCFCancelarAcrescimoItem_NFCe_Daruma(string StrNumItem);

         /// <summary>
         /// Online cancellation of an authorized invoice. It needs its number, series, access key,
         /// authorization protocol and a justification.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int tCFCancelar_NFCe_Daruma(string StrNNF, string StrNSerie, string StrChAcesso, string StrProtAutorizacao, string StrJustificativa);

         /// <summary>
         /// Reverses one payment form in favour of another for the given value. An unknown payment
         /// is reported as -12.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int aCFEstornarPagamento_NFCe_Daruma(string StrNFormaPagtoEstornado, string StrFormaPagtoEfetivado, string Valor);

         /// <summary>
         /// Queries the state of the current invoice; the int result is the library's status code.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int rCFVerificarStatus_NFCe_Daruma();

         /// <summary>
         /// Both arguments are filled by the library with the last error's code and text, so both
         /// must be pre-sized.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int rAvisoErro_NFCe_Daruma([MarshalAs(UnmanagedType.VBByRefStr)] ref string StrCodigo,
                                                         [MarshalAs(UnmanagedType.VBByRefStr)] ref string StrMensagem);

         /// <summary>
         /// General query by interval, series or access key. The answer is written into
         /// pszResposta, which must be large enough for the expected text.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int rRetornarInformacao_NFCe_Daruma(string pszTipoIntervalo, string pszInic, string pszFim, string pszSerie, string pszChaveAcesso, string pszInfoConsulta, [MarshalAs(UnmanagedType.VBByRefStr)] ref string pszResposta);

         /// <summary>
         /// Reads one extended-information item selected by StrIndice. An unknown index is reported
         /// as -11.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int rInfoEstendida_NFCe_Daruma(string StrIndice, [MarshalAs(UnmanagedType.VBByRefStr)] ref string StrRetorno);

         /// <summary>
         /// Asks the library to search for its port and speed itself; it takes no arguments.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int eBuscarPortaVelocidade_NFCe_Daruma();

         /// <summary>
         /// Identifies the carrier on the open invoice; all six fields are text.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int aCFIdentificarTransportadora_NFCe_Daruma(string strCPF_CNPJ, string strNome, string strIE, string strEndereco, string strMunicipio, string strUF);

         /// <summary>
         /// Sends up to the given number of invoices held in offline contingency. The count can
         /// come from rNumDocsContingencia_NFCe_Daruma. A return of 0 means there was nothing to
         /// send and counts as failure in TratarRetorno.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int tEnviarContingenciaOffline_NFCe_Daruma(int iQtdDocsContingencia);

         /// <summary>
         /// Returns the number of invoices waiting in offline contingency as the function result.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int rNumDocsContingencia_NFCe_Daruma();

         /// <summary>
         /// Sends one offline-contingency invoice. The library fills all six ref strings with the
         /// sent document's issuer CNPJ, series, number, protocol, access key and situation code,
         /// so each one must be pre-sized.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int tEnvioUnitContingenciaOffline_NFCe_Daruma([MarshalAs(UnmanagedType.VBByRefStr)] ref string pszCNPJEmit,
                                                                            [MarshalAs(UnmanagedType.VBByRefStr)] ref string pszSerie,
                                                                            [MarshalAs(UnmanagedType.VBByRefStr)] ref string psznNF,
                                                                            [MarshalAs(UnmanagedType.VBByRefStr)] ref string pszProtocolo,
                                                                            [MarshalAs(UnmanagedType.VBByRefStr)] ref string pszChaveAcesso,
                                                                            [MarshalAs(UnmanagedType.VBByRefStr)] ref string pszSitCodigo);

         /// <summary>
         /// Cancellation counterpart of the unit contingency send, with the same six pre-sized
         /// output strings.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int tEnvioUnitContingenciaCancOffline_NFCe_Daruma([MarshalAs(UnmanagedType.VBByRefStr)] ref string pszCNPJEmit,
                                                                                [MarshalAs(UnmanagedType.VBByRefStr)] ref string pszSerie,
                                                                                [MarshalAs(UnmanagedType.VBByRefStr)] ref string psznNF,
                                                                                [MarshalAs(UnmanagedType.VBByRefStr)] ref string pszProtocolo,
                                                                                [MarshalAs(UnmanagedType.VBByRefStr)] ref string pszChaveAcesso,
                                                                                [MarshalAs(UnmanagedType.VBByRefStr)] ref string pszSitCodigo);

         /// <summary>
         /// Records a cancellation while offline. It takes no authorization protocol, unlike the
         /// online tCFCancelar_NFCe_Daruma.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int tCFCancelarOffline_NFCe_Daruma(string pszNNF, string pszNSerie, string pszChAcesso, string pszJustificativa);

         /// <summary>
         /// Counts the pending offline cancellations; it pairs with
         /// tEnviarContingenciaCancOffline_NFCe_Daruma below.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int rNumDocsContingenciaCanc_NFCe_Daruma();

         /// <summary>
         /// Sends up to the given number of pending offline cancellations.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int tEnviarContingenciaCancOffline_NFCe_Daruma(int iQtdDocsCancContingencia);

         // Métodos de configuração fiscal
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int aCFConfICMS00_NFCe_Daruma(string pszOrig, string pszCST, string pszModBC, string pszplICMS);

         /// <summary>
         /// Per-item ICMS configuration for CST 40 with exemption data. Like the other aCFConf
         /// calls, it is meant to be issued alongside the item it describes.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int aCFConfICMS40_NFCe_Daruma(string pszOrig, string pszCST, string pszICMSDeson, string pszMotDesICMS);

         /// <summary>
         /// ICMS configuration for CST 60, carrying previously retained ST base and value.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int aCFConfICMS60_NFCe_Daruma(string pszOrig, string pszCST, string pszvBCSTRet, string pszvICMSSTRet);

         /// <summary>
         /// Sets the tax value shown on the document, passed as text.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int aCFValorLeiImposto_NFCe_Daruma(string pszValor);

         /// <summary>
         /// PIS by rate. The Qtde, NT and Outr calls that follow are alternatives for other CST
         /// kinds.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int aCFConfPisAliq_NFCe_Daruma(string pszCST, string pszpPIS);

         /// <summary>
         /// PIS by quantity, using a value per product unit instead of a percentage.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int aCFConfPisQtde_NFCe_Daruma(string pszCST, string pszvAliqProd);

         /// <summary>
         /// PIS for non-taxed CSTs; only the CST is given.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int aCFConfPisNT_NFCe_Daruma(string pszCST);

         /// <summary>
         /// PIS for the "other" CSTs, which accept both a percentage and a per-unit value.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int aCFConfPisOutr_NFCe_Daruma(string pszCST, string pszpPIS, string pszvAliqProd);

         /// <summary>
         /// COFINS by rate, mirroring the PIS family parameter for parameter.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int aCFConfCofinsAliq_NFCe_Daruma(string pszCST, string pszpCOFINS);

         /// <summary>
         /// COFINS by quantity.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int aCFConfCofinsQtde_NFCe_Daruma(string pszCST, string pszvAliqProd);

         /// <summary>
         /// COFINS for non-taxed CSTs.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int aCFConfCofinsNT_NFCe_Daruma(string pszCST);

         /// <summary>
         /// COFINS for the "other" CSTs, with both a percentage and a per-unit value.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int aCFConfCofinsOutr_NFCe_Daruma(string pszCST, string pszpCOFINS, string pszvAliqProd);

         /// <summary>
         /// Reprints an invoice identified by number, series and access key.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int iCFReImprimir_NFCe_Daruma(string pszNNF, string pszSerie, string pszChaveAcesso);

         /// <summary>
         /// Card payment that also carries the integration type, acquirer CNPJ, card-brand code and
         /// authorization code; the last parameter is reserved.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int aCFEfetuarPagamentoCartao_NFCe_Daruma(string pszTipoCartao, string pszValorPgto, string pszTipoIntegracao,
                                                                        string pszCNPJCred, string pszCodBandeira, string pszAutorizacao, string pszUsoFuturo);

         /// <summary>
         /// Fuel-specific item data, including nozzle, pump and tank numbers and the meter readings
         /// at start and end.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int aCFConfCombustivel_NFCe_Daruma(string pszcProdANP, string pszpMixGN, string pszCODIF, string pszqTemp,
                                                                 string pszUFCons, string pszqBCProd, string pszvAliqProd, string pszvCIDE,
                                                                 string psznBico, string psznBomba, string psznTanque, string pszvEncInicial,
                                                                 string pszvEncFinal, string pszUsoFuturo);

         /// <summary>
         /// ICMS configuration for CST 20, with a base-reduction percentage.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int aCFConfICMS20_NFCe_Daruma(string pdzOrig, string pszCST, string pszmodBC, string pRedBC, string pszpICMS);

         /// <summary>
         /// ICMS configuration for CST 90, which adds ST mode, MVA and ST base reduction to the CST
         /// 20 fields.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int aCFConfICMS90_NFCe_Daruma(string pdzOrig, string pszCST, string pszmodBC, string pRedBC, string pszpICMS, string pszmodBCST, string pszpMVAST, string pRedBCST);

         /// <summary>
         /// Simples Nacional ICMS by CSOSN with origin only; the 500 and 900 variants below add ST
         /// and credit fields.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int aCFConfICMSSN102_NFCe_Daruma(string pszOrig, string pszCSOSN);

         /// <summary>
         /// Simples Nacional CSOSN 500, carrying retained ST base and value.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int aCFConfICMSSN500_NFCe_Daruma(string pszOrig, string pszCSOSN, string pszvBCSTRe, string pszvICMSSTRet);

         /// <summary>
         /// Simples Nacional CSOSN 900 with full ICMS, ST and credit values, all as text.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int aCFConfICMSSN900_NFCe_Daruma(string pszOrig, string pszCSOSN, string pszmodBC, string pszvBC, string pszpICMS,
                                                               string pszvICMS, string pszmodBCST, string pszvBCST, string pszpICMSST, string pszvICMSST,
                                                               string pszpCredSN, string pszvCredICMSSN);

         /// <summary>
         /// The library fills in the certificate's expiry date and the days remaining as text. Both
         /// strings must be pre-sized, and the caller has to parse them.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int rValidadeCertificado_NFCe_Daruma([MarshalAs(UnmanagedType.VBByRefStr)] ref string strDtVenc, [MarshalAs(UnmanagedType.VBByRefStr)] ref string strDiasRest);

         /// <summary>
         /// Voids an unused number range from StrnNFInic to StrnNFFim in the given series, with a
         /// justification.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int tCFInutilizar_NFCe_Daruma(string StrnNFInic, string StrnNFFim, string StrNSerie, string StrJustificativa);

         /// <summary>
         /// Updates and optionally sends the XML at the given path; the parameters are passed
         /// through as text.
         /// </summary>
         [DllImport("DarumaFrameWork.dll", CallingConvention = CallingConvention.StdCall)]
         public static extern int eAtualizarEnviarXML_NFCe_Daruma(string pszPathXML, string pszParametros, string pszEnviaXML);

         /// <summary>
         /// Maps a native result to a message and a success flag. Codes 1 to 5 return true, and
         /// every other value returns false. For example, -14 yields "[-14] - Erro de Comunicação
         /// com o WebService" and false. An unlisted value such as 7 yields "Erro desconhecido"
         /// without its number and also returns false.
         /// </summary>
         public static bool TratarRetorno(int iRetMetodo, out string strRetorno)
         {
            // An out parameter must be assigned on every path; every case below then overwrites
            // this value.
            strRetorno = string.Empty;

            // Each listed code sets only the message text. Failure cases break out and reach the
            // shared return false at the end, while success cases return true directly.
            switch (iRetMetodo)
            {
               // Plain success. Cases 2 to 5 below are also successes, but in a contingency mode.
               case 1:
                  {
                     // Formatting with the invariant culture keeps the code in brackets, such as
                     // "[1]" or "[-130]", the same on any machine locale.
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - Comando executado com sucesso";
                     return true;
                  }
               case 2:
                  {
                     // Offline contingency still returns true, so a caller that needs to know the
                     // mode must inspect the code or the message, not the boolean.
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - Comando executado com sucesso (em contingência offline)";
                     return true;
                  }
               case 3:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - Comando executado com sucesso (em contingência online)";
                     return true;
                  }
               case 4:
                  {
                     // Success after a Sefaz timeout, still reported as true.
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - Comando executado com sucesso (em contingência online - timeout Sefaz)";
                     return true;
                  }
               case 5:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - Comando executado com sucesso (em contingência offline - timeout Invoicy)";
                     return true;
                  }
               // From here on every case breaks, so the method ends at return false.
               case -6:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - Nota já cadastrada na base de dados";
                     break;
                  }
               case -5:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - Erro genérico (Erro retornado pelo webservice)";
                     break;
                  }
               // Codes -130 to -135 report an invoice in the wrong phase of the open, sell, total,
               // pay, close sequence.
               case -135:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - NFCe não em fase de encerramento";
                     break;
                  }
               case -134:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - NFCe não em fase de pagamento";
                     break;
                  }
               case -133:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - NFCe não em fase de totalização";
                     break;
                  }
               case -132:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - NFCe não em fase de venda";
                     break;
                  }
               case -131:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - NFCe não esta aberta";
                     break;
                  }
               case -130:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - NFCe ja esta aberta";
                     break;
                  }
               // Returned when an argument is invalid or null on the native side.
               case -99:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - Parâmetro inválido ou ponteiro nulo de parâmetro";
                     break;
                  }
               case -52:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - Erro ao gravar em arquivo temporário";
                     break;
                  }
               case -40:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - Tag XML não encontrada";
                     break;
                  }
               case -31:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - Quantidade informada não pode ser maior que a quantidade vendida";
                     break;
                  }
               case -30:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - Lista não possui itens.";
                     break;
                  }
               case -21:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - Não existe acréscimo ou desconto a ser cancelado";
                     break;
                  }
               case -14:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - Erro de Comunicação com o WebService";
                     break;
                  }
               case -13:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - Tipo de Documento não identificado";
                     break;
                  }
               case -12:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - Pagamento informado não existe no cupom";
                     break;
                  }
               case -11:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - Índice inexistente passado como parâmetro";
                     break;
                  }
               case -10:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - Documento e Ambiente não identificados";
                     break;
                  }
               case -9:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - Usuário não Licenciado";
                     break;
                  }
               case -8:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - Usuário não Autorizado";
                     break;
                  }
               case -4:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - XML fora do padrão (Erro retornado pelo webservice)";
                     break;
                  }
               case -3:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - Falha no schema XML (Erro retornado pelo webservice)";
                     break;
                  }
               case -2:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - Chave Inválida (Erro retornado pelo webservice)";
                     break;
                  }
               case -1:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - Erro encontrado na execução do método";
                     break;
                  }
               // Zero is not a success. A contingency send that found nothing to transmit returns
               // false with this message, so callers must treat "nothing pending" separately from
               // a real error.
               case 0:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - Não existem notas em Contingência OffLine para envio";
                     break;
                  }
               // Codes -120 to -123 and -100 cover structural or tag problems and an invalid
               // invoice state.
               case -100:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - Estado do cupom inválido para execução do método";
                     break;
                  }
               case -123:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - Tag obrigatória não tem valor preenchido";
                     break;
                  }
               case -122:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - Tag obrigatória não foi informada";
                     break;
                  }
               case -121:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - Estrutura Invalida";
                     break;
                  }
               case -120:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - Encontrada tag inválida";
                     break;
                  }
               case -103:
                  {
                     strRetorno = "[" + iRetMetodo.ToString(CultureInfo.InvariantCulture) + "] - Não foram encontradas as DLLs auxiliares WS_Framework.dll e GNE_Framework.dll";
                     break;
                  }
               // Any unlisted code falls here. The message drops the bracketed number, so the
               // original value is lost unless the caller keeps it.
               default:
                  {
                     strRetorno = "Erro desconhecido";
                     break;
                  }
            }
            // Reached only by the failing cases, since success cases return inside the switch.
            return false;
         }
      }

      /// <summary>
      /// Dados básicos das notas NFCe para o webservice
      /// </summary>
      private class DadosBasicosNFCe
      {
         /// <summary>
         /// Document identifier. It is the key used to look the invoice up in
         /// notasContingenciaOffline and notasContingenciaOnline.
         /// </summary>
         public int Id { get; set; }
         public long Numero { get; set; }
         public String Serie { get; set; }
         public String ChaveAcesso { get; set; }
         /// <summary>
         /// Null when no contingency retry is scheduled.
         /// </summary>
         public DateTime? DataHoraProximaTentativaEnvioContingencia { get; set; }
         /// <summary>
         /// True when generation is either authorized offline or waiting for resend after a
         /// timeout; set in AtualizarDados.
         /// </summary>
         public bool GeracaoEmContingenciaOffline { get; set; }
         /// <summary>
         /// True only when the cancellation situation is AUTORIZACAO_OFFLINE.
         /// </summary>
         public bool CancelamentoEmContingenciaOffline { get; set; }
         /// <summary>
         /// Compared against 0 in the online alert, where 0 stands for a number that was neither
         /// voided nor taken from the SISA system.
         /// </summary>
         public ResultadosTratamentoNumeroNFCe ResultadoTratamentoNumero { get; set; }
         /// <summary>
         /// Reference instant for both alerts. Elapsed time is measured from here with
         /// DateTime.Now, so it must be local time.
         /// </summary>
         public DateTime DataHoraCPUEncerramento { get; set; }
         /// <summary>
         /// Null when no status query is scheduled.
         /// </summary>
         public DateTime? DataHoraProximaConsultaSituacao { get; set; }
         public SituacoesAutorizacaoGeracaoNFCe SituacaoAutorizacaoGeracao { get; set; }
         public SituacoesAutorizacaoCancelamentoNFCe SituacaoAutorizacaoCancelamento { get; set; }

         /// <summary>
         /// True only when the invoice is in notasContingenciaOffline and more than
         /// qtdHorasAlertaNFCeContingenciaOffline hours have passed since closing. The comparison
         /// is strict. With a threshold of 24, an invoice closed 25 hours ago raises the alert, one
         /// closed exactly 24 hours ago does not, and an invoice absent from the dictionary never
         /// does. GeracaoEmContingenciaOffline is not consulted; dictionary membership alone
         /// decides.
         /// </summary>
         public bool SituacaoAlertaContingenciaOffline
         {
            get
            {
               if (notasContingenciaOffline.ContainsKey(this.Id))
               {
                  return (DateTime.Now.Subtract(this.DataHoraCPUEncerramento)).TotalHours > qtdHorasAlertaNFCeContingenciaOffline;
               }
               return false;
            }
         }

         /// <summary>
         /// Alerts on an online-contingency invoice that has gone too long without resolution. All
         /// three conditions must hold: the Id is in notasContingenciaOnline, the number-handling
         /// result is 0, and more than qtdHorasAlertaNFCeContingenciaOnline hours have passed. For
         /// example, with a threshold of 2, an invoice closed 3 hours ago with result 0 raises the
         /// alert. The cancellation check below can still suppress it.
         /// </summary>
         public bool SituacaoAlertaContingenciaOnline
         {
            get
            {
               bool situacaoAlerta = notasContingenciaOnline.ContainsKey(this.Id)
                                     && this.ResultadoTratamentoNumero == 0 //Não fora inutilizado e nem estava NFCe do sistema "SISA"
                                     && (DateTime.Now.Subtract(this.DataHoraCPUEncerramento)).TotalHours > qtdHorasAlertaNFCeContingenciaOnline;

               // The cancellation check runs only when the alert is already raised, since it can
               // only clear it.
               if (situacaoAlerta)
               {
                  //Não gerar o alerta se for cancelamento Online (com timeout ou sem uso da rede)
                  if (this.SituacaoAutorizacaoCancelamento == SituacoesAutorizacaoCancelamentoNFCe.AUTORIZADA_EM_CONTINGENCIA_ONLINE_USO_OFFLINE)
                  {
                     // An invoice whose cancellation was authorized in online contingency without
                     // network use is excluded, even when it is overdue.
                     situacaoAlerta = false;
                  }
               }

               return situacaoAlerta;
            }
         }

         /// <summary>
         /// Construtor que recebe a nota
         /// </summary>
         /// <param name="nota"></param>
         public DadosBasicosNFCe(Data.NFCe nota)
         {
            // Fills every field from the note at construction, so the alert properties can be read
            // right away.
            this.AtualizarDados(nota);
         }

         /// <summary>
         /// Método que atualiza os dados de uma instância desta classe a partir de uma nota enviada
         /// </summary>
         /// <param name="nota">Nota fiscal do tipo NFCe</param>
         public void AtualizarDados(Data.NFCe nota)
         {
            // Id and DataHoraCPUEncerramento are read through the Data.DocumentoFiscal view of the
            // note; the remaining fields come from Data.NFCe directly. The Data. prefix is needed
            // because NFCe inside this class refers to the enclosing business class.
            this.Id = ((Data.DocumentoFiscal)nota).Id;
            this.Numero = nota.Numero;
            this.Serie = nota.Serie;
            this.ChaveAcesso = nota.ChaveAcesso;
            // Copied as is, so null stays null.
            this.DataHoraProximaTentativaEnvioContingencia = nota.DataHoraProximaTentativaEnvioContingencia;
            // Generation counts as offline contingency in two situations: offline authorization,
            // and waiting for resend after a timeout.
            this.GeracaoEmContingenciaOffline = (nota.SituacaoEnvioGeracao == SituacoesEnvioGeracaoNFCe.AUTORIZACAO_OFFLINE
                                                 || nota.SituacaoEnvioGeracao == SituacoesEnvioGeracaoNFCe.AGARDANDO_ENVIO_TIMEOUT);
            // Cancellation has a single offline situation, so only AUTORIZACAO_OFFLINE sets this
            // flag.
            this.CancelamentoEmContingenciaOffline = (nota.SituacaoEnvioCancelamento == SituacoesEnvioCancelamentoNFCe.AUTORIZACAO_OFFLINE);
            this.DataHoraCPUEncerramento = ((Data.DocumentoFiscal)nota).DataHoraCPUEncerramento;
            this.DataHoraProximaConsultaSituacao = nota.DataHoraProximaConsultaSituacao;
            this.SituacaoAutorizacaoGeracao = nota.SituacaoAutorizacaoGeracao;
            this.SituacaoAutorizacaoCancelamento = nota.SituacaoAutorizacaoCancelamento;
            // Calling AtualizarDados again on an existing instance refreshes every field in place.
            // Objects already held in the shared dictionaries therefore see the new state without
            // being replaced.
            this.ResultadoTratamentoNumero = nota.ResultadoTratamentoNumero;
         }
      }
      #endregion
   }
}
