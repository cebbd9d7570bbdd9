/*
 * Builds the text blocks and totals for a cash-register closing report and loads the movement data
 * those blocks draw on. Text helpers append fixed-width lines to a StringBuilder whose width comes
 * from numeroColunas, and they pad or cut fields so the values land in right-aligned columns.
 * Aggregation helpers fold movements, card totals, calibrations, losses and withdrawals into
 * dictionaries keyed by card, nozzle, product or withdrawal-type id. Money is rounded to 2
 * decimals and quantities to 3 after each addition. Query helpers run NHibernate criteria on the
 * shared Sistema.Sessao, and no other state is shared between the methods.
 */
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System;
using System.Text;

using Melnorel.RenlaZa.Data;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using Melnorel.RenlaZa.Data.Enum;
using Iesi.Collections;
using GrFingerLib;
using Melnorel.RenlaZa.DP;

using Melnorel.RenlaZa.NFCE;
using System.Resources;
using Melnorel.RenlaZa.TEF;
using Melnorel.RenlaZa.SAT;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.ImpressoraNaoFiscal;
using Melnorel.RenlaZa.Data.TipoEntidades;
using NHibernate.Linq;
using Melnorel.RenlaZa.TEF.Discado;
using Melnorel.RenlaZa.TEF.Dedicado.Digifardedicado;

namespace Melnorel.RenlaZa.Business
{
    public partial class Caixa
    {
        /// <summary>
        /// Starts the movement-detail section with a blank line, a full-width rule of '=' and a
        /// centred title. The StringBuilder is only appended to, so the ref is not needed to see
        /// the output.
        /// </summary>
        private static void incluirCabecalhoBlocoMovCaixa(ref StringBuilder sb, int numeroColunas)
        {
            sb.AppendLine();
            sb.AppendLine(new string('=', numeroColunas));
            sb.AppendLine(Util.CentralizarTexto(" DETALHAMENTO MOVIMENTACAO DO CAIXA ", numeroColunas));
        }

        /// <summary>
        /// Builds the label that identifies where a payment came from, then the client name. The
        /// name is cut to numeroColunas - 28 characters, so with 48 columns it keeps at most 20.
        /// cliente is dereferenced in every branch, so it must not be null.
        /// </summary>
        private static string montarLinhaDadosPgto(Melnorel.RenlaZa.Data.Pagamento pgto, Pessoa cliente, int numeroColunas)
        {
            string linhaDadosPgto = string.Empty;

            // Only a sale that is linked and persisted (Id > 0) uses the sale's document data.
            // Otherwise the code falls back to the payment's own COO number or to the movement
            // type.
            if (pgto.Venda != null && pgto.Venda.Id > 0)
            {
                // Coupon and non-fiscal sales show the payment's COO padded to six digits, so 42
                // prints as "COO:000042".
                if (pgto.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscal
                    || pgto.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NaoFiscal)
                {
                    linhaDadosPgto = string.Format("COO:{0:000000} {1}", pgto.NumeroCOODocumentoECF, Util.SubstringEx(cliente.Nome, numeroColunas - 28));
                }
                else
                {
                    // Other fiscal document types print the sale's document type name and its
                    // six-digit document number in place of "COO".
                    linhaDadosPgto = string.Format("{0}:{1:000000} {2}", pgto.Venda.NomeTipoDocumentoFiscal, pgto.Venda.NumeroDocumentoFiscal, Util.SubstringEx(cliente.Nome, numeroColunas - 28)
                            );
                }
            }
            else if (pgto.NumeroCOODocumentoECF > 0)
            {
                // A payment with no usable sale but a positive COO keeps the same COO layout as a
                // coupon sale.
                linhaDadosPgto = string.Format("COO:{0:000000} {1}", pgto.NumeroCOODocumentoECF, Util.SubstringEx(cliente.Nome, numeroColunas - 28));
            }
            else
            {
                string textoTipoMovimento = "";

                // The checks run in order, so Receita wins over Quitacao and Quitacao wins over
                // Troca. A payment linked to none of them gets an empty label.
                if (pgto.Receita != null)
                    textoTipoMovimento = "Receita";
                else if (pgto.Quitacao != null)
                    textoTipoMovimento = "Quitação";
                else if (pgto.TrocaFormasPagamento != null)
                    textoTipoMovimento = "Troca";

                // The label takes a fixed 12-character column. "Quitação" has 8 characters and
                // gets 4 trailing spaces, so the names start at the same column.
                textoTipoMovimento = textoTipoMovimento.PadRight(12);

                linhaDadosPgto = string.Format("{0}{1}", textoTipoMovimento, Util.SubstringEx(cliente.Nome, numeroColunas - 28));
            }

            return linhaDadosPgto;
        }



        /// <summary>
        /// Works out the net cash effect of a list of movements. A supply adds its value only when
        /// considerarSuprimentos is true. A Sangria or Despesa subtracts its value. A Receita adds
        /// its net cash received and then its change-credit amount. Any other movement type is
        /// ignored. With a 100 supply (counted), a 30 Sangria and a 10 Despesa, the result is 60.
        /// </summary>
        private static double obterValorDinheiroContabilTotal(List<MovimentoCaixa> movimentosCaixa, bool considerarSuprimentos)
        {
            double valorTotal = 0;

            foreach (MovimentoCaixa mov in movimentosCaixa)
            {
                if (mov is Suprimento)
                {
                    if (considerarSuprimentos)
                        valorTotal = Math.Round((valorTotal + mov.Valor), 2);
                }
                else if (mov is Sangria || mov is Despesa)
                {
                    // Rounding after each step keeps the running total at 2 decimals, so no
                    // floating-point residue builds up over many movements.
                    valorTotal = Math.Round((valorTotal - mov.Valor), 2);
                }
                else if (mov is Melnorel.RenlaZa.Data.Receita)
                {
                    Melnorel.RenlaZa.Data.Receita recebimento = (Melnorel.RenlaZa.Data.Receita)mov;

                    double valorRecebidoDinheiroLiquido = PDV.ObterValorRecebidoDinheiroLiquido(recebimento.Pagamentos, recebimento.ItensTroco);
                    valorTotal = Math.Round((valorTotal + valorRecebidoDinheiroLiquido), 2);

                    // The change-credit value from PDV.ObterValorTrocoHaver is added to the total,
                    // not subtracted.
                    double valorTrocoRealizado = PDV.ObterValorTrocoHaver(recebimento.ItensTroco);
                    valorTotal = Math.Round((valorTotal + valorTrocoRealizado), 2);
                }
            }

            return valorTotal;
        }

        /// <summary>
        /// Convenience overload that passes 0 as the third argument of the full overload.
        /// </summary>
        public static List<MovimentoCaixa> RecuperarMovimentosCaixa(Melnorel.RenlaZa.Data.Caixa caixa, bool dadosCompletos)
        {
            return RecuperarMovimentosCaixa(caixa, dadosCompletos, 0);
        }

        /// <summary>
        /// Returns what the employee typed at closing for one payment form. valorDefault is used
        /// only when the list is null or empty. If the list has items but none match, the result is
        /// 0, not the default. A matching item without a card returns its value at once. Card items
        /// are summed only when their operation type equals operacaoCartao. For example, credit
        /// items of 50 and 20 and a debit item of 30, asked for credit, give 70.
        /// </summary>
        private static double obterValorDigitadoFuncionario(double valorDefault, List<ItemFechamentoCaixaFuncionario> itensFechamentoCaixaFuncionario, FormasPagamentoFechamentoCaixa formaPagamentoFechamentoCaixa, TiposCartao? operacaoCartao)
        {
            if (itensFechamentoCaixaFuncionario != null && itensFechamentoCaixaFuncionario.Count > 0)
            {
                double valorTotalFechamentoCaixaFuncionario = 0;
                foreach (ItemFechamentoCaixaFuncionario item in itensFechamentoCaixaFuncionario)
                {
                    if (item.FormaPagamentoFechamentoCaixa == formaPagamentoFechamentoCaixa)
                    {
                        // This early return drops any card values already added up, so the result
                        // is this one item's value.
                        if (item.Cartao == null)
                            return item.Valor;
                        if (operacaoCartao != null
                            && item.Cartao.TipoOperacao == ((TiposCartao)operacaoCartao))
                        {
                            valorTotalFechamentoCaixaFuncionario = Math.Round((valorTotalFechamentoCaixaFuncionario + item.Valor), 2);
                        }
                    }
                }
                return valorTotalFechamentoCaixaFuncionario;
            }
            return valorDefault;
        }

        /// <summary>
        /// Maps card id to typed value for the employee's CARTAO items of the given operation type.
        /// item.Cartao is read only after the form check succeeds, so non-card items may have no
        /// card. Dictionary.Add throws ArgumentException if the same card id appears twice.
        /// </summary>
        private static Dictionary<int, double> obterCartoesInformadoFuncionarioFechamentoCaixa(List<ItemFechamentoCaixaFuncionario> listaItensFechamentoCaixaFuncionario, TiposCartao tipoCartao)
        {
            Dictionary<int, double> retorno = new Dictionary<int, double>();
            foreach (ItemFechamentoCaixaFuncionario item in listaItensFechamentoCaixaFuncionario)
            {
                if (item.FormaPagamentoFechamentoCaixa == FormasPagamentoFechamentoCaixa.CARTAO
                    && item.Cartao.TipoOperacao == tipoCartao)
                {
                    retorno.Add(item.Cartao.Id, item.Valor);
                }
            }
            return retorno;
        }

        /// <summary>
        /// Appends a right-aligned "TOTAL &lt;category&gt; n itens value" line. It tries shorter
        /// layouts in turn until one fits. The word is built as "ite" plus "ns" or "m", so a count
        /// of 0 or 1 prints "item". For example, with 40 columns, "PRODUTOS", 3 items and 125.5,
        /// the first layout is "TOTAL PRODUTOS  3 itens 125.50", which is 30 characters, so it fits
        /// and is padded to 40.
        /// </summary>
        private static void montarLinhaTotalCategoria(ref StringBuilder sb, int numeroColunas, int contagemItens, double valorTotal, string tituloCategoria)
        {
            bool plural = (contagemItens > 1);

            // The value is padded to numeroColunas - 36, so numeroColunas must be at least 36 or
            // PadLeft throws ArgumentOutOfRangeException.
            string linhaTotal = string.Format("TOTAL {0}  {1} ite{3} {2}"
                                       , tituloCategoria
                                       , contagemItens
                                       , valorTotal.ToString("0.00").PadLeft(numeroColunas - 36)
                                       , plural ? "ns" : "m");
            if (linhaTotal.Length > numeroColunas)
            {
                // The second layout drops one space and fixes the value width at 9 characters.
                linhaTotal = string.Format("TOTAL {0} {1} ite{3} {2}"
                                      , tituloCategoria
                                      , contagemItens
                                      , valorTotal.ToString("0.00").PadLeft(9)
                                      , plural ? "ns" : "m");

                if (linhaTotal.Length > numeroColunas)
                {
                    // The third layout shortens "TOTAL" to "TOT".
                    linhaTotal = string.Format("TOT {0} {1} ite{3} {2}"
                                          , tituloCategoria
                                          , contagemItens
                                          , valorTotal.ToString("0.00").PadLeft(9)
                                          , plural ? "ns" : "m");

                    if (linhaTotal.Length > numeroColunas)
                    {
                        // The last layout drops the category title entirely. The format indexes
                        // shift because only three arguments remain.
                        linhaTotal = string.Format("TOT {0} ite{2} {1}"
                                             , contagemItens
                                             , valorTotal.ToString("0.00").PadLeft(9)
                                             , plural ? "ns" : "m");
                    }
                }
            }

            // PadLeft never shortens a string, so if even the last layout is too long it is
            // printed at its full length.
            sb.AppendLine(linhaTotal.PadLeft(numeroColunas));
        }

        /// <summary>
        /// Splits per-card shift totals into credit, debit and other dictionaries, with a matching
        /// count dictionary for each, all keyed by card id. Entries whose total is zero or negative
        /// are skipped. Any operation type other than Credito or Debito goes to "outros". Each
        /// entry must have a Cartao.
        /// </summary>
        private static void obterTotaisPgtosPOSDigitadosPorCartao(List<TotalPagamentosCartaoTurno> totaisPgtosPOSCaixaDigitados
                                                         , out Dictionary<int, double> totaisPgtoCartaoPorTipoCartaoPOSCredito
                                                         , out Dictionary<int, double> totaisPgtoCartaoPorTipoCartaoPOSDebito
                                                         , out Dictionary<int, double> totaisPgtoCartaoPorTipoCartaoPOSOutros
                                                         , out Dictionary<int, int> qtdPgtosCartaoPorTipoCartaoPOSCredito
                                                         , out Dictionary<int, int> qtdPgtosCartaoPorTipoCartaoPOSDebito
                                                         , out Dictionary<int, int> qtdPgtosCartaoPorTipoCartaoPOSOutros
                                                         )
        {

            // All six outputs are created new on each call, so nothing from a caller's earlier
            // dictionaries carries over.
            totaisPgtoCartaoPorTipoCartaoPOSCredito = new Dictionary<int, double>();
            totaisPgtoCartaoPorTipoCartaoPOSDebito = new Dictionary<int, double>();
            totaisPgtoCartaoPorTipoCartaoPOSOutros = new Dictionary<int, double>();
            qtdPgtosCartaoPorTipoCartaoPOSCredito = new Dictionary<int, int>();
            qtdPgtosCartaoPorTipoCartaoPOSDebito = new Dictionary<int, int>();
            qtdPgtosCartaoPorTipoCartaoPOSOutros = new Dictionary<int, int>();

            foreach (TotalPagamentosCartaoTurno totPgtoCartaoPorCartao in totaisPgtosPOSCaixaDigitados)
            {
                if (totPgtoCartaoPorCartao.ValorTotalPagamentos > 0)
                {
                    if (totPgtoCartaoPorCartao.Cartao.TipoOperacao == TiposCartao.Credito)
                    {
                        alimentarDicionarioTotaisCartao(totaisPgtoCartaoPorTipoCartaoPOSCredito, totPgtoCartaoPorCartao.Cartao.Id, totPgtoCartaoPorCartao.ValorTotalPagamentos);
                        alimentarDicionarioQtdsPgtosCartao(qtdPgtosCartaoPorTipoCartaoPOSCredito, totPgtoCartaoPorCartao.Cartao.Id, totPgtoCartaoPorCartao.QuantidadePagamentos);
                    }
                    else if (totPgtoCartaoPorCartao.Cartao.TipoOperacao == TiposCartao.Debito)
                    {
                        alimentarDicionarioTotaisCartao(totaisPgtoCartaoPorTipoCartaoPOSDebito, totPgtoCartaoPorCartao.Cartao.Id, totPgtoCartaoPorCartao.ValorTotalPagamentos);
                        alimentarDicionarioQtdsPgtosCartao(qtdPgtosCartaoPorTipoCartaoPOSDebito, totPgtoCartaoPorCartao.Cartao.Id, totPgtoCartaoPorCartao.QuantidadePagamentos);
                    }
                    else //OUTROS
                    {
                        alimentarDicionarioTotaisCartao(totaisPgtoCartaoPorTipoCartaoPOSOutros, totPgtoCartaoPorCartao.Cartao.Id, totPgtoCartaoPorCartao.ValorTotalPagamentos);
                        alimentarDicionarioQtdsPgtosCartao(qtdPgtosCartaoPorTipoCartaoPOSOutros, totPgtoCartaoPorCartao.Cartao.Id, totPgtoCartaoPorCartao.QuantidadePagamentos);
                    }
                }
            }

        }

        /// <summary>
        /// Appends one line per card in the totals dictionary. The card description sits on the
        /// left, cut to numeroColunas - 25 characters. The right side is either the count in 3
        /// columns plus the value in 11, or the value alone in 14 when no counts are given. For
        /// example, at 40 columns with "VISA", 2 payments and 150, the line is "VISA", then
        /// padding, then "  2", then "     150.00".
        /// </summary>
        private static void adicionarTextoPagamentoCartaoPorCartao(List<Cartao> cartoes, int numeroColunas, Dictionary<int, int> qtdPgtosCartaoPorTipoCartao, Dictionary<int, double> totaisPgtoCartaoPorTipoCartao, StringBuilder sb, TiposTEF tipoTEF)
        {
            foreach (KeyValuePair<int, double> tipoCartao in totaisPgtoCartaoPorTipoCartao)
            {
                // "Desconhecido" is kept when the card list is empty, the id is not found or the
                // description is blank.
                string descricaoTipoCartao = "Desconhecido";
                if (!Util.IsNullOrEmpty(cartoes))
                {
                    Cartao cartao = cartoes.Where(c => c.Id == tipoCartao.Key).FirstOrDefault();
                    if (cartao != null && !Util.IsNullOrTrimEmpty(cartao.Descricao))
                        descricaoTipoCartao = cartao.Descricao;
                }
                string textoEsquerda = Util.SubstringEx(descricaoTipoCartao, numeroColunas - 25);
                string textoDireita;
                if (!Util.IsNullOrEmpty(qtdPgtosCartaoPorTipoCartao))
                {
                    // When counts are given, each card id in the totals must also be in the counts
                    // dictionary, or the indexer throws KeyNotFoundException.
                    textoDireita = string.Format("{0}{1}"
                                                        , qtdPgtosCartaoPorTipoCartao[tipoCartao.Key].ToString().PadLeft(3)
                                                        , tipoCartao.Value.ToString("0.00").PadLeft(11));
                }
                else
                {
                    textoDireita = tipoCartao.Value.ToString("0.00").PadLeft(14);
                }
                sb.AppendLine(string.Format("{0}{1}{2}"
                                      , textoEsquerda
                                      , new string(' ', numeroColunas - textoEsquerda.Length - textoDireita.Length)
                                      , textoDireita));
            }
        }

        /// <summary>
        /// Appends one summary line for credit, debit or other card payments and returns the amount
        /// used, rounded to 2 decimals. The amount is the sum of the dictionary unless the
        /// employee's closing list has items. In that case obterValorDigitadoFuncionario replaces
        /// the sum with the typed value, which can be 0. The line is printed only when the amount
        /// is positive, but the amount is returned either way.
        /// </summary>
        private static double adicionarTextoPagamentoCartaoResumido(
            int numeroColunas,
            Dictionary<int,
            double> totaisPgtoCartaoPorTipoCartao,
            StringBuilder sb,
            string sinalMoeda,
            TiposTEF tipoTEF,
            TiposPagamentoTEF tipoPagamento,
            List<ItemFechamentoCaixaFuncionario> listaItensFechamentoCaixaFuncionario)
        {
            string tipoTEFDescricao = string.Empty;
            // The POS/TEF suffix is added only when there are no employee-typed items. Otherwise
            // the label ends with "CARTAO <type> " followed by an empty suffix.
            if (listaItensFechamentoCaixaFuncionario == null || listaItensFechamentoCaixaFuncionario.Count <= 0)
            {
                if (tipoTEF == TiposTEF.POS)
                    tipoTEFDescricao = "POS";
                else
                    tipoTEFDescricao = "TEF";
            }


            string tipoPagamentoDescricao;
            // The dictionary sum is rounded first and passed as the fallback default to
            // obterValorDigitadoFuncionario.
            double valorTotalPgtoCartao = Math.Round(totaisPgtoCartaoPorTipoCartao.Values.Sum(), 2);
            if (tipoPagamento == TiposPagamentoTEF.Credito)
            {
                tipoPagamentoDescricao = "CREDITO";
                valorTotalPgtoCartao = obterValorDigitadoFuncionario(valorTotalPgtoCartao, listaItensFechamentoCaixaFuncionario, FormasPagamentoFechamentoCaixa.CARTAO, TiposCartao.Credito);
            }
            else if (tipoPagamento == TiposPagamentoTEF.Debito)
            {
                tipoPagamentoDescricao = "DEBITO";
                valorTotalPgtoCartao = obterValorDigitadoFuncionario(valorTotalPgtoCartao, listaItensFechamentoCaixaFuncionario, FormasPagamentoFechamentoCaixa.CARTAO, TiposCartao.Debito);
            }
            else
            {
                tipoPagamentoDescricao = "OUTROS";
                valorTotalPgtoCartao = obterValorDigitadoFuncionario(valorTotalPgtoCartao, listaItensFechamentoCaixaFuncionario, FormasPagamentoFechamentoCaixa.CARTAO, TiposCartao.OUTROS);
            }


            if (valorTotalPgtoCartao > 0)
            {
                string textoEsquerda = "CARTAO " + tipoPagamentoDescricao + " " + tipoTEFDescricao;
                // The value column is padded to numeroColunas - 34 characters, so numeroColunas
                // below 34 makes PadLeft throw. The gap in the format on the next lines fills the
                // rest of the width.
                string textoDireita = sinalMoeda + valorTotalPgtoCartao.ToString("0.00").PadLeft(numeroColunas - 34) + " (+)";
                sb.AppendLine(
                        string.Format("{0}{1}{2}"
                            , textoEsquerda
                            , new string(' ', numeroColunas - textoEsquerda.Length - textoDireita.Length)
                            , textoDireita));
            }
            return Math.Round(valorTotalPgtoCartao, 2);
        }
        /// <summary>
        /// Writes a detailed per-card block and returns its value and count subtotals through the
        /// out parameters. The out values are set even when nothing is printed. The block appears
        /// only when the value subtotal is positive. It has a header, one line per card from
        /// adicionarTextoPagamentoCartaoPorCartao, a 16-dash underline and a SUB TOTAL line whose
        /// 3+11 or 14 columns match the card lines.
        /// </summary>
        private static void adicionarTextoPagamentoCartaoDetalhado(List<Cartao> cartoes, int numeroColunas, Dictionary<int, int> qtdPgtosCartaoPorTipoCartao, Dictionary<int, double> totaisPgtoCartaoPorTipoCartao, StringBuilder sb, string sinalMoeda, string subTituloCartao, TiposTEF tipoTEF, out double subTotalValorCartao, out int subTotalQtdCartao)
        {
            subTotalValorCartao = 0;
            foreach (KeyValuePair<int, double> ValoresPgto in totaisPgtoCartaoPorTipoCartao)
            {
                // Each card value is rounded before it is added, but the running sum itself is not
                // rounded again.
                subTotalValorCartao = subTotalValorCartao + Math.Round(ValoresPgto.Value, 2);
            }
            subTotalQtdCartao = 0;
            if (!Util.IsNullOrEmpty(qtdPgtosCartaoPorTipoCartao))
            {
                foreach (KeyValuePair<int, int> QtdPgto in qtdPgtosCartaoPorTipoCartao)
                {
                    subTotalQtdCartao = subTotalQtdCartao + QtdPgto.Value;
                }
            }

            if (subTotalValorCartao > 0)
            {
                sb.AppendLine();
                sb.AppendLine(new string('-', numeroColunas));


                string tituloCartaoDetalhado = subTituloCartao;
                string tituloCartaoDetalhadoOpcao;

                // The QTD column header appears only when at least one payment is counted,
                // matching the two right-side layouts of the card lines.
                if (subTotalQtdCartao > 0)
                {
                    tituloCartaoDetalhadoOpcao = "QTD   VALOR R$";
                }
                else
                {
                    tituloCartaoDetalhadoOpcao = "VALOR R$";
                }

                sb.AppendLine(string.Format("{0}{1}{2}", tituloCartaoDetalhado, new string(' ', numeroColunas - tituloCartaoDetalhado.Length - tituloCartaoDetalhadoOpcao.Length), tituloCartaoDetalhadoOpcao));
                sb.AppendLine(new string('-', numeroColunas));

                adicionarTextoPagamentoCartaoPorCartao(cartoes, numeroColunas, qtdPgtosCartaoPorTipoCartao, totaisPgtoCartaoPorTipoCartao, sb, tipoTEF);

                // With an empty title, the whole line is padding followed by the dashes, so the
                // dashes sit right-aligned under the value column.
                tituloCartaoDetalhado = "";
                tituloCartaoDetalhadoOpcao = "----------------";
                sb.AppendLine(string.Format("{0}{1}", new string(' ', numeroColunas - tituloCartaoDetalhado.Length - tituloCartaoDetalhadoOpcao.Length), tituloCartaoDetalhadoOpcao));

                tituloCartaoDetalhado = "SUB TOTAL";

                if (subTotalQtdCartao > 0)
                {
                    tituloCartaoDetalhadoOpcao = subTotalQtdCartao.ToString().PadLeft(3) + subTotalValorCartao.ToString("0.00").PadLeft(11);
                }
                else
                {
                    tituloCartaoDetalhadoOpcao = subTotalValorCartao.ToString("0.00").PadLeft(14);
                }
                sb.AppendLine(string.Format("{0}{1}{2}", tituloCartaoDetalhado, new string(' ', numeroColunas - tituloCartaoDetalhado.Length - tituloCartaoDetalhadoOpcao.Length), tituloCartaoDetalhadoOpcao));

            }

        }

        /// <summary>
        /// Loads movements whose NumeroPDVOrigem is the given PDV but which are attached to a Caixa
        /// of a different PDV on the same date and turn. These are movements recorded from this PDV
        /// into another register. The short PDV number is cast to int to compare it with the
        /// Caixa's PDV Id.
        /// </summary>
        private static List<MovimentoCaixa> RecuperarMovimentosCaixaTransferidos(short numeroPDVOrigem, DateTime dataMovimento, short turno)
        {
            ICriteria criteria =
                Sistema.Sessao
                    .CreateCriteria<MovimentoCaixa>()
                    .CreateAlias("Caixa", "Caixa", JoinType.InnerJoin)
                    .Add(Restrictions.Eq("NumeroPDVOrigem", numeroPDVOrigem))
                    .Add(Restrictions.Eq("Caixa.DataMovimento", dataMovimento))
                    .Add(Restrictions.Eq("Caixa.Turno", turno))
                    .Add(Restrictions.Not(Restrictions.Eq("Caixa.PDV.Id", (int)numeroPDVOrigem)));
            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<MovimentoCaixa>(Sistema.Sessao, criteria, 3);
        }

        /// <summary>
        /// Returns the coverage description of the PDV whose Id equals numeroPDV. The result is an
        /// empty string when the list is empty, the PDV is not found, it has no coverage or the
        /// description is blank.
        /// </summary>
        private static string obterDescricaoCoberturaPDV(List<Melnorel.RenlaZa.Data.PDV> pdvs, short numeroPDV)
        {
            string coberturaPDV = string.Empty;
            if (Util.IsNullOrEmpty(pdvs))
            {
                return coberturaPDV;
            }
            Melnorel.RenlaZa.Data.PDV pdv = pdvs.Where(p => p.Id == numeroPDV).FirstOrDefault();
            if (pdv != null && pdv.Cobertura != null)
            {
                if (!Util.IsNullOrTrimEmpty(pdv.Cobertura.Descricao))
                {
                    coberturaPDV = pdv.Cobertura.Descricao;
                }
            }
            return coberturaPDV;
        }

        /// <summary>
        /// Sums calibrated quantities per nozzle id across every item of every calibration,
        /// rounding to 3 decimals on each addition. For example, two items on nozzle 5 of 20.0 each
        /// give {5: 40.0}. Each item must have a Bico, and a null or empty list returns an empty
        /// dictionary.
        /// </summary>
        private static Dictionary<int, double> obterTotaisAfericaoPorBico(List<Afericao> afericoesGerais)
        {
            Dictionary<int, double> aferições = new Dictionary<int, double>();
            if (Util.IsNullOrEmpty(afericoesGerais))
            {
                return aferições;
            }

            foreach (Afericao afericao in afericoesGerais)
            {
                foreach (ItemAfericao item in afericao.ItensAfericao)
                {
                    if (aferições.ContainsKey(item.Bico.Id))
                    {
                        aferições[item.Bico.Id] = Math.Round((aferições[item.Bico.Id] + item.Quantidade), 3);
                    }
                    else
                    {
                        aferições.Add(item.Bico.Id, item.Quantidade);
                    }
                }
            }

            return aferições;
        }

        /// <summary>
        /// Loads ModalidadeCaixa rows with a positive value for a date and turn across all PDVs,
        /// then merges them by modality type id. The first row of each type is copied into a new
        /// object and later rows are added to that copy, so the loaded rows keep their own values.
        /// For example, type 3 rows of 10.10 and 5.25 become one entry of 15.35. Each row's
        /// TipoModalidadeCaixa must be set, because its Id is read.
        /// </summary>
        private static List<ModalidadeCaixa> RecuperarModalidadesCaixaPorTurnoPDVsConsolidados(DateTime dataMovimento, short turno)
        {
            ICriteria criteriaModalidadeCaixa =
                Sistema.Sessao.CreateCriteria(typeof(ModalidadeCaixa))
                    .CreateAlias("Caixa", "Caixa", JoinType.InnerJoin)
                    .Add(Restrictions.Eq("Caixa.DataMovimento", dataMovimento))
                    .Add(Restrictions.Eq("Caixa.Turno", turno))
                    .Add(Restrictions.Gt("Valor", 0.0));
            criteriaModalidadeCaixa.CreateAlias("TipoModalidadeCaixa", "TipoModalidadeCaixa", JoinType.LeftOuterJoin);
            List<ModalidadeCaixa> modalidadesCaixa = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<ModalidadeCaixa>(Sistema.Sessao, criteriaModalidadeCaixa, 4);
            // When the query finds nothing, the loaded list is returned as it is.
            if (Util.IsNullOrEmpty(modalidadesCaixa))
            {
                return modalidadesCaixa;
            }

            Dictionary<int, ModalidadeCaixa> modalidadesCaixasConsolidadas = new Dictionary<int, ModalidadeCaixa>();
            foreach (ModalidadeCaixa modalidadeCaixa in modalidadesCaixa)
            {
                if (modalidadesCaixasConsolidadas.ContainsKey(modalidadeCaixa.TipoModalidadeCaixa.Id))
                {
                    modalidadesCaixasConsolidadas[modalidadeCaixa.TipoModalidadeCaixa.Id].Valor = Math.Round(modalidadesCaixasConsolidadas[modalidadeCaixa.TipoModalidadeCaixa.Id].Valor + modalidadeCaixa.Valor, 2);
                }
                else
                {
                    modalidadesCaixasConsolidadas.Add(modalidadeCaixa.TipoModalidadeCaixa.Id, new ModalidadeCaixa() { TipoModalidadeCaixa = modalidadeCaixa.TipoModalidadeCaixa, Valor = modalidadeCaixa.Valor });
                }
            }

            return modalidadesCaixasConsolidadas.Values.ToList();
        }

        /// <summary>
        /// Accumulates loss and own-consumption items into per-product and per-nozzle summaries
        /// plus two value totals. Only items in the Normal state count. The dictionaries and totals
        /// are added to, not reset, so the caller supplies the starting state. An item with a valid
        /// product counts as a product even if it also has fuel data. An item with neither a valid
        /// product nor a valid fuel and nozzle is ignored.
        /// </summary>
        private static void obterDetalhesPerdasConsumos(List<PerdaConsumoProprio> perdasConsumos,
            ref Dictionary<int, ResumoVendas> listaResumoPerdasConsumosProdutos,
            ref Dictionary<int, ResumoVendaCombustiveisPorCombustivelBicoPreco> listaResumoPerdasConsumosBicosCombustiveis,
            ref double valorTotalPerdasConsumosProdutos,
            ref double valorTotalPerdasConsumosCombustiveis)
        {
            foreach (PerdaConsumoProprio perdaConsumo in perdasConsumos)
            {
                foreach (ItemVenda itemRegistroVendaPerdaConsumo in perdaConsumo.RegistroVendaRespectivo.Itens)
                {
                    if (itemRegistroVendaPerdaConsumo.Situacao == SituacoesItemVenda.Normal)
                    {
                        if (itemRegistroVendaPerdaConsumo.Produto != null && itemRegistroVendaPerdaConsumo.Produto.Id > 0)
                        {
                            if (!listaResumoPerdasConsumosProdutos.ContainsKey(itemRegistroVendaPerdaConsumo.Produto.Id))
                            {
                                // The description and level ids come from the first item seen for
                                // that product. Later items only add quantity (3 decimals) and
                                // value (2 decimals).
                                listaResumoPerdasConsumosProdutos.Add(itemRegistroVendaPerdaConsumo.Produto.Id, new ResumoVendas()
                                {
                                    TipoEntidadeItemVenda = TiposEntidadeItemVenda.Produto,
                                    IdEntidadeItemVenda = itemRegistroVendaPerdaConsumo.Produto.Id,
                                    DescricaoEntidadeItemVenda = itemRegistroVendaPerdaConsumo.DescricaoItem,
                                    IdNivel1 = itemRegistroVendaPerdaConsumo.Produto.ProdutoNivel1 != null ? itemRegistroVendaPerdaConsumo.Produto.ProdutoNivel1.Id : 0,
                                    IdNivel2 = itemRegistroVendaPerdaConsumo.Produto.ProdutoNivel2 != null ? itemRegistroVendaPerdaConsumo.Produto.ProdutoNivel2.Id : 0
                                });
                            }

                            listaResumoPerdasConsumosProdutos[itemRegistroVendaPerdaConsumo.Produto.Id].TotalQuantidadeVendida = Math.Round((listaResumoPerdasConsumosProdutos[itemRegistroVendaPerdaConsumo.Produto.Id].TotalQuantidadeVendida + itemRegistroVendaPerdaConsumo.Quantidade), 3);
                            listaResumoPerdasConsumosProdutos[itemRegistroVendaPerdaConsumo.Produto.Id].TotalValorVendido = Math.Round((listaResumoPerdasConsumosProdutos[itemRegistroVendaPerdaConsumo.Produto.Id].TotalValorVendido + itemRegistroVendaPerdaConsumo.ValorTotal), 2);
                            valorTotalPerdasConsumosProdutos = Math.Round((valorTotalPerdasConsumosProdutos + itemRegistroVendaPerdaConsumo.ValorTotal), 2);
                        }
                        else if (itemRegistroVendaPerdaConsumo.Combustivel != null && itemRegistroVendaPerdaConsumo.Combustivel.Id > 0 && itemRegistroVendaPerdaConsumo.Bico != null && itemRegistroVendaPerdaConsumo.Bico.Id > 0)
                        {
                            // Fuel items are keyed by nozzle alone. Description, fuel id and
                            // PrecoUnitario are taken from the first item seen, so a later item on
                            // the same nozzle at another price is added under the first price.
                            if (!listaResumoPerdasConsumosBicosCombustiveis.ContainsKey(itemRegistroVendaPerdaConsumo.Bico.Id))
                            {
                                listaResumoPerdasConsumosBicosCombustiveis.Add(itemRegistroVendaPerdaConsumo.Bico.Id, new ResumoVendaCombustiveisPorCombustivelBicoPreco()
                                {
                                    IdBico = itemRegistroVendaPerdaConsumo.Bico.Id,
                                    IdCombustivel = itemRegistroVendaPerdaConsumo.Combustivel.Id,
                                    DescricaoCombustivel = itemRegistroVendaPerdaConsumo.DescricaoItem,
                                    PrecoUnitario = itemRegistroVendaPerdaConsumo.PrecoUnitario
                                });
                            }

                            listaResumoPerdasConsumosBicosCombustiveis[itemRegistroVendaPerdaConsumo.Bico.Id].TotalQuantidadeVendida = Math.Round((listaResumoPerdasConsumosBicosCombustiveis[itemRegistroVendaPerdaConsumo.Bico.Id].TotalQuantidadeVendida + itemRegistroVendaPerdaConsumo.Quantidade), 3);
                            listaResumoPerdasConsumosBicosCombustiveis[itemRegistroVendaPerdaConsumo.Bico.Id].TotalValorVendido = Math.Round((listaResumoPerdasConsumosBicosCombustiveis[itemRegistroVendaPerdaConsumo.Bico.Id].TotalValorVendido + itemRegistroVendaPerdaConsumo.ValorTotal), 2);
                            valorTotalPerdasConsumosCombustiveis = Math.Round((valorTotalPerdasConsumosCombustiveis + itemRegistroVendaPerdaConsumo.ValorTotal), 2);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads, at once, the account payments whose Receita id is in the given list. receitas
        /// must not be null, because its ids are projected into the IN restriction.
        /// </summary>
        public static List<PagamentoConta> RecuperarPagamentosContaVinculadosReceitas(List<Melnorel.RenlaZa.Data.Receita> receitas)
        {
            return Sistema.Sessao.CreateCriteria<PagamentoConta>()
                        .Add(Restrictions.In("Receita.Id", receitas.Select(r => r.Id).ToArray()))
                        .List<PagamentoConta>().ToList();
        }

        /// <summary>
        /// Sums the value of each Sangria that has no modality (null or Id &lt;= 0), grouped by
        /// withdrawal type id. Other movement types are skipped. For example, two such Sangrias of
        /// type 2 worth 50 and 25.5 give {2: 75.5}. These Sangrias must have a TipoRetirada.
        /// </summary>
        private static Dictionary<int, double> obterSangriasSemModalidadeCaixaAgrupadasPorTipoRetirada(List<MovimentoCaixa> movimentosCaixa)
        {
            Dictionary<int, double> totaisPorTipoRetirada = new Dictionary<int, double>();

            foreach (MovimentoCaixa mov in movimentosCaixa)
            {
                if (mov is Sangria)
                {
                    Sangria sangria = (Sangria)mov;

                    if (mov.ModalidadeCaixa == null || mov.ModalidadeCaixa.Id <= 0)
                    {
                        // A new key starts at 0 so the rounded addition below handles the first
                        // and later Sangrias the same way.
                        if (!totaisPorTipoRetirada.ContainsKey(sangria.TipoRetirada.Id))
                            totaisPorTipoRetirada.Add(sangria.TipoRetirada.Id, 0);

                        totaisPorTipoRetirada[sangria.TipoRetirada.Id] = Math.Round((totaisPorTipoRetirada[sangria.TipoRetirada.Id] + mov.Valor), 2);
                    }
                }
            }

            return totaisPorTipoRetirada;
        }
    }
}
