/*
 * Prints TEF card receipts, finds which TEF manager handled a card payment, builds fixed-width
 * fleet-card product lists, and converts the RelacaoCartoes.txt card mapping file to D-TEF codes.
 * Receipt printing reads the guillotine and copy-count profiles and repeats the text once per
 * copy, padding every copy after the first with blank lines. On the queued printer the copies go
 * out in one call. On the fiscal printer they are sent in three-line blocks inside a credit/debit
 * receipt or a management report, which is opened before printing and closed afterwards. A failed
 * receipt opening, or a yes at the error prompt, switches the print to a management report and
 * restarts the loop. The fleet list builder calls the mapping lookup for each sale item, and the
 * file conversion records a system flag that later calls check.
 */
using Melnorel.RenlaZa.ComunicacaoPFSOA;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ECF;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.ServiceModel;
using System.Text;


namespace Melnorel.RenlaZa.Business
{
    public partial class TEF
    {
        #region Métodos Privados

        /// <summary>
        /// Returns true when the receipt printed or no printer is connected. Returns false when
        /// printing or closing failed and the user declined a retry. relatorioGerencial selects a
        /// management report instead of a credit/debit receipt. pgto supplies the COO and value
        /// used to open the credit/debit receipt.
        /// </summary>
        private static bool imprimirComprovanteTEFSeicon(TransacaoSeicon transacaoSeicon, String texto, Pagamento pgto, Boolean relatorioGerencial)
        {
            // Returning here leaves ControleECF.ImprimindoTEF untouched, since it is only raised
            // further down.
            if (!Sistema.ExisteImpressoraConectada)
            {
                return true; // Retorna como se a impressão tivesse dado certo, para o fluxo do caixa ao finalizar a venda não bloquear quando não há impressora
            }

            // Both profile values are read as integers and cast straight to the enums. Together
            // they decide whether, and at which line, a cut is placed in each copy after the
            // first.
            TiposCorteGuilhotina tipoCorteGuilhotina = (TiposCorteGuilhotina)Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TipoCorteGuilhotina));

            TiposAjustePosicaoCorteGuilhotina tipoAjustePosicaoCorte = (TiposAjustePosicaoCorteGuilhotina)Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PosicionamentoDeAjusteCorteGuilhotina));

            // Only sales use the configured copy count; any other transaction type prints one
            // copy. A count of 0 or less makes both copy loops run zero times.
            Int32 numVezesImprimirVia = 1;
            if (transacaoSeicon.TipoTransacaoSeicon == TiposTransacaoSeicon.Venda)
            {
                numVezesImprimirVia = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.QuantidadeVias_TEFSeicon));
            }

            // Lowered again at both return points that follow, so it stays raised for the whole
            // print.
            ControleECF.ImprimindoTEF = true;

            Boolean sucesso;

            // Queued path: all copies are concatenated into one string and sent in a single call.
            // There is no retry loop or prompt here, and the result is just whether that call
            // succeeded.
            if (ComunicacaoImpressoraNaoFiscal.UsarFilaImpressaoDocumentos)
            {
                // Utiliza impressora gráfica não-fiscal para impressão, seja RG ou CCD

                bool erro = false;
                string textoParaImprimir = string.Empty;

                texto = texto.Replace("\r\n", "\n"); // Normaliza as quebras de linha de windows para unix momentaneamente para fazer o split corretamente

                // Blank or whitespace-only text leaves textoParaImprimir empty, so nothing is sent
                // and the method reports success.
                if (!Util.IsNullOrTrimEmpty(texto))
                {
                    for (Int32 i = 1; i <= numVezesImprimirVia; i++)
                    {
                        bool controleAcionarGilhotinaAutomaticaCorteTEF_VaiCortarGuilhotina = false;
                        int qtdLinhasAdicionarAposPosicionamento = 1;

                        List<string> linhasImprimir = new List<string>();
                        // Only copies after the first get leading padding, and only they can carry
                        // a cut.
                        if (i > 1)
                        {
                            if (tipoCorteGuilhotina == TiposCorteGuilhotina.NaoAcionar)
                            {
                                Int32 qtdLinhasPular = 6; // Gambiarra para preservar o comportamento que ficou de ter pulo de linhas para separar as vias
                                for (Int32 n = 1; n <= qtdLinhasPular; n++)
                                {
                                    linhasImprimir.Add(" ");
                                }
                            }
                            else
                            {
                                // Vai cortar a guilhotina depois da via do cliente impressa
                                controleAcionarGilhotinaAutomaticaCorteTEF_VaiCortarGuilhotina = true;

                                if (tipoAjustePosicaoCorte == TiposAjustePosicaoCorteGuilhotina.EmCima) qtdLinhasAdicionarAposPosicionamento = 0;
                                else if (tipoAjustePosicaoCorte == TiposAjustePosicaoCorteGuilhotina.EmBaixo) qtdLinhasAdicionarAposPosicionamento = 2;
                                else if (tipoAjustePosicaoCorte == TiposAjustePosicaoCorteGuilhotina.EmBaixoDuasLinhas) qtdLinhasAdicionarAposPosicionamento = 3;

                                Int32 qtdLinhasAdicionarAntesPosicionamentoGuilhotina = 5; // Gambiarra para posicionar a guilhotina de acordo com a última linha da via do cliente
                                for (Int32 n = 1; n <= qtdLinhasAdicionarAntesPosicionamentoGuilhotina; n++)
                                {
                                    linhasImprimir.Add(" ");
                                }
                            }
                        }

                        linhasImprimir.AddRange(texto.Split('\n'));
                        string[] arrayLinhasImprimir = linhasImprimir.ToArray();

                        if (controleAcionarGilhotinaAutomaticaCorteTEF_VaiCortarGuilhotina)
                        {
                            // Lines are joined with CRLF one at a time so the cut tag can go right
                            // after the chosen line rather than only at a copy boundary.
                            for (Int32 ll = 1; ll <= arrayLinhasImprimir.Length; ll++)
                            {
                                if (ll > 1)
                                {
                                    textoParaImprimir += "\r\n";
                                }
                                textoParaImprimir += arrayLinhasImprimir[ll - 1];

                                // The flag is cleared on the first match, so at most one cut tag
                                // is added per copy. A cut type that is neither ParcialFim nor
                                // TotalFim clears the flag without adding a tag.
                                if (controleAcionarGilhotinaAutomaticaCorteTEF_VaiCortarGuilhotina &&
                                    ll >= (3 * (qtdLinhasAdicionarAposPosicionamento + 1)))
                                {
                                    if (tipoCorteGuilhotina == TiposCorteGuilhotina.ParcialFim)
                                    {
                                        textoParaImprimir += Util.TagAcionarGuilhotinaCorteParcial;
                                    }
                                    else if (tipoCorteGuilhotina == TiposCorteGuilhotina.TotalFim)
                                    {
                                        textoParaImprimir += Util.TagAcionarGuilhotinaCorteTotal;
                                    }

                                    controleAcionarGilhotinaAutomaticaCorteTEF_VaiCortarGuilhotina = false;
                                }
                            }
                        }
                        else
                        {
                            // Without a cut, the copy's lines are joined with CRLF and appended to
                            // the text accumulated so far.
                            textoParaImprimir += string.Join("\r\n", arrayLinhasImprimir);
                        }
                    }
                }

                if (textoParaImprimir.Length > 0)
                {
                    // The whole accumulated text goes out in one call, labelled with the card
                    // payment description and the transaction value.
                    if (!ComunicacaoImpressoraNaoFiscal.ImprimirComprovanteCreditoDebito(CacheDados.DescricaoFormaPgtoCartaoECF, transacaoSeicon.Valor, textoParaImprimir, true))
                    {
                        erro = true;
                    }
                }

                ControleECF.ImprimindoTEF = false;

                sucesso = !erro;
                return sucesso;
            }


            // Fiscal path: each pass of this loop opens a document, prints every copy in
            // three-line blocks and then closes it. repetirImpressao starts another pass, and the
            // two abriu flags remember a document left open by a failed pass.
            bool repetirImpressao;
            bool errorPrint;
            bool abriuRelatorioGerencial = false;
            bool abriuComprovanteCreditoDebito = false;
            bool falhouAberturaComprovanteCreditoDebito;
            do
            {
                repetirImpressao = false;
                errorPrint = false;
                falhouAberturaComprovanteCreditoDebito = false;

                // Closes whatever the previous pass left open before anything new is opened. On
                // the first pass both flags are false and nothing happens here. A failed close
                // keeps its flag set.
                if (abriuRelatorioGerencial)
                {
                    sucesso = ComunicacaoECF.FecharRelatorioGerencial();
                    if (sucesso) abriuRelatorioGerencial = false;
                }
                else if (abriuComprovanteCreditoDebito)
                {
                    sucesso = ComunicacaoECF.FecharComprovanteCreditoDebito();
                    if (sucesso) abriuComprovanteCreditoDebito = false;
                }
                if (!errorPrint)
                {
                    // A management report is opened at the start of every pass that uses one,
                    // including passes forced by a failed receipt opening or by a yes at the
                    // prompt.
                    if (relatorioGerencial)
                    {
                        sucesso = ComunicacaoECF.AbrirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialTEF, string.Empty);
                        if (sucesso)
                        {
                            abriuRelatorioGerencial = true;
                        }
                        else
                        {
                            errorPrint = true;
                        }
                    }
                    if (!errorPrint)
                    {
                        // The credit/debit receipt is opened against the payment's COO, with the
                        // card description and the payment value. If the opening fails, this pass
                        // prints nothing and the code below switches to a management report.
                        if (pgto != null)
                        {
                            if (!relatorioGerencial)
                            {
                                var aberturaCnc = new AberturaComprovanteCreditoDebito();
                                aberturaCnc.Coo = pgto.NumeroCOODocumentoECF;
                                aberturaCnc.DescricaoFormaPagamento = CacheDados.DescricaoFormaPgtoCartaoECF;
                                aberturaCnc.Valor = pgto.Valor;
                                sucesso = ComunicacaoECF.AbrirComprovanteCreditoDebito(aberturaCnc);
                                if (sucesso)
                                {
                                    abriuComprovanteCreditoDebito = true;
                                }
                                else
                                {
                                    falhouAberturaComprovanteCreditoDebito = true;
                                }
                            }
                        }
                        if (!falhouAberturaComprovanteCreditoDebito)
                        {
                            for (Int32 i = 1; i <= numVezesImprimirVia; i++)
                            {
                                List<string> linhasImprimir = new List<string>();

                                bool controleAcionarGilhotinaAutomaticaCorteTEF_VaiCortarGuilhotina = false;
                                int qtdLinhasAdicionarAposPosicionamento = 1;

                                if (i > 1)
                                {
                                    if (tipoCorteGuilhotina == TiposCorteGuilhotina.NaoAcionar)
                                    {
                                        Int32 qtdLinhasPular = 6; // Gambiarra para preservar o comportamento que ficou de ter pulo de linhas para separar as vias
                                        for (Int32 n = 1; n <= qtdLinhasPular; n++)
                                        {
                                            linhasImprimir.Add(" ");
                                        }
                                    }
                                    else
                                    {
                                        // Vai cortar a guilhotina depois da via do cliente impressa
                                        controleAcionarGilhotinaAutomaticaCorteTEF_VaiCortarGuilhotina = true;

                                        if (tipoAjustePosicaoCorte == TiposAjustePosicaoCorteGuilhotina.EmCima) qtdLinhasAdicionarAposPosicionamento = 0;
                                        else if (tipoAjustePosicaoCorte == TiposAjustePosicaoCorteGuilhotina.EmBaixo) qtdLinhasAdicionarAposPosicionamento = 2;
                                        else if (tipoAjustePosicaoCorte == TiposAjustePosicaoCorteGuilhotina.EmBaixoDuasLinhas) qtdLinhasAdicionarAposPosicionamento = 3;

                                        Int32 qtdLinhasAdicionarAntesPosicionamentoGuilhotina = 5; // Gambiarra para posicionar a guilhotina de acordo com a última linha da via do cliente
                                        for (Int32 n = 1; n <= qtdLinhasAdicionarAntesPosicionamentoGuilhotina; n++)
                                        {
                                            linhasImprimir.Add(" ");
                                        }
                                    }
                                }

                                // Both CRLF and lone CR become LF before splitting, so each
                                // printed line is one list entry.
                                linhasImprimir.AddRange(texto.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'));

                                var textoImpresso = string.Empty;
                                var quantidadeBlocosImpressos = 0;

                                for (var linha = 1; linha <= linhasImprimir.Count; linha++)
                                {
                                    if (linha > 1)
                                    {
                                        textoImpresso += "\r\n";
                                    }

                                    textoImpresso += linhasImprimir[linha - 1];
                                    Int32 limite = 3;
                                    if (linha % limite == 0)
                                    {
                                        quantidadeBlocosImpressos++;

                                        if (relatorioGerencial)
                                        {
                                            RetornoECF retornoECF;
                                            sucesso = ComunicacaoECF.ImprimirTextoEmRelatorioGerencial(textoImpresso, out retornoECF);

                                            // Recovery is tried only when a response came back
                                            // reporting a failed command that is neither loss of
                                            // communication nor lack of paper. A null response, or
                                            // either of those two conditions, leaves sucesso
                                            // false.
                                            if (!sucesso && retornoECF != null && !retornoECF.SucessoComando && !retornoECF.SemComunicacao && !retornoECF.SemPapel)
                                            {
                                                //Necessário verificar se realmente não existe nenhum documento aberto impedindo o comando de impressão
                                                var verificarDocAberto = new VerificacaoDocumentoAberto();
                                                // Asks the printer which document is open. When none
                                                // is open, or no result comes back, a new management
                                                // report is opened and the same block is printed
                                                // again.
                                                retornoECF = ControleECF.Realizar(verificarDocAberto);

                                                if (retornoECF.SucessoComando)
                                                {
                                                    if (verificarDocAberto.Resultado == null || (verificarDocAberto.Resultado as TipoDocumentoECF?).GetValueOrDefault() == TipoDocumentoECF.SemDocumento)
                                                    {
                                                        //Necessário abrir um novo relatório gerencial
                                                        retornoECF = ControleECF.Realizar(new AberturaRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialTEF, string.Empty));
                                                        if (retornoECF.SucessoComando)
                                                        {
                                                            retornoECF = ControleECF.Realizar(new ImpressaoEmRelatorioGerencial(textoImpresso));
                                                        }
                                                    }
                                                }

                                                // sucesso takes the success of whichever command ran
                                                // last: the open-document check, the reopening or
                                                // the reprint.
                                                sucesso = retornoECF.SucessoComando;
                                            }
                                        }
                                        else
                                        {
                                            sucesso = ComunicacaoECF.ImprimirTextoEmComprovanteCreditoDebito(textoImpresso);
                                        }
                                        // A failed block leaves only the line loop at once, and
                                        // the lines gathered for that block are not printed.
                                        if (!sucesso)
                                        {
                                            errorPrint = true;
                                            break;
                                        }

                                        // Uses the fiscal printer's guillotine command directly.
                                        // The first argument is true only for TotalFim, and the
                                        // flag ensures one cut per copy.
                                        if (controleAcionarGilhotinaAutomaticaCorteTEF_VaiCortarGuilhotina &&
                                            quantidadeBlocosImpressos > qtdLinhasAdicionarAposPosicionamento)
                                        {
                                            ComunicacaoECF.AcionarGuilhotina(tipoCorteGuilhotina == TiposCorteGuilhotina.TotalFim, false);
                                            controleAcionarGilhotinaAutomaticaCorteTEF_VaiCortarGuilhotina = false;
                                        }
                                        // Reset after every flush so that only the lines since the
                                        // last block remain for the tail print below.
                                        textoImpresso = string.Empty;
                                    }
                                }

                                // A failed block stops all remaining copies; the open document
                                // is then closed below or on the retry, and the prompt is shown.
                                if (errorPrint) break;

                                // Sends the one or two lines left over when a copy's line count is
                                // not a multiple of three.
                                if (textoImpresso.Length > 0)
                                {
                                    if (relatorioGerencial)
                                    {
                                        sucesso = ComunicacaoECF.ImprimirTextoEmRelatorioGerencial(textoImpresso);
                                    }
                                    else
                                    {
                                        sucesso = ComunicacaoECF.ImprimirTextoEmComprovanteCreditoDebito(textoImpresso);
                                    }
                                    if (!sucesso)
                                    {
                                        errorPrint = true;
                                        break;
                                    }
                                }
                            }
                            // The credit/debit receipt is closed right after all copies print. A
                            // management report is closed further down instead, next to the retry
                            // decision.
                            if (!errorPrint && !relatorioGerencial)
                            {
                                sucesso = ComunicacaoECF.FecharComprovanteCreditoDebito();
                                if (sucesso)
                                {
                                    abriuComprovanteCreditoDebito = false;
                                }
                                else
                                {
                                    errorPrint = true;
                                }
                            }
                        }
                    }
                }

                // A failed receipt opening retries at once as a management report without asking
                // the user. errorPrint stays false in that case, so no prompt appears.
                if (falhouAberturaComprovanteCreditoDebito)
                {
                    repetirImpressao = true;
                    relatorioGerencial = true;
                }
                else if (relatorioGerencial)
                {
                    // The report is closed after the copies even when a block failed. A failed
                    // close counts as a print error and leads to the prompt.
                    sucesso = ComunicacaoECF.FecharRelatorioGerencial();
                    if (sucesso)
                    {
                        abriuRelatorioGerencial = false;
                    }
                    else
                    {
                        errorPrint = true;
                    }
                }

                // Any print or close failure reaches this prompt. Answering yes repeats the
                // whole print as a management report; any still-open document is closed at the top
                // of the next pass.
                if (errorPrint)
                {
                    String msgProblemaImpressao = "Houve um problema na impressão do comprovante TEF. Verifique se a impressora está ligada, com papel, e com os cabos conectados corretamente.\r\n\r\nDeseja tentar novamente?";
                    if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(
                        msgProblemaImpressao,
                        TiposMensagem.Interrogacao, true))
                    {
                        Util.GerarLog(TiposLog.SuporteTEF, "ERRO na impressão do comprovante TEF. Apresentou mensagem: " + msgProblemaImpressao + " - Usuário respondeu SIM");
                        repetirImpressao = true;
                        relatorioGerencial = true;
                    }
                    else
                    {
                        // Answering no ends the loop with errorPrint still set, so the method
                        // returns false.
                        Util.GerarLog(TiposLog.SuporteTEF, "ERRO na impressão do comprovante TEF. Apresentou mensagem: " + msgProblemaImpressao + " - Usuário respondeu NÃO");
                    }
                }
            } while (repetirImpressao);

            ControleECF.ImprimindoTEF = false;

            // True only when the last pass printed and closed without error.
            return !errorPrint;
        }

        #endregion Métodos Privados

        #region Métodos Públicos

        /// <summary>
        /// Informa se existe algum tipo de TEF conectado atualmente
        /// </summary>
        /// <returns>Informa se existe algum tipo de TEF conectado atualmente</returns>
        public static Boolean VerificarExistenciaAlgumTEFIniciado()
        {
            // Seicon counts through its usage setting, while the other three count through their
            // initialization flags.
            return Sistema.SiTefInicializado || Sistema.TEFDiscadoInicializado || Sistema.UtilizaTEFSeicon || Sistema.DTEFInicializado;
        }

        /// <summary>
        /// Compares the payment's manager id with the cached SiTef manager first, then with the
        /// D-TEF manager. The Id &gt; 0 checks stop an unset manager with Id 0 from matching a
        /// payment whose GerenciadorId is 0. Only SiTef, DTEF or NaoUtilizado can be returned.
        /// </summary>
        public static SistemasTEF ObterSistemaTEFUsadoPagamentoCartao(DetalhePagamentoCartao detalhePgtoCartao)
        {
            if (CacheDados.GerenciadorTEFCliSiTef != null && CacheDados.GerenciadorTEFCliSiTef.Id > 0 && detalhePgtoCartao.GerenciadorId == CacheDados.GerenciadorTEFCliSiTef.Id)
            {
                return SistemasTEF.SiTef;
            }
            else if (CacheDados.GerenciadorTEF_DTEF != null && CacheDados.GerenciadorTEF_DTEF.Id > 0 && detalhePgtoCartao.GerenciadorId == CacheDados.GerenciadorTEF_DTEF.Id)
            {
                return SistemasTEF.DTEF;
            }
            else
            {
                return SistemasTEF.NaoUtilizado;
            }
        }

        internal static void FinalizarDTEF()
        {
            TEFDedicado.DTEF.Finalizar();
        }

        /// <summary>
        /// Builds one concatenated fixed-width string with a record for each sale item that has a
        /// fleet product mapping. Items without a mapping are left out, and an empty item list
        /// gives an empty string. Decimals are formatted, stripped of the comma and zero-padded.
        /// With a decimal-comma culture, a quantity of 12,5 becomes "12,500" and then "00012500",
        /// carrying three implied decimals.
        /// </summary>
        private static String obterListaProdutosCartaoFrotaDTEF(IList<ItemVendaSimulado> listaItemVendaSimulado, CartaoFrota cartaoFrota)
        {
            var ret = new StringBuilder();
            ProdutoFrotaTEF produtoFrotaTEF = null;

            foreach (var itemVendaSimulado in listaItemVendaSimulado)
            {
                produtoFrotaTEF = obterProdutoFrotaTEF(cartaoFrota, itemVendaSimulado.ItemVenda);

                if(produtoFrotaTEF != null)
                {
                    switch (cartaoFrota)
                    {
                        // Record prefixed @2 with these widths: branch 4, type 4, network code 5,
                        // description padded to 30, unit price with three decimals 8, quantity 8.
                        // Then come the adjusted total 12, the discount or surcharge 12, a literal
                        // 0, and the simulated total 12.
                        case CartaoFrota.VortxFrota:
                            ret.Append("@2");
                            ret.Append(produtoFrotaTEF.Ramo.ToString("0000"));
                            ret.Append(produtoFrotaTEF.Tipo.ToString("0000"));
                            ret.Append(produtoFrotaTEF.CodigoProdutoRede.ToString("00000"));
                            ret.Append(produtoFrotaTEF.Descricao.PadRight(30, ' '));
                            ret.Append(itemVendaSimulado.ItemVenda.PrecoUnitario.ToString("0.000").Replace(",", "").PadLeft(8, '0'));
                            ret.Append(itemVendaSimulado.ItemVenda.Quantidade.ToString("0.000").Replace(",", "").PadLeft(8, '0'));

                            // A discount is subtracted from the simulated total, and any other
                            // adjustment is added. A total of 100,00 with a 10,00 discount gives
                            // 90,00, written as "000000009000".
                            if (itemVendaSimulado.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto)
                            {
                                ret.Append((itemVendaSimulado.ValorTotal - itemVendaSimulado.ValorDescontoAcrescimo).ToString("0.00").Replace(",", "").PadLeft(12, '0'));
                            }
                            else
                            {
                                ret.Append((itemVendaSimulado.ValorTotal + itemVendaSimulado.ValorDescontoAcrescimo).ToString("0.00").Replace(",", "").PadLeft(12, '0'));
                            }

                            ret.Append(itemVendaSimulado.ValorDescontoAcrescimo.ToString("0.00").Replace(",", "").PadLeft(12, '0'));
                            ret.Append("0");
                            ret.Append(itemVendaSimulado.ValorTotal.ToString("0.00").Replace(",", "").PadLeft(12, '0'));
                            break;
                        // Record prefixed @1: network code padded to 12, quantity 8, and the sale
                        // item's own total 9.
                        case CartaoFrota.MoovOnline:
                            ret.Append("@1");
                            ret.Append(produtoFrotaTEF.CodigoProdutoRede.ToString().PadLeft(12, '0'));
                            ret.Append(itemVendaSimulado.ItemVenda.Quantidade.ToString("0.000").Replace(",","").PadLeft(8, '0'));
                            ret.Append(itemVendaSimulado.ItemVenda.ValorTotal.ToString("0.00").Replace(",", "").PadLeft(9, '0'));
                            break;
                        // Record prefixed @3: network code padded to 9, quantity 8, and the sale
                        // item's own total 10.
                        case CartaoFrota.CaboFrioFrota:
                            ret.Append("@3");
                            ret.Append(produtoFrotaTEF.CodigoProdutoRede.ToString().PadLeft(9, '0'));
                            ret.Append(itemVendaSimulado.ItemVenda.Quantidade.ToString("0.000").Replace(",", "").PadLeft(8, '0'));
                            ret.Append(itemVendaSimulado.ItemVenda.ValorTotal.ToString("0.00").Replace(",", "").PadLeft(10, '0'));
                            break;
                        // No prefix: a 3-digit code, eight zeros in the price position of the
                        // default layout, quantity 8, then twelve zeros in the total position.
                        case CartaoFrota.FronteiraFrota:
                            ret.Append(produtoFrotaTEF.CodigoProdutoRede.ToString("000"));
                            ret.Append(new String('0', 8));
                            ret.Append(itemVendaSimulado.ItemVenda.Quantidade.ToString("0.000").Replace(",", "").PadLeft(8, '0'));
                            ret.Append(new String('0', 12));
                            break;
                        // Same widths as the default layout, but the quantity is written with two
                        // decimals instead of three.
                        case CartaoFrota.CarvalimaFrota:
                            ret.Append(produtoFrotaTEF.CodigoProdutoRede.ToString("000"));
                            ret.Append(itemVendaSimulado.ItemVenda.PrecoUnitario.ToString("0.00").Replace(",", "").PadLeft(8, '0'));
                            ret.Append(itemVendaSimulado.ItemVenda.Quantidade.ToString("0.00").Replace(",", "").PadLeft(8, '0'));
                            ret.Append(itemVendaSimulado.ItemVenda.ValorTotal.ToString("0.00").Replace(",", "").PadLeft(12, '0'));
                            break;
                        // JB3Frota and any card not listed above use this layout: 3-digit code,
                        // unit price with two decimals 8, quantity with three decimals 8, total
                        // 12.
                        default:
                            ret.Append(produtoFrotaTEF.CodigoProdutoRede.ToString("000"));
                            ret.Append(itemVendaSimulado.ItemVenda.PrecoUnitario.ToString("0.00").Replace(",", "").PadLeft(8, '0'));
                            ret.Append(itemVendaSimulado.ItemVenda.Quantidade.ToString("0.000").Replace(",", "").PadLeft(8, '0'));
                            ret.Append(itemVendaSimulado.ItemVenda.ValorTotal.ToString("0.00").Replace(",", "").PadLeft(12, '0'));
                            break;
                    }
                    
                }
            }
            return ret.ToString();
        }

        /// <summary>
        /// Returns the fleet product mapped to the item for the given card, or null when the item
        /// has no lookup key or no mapping row matches.
        /// </summary>
        private static ProdutoFrotaTEF obterProdutoFrotaTEF(CartaoFrota cartaoFrota, ItemVenda itemVenda)
        {
            var ret = default(ProdutoFrotaTEF);
            int codigoFrota = 0;
            // Translates the card into the network code matched against
            // ProdutoFrotaTEF.CodigoRede; cards not listed use 0.
            switch (cartaoFrota)
            {
                case CartaoFrota.VortxFrota:
                    codigoFrota = 92;
                    break;
                case CartaoFrota.CarvalimaFrota:
                    codigoFrota = 65;
                    break;
                case CartaoFrota.CaboFrioFrota:
                    codigoFrota = 142;
                    break;
                case CartaoFrota.JB3Frota:
                    codigoFrota = 137;
                    break;
                case CartaoFrota.FronteiraFrota:
                    codigoFrota = 79;
                    break;
                case CartaoFrota.MoovOnline:
                    codigoFrota = 97;
                    break;
                default:
                    codigoFrota = 0;
                    break;
            }

            // The alias joins the fleet product so its CodigoRede can be filtered on; the item's
            // own key is added below.
            var crit = Sistema.Sessao.CreateCriteria<ProdutoFrotaTEFMapeamento>()
                                                 .CreateAlias("ProdutoFrotaTEF", "ProdutoFrotaTEF", NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                                                 .Add(Restrictions.Eq("ProdutoFrotaTEF.CodigoRede", codigoFrota));

            // Products match on their level-1 product id and services on their service id. Any
            // other item is looked up as fuel by its ANP code parsed to Int64. A fuel item without
            // an ANP code skips the query and yields null.
            if (itemVenda.TipoEntidade == TiposEntidadeItemVenda.Produto)
            {
                crit.Add(Restrictions.Eq("ProdutoNivel1.Id", itemVenda.Produto.ProdutoNivel1.Id));
            }
            else if (itemVenda.TipoEntidade == TiposEntidadeItemVenda.Servico)
            {
                crit.Add(Restrictions.Eq("Servico.Id", itemVenda.Servico.Id));
            }
            else if (!Util.IsNullOrEmpty(itemVenda.Combustivel.CodigoANP))
            {
                crit.Add(Restrictions.Eq("CodigoANP", Util.ToInt64(itemVenda.Combustivel.CodigoANP)));
            }
            else
            {
                crit = null;
            }

            if (crit != null)
            {
                // When several rows match, the first row the query returns is used.
                var listaMapeamento = crit.List<ProdutoFrotaTEFMapeamento>();
                if (!Util.IsNullOrEmpty(listaMapeamento))
                {
                    ret = listaMapeamento.First().ProdutoFrotaTEF;
                }
            }

            return ret;
        }

        /// <summary>
        /// Rewrites RelacaoCartoes.txt section by section. Each section keeps its original lines,
        /// followed by lines converted to D-TEF card codes.
        /// </summary>
        private static void verificarMigracaoRelacaoCartoesTXT()
        {
            // Runs only while D-TEF is initialized and the flag is not "1". The flag is set at the
            // end whether or not the file existed or was rewritten.
            if (Sistema.DTEFInicializado && Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.MigracaoCartao_TXTParaRegistro) != "1")
            {
                var nomeArquivoTxt = System.IO.Path.Combine(Util.PastaExecutavel, "RelacaoCartoes.txt");

                if (System.IO.File.Exists(nomeArquivoTxt))
                {
                    var linhasArquivoTxt = System.IO.File.ReadAllLines(nomeArquivoTxt, Encoding.UTF7);

                    // A first line equal to the marker means the file was converted earlier, so it
                    // is left as is. Both sides have accents removed and are trimmed before
                    // comparing.
                    if (!Util.IsNullOrEmpty(linhasArquivoTxt) && Util.RemoverAcentos(linhasArquivoTxt[0]).Trim() != Util.RemoverAcentos(";Arquivo adaptado automaticamente na migração para o D-TEF").Trim())
                    {
                        // The backup overwrites any earlier backup before the original file is
                        // replaced.
                        System.IO.File.Copy(nomeArquivoTxt, System.IO.Path.Combine(Util.PastaExecutavel, "RelacaoCartoes_Anterior.txt"), true);

                        var listaItens = criarListaMigracaoConfiguracoesRelacaoCartoesTXT();

                        var linhasPreExistentesSecaoAtual = new List<string>();
                        var linhasNovasSecaoAtual = new List<string>();
                        var linhasNovoArq = new List<string>();

                        // This marker line is what the first-line check above finds on later runs.
                        linhasNovoArq.Add(Util.RemoverAcentos(";Arquivo adaptado automaticamente na migração para o D-TEF").Trim());

                        foreach (var linhaArq in linhasArquivoTxt)
                        {
                            // Blank lines of the original are not carried into the new file.
                            if (!Util.IsNullOrTrimEmpty(linhaArq))
                            {
                                // A header flushes the previous section's collected lines, then
                                // writes two blank lines and the header itself. Lines before the
                                // first header are flushed here as well.
                                if (linhaArq.StartsWith("[") && linhaArq.EndsWith("]"))
                                {
                                    // é uma nova seção do arquivo
                                    incluirLinhasConvertidasRelacaoCartoesTXT(ref linhasPreExistentesSecaoAtual, ref linhasNovasSecaoAtual, ref linhasNovoArq);
                                    linhasNovoArq.Add(String.Empty);
                                    linhasNovoArq.Add(String.Empty);
                                    linhasNovoArq.Add(Util.RemoverAcentos(linhaArq).Trim());
                                }
                                else
                                {
                                    // Every non-header line, comment lines included, is kept for
                                    // the section's pre-existing block.
                                    linhasPreExistentesSecaoAtual.Add(Util.RemoverAcentos(linhaArq).Trim());

                                    if (!linhaArq.TrimStart().StartsWith(";"))
                                    {
                                        var parteLinhaAntesComentario = linhaArq;
                                        var parteLinhaComentario = default(string);

                                        // Everything from the first ';' onward is the line's
                                        // comment, and it is carried into the converted line.
                                        var indiceInicioComentario = linhaArq.IndexOf(';');
                                        if (indiceInicioComentario > -1)
                                        {
                                            parteLinhaComentario = linhaArq.Substring(indiceInicioComentario);
                                            parteLinhaAntesComentario = linhaArq.Substring(0, indiceInicioComentario).Trim();
                                        }

                                        // Name and setting may be separated by '=' or ':'. A line
                                        // with no separator, or with more than one, is not
                                        // converted.
                                        var partesLinha = parteLinhaAntesComentario.Split('=', ':');

                                        if (partesLinha.Length == 2)
                                        {
                                            var nomeCartao = partesLinha[0].Trim().ToUpper();
                                            var configOutroTEF = partesLinha[1].Trim();

                                            if (!Util.IsNullOrTrimEmpty(nomeCartao))
                                            {
                                                // Looks up the uppercased name among the names
                                                // configured for the other TEF.
                                                var mapeamentoMigracao = listaItens.FirstOrDefault(i => i.NomesCartaoConfiguradoParaOutroTEF.Any(n => n.ToUpper() == nomeCartao));

                                                if (mapeamentoMigracao == null)
                                                {
                                                    // Fallbacks when no name matches: a "NAME|SITEFNAME"
                                                    // key retries with the part after the first '|'. A
                                                    // key containing "[n]" uses n as a multi-brand SiTef
                                                    // code, but only when n parses to a number above
                                                    // zero.
                                                    if (nomeCartao.Contains('|'))
                                                    {
                                                        // Pode ser do formato NOMEEXIBICAO|NOMECARTAOSITEF
                                                        nomeCartao = nomeCartao.Split('|')[1];
                                                        if (!Util.IsNullOrTrimEmpty(nomeCartao))
                                                        {
                                                            mapeamentoMigracao = listaItens.FirstOrDefault(i => i.NomesCartaoConfiguradoParaOutroTEF.Any(n => n.ToUpper() == nomeCartao));
                                                        }
                                                    }
                                                    else if (nomeCartao.Contains('[') && nomeCartao.Contains(']'))
                                                    {
                                                        // Pode ser do formado [NUM]
                                                        var indiceAbrir = nomeCartao.IndexOf('[');
                                                        var indiceFechar = nomeCartao.IndexOf(']');
                                                        if (indiceFechar > indiceAbrir)
                                                        {
                                                            nomeCartao = nomeCartao.Substring(indiceAbrir + 1, indiceFechar - indiceAbrir - 1);
                                                            if (Util.ToInt32(nomeCartao) > 0)
                                                            {
                                                                mapeamentoMigracao = listaItens.FirstOrDefault(i => i.CodigosCartaoParaSiTefMultiBandeira != null && i.CodigosCartaoParaSiTefMultiBandeira.Any(n => n == Util.ToInt32(nomeCartao)));
                                                            }
                                                        }
                                                    }
                                                }

                                                if (mapeamentoMigracao != null)
                                                {
                                                    // Example: the line "VISA = 5 ;credit", whose entry
                                                    // has D-TEF codes 3 and 4 and description Visa,
                                                    // becomes "3,4 = 5 ;Visa ;credit", with accents
                                                    // removed and ends trimmed.
                                                    var linhaMigrada = Util.RemoverAcentos(string.Format("{0} = {1} ;{2} {3}",
                                                        string.Join(",", mapeamentoMigracao.CodigosCartaoParaDTEF),
                                                        configOutroTEF,
                                                        mapeamentoMigracao.DescricaoCartao,
                                                        parteLinhaComentario)).Trim();

                                                    // Identical converted lines within one section are
                                                    // written only once.
                                                    if (!linhasNovasSecaoAtual.Contains(linhaMigrada))
                                                    {
                                                        linhasNovasSecaoAtual.Add(linhaMigrada);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Flushes the last section, or the whole file when it has no headers.
                        incluirLinhasConvertidasRelacaoCartoesTXT(ref linhasPreExistentesSecaoAtual, ref linhasNovasSecaoAtual, ref linhasNovoArq);

                        // The original file is overwritten using the Windows-1252 encoding.
                        System.IO.File.WriteAllLines(nomeArquivoTxt, linhasNovoArq, Encoding.GetEncoding(1252));
                    }
                }

                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.MigracaoCartao_TXTParaRegistro, "1", true);
            }
        }

        /// <summary>
        /// Appends the section's pre-existing lines and then its converted lines, each group after
        /// a blank line and its own comment heading. Both lists are then cleared for the next
        /// section, and an empty list adds nothing.
        /// </summary>
        private static void incluirLinhasConvertidasRelacaoCartoesTXT(ref List<string> linhasPreExistentesSecaoAtual, ref List<string> linhasNovasSecaoAtual, ref List<string> linhasNovoArq)
        {
            if (!Util.IsNullOrEmpty(linhasPreExistentesSecaoAtual))
            {
                linhasNovoArq.Add(string.Empty);
                linhasNovoArq.Add(Util.RemoverAcentos(";Conteúdo pré-existente:").Trim());
                linhasNovoArq.AddRange(linhasPreExistentesSecaoAtual);
                linhasPreExistentesSecaoAtual.Clear();
            }
            if (!Util.IsNullOrEmpty(linhasNovasSecaoAtual))
            {
                linhasNovoArq.Add(string.Empty);
                linhasNovoArq.Add(Util.RemoverAcentos(";Conteúdo adaptado para D-TEF:").Trim());
                linhasNovoArq.AddRange(linhasNovasSecaoAtual);
                linhasNovasSecaoAtual.Clear();
            }
        }

        #endregion
    }
}
