/*
 * Assembles receipt and e-mail text for a sale and cancels a sale's payments. The text builders
 * start from DefinirTextoComplementarCupom, then append fixed-width sections: installment tables,
 * freight-letter details, or the item block with gross total, discount, surcharge, amount due and,
 * on reprint, each payment and the change. Line and block helpers pass the growing string by ref
 * and add a CRLF before new content only when the text does not already end a line. The cancel
 * methods first delete payment rows in one transactional call, then recalculate customer credit,
 * undo card-issuer discounts on the sale totals, and undo pending transactions on every electronic
 * payment integration that is initialized.
 */
using Melnorel.RenlaZa.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.SAT;
using System.Text;

namespace Melnorel.RenlaZa.Business
{
    public partial class Venda
    {
        /// <summary>
        /// Retorna um texto com as informações da(s) parcela(s) relativas ao crediário, com base na
        /// venda e no pagamento informados
        /// </summary>
        public static string GerarTextoReferentePgtoCrediarioParaEnvioEmail(Data.Venda venda, Pagamento pgto)
        {
            // Returns the common complement text followed by the credit value, the installment
            // count and one row per installment, laid out for 48 columns.
            int numeroColunas = 48;
            string texto = DefinirTextoComplementarCupom(venda, false, false, false, false, false, true, true);
            // Requires pgto.DetalhePgtoNotaPrazo and its Requisicao to be set, because both are
            // read without checks.
            Requisicao requisicao = pgto.DetalhePgtoNotaPrazo.Requisicao;

            texto += "\r\n\r\n\r\n";
            texto += String.Format("VALOR DO CREDIÁRIO: R$ {0:0.00}\r\n", pgto.Valor);
            texto += String.Format("NÚMERO DE PARCELAS: {0}\r\n\r\n\r\n", requisicao.Parcelas.Count);
            texto += Util.FormatarTextoImpressao(Util.CentralizarTexto("DADOS DAS PARCELAS", numeroColunas),
                                                             FormatacoesTextoImpressao.Negrito) + "\r\n\r\n";
            // The header widths match the row format below: due date left-aligned in 11
            // characters, installment value right-aligned in 15, document right-aligned in 11.
            texto += "VENCIMENTO  VL.PARCELA(R$)  DOCUMENTO\r\n";
            // Each row prints the date as dd/MM/yyyy and the value with N2, whose separators
            // follow the current culture.
            foreach (ParcelaCrediario p in requisicao.Parcelas)
                texto += String.Format("{0,-11:dd/MM/yyyy}{1,15:N2}{2,11}\r\n", p.DataVencimento, p.Valor, p.NumeroDocumento);

            return texto;
        }

        /// <summary>
        /// Lists every freight letter found across the given payments, under a bold centered title
        /// that is pluralized only when more than one letter was found.
        /// </summary>
        public static string GerarTextoReferentePgtoCartasFretesParaEnvioEmail(Data.Venda venda, List<Data.Pagamento> pgtosCartasFretes)
        {
            int numeroColunas = 48;
            string texto = DefinirTextoComplementarCupom(venda, false, false, false, true, false, false, true);
            string descricoesCartasFretes = String.Empty;
            bool pluraliza = false;
            int qtdeCartasFretes = 0;

            // Payments with no freight-letter detail or an empty letter list are skipped, so a
            // list with no letters still yields the title with nothing below it.
            foreach (Data.Pagamento p in pgtosCartasFretes)
                if (p.DetalhePgtoCartasFrete != null && !Util.IsNullOrEmpty(p.DetalhePgtoCartasFrete.CartasFrete))
                    foreach (Data.CartaFrete c in p.DetalhePgtoCartasFrete.CartasFrete)
                    {
                        // Each letter block ends with CRLF, so adding two more CRLFs before the
                        // next block leaves two blank lines between letters.
                        if (descricoesCartasFretes.Length > 0)
                            descricoesCartasFretes += "\r\n\r\n";
                        descricoesCartasFretes += String.Format("Cliente     : {0}-{1}", c.Cliente.Codigo, c.Cliente.Nome) + "\r\n";
                        descricoesCartasFretes += String.Format("Peso Chegada: {0}", c.PesoChegada) + "\r\n";
                        descricoesCartasFretes += String.Format("Tipo de doc.: {0}", (c.Tipo == Data.Enum.TiposCartaFrete.Adiantamento ? "Adiantamento" : "Saldo")) + "\r\n";
                        descricoesCartasFretes += String.Format("Número doc. : {0}", c.NumeroDocumento) + "\r\n";
                        descricoesCartasFretes += String.Format("Valor (R$)  : {0:0.00}", c.Valor) + "\r\n";
                        qtdeCartasFretes++;
                    }
            // With 0 or 1 letter the title reads DADOS DA CARTA FRETE, and with 2 or more it reads
            // DADOS DAS CARTAS FRETES, because the same suffix is inserted in three places.
            pluraliza = (qtdeCartasFretes > 1);
            texto += "\r\n\r\n\r\n";
            texto += Util.FormatarTextoImpressao(Util.CentralizarTexto(String.Format("DADOS DA{0} CARTA{0} FRETE{0}", (pluraliza ? "S" : String.Empty)), numeroColunas), FormatacoesTextoImpressao.Negrito) + "\r\n\r\n";
            texto += descricoesCartasFretes;
            return texto;
        }

        #region Métodos privados

        /// <summary>
        /// Joins the active items into one sentence, such as quantity, unit, description and
        /// currency total, separated by " e ".
        /// </summary>
        private static string obterDescricaoResumidaItensVenda(Data.Venda venda, int numeroColunas)
        {
            // A null sale or an empty item list returns null. A sale whose items are all inactive
            // returns an empty string.
            if (venda == null || Util.IsNullOrEmpty(venda.Itens)) return null;
            else
            {
                string itensVenda = string.Empty;

                foreach (ItemVenda i in venda.Itens)
                {
                    // Only active items are described. Any other status is skipped, not just
                    // cancelled items.
                    if (i.Situacao != SituacoesItemVenda.Ativo) continue;

                    string qtde;
                    // Weighed and sold products show three decimals. Other item types use the
                    // default number format.
                    if (i.TipoEntidade == TiposEntidadeItemVenda.ProdutoPesavel || i.TipoEntidade == TiposEntidadeItemVenda.ProdutoVenda)
                        qtde = i.Quantidade.ToString("0.000");
                    else
                        qtde = i.Quantidade.ToString();
                    if (itensVenda.Length > 0)
                        itensVenda += " e ";
                    // The unit UN is left out, which leaves two spaces between quantity and
                    // description. The total uses the current culture's currency format.
                    itensVenda += string.Format("{0} {1} {2} ({3:c})", qtde, i.SiglaUnidadeMedida == "UN" ? string.Empty : i.SiglaUnidadeMedida, i.DescricaoItem, i.ValorTotal);
                }
                return itensVenda;
            }
        }

        /// <summary>
        /// Appends the item block to texto. On a printed receipt, the block can be suppressed by
        /// the nota-prazo or carta-frete profile settings. When the sale has no items, texto is
        /// left unchanged.
        /// </summary>
        internal static void AdicionarTextoCupomBlocoItensVenda(ref string texto, Data.Venda venda, bool reimpressao, bool impressaoRPS, bool gerandoTextoParaEnvioEmail)
        {
            // Both flags are computed once and reused to decide whether payment and change lines
            // are printed on reprint.
            bool contemPgtoNotaPrazo = PDV.ContemPagamentoNotaPrazo(venda.Pagamentos.ToList());
            bool contemPgtoCartaFrete = PDV.ContemPagamentoCartaFrete(venda.Pagamentos.ToList());

            // The suppression profiles apply only to printed receipts. E-mail text, RPS printing
            // and PedidoIntegral sales always get the block when items exist.
            if (!gerandoTextoParaEnvioEmail && !impressaoRPS && venda.TipoVenda != TiposVenda.PedidoIntegral)
            {
                //tratamento para exibição dos itens da venda para os pagamentos do tipo nota a prazo
                if (contemPgtoNotaPrazo)
                {
                    // A profile value of 2 suppresses the block. On the national-standard client
                    // version, a value of 1 is promoted to 2, so it suppresses as well.
                    int perfNotPrazoBlocoItensVendaCupom = Util.ToInt32(Data.LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.NotaPrazoExibeBlocoItensVendaCupom));
                    if (Sistema.VersaoClientePadraoNacional && perfNotPrazoBlocoItensVendaCupom == 1)
                        perfNotPrazoBlocoItensVendaCupom = 2;
                    if (perfNotPrazoBlocoItensVendaCupom == 2)
                        return;
                }

                //tratamento para exibição dos itens da venda para os pagamentos do tipo carta frete
                if (contemPgtoCartaFrete)
                {
                    int perfCartaFretePerfilBlocoItensVendaCupom = Util.ToInt32(Data.LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.CartaFretePerfilBlocoItensVendaCupom));
                    if (Sistema.VersaoClientePadraoNacional && perfCartaFretePerfilBlocoItensVendaCupom == 1)
                        perfCartaFretePerfilBlocoItensVendaCupom = 2;
                    if (perfCartaFretePerfilBlocoItensVendaCupom == 2)
                        return;
                }
            }

            // Column count comes from the printer. The header line below needs at least 33
            // columns, otherwise new string receives a negative count and throws.
            int colunas = ComunicacaoECF.ObterNumeroColunasImpressao();
            string bloco = string.Empty;
            string linha = string.Empty;

            if (venda.Itens.Count > 0)
            {
                // The leading "\n" puts a line break before the first separator, because the empty
                // bloco gets no CRLF from the helper.
                linha = "\n" + new string('-', colunas);
                adicionarBlocoLinhasTextoComplementarCupom(ref bloco, linha);

                // 18 header characters, colunas - 33 spaces and the 15-character tail add up to
                // exactly colunas. With 48 columns that is 15 spaces.
                linha = "   QTDE  DESCRIÇÃO" + new string(' ', colunas - 33) + " UNIT. VALOR R$";
                adicionarBlocoLinhasTextoComplementarCupom(ref bloco, linha);

                linha = new string('-', colunas);
                adicionarBlocoLinhasTextoComplementarCupom(ref bloco, linha);

                double preco = 0;
                double descontoTotal = 0;
                double acrescimoTotal = 0;
                double valorTotalItem = 0;
                // The description gets colunas - 25 characters plus one padding space. With 48
                // columns an item line is 9 + 24 + 6 + 9 = 48 characters when the price and total
                // fit their widths.
                int colDescricao = colunas - 25;

                foreach (ItemVenda item in venda.Itens)
                {
                    // Only cancelled items are skipped here, unlike the summary method, which
                    // keeps only active ones.
                    if (item.Situacao == SituacoesItemVenda.Cancelado) continue;

                    preco = item.PrecoUnitario; //inicializa o preço com o preço unitário normal do item

                    /*
                     Execução rápida para POS: Tratar o valor total do item na atualização da lista de itens pois, caso não
                     calcule o valor aqui, pode ocorrer da tag de destaque de descontos/acréscimos (<VALOR_DESC_ACRESC>)
                     apresentar um valor divergente do valor cobrado pelo POS (explicação do problema: O item tem valor total de R$ 50,00, mas deve ser cobrado o valor de 
                     R$ 49,80 - O problema é que o sistema só faz o cálculo de definição do preço especial(desconto de 2%) caso
                     a opção "Destacar desconto/acréscimo cupom" esteja ativa)
                     */
                    if (CacheDados.ExecutandoAplicativoPOSWiFi)
                        item.ValorTotal = Util.TruncarValor(preco * item.Quantidade, 2);

                    // By default the printed total is the stored item total. It changes only when
                    // the discount or surcharge is highlighted below.
                    valorTotalItem = item.ValorTotal;

                    // Without highlighting, the line shows PrecoEspecial as the unit price and
                    // keeps the stored total. A type other than Percentual or Fixo leaves both
                    // unchanged.
                    if (item.ValorDescontoAcrescimo != 0)
                    {
                        // When highlighting applies, the item's discount or surcharge is removed
                        // from the line total and accumulated into descontoTotal or acrescimoTotal
                        // for the summary lines.
                        if (PDV.VerificarOpcaoDestaqueDescontoAcrescimo(item) && venda.TipoVenda != TiposVenda.PedidoIntegral)
                        {
                            /*
                             Em 21/10/2020 o sistema buscou exibir os itens no cupom considerando-se ou não as taxas de 
                             pagamentos em bandeiras pré-definidas (inclusive os tipos de desconto: Fixo e %).
                             O que acontece aqui é que o campo 'ValorDescontoAcrescimo' ( e tudo que é calculado a partir 
                             de tal campo ('ValorTotal' (no caso), 'ValorDescontoSubtotal' e 'ValorTotalLiquido') ja vem 
                             considerando a taxa (caso seja aplicada) apenas para os pagamentos que deveriam possuir desconto
                             na venda, o que causava um problema de exibição na hora da impressão do cupom, já que os itens
                             com um pagamento aplicado devido a uma bandeira (que deveria ser cobrada a taxa) não apareciam
                             no cupom, mas imtes aparecia o desconto que não era do cliente ao final do bloco de itens
                             --Valor total do Cupom--
                             A Correção para 'Exceção à regra', relacionada aos valores exibidos nos itens do cupom, devido às pré-bandeiras,
                             pode ser acompanhada em: TX 522764 e FRs 23494 e 23762                                                       
                             */
                            if (item.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Percentual)
                            {
                                //O item alvo deste 'if' aqui, é a tag '<BLOCO_ITENS>' do Cupom... e não me recordo exatamente qual era a necessidade de 
                                //'reverter' ao valor original o total do item (preço unitário * quantidade) excluindo o preço especial (caso existisse)
                                //e não podia ser desfeito em casos que isso acontecia, tanto no POS que se retira a operação 'Math.Round' da linha abaixo 
                                //como no MID... - seja como for, continuou assim por acostuma-se aos resultados
                                if (CacheDados.ExecutandoAplicativoPOSWiFi)
                                    valorTotalItem = Math.Round(item.ValorTotal, 2);
                                else
                                    valorTotalItem = Math.Round(item.ValorTotal + item.ValorDescontoAcrescimo, 2);
                                // For example, with ValorDescontoAcrescimo 2.00 and ValorTotal
                                // 48.00 outside POS, the line shows 50.00 and descontoTotal
                                // becomes -2.00, which later prints as 2.00.
                                descontoTotal = Math.Round(descontoTotal + (item.ValorDescontoAcrescimo * -1), 2);
                            }
                            else if (item.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Fixo)
                            {
                                if (CacheDados.ExecutandoAplicativoPOSWiFi)
                                    valorTotalItem = Math.Round(item.ValorTotal, 2);
                                else
                                    valorTotalItem = Math.Round(item.ValorTotal - item.ValorDescontoAcrescimo, 2);
                                // For example, with ValorDescontoAcrescimo 1.50 and ValorTotal
                                // 11.50 outside POS, the line shows 10.00 and acrescimoTotal grows
                                // by 1.50.
                                acrescimoTotal = Math.Round(acrescimoTotal + item.ValorDescontoAcrescimo, 2);
                            }
                        }
                        else
                            preco = item.PrecoEspecial;
                    }
                    // The quantity always shows three decimals, right-aligned in 8 characters and
                    // followed by one space.
                    linha = item.Quantidade.ToString("0.000").PadLeft(8, ' ') + " ";
                    linha += Util.SubstringEx(item.DescricaoItem, colDescricao).PadRight(colDescricao + 1, ' ');
                    // The unit price's decimal places come from a profile, read again for every
                    // item, and are used as the precision of an N format.
                    String dec = Data.LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.TextoComplCliSiTefNumCasasDecimaisPrecoCupom).ToString();
                    linha += preco.ToString("N" + dec).PadLeft(6, ' ');//preco unitário
                    linha += valorTotalItem.ToString("0.00").PadLeft(9, ' ');
                    adicionarBlocoLinhasTextoComplementarCupom(ref bloco, linha);
                }
                // Each summary label is right-aligned in colunas - 12 characters and its value in
                // 12, so values line up at the right margin.
                linha = "TOTAL BRUTO R$".PadLeft(colunas - 12, ' ');
                // The gross total rebuilds the pre-adjustment amount from the net total. For
                // example, net 98.00 with descontoTotal -2.00 and no surcharge prints 100.00.
                linha += Math.Round((descontoTotal * -1) - acrescimoTotal + venda.ValorTotalLiquido, 2).ToString("0.00").PadLeft(12, ' ');
                adicionarBlocoLinhasTextoComplementarCupom(ref bloco, linha);

                // DESCONTO, ACRÉSCIMO and À PAGAR lines appear only when something was
                // highlighted. Otherwise the gross total is the only summary line.
                if (descontoTotal != 0 || acrescimoTotal != 0)
                {
                    if (descontoTotal != 0)
                    {
                        linha = "DESCONTO R$".PadLeft(colunas - 12, ' ');
                        // The minus sign is replaced by a space instead of being removed, so the
                        // padded value keeps its width.
                        linha += descontoTotal.ToString("0.00").Replace('-', ' ').PadLeft(12, ' ');
                        adicionarBlocoLinhasTextoComplementarCupom(ref bloco, linha);
                    }
                    if (acrescimoTotal != 0)
                    {
                        linha = "ACRÉSCIMO R$".PadLeft(colunas - 12, ' ');
                        linha += acrescimoTotal.ToString("0.00").Replace('-', ' ').PadLeft(12, ' ');
                        adicionarBlocoLinhasTextoComplementarCupom(ref bloco, linha);
                    }
                    linha = "À PAGAR R$".PadLeft(colunas - 12, ' ');
                    linha += venda.ValorTotalLiquido.ToString("0.00").PadLeft(12, ' ');
                    adicionarBlocoLinhasTextoComplementarCupom(ref bloco, linha);
                }

                // On reprint, each payment and the summed change are listed, but only when the
                // sale has neither a nota-prazo nor a carta-frete payment.
                if (reimpressao && venda.TipoVenda != TiposVenda.PedidoIntegral)
                {
                    if (!contemPgtoNotaPrazo && !contemPgtoCartaFrete)
                    {
                        // Change is the rounded sum of ValorTroco over all payments, printed as a
                        // single line after the payment lines.
                        double valorTroco = Math.Round(venda.Pagamentos.Sum(p => p.ValorTroco), 2);
                        List<Data.Pagamento> pgtos = venda.Pagamentos.ToList();
                        foreach (Data.Pagamento pagamento in pgtos)
                        {
                            linha = (pagamento.FormaPagamento.Descricao + " R$").PadLeft(colunas - 12, ' ').ToUpper();
                            linha += pagamento.Valor.ToString("0.00").PadLeft(12, ' ');
                            adicionarBlocoLinhasTextoComplementarCupom(ref bloco, linha);
                        }
                        linha = "TROCO R$".PadLeft(colunas - 12, ' ');
                        linha += valorTroco.ToString("0.00").PadLeft(12, ' ');
                        adicionarBlocoLinhasTextoComplementarCupom(ref bloco, linha);
                    }
                }
                // The finished block is appended to the caller's text through the same block
                // helper, so a CRLF separates it from existing content.
                adicionarBlocoLinhasTextoComplementarCupom(ref texto, bloco);
            }
        }

        /// <summary>
        /// Appends a non-blank block and adds CRLF first only when texto is non-blank and does not
        /// already end with CRLF. Blank blocks are ignored.
        /// </summary>
        private static void adicionarBlocoLinhasTextoComplementarCupom(ref string texto, string bloco)
        {
            if (!Util.IsNullOrTrimEmpty(bloco))
            {
                if (!Util.IsNullOrTrimEmpty(texto) && !texto.EndsWith("\r\n")) texto += "\r\n";
                texto += bloco;
            }
        }

        /// <summary>
        /// Uses the printer's column count and the SubstringEx path, because the int overload it
        /// calls sets retirarEspacosVazios.
        /// </summary>
        private static void adicionarLinhaTextoComplementarCupom(ref string texto, string linha)
        {
            adicionarLinhaTextoComplementarCupom(ref texto, linha, 0);
        }

        /// <summary>
        /// With apenasConcatenar set, the line is appended as is, even when blank.
        /// </summary>
        private static void adicionarLinhaTextoComplementarCupom(ref string texto, string linha, bool apenasConcatenar)
        {
            adicionarLinhaTextoComplementarCupom(ref texto, linha, false, false, false, 0, apenasConcatenar);
        }

        /// <summary>
        /// Cuts the line with SubstringEx to the given column count, where 0 means the printer's
        /// count.
        /// </summary>
        private static void adicionarLinhaTextoComplementarCupom(ref string texto, string linha, int numeroColunas)
        {
            adicionarLinhaTextoComplementarCupom(ref texto, linha, false, true, false, numeroColunas, false);
        }

        private static void adicionarLinhaTextoComplementarCupom(ref string texto, string linha, bool centralizarLinha, bool retirarEspacosVazios, bool incluirLinhaEmBranca)
        {
            adicionarLinhaTextoComplementarCupom(ref texto, linha, centralizarLinha, retirarEspacosVazios, incluirLinhaEmBranca, 0, false);
        }

        private static void adicionarLinhaTextoComplementarCupom(ref string texto, string linha, bool centralizarLinha, bool retirarEspacosVazios, bool incluirLinhaEmBranca, int numeroColunas)
        {
            adicionarLinhaTextoComplementarCupom(ref texto, linha, centralizarLinha, retirarEspacosVazios, incluirLinhaEmBranca, numeroColunas, false);
        }

        /// <summary>
        /// Central line appender that all overloads delegate to. It checks only for a trailing
        /// "\n", unlike the block helper, which checks for "\r\n".
        /// </summary>
        private static void adicionarLinhaTextoComplementarCupom(ref string texto, string linha, bool centralizarLinha, bool retirarEspacosVazios, bool incluirLinhaEmBranca, int numeroColunas, bool apenasConcatenar)
        {
            // The concatenation mode skips the blank check, the column limit and centering.
            if (apenasConcatenar)
            {
                if (!Util.IsNullOrTrimEmpty(texto) && !texto.EndsWith("\n")) texto += "\r\n";
                texto += linha;
            }
            else if (!Util.IsNullOrTrimEmpty(linha))
            {
                // A column count of 0 falls back to the printer's column count.
                int colunas = (numeroColunas == 0 ? ComunicacaoECF.ObterNumeroColunasImpressao() : numeroColunas);

                if (!Util.IsNullOrTrimEmpty(texto) && !texto.EndsWith("\n")) texto += "\r\n";

                // Not centered with trimming uses SubstringEx. Neither flag cuts the line with
                // Substring to the column count. Any centered case uses CentralizarTexto.
                if (!centralizarLinha & retirarEspacosVazios)
                    texto += Util.SubstringEx(linha, colunas);
                else if (!centralizarLinha && !retirarEspacosVazios)
                    texto += (linha.Length > colunas ? linha.Substring(0, colunas) : linha);
                else
                    texto += Util.CentralizarTexto(linha, colunas);
            }
            else
            {
                // A blank line adds two bare "\n" only when incluirLinhaEmBranca is set. Otherwise
                // nothing is appended.
                if (incluirLinhaEmBranca) texto += "\n\n";
            }
        }

        /// <summary>
        /// Returns "F" only when the sale has a nota-prazo or carta-frete payment and its customer
        /// passes the customer check below. A customer that is not a Data.Cliente is passed as null
        /// and yields an empty string.
        /// </summary>
        private static string definirCaracterIndicativoFatura(Data.Venda venda)
        {
            string result = string.Empty;

            // pagamento a prazo ainda sendo indicado na venda?
            //TX 561367 manifesto disse que a impressao de fatura na venda atual gera 
            // infinidas faturas, agora serao geradas apenas se for identificado explicitamente
            //o cliente
            if (PDV.ContemPagamentoNotaPrazo(venda.Pagamentos.ToList()) || PDV.ContemPagamentoCartaFrete(venda.Pagamentos.ToList()))
                result = definirCaracterIndicativoFatura(venda.Cliente as Data.Cliente);

            return result;
        }

        /// <summary>
        /// Returns "F" when the customer is saved (Id &gt; 0), has a saved Prazo and has
        /// CliE_GerarFatura equal to exactly "s". Every other case returns an empty string.
        /// </summary>
        private static string definirCaracterIndicativoFatura(Data.Cliente cliente)
        {
            string result = string.Empty;

            // nao sendo pagamento em carta frete, so vejo se tem indefinir a fatura, pagamento a prazo sendo ou nao gerado na venda
            // anterior podemos imprimir fatura
            if (cliente != null && cliente.Id > 0 && cliente.Prazo != null && cliente.Prazo.Id > 0 && cliente.LerParametro(Parametro.CliE_GerarFatura) == "s")
                result = "F";

            return result;
        }

        /// <summary>
        /// Appends one letter for each flag whose bits are all set, always in the order B, I, S, C,
        /// so combined modes give combined letters.
        /// </summary>
        private static string definirCaracterModoIdentificacaoPessoa(ModosIdentificacaoPessoa modoIdentificacaoPessoa)
        {
            string result = string.Empty;

            if ((modoIdentificacaoPessoa & ModosIdentificacaoPessoa.Reidentificacao) == ModosIdentificacaoPessoa.Reidentificacao)
                result += "B";

            if ((modoIdentificacaoPessoa & ModosIdentificacaoPessoa.CodigoInterno) == ModosIdentificacaoPessoa.CodigoInterno)
                result += "I";

            if ((modoIdentificacaoPessoa & ModosIdentificacaoPessoa.CodigoExcecaoAdicionalCpfCnpj) == ModosIdentificacaoPessoa.CodigoExcecaoAdicionalCpfCnpj)
                result += "S";

            if ((modoIdentificacaoPessoa & ModosIdentificacaoPessoa.CodigoExcecao) == ModosIdentificacaoPessoa.CodigoExcecao)
                result += "C";

            return result;
        }

        #endregion

        #region Métodos Internos

        /// <summary>
        /// Returns a marker line and a signature line of 36 underscores when the sale has a
        /// SmartPos customer signature, otherwise an empty string.
        /// </summary>
        public static string AdicionarAssinaturaDanfe(Data.Venda venda)
        {
            StringBuilder textoComplDanfe = new StringBuilder();

            if (!Util.IsNullOrTrimEmpty(venda.assinaturaClienteSmartPos))
            {
                // The literal marker text is written here, not the signature content itself.
                string blocoAssinaturaClienteSmartPos = "@AssinaturaClienteSmartPos@";
                textoComplDanfe.AppendLine(blocoAssinaturaClienteSmartPos);

                //Adiciona linha "Assinatura:" com os underlines abaixo da imagem
                string blocoAssinatura = "ASSINATURA: " + new string('_', 36);
                textoComplDanfe.AppendLine(blocoAssinatura);
            }

            return textoComplDanfe.ToString();
        }

        /// <summary>
        /// Deletes every payment of the sale and its credit installments in one transactional call.
        /// It then reverts card-issuer discounts on the sale totals and undoes pending transactions
        /// on each initialized electronic payment integration.
        /// </summary>
        public static void CancelarPagamentos(Data.Venda venda)
        {
            List<ComandoBD> comandos = new List<ComandoBD>();
            // Sums the card-issuer discount of all card payments so it can be undone on the sale
            // totals.
            Double descVendaAntesDaExclusaoPgtos = 0;

            foreach (Pagamento pagamento in venda.Pagamentos)
            {
                // se for nota a prazo incluo as parcelas para deleção
                if (pagamento.DetalhePgtoNotaPrazo != null && !Util.IsNullOrEmpty(pagamento.DetalhePgtoNotaPrazo.Requisicao.Parcelas))
                    foreach (ParcelaCrediario parcela in pagamento.DetalhePgtoNotaPrazo.Requisicao.Parcelas)
                        comandos.Add(new ComandoBD { Objeto = parcela, TipoComando = TipoComandoBD.Excluir });

                // excluo o prórpio pagamento
                comandos.Add(new ComandoBD { Objeto = pagamento, TipoComando = TipoComandoBD.Excluir });

                // se ja tiver um desconto dado pela adm da cartao, somo para desfazer
                if (pagamento.DetalhePgtoCartao != null)
                    descVendaAntesDaExclusaoPgtos = Math.Round(descVendaAntesDaExclusaoPgtos + pagamento.DetalhePgtoCartao.DescontoDadoAdministradoraCartao, 2);
            }
            // All delete commands run together, each payment's installments queued ahead of the
            // payment itself.
            DAO.ExecutarComandosTransacionados(comandos);
            // Credit recalculation and the Seicon handling below read venda.Pagamentos, so both
            // must run before the collection is cleared.
            Cliente.RecalcularPosicaoCreditoClientesPagamentosEstornados(venda.Pagamentos.ToList(), venda);

            // desfaço o desconto dado pela administradora, se houver
            venda.ValorDescontoSubtotal = Math.Round(venda.ValorDescontoSubtotal - descVendaAntesDaExclusaoPgtos, 2);
            // For example, issuer discounts of 1.20 and 0.80 give 2.00, so a subtotal discount of
            // 5.00 becomes 3.00 and a net total of 95.00 becomes 97.00.
            venda.ValorTotalLiquido = Math.Round(venda.ValorTotalLiquido + descVendaAntesDaExclusaoPgtos, 2);

            TEF.TratarCancelamentoPagamentosSeicon(venda.Pagamentos.ToList());

            // Clearing removes the deleted payments from the in-memory sale, so later receipts and
            // totals no longer see them.
            venda.Pagamentos.Clear();

            // verificamos se tem cliSiTef vinculado para fazermos o cancelamento (se existir)
            if (Sistema.SiTefInicializado)
                PDV.CancelarPendenciasCliSiTef();

            // verificamos se tem DTEF vinculado para fazermos o cancelamento (se existir)
            if (Sistema.DTEFInicializado)
                PDV.CancelarPendenciasDTEF();

            // verificamos se tem TEFAuttar vinculado para fazermos o cancelamento (se existir)
            if (Sistema.AuttarInicializado)
                PDV.CancelarPendenciasAuttar();

            // verificamos se tem TEF Discado vinculado para remover as transações efetuadas
            if (Sistema.TEFDiscadoInicializado)
                TEF.DesfazerTransacoesTEFDiscado(true);

            // verificamos se tem QrBeltaro vinculado para fazermos o cancelamento (se existir)
            if (QrBeltaro.Iniciado)
                PDV.CancelarPendenciasQRBeltaro();

            // The fiscal document number is logged as six digits only when it is positive.
            Util.GerarLog(TiposLog.Outros, string.Format("Foram cancelados os pagamentos da VENDA{0} - ID: {1}", venda.NumeroDocumentoFiscal > 0 ? " (cupom " + venda.NumeroDocumentoFiscal.ToString("000000") + ")" : string.Empty, venda.Id));
        }

        /// <summary>
        /// Desfaz o último pagamento de uma venda
        /// </summary>
        /// <param name="venda"></param>
        public static void CancelarUltimoPagamento(Data.Venda venda)
        {
            // Takes the element at the last index of the payment collection. The sale must have at
            // least one payment, since with none the result is null and the next line dereferences
            // it.
            Data.Pagamento pagamentoDesfeito = venda.Pagamentos.ElementAtOrDefault(venda.Pagamentos.Count - 1);

            // The TEF Discado undo runs only for a card payment made through TEF Discado that has
            // a transaction with a manager.
            bool pgtoCartao = pagamentoDesfeito.DetalhePgtoCartao != null && pagamentoDesfeito.DetalhePgtoCartao.TipoTEF == Data.Enum.TiposTEF.TEFDiscado && pagamentoDesfeito.DetalhePgtoCartao.TransacaoTEFDiscado != null && pagamentoDesfeito.DetalhePgtoCartao.TransacaoTEFDiscado.Gerenciador != null;

            // The manager is read before the payment is deleted and reused afterwards for the
            // undo.
            Data.GerenciadorTEFDiscado gerenciador = null;

            //salva o gerenciador TEF Discado para ser usado no desfazimento das transações após a exclusão do pagamento
            if (pgtoCartao) gerenciador = pagamentoDesfeito.DetalhePgtoCartao.TransacaoTEFDiscado.Gerenciador;

            // Mantém na venda todos os pagamentos, exceto o que está sendo desfeito
            List<Pagamento> pagamentos = new List<Pagamento>();

            // Copies every payment except the last, in enumeration order, so the collection can be
            // rebuilt without it.
            for (int i = 0; i < venda.Pagamentos.Count - 1; i++)
                pagamentos.Add(venda.Pagamentos.ElementAtOrDefault(i));

            // Clear and AddAll replace the sale's payments in place, keeping the same collection
            // instance.
            venda.Pagamentos.Clear();
            venda.Pagamentos.AddAll(pagamentos);

            // Exclui o último pagamento
            List<ComandoBD> comandos = new List<ComandoBD>();
            // The payment's credit installments, if any, are queued for deletion ahead of the
            // payment itself.
            if (pagamentoDesfeito.DetalhePgtoNotaPrazo != null && !Util.IsNullOrEmpty(pagamentoDesfeito.DetalhePgtoNotaPrazo.Requisicao.Parcelas))
                foreach (ParcelaCrediario parcela in pagamentoDesfeito.DetalhePgtoNotaPrazo.Requisicao.Parcelas)
                    comandos.Add(new ComandoBD { Objeto = parcela, TipoComando = TipoComandoBD.Excluir });
            comandos.Add(new ComandoBD { Objeto = pagamentoDesfeito, TipoComando = TipoComandoBD.Excluir });
            DAO.ExecutarComandosTransacionados(comandos);

            // Credit is recalculated for the removed payment alone.
            Cliente.RecalcularPosicaoCreditoClientesPagamentosEstornados(new List<Pagamento>() { pagamentoDesfeito }, venda);

            // desfaço o desconto dado pela administradora, se houver            
            if (pagamentoDesfeito.DetalhePgtoCartao != null && pagamentoDesfeito.DetalhePgtoCartao.DescontoDadoAdministradoraCartao > 0)
            {
                // The issuer discount is reverted only when positive. For example, 1.00 lowers the
                // subtotal discount by 1.00 and raises the net total by 1.00.
                venda.ValorDescontoSubtotal = Math.Round(venda.ValorDescontoSubtotal - pagamentoDesfeito.DetalhePgtoCartao.DescontoDadoAdministradoraCartao, 2);
                venda.ValorTotalLiquido = Math.Round(venda.ValorTotalLiquido + pagamentoDesfeito.DetalhePgtoCartao.DescontoDadoAdministradoraCartao, 2);
            }

            // The undo runs after the deletion and the total updates, using the manager saved
            // earlier.
            if (pgtoCartao) TEF.DesfazerTransacoesTEFDiscado(gerenciador, false);

            // The payment form's description is included only when both the form and its
            // description exist. The value is shown in the current culture's currency format.
            Util.GerarLog(TiposLog.Outros, string.Format("Foi cancelado um pagamento{0} no valor de {1:c}, na VENDA{2} - ID: {3}",
                                                                                (pagamentoDesfeito.FormaPagamento != null && pagamentoDesfeito.FormaPagamento.Descricao != null ? " em " + pagamentoDesfeito.FormaPagamento.Descricao : string.Empty),
                                                                                            pagamentoDesfeito.Valor,
                                                                                            venda.NumeroDocumentoFiscal > 0 ? " (cupom " + venda.NumeroDocumentoFiscal.ToString("000000") + ")" : string.Empty,
                                                                                            venda.Id));
        }        

        #endregion
    }

}
