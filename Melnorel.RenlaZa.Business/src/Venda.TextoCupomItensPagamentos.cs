using System;
using System.Collections.Generic;
using System.Linq;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System.Text;

namespace Melnorel.RenlaZa.Business
{
    public partial class Venda
    {
        #region Métodos


        /// <summary>
        /// Retorna texto referente a carta(s) frete a ser enviado por e-mail
        /// </summary>
        /// <param name="venda">Venda</param>
        /// <param name="pgtosCartasFretes">Pagamentos em carta frete</param>
        /// <returns>Texto formatado</returns>
        public static string GerarTextoReferentePgtoCartasFretesParaEnvioEmail(Data.Venda venda, List<Data.Pagamento> pgtosCartasFretes)
        {
            // The e-mail text always uses a fixed width of 48 columns, whatever the printer
            // reports, so the centred title is laid out for 48 characters.
            int numeroColunas = 48;
            // The same flag is passed in two argument positions below, so both options follow
            // whether the text is meant for e-mail.
            bool gerandoTextoParaEnvioEmail = true;

            string textoImpressao = Venda.DefinirTextoComplementarCupom(venda, false, false, false, gerandoTextoParaEnvioEmail, false, false, gerandoTextoParaEnvioEmail);

            string textoCartasFretes = string.Empty;
            int totalCartasFretes = 0;
            foreach (Data.Pagamento pgtoCartaFrete in pgtosCartasFretes)
            {
                // Payments with no freight-letter detail, or with an empty letter list, add
                // nothing and are not counted.
                if (pgtoCartaFrete.DetalhePgtoCartasFrete != null && !Util.IsNullOrEmpty(pgtoCartaFrete.DetalhePgtoCartasFrete.CartasFrete))
                {
                    foreach (Data.CartaFrete cartaFrete in pgtoCartaFrete.DetalhePgtoCartasFrete.CartasFrete)
                    {
                        // A blank line goes only between letters, so the block never starts with
                        // one.
                        if (textoCartasFretes.Length > 0)
                            textoCartasFretes += "\r\n\r\n";

                        textoCartasFretes += string.Format("Cliente     : {0}-{1}", cartaFrete.Cliente.Codigo, cartaFrete.Cliente.Nome) + "\r\n";
                        textoCartasFretes += string.Format("Peso Chegada: {0}", cartaFrete.PesoChegada) + "\r\n";
                        // Any type other than Adiantamento is printed as "Saldo".
                        textoCartasFretes += string.Format("Tipo de doc.: {0}", (cartaFrete.Tipo == TiposCartaFrete.Adiantamento ? "Adiantamento" : "Saldo")) + "\r\n";
                        textoCartasFretes += string.Format("Número doc. : {0}", cartaFrete.NumeroDocumento) + "\r\n";
                        textoCartasFretes += string.Format("Valor (R$)  : {0:0.00}", cartaFrete.Valor) + "\r\n";
                        totalCartasFretes++;
                    }
                }
            }

            // The title gets its plural "S" only when more than one letter was listed across all
            // payments. One letter gives "DADOS DA CARTA FRETE", two give "DADOS DAS CARTAS
            // FRETES".
            bool maisDeUmaCartaFrete = totalCartasFretes > 1;
            textoImpressao += "\r\n\r\n\r\n";
            // If no letter was found, the title is still printed with nothing under it.
            textoImpressao += Util.FormatarTextoImpressao(Util.CentralizarTexto(string.Format("DADOS DA{0} CARTA{0} FRETE{0}", maisDeUmaCartaFrete ? "S" : string.Empty), numeroColunas), FormatacoesTextoImpressao.Negrito) + "\r\n\r\n";
            textoImpressao += textoCartasFretes;
            return textoImpressao;
        }


        /// <summary>
        /// Obtém descrição resumida dos itens
        /// </summary>
        /// <param name="venda">Venda</param>
        /// <param name="numeroColunas">Número de colunas para divisão do texto</param>
        /// <returns>Texto resumo dos itens</returns>
        private static string obterDescricaoResumidaItensVenda(Data.Venda venda, int numeroColunas)
        {
            // Returns null, not an empty string, when there is no sale or it has no items. Callers
            // must handle both.
            if (venda == null || Util.IsNullOrEmpty(venda.Itens))
            {
                return null;
            }

            string descricaoResumidaItens = string.Empty;
            foreach (Data.ItemVenda item in venda.Itens)
            {
                // Only valid items take part. If none is valid, the result is an empty string
                // rather than null.
                if (item.Situacao == SituacoesItemVenda.Valido)
                {
                    string quantidade;
                    // Fuel-type items always show three decimals. Other quantities use the default
                    // format of the current culture.
                    if (item.TipoEntidade == TiposEntidadeItemVenda.Cruzamento || item.TipoEntidade == TiposEntidadeItemVenda.ABASTECIMENTO)
                    {
                        quantidade = item.Quantidade.ToString("0.000");
                    }
                    else
                    {
                        quantidade = item.Quantidade.ToString();
                    }

                    // Items are joined with " e ", for example "2  Oleo (R$ 30,00) e 10,500 L
                    // Diesel (R$ 60,00)".
                    if (descricaoResumidaItens.Length > 0)
                        descricaoResumidaItens += " e ";

                    // The unit "UN" is left out, which leaves a double space. Currency uses the
                    // current culture.
                    descricaoResumidaItens += string.Format("{0} {1} {2} ({3:c})", quantidade, (item.SiglaUnidadeMedida == "UN" ? string.Empty : item.SiglaUnidadeMedida), item.DescricaoItem, item.ValorTotal);
                }
            }
            return descricaoResumidaItens;
        }


        /// <summary>
        /// Formata os itens da venda e incrementa na string que será impressa no final do cupom fiscal, bem como emissão em outras tipografias
        /// </summary>
        /// <param name="texto">Texto representativo da impressão posterior</param>
        /// <param name="venda">Objeto Venda</param>
        /// <param name="reimpressao">Indica se está sendo efetuado uma reimpressão</param>
        /// <param name="impressaoRPS">Indica se a impressão está sendo efetuada pela impressão de RPS</param>
        /// <param name="gerandoTextoParaEnvioEmail">informa se está sendo gerado para ser um cupom de envio de e-mail</param>
        internal static void AdicionarTextoCupomBlocoItensVenda(ref string texto, Data.Venda venda, bool reimpressao, bool impressaoRPS, bool gerandoTextoParaEnvioEmail)
        {
            #region Inicializações
            // Both payment checks are made once and used again for the reprint block at the end.
            bool contemPagamentoNotaPrazo = PDV.ContemPagamentoNotaPrazo(venda.Pagamentos.ToList());
            bool contemPagamentoCartaFrete = PDV.ContemPagamentoCartaFrete(venda.Pagamentos.ToList());

            // Items may be left off only on a printed receipt. E-mail text, RPS printing and NFSe
            // sales always list them.
            if (!gerandoTextoParaEnvioEmail && !impressaoRPS && venda.TipoVenda != TiposVenda.NFSe)
            {
                if (contemPagamentoNotaPrazo)
                {
                    int perfilOmitirItensVendaCupomNotaPrazo = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ItensCupom_NaoImprimirNotaPrazo));
                    // On the Padrão Nacional version, the VCB option is turned into the VC option,
                    // so the items are always left off.
                    if (Sistema.VersaoClientePadraoNacional && perfilOmitirItensVendaCupomNotaPrazo == (int)Data.Enum.StatusPerfisLogicos.Omitir_ItensVCBNotaPrazo)
                    {
                        perfilOmitirItensVendaCupomNotaPrazo = (int)Data.Enum.StatusPerfisLogicos.Omitir_ItensVCNotaPrazo; //se for versão Padrão Nacional, força a omissão dos itens do cupom
                    }

                    // Returning here leaves texto unchanged, so the receipt has no item block at
                    // all.
                    if (perfilOmitirItensVendaCupomNotaPrazo == (int)Data.Enum.StatusPerfisLogicos.Omitir_ItensVCNotaPrazo)
                    {
                        return;
                    }
                }

                if (contemPagamentoCartaFrete)
                {
                    // Freight-letter payments follow the same rule as term payments, but read
                    // their own profile setting.
                    int perfilOmitirItensVendaCupomCartaFrete = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ItensCupom_NaoImprimirCartaFrete));
                    if (Sistema.VersaoClientePadraoNacional && perfilOmitirItensVendaCupomCartaFrete == (int)Data.Enum.StatusPerfisLogicos.Omitir_ItensVCBNotaPrazo)
                    {
                        perfilOmitirItensVendaCupomCartaFrete = (int)Data.Enum.StatusPerfisLogicos.Omitir_ItensVCNotaPrazo; //se for versão Padrão Nacional, força a omissão dos itens do cupom
                    }

                    if (perfilOmitirItensVendaCupomCartaFrete == (int)Data.Enum.StatusPerfisLogicos.Omitir_ItensVCNotaPrazo)
                    {
                        return;
                    }
                }
            }

            // Column width comes from the fiscal printer, and every line below is padded to that
            // width.
            int numeroColunas = ComunicacaoECF.ObterNumeroColunasImpressao();
            string textoItensCupom = string.Empty;
            string linha = string.Empty;
            #endregion

            #region Itens da venda
            // A sale with no items adds nothing to texto, not even the header.
            if (venda.Itens.Count > 0)
            {
                // The leading "\n" sets the block one line apart from the text before it.
                linha = "\n" + new string('-', numeroColunas);
                adicionarBlocoLinhasTextoComplementarCupom(ref textoItensCupom, linha);

                // The fixed parts of the header are 18 + 15 = 33 characters, so the padding fills
                // it to exactly numeroColunas. This needs at least 33 columns.
                linha = "   QTDE  DESCRIÇÃO" + new string(' ', numeroColunas - 33) + " UNIT. VALOR R$";
                adicionarBlocoLinhasTextoComplementarCupom(ref textoItensCupom, linha);

                linha = new string('-', numeroColunas);
                adicionarBlocoLinhasTextoComplementarCupom(ref textoItensCupom, linha);

                double precoUnitariolAcima = 0;
                double valorDescontoAcimaTotItem = 0;
                double valorAcrescimoAcimaTotItem = 0;
                double valorTotalItem = 0;
                // An item line is 9 (quantity) + (columns - 24) (description) + 6 (unit) + 9
                // (total) = columns. At 48 columns the description gets 23 characters plus one
                // space.
                int tamanhoColunaDescricao = numeroColunas - 25;
                foreach (Data.ItemVenda item in venda.Itens)
                {
                    // Items in any state other than Invalido are printed here. The summary method
                    // keeps only Valido items.
                    if (item.Situacao != Data.Enum.SituacoesItemVenda.Invalido)
                    {
                        precoUnitariolAcima = item.PrecoUnitario;
                        valorTotalItem = item.ValorTotal;

                        // When the price is shown with the discount or surcharge set apart, the
                        // line shows the amount before adjustment and the difference is added up
                        // for the totals. Otherwise the unit price shown is the special price.
                        if (item.ValorDescontoAcrescimo != 0)
                        {
                            if (PDV.VerificarOpcaoDestaqueDescontoAcrescimo(item) && venda.TipoVenda != Data.Enum.TiposVenda.NFSe)
                            {
                                if (item.TipoDescontoAcrescimo == Data.Enum.TiposDescontoAcrescimo.Desconto)
                                {
                                    // For example, a total of 10.00 with ValorDescontoAcrescimo of
                                    // 1.50 prints 11.50, and the discount accumulator moves by
                                    // -1.50.
                                    valorTotalItem = System.Math.Round(item.ValorTotal + item.ValorDescontoAcrescimo, 2);
                                    valorDescontoAcimaTotItem = System.Math.Round(valorDescontoAcimaTotItem + (item.ValorDescontoAcrescimo * -1), 2);
                                }
                                else if (item.TipoDescontoAcrescimo == Data.Enum.TiposDescontoAcrescimo.Acrescimo)
                                {
                                    // A surcharge is taken off the line total, and the accumulator
                                    // keeps its value as it stands.
                                    valorTotalItem = System.Math.Round(item.ValorTotal - item.ValorDescontoAcrescimo, 2);
                                    valorAcrescimoAcimaTotItem = System.Math.Round(valorAcrescimoAcimaTotItem + item.ValorDescontoAcrescimo, 2);
                                }
                            }
                            else
                            {
                                precoUnitariolAcima = item.PrecoEspecial;
                            }
                        }

                        // The quantity always has three decimals and is right-aligned in 8
                        // characters, followed by a space.
                        linha = item.Quantidade.ToString("0.000").PadLeft(8, ' ') + " ";
                        // The description is cut to the column width and padded one more
                        // character, which gives the gap before the unit price.
                        linha += Util.SubstringEx(item.DescricaoItem, tamanhoColunaDescricao).PadRight(tamanhoColunaDescricao + 1, ' ');
                        linha += precoUnitariolAcima.ToString("0.000").PadLeft(6, ' ');
                        linha += valorTotalItem.ToString("0.00").PadLeft(9, ' ');

                        adicionarBlocoLinhasTextoComplementarCupom(ref textoItensCupom, linha);
                    }
                }

                // Totals are right-aligned: the label fills columns - 12 and the value fills 12
                // characters.
                linha = "TOTAL BRUTO R$".PadLeft(numeroColunas - 12, ' ');
                // The gross total is rebuilt from the net total by reversing the accumulated
                // discount and surcharge. With a net of 20.00, a discount accumulator of -1.50 and
                // no surcharge, it prints 21.50.
                linha += System.Math.Round((valorDescontoAcimaTotItem * -1) - valorAcrescimoAcimaTotItem + venda.ValorTotalLiquido, 2).ToString("0.00").PadLeft(12, ' ');

                adicionarBlocoLinhasTextoComplementarCupom(ref textoItensCupom, linha);

                // The discount, surcharge and amount-to-pay lines appear only when some item had
                // its adjustment set apart.
                if (valorDescontoAcimaTotItem != 0 || valorAcrescimoAcimaTotItem != 0)
                {
                    if (valorDescontoAcimaTotItem != 0)
                    {
                        linha = "DESCONTO R$".PadLeft(numeroColunas - 12, ' ');
                        // The minus sign is swapped for a space, so the amount prints without a
                        // sign but keeps its width.
                        linha += valorDescontoAcimaTotItem.ToString("0.00").Replace('-', ' ').PadLeft(12, ' ');

                        adicionarBlocoLinhasTextoComplementarCupom(ref textoItensCupom, linha);
                    }

                    if (valorAcrescimoAcimaTotItem != 0)
                    {
                        linha = "ACRÉSCIMO R$".PadLeft(numeroColunas - 12, ' ');
                        linha += valorAcrescimoAcimaTotItem.ToString("0.00").Replace('-', ' ').PadLeft(12, ' ');

                        adicionarBlocoLinhasTextoComplementarCupom(ref textoItensCupom, linha);
                    }

                    linha = "À PAGAR R$".PadLeft(numeroColunas - 12, ' ');
                    linha += venda.ValorTotalLiquido.ToString("0.00").PadLeft(12, ' ');

                    adicionarBlocoLinhasTextoComplementarCupom(ref textoItensCupom, linha);
                }

                // The payments and change are listed only on a reprint, and never when term or
                // freight-letter payments are present.
                if (reimpressao && venda.TipoVenda != TiposVenda.NFSe && !contemPagamentoNotaPrazo && !contemPagamentoCartaFrete)
                {
                    // Change is summed over all payments and printed once, after every payment
                    // line.
                    double troco = Math.Round(venda.Pagamentos.Sum(p => p.ValorTroco), 2);
                    foreach (Data.Pagamento pagto in venda.Pagamentos.ToList())
                    {
                        linha = (pagto.FormaPagamento.Descricao + " R$").PadLeft(numeroColunas - 12, ' ').ToUpper();
                        linha += pagto.Valor.ToString("0.00").PadLeft(12, ' ');

                        adicionarBlocoLinhasTextoComplementarCupom(ref textoItensCupom, linha);
                    }
                    linha = "TROCO R$".PadLeft(numeroColunas - 12, ' ');
                    linha += troco.ToString("0.00").PadLeft(12, ' ');

                    adicionarBlocoLinhasTextoComplementarCupom(ref textoItensCupom, linha);
                }

                // The whole block is appended in one go, so a return before this point never
                // leaves half a block in texto.
                adicionarBlocoLinhasTextoComplementarCupom(ref texto, textoItensCupom);
            }
            #endregion
        }


        /// <summary>
        /// Adiciona bloco de linhas aos textos de impressão já iniciados ou já inseridos em um texto, no caso, monta textos em blocos para inserir no cupom fiscal
        /// </summary>
        /// <param name="texto">Texto</param>
        /// <param name="bloco">Linha de texto a ser adicionada</param>
        private static void adicionarBlocoLinhasTextoComplementarCupom(ref string texto, string bloco)
        {
            // A blank block is dropped. A line break is added only when texto already has content
            // and does not end in "\r\n".
            if (!Util.IsNullOrTrimEmpty(bloco))
            {
                if (!Util.IsNullOrTrimEmpty(texto) && !texto.EndsWith("\r\n"))
                {
                    texto += "\r\n";
                }

                texto += bloco;
            }
        }
        #endregion


        #region Métodos auxiliares e operações da venda
        /// <summary>
        /// Adiciona linha aos textos de impressão já iniciados ou já inseridos em um texto, no caso, monta textos em blocos, linha a linha para inserir no cupom fiscal
        /// </summary>
        /// <param name="texto">Texto</param>
        /// <param name="linha">Linha de texto a ser adicionada</param>
        private static void adicionarLinhaTextoComplementarCupom(ref string texto, string linha)
        {
            // Column width 0 means the printer width is read when the line is added.
            adicionarLinhaTextoComplementarCupom(ref texto, linha, 0);
        }


        /// <summary>
        /// Adiciona linha aos textos de impressão já iniciados ou já inseridos em um texto, no caso, monta textos em blocos, linha a linha para inserir no cupom fiscal (utilizado se estiver somente concatenando textos)
        /// </summary>
        /// <param name="texto">Texto</param>
        /// <param name="linha">Linha de texto a ser adicionada</param>
        /// <param name="apenasConcatenar">Indica se o texto deverá ser apenas concatenado, sem quebra de linha e formatação em geral</param>
        private static void adicionarLinhaTextoComplementarCupom(ref string texto, string linha, bool apenasConcatenar)
        {
            // With apenasConcatenar true, every other option is ignored.
            adicionarLinhaTextoComplementarCupom(ref texto, linha, false, false, false, 0, apenasConcatenar);
        }


        /// <summary>
        /// Adiciona linha aos textos de impressão já iniciados ou já inseridos em um texto, no caso, monta textos em blocos, linha a linha para inserir no cupom fiscal
        /// </summary>
        /// <param name="texto">Texto</param>
        /// <param name="linha">Linha de texto a ser adicionada</param>
        /// <param name="numeroColunas">Número de colunas máximo por linha impressa</param>
        private static void adicionarLinhaTextoComplementarCupom(ref string texto, string linha, int numeroColunas)
        {
            // This overload cuts the line to the given width without centring it.
            adicionarLinhaTextoComplementarCupom(ref texto, linha, false, true, false, numeroColunas, false);
        }


        /// <summary>
        /// Adiciona linha aos textos de impressão já iniciados ou já inseridos em um texto, no caso, monta textos em blocos, linha a linha para inserir no cupom fiscal 
        /// </summary>
        /// <param name="texto">Texto</param>
        /// <param name="linha">Linha de texto a ser adicionada</param>
        /// <param name="centralizarLinha">Indica se a linha de texto será centralizada</param>
        /// <param name="retirarEspacosVazios">Indica se os espaços vazios devem ser retirados da linha de texto</param>
        /// <param name="incluirLinhaEmBranca">Indica se, caso a linha de texto seja vazia, deverá ser incluída uma linha vaiza no texto</param>
        private static void adicionarLinhaTextoComplementarCupom(ref string texto, string linha, bool centralizarLinha, bool retirarEspacosVazios, bool incluirLinhaEmBranca)
        {
            adicionarLinhaTextoComplementarCupom(ref texto, linha, centralizarLinha, retirarEspacosVazios, incluirLinhaEmBranca, 0, false);
        }


        /// <summary>
        /// Adiciona linha aos textos de impressão já iniciados ou já inseridos em um texto, no caso, monta textos em blocos, linha a linha para inserir no cupom fiscal
        /// </summary>
        /// <param name="texto">Texto</param>
        /// <param name="linha">Linha de texto a ser adicionada</param>
        /// <param name="centralizarLinha">Indica se a linha de texto será centralizada</param>
        /// <param name="retirarEspacosVazios">Indica se os espaços vazios devem ser retirados da linha de texto</param>
        /// <param name="incluirLinhaEmBranca">Indica se, caso a linha de texto seja vazia, deverá ser incluída uma linha vaiza no texto</param>
        /// <param name="numeroColunas">Número de colunas máximo por linha impressa</param>
        private static void adicionarLinhaTextoComplementarCupom(ref string texto, string linha, bool centralizarLinha, bool retirarEspacosVazios, bool incluirLinhaEmBranca, int numeroColunas)
        {
            adicionarLinhaTextoComplementarCupom(ref texto, linha, centralizarLinha, retirarEspacosVazios, incluirLinhaEmBranca, numeroColunas, false);
        }


        /// <summary>
        /// Adiciona linha aos textos de impressão já iniciados ou já inseridos em um texto, no caso, monta textos em blocos, linha a linha para inserir no cupom fiscal
        /// </summary>
        /// <param name="texto">Texto</param>
        /// <param name="linha">Linha de texto a ser adicionada</param>
        /// <param name="centralizarLinha">Indica se a linha de texto será centralizada</param>
        /// <param name="retirarEspacosVazios">Indica se os espaços vazios devem ser retirados da linha de texto</param>
        /// <param name="incluirLinhaEmBranca">Indica se, caso a linha de texto seja vazia, deverá ser incluída uma linha vaiza no texto</param>
        /// <param name="numeroColunas">Número de colunas máximo por linha impressa</param>
        /// <param name="apenasConcatenar">Indica se o texto deverá ser apenas concatenado, sem quebra de linha e formatação em geral</param>
        private static void adicionarLinhaTextoComplementarCupom(ref string texto, string linha, bool centralizarLinha, bool retirarEspacosVazios, bool incluirLinhaEmBranca, int numeroColunas, bool apenasConcatenar)
        {
            // Plain concatenation adds a line break only when texto does not already end in "\n",
            // and it appends even an empty line.
            if (apenasConcatenar)
            {
                if (!Util.IsNullOrTrimEmpty(texto) && !texto.EndsWith("\n"))
                {
                    texto += "\r\n";
                }

                texto += linha;
                return;
            }

            if (!Util.IsNullOrTrimEmpty(linha))
            {
                // Zero means the fiscal printer width is queried on each call.
                int colunasImpressao = numeroColunas == 0 ? ComunicacaoECF.ObterNumeroColunasImpressao() : numeroColunas;

                if (!Util.IsNullOrTrimEmpty(texto) && !texto.EndsWith("\n"))
                {
                    texto += "\r\n";
                }

                // Not centred and trimmed: SubstringEx limits the line to the column width.
                if (!centralizarLinha & retirarEspacosVazios)
                {
                    texto += Util.SubstringEx(linha, colunasImpressao);
                }
                else if (!centralizarLinha && !retirarEspacosVazios)
                {
                    // Not centred and not trimmed: the line is cut by hand to the column width.
                    texto += (linha.Length > colunasImpressao ? linha.Substring(0, colunasImpressao) : linha);
                }
                else
                {
                    // Every call with centring on ends here, whatever the trim flag is.
                    texto += Util.CentralizarTexto(linha, colunasImpressao);
                }
            }
            else if (incluirLinhaEmBranca)
            {
                // A blank line is added only when asked for. It appends "\n\n" with no check on
                // what texto ends with.
                texto += "\n\n";
            }
        }


        /// <summary>
        /// Define o caractere indicativo de fatura
        /// </summary>
        /// <param name="venda">Venda</param>
        /// <returns>Caractere indicativo</returns>
        private static string definirCaracterIndicativoFatura(Data.Venda venda)
        {
            string caractere = string.Empty;
            // The invoice marker is set only for sales paid on term or by freight letter.
            // Otherwise the result is empty.
            if (PDV.ContemPagamentoNotaPrazo(venda.Pagamentos.ToList()) || PDV.ContemPagamentoCartaFrete(venda.Pagamentos.ToList()))
            {
                caractere = definirCaracterIndicativoFatura(venda.Cliente as Data.Cliente);
            }
            return caractere;
        }


        /// <summary>
        /// Define o caractere indicativo de fatura
        /// </summary>
        /// <param name="cliente">Cliente</param>
        /// <returns>Caractere indicativo</returns>
        private static string definirCaracterIndicativoFatura(Data.Cliente cliente)
        {
            string caractere = string.Empty;
            // The customer must be saved (Id > 0) and have a saved payment term before parameter 7
            // is read.
            if ((cliente != null) && (cliente.Id > 0) && (cliente.Prazo != null) && (cliente.Prazo.Id > 0))
            {
                // Only a lowercase "s" counts as set.
                if (cliente.LerParametro(7) == "s")
                {
                    caractere = "F";
                }
            }
            return caractere;
        }


        /// <summary>
        /// Define os caracteres indicativos de identificação da pessoa pelos quais optou-se
        /// </summary>
        /// <param name="modoIdentificacaoPessoa">Modo de identificação da pessoa</param>
        /// <returns>Caracteres indicativos</returns>
        private static string definirCaracterModoIdentificacaoPessoa(Data.Enum.ModosIdentificacaoPessoa modoIdentificacaoPessoa)
        {
            string caractere = string.Empty;
            // The mode is a set of flags, so letters add up in a fixed order. Codigo together with
            // CPF gives "BI".
            if ((modoIdentificacaoPessoa & Data.Enum.ModosIdentificacaoPessoa.Codigo) == Data.Enum.ModosIdentificacaoPessoa.Codigo)
            {
                caractere += "B";
            }

            if ((modoIdentificacaoPessoa & Data.Enum.ModosIdentificacaoPessoa.CPF) == Data.Enum.ModosIdentificacaoPessoa.CPF)
            {
                caractere += "I";
            }

            if ((modoIdentificacaoPessoa & Data.Enum.ModosIdentificacaoPessoa.CNPJ) == Data.Enum.ModosIdentificacaoPessoa.CNPJ)
            {
                caractere += "S";
            }

            if ((modoIdentificacaoPessoa & Data.Enum.ModosIdentificacaoPessoa.Oculto) == Data.Enum.ModosIdentificacaoPessoa.Oculto)
            {
                caractere += "C";
            }
            return caractere;
        }



        /// <summary>
        /// Cancelar os pagamentos contidos na venda, independente de ser cancelamento de uma pré-venda, venda à vista, venda a prazo (com ou sem criação de parcelas) ou a mescla de vendas a prazo (ou não) com à vista. Esse método deve ser chamado juntamente com todos os demais que solicitam a exclusão de pagamentos de vendas, pois recalcula a posição de crédito dos clientes (chamando Cliente.RecalcularPosicaoCreditoClientesPagamentosEstornados), ajusta a venda propriamente dita (alterando o desconto e o valor líquido), além de cancelar transações TEF e apagar os pagamentos e as parcelas de vendas a prazo (ParcelaCrediario)
        /// </summary>
        /// <param name="venda">Venda que os pagamentos serão cancelados</param>
        public static void CancelarPagamentos(Data.Venda venda)
        {
            #region Variáveis
            // All deletions go into one list, so parcels and payments are removed in a single
            // transaction.
            List<ComandoBD> comandosBD = new List<ComandoBD>();
            double totalDescontosCartaoACancelar = 0;
            #endregion

            #region Passagem pelos pagamentos para definição dos tipos de exclusões
            foreach (Data.Pagamento pagto in venda.Pagamentos)
            {
                // The installments of a term payment are queued before the payment itself.
                if (pagto.DetalhePgtoNotaPrazo != null && !Util.IsNullOrEmpty(pagto.DetalhePgtoNotaPrazo.Requisicao.Parcelas))
                {
                    foreach (Data.ParcelaCrediario parcela in pagto.DetalhePgtoNotaPrazo.Requisicao.Parcelas)
                    {
                        comandosBD.Add(new ComandoBD { Objeto = parcela, TipoComando = TipoComandoBD.Excluir });
                    }
                }

                comandosBD.Add(new ComandoBD { Objeto = pagto, TipoComando = TipoComandoBD.Excluir });

                if (pagto.DetalhePgtoCartao != null)
                {
                    // Card-issuer discounts are added up so the sale's discount and net total can
                    // be restored after the payments are gone.
                    totalDescontosCartaoACancelar = Math.Round(totalDescontosCartaoACancelar + pagto.DetalhePgtoCartao.DescontoDadoAdministradoraCartao, 2);
                }
            }
            #endregion

            #region Exclusões e ajustes
            // Deletion runs first. The credit recalculation and the Seicon handling below still
            // need venda.Pagamentos, so the collection is cleared only after them.
            DAO.ExecutarComandosTransacionados(comandosBD);
            Cliente.RecalcularPosicaoCreditoClientesPagamentosEstornados(venda.Pagamentos.ToList(), venda);

            // The issuer discount is moved back. The subtotal discount drops and the net total
            // rises by the same rounded amount.
            venda.ValorDescontoSubtotal = Math.Round(venda.ValorDescontoSubtotal - totalDescontosCartaoACancelar, 2);
            venda.ValorTotalLiquido = Math.Round(venda.ValorTotalLiquido + totalDescontosCartaoACancelar, 2);

            TEF.TratarCancelamentoPagamentosSeicon(venda.Pagamentos.ToList());

            // The collection is cleared in memory only after every step that reads it has run.
            venda.Pagamentos.Clear();

            //---------- TEF SiTef (#) -----------
            if (Sistema.SiTefInicializado)
            {
                // Pending SiTef transactions are cleared even when none is expected, as the
                // comment explains.
                PDV.CancelarPendenciasCliSiTef(); //em princípio, se um pagamento/venda com pendência for cancelado, não pegaria nada, mas para prevenção vamos limpar pendências se houverem, principalmente porque quando se troca de forma de pagamento CliSiTefI reinicia e podem ficar algumas pendências para traz
            }
            //----------- T E F - DTef (#) -----------
            if (Sistema.DTEFInicializado)
            {
                PDV.CancelarPendenciasDTEF();
            }
            //----------- T E F - Discado (#) -----------
            if (Sistema.TEFDiscadoInicializado)
            {
                // The "true" form of this call handles dial-up TEF as a whole. The last-payment
                // cancel passes a single manager instead.
                TEF.DesfazerTransacoesTEFDiscado(true);
            }

            // The fiscal document number appears in the log only when it is positive, padded to
            // six digits.
            Util.GerarLog(TiposLog.Informacao, string.Format("Foram cancelados os pagamentos da VENDA{0} - ID: {1}", venda.NumeroDocumentoFiscal > 0 ? " (cupom " + venda.NumeroDocumentoFiscal.ToString("000000") + ")" : string.Empty, venda.Id));
            #endregion
        }


        /// <summary>
        /// Cancela o último pagamento da venda
        /// </summary>
        /// <param name="venda">Venda para a qual será cancelado o último pagamento</param>
        public static void CancelarUltimoPagamento(Data.Venda venda)
        {
            #region Inicializações
            // The sale must have at least one payment. With none, pgtoVenda is null and the next
            // line throws.
            Data.Pagamento pgtoVenda = venda.Pagamentos.ElementAtOrDefault<Data.Pagamento>(venda.Pagamentos.Count - 1);
            // The dial-up manager is read before the payment is removed, so it can still be undone
            // afterwards.
            bool transacaoCartaoDiscado = pgtoVenda.DetalhePgtoCartao != null && pgtoVenda.DetalhePgtoCartao.TipoTEF == TiposTEF.TEFDiscado && pgtoVenda.DetalhePgtoCartao.TransacaoTEFDiscado != null && pgtoVenda.DetalhePgtoCartao.TransacaoTEFDiscado.Gerenciador != null;
            Data.GerenciadorTEFDiscado gerenciador = null;
            if (transacaoCartaoDiscado)
            {
                gerenciador = pgtoVenda.DetalhePgtoCartao.TransacaoTEFDiscado.Gerenciador;
            }
            #endregion

            #region Exclusões e ajustes
            List<Data.Pagamento> pgtosVenda = new List<Data.Pagamento>();
            // The other payments are copied in their current order, which leaves out the last one.
            for (int i = 0; i < venda.Pagamentos.Count - 1; i++)
            {
                pgtosVenda.Add(venda.Pagamentos.ElementAt<Data.Pagamento>(i));
            }

            // The collection is refilled so the sale keeps every payment except the last.
            venda.Pagamentos.Clear();
            venda.Pagamentos.AddAll(pgtosVenda);

            //atualiza a venda excluindo o pagamento (e as parcelas, se for nota a prazo)
            List<ComandoBD> comandosBD = new List<ComandoBD>();
            if (pgtoVenda.DetalhePgtoNotaPrazo != null && !Util.IsNullOrEmpty(pgtoVenda.DetalhePgtoNotaPrazo.Requisicao.Parcelas))
            {
                foreach (Data.ParcelaCrediario parcela in pgtoVenda.DetalhePgtoNotaPrazo.Requisicao.Parcelas)
                {
                    comandosBD.Add(new ComandoBD { Objeto = parcela, TipoComando = TipoComandoBD.Excluir });
                }
            }
            comandosBD.Add(new ComandoBD { Objeto = pgtoVenda, TipoComando = TipoComandoBD.Excluir });
            DAO.ExecutarComandosTransacionados(comandosBD);
            // Only the removed payment is passed, so credit is recalculated for that payment
            // alone.
            Cliente.RecalcularPosicaoCreditoClientesPagamentosEstornados(new List<Data.Pagamento> { pgtoVenda }, venda);

            // The issuer discount is moved back only when it is positive.
            if (pgtoVenda.DetalhePgtoCartao != null && pgtoVenda.DetalhePgtoCartao.DescontoDadoAdministradoraCartao > 0)
            {
                venda.ValorDescontoSubtotal = Math.Round(venda.ValorDescontoSubtotal - pgtoVenda.DetalhePgtoCartao.DescontoDadoAdministradoraCartao, 2);
                venda.ValorTotalLiquido = Math.Round(venda.ValorTotalLiquido + pgtoVenda.DetalhePgtoCartao.DescontoDadoAdministradoraCartao, 2);
            }

            // Of the TEF types, only dial-up is undone here.
            if (transacaoCartaoDiscado)
            {
                TEF.DesfazerTransacoesTEFDiscado(gerenciador, false);
            }

            Util.GerarLog(TiposLog.Informacao, string.Format("Foi cancelado um pagamento{0} no valor de {1:c}, na VENDA{2} - ID: {3}", pgtoVenda.FormaPagamento != null && pgtoVenda.FormaPagamento.Descricao != null ? " em " + pgtoVenda.FormaPagamento.Descricao : string.Empty, pgtoVenda.Valor, venda.NumeroDocumentoFiscal > 0 ? " (cupom " + venda.NumeroDocumentoFiscal.ToString("000000") + ")" : string.Empty, venda.Id));
            #endregion
        }


        /// <summary>
        /// Inclui um item à venda em tempo de execução
        /// </summary>
        /// <param name="venda">Dados da venda</param>
        /// <param name="itemVenda">Dados a serem inclusos</param>
        /// <param name="abastPendente">Abastecimento pendente executado na venda (opcional)</param>
        public static void AdicionarItem(Data.Venda venda, Data.ItemVenda itemVenda, Data.AbastecimentoPendente abastPendente)
        {
            // Payment blocks only switch on. Adding an item never clears a block set by an earlier
            // item.
            if (itemVenda.BloquearPagamentoCreditoPrazo)
            {
                venda.BloquearPagamentoCreditoPrazo = true;
            }
            if (itemVenda.BloquearPagamentoCreditoCheque)
            {
                venda.BloquearPagamentoCreditoCheque = true;
            }

            venda.Itens.Add(itemVenda);
            // The net total grows by the item total and is rounded to two places after each
            // addition.
            venda.ValorTotalLiquido += itemVenda.ValorTotal;
            venda.ValorTotalLiquido = Math.Round(venda.ValorTotalLiquido, 2);

            itemVenda.Venda = venda;
            itemVenda.ItemRecemInclusoOuAlterado = true;

            #region Tratamento de retenção de ISS
            // ISS retention is recalculated for the whole sale, and only when the item is a saved
            // service.
            if (itemVenda.Servico != null && itemVenda.Servico.Id > 0)
            {
                NFSe.RecalcularRetencaoISSVenda(venda);
            }
            #endregion

            #region Preparações para atualização de estoque do produto
            List<ComandoBD> comandos = new List<ComandoBD>();

            #region Abastecimento automação (abastecimento capturado no momento)
            if (itemVenda.AbastecimentoAutomacao != null)
            {
                // The PDA application leaves the state and document number of the fueling
                // unchanged, and only refreshes its hash.
                if (!CacheDados.ExecutandoAplicativoPDA)
                {
                    itemVenda.AbastecimentoAutomacao.Situacao = Data.Enum.SituacoesAbastecimentoAutomacao.Aproveitado; //indica/grava que o abastecimento foi aproveitado
                    itemVenda.AbastecimentoAutomacao.NumeroDocumentoFiscal = venda.NumeroCOO; //grava o número do cupom inicial
                }

                // The hash is computed after the fields above are set, so it covers the values
                // that get saved.
                itemVenda.AbastecimentoAutomacao.HashCodePAFECF = Fiscal.GerarHashCodePAFECF(itemVenda.AbastecimentoAutomacao);

                comandos.Add(new ComandoBD { Objeto = itemVenda.AbastecimentoAutomacao, TipoComando = TipoComandoBD.InserirOuAtualizar });
            }
            #endregion

            #region Abastecimento pendente executado na venda (abastecimento que estava pendente e o frentista estava consultado e escolheu o item para a venda)
            if (abastPendente != null)
            {
                // The link to the automation fueling is made only when that fueling points to a
                // pending record.
                if (itemVenda.AbastecimentoAutomacao != null && itemVenda.AbastecimentoAutomacao.IdAbastecimentoPendente > 0)
                {
                    abastPendente.AbastecimentoAutomacao = itemVenda.AbastecimentoAutomacao;
                }

                // On the PDA the pending fueling is not marked as used and is not saved.
                if (!CacheDados.ExecutandoAplicativoPDA)
                {
                    abastPendente.Situacao = Data.Enum.SituacoesAbastecimentoPendente.Utilizado;
                    abastPendente.NumeroPDV = Sistema.NumeroTerminal;
                    abastPendente.IdVenda = venda.Id;

                    comandos.Add(new ComandoBD { Objeto = abastPendente, TipoComando = TipoComandoBD.InserirOuAtualizar });
                }
            }
            #endregion

            #region Local de estoque
            if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Informacao, "Vai preparar atualização de estoque");

            Data.EstoqueProdutoLocal localEstoque = null;

            List<Data.Componente> componentesProduto = null;
            if (itemVenda.Produto != null && itemVenda.Produto.Id > 0) //se não for produto de cruzamento, abastecimento ou serviço
            {
                // Components are loaded only for kits that report a component count above zero, so
                // the stock update never searches for components that are not there.
                if (itemVenda.Produto.TipoKitProdutos != TiposKitProdutos.NaoKit && itemVenda.Produto.QuantidadeComponentes > 0) //verifica pela quantidade de componentes para evitar passagem no método do IF - Util.IsNullOrEmpty(componentesProduto) - e posteriormente buscar os componentes no Produto.AlterarEstoqueProduto para acabar não encontrando (não estava encontrando este método por causa do IdEstoque (que é campo novo e na subconsulta estava exigindo que tivesse local)
                {
                    componentesProduto = Produto.RecuperarComponentes(itemVenda.Produto);
                }

                // Items with no components get a stock location. A kit is flagged instead and
                // passes its components to the stock update.
                if (Util.IsNullOrEmpty(componentesProduto))
                {
                    // An item from a pre-account takes the location it already carries, and only
                    // when that location is set.
                    if (itemVenda.IdItemPreContaOrigem > 0 /*a preconta sempre vende a partir da loja*/)
                    {
                        if (itemVenda.IdLocalEstoque > 0)
                            localEstoque = Produto.ConsultarEstoqueAtualPorLocalEstoque(itemVenda.Produto.Id, itemVenda.IdLocalEstoque);
                    }
                    else if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PDV_PerguntarLocalEstoquePorFuncionario) == "s") //se estiver configurado, ao atribuir local de estoque a item de venda, vai levar em conta existe LocalEstoqueFuncionario, caso seja encontrado, vai considerar
                    {
                        localEstoque = Produto.RecuperarLocalEstoqueReferenteProdutoAtendente(itemVenda.Produto, itemVenda.Atendente);
                    }

                    // The location is copied onto the item only when a saved location was found.
                    if (localEstoque != null && localEstoque.LocalEstoque != null && localEstoque.LocalEstoque.Id > 0)
                    {
                        itemVenda.IdLocalEstoque = localEstoque.LocalEstoque.Id;
                    }
                }
                else
                {
                    // Determinando que itemvenda eh um kit para realizar
                    // as validacoes no ComandoBD.
                    itemVenda.ItemVendaReferenteKitProdutos = true;
                }
            }

            if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Informacao, "Preparou atualização de estoque");
            #endregion

            #endregion

            #region Comandos
            // The item is inserted in the same transaction as the sale update, the fueling records
            // and the fuel movement.
            comandos.Add(new ComandoBD { Objeto = itemVenda, TipoComando = TipoComandoBD.Inserir });
            comandos.Add(new ComandoBD { Objeto = venda, TipoComando = TipoComandoBD.Atualizar }); //atualiza a venda apenas para fins de log (para gravar a data e hora no campo update da venda, o que normalmente aconteceria ao incluir um pagamento)

            // A meter reading without automation is inserted only when it is new (Id <= 0) and has
            // a final reading above zero.
            if (itemVenda.EncerranteAbastecimentoSemAutomacao != null && itemVenda.EncerranteAbastecimentoSemAutomacao.EncerranteFinal > 0 && itemVenda.EncerranteAbastecimentoSemAutomacao.Id <= 0)
            {
                itemVenda.EncerranteAbastecimentoSemAutomacao.ItemVenda = itemVenda;
                comandos.Add(new ComandoBD { Objeto = itemVenda.EncerranteAbastecimentoSemAutomacao, TipoComando = TipoComandoBD.Inserir });
            }

            if (CacheDados.ExecutandoAplicativoPDV && itemVenda.Bico != null && itemVenda.Bico.Id > 0)
            {
                // A fuel movement is written only when no saved automation fueling exists.
                // Otherwise nothing is written here, so the movement is not counted twice.
                if (itemVenda.AbastecimentoAutomacao == null || itemVenda.AbastecimentoAutomacao.Id <= 0)
                {
                    EstoqueTanqueCombustivel.PrepararComandoAtualizacaoMovimentoCombustivel_VendaSemAutomacao(ref comandos, venda, itemVenda, false); //grava o movimento de combustível correspondente à venda de combustível pelo bico (se houver automação, o trigger do bd EXT_ABASTECIMENTO_AUTOMACAO_BD cuida disso posteriormente)
                }
            }

            if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Informacao, "Vai efetivar comandos");

            // Everything queued above is committed at once. Stock is changed only afterwards, so a
            // stock failure cannot undo the item already saved.
            DAO.ExecutarComandosTransacionados(comandos);

            Util.GerarLog(TiposLog.Informacao, "Efetivou comandos - adicionou item e salvou venda com placa " + (venda.PlacaVeiculo ?? "NULL") + " e KM " + venda.Kilometragem);
            //------ Estoque

            #region Agora será tratado o estoque de produtos para não prender as instruções anteriores
            if (itemVenda.Produto != null && itemVenda.Produto.Id > 0) //se não for produto de cruzamento, abastecimento ou serviço
            {
                double quantidade = 0;
                double quantidadePreConta = 0;

                if (CacheDados.ExecutandoAplicativoPDA)
                {
                    // On the PDA, stock is reserved as pre-account quantity, and the main quantity
                    // stays zero.
                    quantidadePreConta = itemVenda.Quantidade;
                }
                else
                {
                    // The main quantity is negative because a sale takes stock out. For example,
                    // selling 3 units sends -3.
                    quantidade = itemVenda.Quantidade * (-1);
                    // An item from a pre-account that was not cancelled there also sends the same
                    // negative amount as pre-account quantity.
                    if (itemVenda.IdItemPreContaOrigem > 0/*consitui itemVenda, referente ao frente de caixa, oriundo de preconta*/ &&
                        !itemVenda.ItemCanceladoNaPreConta)
                    {
                        quantidadePreConta = quantidade; //unicamente para setar a subtração em estoque do produto e local
                    }
                }

                Produto.AlterarEstoqueProduto(itemVenda.Produto, quantidade, quantidadePreConta, localEstoque, componentesProduto, itemVenda.Atendente, itemVenda, false, false);
            }
            #endregion
            #endregion
        }


        /// <summary>
        /// Retorna a quantidade de itens válidos (itens vendidos e estarão lançados na impressora fiscal não cancelados)
        /// </summary>
        /// <param name="venda">Venda relacionada</param>
        /// <returns>Quantidade de itens válidos</returns>
        public static int ObterQuantidadeItensValidos(Melnorel.RenlaZa.Data.Venda venda)
        {
            // Only Valido items are counted. Items in any other state are left out.
            int result = (from i in venda.Itens
                          where i.Situacao == SituacoesItemVenda.Valido
                          select i).Count();

            return result;
        }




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
        #endregion
    }
}
