/*
 * Prints card receipts and manages card-payment clients and dial-up managers for the checkout.
 * imprimirComprovantesAuttar turns each transaction's two receipt copies into lines, adding blank
 * spacing and, when configured, a paper cut between the copies. It then either sends the whole
 * text to the non-fiscal print queue or streams it to the fiscal printer in three-line blocks, and
 * on failure it restarts the set as a management report. The initialization methods start the
 * dedicated clients, while VerificarAtivacaoGerenciador and InicializarGerenciador launch dial-up
 * managers and poll them until they respond. The dial-up printing and cancellation paths share
 * gerenciadoresTEFDiscadoInicializados and the keyboard/mouse lock in Sistema, and they always
 * unlock input once printing ends.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.TEFDedicado;
using Melnorel.RenlaZa.TEFDiscado;
using NHibernate;
using NHibernate.Criterion;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
    public partial class TEF
    {
        #region Methods

        #region Métodos de impressão de comprovantes e inicialização do TEF

        /// <summary>
        /// Imprime os comprovantes das transações Auttar contidas no conjunto informado
        /// </summary>
        /// <param name="conjuntoTransacoesAuttar">Conjunto de transações Auttar a serem impressas</param>
        /// <param name="relatorioGerencial">True se desejar que os comprovantes sejam impressos como relatório gerencial; False, caso contrário</param>
        /// <returns>True caso a impressão tenha sido bem sucedida; False caso contrário.</returns>
        private static bool imprimirComprovantesAuttar(ConjuntoTransacoesAuttar conjuntoTransacoesAuttar, bool relatorioGerencial)
        {
            // With no printer connected there is nothing to print, so the method reports success
            // and leaves ControleECF.ImprimindoTEF untouched.
            if (!Sistema.ExisteImpressoraConectada)
                return true;

            // The profile number is cast straight to TiposCorteGuilhotina and chooses between no
            // cut (blank lines only), a partial cut or a total cut between the two copies.
            int modoTicotador = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TPP_IMPEX_MODO_TICOTADOR));
            TiposCorteGuilhotina tipoCorteGuilhotina = (TiposCorteGuilhotina)modoTicotador;

            // The adjustment moves the cut point: EsquerdaMuito gives posCorte 0, EsquerdaPouco 2,
            // EsquerdaMedio 3, and any other value keeps the default 1 set per copy below.
            int tipoAjustePosicaoTicotador = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TPP_IMPEX_TIPO_AJUSTE_CORTE));
            TiposAjustePosicaoCorteGuilhotina tipoAjustePosicaoCorteGuilhotina = (TiposAjustePosicaoCorteGuilhotina)tipoAjustePosicaoTicotador;

            // Set before either print path and cleared before both returns, so other code can tell
            // that a card receipt is being printed.
            ControleECF.ImprimindoTEF = true;

            // In the queue path each transaction's copies are joined into one text and sent in a
            // single call, with cuts written as tags inside the text rather than as separate
            // printer commands.
            if (ComunicacaoImpressoraNaoFiscal.UsarFilaImpressaoDocumentos)
            {
                bool houveErroImpressao = false;
                string texto = string.Empty;

                foreach (TransacaoAuttar transacaoAuttar in conjuntoTransacoesAuttar.Transacoes)
                {
                    // A transaction with neither copy is skipped and produces no print call.
                    if (Util.IsNullOrTrimEmpty(transacaoAuttar.ComprovanteVia1) && Util.IsNullOrTrimEmpty(transacaoAuttar.ComprovanteVia2))
                        continue;

                    // texto is reset per transaction but not per copy, so copy 1 and copy 2 go out
                    // together in the same call.
                    texto = string.Empty;

                    // The withdrawal is folded into Valor so the printed amount covers purchase
                    // plus cash; e.g. 50.00 with a 20.00 withdrawal becomes 70.00, rounded to two
                    // places.
                    if (transacaoAuttar.ValorSaque > 0d)
                        transacaoAuttar.Valor = Math.Round(transacaoAuttar.Valor + transacaoAuttar.ValorSaque, 2);

                    for (int via = 1; via <= 2; via++)
                    {
                        string comprovante = null;
                        if (via == 1)
                            comprovante = transacaoAuttar.ComprovanteVia1;
                        else if (via == 2)
                            comprovante = transacaoAuttar.ComprovanteVia2;

                        if (Util.IsNullOrTrimEmpty(comprovante))
                            continue;

                        bool acionarCorte = false;
                        int posCorte = 1;

                        #region Ajusta o espaçamento antes da via

                        // Only the second copy gets leading spacing; the first copy starts at
                        // once.
                        List<string> linhas = new List<string>();
                        if (via > 1)
                        {
                            // With no cutter, six blank lines separate the copies so they can be
                            // torn apart by hand.
                            if (tipoCorteGuilhotina == TiposCorteGuilhotina.Nenhum)
                            {
                                for (int k = 1; k <= 6; k++)
                                {
                                    linhas.Add(" ");
                                }
                            }
                            else
                            {
                                // With a cutter only five blank lines are added, and the cut lands
                                // inside or just after them according to posCorte.
                                acionarCorte = true;

                                if (tipoAjustePosicaoCorteGuilhotina == TiposAjustePosicaoCorteGuilhotina.EsquerdaMuito)
                                {
                                    posCorte = 0;
                                }
                                else if (tipoAjustePosicaoCorteGuilhotina == TiposAjustePosicaoCorteGuilhotina.EsquerdaPouco)
                                {
                                    posCorte = 2;
                                }
                                else if (tipoAjustePosicaoCorteGuilhotina == TiposAjustePosicaoCorteGuilhotina.EsquerdaMedio)
                                {
                                    posCorte = 3;
                                }

                                for (int k = 1; k <= 5; k++)
                                {
                                    linhas.Add(" ");
                                }
                            }
                        }

                        #endregion

                        // CRLF is turned into LF before splitting, so both line-ending styles
                        // yield one entry per line with no stray carriage return.
                        comprovante = comprovante.Replace("\r\n", "\n");
                        linhas.AddRange(comprovante.Split('\n'));
                        var linhasVia = linhas.ToArray();

                        #region Insere o corte da guilhotina

                        if (acionarCorte)
                        {
                            for (int i = 1; i <= linhasVia.Length; i++)
                            {
                                if (i > 1)
                                {
                                    // The CRLF goes before every line except the first, so a cut
                                    // tag always ends the line it follows.
                                    texto += "\r\n";
                                }

                                texto += linhasVia[i - 1];

                                if (acionarCorte && i >= 3 * (posCorte + 1))
                                {
                                    if (tipoCorteGuilhotina == TiposCorteGuilhotina.Parcial)
                                    {
                                        texto += Util.TagAcionarGuilhotinaCorteParcial;
                                    }
                                    else if (tipoCorteGuilhotina == TiposCorteGuilhotina.Total)
                                    {
                                        texto += Util.TagAcionarGuilhotinaCorteTotal;
                                    }
                                    // Clearing the flag limits each copy to a single cut.
                                    acionarCorte = false;
                                }
                            }
                        }
                        else
                            texto += string.Join("\r\n", linhasVia);

                        #endregion
                    }

                    if (texto.Length > 0)
                    {
                        // The combined text is sent with the card payment description and the
                        // possibly withdrawal-adjusted Valor.
                        if (!ComunicacaoImpressoraNaoFiscal.ImprimirComprovanteCreditoDebito(CacheDados.DescricaoFormaPgtoCartaoECF,
                                                                         transacaoAuttar.Valor,
                                                                         texto,
                                                                         true))
                        {
                            // The first failed send stops the loop; later transactions are not
                            // printed and the method returns false without asking to retry.
                            houveErroImpressao = true;
                            break;
                        }
                    }
                }

                ControleECF.ImprimindoTEF = false;
                return !houveErroImpressao;
            }
            else
            {
                // In the fiscal path the copies go either into one management report that holds
                // every transaction, or into one credit/debit voucher per transaction; a failure
                // can restart the whole set.
                bool repetirImpressao = false;
                bool houveErroImpressao = false;
                bool houveErroAberturaComprovante = false;
                // These two flags record which fiscal document is still open, so a retry can close
                // it before starting over.
                bool relatorioPrepostoAberto = false;
                bool comprovanteCreditoDebitoAberto = false;
                bool retorno = false;
                HashSet<TransacaoAuttar> transacoesComSaqueSomado = new HashSet<TransacaoAuttar>();

                do
                {
                    // Error flags are reset on each pass; the open-document flags are not, because
                    // they describe printer state left behind by the failed pass.
                    repetirImpressao = false;
                    houveErroImpressao = false;
                    houveErroAberturaComprovante = false;

                    // On a retry the document left open is closed first; the report is checked
                    // before the voucher, so at most one of them is closed per pass.
                    if (relatorioPrepostoAberto)
                    {
                        retorno = ComunicacaoECF.FecharRelatorioGerencial();
                        if (retorno)
                            relatorioPrepostoAberto = false;
                    }
                    else if (comprovanteCreditoDebitoAberto)
                    {
                        retorno = ComunicacaoECF.FecharComprovanteCreditoDebito();
                        if (retorno)
                            comprovanteCreditoDebitoAberto = false;
                    }

                    // In report mode, set initially or forced by a retry, a single report titled
                    // "TEF" is opened up front; failing to open it counts as a print error and
                    // skips all printing for this pass.
                    if (relatorioGerencial)
                    {
                        retorno = ComunicacaoECF.AbrirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialTEF, "TEF");
                        if (retorno)
                        {
                            relatorioPrepostoAberto = true;
                        }
                        else
                            houveErroImpressao = true;
                    }

                    if (!houveErroImpressao)
                    {
                        // Counts every transaction reached, including those later skipped for
                        // having no copies; it is used to add spacing before copy 1 of the second
                        // and later transactions in a shared report.
                        int qtdTransacoesImpressas = 0;
                        foreach (TransacaoAuttar transacaoAuttar in conjuntoTransacoesAuttar.Transacoes)
                        {
                            qtdTransacoesImpressas++;

                            if (Util.IsNullOrTrimEmpty(transacaoAuttar.ComprovanteVia1) && Util.IsNullOrTrimEmpty(transacaoAuttar.ComprovanteVia2))
                                continue;

                            // In voucher mode the summed amount also becomes the voucher value
                            // passed when the voucher is opened.
                            if (transacaoAuttar.ValorSaque > 0d && transacoesComSaqueSomado.Add(transacaoAuttar))
                                transacaoAuttar.Valor = Math.Round(transacaoAuttar.Valor + transacaoAuttar.ValorSaque, 2);

                            if (!relatorioGerencial)
                            {
                                // Each transaction opens its own voucher, tied to the operation
                                // identifier and its Valor.
                                retorno = ComunicacaoECF.AbrirComprovanteCreditoDebito(new AberturaComprovanteCreditoDebito() { Coo = conjuntoTransacoesAuttar.IdentificacaoOperacao, DescricaoFormaPagamento = CacheDados.DescricaoFormaPgtoCartaoECF, Valor = transacaoAuttar.Valor }, false);
                                if (retorno)
                                    comprovanteCreditoDebitoAberto = true;
                                else
                                {
                                    // An opening failure is kept apart from a print error: it ends
                                    // this pass and triggers an automatic retry as a management
                                    // report, without asking the operator.
                                    houveErroAberturaComprovante = true;
                                    break;
                                }
                            }

                            #region Formata texto

                            // Copy 1 and then copy 2 are printed into the document that is
                            // currently open.
                            for (int i = 1; i <= 2; i++)
                            {
                                string comprovante = null;
                                bool acionarCorte = false;
                                int posCorte = 1;

                                #region Ajusta o espaçamento antes da via

                                List<string> linhas = new List<string>();
                                // Spacing goes before copy 2, and also before copy 1 when several
                                // transactions share one report, so consecutive receipts are
                                // separated the same way as copies.
                                if (i > 1 || (relatorioGerencial && qtdTransacoesImpressas > 1))
                                {
                                    if (tipoCorteGuilhotina == TiposCorteGuilhotina.Nenhum)
                                    {
                                        for (int k = 1; k <= 6; k++)
                                        {
                                            linhas.Add(" ");
                                        }
                                    }
                                    else
                                    {
                                        acionarCorte = true;

                                        if (tipoAjustePosicaoCorteGuilhotina == TiposAjustePosicaoCorteGuilhotina.EsquerdaMuito)
                                        {
                                            posCorte = 0;
                                        }
                                        else if (tipoAjustePosicaoCorteGuilhotina == TiposAjustePosicaoCorteGuilhotina.EsquerdaPouco)
                                        {
                                            posCorte = 2;
                                        }
                                        else if (tipoAjustePosicaoCorteGuilhotina == TiposAjustePosicaoCorteGuilhotina.EsquerdaMedio)
                                        {
                                            posCorte = 3;
                                        }

                                        for (int k = 1; k <= 5; k++)
                                        {
                                            linhas.Add(" ");
                                        }
                                    }
                                }

                                #endregion

                                if (i == 1)
                                    comprovante = transacaoAuttar.ComprovanteVia1;
                                else if (i == 2)
                                    comprovante = transacaoAuttar.ComprovanteVia2;

                                // Checked after the spacing list is built, so an empty copy adds
                                // nothing to the printout, not even its blank lines.
                                if (Util.IsNullOrTrimEmpty(comprovante))
                                    continue;
                                // Uses the same line-ending normalization as the queue path.
                                linhas.AddRange(comprovante.Replace("\r\n", "\n").Split('\n'));
                                var linhasVia = linhas.ToArray();

                                string texto = string.Empty;

                                #region Imprime a via em blocos de 3 linhas
                                int cpCount = 0;
                                for (int j = 1; j <= linhasVia.Length; j++)
                                {
                                    if (j > 1)
                                    {
                                        texto += "\r\n";
                                    }

                                    texto += linhasVia[j - 1];

                                    if (j % 3 == 0)
                                    {
                                        cpCount++;
                                        if (relatorioGerencial)
                                            retorno = ComunicacaoECF.ImprimirTextoEmRelatorioGerencial(texto);
                                        else
                                            retorno = ComunicacaoECF.ImprimirTextoEmComprovanteCreditoDebito(texto);

                                        if (!retorno)
                                        {
                                            houveErroImpressao = true;
                                            break;
                                        }

                                        // The cut is a separate printer command issued after the
                                        // block is printed; the first argument asks for a total
                                        // cut when TiposCorteGuilhotina.Total is configured and a
                                        // partial cut otherwise.
                                        if (acionarCorte && cpCount > posCorte)
                                        {
                                            ComunicacaoECF.AcionarGuilhotina(tipoCorteGuilhotina == TiposCorteGuilhotina.Total, false);
                                            acionarCorte = false;
                                        }
                                        // The next block starts empty, so it begins with the CRLF
                                        // added before its first line.
                                        texto = string.Empty;
                                    }
                                }
                                // Carries a block failure out of the copy loop; the transaction
                                // loop checks the same flag right after.
                                if (houveErroImpressao)
                                {
                                    break;
                                }
                                // Flushes the last one or two lines when the copy length is not a
                                // multiple of three.
                                if (texto.Length > 0)
                                {
                                    if (relatorioGerencial)
                                        retorno = ComunicacaoECF.ImprimirTextoEmRelatorioGerencial(texto);
                                    else
                                        retorno = ComunicacaoECF.ImprimirTextoEmComprovanteCreditoDebito(texto);

                                    if (!retorno)
                                    {
                                        houveErroImpressao = true;
                                        break;
                                    }
                                }
                                #endregion
                            }

                            #endregion

                            if (houveErroImpressao)
                            {
                                break;
                            }

                            #region Finaliza abertura de CDC

                            // Each voucher is closed right after its copies so the next
                            // transaction can open its own; a close failure leaves
                            // comprovanteCreditoDebitoAberto true for the retry to close.
                            if (!relatorioGerencial)
                            {
                                retorno = ComunicacaoECF.FecharComprovanteCreditoDebito();
                                if (retorno)
                                    comprovanteCreditoDebitoAberto = false;
                                else
                                {
                                    houveErroImpressao = true;
                                    break;
                                }
                            }

                            #endregion
                        }

                        // A failed voucher opening switches the retry to report mode, which opens
                        // no further vouchers.
                        if (houveErroAberturaComprovante)
                        {
                            repetirImpressao = true;
                            relatorioGerencial = true;
                        }
                        else
                        {
                            // In report mode the report is closed once, after all transactions; a
                            // close failure leaves relatorioPrepostoAberto true for the next pass.
                            if (relatorioGerencial)
                            {
                                retorno = ComunicacaoECF.FecharRelatorioGerencial();
                                if (retorno)
                                    relatorioPrepostoAberto = false;
                                else
                                    houveErroImpressao = true;
                            }
                        }
                    }

                    // Any print error asks the operator whether to retry. A yes restarts the whole
                    // set as a management report, and a no leaves houveErroImpressao true so the
                    // method returns false. Both answers are logged with the message text.
                    if (houveErroImpressao)
                    {
                        string mensagem = "Houve um problema na impressão do comprovante TEF. Verifique se a impressora " +
                            "está ligada, com papel, e com os cabos conectados corretamente.\r\n\r\nDeseja tentar novamente?";
                        if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagem, TiposMensagem.Atencao))
                        {
                            Util.GerarLog(TiposLog.Erro, "ERRO na impressão do comprovante TEF. Apresentou mensagem: " + mensagem + " - Usuário respondeu SIM");
                            repetirImpressao = true;
                            relatorioGerencial = true;
                        }
                        else
                            Util.GerarLog(TiposLog.Erro, "ERRO na impressão do comprovante TEF. Apresentou mensagem: " + mensagem + " - Usuário respondeu NÃO");
                    }
                } while (repetirImpressao);

                ControleECF.ImprimindoTEF = false;
                return !houveErroImpressao;
            }
        }

        /// <summary>
        /// Imprime os comprovantes das transações CliSiTef contidas no conjunto informado
        /// </summary>
        /// <param name="conjuntoTransacoesCliSiTef">Conjunto de transações CliSiTef a serem impressas</param>
        /// <param name="relatorioGerencial">True se desejar que os comprovantes sejam impressos como relatório gerencial; False, caso contrário</param>
        /// <returns>True caso a impressão tenha sido bem sucedida; False caso contrário.</returns>
        private static bool imprimirComprovantesCliSiTef(ConjuntoTransacoesCliSiTef conjuntoTransacoesCliSiTef, bool relatorioGerencial)
        {
            // With no printer connected there is nothing to print, so the method reports success
            // and leaves ControleECF.ImprimindoTEF untouched.
            if (!Sistema.ExisteImpressoraConectada)
                return true;

            // The profile number is cast straight to TiposCorteGuilhotina and chooses between no
            // cut (blank lines only), a partial cut or a total cut between the two copies.
            int modoTicotador = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TPP_IMPEX_MODO_TICOTADOR));
            TiposCorteGuilhotina tipoCorteGuilhotina = (TiposCorteGuilhotina)modoTicotador;

            // The adjustment moves the cut point: EsquerdaMuito gives posCorte 0, EsquerdaPouco 2,
            // EsquerdaMedio 3, and any other value keeps the default 1 set per copy below.
            int tipoAjustePosicaoTicotador = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TPP_IMPEX_TIPO_AJUSTE_CORTE));
            TiposAjustePosicaoCorteGuilhotina tipoAjustePosicaoCorteGuilhotina = (TiposAjustePosicaoCorteGuilhotina)tipoAjustePosicaoTicotador;

            // Set before either print path and cleared before both returns, so other code can tell
            // that a card receipt is being printed.
            ControleECF.ImprimindoTEF = true;

            // In the queue path each transaction's copies are joined into one text and sent in a
            // single call, with cuts written as tags inside the text rather than as separate
            // printer commands.
            if (ComunicacaoImpressoraNaoFiscal.UsarFilaImpressaoDocumentos)
            {
                bool houveErroImpressao = false;
                string texto = string.Empty;

                foreach (TransacaoCliSiTef transacaoCliSiTef in conjuntoTransacoesCliSiTef.Transacoes)
                {
                    // A transaction with neither copy is skipped and produces no print call.
                    if (Util.IsNullOrTrimEmpty(transacaoCliSiTef.ComprovanteVia1) && Util.IsNullOrTrimEmpty(transacaoCliSiTef.ComprovanteVia2))
                        continue;

                    // texto is reset per transaction but not per copy, so copy 1 and copy 2 go out
                    // together in the same call.
                    texto = string.Empty;

                    // The withdrawal is folded into Valor so the printed amount covers purchase
                    // plus cash; e.g. 50.00 with a 20.00 withdrawal becomes 70.00, rounded to two
                    // places.
                    if (transacaoCliSiTef.ValorSaque > 0d)
                        transacaoCliSiTef.Valor = Math.Round(transacaoCliSiTef.Valor + transacaoCliSiTef.ValorSaque, 2);

                    for (int via = 1; via <= 2; via++)
                    {
                        string comprovante = null;
                        if (via == 1)
                            comprovante = transacaoCliSiTef.ComprovanteVia1;
                        else if (via == 2)
                            comprovante = transacaoCliSiTef.ComprovanteVia2;

                        if (Util.IsNullOrTrimEmpty(comprovante))
                            continue;

                        bool acionarCorte = false;
                        int posCorte = 1;

                        #region Ajusta o espaçamento antes da via

                        // Only the second copy gets leading spacing; the first copy starts at
                        // once.
                        List<string> linhas = new List<string>();
                        if (via > 1)
                        {
                            // With no cutter, six blank lines separate the copies so they can be
                            // torn apart by hand.
                            if (tipoCorteGuilhotina == TiposCorteGuilhotina.Nenhum)
                            {
                                for (int k = 1; k <= 6; k++)
                                {
                                    linhas.Add(" ");
                                }
                            }
                            else
                            {
                                // With a cutter only five blank lines are added, and the cut lands
                                // inside or just after them according to posCorte.
                                acionarCorte = true;

                                if (tipoAjustePosicaoCorteGuilhotina == TiposAjustePosicaoCorteGuilhotina.EsquerdaMuito)
                                {
                                    posCorte = 0;
                                }
                                else if (tipoAjustePosicaoCorteGuilhotina == TiposAjustePosicaoCorteGuilhotina.EsquerdaPouco)
                                {
                                    posCorte = 2;
                                }
                                else if (tipoAjustePosicaoCorteGuilhotina == TiposAjustePosicaoCorteGuilhotina.EsquerdaMedio)
                                {
                                    posCorte = 3;
                                }

                                for (int k = 1; k <= 5; k++)
                                {
                                    linhas.Add(" ");
                                }
                            }
                        }

                        #endregion

                        // CRLF is turned into LF before splitting, so both line-ending styles
                        // yield one entry per line with no stray carriage return.
                        comprovante = comprovante.Replace("\r\n", "\n");
                        linhas.AddRange(comprovante.Split('\n'));
                        var linhasVia = linhas.ToArray();

                        #region Insere o corte da guilhotina

                        if (acionarCorte)
                        {
                            for (int i = 1; i <= linhasVia.Length; i++)
                            {
                                if (i > 1)
                                {
                                    // The CRLF goes before every line except the first, so a cut
                                    // tag always ends the line it follows.
                                    texto += "\r\n";
                                }

                                texto += linhasVia[i - 1];

                                if (acionarCorte && i >= 3 * (posCorte + 1))
                                {
                                    if (tipoCorteGuilhotina == TiposCorteGuilhotina.Parcial)
                                    {
                                        texto += Util.TagAcionarGuilhotinaCorteParcial;
                                    }
                                    else if (tipoCorteGuilhotina == TiposCorteGuilhotina.Total)
                                    {
                                        texto += Util.TagAcionarGuilhotinaCorteTotal;
                                    }
                                    // Clearing the flag limits each copy to a single cut.
                                    acionarCorte = false;
                                }
                            }
                        }
                        else
                            texto += string.Join("\r\n", linhasVia);

                        #endregion
                    }

                    if (texto.Length > 0)
                    {
                        // The combined text is sent with the card payment description and the
                        // possibly withdrawal-adjusted Valor.
                        if (!ComunicacaoImpressoraNaoFiscal.ImprimirComprovanteCreditoDebito(CacheDados.DescricaoFormaPgtoCartaoECF,
                                                                         transacaoCliSiTef.Valor,
                                                                         texto,
                                                                         true))
                        {
                            // The first failed send stops the loop; later transactions are not
                            // printed and the method returns false without asking to retry.
                            houveErroImpressao = true;
                            break;
                        }
                    }
                }

                ControleECF.ImprimindoTEF = false;
                return !houveErroImpressao;
            }
            else
            {
                // In the fiscal path the copies go either into one management report that holds
                // every transaction, or into one credit/debit voucher per transaction; a failure
                // can restart the whole set.
                bool repetirImpressao = false;
                bool houveErroImpressao = false;
                bool houveErroAberturaComprovante = false;
                // These two flags record which fiscal document is still open, so a retry can close
                // it before starting over.
                bool relatorioPrepostoAberto = false;
                bool comprovanteCreditoDebitoAberto = false;
                bool retorno = false;
                HashSet<TransacaoCliSiTef> transacoesComSaqueSomado = new HashSet<TransacaoCliSiTef>();

                do
                {
                    // Error flags are reset on each pass; the open-document flags are not, because
                    // they describe printer state left behind by the failed pass.
                    repetirImpressao = false;
                    houveErroImpressao = false;
                    houveErroAberturaComprovante = false;

                    // On a retry the document left open is closed first; the report is checked
                    // before the voucher, so at most one of them is closed per pass.
                    if (relatorioPrepostoAberto)
                    {
                        retorno = ComunicacaoECF.FecharRelatorioGerencial();
                        if (retorno)
                            relatorioPrepostoAberto = false;
                    }
                    else if (comprovanteCreditoDebitoAberto)
                    {
                        retorno = ComunicacaoECF.FecharComprovanteCreditoDebito();
                        if (retorno)
                            comprovanteCreditoDebitoAberto = false;
                    }

                    // In report mode, set initially or forced by a retry, a single report titled
                    // "TEF" is opened up front; failing to open it counts as a print error and
                    // skips all printing for this pass.
                    if (relatorioGerencial)
                    {
                        retorno = ComunicacaoECF.AbrirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialTEF, "TEF");
                        if (retorno)
                        {
                            relatorioPrepostoAberto = true;
                        }
                        else
                            houveErroImpressao = true;
                    }

                    if (!houveErroImpressao)
                    {
                        // Counts every transaction reached, including those later skipped for
                        // having no copies; it is used to add spacing before copy 1 of the second
                        // and later transactions in a shared report.
                        int qtdTransacoesImpressas = 0;
                        foreach (TransacaoCliSiTef transacaoCliSiTef in conjuntoTransacoesCliSiTef.Transacoes)
                        {
                            qtdTransacoesImpressas++;

                            if (Util.IsNullOrTrimEmpty(transacaoCliSiTef.ComprovanteVia1) && Util.IsNullOrTrimEmpty(transacaoCliSiTef.ComprovanteVia2))
                                continue;

                            // In voucher mode the summed amount also becomes the voucher value
                            // passed when the voucher is opened.
                            if (transacaoCliSiTef.ValorSaque > 0d && transacoesComSaqueSomado.Add(transacaoCliSiTef))
                                transacaoCliSiTef.Valor = Math.Round(transacaoCliSiTef.Valor + transacaoCliSiTef.ValorSaque, 2);

                            if (!relatorioGerencial)
                            {
                                // Each transaction opens its own voucher, tied to the operation
                                // identifier and its Valor.
                                retorno = ComunicacaoECF.AbrirComprovanteCreditoDebito(new AberturaComprovanteCreditoDebito() { Coo = conjuntoTransacoesCliSiTef.IdentificacaoOperacao, DescricaoFormaPagamento = CacheDados.DescricaoFormaPgtoCartaoECF, Valor = transacaoCliSiTef.Valor }, false);
                                if (retorno)
                                    comprovanteCreditoDebitoAberto = true;
                                else
                                {
                                    // An opening failure is kept apart from a print error: it ends
                                    // this pass and triggers an automatic retry as a management
                                    // report, without asking the operator.
                                    houveErroAberturaComprovante = true;
                                    break;
                                }
                            }

                            #region Formata texto

                            // Copy 1 and then copy 2 are printed into the document that is
                            // currently open.
                            for (int i = 1; i <= 2; i++)
                            {
                                string comprovante = null;
                                bool acionarCorte = false;
                                int posCorte = 1;

                                #region Ajusta o espaçamento antes da via

                                List<string> linhas = new List<string>();
                                // Spacing goes before copy 2, and also before copy 1 when several
                                // transactions share one report, so consecutive receipts are
                                // separated the same way as copies.
                                if (i > 1 || (relatorioGerencial && qtdTransacoesImpressas > 1))
                                {
                                    if (tipoCorteGuilhotina == TiposCorteGuilhotina.Nenhum)
                                    {
                                        for (int k = 1; k <= 6; k++)
                                        {
                                            linhas.Add(" ");
                                        }
                                    }
                                    else
                                    {
                                        acionarCorte = true;

                                        if (tipoAjustePosicaoCorteGuilhotina == TiposAjustePosicaoCorteGuilhotina.EsquerdaMuito)
                                        {
                                            posCorte = 0;
                                        }
                                        else if (tipoAjustePosicaoCorteGuilhotina == TiposAjustePosicaoCorteGuilhotina.EsquerdaPouco)
                                        {
                                            posCorte = 2;
                                        }
                                        else if (tipoAjustePosicaoCorteGuilhotina == TiposAjustePosicaoCorteGuilhotina.EsquerdaMedio)
                                        {
                                            posCorte = 3;
                                        }

                                        for (int k = 1; k <= 5; k++)
                                        {
                                            linhas.Add(" ");
                                        }
                                    }
                                }

                                #endregion

                                if (i == 1)
                                    comprovante = transacaoCliSiTef.ComprovanteVia1;
                                else if (i == 2)
                                    comprovante = transacaoCliSiTef.ComprovanteVia2;

                                // Checked after the spacing list is built, so an empty copy adds
                                // nothing to the printout, not even its blank lines.
                                if (Util.IsNullOrTrimEmpty(comprovante))
                                    continue;
                                // Uses the same line-ending normalization as the queue path.
                                linhas.AddRange(comprovante.Replace("\r\n", "\n").Split('\n'));
                                var linhasVia = linhas.ToArray();

                                string texto = string.Empty;

                                #region Imprime a via em blocos de 3 linhas
                                int cpCount = 0;
                                for (int j = 1; j <= linhasVia.Length; j++)
                                {
                                    if (j > 1)
                                    {
                                        texto += "\r\n";
                                    }

                                    texto += linhasVia[j - 1];

                                    if (j % 3 == 0)
                                    {
                                        cpCount++;
                                        if (relatorioGerencial)
                                            retorno = ComunicacaoECF.ImprimirTextoEmRelatorioGerencial(texto);
                                        else
                                            retorno = ComunicacaoECF.ImprimirTextoEmComprovanteCreditoDebito(texto);

                                        if (!retorno)
                                        {
                                            houveErroImpressao = true;
                                            break;
                                        }

                                        // The cut is a separate printer command issued after the
                                        // block is printed; the first argument asks for a total
                                        // cut when TiposCorteGuilhotina.Total is configured and a
                                        // partial cut otherwise.
                                        if (acionarCorte && cpCount > posCorte)
                                        {
                                            ComunicacaoECF.AcionarGuilhotina(tipoCorteGuilhotina == TiposCorteGuilhotina.Total, false);
                                            acionarCorte = false;
                                        }
                                        // The next block starts empty, so it begins with the CRLF
                                        // added before its first line.
                                        texto = string.Empty;
                                    }
                                }
                                // Carries a block failure out of the copy loop; the transaction
                                // loop checks the same flag right after.
                                if (houveErroImpressao)
                                {
                                    break;
                                }
                                // Flushes the last one or two lines when the copy length is not a
                                // multiple of three.
                                if (texto.Length > 0)
                                {
                                    if (relatorioGerencial)
                                        retorno = ComunicacaoECF.ImprimirTextoEmRelatorioGerencial(texto);
                                    else
                                        retorno = ComunicacaoECF.ImprimirTextoEmComprovanteCreditoDebito(texto);

                                    if (!retorno)
                                    {
                                        houveErroImpressao = true;
                                        break;
                                    }
                                }
                                #endregion
                            }

                            #endregion

                            if (houveErroImpressao)
                            {
                                break;
                            }

                            #region Finaliza abertura de CDC

                            // Each voucher is closed right after its copies so the next
                            // transaction can open its own; a close failure leaves
                            // comprovanteCreditoDebitoAberto true for the retry to close.
                            if (!relatorioGerencial)
                            {
                                retorno = ComunicacaoECF.FecharComprovanteCreditoDebito();
                                if (retorno)
                                    comprovanteCreditoDebitoAberto = false;
                                else
                                {
                                    houveErroImpressao = true;
                                    break;
                                }
                            }

                            #endregion
                        }

                        // A failed voucher opening switches the retry to report mode, which opens
                        // no further vouchers.
                        if (houveErroAberturaComprovante)
                        {
                            repetirImpressao = true;
                            relatorioGerencial = true;
                        }
                        else
                        {
                            // In report mode the report is closed once, after all transactions; a
                            // close failure leaves relatorioPrepostoAberto true for the next pass.
                            if (relatorioGerencial)
                            {
                                retorno = ComunicacaoECF.FecharRelatorioGerencial();
                                if (retorno)
                                    relatorioPrepostoAberto = false;
                                else
                                    houveErroImpressao = true;
                            }
                        }
                    }

                    // Any print error asks the operator whether to retry. A yes restarts the whole
                    // set as a management report, and a no leaves houveErroImpressao true so the
                    // method returns false. Both answers are logged with the message text.
                    if (houveErroImpressao)
                    {
                        string mensagem = "Houve um problema na impressão do comprovante TEF. Verifique se a impressora " +
                            "está ligada, com papel, e com os cabos conectados corretamente.\r\n\r\nDeseja tentar novamente?";
                        if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagem, TiposMensagem.Atencao))
                        {
                            Util.GerarLog(TiposLog.Erro, "ERRO na impressão do comprovante TEF. Apresentou mensagem: " + mensagem + " - Usuário respondeu SIM");
                            repetirImpressao = true;
                            relatorioGerencial = true;
                        }
                        else
                            Util.GerarLog(TiposLog.Erro, "ERRO na impressão do comprovante TEF. Apresentou mensagem: " + mensagem + " - Usuário respondeu NÃO");
                    }
                } while (repetirImpressao);

                ControleECF.ImprimindoTEF = false;
                return !houveErroImpressao;
            }
        }

        /// <summary>
        /// Reads this terminal's pending transaction records for the given system, clearing the
        /// shared session through DAO.LimparSessaoAcessoBancoDados before building the query, and
        /// filtering on IdPDV and SistemaTEFNumerico.
        /// </summary>
        public static List<PendenciaTEF> RecuperarPendencias(SistemasTEF sistemaTEF)
        {
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
            ICriteria criteria = Sistema.Sessao.CreateCriteria<PendenciaTEF>()
                .Add(Restrictions.Eq("IdPDV", (int)Sistema.NumeroTerminal));

            // Quando o SiTef está desabilitado, o campo Sistema TEF na tabela deve estar
            // nulo. É necessário checar o valor "nulo" para funcionar com dados antigos
            // no banco.
            if (sistemaTEF == SistemasTEF.SiTef)
                criteria.Add(Restrictions.Or(Restrictions.Eq("SistemaTEFNumerico", (short)sistemaTEF),
                                             Restrictions.IsNull("SistemaTEFNumerico")));
            else
                criteria.Add(Restrictions.Eq("SistemaTEFNumerico", (short)sistemaTEF));

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<PendenciaTEF>(Sistema.Sessao,
                criteria,
                5);
        }

        /// <summary>
        /// Starts and configures the dedicated client. It returns a failed result with no message
        /// for a garage station or, outside development mode, when no printer is connected, and a
        /// failed result with a message when the server path or the company identification is
        /// blank.
        /// </summary>
        private static ResultadoMetodo inicializarCliSiTef()
        {
            //Posto de garagem não utiliza TEF
            if (Sistema.Registro.PostoGaragem)
                return new ResultadoMetodo(false);

            if (!Sistema.ModoDesenvolvimento && !Sistema.ExisteImpressoraConectada)
                return new ResultadoMetodo(false);

            string serverConfigPath = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TEF_DEDICADO_SERVER_CONFIG_PATH);
            string cnpjCodigoEmpresa = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CNPJ_CODIGO_EMPRESA);
            if (Util.IsNullOrTrimEmpty(serverConfigPath))
                return new ResultadoMetodo(false, "O endereço do servidor de TEF Dedicado não foi configurado.\r\n" +
                    "Não será possível realizar transações TEF.");
            if (Util.IsNullOrTrimEmpty(cnpjCodigoEmpresa))
                return new ResultadoMetodo(false, "A identificação do estabelecimento perante o TEF Dedicado não foi configurada.\r\n" +
                    "Não será possível realizar transações TEF.");

            // The program flag and the two card-module flags are passed to initialization; if it
            // fails, its result is returned unchanged and no configuration is attempted.
            var resultado = CliSiTef.Inicializar(Sistema.HabilitarProgramaCieloPremia, utilizaTicketCarSiTef, utilizaValeCardSiTef);

            if (resultado.Sucesso)
            {
                // Gathers optional key=value settings that are joined with ';' ahead of the client
                // parameter block.
                List<string> configsCielo = new List<string>();


                //Configuração do Cielo Premia
                if (Sistema.HabilitarProgramaCieloPremia)
                    configsCielo.Add("VersaoAutomacaoCielo=YOUR_CIELO_AUTOMATION_ID");

                //Configurações Ticket Car.
                if (utilizaTicketCarSiTef &&
                    !CacheDados.UtilizarModuloTicketCarSiTefAntigo &&
                    !ComunicacaoECF.Console &&
                    ComunicacaoECF.DadosECFAtual != null &&
                    !Util.IsNullOrTrimEmpty(ComunicacaoECF.DadosECFAtual.NumeroSerie))
                {
                    // These printer identification settings are added only when the newer module
                    // is used, the fiscal printer is not in console mode and it reports a serial
                    // number; e.g. printer number 7 becomes "CaixaECF=007".
                    configsCielo.Add("LojaECF=0001");
                    configsCielo.Add("CaixaECF=" + ComunicacaoECF.DadosECFAtual.NumeroECF.ToString("000"));
                    configsCielo.Add("NumeroSerieECF=" + ComunicacaoECF.DadosECFAtual.NumeroSerie);
                }

                //Preenche os parâmetros do cliente dentro da tag ParmsClient
                var listaConfigsParmClient = new List<string>();
                // Parameter 1 carries Sistema.CNPJEmpresa and parameter 2 the software house CNPJ
                // from Sistema.InformacoesAplicativo.
                listaConfigsParmClient.Add("1=" + Sistema.CNPJEmpresa);
                listaConfigsParmClient.Add("2=" + Sistema.InformacoesAplicativo.CNPJ_SoftwareHouse_Beltaro);
                // With values A and B this gives "[ParmsClient=1=A;2=B]".
                var configParmClient = "[ParmsClient=" + string.Join(";", listaConfigsParmClient) + "]";

                // The whole configuration gets one more pair of brackets: with no optional
                // settings it is "[[ParmsClient=1=A;2=B]]", and with settings X and Y it is
                // "[X;Y;[ParmsClient=1=A;2=B]]".
                string templine = "[";

                if (configsCielo.Count > 0)
                    templine += string.Join(";", configsCielo) + ";";

                templine += configParmClient;
                templine += "]";

                // The terminal identifier is "PV" plus the terminal number padded to six digits;
                // e.g. terminal 12 becomes "PV000012". Pending records left by an earlier shutdown
                // are handled only if this configuration succeeds.
                resultado = CliSiTef.Configurar(serverConfigPath,
                                                cnpjCodigoEmpresa,
                                                "PV" + Sistema.NumeroTerminal.ToString("000000"),
                                                templine);

                // As pendências só são tratadas após a configuração do Cliente SiTef.
                if (resultado.Sucesso)
                    tratarPendenciasSiTefAposQuedaSistema();

                //inicializa a imagem do correspondente bancario na cor cinza
                if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CORRESPONDENTE_BANCARIO_TEM_CORRESPONDENTE) == Util.TrueFalse.s.ToString())
                    Sistema.CorrespondenteBancarioAtivo = true;
            }

            // When initialization succeeded, this is the configuration result, so a configuration
            // failure still reaches the caller.
            return resultado;
        }

        /// <summary>
        /// Starts the other dedicated client for this PDV. Unlike inicializarCliSiTef, development
        /// mode does not bypass the printer check, and no configuration or pending-record handling
        /// happens here.
        /// </summary>
        private static ResultadoMetodo inicializarAuttar()
        {
            //Posto de garagem não utiliza TEF
            if (Sistema.Registro.PostoGaragem)
                return new ResultadoMetodo(false);

            if (!Sistema.ExisteImpressoraConectada)
                return new ResultadoMetodo(false);

            ResultadoMetodo resultado = Auttar.Inicializar(Sistema.PDV.Id);

            return resultado;
        }

        /// <summary>
        /// Searches gerenciadoresTEFDiscadoInicializados in order by CodigoInterno; it returns true
        /// on the first match and false when none matches or the list is empty.
        /// </summary>
        public static bool VerificarSeGerenciadorTEFDiscadoFoiInicializado(int idGerenciador)
        {
            bool resultado = false;

            foreach (GerenciadorTEFDiscado gerenciadorTEFDiscado in gerenciadoresTEFDiscadoInicializados)
            {
                if (gerenciadorTEFDiscado.CodigoInterno == idGerenciador)
                {
                    resultado = true;
                    break;
                }
            }

            return resultado;
        }

        #endregion

        #region Métodos dos gerenciadores conectados ao módulo Discado

        /// <summary>
        /// Resolves the manager through obterGerenciadorPorId and applies the check of the overload
        /// below.
        /// </summary>
        public static bool VerificarAtivacaoGerenciador(int gerenciadorId, bool mostrarMsgsStatusProcessamento)
        {
            GerenciadorTEFDiscado gerenciador = obterGerenciadorPorId(gerenciadorId);
            return VerificarAtivacaoGerenciador(gerenciador, mostrarMsgsStatusProcessamento);
        }

        /// <summary>
        /// Checks a dial-up manager and, if it is not running, launches it and polls until it
        /// responds. The module ModulosTEFDiscado.TicketCar is never launched here: when inactive
        /// it is reported as not installed and false is returned. Any other manager is started and
        /// then rechecked after 5, 8 and 11 seconds in total.
        /// </summary>
        public static bool VerificarAtivacaoGerenciador(GerenciadorTEFDiscado gerenciador, bool mostrarMsgsStatusProcessamento)
        {
            // Records that the status overlay was already hidden before the final messages, so the
            // end of the method does not hide it a second time.
            bool mostrouMsgsStatus = false;
            // Filled by Funcoes.VerificarAtivacaoGerenciador through ref; after the last failed
            // check it picks between the "restart manually" message and the "could not initialize"
            // message.
            bool reiniciarManualmente = false;

            #region Verifica o status do gerenciador

            if (mostrarMsgsStatusProcessamento)
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Verificando gerenciador " + gerenciador.Nome);
            bool ativo = Funcoes.VerificarAtivacaoGerenciador(gerenciador, ref reiniciarManualmente);

            if (!ativo)
            {
                if (gerenciador.CodigoInterno == (int)ModulosTEFDiscado.TicketCar)
                {
                    if (mostrarMsgsStatusProcessamento)
                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O Gerenciador " + gerenciador.Nome + " não está instalado," +
                                             " portanto não poderá ser usado.");
                    return false;
                }

                // Tenta abrir o gerenciador
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O Gerenciador " + gerenciador.Nome +
                    " não está ativo e será ativado agora.");
                // The status overlay is shown again after the operator acknowledges the start
                // notice.
                if (mostrarMsgsStatusProcessamento)
                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Verificando gerenciador " + gerenciador.Nome);
                Util.GerarLog(TiposLog.TEFDiscado, "Inicializando Gerenciador " + gerenciador.Nome);
                // If the process cannot be started there is no recheck, and ativo stays false.
                if (InicializarGerenciador(gerenciador))
                {
                    // Dá um tempo para o gerenciador inicializar
                    System.Threading.Thread.Sleep(5000);

                    // Verifica novamente se o gerenciador está ativo
                    Util.GerarLog(TiposLog.TEFDiscado, "Verificando ativação do Gerenciador " + gerenciador.Nome);
                    // Launching only starts the process without confirming it is ready, so
                    // activity is checked again after each wait.
                    ativo = Funcoes.VerificarAtivacaoGerenciador(gerenciador, ref reiniciarManualmente);
                    if (!ativo)
                    {
                        // Tenta novamente, depois de mais 3 segundos
                        System.Threading.Thread.Sleep(3000);
                        Util.GerarLog(TiposLog.TEFDiscado, "Verificando ativação do Gerenciador " + gerenciador.Nome + " (2)");
                        ativo = Funcoes.VerificarAtivacaoGerenciador(gerenciador, ref reiniciarManualmente);
                        if (!ativo)
                        {
                            // Tenta uma última vez, depois de mais 3 segundos
                            System.Threading.Thread.Sleep(3000);
                            Util.GerarLog(TiposLog.TEFDiscado, "Verificando ativação do Gerenciador " + gerenciador.Nome + " (3)");
                            ativo = Funcoes.VerificarAtivacaoGerenciador(gerenciador, ref reiniciarManualmente);
                        }
                    }
                }

                // Reached when the launch failed or all three rechecks failed.
                if (!ativo)
                {
                    if (mostrarMsgsStatusProcessamento)
                    {
                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                        mostrouMsgsStatus = true;
                    }

                    if (reiniciarManualmente)
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO: Houve algum problema com o Gerenciador " + gerenciador.Nome + ", que não " +
                                                 "respondeu à última requisição. Reinicie o Gerenciador manualmente ou reinicie o computador para que " +
                                                 "o TEF volte a funcionar normalmente.\r\n\r\nPor enquanto, não será possível realizar transações TEF " +
                                                 "utilizando esse gerenciador.", TiposMensagem.Atencao);
                    else
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO: Não foi possível inicializar o Gerenciador " + gerenciador.Nome + ".\r\n\r\n" +
                                                 "Não será possível realizar transações TEF utilizando esse gerenciador.", TiposMensagem.Atencao);
                }
            }

            #endregion

            // Hides the overlay only when it was shown and not already hidden above.
            if (mostrarMsgsStatusProcessamento && !mostrouMsgsStatus)
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            return ativo;
        }

        /// <summary>
        /// Inicializa um Gerenciador TEF Discado
        /// </summary>
        /// <param name="gerenciador">Gerenciador a ser inicializado</param>
        /// <returns>True, caso o gerenciador tenha sido inicializado com sucesso; False, caso contrário</returns>
        public static bool InicializarGerenciador(GerenciadorTEFDiscado gerenciador)
        {
            // Returns true as soon as Process.Start returns, without waiting for the manager to be
            // ready, which is why VerificarAtivacaoGerenciador waits and rechecks. Any exception,
            // such as a missing executable, is logged with its details and becomes false.
            try
            {
                using (Process proc = new Process())
                {
                    proc.StartInfo.FileName = gerenciador.Executavel;
                    proc.Start();
                }
                return true;
            }
            catch (Exception e)
            {
                string msgErro = Util.GetExceptionDetails(e);
                Util.GerarLog(TiposLog.Erro, "Erro na inicialização do Gerenciador " + gerenciador.Nome + " : " + msgErro);
                return false;
            }
        }

        /// <summary>
        /// Apresenta a tela de Operações Administrativas do gerenciador dado
        /// </summary>
        /// <param name="gerenciador">Gerenciador TEF Discado</param>
        /// <returns>Transação TEF realizada, caso tenha ocorrido; Null, caso contrário</returns>
        public static TransacaoTEFDiscado OpcoesAdministrativasTEFDiscado(GerenciadorTEFDiscado gerenciador)
        {
            // Delegates entirely to Funcoes.AbrirOpcoesAdministrativas and returns its transaction
            // or null as-is.
            return Funcoes.AbrirOpcoesAdministrativas(gerenciador);
        }

        /// <summary>
        /// Gerenciador TEF Discado inicializado com o código interno dado; null se nenhum.
        /// </summary>
        private static GerenciadorTEFDiscado obterGerenciadorPorId(int idGerenciador)
        {
            if (gerenciadoresTEFDiscadoInicializados == null)
                return null;
            return gerenciadoresTEFDiscadoInicializados.FirstOrDefault(g => g.CodigoInterno == idGerenciador);
        }

        /// <summary>
        /// Realiza uma transação de compra com cartão no gerenciador dado
        /// </summary>
        /// <returns>Transação TEF realizada; Null, caso o gerenciador não tenha respondido</returns>
        public static TransacaoTEFDiscado RealizarTransacaoCompraTEFDiscado(GerenciadorTEFDiscado gerenciador, double valorTransacao, int identificacaoOperacao, Data.Venda venda, Data.Receita receita)
        {
            return Funcoes.RealizarTransacaoCompraCartao(gerenciador, valorTransacao, identificacaoOperacao, venda, receita);
        }

        /// <summary>
        /// Realiza uma transação de consulta de cheque no gerenciador dado
        /// </summary>
        /// <returns>Transação TEF realizada; Null, caso o gerenciador não tenha respondido</returns>
        public static TransacaoTEFDiscado RealizarTransacaoConsultaChequeTEFDiscado(GerenciadorTEFDiscado gerenciador, double valorTransacao, int numeroCupomFiscal)
        {
            return Funcoes.RealizarTransacaoConsultaCheque(gerenciador, valorTransacao, numeroCupomFiscal);
        }

        /// <summary>
        /// Realiza o cancelamento da transação dada no gerenciador de código interno dado
        /// </summary>
        /// <returns>Transação de cancelamento realizada; Null, caso o gerenciador não tenha respondido</returns>
        public static TransacaoTEFDiscado RealizarCancelamentoTransacaoTEFDiscado(int idGerenciador, TransacaoTEFDiscado transacaoTEFDiscado)
        {
            return Funcoes.RealizarTransacaoCancelamento(obterGerenciadorPorId(idGerenciador), transacaoTEFDiscado);
        }

        /// <summary>
        /// Verifica se algum gerenciador inicializado tem transações confirmadas (ainda não finalizadas)
        /// </summary>
        public static bool ExistemTransacoesTEFDiscadoConfirmadas()
        {
            if (gerenciadoresTEFDiscadoInicializados == null)
                return false;
            return Funcoes.ExistemTransacoesTEFDiscadoConfirmadas(gerenciadoresTEFDiscadoInicializados);
        }

        /// <summary>
        /// Apresenta na tela a mensagem que o gerenciador devolveu para o operador
        /// </summary>
        public static void ApresentarMensagemTelaTEFDiscado(TransacaoTEFDiscado transacaoTEFDiscado)
        {
            if (transacaoTEFDiscado == null || Util.IsNullOrTrimEmpty(transacaoTEFDiscado.MensagemOperador))
                return;
            CacheDados.ComunicacaoUsuario.ExibirMensagemTela(transacaoTEFDiscado.MensagemOperador, TiposMensagemTela.MensagemPrincipalTela, true);
        }

        /// <summary>
        /// Desfaz as transações de todos os gerenciadores TEF Discado inicializados
        /// </summary>
        /// <param name="cancelarTransacoesConfirmadas">True para cancelar também as transações já confirmadas da operação</param>
        public static void DesfazerTransacoesTEFDiscado(bool cancelarTransacoesConfirmadas)
        {
            if (gerenciadoresTEFDiscadoInicializados == null)
                return;
            foreach (GerenciadorTEFDiscado gerenciador in gerenciadoresTEFDiscadoInicializados)
                DesfazerTransacoesTEFDiscado(gerenciador, cancelarTransacoesConfirmadas);
        }

        /// <summary>
        /// Desfaz (NCN) a transação pendente e as pendentes anteriores do gerenciador e, se pedido,
        /// cancela as transações já confirmadas
        /// </summary>
        /// <param name="cancelarTransacoesConfirmadas">True para cancelar também as transações já confirmadas da operação</param>
        public static void DesfazerTransacoesTEFDiscado(GerenciadorTEFDiscado gerenciador, bool cancelarTransacoesConfirmadas)
        {
            if (gerenciador == null)
                return;

            TransacaoTEFDiscado transacaoNaoConfirmada;
            Funcoes.TratarPendencia(gerenciador, false, false, out transacaoNaoConfirmada);
            Funcoes.DesfazerTransacoesPendentesAnteriores(gerenciador);

            if (cancelarTransacoesConfirmadas)
                forcarCancelamentoTransacoes(gerenciador, Funcoes.ObterTransacoesConfirmadas(gerenciador));

            mostrarMensagemTransacaoNaoConfirmada(transacaoNaoConfirmada);
        }

        /// <summary>
        /// Avisa o operador de que a transação pendente dada foi desfeita; nada faz se ela for null
        /// </summary>
        private static void mostrarMensagemTransacaoNaoConfirmada(TransacaoTEFDiscado transacaoNaoConfirmada)
        {
            if (transacaoNaoConfirmada == null)
                return;

            Util.GerarLog(TiposLog.TEFDiscado, "Transação TEF desfeita: rede " + transacaoNaoConfirmada.NomeRede + ", NSU " + transacaoNaoConfirmada.NSUTransacao + ", valor " + transacaoNaoConfirmada.Valor.ToString("N2"));
            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Transação TEF não efetuada. Favor reter o cupom.\r\n\r\n" +
                                     "Rede: " + transacaoNaoConfirmada.NomeRede + "\r\n" +
                                     "NSU: " + transacaoNaoConfirmada.NSUTransacao + "\r\n" +
                                     "Valor: " + transacaoNaoConfirmada.Valor.ToString("N2"), TiposMensagem.Atencao);
        }

        /// <summary>
        /// Envia a atualização de todos os produtos e combustíveis utilizados pelo Ticket Car.
        /// </summary>
        /// <param name="gerenciador">Gerenciador do Ticket Car.</param>
        public static void EnviarAtualizacaoPrecosTicketCar(GerenciadorTEFDiscado gerenciador)
        {
            // The status overlay stays up through the reads and the send and is hidden before the
            // result message.
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Enviando atualização de preços Ticket Car");

            List<Data.Combustivel> combustiveis = Combustivel.RecuperarCombustiveisVigentes();
            // Fuels are ordered by description and their prices are built in that same order, so
            // the price at each index belongs to the fuel at the same index.
            combustiveis = combustiveis.OrderBy(c => c.Descricao).ToList();

            List<PrecoCombustivel> precosCombustiveis = new List<PrecoCombustivel>();
            foreach (Data.Combustivel combustivel in combustiveis)
            {
                PrecoCombustivel preco = Combustivel.RecuperarPrecoVigente(combustivel);
                precosCombustiveis.Add(preco);
            }

            // Products and services are read in full, passing "Id" as the ordering argument.
            List<Data.Produto> produtos = Produto.RecuperarTodos("Id");
            List<Data.Servico> servicos = Servico.RecuperarTodos("Id");

            string mensagemObs;
            bool sucesso = Funcoes.EnviarAtualizacaoPrecosTicketCar(gerenciador, produtos, servicos, combustiveis,
                                                                           precosCombustiveis, out mensagemObs);
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            // mensagemObs, when not blank, is appended after a blank line to either outcome
            // message.
            if (sucesso)
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A atualização de preços foi executada com sucesso!" +
                                         (Util.IsNullOrTrimEmpty(mensagemObs) ? "" : "\r\n\r\n" + mensagemObs));
            else
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível executar a atualização de preços." +
                                         (Util.IsNullOrTrimEmpty(mensagemObs) ? "" : "\r\n\r\n" + mensagemObs));
        }

        #endregion

        /// <summary>
        /// Trata a impressão de comprovantes TEF para o módulo Discado
        /// </summary>
        /// <param name="relatorioGerencial">True se desejar que os comprovantes sejam impressos como relatório gerencial; False, caso contrário</param>
        public static void TratarImpressaoComprovantesTEFDiscado(
            bool relatorioGerencial)
        {
            // Does nothing when no manager list exists; otherwise each initialized manager is
            // handled in list order.
            if (gerenciadoresTEFDiscadoInicializados == null)
                return;
            foreach (GerenciadorTEFDiscado gerenciador in gerenciadoresTEFDiscadoInicializados)
                tratarImpressaoComprovantesTEFDiscado(gerenciador, relatorioGerencial);
        }

        /// <summary>
        /// Collects everything a manager still has to print, in order: confirmed transactions,
        /// earlier pending ones, then the current pending one. It prints them together and then
        /// settles them: after a successful print the pending state is handled through
        /// Funcoes.TratarPendencia, and after a failed one the transactions are undone through
        /// DesfazerTransacoesTEFDiscado.
        /// </summary>
        private static void tratarImpressaoComprovantesTEFDiscado(GerenciadorTEFDiscado gerenciador,
                                   bool relatorioGerencial)
        {
            List<TransacaoTEFDiscado> transacoesConfirmadas = Funcoes.ObterTransacoesConfirmadas(gerenciador);
            List<TransacaoTEFDiscado> transacoesPendentesAnteriores = Funcoes.ObterTransacoesPendentesAnteriores(gerenciador);

            List<TransacaoTEFDiscado> transacoes = new List<TransacaoTEFDiscado>();
            transacoes.AddRange(transacoesConfirmadas);
            transacoes.AddRange(transacoesPendentesAnteriores);

            TransacaoTEFDiscado transacaoTEFDiscado = Funcoes.ObterTransacaoPendente(gerenciador);
            if (transacaoTEFDiscado != null)
                transacoes.Add(transacaoTEFDiscado);

            // With nothing to print, no message is shown and no pending state is touched.
            if (transacoes.Count == 0)
                return;

            // The message stays until LimparMensagemTela at the end. Input is unlocked after
            // printing even if it was already locked before this method ran.
            CacheDados.ComunicacaoUsuario.ExibirMensagemTela("Imprimindo cupom...", TiposMensagemTela.Informacao, false);

            // Trava o teclado e mouse
            if (!Sistema.TecladoMouseTravados)
                Sistema.TravarTecladoMouse(true);

            // Em caso de erro na impressão, imprime novamente, agora como um relatório gerencial
            bool sucessoImpressao = imprimirComprovantesTEFDiscado(transacoes,
                                                                    relatorioGerencial);

            // Destava o teclado e o mouse
            Sistema.TravarTecladoMouse(false);
            
            // The manager is checked, and started if needed, before TratarPendencia or
            // DesfazerTransacoesTEFDiscado is called on it; its result does not skip either call.
            VerificarAtivacaoGerenciador(gerenciador, true);
            // Trata as pendências
            if (sucessoImpressao)
                Funcoes.TratarPendencia(gerenciador, true, false);
            else
                DesfazerTransacoesTEFDiscado(gerenciador, true);

            CacheDados.ComunicacaoUsuario.LimparMensagemTela();
        }

        /// <summary>
        /// Forca o cancelamento das transacoes passadas como parametro. Caso a transacao nao possa ser executada
        /// (comprovante nao foi retirado), apresenta erro mostrando na tela
        /// </summary>
        /// <param name="transacoesConfirmadas">Transacoes que devem ser canceladas</param>
        private static void forcarCancelamentoTransacoes(GerenciadorTEFDiscado gerenciador, List<TransacaoTEFDiscado> transacoesConfirmadas)
        {
            // A null or empty list does nothing. Otherwise each transaction is retried until its
            // cancellation is performed and printed, and the PDV shutdown request is the only
            // early exit, abandoning the remaining transactions.
            if (Util.IsNullOrEmpty(transacoesConfirmadas))
                return;

            foreach (TransacaoTEFDiscado transacaoConfirmada in transacoesConfirmadas)
            {
                // Stays false unless the cancellation result is authorized, has a receipt to show
                // and prints successfully; in every other case the do loop requests the
                // cancellation again.
                bool canceladaComSucesso = false;
                do
                {
                    // Garante que o teclado/mouse estará liberado, para que o usuário possa interagir
                    // com o aplicativo Gerenciador (a fim de finalizar a Transação Pendente)
                    if (Sistema.TecladoMouseTravados)
                        Sistema.TravarTecladoMouse(false);

                    // Realiza a transação de cancelamento
                    TransacaoTEFDiscado resultadoTransCancelamento = Funcoes.RealizarTransacaoCancelamento(gerenciador, transacaoConfirmada);

                    // Se a Transação de Cancelamento não encontrou uma transação pendente (ou seja:
                    // a transação que estava gerando pendência já havia sido cancelada manualmente),
                    // simplesmente executa a transação de cancelamento novamente
                    if (resultadoTransCancelamento == null)
                    {
                        // Before retrying, the manager must be running; if it cannot be started,
                        // PDV shutdown is requested and the method returns.
                        if (!VerificarAtivacaoGerenciador(gerenciador, true))
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                                "Não foi possível inicializar o Gerenciador " + gerenciador.Nome + ".\r\n" +
                                "Resolva o problema e reinicie o sistema.",
                                TiposMensagem.Atencao);
                            PDV.DispararEventoSolicitacaoEncerramentoPDV(true);
                            return;
                        }

                        // There is exactly one retry; a second null result also requests shutdown.
                        resultadoTransCancelamento = Funcoes.RealizarTransacaoCancelamento(gerenciador, transacaoConfirmada);

                        // Por alguma razão (a Transação de Cancelamento não encontrou a TransacaoPendente manualmente
                        // cancelada) ainda não foi possível realizar o cancelamento.
                        // Portanto, apresenta uma mensagem e termina a execução do programa
                        if (resultadoTransCancelamento == null)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível cancelar a transação de TEF anterior.\r\n" +
                                                        "Entre em contato com o suporte técnico.", TiposMensagem.Atencao);
                            PDV.DispararEventoSolicitacaoEncerramentoPDV(true);
                            return;
                        }
                    }

                    // The result message is shown whether or not the cancellation was authorized.
                    ApresentarMensagemTelaTEFDiscado(resultadoTransCancelamento);

                    // Verifica se existem comprovantes para imprimir
                    if (resultadoTransCancelamento.Autorizada &&
                        Funcoes.VerificarExistenciaComprovanteAImprimir(resultadoTransCancelamento) &&
                         resultadoTransCancelamento.ViasApresentar)
                    {
                        // The cancellation receipt is always printed as a management report, with
                        // input locked during printing and unlocked afterwards.
                        CacheDados.ComunicacaoUsuario.ExibirMensagemTela("Imprimindo cupom...", TiposMensagemTela.Informacao, false);

                        // Trava o teclado e mouse
                        if (!Sistema.TecladoMouseTravados)
                            Sistema.TravarTecladoMouse(true);

                        // Tenta imprimir como relatório gerencial
                        bool sucessoImpressao = imprimirComprovantesTEFDiscado(resultadoTransCancelamento,
                                                                                true);

                        // Destava o teclado e o mouse
                        Sistema.TravarTecladoMouse(false);

                        // Trata a Pendencia
                        TransacaoTEFDiscado transPendente = null;
                        // The pending state is settled with the print outcome even when printing
                        // failed; transPendente starts as null and is filled by TratarPendencia
                        // before it is passed to mostrarMensagemTransacaoNaoConfirmada.
                        Funcoes.TratarPendencia(gerenciador, sucessoImpressao, false, out transPendente, true);

                        // Apresenta mensagem para o usuario caso tenha ocorrido pendencia
                        mostrarMensagemTransacaoNaoConfirmada(transPendente);

                        // Only a successful print ends the retry loop for this transaction.
                        if (sucessoImpressao)
                        {
                            canceladaComSucesso = true;
                            // The transaction's source file is deleted after a successful
                            // cancellation; a failed delete is ignored and does not undo the
                            // success.
                            if (File.Exists(transacaoConfirmada.ArquivoOrigem))
                            {
                                // Deleta o arquivo de origem da transação
                                try
                                {
                                    File.Delete(transacaoConfirmada.ArquivoOrigem);
                                }
                                catch { }
                            }
                        }
                        else
                        {
                            // Aguarda até que a comunicação com a impressora seja restabelecida
                            bool statusImpressoraNormal = false;
                            // Blocks until VerificarStatusECF reports a normal status, showing an
                            // OK prompt after each failed check; the outer loop then requests the
                            // cancellation again.
                            do
                            {
                                statusImpressoraNormal = ComunicacaoECF.VerificarStatusECF(false, null);
                                if (!statusImpressoraNormal)
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível estabelecer comunicação com a impressora.\r\nResolva o problema e clique em OK para prosseguir.",
                                        TiposMensagem.Atencao);
                            } while (statusImpressoraNormal == false);
                        }
                    }
                } while (!canceladaComSucesso);
            }
        }

        /// <summary>
        /// Imprime comprovantes de uma transação TEF discado
        /// </summary>
        /// <param name="transacaoTEFDiscado">Transação a ser impressa</param>
        /// <param name="relatorioGerencial">True se desejar que os comprovantes sejam impressos como relatório gerencial; False, caso contrário</param>
        /// <returns>True caso a impressão tenha sido bem sucedida; False caso contrário.</returns>
        private static bool imprimirComprovantesTEFDiscado(TransacaoTEFDiscado transacaoTEFDiscado,
                                                      bool relatorioGerencial)
        {
            // Wraps the single transaction in a one-item list and delegates to the list overload
            // with the same report flag.
            List<TransacaoTEFDiscado> transacoesTEFDiscado = new List<TransacaoTEFDiscado>();
            transacoesTEFDiscado.Add(transacaoTEFDiscado);
            return imprimirComprovantesTEFDiscado(transacoesTEFDiscado, relatorioGerencial);
        }

        /// <summary>
        /// Prints each transaction's first and second via (Funcoes.DefinirPrimeiraViaComprovante/Segunda), six blank
        /// lines apart: through the print queue as a credit/debit voucher, or on the ECF in one management report
        /// for all of them (relatorioGerencial) or one credit/debit voucher each. Stops at the first failure.
        /// </summary>
        private static bool imprimirComprovantesTEFDiscado(List<TransacaoTEFDiscado> transacoesTEFDiscado,
                                                      bool relatorioGerencial)
        {
            if (!Sistema.ExisteImpressoraConectada)
                return true;

            ControleECF.ImprimindoTEF = true;
            bool sucesso = true;
            bool relatorioAberto = false;
            foreach (TransacaoTEFDiscado transacao in transacoesTEFDiscado)
            {
                if (!Funcoes.VerificarExistenciaComprovanteAImprimir(transacao))
                    continue;

                List<string> linhas = new List<string>();
                List<string> primeiraVia = Funcoes.DefinirPrimeiraViaComprovante(transacao);
                List<string> segundaVia = Funcoes.DefinirSegundaViaComprovante(transacao);
                if (primeiraVia != null)
                    linhas.AddRange(primeiraVia);
                if (segundaVia != null)
                {
                    if (linhas.Count > 0)
                        linhas.AddRange(Enumerable.Repeat(" ", 6));
                    linhas.AddRange(segundaVia);
                }

                if (ComunicacaoImpressoraNaoFiscal.UsarFilaImpressaoDocumentos)
                    sucesso = ComunicacaoImpressoraNaoFiscal.ImprimirComprovanteCreditoDebito(CacheDados.DescricaoFormaPgtoCartaoECF, transacao.Valor, string.Join("\r\n", linhas), true);
                else
                {
                    bool comprovanteAberto = false;
                    if (relatorioGerencial)
                    {
                        if (!relatorioAberto)
                            relatorioAberto = sucesso = ComunicacaoECF.AbrirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialTEF, "TEF");
                    }
                    else
                        comprovanteAberto = sucesso = ComunicacaoECF.AbrirComprovanteCreditoDebito(new AberturaComprovanteCreditoDebito() { Coo = transacao.IdentificacaoOperacao, DescricaoFormaPagamento = CacheDados.DescricaoFormaPgtoCartaoECF, Valor = transacao.Valor }, false);

                    // Em blocos de 3 linhas, como nas demais impressões no ECF
                    for (int i = 0; sucesso && i < linhas.Count; i += 3)
                    {
                        string texto = string.Join("\r\n", linhas.Skip(i).Take(3));
                        sucesso = relatorioGerencial ? ComunicacaoECF.ImprimirTextoEmRelatorioGerencial(texto) : ComunicacaoECF.ImprimirTextoEmComprovanteCreditoDebito(texto);
                    }

                    if (comprovanteAberto && !ComunicacaoECF.FecharComprovanteCreditoDebito())
                        sucesso = false;
                }

                if (!sucesso)
                    break;
            }

            if (relatorioAberto && !ComunicacaoECF.FecharRelatorioGerencial())
                sucesso = false;

            ControleECF.ImprimindoTEF = false;
            return sucesso;
        }


        /// <summary>
        /// Método que recupera todas as pendências de um determinado sistema TEF
        /// </summary>
        /// <param name="sistemaTEF">Sistema TEF do qual deve-se recuperar as pendências</param>
        /// <returns>Retorna a lista de pendências encontrada</returns>
        private static List<PendenciaTEF> recuperarPendencias(SistemasTEF sistemaTEF)
        {
            // The session is cleared before the query so the pending records are read fresh from
            // the database and not from entities cached in the session.
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            NHibernate.ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(PendenciaTEF))
                .Add(Restrictions.Eq("IdPDV", (int)Sistema.NumeroTerminal));

            // For PGWeb, records with a null SistemaTEFNumerico are also treated as its own.
            if (sistemaTEF == SistemasTEF.PGWeb)
            {
                        criteria.Add(Restrictions.Or(
                         Restrictions.Eq("SistemaTEFNumerico", (short)sistemaTEF),
                         Restrictions.IsNull("SistemaTEFNumerico")));
            }
            else
            {
                criteria.Add(Restrictions.Eq("SistemaTEFNumerico", (short)sistemaTEF));
            }

            // Pending record (3), linked operation (2), its payments (1) and each payment's own
            // references (0) are loaded along with the pending records.
            const int nivelDetalhe = 3;

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<PendenciaTEF>(Sistema.Sessao,
                                                                        criteria, nivelDetalhe);
        }
        #endregion
    }
}
