/*
 * Supplies the figures and fixed-width text lines for a shift closing report. One group of helpers
 * aggregates sale items, staff-typed card totals, cash movements, calibration quantities and
 * withdrawals into dictionaries keyed by product, nozzle, card, modality type or withdrawal type.
 * Money is rounded to 2 decimals and quantities to 3 decimals at every addition. Another group
 * appends report lines to a StringBuilder sized by numeroColunas, which must be wide enough for
 * each line's fixed padding. NHibernate criteria on Sistema.Sessao load payments linked to
 * revenues, movements moved between terminals and per-shift modalities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.SAT;

namespace Melnorel.RenlaZa.Business
{
    public partial class Caixa
    {
        // Fazer processamento cálculo de valores de perdas e consumos próprios
        private static void obterDetalhesPerdasConsumos(List<PerdaConsumoProprio> perdasConsumos, ref Dictionary<int, ResumoVendas> listaResumoPerdasConsumosProdutos, ref Dictionary<int, ResumoVendaCombustiveisPorCombustivelBicoPreco> listaResumoPerdasConsumosBicosCombustiveis, ref double valorTotalPerdasConsumosProdutos, ref double valorTotalPerdasConsumosCombustiveis)
        {
            // The dictionaries and the two totals are added to and never reset, so the caller can
            // pass several lists into the same accumulators. Both dictionaries must already exist,
            // because ContainsKey is called on them directly.
            foreach (PerdaConsumoProprio perdaConsumo in perdasConsumos)
            {
                // Each loss or own-consumption record is read through the items of its linked sale
                // record, so RegistroVendaRespectivo and its Itens must be loaded.
                foreach (ItemVenda itemVenda in perdaConsumo.RegistroVendaRespectivo.Itens)
                {
                    // Only items in the ATIVO situation count toward any total; every other
                    // situation is skipped.
                    if(itemVenda.Situacao != SituacoesItemVenda.Ativo) continue;

                    // An item with a product id above zero is always counted as a product, even if
                    // it also carries fuel data. The fuel branch needs both a fuel id and a nozzle
                    // id above zero. Items that match neither branch add nothing.
                    if (itemVenda.Produto != null && itemVenda.Produto.Id > 0)
                    {
                        //PRODUTOS
                        if (!listaResumoPerdasConsumosProdutos.ContainsKey(itemVenda.Produto.Id))
                            listaResumoPerdasConsumosProdutos.Add(
                                itemVenda.Produto.Id,
                                new ResumoVendas
                                {
                                    TipoEntidadeItemVenda = TiposEntidadeItemVenda.Produto,
                                    IdEntidadeItemVenda = itemVenda.Produto.Id,
                                    DescricaoEntidadeItemVenda = itemVenda.DescricaoItem,
                                    IdNivel1 = (itemVenda.Produto.ProdutoNivel1 != null) ? itemVenda.Produto.ProdutoNivel1.Id : 0,
                                    IdNivel2 = (itemVenda.Produto.ProdutoNivel2 != null) ? itemVenda.Produto.ProdutoNivel2.Id : 0
                                });

                        // The first item seen for a product fixes its description and level ids;
                        // later items only add to it. For example, quantities 1.5 and 0.25 give
                        // 1.75 after rounding to 3 decimals, and values 10.10 and 5.05 give 15.15
                        // after rounding to 2 decimals.
                        listaResumoPerdasConsumosProdutos[itemVenda.Produto.Id].TotalQuantidadeVendida = Math.Round(listaResumoPerdasConsumosProdutos[itemVenda.Produto.Id].TotalQuantidadeVendida + itemVenda.Quantidade, 3);
                        listaResumoPerdasConsumosProdutos[itemVenda.Produto.Id].TotalValorVendido = Math.Round(listaResumoPerdasConsumosProdutos[itemVenda.Produto.Id].TotalValorVendido + itemVenda.ValorTotal, 2);
                        valorTotalPerdasConsumosProdutos = Math.Round(valorTotalPerdasConsumosProdutos + itemVenda.ValorTotal, 2);
                    }
                    else if (itemVenda.Combustivel != null && itemVenda.Combustivel.Id > 0 && itemVenda.Bico != null && itemVenda.Bico.Id > 0)
                    {
                        //COMBUSTIVEIS
                        if (!listaResumoPerdasConsumosBicosCombustiveis.ContainsKey(itemVenda.Bico.Id))
                            listaResumoPerdasConsumosBicosCombustiveis.Add(
                                itemVenda.Bico.Id,
                                new ResumoVendaCombustiveisPorCombustivelBicoPreco
                                {
                                    IdBico = itemVenda.Bico.Id,
                                    IdCombustivel = itemVenda.Combustivel.Id,
                                    DescricaoCombustivel = itemVenda.DescricaoItem,
                                    PrecoUnitario = itemVenda.PrecoUnitario
                                });

                        // Fuel entries are keyed by nozzle id, so the fuel id, description and
                        // unit price stored are those of the first item for that nozzle. Later
                        // items for the same nozzle add their quantity and value into that same
                        // entry.
                        listaResumoPerdasConsumosBicosCombustiveis[itemVenda.Bico.Id].TotalQuantidadeVendida = Math.Round(listaResumoPerdasConsumosBicosCombustiveis[itemVenda.Bico.Id].TotalQuantidadeVendida + itemVenda.Quantidade, 3);
                        listaResumoPerdasConsumosBicosCombustiveis[itemVenda.Bico.Id].TotalValorVendido = Math.Round(listaResumoPerdasConsumosBicosCombustiveis[itemVenda.Bico.Id].TotalValorVendido + itemVenda.ValorTotal, 2);
                        valorTotalPerdasConsumosCombustiveis = Math.Round(valorTotalPerdasConsumosCombustiveis + itemVenda.ValorTotal, 2);
                    }
                }
            }
        }

        /// <summary>
        /// All six out dictionaries are replaced with new empty instances, so the caller always
        /// receives fresh buckets. Each bucket holds one card operation type and is keyed by card
        /// id.
        /// </summary>
        private static void obterTotaisPgtosPOSDigitadosPorCartao(List<TotalPagamentosCartaoTurno> totaisPgtosPOSCaixaDigitados, out Dictionary<int, double> totaisPgtoCartaoPorTipoCartaoPOSCredito,
                                                                  out Dictionary<int, double> totaisPgtoCartaoPorTipoCartaoPOSDebito, out Dictionary<int, double> totaisPgtoCartaoPorTipoCartaoPOSOutros,
                                                                  out Dictionary<int, int> qtdPgtosCartaoPorTipoCartaoPOSCredito, out Dictionary<int, int> qtdPgtosCartaoPorTipoCartaoPOSDebito,
                                                                  out Dictionary<int, int> qtdPgtosCartaoPorTipoCartaoPOSOutros)
        {
            totaisPgtoCartaoPorTipoCartaoPOSCredito = new Dictionary<int, double>();
            totaisPgtoCartaoPorTipoCartaoPOSDebito = new Dictionary<int, double>();
            totaisPgtoCartaoPorTipoCartaoPOSOutros = new Dictionary<int, double>();

            qtdPgtosCartaoPorTipoCartaoPOSCredito = new Dictionary<int, int>();
            qtdPgtosCartaoPorTipoCartaoPOSDebito = new Dictionary<int, int>();
            qtdPgtosCartaoPorTipoCartaoPOSOutros = new Dictionary<int, int>();

            foreach (TotalPagamentosCartaoTurno totalPagamentosCartaoTurno in totaisPgtosPOSCaixaDigitados)
            {
                // Entries whose total value is zero or negative are skipped entirely. Their
                // payment count is therefore not recorded either, and their card id never becomes
                // a key.
                if (totalPagamentosCartaoTurno.ValorTotalPagamentos > 0)
                {
                    // Only CREDITO and DEBITO get their own buckets; every other TipoOperacao goes
                    // to the Outros pair. Cartao must be non-null here.
                    if (totalPagamentosCartaoTurno.Cartao.TipoOperacao == TiposCartao.Credito)
                    {
                        // The value and count dictionaries of a bucket are always fed together
                        // with the same card id. This matters because
                        // adicionarTextoPagamentoCartaoPorCartao looks up a count for every key of
                        // the value dictionary.
                        alimentarDicionarioTotaisCartao(totaisPgtoCartaoPorTipoCartaoPOSCredito, totalPagamentosCartaoTurno.Cartao.Id, totalPagamentosCartaoTurno.ValorTotalPagamentos);
                        alimentarDicionarioQtdsPgtosCartao(qtdPgtosCartaoPorTipoCartaoPOSCredito, totalPagamentosCartaoTurno.Cartao.Id, totalPagamentosCartaoTurno.QuantidadePagamentos);
                    }
                    else if (totalPagamentosCartaoTurno.Cartao.TipoOperacao == TiposCartao.Debito)
                    {
                        alimentarDicionarioTotaisCartao(totaisPgtoCartaoPorTipoCartaoPOSDebito, totalPagamentosCartaoTurno.Cartao.Id, totalPagamentosCartaoTurno.ValorTotalPagamentos);
                        alimentarDicionarioQtdsPgtosCartao(qtdPgtosCartaoPorTipoCartaoPOSDebito, totalPagamentosCartaoTurno.Cartao.Id, totalPagamentosCartaoTurno.QuantidadePagamentos);
                    }
                    else
                    {
                        alimentarDicionarioTotaisCartao(totaisPgtoCartaoPorTipoCartaoPOSOutros, totalPagamentosCartaoTurno.Cartao.Id, totalPagamentosCartaoTurno.ValorTotalPagamentos);
                        alimentarDicionarioQtdsPgtosCartao(qtdPgtosCartaoPorTipoCartaoPOSOutros, totalPagamentosCartaoTurno.Cartao.Id, totalPagamentosCartaoTurno.QuantidadePagamentos);
                    }
                }
            }
        }

        /// <summary>
        /// Restricts PagamentoConta rows to those whose Receita.Id is among the ids of the given
        /// revenues. A null list throws in Select before any query is built.
        /// </summary>
        public static List<PagamentoConta> RecuperarPagamentosContaVinculadosReceitas(List<Receita> receitas)
        {
            ICriteria criteriaPagamentosContaPorReceita = Sistema.Sessao.CreateCriteria<PagamentoConta>()
                                                    .Add(Restrictions.In("Receita.Id", receitas.Select(r => r.Id).ToArray<int>()));

            return criteriaPagamentosContaPorReceita.List<PagamentoConta>().ToList();
        }
        
        /// <summary>
        /// Appends one right-aligned total line and tries shorter layouts until the text fits.
        /// numeroColunas must be at least 36, or the first PadLeft gets a negative width. For
        /// example, with 48 columns, "VENDAS", 3 items and 123.45, the value is padded to 12
        /// characters. That gives "TOTAL VENDAS  3 itens       123.45", which is 34 characters and
        /// is then right-aligned in 48.
        /// </summary>
        private static void montarLinhaTotalCategoria(ref StringBuilder sb, int numeroColunas, int contagemItens, double valorTotal, string tituloCategoria)
        {
            // The word is built as "ite" plus "m" or "ns". Zero items also print the singular
            // "item".
            bool plural = contagemItens > 1;

            string textoTotal = string.Format("TOTAL {0}  {1} ite{3} {2}", tituloCategoria, contagemItens, valorTotal.ToString("0.00").PadLeft(numeroColunas - 36), plural ? "ns" : "m");
            if (textoTotal.Length > numeroColunas)
            {
                textoTotal = string.Format("TOTAL {0} {1} ite{3} {2}", tituloCategoria, contagemItens, valorTotal.ToString("0.00").PadLeft(9), plural ? "ns" : "m");

                if (textoTotal.Length > numeroColunas)
                {
                    textoTotal = string.Format("TOT {0} {1} ite{3} {2}", tituloCategoria, contagemItens, valorTotal.ToString("0.00").PadLeft(9), plural ? "ns" : "m");

                    // The last fallback drops the category title. If even that text is too long,
                    // it is appended as is, because PadLeft never shortens a string.
                    if (textoTotal.Length > numeroColunas) textoTotal = string.Format("TOT {0} ite{2} {1}", contagemItens, valorTotal.ToString("0.00").PadLeft(9), plural ? "ns" : "m");
                }
            }

            sb.AppendLine(textoTotal.PadLeft(numeroColunas));
        }

        /// <summary>
        /// Builds the text naming the document behind a payment, followed by the customer name.
        /// cliente must be non-null in every branch, because cliente.Nome is always read.
        /// </summary>
        private static string montarLinhaDadosPgto(Data.Pagamento pgto, Data.Pessoa cliente, int numeroColunas)
        {
            string strPgtoOuDocExtraFiscal = string.Empty;
            if (pgto.Venda != null && pgto.Venda.Id > 0) // PAGTO VINCULADO A VENDA
            {
                // For NFCe and ECF sales, the COO number stored on the payment is shown. Other
                // fiscal document types show the sale's type name and its own document number.
                // Both numbers are zero-padded to six digits, so 42 prints as 000042.
                if (pgto.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe || pgto.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.ECF)
                {
                    strPgtoOuDocExtraFiscal = string.Format("COO:{0:000000} {1}", pgto.NumeroCOODocumentoECF, Util.SubstringEx(cliente.Nome, numeroColunas - 28));
                }
                else
                {
                    strPgtoOuDocExtraFiscal = string.Format("{0}:{1:000000} {2}", pgto.Venda.NomeTipoDocumentoFiscal, pgto.Venda.NumeroDocumentoFiscal, Util.SubstringEx(cliente.Nome, numeroColunas - 28));
                }
            }
            else // PAGTO RECEITA, QUITACAO, TROCA DE FORMAS PAGAMENTO
            {
                // A payment that is not tied to a sale but has a COO above zero is still shown by
                // COO. Only payments without one fall back to a text prefix.
                if (pgto.NumeroCOODocumentoECF > 0)
                {
                    strPgtoOuDocExtraFiscal = string.Format("COO:{0:000000} {1}", pgto.NumeroCOODocumentoECF, Util.SubstringEx(cliente.Nome, numeroColunas - 28));
                }
                else
                {
                    string preFixoPgtoSemDocFiscal = "";

                    if (pgto.Receita != null) preFixoPgtoSemDocFiscal = "Receita";
                    else if (pgto.Quitacao != null) preFixoPgtoSemDocFiscal = "Quitação";
                    else if (pgto.TrocaFormasPagamento != null) preFixoPgtoSemDocFiscal = "Troca";

                    // The prefix is padded to 12 characters so that customer names line up. When
                    // the payment has no Receita, Quitacao or TrocaFormasPagamento, the prefix is
                    // 12 spaces.
                    preFixoPgtoSemDocFiscal = preFixoPgtoSemDocFiscal.PadRight(12);

                    strPgtoOuDocExtraFiscal = string.Format("{0}{1}", preFixoPgtoSemDocFiscal, Util.SubstringEx(cliente.Nome, numeroColunas - 28));
                }
            }

            return strPgtoOuDocExtraFiscal;
        }

        /// <summary>
        /// Computes the cash balance from the movements. Supplies are added only when
        /// considerarSuprimentos is true, withdrawals and expenses are subtracted, and revenues add
        /// cash values. For example, a supply of 100, a withdrawal of 30 and an expense of 20 give
        /// 50 with supplies counted, or -50 without. Movement types not tested here have no effect.
        /// </summary>
        private static double obterValorDinheiroContabilTotal(List<MovimentoCaixa> movimentosCaixa, bool considerarSuprimentos)
        {
            double valorDinheiro = 0;

            foreach (MovimentoCaixa movCaixa in movimentosCaixa)
            {
                if (movCaixa is Suprimento)
                {
                    if (considerarSuprimentos) valorDinheiro = Math.Round(valorDinheiro + movCaixa.Valor, 2);
                }
                else if (movCaixa is Sangria || movCaixa is Despesa)
                {
                    valorDinheiro = Math.Round(valorDinheiro - movCaixa.Valor, 2);
                }
                else if (movCaixa is Receita)
                {
                    Receita receita = movCaixa as Receita;

                    // A revenue adds two separate amounts, both obtained from PDV helpers: one
                    // computed from its payments and change items, and one from its change items
                    // alone. Each addition is rounded to 2 decimals.
                    double valorRecebidoDinheiroLiquido = PDV.ObterValorRecebidoDinheiroLiquido(receita.Pagamentos, receita.ItensTroco);
                    valorDinheiro = Math.Round(valorDinheiro + valorRecebidoDinheiroLiquido, 2);

                    double valorTrocoEmDinheiroHaverCliente = PDV.ObterValorTrocoHaver(receita.ItensTroco);
                    valorDinheiro = Math.Round(valorDinheiro + valorTrocoEmDinheiroHaverCliente, 2);
                }
            }

            return valorDinheiro;
        }

        /// <summary>
        /// Values typed by staff take priority over the computed default whenever the staff list
        /// has any item. This holds even when none of the items match, in which case the result is
        /// 0 rather than the default.
        /// </summary>
        private static double obterValorDigitadoFuncionario(double valorDefault, List<Data.ItemFechamentoCaixaFuncionario> itensFechamentoCaixaFuncionario, FormasPagamentoFechamentoCaixa formaPagamentoFechamentoCaixa, TiposCartao? operacaoCartao)
        {
            if (itensFechamentoCaixaFuncionario != null && itensFechamentoCaixaFuncionario.Count > 0)
            {
                double retorno = 0;
                foreach (Data.ItemFechamentoCaixaFuncionario itemFechamentoCaixaFuncionario in itensFechamentoCaixaFuncionario)
                {
                    if (itemFechamentoCaixaFuncionario.FormaPagamentoFechamentoCaixa == formaPagamentoFechamentoCaixa)
                    {
                        // A matching item without a card returns its value at once, so the first
                        // such item wins and later items are never read.
                        if (itemFechamentoCaixaFuncionario.Cartao == null)
                        {
                            // SE CARTAO NULO EH OUTRA FORMA DE PGTO
                            return itemFechamentoCaixaFuncionario.Valor;
                        }
                        else
                        {
                            // Card items are summed across all cards of the requested operation;
                            // for example, two credit items of 50.10 and 20.05 give 70.15. When
                            // operacaoCartao is null, card items are ignored.
                            if (operacaoCartao.HasValue && itemFechamentoCaixaFuncionario.Cartao.TipoOperacao == operacaoCartao.Value)
                            {
                                // POS RECUPERANDO VALORES DE TIPO CARTAO CORRESPONDENTE
                                retorno = Math.Round(retorno + itemFechamentoCaixaFuncionario.Valor, 2);
                            }
                        }
                    }
                }

                return retorno;
            }

            return valorDefault;
        }

        /// <summary>
        /// Maps card id to the value typed by staff for card items of the given operation. The list
        /// must be non-null, and every CARTAO item needs a Cartao. Two items for the same card id
        /// make Dictionary.Add throw.
        /// </summary>
        private static Dictionary<int, double> obterCartoesInformadoFuncionarioFechamentoCaixa(List<Data.ItemFechamentoCaixaFuncionario> listaItensFechamentoCaixaFuncionario, TiposCartao tipoCartao)
        {
            Dictionary<int, double> retorno = new Dictionary<int, double>();
            foreach (Data.ItemFechamentoCaixaFuncionario item in listaItensFechamentoCaixaFuncionario)
            {
                if (item.FormaPagamentoFechamentoCaixa == FormasPagamentoFechamentoCaixa.CARTAO)
                {
                    if (item.Cartao.TipoOperacao == tipoCartao)
                    {
                        retorno.Add(item.Cartao.Id, item.Valor);
                    }
                }
            }
            return retorno;
        }

        /// <summary>
        /// Each value is rounded before it is summed. Both out totals are set even when nothing is
        /// printed. The block is written only when the value subtotal is above zero.
        /// </summary>
        private static void adicionarTextoPagamentoCartaoDetalhado(List<Data.Cartao> cartoes, int numeroColunas,
                                                                   Dictionary<int, int> qtdPgtosCartaoPorTipoCartao, Dictionary<int, double> totaisPgtoCartaoPorTipoCartao, StringBuilder sb,
                                                                   string sinalMoeda, string subTituloCartao, TiposTEF tipoTEF,
                                                                   out double subTotalValorCartao, out int subTotalQtdCartao)
        {
            subTotalValorCartao = 0;

            foreach (KeyValuePair<int, double> item in totaisPgtoCartaoPorTipoCartao) subTotalValorCartao += Math.Round(item.Value, 2);

            subTotalQtdCartao = 0;
            if (!Util.IsNullOrEmpty(qtdPgtosCartaoPorTipoCartao))
            {
                foreach (KeyValuePair<int, int> item in qtdPgtosCartaoPorTipoCartao) subTotalQtdCartao += item.Value;
            }

            if (subTotalValorCartao > 0)
            {
                sb.AppendLine("");
                sb.AppendLine(new String('-', numeroColunas));

                string prefixoTexto = subTituloCartao;
                // The quantity column heading appears only when some count is above zero. "QTD
                // VALOR R$" is 14 characters wide, which matches the 3 plus 11 character suffix
                // used on the card and subtotal lines.
                string sufixoTexto = (subTotalQtdCartao > 0) ? "QTD   VALOR R$" : "VALOR R$";
                sb.AppendLine(string.Format("{0}{1}{2}", prefixoTexto, new String(' ', numeroColunas - prefixoTexto.Length - sufixoTexto.Length), sufixoTexto));
                sb.AppendLine(new String('-', numeroColunas));

                adicionarTextoPagamentoCartaoPorCartao(cartoes, numeroColunas, qtdPgtosCartaoPorTipoCartao, totaisPgtoCartaoPorTipoCartao, sb, tipoTEF);

                prefixoTexto = "";
                sufixoTexto = "----------------";
                // A 16-character rule is right-aligned above the subtotal. Its padding is
                // numeroColunas minus 16, so narrower widths throw.
                sb.AppendLine(string.Format("{0}{1}", new String(' ', numeroColunas - prefixoTexto.Length - sufixoTexto.Length), sufixoTexto));

                prefixoTexto = "SUB TOTAL";

                // For example, 4 payments totalling 250.5 give "  4" followed by "     250.50".
                // That 14-character suffix is pushed to the right edge after "SUB TOTAL".
                if (subTotalQtdCartao > 0)
                    sufixoTexto = subTotalQtdCartao.ToString().PadLeft(3) + subTotalValorCartao.ToString("0.00").PadLeft(11);
                else
                    sufixoTexto = subTotalValorCartao.ToString("0.00").PadLeft(14);

                sb.AppendLine(string.Format("{0}{1}{2}", prefixoTexto, new String(' ', numeroColunas - prefixoTexto.Length - sufixoTexto.Length), sufixoTexto));
            }
        }
        /// <summary>
        /// Returns the card total for one payment type and appends one summary line only when that
        /// total is above zero. The returned value is rounded even when nothing is printed, so the
        /// caller can add it to a grand total.
        /// </summary>
        private static double adicionarTextoPagamentoCartaoResumido(int numeroColunas, Dictionary<int, double> totaisPgtoCartaoPorTipoCartao, StringBuilder sb, string sinalMoeda, TiposTEF tipoTEF, TiposPagamentoTEF tipoPagamento, List<Data.ItemFechamentoCaixaFuncionario> listaItensFechamentoCaixaFuncionario)
        {
            string prefixoTexto = string.Empty;

            // When staff typed values exist, the label has no POS or TEF suffix. The line then
            // ends with "CARTAO CREDITO " including its trailing space.
            if (listaItensFechamentoCaixaFuncionario != null && listaItensFechamentoCaixaFuncionario.Count > 0)
            {
                // NAO PRECISA INFORMAR POS/TEF NO TEXTO
            }
            else
            {
                if (tipoTEF == TiposTEF.POS) prefixoTexto = "POS";
                else prefixoTexto = "TEF";
            }

            // The dictionary sum is only the default. If the staff list has any item,
            // obterValorDigitadoFuncionario replaces it with the typed card value for the matching
            // operation.
            string subTituloCartao; double subTotalValorCartao = Math.Round(totaisPgtoCartaoPorTipoCartao.Values.Sum(), 2);

            // Any payment type other than CREDITO or DEBITO is reported and looked up as OUTROS.
            if (tipoPagamento == TiposPagamentoTEF.Credito)
            {
                subTituloCartao = "CREDITO";
                subTotalValorCartao = obterValorDigitadoFuncionario(subTotalValorCartao, listaItensFechamentoCaixaFuncionario, FormasPagamentoFechamentoCaixa.CARTAO, TiposCartao.Credito);
            }
            else if (tipoPagamento == TiposPagamentoTEF.Debito)
            {
                subTituloCartao = "DEBITO";
                subTotalValorCartao = obterValorDigitadoFuncionario(subTotalValorCartao, listaItensFechamentoCaixaFuncionario, FormasPagamentoFechamentoCaixa.CARTAO, TiposCartao.Debito);
            }
            else
            {
                subTituloCartao = "OUTROS";
                subTotalValorCartao = obterValorDigitadoFuncionario(subTotalValorCartao, listaItensFechamentoCaixaFuncionario, FormasPagamentoFechamentoCaixa.CARTAO, TiposCartao.OUTROS);
            }

            if (subTotalValorCartao > 0)
            {
                string prefixoTextoSubTotal = "CARTAO " + subTituloCartao + " " + prefixoTexto;
                // The value is padded to numeroColunas minus 34, so at least 34 columns are
                // needed. With 48 columns, 1234.5 becomes a 14-character "1234.50" followed by "
                // (+)".
                string sufixoTextoSubTotal = sinalMoeda + subTotalValorCartao.ToString("0.00").PadLeft(numeroColunas - 34) + " (+)";

                sb.AppendLine(string.Format("{0}{1}{2}", prefixoTextoSubTotal, new String(' ', numeroColunas - prefixoTextoSubTotal.Length - sufixoTextoSubTotal.Length), sufixoTextoSubTotal));
            }

            return Math.Round(subTotalValorCartao, 2);
        }

        private static void adicionarTextoPagamentoCartaoPorCartao(List<Data.Cartao> cartoes, int numeroColunas, Dictionary<int, int> qtdPgtosCartaoPorTipoCartao, Dictionary<int, double> totaisPgtoCartaoPorTipoCartao, StringBuilder sb, TiposTEF tipoTEF)
        {
            // One line is written per card in the value dictionary. The order is the dictionary's
            // enumeration order.
            foreach (KeyValuePair<int, double> tipoCartao in totaisPgtoCartaoPorTipoCartao)
            {
                // The card id is looked up in cartoes. "Desconhecido" is kept when the list is
                // empty, the id is not found, or its description is blank.
                string descricaoCartao = "Desconhecido";
                if (!Util.IsNullOrEmpty(cartoes))
                {
                    Data.Cartao cartao = cartoes.Where(c => c.Id == tipoCartao.Key).FirstOrDefault();

                    if (cartao != null && !Util.IsNullOrTrimEmpty(cartao.Descricao)) descricaoCartao = cartao.Descricao;
                }

                string prefixoTexto = Util.SubstringEx(descricaoCartao, numeroColunas - 25);
                string sufixoTexto;

                // When counts are supplied, every card id in the value dictionary must also be a
                // key in the count dictionary, or the indexer throws KeyNotFoundException.
                if (!Util.IsNullOrEmpty(qtdPgtosCartaoPorTipoCartao))
                    sufixoTexto = qtdPgtosCartaoPorTipoCartao[tipoCartao.Key].ToString().PadLeft(3) + tipoCartao.Value.ToString("0.00").PadLeft(11);
                else
                    sufixoTexto = tipoCartao.Value.ToString("0.00").PadLeft(14);

                sb.AppendLine(string.Format("{0}{1}{2}", prefixoTexto, new String(' ', numeroColunas - prefixoTexto.Length - sufixoTexto.Length), sufixoTexto));
            }
        }

        /// <summary>
        /// Opens the cash movement section with a blank line, a full-width '=' rule and a centered
        /// title.
        /// </summary>
        private static void incluirCabecalhoBlocoMovCaixa(ref StringBuilder sb, int numeroColunas)
        {
            sb.AppendLine();
            sb.AppendLine(new String('=', numeroColunas));
            sb.AppendLine(Util.CentralizarTexto(" DETALHAMENTO MOVIMENTACAO DO CAIXA ", numeroColunas));
        }

        /// <summary>
        /// Selects movements whose origin terminal number is numeroPDVOrigem and whose cashier
        /// belongs to the given date and shift, but whose cashier runs on a different PDV. In other
        /// words, it finds movements that started at this terminal and were moved to another one.
        /// The date is compared for exact equality.
        /// </summary>
        private static List<MovimentoCaixa> RecuperarMovimentosCaixaTransferidos(short numeroPDVOrigem, DateTime dataMovimento, short turno)
        {
            ICriteria criteriaMovsCaixaTransferidos = Sistema.Sessao.CreateCriteria<MovimentoCaixa>()
                                                                    .CreateAlias("Caixa", "Caixa", JoinType.InnerJoin)
                                                                    .Add(Restrictions.Eq("NumeroPDVOrigem", numeroPDVOrigem))
                                                                    .Add(Restrictions.Eq("Caixa.DataMovimento", dataMovimento))
                                                                    .Add(Restrictions.Eq("Caixa.Turno", turno))
                                                                    .Add(Restrictions.Not(Restrictions.Eq("Caixa.PDV.Id", (int)numeroPDVOrigem)));
                                                                
            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<MovimentoCaixa>(Sistema.Sessao, criteriaMovsCaixaTransferidos, 3);
        }

        /// <summary>
        /// Returns an empty string when pdvs is empty, no PDV has Id equal to numeroPDV, or that
        /// PDV has no Cobertura or only a blank description.
        /// </summary>
        private static string obterDescricaoCoberturaPDV(List<Melnorel.RenlaZa.Data.PDV> pdvs, short numeroPDV)
        {
            string descricaoCobertura = string.Empty;
            
            if (Util.IsNullOrEmpty(pdvs)) return descricaoCobertura;
            
            Melnorel.RenlaZa.Data.PDV pdv = pdvs.Where(p => p.Id == numeroPDV)
                            .FirstOrDefault();

            if (pdv != null && pdv.Cobertura != null && !Util.IsNullOrTrimEmpty(pdv.Cobertura.Descricao)) descricaoCobertura = pdv.Cobertura.Descricao;

            return descricaoCobertura;
        }

        /// <summary>
        /// Somatoria das quantidades de aferições para cada bico, mesmo de aferições de PDVs diferentes
        /// </summary>
        /// <param name="afericoesGerais"></param>
        /// <returns></returns>
        private static Dictionary<int, double> obterTotaisAfericaoPorBico(List<Data.Afericao> afericoesGerais)
        {
            // Keys are nozzle ids. An empty or null input returns an empty dictionary rather than
            // null. Every calibration needs ItensAfericao, and every item needs a Bico.
            Dictionary<int, double> totaisAfericoesBico = new Dictionary<int, double>();

            if (Util.IsNullOrEmpty(afericoesGerais)) return totaisAfericoesBico;

            foreach (Data.Afericao afericao in afericoesGerais)
            {
                foreach (ItemAfericao itemAfericao in afericao.ItensAfericao)
                {
                    // Repeat nozzles are summed and rounded to 3 decimals; for example, 20.0 and
                    // 20.0 give 40.0. The first quantity for a nozzle is stored unrounded.
                    if (totaisAfericoesBico.ContainsKey(itemAfericao.Bico.Id))
                        totaisAfericoesBico[itemAfericao.Bico.Id] = Math.Round(totaisAfericoesBico[itemAfericao.Bico.Id] + itemAfericao.Quantidade, 3);
                    else
                        totaisAfericoesBico.Add(itemAfericao.Bico.Id, itemAfericao.Quantidade);
                }
            }

            return totaisAfericoesBico;
        }

        /// <summary>
        /// Loads positive-value modalities from every cashier of the date and shift, whatever the
        /// terminal, then merges them into one entry per modality type.
        /// </summary>
        private static List<ModalidadeCaixa> RecuperarModalidadesCaixaPorTurnoPDVsConsolidados(DateTime dataMovimento, short turno)
        {
            ICriteria criteriaModalidadesCaixa = Sistema.Sessao.CreateCriteria<ModalidadeCaixa>()
                                         .CreateAlias("Caixa", "Caixa", JoinType.InnerJoin)
                                         .Add(Restrictions.Eq("Caixa.DataMovimento", dataMovimento))
                                         .Add(Restrictions.Eq("Caixa.Turno", turno))
                                         .Add(Restrictions.Gt("Valor", 0d));


            criteriaModalidadesCaixa.CreateAlias("TipoModalidadeCaixa", "TipoModalidadeCaixa", JoinType.LeftOuterJoin);

            // An empty result is returned as is, without grouping.
            List<ModalidadeCaixa> modalidadesCaixa = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<ModalidadeCaixa>(Sistema.Sessao, criteriaModalidadesCaixa, 4);
            if (Util.IsNullOrEmpty(modalidadesCaixa)) return modalidadesCaixa;

            Dictionary<int, ModalidadeCaixa> modalidadesCaixaAgrupadasPorTipoModalidade = new Dictionary<int, ModalidadeCaixa>();
            foreach (ModalidadeCaixa modalidadeCaixa in modalidadesCaixa)
            {
                if (modalidadesCaixaAgrupadasPorTipoModalidade.ContainsKey(modalidadeCaixa.TipoModalidadeCaixa.Id))
                {
                    modalidadesCaixaAgrupadasPorTipoModalidade[modalidadeCaixa.TipoModalidadeCaixa.Id].Valor = Math.Round(modalidadesCaixaAgrupadasPorTipoModalidade[modalidadeCaixa.TipoModalidadeCaixa.Id].Valor + modalidadeCaixa.Valor, 2);
                }
                else
                {
                    // The first row of each type is copied into a new ModalidadeCaixa holding only
                    // the type and the value. Summing therefore never changes the loaded entities.
                    // For example, rows of 100.00 and 50.25 for one type give a single entry of
                    // 150.25.
                    modalidadesCaixaAgrupadasPorTipoModalidade.Add(modalidadeCaixa.TipoModalidadeCaixa.Id, new ModalidadeCaixa
                    {
                        TipoModalidadeCaixa = modalidadeCaixa.TipoModalidadeCaixa,
                        Valor = modalidadeCaixa.Valor
                    });
                }
            }

            return modalidadesCaixaAgrupadasPorTipoModalidade.Values.ToList();
        }

        /// <summary>
        /// Totals withdrawals by TipoRetirada.Id, with values rounded to 2 decimals. For example,
        /// withdrawals of 30.00 and 12.50 of the same type give 42.50. Every counted Sangria needs
        /// a TipoRetirada.
        /// </summary>
        private static Dictionary<int, double> obterSangriasSemModalidadeCaixaAgrupadasPorTipoRetirada(List<MovimentoCaixa> movimentosCaixa)
        {
            Dictionary<int, double> sangriasSemModalidadeCaixaAgrupadasPorTipoRetirada = new Dictionary<int, double>();

            foreach (MovimentoCaixa mov in movimentosCaixa)
            {
                if (!(mov is Sangria)) continue;

                Sangria s = mov as Sangria;

                // Withdrawals linked to a modality with an id above zero are left out here.
                if (s.ModalidadeCaixa != null && s.ModalidadeCaixa.Id > 0) continue; // SANGRIAS COM MODALIDADE ESTAO SESPREZADAS AQUI

                if (!sangriasSemModalidadeCaixaAgrupadasPorTipoRetirada.ContainsKey(s.TipoRetirada.Id))
                    sangriasSemModalidadeCaixaAgrupadasPorTipoRetirada.Add(s.TipoRetirada.Id, 0);

                sangriasSemModalidadeCaixaAgrupadasPorTipoRetirada[s.TipoRetirada.Id] = Math.Round(sangriasSemModalidadeCaixaAgrupadasPorTipoRetirada[s.TipoRetirada.Id] + s.Valor, 2);
            }

            return sangriasSemModalidadeCaixaAgrupadasPorTipoRetirada;
        }

        /// <summary>
        /// Delegates to the three-argument overload with 0 as the third argument.
        /// </summary>
        public static List<MovimentoCaixa> RecuperarMovimentosCaixa(Melnorel.RenlaZa.Data.Caixa caixa, bool dadosCompletos)
        {
            return RecuperarMovimentosCaixa(caixa, dadosCompletos, 0);
        }
    }
}
