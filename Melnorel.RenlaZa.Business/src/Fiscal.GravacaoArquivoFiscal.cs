/*
 * Turns fueling records and sale items into fiscal file lines, renders them as text files, and
 * runs the steps that surround RZ emission. The two gerarLinha methods build a LinhaArquivoFiscal
 * from typed CampoArquivoFiscal fields, in a fixed order and width. When a stored HashCodePAFECF
 * differs from what GerarHashCodePAFECF computes now, they mark the content with '?'. gerarArquivo
 * and gerarArquivoSped render those fields as fixed-width or pipe-delimited text, write it with
 * File.WriteAllLines and can call IncluirAssinaturaDigitalEAD on the written file; write errors
 * are shown to the user and not rethrown. The ExecutarProcedimentos methods act only when
 * Sistema.VersaoClientePadraoNacional is set, and the after-RZ one builds the register files
 * before running executarProcedimentosVinculadosEmissaoRZ.
 */
namespace Melnorel.RenlaZa.Business
{
    using Melnorel.RenlaZa.Business.ArquivosFiscais;
    using Melnorel.RenlaZa.Data;
    using Melnorel.RenlaZa.Data.Enum;
    using Melnorel.RenlaZa.Reports;
    using log4net;
    using NHibernate.Criterion;
    using System;
    using System.Collections.Generic;
    using System.IO;

    public partial class Fiscal
    {
        /// <summary>
        /// Builds one C2 line for a fueling. Each Add appends the next column, so the order of the
        /// Add calls is the record layout; the widths are 2, 14, 15, 3, 3, 3, 20, 8, 6, 15, 15, 10,
        /// 20, 8, 6, 9, 6 and 10. A failed hash check does not stop the line from being built; it
        /// only marks the fuel description.
        /// </summary>
        private static Melnorel.RenlaZa.Business.ArquivosFiscais.LinhaArquivoFiscal gerarLinhaRegistroC2TabelaAbastecimentoAutomacao(Fiscal.AbastecimentoGenerico abastecimento, Melnorel.RenlaZa.Data.ItemVenda itemVendaComAutomacao, string cnpjEmpresa, Melnorel.RenlaZa.Data.ItemVendaLancamentoManual itemVendaManualComAutomacao)
        {
            // Integrity flag: starts true and becomes false at the first hash mismatch. The bico
            // and ECF checks run only while it is still true.
            bool a = true;
            // The nozzle comes from AbastecimentoAutomacao when present, otherwise from
            // AbastecimentoPendente, so at least one of the two must be set.
            Melnorel.RenlaZa.Data.Bico bico = (abastecimento.AbastecimentoAutomacao != null) ? abastecimento.AbastecimentoAutomacao.Bico : abastecimento.AbastecimentoPendente.Bico;
            if (abastecimento.AbastecimentoAutomacao != null)
            {
                a = GerarHashCodePAFECF(abastecimento.AbastecimentoAutomacao) == abastecimento.AbastecimentoAutomacao.HashCodePAFECF;
            }
            if (a)
            {
                a = GerarHashCodePAFECF(bico) == bico.HashCodePAFECF;
            }
            // The ECF hash is checked only for an emitted coupon whose sale has a persisted ECF
            // (Id > 0). This is the same Situacao and item test that later fills the ECF serial
            // columns.
            if ((abastecimento.Situacao == SituacoesAbastecimentoAutomacao.EmitidoCupomFiscal) && ((itemVendaComAutomacao != null) && ((itemVendaComAutomacao.Venda != null) && ((itemVendaComAutomacao.Venda.ECF != null) && (itemVendaComAutomacao.Venda.ECF.Id > 0)))) && a)
            {
                a = GerarHashCodePAFECF(itemVendaComAutomacao.Venda.ECF) == itemVendaComAutomacao.Venda.ECF.HashCodePAFECF;
            }
            LinhaArquivoFiscal line = new LinhaArquivoFiscal {
                new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "C2"),
                new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, cnpjEmpresa),
                new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 15, abastecimento.AbastecimentoPendenteId),
                new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, abastecimento.NumeroTanque),
                new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, abastecimento.NumeroBomba),
                new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, abastecimento.NumeroBico)
            };
            string valor = abastecimento.Combustivel.Descricao;
            // After a failed check, spaces inside the fuel description become '?', for example
            // "ETANOL COMUM" becomes "ETANOL?COMUM". The fourth argument below also selects '?'
            // instead of ' ' as the fill character.
            if (!a)
            {
                valor = valor.Replace(' ', '?');
            }
            line.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, valor, (a ? ' ' : '?')));
            line.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, abastecimento.DataHoraAutomacao));
            line.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(TiposCampoArquivoFiscal.Hora, 6, abastecimento.DataHoraAutomacao));
            // Encerrantes are scaled by 1000 and rounded, because gerarArquivo keeps only the
            // digits of Numerico values. For example, 12345.678 becomes 12345678 and is
            // left-padded with zeros to 15 digits.
            line.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 15, Math.Round(abastecimento.EncerranteInicial * 1000.0, 0)));
            line.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 15, Math.Round(abastecimento.EncerranteFinal * 1000.0, 0)));
            // Any Situacao not matched below keeps "PENDENTE". This includes Cancelado when the
            // special-functionality condition is not met.
            string descricaoSituacao = "PENDENTE";
            if (abastecimento.Situacao == SituacoesAbastecimentoAutomacao.EmitidoCupomFiscal)
            {
                // With ER0204PAFECF, an emitted coupon is refined in priority order: a Completa
                // finality first, then an aferição sale type, then a sale with
                // DadosNFManualVinculada. If none of these apply it stays "EMIT CFN"; without the
                // flag every emitted coupon gets "EMITIDO CF".
                if (ER0204PAFECF)
                {
                    descricaoSituacao = "EMIT CFN";
                    if (abastecimento.FinalidadeAbastecimento == FinalidadesAbastecimento.Completa)
                    {
                        descricaoSituacao = "EMIT CFM";
                    }
                    else if ((itemVendaComAutomacao != null) && ((itemVendaComAutomacao.Venda != null) && (itemVendaComAutomacao.Venda.Id > 0)))
                    {
                        // All three aferição sale types give the same text. The check needs a
                        // persisted sale (Venda.Id > 0).
                        if ((itemVendaComAutomacao.Venda.TipoVenda == TiposVenda.Afericao) || ((itemVendaComAutomacao.Venda.TipoVenda == TiposVenda.AfericaoComRetorno) || (itemVendaComAutomacao.Venda.TipoVenda == TiposVenda.AfericaoSemRetorno)))
                        {
                            descricaoSituacao = "EMIT CFA";
                        }
                        else if (!Util.IsNullOrTrimEmpty(itemVendaComAutomacao.Venda.DadosNFManualVinculada))
                        {
                            descricaoSituacao = "EMITIDA NF";
                        }
                    }
                }
                else
                {
                    descricaoSituacao = "EMITIDO CF";
                }
            }
            else if (abastecimento.Situacao == SituacoesAbastecimentoAutomacao.EmitidaNotaFiscal)
            {
                descricaoSituacao = "EMITIDA NF";
            }
            else if (abastecimento.Situacao == SituacoesAbastecimentoAutomacao.Afericao)
            {
                descricaoSituacao = "AFER\x00c7\x00c3O";
            }
            else if ((abastecimento.Situacao == SituacoesAbastecimentoAutomacao.Cancelado) && (ER0204PAFECF && VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.FiltrarCupomFiscalBomba)))
            {
                // Cancelled fuelings get their own text only when both ER0204PAFECF and the
                // FiltrarCupomFiscalBomba special functionality are active.
                descricaoSituacao = "EMIT CFC";
            }
            // The situation text is written in a 10-character field, so longer texts would be cut
            // by SubstringEx in gerarArquivo.
            line.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 10, descricaoSituacao));
            // ECF serial and operation start date and time are filled only for an emitted coupon
            // with a sale item. Otherwise blank Alfanumerico fields of the same widths keep the
            // line length and are written as spaces, whereas null Data or Hora fields would be
            // rendered as the current date or time.
            if ((abastecimento.Situacao == SituacoesAbastecimentoAutomacao.EmitidoCupomFiscal) && (itemVendaComAutomacao != null))
            {
                line.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, itemVendaComAutomacao.Venda.ECF.NumeroSerie));
                line.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, itemVendaComAutomacao.Venda.DataHoraInicioOperacaoECF));
                line.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(TiposCampoArquivoFiscal.Hora, 6, itemVendaComAutomacao.Venda.DataHoraInicioOperacaoECF));
            }
            else
            {
                line.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, string.Empty));
                line.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 8, string.Empty));
                line.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 6, string.Empty));
            }
            // NumeroDocumentoFiscal goes in the 9-digit column for coupons and in the 6-digit
            // column for notas; the other column gets 0 (for example "000000000"), so at most one
            // of the two is nonzero.
            if ((abastecimento.Situacao == SituacoesAbastecimentoAutomacao.EmitidoCupomFiscal) && (abastecimento.AbastecimentoAutomacao != null))
            {
                line.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, abastecimento.AbastecimentoAutomacao.NumeroDocumentoFiscal));
            }
            else
            {
                line.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, 0));
            }
            if ((abastecimento.Situacao == SituacoesAbastecimentoAutomacao.EmitidaNotaFiscal) && (abastecimento.AbastecimentoAutomacao != null))
            {
                line.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 6, abastecimento.AbastecimentoAutomacao.NumeroDocumentoFiscal));
            }
            else
            {
                line.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 6, 0));
            }
            // Quantity comes from the coupon item or the manual item depending on Situacao, and is
            // 0 otherwise. It is scaled by 1000, so 25.5 becomes 25500, written as 0000025500.
            double quantidade = 0.0;
            if (abastecimento.Situacao == SituacoesAbastecimentoAutomacao.EmitidoCupomFiscal)
            {
                if (itemVendaComAutomacao != null)
                {
                    quantidade = itemVendaComAutomacao.Quantidade;
                }
            }
            else if ((abastecimento.Situacao == SituacoesAbastecimentoAutomacao.EmitidaNotaFiscal) && (itemVendaManualComAutomacao != null))
            {
                quantidade = itemVendaManualComAutomacao.Quantidade;
            }
            line.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 10, Math.Round(quantidade * 1000.0, 0)));
            return line;
        }

        /// <summary>
        /// Builds one P2 line for a product, service or fuel. item must have the runtime type that
        /// matches tipoItem, because the as-cast gives null otherwise and the next property access
        /// throws. Any tipoItem other than Produto or Servico is treated as Combustivel.
        /// </summary>
        private static Melnorel.RenlaZa.Business.ArquivosFiscais.LinhaArquivoFiscal gerarLinhaRegistroP2TabelaMercadoriasServicos(TiposEntidadeItemVenda tipoItem, object item, string cnpjEmpresa, int listaPrecoSelecionada)
        {
            LinhaArquivoFiscal line = new LinhaArquivoFiscal {
                new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "P2"),
                new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, cnpjEmpresa),
                new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 14, Venda.ObterCodigoFiscalItem(tipoItem, item))
            };
            // Set when any compared hash mismatches. Unlike the C2 record, only the
            // unit-of-measure field is marked with '?'; the description is written as is.
            bool registroAlterado = false;
            string valor = string.Empty;
            string siglaUnidadeMedida = string.Empty;
            string iat = string.Empty;
            string ippt = string.Empty;
            string situacaoTributaria = string.Empty;
            double aliquota = 0.0;
            double precoVenda = 0.0;
            if (tipoItem == TiposEntidadeItemVenda.Produto)
            {
                Melnorel.RenlaZa.Data.Produto produto = item as Melnorel.RenlaZa.Data.Produto;
                registroAlterado = !(GerarHashCodePAFECF(produto) == produto.HashCodePAFECF);
                valor = produto.Descricao;
                siglaUnidadeMedida = produto.SiglaUnidadeMedida;
                iat = produto.IAT;
                ippt = produto.IPPT;
                // Only the first character of CodigoSituacaoTributaria, upper-cased, is kept; an
                // empty code would make Substring throw.
                situacaoTributaria = produto.CodigoSituacaoTributaria.Substring(0, 1).ToUpper();
                aliquota = 0.0;
                // The rate is filled only for "T" products and is scaled by 100, so 18.0 becomes
                // 1800 in the 4-digit field; every other situation writes 0000.
                if (situacaoTributaria == "T")
                {
                    aliquota = Math.Round((produto.PercentualICMS ?? 0.0) * 100.0, 2);
                }
                // Price list 1, or a prazo price that is missing or not positive, selects the
                // vista price. For example, 4.99 × 100 rounds to 499 and is written as
                // 000000000499.
                if ((listaPrecoSelecionada == 1) || (produto.PrecoVendaPrazo ?? 0.0) <= 0.0)
                {
                    precoVenda = Math.Round((produto.PrecoVendaVista ?? 0.0) * 100.0, 2);
                }
                else
                {
                    precoVenda = Math.Round((produto.PrecoVendaPrazo ?? 0.0) * 100.0, 2);
                }
            }
            else if (tipoItem == TiposEntidadeItemVenda.Servico)
            {
                Melnorel.RenlaZa.Data.Servico servico = item as Melnorel.RenlaZa.Data.Servico;
                registroAlterado = !(GerarHashCodePAFECF(servico) == servico.HashCodePAFECF);
                valor = servico.Descricao;
                siglaUnidadeMedida = servico.SiglaUnidadeMedida;
                iat = servico.IAT;
                // Services always get IPPT "P", and a rate only when their situation is "S", taken
                // from PercentualISSQNAplicavel.
                ippt = "P";
                situacaoTributaria = servico.CodigoSituacaoTributaria.Substring(0, 1).ToUpper();
                aliquota = 0.0;
                if (situacaoTributaria == "S")
                {
                    aliquota = Math.Round(servico.PercentualISSQNAplicavel * 100.0, 2);
                }
                if ((listaPrecoSelecionada == 1) || servico.PrecoVendaPrazo <= 0.0)
                {
                    precoVenda = Math.Round(servico.PrecoVendaVista * 100.0, 2);
                }
                else
                {
                    precoVenda = Math.Round(servico.PrecoVendaPrazo * 100.0, 2);
                }
            }
            else
            {
                Melnorel.RenlaZa.Data.Combustivel combustivel = item as Melnorel.RenlaZa.Data.Combustivel;
                valor = combustivel.Descricao;
                siglaUnidadeMedida = combustivel.Tipo.SiglaUnidadeMedida;
                // Fuels use fixed IAT "T", IPPT "T", situation "F" and rate 0. Their hashes are
                // checked in a chain: the fuel, then its Tipo, then the current price, stopping at
                // the first mismatch.
                iat = "T";
                ippt = "T";
                situacaoTributaria = "F";
                aliquota = 0.0;
                registroAlterado = !(GerarHashCodePAFECF(combustivel) == combustivel.HashCodePAFECF);
                if (!registroAlterado)
                {
                    registroAlterado = !(GerarHashCodePAFECF(combustivel.Tipo) == combustivel.Tipo.HashCodePAFECF);
                }
                Melnorel.RenlaZa.Data.PrecoCombustivel precoVigente = Combustivel.RecuperarPrecoVigente(combustivel);
                // With no current price the price column is all zeros and no price hash is
                // compared.
                if (precoVigente == null)
                {
                    precoVenda = 0.0;
                }
                else
                {
                    // The vista price is passed through TruncarValor with 2 decimals before being
                    // scaled by 100 and rounded.
                    precoVenda = Math.Round(Util.TruncarValor((precoVigente.PrecoVendaVista ?? 0.0), 2) * 100.0, 2);
                    if (!registroAlterado)
                    {
                        registroAlterado = !(GerarHashCodePAFECF(precoVigente) == precoVigente.HashCodePAFECF);
                    }
                }
            }
            line.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 50, valor));
            if (registroAlterado)
            {
                // Spaces inside the unit become '?', and '?' is also chosen as the fill character
                // for the 6-character field.
                siglaUnidadeMedida = siglaUnidadeMedida.Replace(' ', '?');
            }
            line.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 6, siglaUnidadeMedida, (registroAlterado ? '?' : ' ')));
            line.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, iat));
            line.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, ippt));
            line.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, situacaoTributaria));
            line.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, aliquota));
            line.Add(new Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 12, precoVenda));
            return line;
        }

        /// <summary>
        /// Overload chain: by default the file is signed, written without vertical bars, and its
        /// location is shown to the user.
        /// </summary>
        private static void gerarArquivo(List<Melnorel.RenlaZa.Business.ArquivosFiscais.LinhaArquivoFiscal> linhas, string caminhoArquivo)
        {
            gerarArquivo(linhas, caminhoArquivo, true);
        }

        private static void gerarArquivo(List<Melnorel.RenlaZa.Business.ArquivosFiscais.LinhaArquivoFiscal> linhas, string caminhoArquivo, bool incluirAssinaturaEAD)
        {
            gerarArquivo(linhas, caminhoArquivo, incluirAssinaturaEAD, false, true);
        }

        /// <summary>
        /// Renders each line by joining its fields in order and writes the result. Numerico values
        /// keep only the digits of ToString, so callers must pre-scale decimals: an unscaled 4.5
        /// would be written as 45. The text is then cut to Tamanho and left-padded with the field's
        /// fill character or '0'.
        /// </summary>
        private static void gerarArquivo(List<Melnorel.RenlaZa.Business.ArquivosFiscais.LinhaArquivoFiscal> linhas, string caminhoArquivo, bool incluirAssinaturaEAD, bool utilizaVerticalBar, bool mostrarMsgLocalArquivo)
        {
            List<string> linhasTexto = new List<string>();
            foreach (Melnorel.RenlaZa.Business.ArquivosFiscais.LinhaArquivoFiscal line in linhas)
            {
                string textoLinha = string.Empty;
                foreach (Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal campo in line)
                {
                    string textoCampo = string.Empty;
                    // A null Valor becomes empty text, giving a field made only of fill
                    // characters, except for Data and Hora, which fall back to the current date or
                    // time.
                    string valorCampo = (campo.Valor != null) ? campo.Valor.ToString() : string.Empty;
                    switch (campo.Tipo)
                    {
                        case TiposCampoArquivoFiscal.Numerico:
                            textoCampo = Util.SubstringEx(Util.ObterApenasNumeros(valorCampo), campo.Tamanho).PadLeft(campo.Tamanho, campo.CaracterComplementoConteudoCampo ?? '0');
                            break;

                        case TiposCampoArquivoFiscal.Data:
                        {
                            // Dates are written as yyyyMMdd; a missing date becomes
                            // DateTime.Today.
                            DateTime? valor = campo.Valor as DateTime?;
                            DateTime time = valor.HasValue ? valor.GetValueOrDefault() : DateTime.Today;
                            textoCampo = time.Date.ToString("yyyyMMdd");
                            break;
                        }
                        case TiposCampoArquivoFiscal.Hora:
                        {
                            DateTime? nullable2 = campo.Valor as DateTime?;
                            // A missing time becomes DateTime.Now, so two null Hora fields in one
                            // run can differ.
                            DateTime time2 = nullable2.HasValue ? nullable2.GetValueOrDefault() : DateTime.Now;
                            textoCampo = time2.ToString("HHmmss");
                            break;
                        }
                        default:
                            // Alphanumeric values have accents removed, are cut to Tamanho and
                            // right-padded with the fill character or ' '.
                            textoCampo = Util.SubstringEx(Util.RemoverAcentos(valorCampo), campo.Tamanho).PadRight(campo.Tamanho, campo.CaracterComplementoConteudoCampo ?? ' ');
                            break;
                    }
                    if (utilizaVerticalBar)
                    {
                        // Each field gets its own pair of bars, so adjacent fields appear as
                        // "|A||B|".
                        textoLinha = textoLinha + "|" + textoCampo + "|";
                    }
                    else
                    {
                        textoLinha = textoLinha + textoCampo;
                    }
                }
                linhasTexto.Add(textoLinha);
            }
            try
            {
                // WriteAllLines replaces any existing file. Signing runs after the write so that
                // it covers the written content.
                File.WriteAllLines(caminhoArquivo, linhasTexto);
                if (incluirAssinaturaEAD)
                {
                    IncluirAssinaturaDigitalEAD(caminhoArquivo);
                }
            }
            catch (Exception exception)
            {
                // A failure in writing or signing is shown as an error and ends the method without
                // the location message; the exception does not reach the caller.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível gerar o arquivo.\r\n\r\nDetalhes: " + Util.GetExceptionDetails(exception), TiposMensagem.Erro);
                return;
            }
            if (mostrarMsgLocalArquivo)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Arquivo gerado em:\r\n" + caminhoArquivo, TiposMensagem.Atencao);
            }
        }

        /// <summary>
        /// Pipe-delimited variant: each field is preceded by a bar and one closing bar ends the
        /// line, so two fields give "|A|B|". Numerico values are not reduced to digits here, so
        /// they keep whatever ToString produced.
        /// </summary>
        private static void gerarArquivoSped(List<Melnorel.RenlaZa.Business.ArquivosFiscais.LinhaArquivoFiscal> linhas, string caminhoArquivo, bool incluirAssinaturaEAD)
        {
            List<string> linhasTexto = new List<string>();
            foreach (Melnorel.RenlaZa.Business.ArquivosFiscais.LinhaArquivoFiscal line in linhas)
            {
                string textoLinha = string.Empty;
                foreach (Melnorel.RenlaZa.Business.ArquivosFiscais.CampoArquivoFiscal campo in line)
                {
                    string textoCampo = string.Empty;
                    string valorCampo = (campo.Valor != null) ? campo.Valor.ToString() : string.Empty;
                    switch (campo.Tipo)
                    {
                        case TiposCampoArquivoFiscal.Numerico:
                            // SuprimirEspacosEmBranco skips padding, leaving the value only cut to
                            // Tamanho; the default branch applies the same rule.
                            if (!campo.SuprimirEspacosEmBranco)
                            {
                                textoCampo = Util.SubstringEx(valorCampo, campo.Tamanho).PadLeft(campo.Tamanho, campo.CaracterComplementoConteudoCampo ?? '0');
                            }
                            else
                            {
                                textoCampo = Util.SubstringEx(valorCampo, campo.Tamanho);
                            }
                            break;

                        case TiposCampoArquivoFiscal.Data:
                        {
                            DateTime? valor = campo.Valor as DateTime?;
                            DateTime time = valor.HasValue ? valor.GetValueOrDefault() : DateTime.Today;
                            // Dates in this format are ddMMyyyy, not the yyyyMMdd used by
                            // gerarArquivo.
                            textoCampo = time.Date.ToString("ddMMyyyy");
                            break;
                        }
                        case TiposCampoArquivoFiscal.Hora:
                        {
                            DateTime? nullable2 = campo.Valor as DateTime?;
                            DateTime time2 = nullable2.HasValue ? nullable2.GetValueOrDefault() : DateTime.Now;
                            textoCampo = time2.ToString("HHmmss");
                            break;
                        }
                        default:
                            if (campo.SuprimirEspacosEmBranco)
                            {
                                textoCampo = Util.SubstringEx(Util.RemoverAcentos(valorCampo), campo.Tamanho);
                            }
                            else
                            {
                                textoCampo = Util.SubstringEx(Util.RemoverAcentos(valorCampo), campo.Tamanho).PadRight(campo.Tamanho, campo.CaracterComplementoConteudoCampo ?? ' ');
                            }
                            break;
                    }
                    textoLinha = textoLinha + "|" + textoCampo;
                }
                textoLinha = textoLinha + "|";
                linhasTexto.Add(textoLinha);
            }
            try
            {
                File.WriteAllLines(caminhoArquivo, linhasTexto);
                if (incluirAssinaturaEAD)
                {
                    IncluirAssinaturaDigitalEAD(caminhoArquivo);
                }
            }
            catch (Exception exception)
            {
                // Errors are shown but not rethrown, and this method never shows a success
                // message.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível gerar o arquivo.\r\n\r\nDetalhes: " + Util.GetExceptionDetails(exception), TiposMensagem.Erro);
            }
        }

        /// <summary>
        /// Before RZ: loads every UltimoEncerranteBico with no filter and runs the linked
        /// procedures with a null RZ.
        /// </summary>
        internal static void ExecutarProcedimentosLogoAntesEmissaoRZ()
        {
            if (Sistema.VersaoClientePadraoNacional)
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Executando procedimentos anteriores à Redução Z");
                List<Melnorel.RenlaZa.Data.UltimoEncerranteBico> ultimosEncerrantesBicos = DAO.RecuperarLista<Melnorel.RenlaZa.Data.UltimoEncerranteBico>((string) null, null);
                executarProcedimentosVinculadosEmissaoRZ(null, out List<int> idsAbastecimentosPendentesFinalizados, ultimosEncerrantesBicos);
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }
        }

        internal static void ExecutarProcedimentosLogoAposEmissaoRZ(Melnorel.RenlaZa.Data.ReducaoZ rz, bool emitiuRZPendente, out List<int> idsVendasGeradasBaixaAbastecimentosPendentes, List<Melnorel.RenlaZa.Data.UltimoEncerranteBico> ultimosEncerrantesBicos)
        {
            // Set first so that callers get null whenever the national-version flag is off or no
            // pending RZ was emitted.
            idsVendasGeradasBaixaAbastecimentosPendentes = null;
            if (Sistema.VersaoClientePadraoNacional)
            {
                // The session is cleared and lazy loading forced before the ECF is reloaded, so
                // the files are built from fresh database state. ForcarLazyLoad is reset on
                // every path, including when GerarArquivoRegistrosPAFECF throws.
                DAO.ForcarLimpezaSessaoAcessoBancoDados();
                CacheDados.ForcarLazyLoad = true;
                // Records whether the status text is already on screen, so the pending-RZ branch
                // does not show it a second time.
                bool showUIMessage = false;
                try
                {
                    // rz and rz.ECF must be non-null here. The ECF is reloaded by Id after the
                    // session was cleared.
                    rz.ECF = ECF.RecuperarPorId(rz.ECF.Id);
                    // An exception here passes through the finally, skips the XML step and the
                    // linked procedures, and leaves the status text as it was.
                    GerarArquivoRegistrosPAFECF(rz);
                    if (rz != null && ER0204PAFECF && Sistema.VersaoClientePadraoNacional)
                    {
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Executando procedimentos posteriores à Redução Z");
                        showUIMessage = true;
                        try
                        {
                            // XML failures are only logged, so they do not block the linked
                            // procedures below.
                            gerarXMLReducaoZ_PAFECF(rz);
                        }
                        catch (Exception exception)
                        {
                            Util.GerarLog(TiposLog.Erro, "ERRO ao gerar o XML da Redução Z (PAF-ECF): " + Util.GetExceptionDetails(exception));
                        }
                    }
                }
                finally
                {
                    CacheDados.ForcarLazyLoad = false;
                }
                // The linked procedures run after ForcarLazyLoad has been reset, with the caller's
                // list of last encerrantes.
                if (emitiuRZPendente)
                {
                    if (!showUIMessage)
                    {
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Executando procedimentos posteriores à Redução Z");
                    }
                    executarProcedimentosVinculadosEmissaoRZ(rz, out idsVendasGeradasBaixaAbastecimentosPendentes, ultimosEncerrantesBicos);
                }
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }
        }
    }
}
