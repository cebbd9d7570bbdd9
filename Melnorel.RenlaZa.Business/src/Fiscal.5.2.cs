/*
 * Provides static helpers for the Fiscal class that turn sale data into fiscal file content and
 * check stored table hashes. obterValoresItemParaArquivoPAFECF splits an item's discount,
 * surcharge and total, and the two code builders map a tax or partial-totalizer type to a text
 * code. gerarLinhaRegistroJ1 and gerarLinhaRegistroJ2 put values into fixed-width fields of a
 * LinhaArquivoFiscal. The three validarHashCodeIdsTabela overloads compare a count-and-sum digest
 * of record ids with the value kept in ControleAlteracaoDados, the range overload calling the
 * per-day one once for each day.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Business.Properties;
using Melnorel.RenlaZa.Business.CertificadoDigital;
using Melnorel.RenlaZa.Data.TefDiscado;
using Melnorel.RenlaZa.Business.Sistemas_Fiscais.PAFECF;
using Melnorel.RenlaZa.ECF;
using System.Xml.Serialization;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Faz chamadas para equipamentos fiscais.
    /// </summary>
    public partial class Fiscal
    {
        #region Métodos estáticos privados

        /// <summary>
        /// Works out the discount, surcharge and total written for one sale item, folding in any
        /// share of a subtotal discount or surcharge spread onto the item. Any
        /// TipoDescontoAcrescimo other than Acrescimo takes the discount side in the first branch.
        /// </summary>
        private static void obterValoresItemParaArquivoPAFECF(ItemVenda iv, out double descontoItem, out double acrescimoItem, out double valorTotalItem)
        {
            // Both adjustments start at zero so exactly one of them carries a value and the other
            // stays 0 in every path.
            descontoItem = 0;
            acrescimoItem = 0;
            valorTotalItem = iv.ValorTotal;

            // A non-zero spread share means the item's own adjustment and its share are combined,
            // and the total moves by the share.
            if (iv.ValorRateadoDescontoAcrescimoSubtotal != 0)
            {
                // Example: ValorTotal 10.00, ValorDescontoAcrescimo 1.00 as a discount, share
                // -0.50 gives descontoItem 1.00 - (-0.50) = 1.50 and valorTotalItem 10.00 +
                // (-0.50) = 9.50. For a surcharge the share is added instead, so 1.00 and 0.50
                // give 1.50.
                if (iv.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo)
                    acrescimoItem = Math.Round(iv.ValorDescontoAcrescimo + iv.ValorRateadoDescontoAcrescimoSubtotal, 2);
                else
                    descontoItem = Math.Round(iv.ValorDescontoAcrescimo - iv.ValorRateadoDescontoAcrescimoSubtotal, 2);

                // Only this branch rounds the total to 2 places; with no spread share the item's
                // ValorTotal is passed through unchanged.
                valorTotalItem = Math.Round(valorTotalItem + iv.ValorRateadoDescontoAcrescimoSubtotal, 2);
            }
            else
            {
                // Without a spread share the item's own value goes to whichever side its type
                // names, and a type that is neither discount nor surcharge leaves both at 0.
                descontoItem = iv.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto ? iv.ValorDescontoAcrescimo : 0;
                acrescimoItem = iv.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo ? iv.ValorDescontoAcrescimo : 0;
            }
        }

        #endregion

        #region Métodos estáticos Públicos

        /// <summary>
        /// Maps a Reducao Z partial totalizer to its text code. Only the ICMS discount and
        /// surcharge types use the ECF index and rate, and any type not listed yields an empty
        /// string.
        /// </summary>
        public static string ObterCodigoFiscalTotalizadorParcialRZ(TotalizadorParcialReducaoZ totParcRZ)
        {
            string strCodFiscal = string.Empty;
            switch (totParcRZ.TipoTotalizador)
            {
                case TiposTotalizadorParcialReducaoZ.DescontoICMS:
                    // The format gives two digits of index, a letter, then the rate times 100 in
                    // four digits. Example: IndiceECF 1 and Percentual 18 give "01T1800", and 7.5
                    // gives "01T0750". IndiceECF is not clamped here as it is in
                    // obterCodigoTributacaoFisco.
                    strCodFiscal = string.Format("{0:00}T{1:0000}", totParcRZ.IndiceECF, totParcRZ.Percentual * 100);
                    break;
                case TiposTotalizadorParcialReducaoZ.AcrescimoICMS:
                    strCodFiscal = string.Format("{0:00}S{1:0000}", totParcRZ.IndiceECF, totParcRZ.Percentual * 100);
                    break;
                case TiposTotalizadorParcialReducaoZ.DescontoISSQN:
                    // The remaining types map to fixed literal codes that do not depend on index
                    // or rate.
                    strCodFiscal = "F1";
                    break;
                case TiposTotalizadorParcialReducaoZ.AcrescimoISSQN:
                    strCodFiscal = "FS1";
                    break;
                case TiposTotalizadorParcialReducaoZ.DescontoIsencaoICMS:
                    strCodFiscal = "I1";
                    break;
                case TiposTotalizadorParcialReducaoZ.AcrescimoIsencaoICMS:
                    strCodFiscal = "IS1";
                    break;
                case TiposTotalizadorParcialReducaoZ.DescontoNaoIncidenciaICMS:
                    strCodFiscal = "N1";
                    break;
                case TiposTotalizadorParcialReducaoZ.AcrescimoNaoIncidenciaICMS:
                    strCodFiscal = "NS1";
                    break;
                case TiposTotalizadorParcialReducaoZ.DescontoOutrasFiscalNaoFiscal:
                    strCodFiscal = "OPNF";
                    break;
                case TiposTotalizadorParcialReducaoZ.DescontoSubsTributariaTrib:
                    strCodFiscal = "DT";
                    break;
                case TiposTotalizadorParcialReducaoZ.DescontoSubsTributariaIsenta:
                    strCodFiscal = "DS";
                    break;
                case TiposTotalizadorParcialReducaoZ.DescontoSubsTributariaOutros:
                    strCodFiscal = "DO";
                    break;
                case TiposTotalizadorParcialReducaoZ.AcrescimoSubsTributariaTrib:
                    strCodFiscal = "AT";
                    break;
                case TiposTotalizadorParcialReducaoZ.AcrescimoSubsTributariaIsenta:
                    strCodFiscal = "AS";
                    break;
                case TiposTotalizadorParcialReducaoZ.AcrescimoSubsTributariaOutros:
                    strCodFiscal = "AO";
                    break;
                case TiposTotalizadorParcialReducaoZ.CancelamentoAcrescimoICMS:
                    strCodFiscal = "Can-T";
                    break;
                case TiposTotalizadorParcialReducaoZ.CancelamentoAcrescimoISSQN:
                    strCodFiscal = "Can-S";
                    break;
                case TiposTotalizadorParcialReducaoZ.CancelamentoAcrescimoOutrasFiscalNaoFiscal:
                    strCodFiscal = "Can-O";
                    break;
                case TiposTotalizadorParcialReducaoZ.IOF:
                    strCodFiscal = "IOF";
                    break;
            }
            return strCodFiscal;
        }

        /// <summary>
        /// Builds the tax code for a sale item from its tax type, ECF rate index and rate. ICMS and
        /// ISSQN use the same index-and-rate format as ObterCodigoFiscalTotalizadorParcialRZ, the
        /// other listed types get fixed codes, and an unlisted type returns an empty string.
        /// </summary>
        private static string obterCodigoTributacaoFisco(TiposTributacaoItemVenda tipoTributacaoItemVenda, short indiceAliquotaECF, double percentualImposto)
        {
            string strCodFiscal = string.Empty;
            // A negative index is replaced by 0, so the two-digit index part reads "00" rather
            // than carrying a minus sign.
            if (indiceAliquotaECF < 0)
                indiceAliquotaECF = 0;

            switch (tipoTributacaoItemVenda)
            {
                case TiposTributacaoItemVenda.ICMS:
                    // Example: index 3 and rate 12 give "03T1200"; the ISSQN case below differs
                    // only in the letter S.
                    strCodFiscal = string.Format("{0:00}T{1:0000}", indiceAliquotaECF, percentualImposto * 100);
                    break;
                case TiposTributacaoItemVenda.Isento:
                    strCodFiscal = "I1";
                    break;
                case TiposTributacaoItemVenda.NaoIncid:
                    strCodFiscal = "N1";
                    break;
                case TiposTributacaoItemVenda.FaseRentencao:
                    strCodFiscal = "F1";
                    break;
                case TiposTributacaoItemVenda.ISSQN:
                    strCodFiscal = string.Format("{0:00}S{1:0000}", indiceAliquotaECF, percentualImposto * 100);
                    break;
                case TiposTributacaoItemVenda.ISSQNIsento:
                    strCodFiscal = "IS1";
                    break;
                case TiposTributacaoItemVenda.ISSQNNaoIncid:
                    strCodFiscal = "NS1";
                    break;
                case TiposTributacaoItemVenda.ISSQNFaseRetencao:
                    strCodFiscal = "FS1";
                    break;
            }
            return strCodFiscal;
        }

        /// <summary>
        /// Checks ids that are not tied to a day or ECF by passing DateTime.MinValue and a null ECF
        /// to the full overload.
        /// </summary>
        private static bool validarHashCodeIdsTabela(Type tipo, List<int> ids)
        {
            return validarHashCodeIdsTabela(tipo, DateTime.MinValue, null, ids);
        }

        /// <summary>
        /// Returns true when the check does not apply or the stored hash matches the ids. Returns
        /// false, after logging, when a stored control record disagrees. When a control record
        /// exists, ids must not be null, since its Count and values are read.
        /// </summary>
        private static bool validarHashCodeIdsTabela(Type tipo, DateTime data, Data.ECF ecf, List<int> ids)
        {
            #region Configurações iniciais
            // When the state does not adopt PAF-ECF the check is skipped and every set of ids
            // passes.
            if (!CacheDados.UFAdotaPAFECF)
                return true;

            // Types without control information are not hash-checked at all.
            InfoControleAlteracaoDadosTabela infosControleAlteracao = Business.Fiscal.ObterInformacoesControleAlteracaoDadosTabela(tipo);
            if (infosControleAlteracao == null)
                return true;

            // The control record is looked up for the current session by type, day and ECF.
            ControleAlteracaoDados controleAlteracao = Business.Fiscal.RecuperarControleAlteracaoDados(Business.Sistema.Sessao, tipo, data, ecf);
            // No control record for the day is valid only if there are also no ids, so stored rows
            // without a matching record fail.
            if (controleAlteracao == null)
                return ids.IsNullOrEmpty();

            // The digest text is the id count and sum joined by a bar. Example: ids 3, 5 and 10
            // give "3|18". Summing as long keeps large id sets from overflowing int.
            string strHashStr = string.Format("{0}|{1}", ids.Count, ids.ConvertAll(i => (long)i).Sum());
            string hashCodeCalculado = Business.Sistema.Criptografia.Criptografar(Constantes.ChaveCriptografiaDados, strHashStr);
            #endregion

            // The comparison is made on the encrypted text, so the freshly encrypted digest must
            // equal the stored value exactly.
            if (controleAlteracao.HashCodeConteudoTabela == hashCodeCalculado)
                return true;

            // On mismatch the stored value is decrypted only so that both plain digests can be
            // written to the log.
            string hashCodeRecuperado = Sistema.Criptografia.Descriptografar(Constantes.ChaveCriptografiaDados, controleAlteracao.HashCodeConteudoTabela);

            // The log names the table, day and ECF id, using 0 when no ECF was given.
            Util.GerarLog(TiposLog.FAT, string.Format("HashCode inválido na faixa: Tabela {0} - Data {1:dd/MM/yyyy} - ECF {2}. Calculado: {3} - Gravado: {4}", infosControleAlteracao.NomeTabela, data, ecf != null ? ecf.Id : 0, strHashStr, hashCodeRecuperado));
            return false;
        }

        /// <summary>
        /// Validates every day from dataInicial to dataFinal by grouping the objects' ids by the
        /// day of their date property. It returns true when the type has no control information or
        /// the range is empty, with dataInicial after dataFinal, and stops at the first failing
        /// day.
        /// </summary>
        private static bool validarHashCodeIdsTabela(Type tipo, DateTime dataInicial, DateTime dataFinal, Data.ECF ecf, List<object> objetos)
        {
            InfoControleAlteracaoDadosTabela infosControleAlteracao = Business.Fiscal.ObterInformacoesControleAlteracaoDadosTabela(tipo);
            if (infosControleAlteracao == null)
                return true;

            // The ids are keyed by calendar day so that each per-day check receives only the ids
            // of that day.
            Dictionary<DateTime, List<int>> ids = new Dictionary<DateTime, List<int>>();
            foreach (var objeto in objetos)
            {
                // Both properties are read by reflection as nullable values. A null date falls
                // into the DateTime.MinValue day and a null id counts as 0 in that day's sum.
                DateTime dataValor = ((DateTime?)infosControleAlteracao.PropriedadeData.GetValue(objeto, null)).GetValueOrDefault();
                int idValor = ((int?)infosControleAlteracao.PropriedadeId.GetValue(objeto, null)).GetValueOrDefault();

                // The list for a day is created on its first object; objects from the same day are
                // then appended to it.
                if (!ids.ContainsKey(dataValor.Date))
                    ids.Add(dataValor.Date, new List<int>());

                ids[dataValor.Date].Add(idValor);
            }

            // Both range ends are cut to their date so the loop steps by whole days, including
            // dataFinal itself.
            DateTime dt = dataInicial.Date;
            bool valido = true;
            while (dt <= dataFinal.Date)
            {
                // A day with no objects is still checked with an empty list, so a control record
                // with a stored hash for that day makes the range fail.
                if (ids.ContainsKey(dt))
                    valido = validarHashCodeIdsTabela(tipo, dt, ecf, ids[dt]);
                else
                    valido = validarHashCodeIdsTabela(tipo, dt, ecf, new List<int>());

                // A second log line records the failing day in the range context before the loop
                // stops, so later days are not checked.
                if (!valido)
                {
                    Util.GerarLog(TiposLog.FAT, string.Format("HashCode inválido na faixa: Tabela {0} - Data {1:dd/MM/yyyy} - ECF {2}", infosControleAlteracao.NomeTabela, dt, ecf != null ? ecf.Id : 0));
                    break;
                }

                dt = dt.AddDays(1);
            }
            return valido;
        }

        /// <summary>
        /// Builds a J1 line with one field for each argument plus a trailing document model code.
        /// The field widths add up to 207 characters, and the order of the fields is the layout of
        /// the record.
        /// </summary>
        private static Melnorel.RenlaZa.Business.ArquivosFiscais.LinhaArquivoFiscal gerarLinhaRegistroJ1(string cnpjEmitente, DateTime dataEmissao, double subtotal, double descontoSobreSubtotal, bool descontoSobreSubtotalPercentual, double acrescimoSobreSubtotal, bool acrescimoSobreSubtotalPercentual, double valorTotalLiquido, bool documentoCancelado, double valorCancelamentoAcrescimoSobreSubtotal, bool descontoAplicadoAntesAcrescimoSobreSubtotal, string nomeDestinatario, string cpfCnpjDestinatario, long numeroDocumento, string serieDocumento, string chaveAcessoDocumento, TiposDocumentosFiscaisAlternativosPAFECF tipoDocumento)
        {
            // The first five fields are the record tag, emitter CNPJ digits only, emission date,
            // subtotal and subtotal discount.
            Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal[] campos = new[]
            {
                new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Alfanumerico, 2, "J1"),
                new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Numerico, 14, Util.ObterApenasNumeros(cnpjEmitente)),
                new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Data, 8, dataEmissao),
                new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Numerico, 14, subtotal),
                new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Numerico, 13, descontoSobreSubtotal)
            };

            Melnorel.RenlaZa.Business.ArquivosFiscais.LinhaArquivoFiscal linha = new Melnorel.RenlaZa.Business.ArquivosFiscais.LinhaArquivoFiscal();
            linha.AddRange(campos);

            // Each boolean becomes a one-letter flag: P or V for percent or value, S or N for
            // cancelled, and later D or A for discount before surcharge.
            linha.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Alfanumerico, 1, descontoSobreSubtotalPercentual ? "P" : "V"));
            linha.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Numerico, 13, acrescimoSobreSubtotal));
            linha.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Alfanumerico, 1, acrescimoSobreSubtotalPercentual ? "P" : "V"));
            linha.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Numerico, 14, valorTotalLiquido));
            linha.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Alfanumerico, 1, documentoCancelado ? "S" : "N"));
            linha.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Numerico, 13, valorCancelamentoAcrescimoSobreSubtotal));
            linha.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Alfanumerico, 1, descontoAplicadoAntesAcrescimoSobreSubtotal ? "D" : "A"));
            linha.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Alfanumerico, 40, nomeDestinatario));
            // CPF or CNPJ of the recipient is reduced to digits before going into the 14-wide
            // numeric field.
            linha.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Numerico, 14, Util.ObterApenasNumeros(cpfCnpjDestinatario)));
            linha.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Numerico, 10, numeroDocumento));
            linha.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Alfanumerico, 3, serieDocumento));
            linha.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Numerico, 44, chaveAcessoDocumento));

            // The model code is 1 for CF and 2 for NFe, and every other document type gets 3.
            int codigoModeloDocumentoFiscal = 3;
            if (tipoDocumento == TiposDocumentosFiscaisAlternativosPAFECF.CF)
                codigoModeloDocumentoFiscal = 1;
            else if (tipoDocumento == TiposDocumentosFiscaisAlternativosPAFECF.NFe)
                codigoModeloDocumentoFiscal = 2;
            linha.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Numerico, 1, codigoModeloDocumentoFiscal));

            return linha;
        }

        /// <summary>
        /// Builds a J2 item line with eighteen fields and then the model code, with field widths
        /// adding up to 256 characters. Amounts are scaled to whole numbers: quantity and unit
        /// price times 1000, discount, surcharge and total times 100.
        /// </summary>
        private static Melnorel.RenlaZa.Business.ArquivosFiscais.LinhaArquivoFiscal gerarLinhaRegistroJ2(string cnpjEmitente, DateTime dataEmissao, short numeroItem, string codigoProdutoServico, string descricaoProdutoServico, double quantidade, string siglaUnidadeMedida, double precoUnitario, double descontoSobreItem, double acrescimoSobreItem, double valorTotalItem, string codigoTotalizadorParcial, short qtdCasasDecimaisCampoQuantidade, short qtdCasasDecimaisCampoPrecoUnitario, long numeroDocumento, string serieDocumento, string chaveAcessoDocumento, TiposDocumentosFiscaisAlternativosPAFECF tipoDocumento)
        {
            // Example of the scaling: quantity 1.5 becomes 1500, price 2.345 becomes 2345,
            // discount 0.50 becomes 50 and total 3.52 becomes 352. The decimal-place counts passed
            // in are written as they are and do not change these factors. The description is
            // passed through SubstringEx(100) to fit its 100-wide field.
            Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal[] campos = new[]
            {
                new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Alfanumerico, 2, "J2"),
                new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Numerico, 14, Util.ObterApenasNumeros(cnpjEmitente)),
                new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Data, 8, dataEmissao),
                new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Numerico, 3, numeroItem),
                new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Alfanumerico, 14, codigoProdutoServico),
                new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Alfanumerico, 100, descricaoProdutoServico.SubstringEx(100)),
                new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Numerico, 7, Math.Round(quantidade * 1000, 3)),
                new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Alfanumerico, 3, siglaUnidadeMedida),
                new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Numerico, 8, Math.Round(precoUnitario * 1000, 3)),
                new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Numerico, 8, Math.Round(descontoSobreItem * 100, 0)),
                new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Numerico, 8, Math.Round(acrescimoSobreItem * 100, 0)),
                new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Numerico, 14, Math.Round(valorTotalItem * 100, 2)),
                new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Alfanumerico, 7, codigoTotalizadorParcial),
                new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Numerico, 1, qtdCasasDecimaisCampoQuantidade),
                new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Numerico, 1, qtdCasasDecimaisCampoPrecoUnitario),
                new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Numerico, 10, numeroDocumento),
                new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Alfanumerico, 3, serieDocumento),
                new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Numerico, 44, chaveAcessoDocumento)
            };

            Melnorel.RenlaZa.Business.ArquivosFiscais.LinhaArquivoFiscal linha = new Melnorel.RenlaZa.Business.ArquivosFiscais.LinhaArquivoFiscal();
            linha.AddRange(campos);

            // Same model mapping as in gerarLinhaRegistroJ1: 1 for CF, 2 for NFe, 3 for all other
            // types.
            int codigoModeloDocumentoFiscal = 3;
            if (tipoDocumento == TiposDocumentosFiscaisAlternativosPAFECF.CF)
                codigoModeloDocumentoFiscal = 1;
            else if (tipoDocumento == TiposDocumentosFiscaisAlternativosPAFECF.NFe)
                codigoModeloDocumentoFiscal = 2;
            linha.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(Melnorel.RenlaZa.Business.ArquivosFiscais.TiposCampoArquivoFiscal.Numerico, 1, codigoModeloDocumentoFiscal));

            return linha;
        }
        #endregion
    }
}
