/*
 * Sets the ICMS tax group of each sale item, then totals the consumer e-invoice (NFCe), registers
 * its payments and carrier data, and closes it, all through API_NFCe calls. Each step returns a
 * success flag and an error message from API_NFCe.TratarRetorno. Tax groups share static flags
 * across items of the partial class: the devePreencher flags say which group the current item
 * uses, and the Preenchidos flags record which groups earlier items filled. For each item the
 * flags are set first, then limparInformacoesImpostosItemNFCe blanks the stale groups, then the
 * chosen group is filled. Closing compares XML note numbers read before and after the close, so a
 * rejected close that still produced a note is kept as a record.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    public static partial class NFCe
    {
        /// <summary>
        /// Informar Impostos do Item da Nota Fiscal de Consumidor Eletrônica.
        /// </summary>
        /// <param name="iv">Objeto que representa um item de venda.</param>
        /// <param name="msgErro">Mensagem de erro caso exista.</param>
        /// <returns>True caso informação dos impostos do item seja bem sucedida; False caso negativo.</returns>
        private static bool preencherInformacoesImpostosItemNFCe(ItemVenda iv, out string msgErro)
        {
            #region "Variáveis"

            // ret starts at int.MinValue to mark that no API call has returned a code; the check
            // near the end only runs when a branch replaced it. The ICMS20 branch writes its
            // fields directly and never sets ret, so that branch always reports success.
            int ret = int.MinValue;
            bool falha = false;
            msgErro = null;

            // An item counts as a product, fuel or service only when the reference is set and its
            // Id is positive; an Id of 0 counts as absent.
            bool isProduto = iv.Produto != null && iv.Produto.Id > 0;
            bool isCombustivel = iv.Combustivel != null && iv.Combustivel.Id > 0;
            bool isServico = iv.Servico != null && iv.Servico.Id > 0;

            // Services have no ICMS group here, so the method returns before any flag is reset or
            // any filled group is blanked.
            if (isServico)
                return true;

            // codProd stays "0" only when the item is neither a product nor fuel. It is later
            // passed as the origin argument, for example as _origemMercadoria to
            // preencherCamposICMS20.
            string codProd = "0";

            if (isProduto)
                codProd = iv.Produto.CTO.ToString();
            else if (isCombustivel)
                codProd = iv.Combustivel.CTO.ToString();

            // Products take precedence over fuel for both arguments, the same choice made for
            // codProd.
            string cst = Fiscal.ObterCSTItemNF(isProduto ? iv.Produto.CT : iv.Combustivel.CT, isProduto ? iv.Produto.CTO : iv.Combustivel.CTO);

            // Keeps the two characters that start at index 1, so "060" gives "60". The code from
            // ObterCSTItemNF needs at least three characters, or Substring throws
            // ArgumentOutOfRangeException.
            cst = cst.Substring(1, 2);

            #endregion
            #region "Preparação da Estrutura"
            // Every flag is cleared before the switch sets exactly one of them.
            // limparInformacoesImpostosItemNFCe relies on this to tell the group chosen now apart
            // from groups left over from earlier items.
            devePreencherCamposCSOSN102 = false;
            devePreencherCamposCSOSN500 = false;
            devePreencherCamposCSOSN900 = false;
            devePreencherCamposICMS00 = false;
            devePreencherCamposICMS20 = false;
            devePreencherCamposICMS40 = false;
            devePreencherCamposICMS60 = false;
            devePreencherCamposICMS90 = false;

            // Receives the code that is sent with the group: a three-digit CSOSN under Simples
            // Nacional, or a two-digit CST under other regimes.
            string _campoCST = string.Empty;

            #region "Definição dos Tipos de Estrutura"

            // Under Simples Nacional the two-digit CST picks a CSOSN group. For example "41"
            // selects SN102 with "300", and any code not listed, such as "10" or "70", falls to
            // SN900 with "900".
            if (Sistema.RegimeTributarioEmpresa.TipoRegimeTributario == RegimesTributarios.SimplesNacional)
            {
                switch (cst)
                {
                    case "00": case "20": devePreencherCamposCSOSN102 = true; _campoCST = "102"; break; //ICMS00 e ICMS20 (TabelaA)=CSOSN102
                    case "40": case "50": devePreencherCamposCSOSN102 = true; _campoCST = "400"; break; //ICMS40 e ICMS50 (TabelaA)=CSOSN102
                    case "41": devePreencherCamposCSOSN102 = true; _campoCST = "300"; break; //ICMS41 (TabelaA)=CSOSN102
                    case "60": devePreencherCamposCSOSN500 = true; _campoCST = "500"; break; //ICMS60 (TabelaA)=CSOSN500
                    default: devePreencherCamposCSOSN900 = true; _campoCST = "900"; break; //ICMS90 (TabelaA)=CSOSN900
                }
            }
            else //Demais Regimes
            {
                // Under other regimes the CST is kept. "40", "41" and "50" share the ICMS40 group,
                // but each sends its own code, so "50" sends "50".
                switch (cst)
                {
                    case "00": devePreencherCamposICMS00 = true; _campoCST = "00"; break;//ICMS00 (TabelaA)=ICMS00
                    case "20": devePreencherCamposICMS20 = true; _campoCST = "20"; break;//ICMS20 (TabelaA)=ICMS20
                    case "40":
                    case "41":
                    case "50": devePreencherCamposICMS40 = true; _campoCST = cst; break;//ICMS40,ICMS41,ICMS50 (TabelaA)=ICMS40
                    case "60": devePreencherCamposICMS60 = true; _campoCST = "60"; break;//ICMS60 (TabelaA)=ICMS60
                    default: devePreencherCamposICMS90 = true; _campoCST = "90"; break;//ICMS90 (TabelaA)=ICMS90
                }
            }
            #endregion
            //Limpa todos os campos referentes aos impostos de um item, seguem todas que podem ser preenchidas
            limparInformacoesImpostosItemNFCe();
            #endregion

            Util.GerarLog(TiposLog.NFCe, "Vai configurar os impostos do item - CST/CSON: " + (_campoCST ?? "NULL"));

            #region "Preenchimento dos Campos"
            // Only the branch that matches the flag set above runs. Each branch marks its group as
            // filled, so that limparInformacoesImpostosItemNFCe blanks it for a later item that
            // uses a different group.
            if (devePreencherCamposCSOSN102)
            {
                ret = API_NFCe.aCFConfICMSSN102_NFCe_Daruma(codProd, _campoCST);
                camposCSOSN102Preenchidos = true;
            }
            else if (devePreencherCamposCSOSN500)
            {
                // The CSOSN500 call carries no computed values; both trailing amounts are fixed at
                // "0.00".
                ret = API_NFCe.aCFConfICMSSN500_NFCe_Daruma(codProd, _campoCST, "0.00", "0.00");
                camposCSOSN500Preenchidos = true;
            }
            else if (devePreencherCamposCSOSN900)
            {
                // The rate is applied as a fraction without rounding, and only the result is
                // rounded to two places. For example, with a total of 10.00 and a rate of 18.5%,
                // the ICMS is 1.85.
                double valorICMS = Math.Round(iv.ValorTotal * ((iv.PercentualImposto) / 100), 2);
                // The total, the rate and the computed ICMS go as dot-decimal strings with two
                // places. Every remaining amount argument is a fixed zero.
                ret = API_NFCe.aCFConfICMSSN900_NFCe_Daruma(codProd, _campoCST, "3", Util.ToString(iv.ValorTotal, "0.00", '.'),
                    Util.ToString(iv.PercentualImposto, "0.00", '.'), Util.ToString(valorICMS, "0.00", '.'), "0", "0.00", "0.00", "0.00", "0.00", "0.00");
                camposCSOSN900Preenchidos = true;
            }
            else if (devePreencherCamposICMS00)
            {
                // ICMS00 gets only the rate as a computed value; no base or tax amount is worked
                // out here.
                ret = API_NFCe.aCFConfICMS00_NFCe_Daruma(codProd, _campoCST, "3", Util.ToString(iv.PercentualImposto, "0.00", '.'));
                camposICMS00Preenchidos = true;
            }
            else if (devePreencherCamposICMS20)
            {
                // This helper writes the ICMS20 registry fields itself, with codProd as the
                // origin. It returns no code, so ret stays at int.MinValue.
                preencherCamposICMS20(iv, codProd, _campoCST);
                camposICMS20Preenchidos = true;
            }
            else if (devePreencherCamposICMS40)
            {
                // Both trailing arguments are empty strings for ICMS40. ICMS60 below gets the
                // same.
                ret = API_NFCe.aCFConfICMS40_NFCe_Daruma(codProd, _campoCST, "", "");
                camposICMS40Preenchidos = true;
            }
            else if (devePreencherCamposICMS60)
            {
                ret = API_NFCe.aCFConfICMS60_NFCe_Daruma(codProd, _campoCST, "", "");
                camposICMS60Preenchidos = true;
            }
            else if (devePreencherCamposICMS90)
            {
                // A null reduction percentage is sent as 0.00 through GetValueOrDefault.
                ret = API_NFCe.aCFConfICMS90_NFCe_Daruma(codProd, _campoCST, "3", Util.ToString(iv.PercentualReducaoICMS.GetValueOrDefault(), "0.00", '.'),
                    Util.ToString(iv.PercentualImposto, "0.00", '.'), "0", "0.00", "0.00");
                camposICMS90Preenchidos = true;
            }

            // TratarRetorno is treated as returning true on success, so it is negated into falha.
            // msgErro then holds whatever message it produced.
            if (ret > int.MinValue)
                falha = !API_NFCe.TratarRetorno(ret, out msgErro);

            #endregion

            // Returns true when no code was returned, or when the returned code was accepted.
            return !falha;
        }

        /// <summary>
        /// Preencher os Campos de Informações dos Impostos CSOSN900.
        /// </summary>
        /// <param name="iv">Objeto que representa um item de venda.</param>
        private static void preencherCamposCSOSN900(ItemVenda iv, string _origemMercadoria, string _cst)
        {
            #region Variáveis
            // Every local starts empty. A null iv therefore writes blank values to every ICMSSN900
            // key, and limparInformacoesImpostosItemNFCe uses exactly that to clear the group.
            string OrigemMercadoria = string.Empty;
            string cst = string.Empty;
            string modBC = string.Empty;
            string vBC = string.Empty;
            string pRedBC = string.Empty;
            string pICMS = string.Empty;
            string vICMS = string.Empty;
            string modBCST = string.Empty;
            string pMVAST = string.Empty;
            string pRedBCST = string.Empty;
            string vBCST = string.Empty;
            string pICMSST = string.Empty;
            string vICMSST = string.Empty;
            string pCredSN = string.Empty;
            string vCredICMSSN = string.Empty;
            #endregion

            if (iv != null)
            {
                OrigemMercadoria = _origemMercadoria;
                cst = _cst;

                // The base is the full item total, with no reduction applied. Only the tax value
                // is computed: total × rate/100, rounded to 2 places.
                double valorICMSST = Math.Round(iv.ValorTotal * ((iv.PercentualImposto) / 100), 2);

                // modBC "3" is paired with vBC holding the full item total. The ST fields and the
                // Simples credit fields are fixed at "0.00".
                modBC = "3"; //S1006-Base de Calculo = Valor da Venda
                vBC = Util.ToString((iv.ValorTotal), "0.00", '.');
                pRedBC = "0.00";
                pICMS = Util.ToString(iv.PercentualImposto, "0.00", '.');
                vICMS = Util.ToString(valorICMSST, "0.00", '.');
                modBCST = "0";
                pMVAST = "0.00";
                pRedBCST = "0.00";
                vBCST = "0.00";
                pICMSST = "0.00";
                vICMSST = "0.00";
                pCredSN = "0.00";
                vCredICMSSN = "0.00";
            }

            // The ?? "" only matters when iv is given but the origin or code argument is null;
            // those values are then sent as empty strings.
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMSSN900\\Orig", OrigemMercadoria ?? ""); //S1002-Origem Mercadoria
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMSSN900\\CSOSN", cst ?? ""); //S1004-CSOSN
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMSSN900\\modBC", modBC ?? "");
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMSSN900\\vBC", vBC ?? "");
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMSSN900\\pRedBC", pRedBC ?? "");
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMSSN900\\pICMS", pICMS ?? "");
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMSSN900\\vICMS", vICMS ?? "");
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMSSN900\\modBCST", modBCST ?? "");
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMSSN900\\pMVAST", pMVAST ?? "");
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMSSN900\\pRedBCST", pRedBCST ?? "");
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMSSN900\\vBCST", vBCST ?? "");
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMSSN900\\pICMSST", pICMSST ?? "");
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMSSN900\\vICMSST", vICMSST ?? "");
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMSSN900\\pCredSN", pCredSN ?? "");
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMSSN900\\vCredICMSSN", vCredICMSSN ?? "");
        }

        /// <summary>
        /// Preencher os Campos de Informações dos Impostos ICMS20.
        /// </summary>
        /// <param name="iv">Objeto que representa um item de venda.</param>
        private static void preencherCamposICMS20(ItemVenda iv, string _origemMercadoria, string _cst)
        {
            #region Variáveis
            // As in the SN900 helper, a null iv leaves every value empty, so the call blanks all
            // ICMS20 keys.
            string OrigemMercadoria = string.Empty;
            string cst = string.Empty;
            string modBC = string.Empty;
            string pRedBC = string.Empty;
            string pICMS = string.Empty;
            string vBC = string.Empty;
            string vICMS = string.Empty;
            #endregion

            if (iv != null)
            {
                OrigemMercadoria = _origemMercadoria;
                cst = _cst;

                // The base is reduced by the ICMS reduction percentage. The tax is then taken on
                // that reduced base, and each result is rounded to two places. For example, with a
                // total of 100.00, a reduction of 40% and a rate of 18%, the base is 60.00 and the
                // ICMS is 10.80.
                double valorBase = Math.Round(iv.ValorTotal * ((100 - iv.PercentualReducaoICMS.GetValueOrDefault()) / 100), 2);
                double valorICMS = Math.Round(valorBase * ((iv.PercentualImposto) / 100), 2);

                // modBC is "0" here, not the "3" used by SN900 and ICMS90. pRedBC carries the real
                // reduction, which matches the reduced vBC computed above.
                modBC = "0";
                pRedBC = Util.ToString(iv.PercentualReducaoICMS.GetValueOrDefault(), "0.00", '.');
                vBC = Util.ToString(valorBase, "0.00", '.');
                pICMS = Util.ToString(iv.PercentualImposto, "0.00", '.');
                vICMS = Util.ToString(valorICMS, "0.00", '.');
            }

            // The keys are written in a fixed order whether the values are filled or blank, so one
            // call both fills and clears the group.
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS20\\Orig", OrigemMercadoria ?? ""); //S1002-Origem Mercadoria
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS20\\CST", cst ?? ""); //S1004-CST
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS20\\modBC", modBC ?? ""); //S1006-modBC
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS20\\pRedBC", pRedBC ?? "");
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS20\\vBC", vBC ?? "");
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS20\\pICMS", pICMS ?? "");
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS20\\vICMS", vICMS ?? "");
        }

        /// <summary>
        /// Preencher os Campos de Informações dos Impostos CSOSN102.
        /// </summary>
        /// <param name="iv">Objeto que representa um item de venda.</param>
        private static void preencherCamposCSOSN102(ItemVenda iv, string _origemMercadoria, string _cst)
        {
            #region Variáveis
            // Only the origin and the CSOSN code are sent for SN102. A null iv blanks both keys.
            string cst = string.Empty;
            string OrigemMercadoria = string.Empty;
            #endregion

            if (iv != null)
            {
                cst = _cst;
                OrigemMercadoria = _origemMercadoria;
            }

            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMSSN102\\Orig", OrigemMercadoria ?? ""); //S1002-Origem Mercadoria
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMSSN102\\CSOSN", cst ?? ""); //S1004-CST
        }

        /// <summary>
        /// Preencher os Campos de Informações dos Impostos CSOSN500.
        /// </summary>
        /// <param name="iv">Objeto que representa um item de venda.</param>
        private static void preencherCamposCSOSN500(ItemVenda iv, string _origemMercadoria, string _cst)
        {
            #region Variáveis
            string OrigemMercadoria = string.Empty;
            string cst = string.Empty;
            string vBCSTRet = string.Empty;
            string vICMSSTRet = string.Empty;
            #endregion

            if (iv != null)
            {
                OrigemMercadoria = _origemMercadoria;
                cst = _cst;

                // Both retained-ST amounts are fixed at "0.00" when iv is given. They need no ??
                // guard below, because they are never null.
                vBCSTRet = "0.00";
                vICMSSTRet = "0.00";
            }

            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMSSN500\\Orig", OrigemMercadoria ?? ""); //S1002-Origem Mercadoria
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMSSN500\\CSOSN", cst ?? ""); //S1004-CSOSN
            // With a null iv these two keys are written as empty strings, which clears them.
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMSSN500\\vBCSTRet", vBCSTRet);
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMSSN500\\vICMSSTRet", vICMSSTRet);
        }

        /// <summary>
        /// Preencher os Campos de Informações dos Impostos ICMS90.
        /// </summary>
        /// <param name="iv">Objeto que representa um item de venda.</param>
        private static void preencherCamposICMS90(ItemVenda iv, string _origemMercadoria, string _cst)
        {
            #region Variáveis
            string OrigemMercadoria = string.Empty;
            string cst = string.Empty;
            string modBC = string.Empty;
            string vBC = string.Empty;
            string pRedBC = string.Empty;
            string pICMS = string.Empty;
            string vICMS = string.Empty;
            string modBCST = string.Empty;
            string pMVAST = string.Empty;
            string pRedBCST = string.Empty;
            string vBCST = string.Empty;
            string pICMSST = string.Empty;
            string vICMSST = string.Empty;
            #endregion

            // A null iv skips the computation and writes empty strings to all thirteen ICMS90
            // keys.
            if (iv != null)
            {
                OrigemMercadoria = _origemMercadoria;
                cst = _cst;

                // The reduction factor and the rate are applied without rounding; the reduced base
                // and the result are each rounded to two places. For example, with a total of
                // 100.00, a reduction of 10% and a rate of 12%, the result is 90.00 × 0.12 = 10.80.
                // vBC below still carries the unreduced total.
                double valorBase = Math.Round(Math.Round(iv.ValorTotal * ((100 - iv.PercentualReducaoICMS.GetValueOrDefault()) / 100), 2) * ((iv.PercentualImposto) / 100), 2);

                modBC = "3"; //S1006-Base de Calculo = Valor da Venda
                vBC = Util.ToString(iv.ValorTotal, "0.00", '.');
                pRedBC = "0.00";
                pICMS = Util.ToString(iv.PercentualImposto, "0.00", '.');
                vICMS = Util.ToString(valorBase, "0.00", '.');
                // All ST fields are fixed at "0.00", with modBCST "0".
                modBCST = "0";
                pMVAST = "0.00";
                pRedBCST = "0.00";
                vBCST = "0.00";
                pICMSST = "0.00";
                vICMSST = "0.00";
            }

            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS90\\Orig", OrigemMercadoria ?? ""); //S1002-Origem Mercadoria
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS90\\CST", cst ?? ""); //S1004-CST
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS90\\modBC", modBC ?? ""); //S1006-modBC
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS90\\vBC", vBC ?? "");
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS90\\pRedBC", pRedBC ?? "");
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS90\\pICMS", pICMS ?? "");
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS90\\vICMS", vICMS ?? "");
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS90\\modBCST", modBCST ?? "");
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS90\\pMVAST", pMVAST ?? "");
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS90\\pRedBCST", pRedBCST ?? "");
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS90\\vBCST", vBCST ?? "");
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS90\\pICMSST", pICMSST ?? "");
            API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS90\\vICMSST", vICMSST ?? "");
        }

        /// <summary>
        /// Limpa Todas as Informações dos Impostos de um Item da Nota Fiscal de Consumidor Eletrônica.
        /// </summary>
        private static void limparInformacoesImpostosItemNFCe()
        {
            #region Verificação dos Campos "NÃO" preenchidos para "LIMPAR"
            // A group is blanked only when an earlier item filled it and the current item chose
            // another group. The chosen group is left alone, because the new call overwrites it.
            // This must run after the devePreencher flags are set, or the group used last time
            // would never be cleared.
            if (!devePreencherCamposCSOSN102 && camposCSOSN102Preenchidos)
            {
                // Passing a null item makes the fill helper write empty strings to all of its
                // keys.
                preencherCamposCSOSN102(null, null, null);
                camposCSOSN102Preenchidos = false;
            }
            if (!devePreencherCamposCSOSN500 && camposCSOSN500Preenchidos)
            {
                preencherCamposCSOSN500(null, null, null);
                camposCSOSN500Preenchidos = false;
            }
            if (!devePreencherCamposCSOSN900 && camposCSOSN900Preenchidos)
            {
                preencherCamposCSOSN900(null, null, null);
                camposCSOSN900Preenchidos = false;
            }
            // ICMS00, ICMS40 and ICMS60 have no fill helper of their own, so their keys are
            // blanked inline.
            if (!devePreencherCamposICMS00 && camposICMS00Preenchidos)
            {
                API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS00\\Orig", "");
                API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS00\\CST", "");
                API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS00\\modBC", "");
                API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS00\\vBC", "");
                API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS00\\pICMS", "");
                API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS00\\vICMS", "");
                camposICMS00Preenchidos = false;
            }
            if (!devePreencherCamposICMS20 && camposICMS20Preenchidos)
            {
                preencherCamposICMS20(null, null, null);
                camposICMS20Preenchidos = false;
            }
            if (!devePreencherCamposICMS40 && camposICMS40Preenchidos)
            {
                API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS40\\Orig", "");
                API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS40\\CST", "");
                API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS40\\vICMS", "");
                API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS40\\motDesICMS", "");
                camposICMS40Preenchidos = false;
            }
            if (!devePreencherCamposICMS60 && camposICMS60Preenchidos)
            {
                API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS60\\Orig", "");
                API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS60\\CST", "");
                API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS60\\vBCSTRet", "");
                API_NFCe.regAlterarValor_NFCe_Daruma("IMPOSTO\\ICMS\\ICMS60\\vICMSSTRet", "");
                camposICMS60Preenchidos = false;
            }
            if (!devePreencherCamposICMS90 && camposICMS90Preenchidos)
            {
                preencherCamposICMS90(null, null, null);
                camposICMS90Preenchidos = false;
            }
            #endregion
        }

        /// <summary>
        /// Totalizar Nota Fiscal de Consumidor Eletrônica.
        /// </summary>
        /// <param name="venda">Objeto que representa uma venda.</param>
        /// <param name="msgErro">Mensagem de erro caso exista.</param>
        /// <returns>True caso totalização seja bem sucedida; False caso negativo.</returns>
        private static bool totalizarNFCe(Data.Venda venda, out string msgErro)
        {
            // Totalling always sends these fixed values, whatever the sale holds; the venda
            // argument is not read.
            string tipoADValue = "D$";
            string valorDARValue = "0.00";

            Util.GerarLog(TiposLog.NFCe, string.Format("Totalizando NFCe => Tipo D/A:{0},Valor D/A:{1}", tipoADValue, valorDARValue), TiposLogComunicacao.Entrada);
            int ret = API_NFCe.aCFTotalizar_NFCe_Daruma(tipoADValue, valorDARValue);
            // The result of TratarRetorno is returned directly, so despite its name falha is true
            // when totalling succeeded.
            bool falha = API_NFCe.TratarRetorno(ret, out msgErro);
            Util.GerarLog(TiposLog.NFCe, string.Format("Ret:{0},Msg:{1}", ret, msgErro ?? "Nenhuma"), TiposLogComunicacao.Saida);

            return falha;
        }

        /// <summary>
        /// Incluir Pagamentos da Venda na Nota Fiscal de Consumidor Eletrônica.
        /// </summary>
        /// <param name="venda">Objeto que representa uma venda.</param>
        /// <param name="msgErro">Mensagem de erro caso exista.</param>
        /// <returns>True caso inclusão dos pagamentos seja bem sucedida; False caso negativo.</returns>
        private static bool incluirPgtosNFCe(Data.Venda venda, out string msgErro)
        {
            #region "Variáveis"

            // With no payments the loop never runs, so the method returns true and msgErro stays
            // null.
            msgErro = null;
            bool falha = false;

            #endregion

            // Payments are sent in the order that OrdenarPagamentosPorValorTroco returns.
            foreach (Data.Pagamento pgto in Pagamento.OrdenarPagamentosPorValorTroco(venda.Pagamentos))
            {
                // The fiscal description of the payment form is the default. For card payments it
                // is replaced below when a type or special function matches.
                string descrPagtoNFCe = pgto.FormaPagamento.DescricaoFiscal;
                string valorPgtoNFCe = Util.ToString(pgto.Valor, "0.00", '.');

                // The card path runs only when card details are present and have a positive Id.
                // Every other payment goes through the plain payment call.
                if (pgto.DetalhePgtoCartao != null && pgto.DetalhePgtoCartao.Id > 0)
                {
                    // Credit and debit are checked first. The fuel and meal voucher functions only
                    // apply when the payment type is neither of those.
                    if (pgto.DetalhePgtoCartao.TipoPagamentoTEF == TiposPagamentoTEF.Credito)
                        descrPagtoNFCe = "Cartão de Crédito";
                    else if (pgto.DetalhePgtoCartao.TipoPagamentoTEF == TiposPagamentoTEF.Debito)
                        descrPagtoNFCe = "Cartão de Débito";
                    else if (pgto.DetalhePgtoCartao.FuncaoEspecificaTEF == FuncoesEspecificasTEF.ValeCombustivel)
                        descrPagtoNFCe = "Vale Combustível";
                    else if (pgto.DetalhePgtoCartao.FuncaoEspecificaTEF == FuncoesEspecificasTEF.ValeRefeicao)
                        descrPagtoNFCe = "Vale Refeição";

                    // Dedicated TEF sends "2" and any other TEF type sends "1".
                    string tpIntegra = pgto.DetalhePgtoCartao.TipoTEF == TiposTEF.Dedicado ? "2" : "1";

                    string cnpjCredenc = string.Empty;

                    string band = string.Empty;
                    // The brand code on the card details wins. Otherwise the brand of the linked
                    // card is used, and a null BandeiraCartaoId becomes 0, which maps to "99".
                    // With neither source, band stays empty.
                    if (pgto.DetalhePgtoCartao.CodigoBandeira > 0)
                        band = converterCodigoBandeiraCartaoParaNFCe(pgto.DetalhePgtoCartao.CodigoBandeira) ?? string.Empty;
                    else if (pgto.DetalhePgtoCartao.Cartao != null)
                        band = converterCodigoBandeiraCartaoParaNFCe(pgto.DetalhePgtoCartao.Cartao.BandeiraCartaoId ?? 0) ?? string.Empty;

                    //Se não for TEF Dedicado, preenche o CNPJ da credenciadora
                    if (pgto.DetalhePgtoCartao.TipoTEF != TiposTEF.Dedicado)
                    {
                        // Under non-dedicated TEF the acquirer CNPJ on the details is used first,
                        // then the credentialing company of the card. Dedicated TEF always leaves
                        // cnpjCredenc empty.
                        if (!Util.IsNullOrTrimEmpty(pgto.DetalhePgtoCartao.CNPJRedeAdquirente))
                            cnpjCredenc = pgto.DetalhePgtoCartao.CNPJRedeAdquirente;
                        else if (pgto.DetalhePgtoCartao.Cartao != null)
                            cnpjCredenc = Cartao.ObterCNPJEmpresaCredenciadoraCartao(pgto.DetalhePgtoCartao.Cartao) ?? string.Empty;
                    }

                    string aut = pgto.DetalhePgtoCartao.CodigoAutorizacao;
                    // An empty authorization code falls back to the host NSU, and then to an empty
                    // string.
                    if (Util.IsNullOrTrimEmpty(aut))
                        aut = pgto.DetalhePgtoCartao.NSUHost ?? string.Empty;

                    // Always empty. It is sent as the last argument, which the log labels
                    // UsoFuturo.
                    string cnpjPgtoCombustivel = string.Empty;

                    Util.GerarLog(TiposLog.NFCe, string.Format("Incluindo Pgto com Cartão => TipoCartão:{0},Valor:{1},TipoInteg:{2},CNPJCred:{3},Band:{4},Aut:{5},UsoFuturo:{6}",
                        descrPagtoNFCe, valorPgtoNFCe, tpIntegra, cnpjCredenc, band, aut, cnpjPgtoCombustivel), TiposLogComunicacao.Entrada);

                    int ret = API_NFCe.aCFEfetuarPagamentoCartao_NFCe_Daruma(descrPagtoNFCe, valorPgtoNFCe, tpIntegra, cnpjCredenc, band, aut, cnpjPgtoCombustivel);
                    falha = !API_NFCe.TratarRetorno(ret, out msgErro);
                    Util.GerarLog(TiposLog.NFCe, string.Format("Ret:{0},Msg:{1}", ret, msgErro ?? "Nenhuma"), TiposLogComunicacao.Saida);

                    // When the card payment fails and no acquirer CNPJ was sent, guidance naming
                    // the card by IdCartao and DescricaoCartao is appended. It follows the API
                    // message after a blank line, or stands alone when there is none.
                    if (falha && Util.IsNullOrTrimEmpty(cnpjCredenc))
                        msgErro = (Util.IsNullOrTrimEmpty(msgErro) ? string.Empty : msgErro + "\r\n\r\n") + string.Format("{0} - {1}\r\n\r\nPor favor, preencha o campo 'Fornecedor' no cadastro desse cartão no PFWin, e verifique se o fornecedor selecionado possui o CNPJ preenchido corretamente em seu respectivo cadastro.",
                            pgto.DetalhePgtoCartao.IdCartao, pgto.DescricaoCartao);
                }
                else
                {
                    Util.GerarLog(TiposLog.NFCe, string.Format("Incluindo Pgto => Descr:{0},Valor:{1}", descrPagtoNFCe, valorPgtoNFCe), TiposLogComunicacao.Entrada);
                    int ret = API_NFCe.aCFEfetuarPagamento_NFCe_Daruma(descrPagtoNFCe, valorPgtoNFCe);
                    falha = !API_NFCe.TratarRetorno(ret, out msgErro);
                    Util.GerarLog(TiposLog.NFCe, string.Format("Ret:{0},Msg:{1}", ret, msgErro ?? "Nenhuma"), TiposLogComunicacao.Saida);
                }

                // The loop stops at the first rejected payment, so msgErro describes that payment.
                // The payments before it have already been sent.
                if (falha)
                    break;
            }

            return !falha;
        }

        /// <summary>
        /// Converter Código da Bandeira do Cartão para Código Utilizado pela SEFAZ para Nota Fiscal de Consumidor Eletrônica.
        /// </summary>
        /// <param name="idBandeira">Código Identificador da Bandeira do Cartão.</param>
        /// <returns>Código da Bandeira do Cartão para SEFAZ.</returns>
        private static string converterCodigoBandeiraCartaoParaNFCe(int idBandeira)
        {
            string codigoBandeira;

            //Mapear das bandeiras que temos para as exigidas pela SEFAZ...

            switch (idBandeira)
            {
                // Only four brands have their own codes. Any other id, including 0, gives "99", so
                // the method never returns null.
                case (int)TiposBandeiraCartao.Visa: codigoBandeira = "01"; break;
                case (int)TiposBandeiraCartao.Mastercard: codigoBandeira = "02"; break;
                case (int)TiposBandeiraCartao.American: codigoBandeira = "03"; break;
                case (int)TiposBandeiraCartao.Hipercard: codigoBandeira = "04"; break;
                default: codigoBandeira = "99"; break;
            }

            return codigoBandeira;
        }

        /// <summary>
        /// Informar Dados da Transportadora contida na Nota Fiscal de Consumidor Eletrônica.
        /// </summary>
        /// <param name="venda">Objeto que representa uma venda.</param>
        /// <param name="msgErro">Mensagem de erro caso exista.</param>
        /// <returns>True caso informação dos dados da transportadora seja bem sucedida; False caso negativo.</returns>
        private static bool informarDadosTransportadoraNFCe(Data.Venda venda, out string msgErro)
        {
            msgErro = null;

            // Carrier data is only sent for sales that contain fuel items. Other sales succeed at
            // once with msgErro null.
            if (!Venda.VerificarSeVendaContemItensCombustivel(venda))
                return true;

            // Every carrier field comes from the system registration. The CNPJ is taken as the
            // digits of NumeroSerieRegistroPdv, and the state registration is reduced to digits.
            string cnpjTransp = Util.ObterApenasNumeros(Sistema.Registro.NumeroSerieRegistroPdv);
            string razaoSocialTransp = Sistema.Registro.RazaoSocial;
            string ieTransp = Util.ObterApenasNumeros(Sistema.Registro.InscricaoEstadual);
            string enderecoTransp = Sistema.Registro.Endereco;
            string cidadeTransp = Sistema.Registro.Cidade;
            string ufTransp = Sistema.Registro.UF;

            Util.GerarLog(TiposLog.NFCe, string.Format("Informando os dados da transportadora => CNPJ:{0},Nome:{1},IE:{2},End:{3},Mun:{4},UF:{5}",
                cnpjTransp, razaoSocialTransp, ieTransp, enderecoTransp, cidadeTransp, ufTransp), TiposLogComunicacao.Entrada);

            int ret = API_NFCe.aCFIdentificarTransportadora_NFCe_Daruma(cnpjTransp, razaoSocialTransp, ieTransp,
                    enderecoTransp, cidadeTransp, ufTransp);
            // As in totalizarNFCe, the result of TratarRetorno is returned as it is, so true means
            // the carrier data was accepted.
            bool falha = API_NFCe.TratarRetorno(ret, out msgErro);

            Util.GerarLog(TiposLog.NFCe, string.Format("Ret:{0},Msg:{1}", ret, msgErro ?? "Nenhuma"), TiposLogComunicacao.Saida);

            return falha;
        }

        /// <summary>
        /// Encerra a Nota Fiscal de Consumidor Eletrônica.
        /// </summary>
        /// <param name="venda">Objeto que representa uma venda.</param>
        /// <param name="msgErro">Mensagem de erro caso exista.</param>
        /// <returns>Dados da geração da NFCe; null caso a nota não tenha sido gerada.</returns>
        private static Data.NFCe encerrarNFCe(Data.Venda venda, int numNFConfiguradoXMLAntesEmissaoNFCe,
            out int numNFConfiguradoXMLAposEmissaoNFCe, out string msgErro)
        {
            // The out number stays 0 unless the rejected-close path below reads it from the XML.
            numNFConfiguradoXMLAposEmissaoNFCe = 0;
            msgErro = null;
            string textoCompl = string.Empty;

            // The complementary text is built in this order: the driver and vehicle line, the
            // fueling data when that special feature is active, and the receipt text. The result
            // is then formatted as a whole.
            incluirDadosMotoristaVeiculo(venda, ref textoCompl);

            string _dadosAbast = string.Empty;

            if (Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.EnviarInformacoesSobreAbastecimentoDeCombustivelParaTextoComplementarDaNFCe))
            {
                _dadosAbast = Fiscal.ObterTextoDadosAbastecimentos_DadosAdicionaisNotasFiscais(venda);

                if (!Util.IsNullOrTrimEmpty(_dadosAbast))
                    textoCompl += _dadosAbast + "\r\n";
            }

            textoCompl += Venda.DefinirTextoComplementarCupom(venda, false, false, false, false);

            textoCompl = formatarTextoNFCe(textoCompl);

            Util.GerarLog(TiposLog.NFCe, string.Format("Encerrando NFCe => Texto Compl:{0}", textoCompl), TiposLogComunicacao.Entrada);

            // When printing uses a text file, a leftover formatted file is deleted before closing.
            // Any error is ignored, so a file that cannot be deleted does not stop the close.
            if (Sistema.ImpressaoNFCeUsandoArquivoTexto && System.IO.File.Exists(System.IO.Path.Combine(Util.PastaExecutavel, "arquivoFormatado.txt")))
            {
                try
                {
                    System.IO.File.Delete(System.IO.Path.Combine(Util.PastaExecutavel, "arquivoFormatado.txt"));
                }
                catch
                {
                }
            }

            int ret = API_NFCe.tCFEncerrar_NFCe_Daruma(textoCompl);

            // falha holds the result of TratarRetorno, which is true when the close was accepted.
            // The !falha test below is therefore the rejected path.
            bool falha = API_NFCe.TratarRetorno(ret, out msgErro);
            Util.GerarLog(TiposLog.NFCe, string.Format("Ret:{0},Msg:{1}", ret, msgErro ?? "Nenhuma"), TiposLogComunicacao.Saida);

            #region Verificação se Teve Erro, mas a Nota Foi Gerada; Se sim, Gera XML mesmo assim!

            int codigoRetornoSefaz;

            // obterAvisoErro replaces the message from TratarRetorno and yields the SEFAZ return
            // code, which both paths below use.
            obterAvisoErro(out msgErro, out codigoRetornoSefaz);

            if (!falha)
            {
                string _msgErroLido;

                // If the number of the last generated XML cannot be read, no record is returned.
                // The read error only fills msgErro when obterAvisoErro gave no message.
                if (!lerNumeroUltimaNFCeGeradaXML(out numNFConfiguradoXMLAposEmissaoNFCe, out _msgErroLido))
                {
                    if (Util.IsNullOrTrimEmpty(msgErro))
                        msgErro = _msgErroLido;
                    return (Data.NFCe)null;
                }

                //Verifica se já surgiu um novo arquivo XML da NFCe e se o retorno "false" não pode ter sido causado por um motivo qualquer que NÃO exija 
                //o salvamento da nota na lista de notas de contingência (caso já esteja autorizada ou em contingência online).
                //Ex: Regime Tributário como Simples para Cliente CNPJ não informado e "Tipo Emitente" > "Normal - Todos" em vez de "Simples Nacional".
                if (numNFConfiguradoXMLAposEmissaoNFCe > numNFConfiguradoXMLAntesEmissaoNFCe)
                {
                    if (verificarCodigoSituacaoReferenteGeracaoNotaAutorizada(codigoRetornoSefaz))
                    {
                        falha = true;
                        ret = 1; //NFCe Autorizada
                    }
                    else if (verificarCodigoSituacaoReferenteContingenciaOnline(codigoRetornoSefaz))
                    {
                        falha = true;
                        ret = 3; //NFCe em contingência online
                    }
                    else if (codigoRetornoSefaz == 28)
                    {
                        falha = true;
                        ret = 2; //Nota Emitida de Forma Totalmente Offline
                    }
                }
            }
            #endregion

            #region Informa os Dados Pertinentes da Geração da NFCe

            Data.NFCe _nfcePFWin = null;

            // This covers an accepted close and a recovered rejection. ret becomes the send
            // situation when SituacoesEnvioGeracaoNFCe defines that value, and the enum default
            // otherwise.
            if (falha)
            {
                _nfcePFWin = new Data.NFCe();

                _nfcePFWin.NumeroTerminalEmissor = Sistema.NumeroTerminal;
                _nfcePFWin.CodigoRetornoSefazGeracao = codigoRetornoSefaz;

                if (Enum.IsDefined(typeof(SituacoesEnvioGeracaoNFCe), ret))
                    _nfcePFWin.SituacaoEnvioGeracao = (SituacoesEnvioGeracaoNFCe)ret;
                else
                    _nfcePFWin.SituacaoEnvioGeracao = default(SituacoesEnvioGeracaoNFCe);
            }
            else if (numNFConfiguradoXMLAposEmissaoNFCe > numNFConfiguradoXMLAntesEmissaoNFCe)
            {
                _nfcePFWin = new Data.NFCe();

                _nfcePFWin.NumeroTerminalEmissor = Sistema.NumeroTerminal;
                _nfcePFWin.CodigoRetornoSefazGeracao = codigoRetornoSefaz;
                _nfcePFWin.DescricaoMotivoRejeicao = Util.SubstringEx(msgErro ?? "", 300);

                _nfcePFWin.SituacaoEnvioGeracao = SituacoesEnvioGeracaoNFCe.TotalmenteAutorizada;
                _nfcePFWin.SituacaoAutorizacaoGeracao = SituacoesAutorizacaoGeracaoNFCe.Rejeitada;
            }

            #endregion

            // Null means the close was rejected and no new XML note was found.
            return _nfcePFWin;
        }

        /// <summary>
        /// Incluir Dados do Motorista e Veículo no Texto Complementar da Nota de Consumidor Eletrônica.
        /// </summary>
        /// <param name="venda">Objeto que representa uma venda.</param>
        /// <param name="textoComplementar">Texto Complementar de uma Nota de Consumidor Eletrônica.</param>
        private static void incluirDadosMotoristaVeiculo(Data.Venda venda, ref string textoComplementar)
        {
            if (Sistema.IncluirDadosMotoristaVeiculoNaNFCe)
            {
                #region CPF Motorista
                string cpfMotoristaValue = string.Empty;

                // Only the part before the first '/' is kept, after outer spaces and slashes are
                // trimmed, and then reduced to digits. For example "123.456.789-00/abc" gives
                // "12345678900".
                if (!Util.IsNullOrTrimEmpty(venda.Motorista))
                    cpfMotoristaValue = Util.ObterApenasNumeros(venda.Motorista.Trim(' ', '/').Split('/')[0]);

                // With no driver CPF, the method returns and nothing is appended, even when a
                // plate or mileage is present.
                if (Util.IsNullOrTrimEmpty(cpfMotoristaValue))
                    return; //Sem dados de motorista, não seguimos Lei NT 2015.005
                #endregion

                #region Placa do Veículo

                string placaVeiculoValue = string.Empty;

                if (!Util.IsNullOrTrimEmpty(venda.PlacaVeiculo))
                {
                    // Outer spaces and hyphens are removed, so "ABC-1234" gives "ABC1234". A value
                    // that is only spaces and hyphens stays empty.
                    string tmpPlacaVeiculo = venda.PlacaVeiculo.Trim().Replace("-", "");

                    if (!Util.IsNullOrTrimEmpty(tmpPlacaVeiculo))
                        placaVeiculoValue = tmpPlacaVeiculo;
                }

                #endregion

                #region Kilometragem do Veículo

                string kilometragemVeiculoValue = string.Empty;

                // A mileage of zero or less is left empty rather than sent as "0".
                if (venda.Kilometragem > 0)
                    kilometragemVeiculoValue = venda.Kilometragem.ToString();

                #endregion

                // Missing parts keep their slashes. For example a CPF of 12345678900, no plate and
                // 1500 km give "/12345678900//1500/" followed by a line break.
                textoComplementar += string.Format("/{0}/{1}/{2}/", cpfMotoristaValue, placaVeiculoValue, kilometragemVeiculoValue) + "\r\n";
            }
        }
    }
}
