/*
 * Recovers dedicated TEF pending items after a restart, groups them by the operation that created
 * them, and confirms or undoes each group. It also prints TEF receipts and then finalizes the
 * transaction set with the print outcome, initializes the CliSiTef client from profile settings,
 * and checks, starts and polls external dial-up TEF managers. Receipt printing takes one of two
 * routes: the non-fiscal document queue, or the fiscal printer's credit/debit voucher and
 * management report. ControleECF.ImprimindoTEF is raised while receipts print, and every user
 * message goes through CacheDados.ComunicacaoUsuario.
 */
using System;
using System.Collections.Generic;
using Iesi.Collections.Generic;
using System.Linq;
using System.Windows;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.Gaveta;
using Melnorel.RenlaZa.ImpressoraNaoFiscal;
using Melnorel.RenlaZa.SAT;
using Melnorel.RenlaZa.TEFDedicado;
using Melnorel.RenlaZa.TEFDiscado;
using Melnorel.RenlaZa.ComunicacaoPFSOA;
using NHibernate.Criterion;
using DTEF = Melnorel.RenlaZa.TEFDedicado.DTEF;




namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe que implementa as funcionalidades de chamada ao sistema de TEF
    /// </summary>
    public partial class TEF
    {
        /// <summary>
        /// Método que recupera as pendências de TEF Dedicado e trata cada uma delas conforme sua situação
        /// </summary>
        private static void tratarPendenciasDTEFAposQuedaSistema()
        {
            // Pending items are read for this terminal only and for the DTEF system only, through
            // the shared Sistema.Sessao.
            List<PendenciaTEF> pendencias = recuperarPendencias(SistemasTEF.DTEF);

            // With nothing pending, the method returns before any DTEF call is made.
            if (Util.IsNullOrEmpty(pendencias))
            {
                return;
            }

            List<AgrupamentoPendenciasTEF> listaAgrupamentoPendencias = new List<AgrupamentoPendenciasTEF>();

            foreach (PendenciaTEF pendencia in pendencias)
            {
                // These defaults survive when no branch below matches, for example when no payment
                // flag is set and Venda is null or in another situation. All such items then share
                // one group of type NaoSeAplica with id 0, which is confirmed and has null
                // payments.
                TiposOperacaoOrigemPendenciaTEF tipoOperacaoOrigem = TiposOperacaoOrigemPendenciaTEF.NaoSeAplica;
                int idOperacaoOrigem = 0;
                bool confirmar = true;
                Iesi.Collections.Generic.ISet<Pagamento> pagamentos = null;

                // The branches are checked in a fixed priority: receita flag, quitação flag,
                // payment-method swap flag, and only then the sale's situation. An item with
                // several flags set is classified by the first one.
                if (pendencia.PagamentoReceita)
                {
                    tipoOperacaoOrigem = TiposOperacaoOrigemPendenciaTEF.Receita;
                    // A receita is confirmed only when it is persisted (Id > 0) and no longer in
                    // progress. Otherwise idOperacaoOrigem stays 0, so every receita that cannot
                    // be confirmed lands in one group with id 0.
                    if (pendencia.Receita != null && pendencia.Receita.Id > 0 && !pendencia.Receita.EmAndamento)
                    {
                        idOperacaoOrigem = pendencia.Receita.Id;
                        pagamentos = pendencia.Receita.Pagamentos;
                    }
                    else
                    {
                        confirmar = false;
                    }
                }

                else if (pendencia.PagamentoQuitacao)
                {
                    tipoOperacaoOrigem = TiposOperacaoOrigemPendenciaTEF.Quitacao;
                    // Quitação and payment-method swap follow the same rule without the
                    // in-progress test: a missing or unsaved operation means undo, with id 0.
                    if (pendencia.Quitacao != null && pendencia.Quitacao.Id > 0)
                    {
                        idOperacaoOrigem = pendencia.Quitacao.Id;
                        pagamentos = pendencia.Quitacao.Pagamentos;
                    }
                    else
                    {
                        confirmar = false;
                    }
                }

                else if (pendencia.PagamentoTrocaFormasPgto)
                {
                    tipoOperacaoOrigem = TiposOperacaoOrigemPendenciaTEF.TrocaFormasPgto;
                    if (pendencia.TrocaFormasPgto != null && pendencia.TrocaFormasPgto.Id > 0)
                    {
                        idOperacaoOrigem = pendencia.TrocaFormasPgto.Id;
                        pagamentos = pendencia.TrocaFormasPgto.Pagamentos;
                    }
                    else
                    {
                        confirmar = false;
                    }
                }

                else if (pendencia.Venda != null && pendencia.Venda.Situacao == SituacoesVenda.Concluida)
                {
                    tipoOperacaoOrigem = TiposOperacaoOrigemPendenciaTEF.Venda;
                    idOperacaoOrigem = pendencia.Venda.Id;
                    pagamentos = pendencia.Venda.Pagamentos;
                }
                else if (pendencia.Venda != null && pendencia.Venda.Situacao == SituacoesVenda.EmAndamento)
                {
                    tipoOperacaoOrigem = TiposOperacaoOrigemPendenciaTEF.Venda;
                    idOperacaoOrigem = pendencia.Venda.Id;
                    pagamentos = pendencia.Venda.Pagamentos;
                    confirmar = false;
                }

                // Procura o grupo da pendência recuperada em uma "lista de grupos", e caso não exista,
                // cria o grupo para armazenar tal pendência dentro da lista criada
                AgrupamentoPendenciasTEF grupo = listaAgrupamentoPendencias.FirstOrDefault(a =>
                    a.TipoOperacaoOrigem == tipoOperacaoOrigem
                        && a.IdOperacaoOrigem == idOperacaoOrigem);
                if (grupo == null)
                {
                    grupo = new AgrupamentoPendenciasTEF
                                {
                                    TipoOperacaoOrigem = tipoOperacaoOrigem,
                                    IdOperacaoOrigem = idOperacaoOrigem,
                                    Confirmar = confirmar,
                                    PagamentosOperacao = pagamentos
                                };
                    listaAgrupamentoPendencias.Add(grupo);
                }

                grupo.Pendencias.Add(pendencia);
            }

            // Each group becomes one DTEF transaction set, started with the origin id and the
            // current time, so all items of one operation are confirmed or undone together.
            foreach (var grupo in listaAgrupamentoPendencias)
            {
                List<string> nsus = new List<string>();

                ConjuntoTransacoesDTEF conjuntoTransacoes = DTEF.IniciarConjuntoTransacoes(grupo.IdOperacaoOrigem, DateTime.Now);

                foreach (PendenciaTEF pendencia in grupo.Pendencias)
                {
                    // NOTA IMPORTANTE: Nesse momento est[a sendo usado o "Número de controle" como sendo o buffer TEF, pois o buffer tef não
                    // é retornado na chamada iniciarOperacao do tipo 15
                    conjuntoTransacoes.Transacoes.Add(new TransacaoDTEF { Pendencia = pendencia, NumeroControle = pendencia.IdentificacaoOperacao, FuncaoTEFUsada = pendencia.FuncaoEspecificaTEF });

                    // Only non-blank NSUs are collected, and they are used solely for the
                    // confirmation message.
                    if (!Util.IsNullOrTrimEmpty(pendencia.NSUSistemaTEF))
                    {
                        nsus.Add(pendencia.NSUSistemaTEF);
                    }

                }

                // Local payment details are updated only when DTEF reports success. The last
                // argument is true only for payment-method swap groups.
                if (DTEF.FinalizarConjuntoTransacoes(conjuntoTransacoes, grupo.Confirmar))
                {
                    finalizarDetalhesConjuntoTransacoesDTEF(conjuntoTransacoes, grupo.PagamentosOperacao, grupo.Confirmar,
                                                            grupo.TipoOperacaoOrigem == TiposOperacaoOrigemPendenciaTEF.TrocaFormasPgto);

                    // A successful undo shows nothing here. Only a confirmed group tells the
                    // operator to reprint the last coupon.
                    if (grupo.Confirmar)
                    {
                        string msgRetorno = "Transação TEF efetuada. Favor re-imprimir último cupom.";

                        // Se alguma pendência conseguiu ser finalizada com sucesso, deverá ser exibida uma mensagem notificando o usuário
                        // dessa situação (lembrando que só é possível efetuar uma finalização por vez)
                        if (!Util.IsNullOrEmpty(nsus))
                        {
                            // Example: NSUs "123" and "456" append "\r\n\r\nNSU: 123\r\nNSU: 456",
                            // giving one NSU per line.
                            msgRetorno += "\r\n\r\nNSU: " + string.Join("\r\nNSU: ", nsus);
                        }

                        Util.GerarLog(TiposLog.PDV, "Apresentou mensagem: " + msgRetorno);
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msgRetorno, TiposMensagem.Informacao, CacheDados.GerenciadorTEF_DTEF.NomeTela);

                    }
                }
                else
                {
                    // On failure the pending records are left untouched, which is why the message
                    // promises another attempt at the next start.
                    string retorno = "ATENÇÃO: Não foi possível finalizar a pendência do TEF. Será feita uma nova tentativa quando o sistema for reiniciado.";
                    Util.GerarLog(TiposLog.PDV, "ERRO: " + retorno);
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(retorno, TiposMensagem.Erro, CacheDados.GerenciadorTEF_DTEF.NomeTela);
                }
            }
        }


        /// <summary>
        /// Método que verifica se algum dos comprovantes de uma conjunto de transações DTEF está preenchido
        /// </summary>
        /// <param name="conjuntoTransacoesDTEF">Objeto com o conjunto de transações do DTEF em questão</param>
        /// <returns>Retorna true caso haja algum comprovante a imprimir</returns>
        public static bool VerificarExistenciaComprovanteAImprimir_DTEF(ConjuntoTransacoesDTEF conjuntoTransacoesDTEF)
        {
            // Scans the transactions in order and stops at the first one with either receipt copy
            // non-blank. An empty Transacoes list yields false.
            bool existeComprovante = false;

            foreach (TransacaoDTEF transacao in conjuntoTransacoesDTEF.Transacoes)
            {
                if (!Util.IsNullOrTrimEmpty(transacao.ComprovanteVia1) ||
                    !Util.IsNullOrTrimEmpty(transacao.ComprovanteVia2))
                {
                    existeComprovante = true;
                    break;
                }
            }

            return existeComprovante;
        }

        /// <summary>
        /// Método que imprime o comprovante resultante do DTEF e, após fazer vários tratamentos em relação à impressão (caso ela não
        /// tenha sido possível), finaliza o conjunto de transações fornecidas como parãmetro
        /// </summary>
        /// <param name="conjuntoTransacoesDTEF">Objeto com o conjunto de transações do DTEF em questão</param>
        /// <param name="relatorioGerencial">True caso seja necessário imprimir utilizando um relatório gerencial</param>
        /// <returns>Retorna true caso tenha conseguido imprimir usando RG</returns>
        public static bool TratarImpressaoComprovantesDTEF(ConjuntoTransacoesDTEF conjuntoTransacoesDTEF, bool relatorioGerencial)
        {
            // Both early returns skip finalization entirely, so a caller that gets false here for
            // a null set or one with nothing to print must finalize the transactions itself.
            if (conjuntoTransacoesDTEF == null)
            {
                return false;
            }

            if (!VerificarExistenciaComprovanteAImprimir_DTEF(conjuntoTransacoesDTEF))
            {
                return false;
            }
            
            // The print outcome decides both whether the set is confirmed and what this method
            // returns.
            bool sucesso = imprimirComprovantesDTEF(conjuntoTransacoesDTEF, relatorioGerencial);
            bool relatorioGerencialAux = sucesso;

            // Caso a transação seja um comprovante diferenciado, desfaz a transação caso não seja possível imprimir o comprovante diferenciado
            if (!sucesso && conjuntoTransacoesDTEF.Transacoes != null && conjuntoTransacoesDTEF.Transacoes.Count == 1 &&
                conjuntoTransacoesDTEF.Transacoes[0].FuncaoTEFUsada == FuncoesEspecificasTEF.ComprovanteDiferenciado)
            {
                relatorioGerencialAux = true;
                FinalizarConjuntoTransacoesDTEF(conjuntoTransacoesDTEF, true);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Transação TEF efetuada. Favor re-imprimir último cupom.", TiposMensagem.Alerta);
            }
            else // Finaliza a transação normalmente
            {
                FinalizarConjuntoTransacoesDTEF(conjuntoTransacoesDTEF, sucesso);
            }

            return relatorioGerencialAux;
        }

        /// <summary>
        /// Imprime os comprovantes de um determinado conjunto de transações DTEF
        /// </summary>
        /// <param name="conjuntoTransacoesDTEF">Objeto com o conjunto de transações que tem os comprovantes a serem impressos</param>
        /// <param name="relatorioGerencial">Indica se deve-se imprimir utilizando o RelatorioGerencial</param>
        /// <returns>Indica se a impressão do comprovante foi bem-sucedida</returns>
        private static bool imprimirComprovantesDTEF(ConjuntoTransacoesDTEF conjuntoTransacoesDTEF, bool relatorioGerencial)
        {
            // Without a connected printer, printing counts as successful, so the caller confirms
            // the transactions with nothing printed and ImprimindoTEF is never raised.
            if (!Sistema.ExisteImpressoraConectada)
            {
                return true;
            }

            // Both guillotine settings come from profile text converted to int and cast to the
            // enums. A value that matches none of the options compared below keeps the default
            // behaviour.
            TiposCorteGuilhotina corteGuilhotina = (TiposCorteGuilhotina) Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CorteGuilhotinaComprovantePagamentos));
            TiposAjustePosicaoCorteGuilhotina ajustePosicaoCorteGuilhotina = (TiposAjustePosicaoCorteGuilhotina) Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.AjustePosicaoCorteGuilhotina));

            // The flag stays raised for the whole print attempt and is lowered on both exit paths
            // below.
            ControleECF.ImprimindoTEF = true;

            // Queue route: one ImprimirComprovanteCreditoDebito call per transaction carries both
            // copies. The first failed call ends the loop and the method returns false, with no
            // retry prompt.
            if (ComunicacaoImpressoraNaoFiscal.UsarFilaImpressaoDocumentos)
            {
                bool falhaImpressao = false;

                string textoImpressao = string.Empty;
                // textoImpressao is cleared for each transaction, so each call to the printer
                // carries only the text of the current transaction.
                foreach (TransacaoDTEF transacao in conjuntoTransacoesDTEF.Transacoes)
                {
                    textoImpressao = string.Empty;

                    // Quando possuir Saque, o valor completo está em ValorSaque. O Valor apenas contém o que deve ser debitado da conta do cliente
                    if (!Util.IsNullOrTrimEmpty(transacao.ComprovanteVia1) || !Util.IsNullOrTrimEmpty(transacao.ComprovanteVia2))
                    {
                        // This changes the transaction itself, so the printed value includes the
                        // withdrawal. Example: Valor 50.00 and ValorSaque 20.00 become Valor
                        // 70.00.
                        if (transacao.ValorSaque > 0)
                        {
                            transacao.Valor = Math.Round(transacao.Valor + transacao.ValorSaque, 2);
                        }

                        // Pass 1 takes copy 1 and pass 2 takes copy 2. A blank copy is skipped.
                        for (int i = 1; i <= 2; i++)
                        {
                            string texto = null;

                            if (i == 1)
                            {
                                texto = transacao.ComprovanteVia1;
                            }
                            else if (i == 2)
                            {
                                texto = transacao.ComprovanteVia2;
                            }

                            if (!Util.IsNullOrTrimEmpty(texto))
                            {
                                bool usarAjustePosicaoCorteGuilhotina = false;
                                int linhasMetadeComprovanteGuilhotina = 1;
                                var linhasTexto = new List<string>();

                                // Only copy 2 gets leading padding. It gets six blank lines when
                                // there is no guillotine, and five blank lines plus a cut
                                // somewhere after them when there is one.
                                if (i > 1)
                                {
                                    if (corteGuilhotina == TiposCorteGuilhotina.NaoPossui)
                                    {
                                        for (int j = 1; j <= 6; j++)
                                        {
                                            linhasTexto.Add(" ");
                                        }
                                    }
                                    else
                                    {
                                        usarAjustePosicaoCorteGuilhotina = true;

                                        // linhasMetadeComprovanteGuilhotina becomes 0 for
                                        // SemEspacamento, 2 for ComUmEspacamento, 3 for
                                        // ComDoisEspacamentos, and stays 1 for any other setting.
                                        // It decides how far into copy 2 the cut is placed.
                                        if (ajustePosicaoCorteGuilhotina == TiposAjustePosicaoCorteGuilhotina.SemEspacamento)
                                        {
                                            linhasMetadeComprovanteGuilhotina = 0;
                                        }
                                        else if (ajustePosicaoCorteGuilhotina == TiposAjustePosicaoCorteGuilhotina.ComUmEspacamento)
                                        {
                                            linhasMetadeComprovanteGuilhotina = 2;
                                        }
                                        else if (ajustePosicaoCorteGuilhotina == TiposAjustePosicaoCorteGuilhotina.ComDoisEspacamentos)
                                        {
                                            linhasMetadeComprovanteGuilhotina = 3;
                                        }

                                        for (int j = 1; j <= 5; j++)
                                        {
                                            linhasTexto.Add(" ");
                                        }
                                    }
                                }
                                // CRLF is reduced to LF first so that splitting on '\n' leaves no
                                // stray '\r' at line ends.
                                texto = texto.Replace("\r\n", "\n");
                                linhasTexto.AddRange(texto.Split('\n'));

                                string[] arrayTexto = linhasTexto.ToArray();

                                if (usarAjustePosicaoCorteGuilhotina)
                                {
                                    // No separator is added before a copy's first line, so copy
                                    // 2's first padding line is appended straight after copy 1's
                                    // last line.
                                    for (int j = 1; j <= arrayTexto.Length; j++)
                                    {
                                        if (j > 1)
                                        {
                                            textoImpressao += "\r\n";
                                        }

                                        textoImpressao += arrayTexto[j - 1];

                                        if (usarAjustePosicaoCorteGuilhotina && j >= 3 * (linhasMetadeComprovanteGuilhotina + 1))
                                        {
                                            if (corteGuilhotina == TiposCorteGuilhotina.CorteParcial)
                                            {
                                                textoImpressao += Util.TagAcionarGuilhotinaCorteParcial;
                                            }
                                            else if (corteGuilhotina == TiposCorteGuilhotina.CorteTotal)
                                            {
                                                textoImpressao += Util.TagAcionarGuilhotinaCorteTotal;
                                            }

                                            usarAjustePosicaoCorteGuilhotina = false;
                                        }
                                    }
                                }
                                else
                                {
                                    // Without a guillotine, copy 2's six blank lines are joined
                                    // like any other lines.
                                    textoImpressao += string.Join("\r\n", arrayTexto);
                                }
                            }
                        }

                        // The text is sent with the card payment description and the possibly
                        // increased Valor. A transaction whose text is empty is skipped and does
                        // not count as a failure.
                        if (textoImpressao.Length > 0 && !ComunicacaoImpressoraNaoFiscal.ImprimirComprovanteCreditoDebito(CacheDados.DescricaoFormaPgtoCartaoECF, transacao.Valor, textoImpressao, true))
                        {
                            falhaImpressao = true;
                            break;
                        }
                    }
                }

                ControleECF.ImprimindoTEF = false;

                return !falhaImpressao;
            }
            else
            {
                // Fiscal route: a retry loop. The flags record which fiscal document is still
                // open, so a retry can close it first. transacoesComSaqueSomado makes sure a
                // withdrawal is added to Valor only once across retries.
                bool tentarNovamente = false;
                bool falhaImpressao = false;
                bool relatorioGerencialAberto = false;
                bool comprovanteCreditoDebitoAberto = false;
                bool falhaAberturaComprovante = false;
                bool sucesso = false;
                var transacoesComSaqueSomado = new List<TransacaoDTEF>();

                do
                {
                    tentarNovamente = false;
                    falhaImpressao = false;
                    falhaAberturaComprovante = false;

                    // On a retry, the document left open by the failed attempt is closed first. A
                    // failure to close it is not treated as a print failure.
                    if (relatorioGerencialAberto)
                    {
                        sucesso = ComunicacaoECF.FecharRelatorioGerencial();

                        if (sucesso)
                        {
                            relatorioGerencialAberto = false;
                        }
                    }
                    else if (comprovanteCreditoDebitoAberto)
                    {
                        sucesso = ComunicacaoECF.FecharComprovanteCreditoDebito();

                        if (sucesso)
                        {
                            comprovanteCreditoDebitoAberto = false;
                        }
                    }

                    if (!falhaImpressao)
                    {
                        // In management report mode one report holds every transaction. Otherwise
                        // each transaction gets its own credit/debit voucher.
                        if (relatorioGerencial)
                        {
                            sucesso = ComunicacaoECF.AbrirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialTEF, "TEF");
                            if (sucesso)
                            {
                                relatorioGerencialAberto = true;
                            }
                            else
                            {
                                falhaImpressao = true;
                            }
                        }
                    }

                    if (!falhaImpressao)
                    {
                        // Counts the transactions so that, inside a single report, copy 1 of the
                        // second and later transactions also gets the padding and cut that
                        // separate receipts.
                        int contadorTransacoes = 0;

                        foreach (TransacaoDTEF transacao in conjuntoTransacoesDTEF.Transacoes)
                        {
                            contadorTransacoes++;

                            if (!Util.IsNullOrTrimEmpty(transacao.ComprovanteVia1) || !Util.IsNullOrTrimEmpty(transacao.ComprovanteVia2))
                            {
// Quando possuir Saque, o valor completo está em ValorSaque. O Valor apenas contém o que deve ser debitado da conta do cliente
                                if (transacao.ValorSaque > 0 && !transacoesComSaqueSomado.Contains(transacao))
                                {
                                    transacoesComSaqueSomado.Add(transacao);
                                    transacao.Valor = Math.Round(transacao.Valor + transacao.ValorSaque, 2);
                                }

                                if (!relatorioGerencial)
                                {
                                    // The voucher is opened against the set's
                                    // IdentificacaoOperacao with the card payment description and
                                    // a Valor that already includes any withdrawal.
                                    AberturaComprovanteCreditoDebito comprovante = new AberturaComprovanteCreditoDebito
                                                                                       {
                                                                                           Coo = conjuntoTransacoesDTEF.IdentificacaoOperacao,
                                                                                           DescricaoFormaPagamento = CacheDados.DescricaoFormaPgtoCartaoECF,
                                                                                           Valor = transacao.Valor
                                                                                       };

                                    sucesso = ComunicacaoECF.AbrirComprovanteCreditoDebito(comprovante);

                                    if (sucesso)
                                    {
                                        comprovanteCreditoDebitoAberto = true;
                                    }
                                    else
                                    {
                                        // A failure to open the voucher leaves the transaction
                                        // loop. Further down it switches the run to management
                                        // report mode and retries without asking the operator.
                                        falhaAberturaComprovante = true;
                                        break;
                                    }
                                }

                                for (int i = 1; i <= 2; i++)
                                {
                                    // Usado para indicar se deve-se executar o acionamento da guilhotina caso exista e esteja habilitada na getão
                                    bool usarAjustePosicaoCorteGuilhotina = false;
                                    int linhasMetadeComprovanteGuilhotina = 1;
                                    string texto = null;
                                    var linhasTexto = new List<string>();

                                    // The padding and cut rules match the queue route, except that
                                    // in report mode they also apply before copy 1 of every
                                    // transaction after the first.
                                    if (i > 1 || (relatorioGerencial && contadorTransacoes > 1))
                                    {
                                        if (corteGuilhotina == TiposCorteGuilhotina.NaoPossui)
                                        {
                                            for (int j = 1; j <= 6; j++)
                                            {
                                                linhasTexto.Add(" ");
                                            }
                                        }
                                        else
                                        {
                                            usarAjustePosicaoCorteGuilhotina = true;

                                            if (ajustePosicaoCorteGuilhotina == TiposAjustePosicaoCorteGuilhotina.SemEspacamento)
                                            {
                                                linhasMetadeComprovanteGuilhotina = 0;
                                            }
                                            else if (ajustePosicaoCorteGuilhotina == TiposAjustePosicaoCorteGuilhotina.ComUmEspacamento)
                                            {
                                                linhasMetadeComprovanteGuilhotina = 2;
                                            }
                                            else if (ajustePosicaoCorteGuilhotina == TiposAjustePosicaoCorteGuilhotina.ComDoisEspacamentos)
                                            {
                                                linhasMetadeComprovanteGuilhotina = 3;
                                            }

                                            for (int j = 1; j <= 5; j++)
                                            {
                                                linhasTexto.Add(" ");
                                            }
                                        }
                                    }

                                    if (i == 1)
                                    {
                                        texto = transacao.ComprovanteVia1;
                                    }
                                    else if (i == 2)
                                    {
                                        texto = transacao.ComprovanteVia2;
                                    }

                                    if (!Util.IsNullOrTrimEmpty(texto))
                                    {
                                        linhasTexto.AddRange(texto.Replace("\r\n", "\n").Split('\n'));
                                        string[] arrayTexto = linhasTexto.ToArray();

                                        string textoParaIncluir = string.Empty;
                                        int contIteracoes = 0;

                                        for (int j = 1; j <= arrayTexto.Length; j++)
                                        {
                                            if (j > 1)
                                            {
                                                textoParaIncluir += "\r\n";
                                            }

                                            textoParaIncluir += arrayTexto[j - 1];

                                            const int linhasNormais = 3;

                                            if (j%linhasNormais == 0)
                                            {
                                                contIteracoes++;

                                                if (relatorioGerencial)
                                                {
                                                    sucesso = ComunicacaoECF.ImprimirTextoEmRelatorioGerencial(textoParaIncluir);
                                                }
                                                else
                                                {
                                                    sucesso = ComunicacaoECF.ImprimirTextoEmComprovanteCreditoDebito(textoParaIncluir);
                                                }

                                                if (!sucesso)
                                                {
                                                    falhaImpressao = true;
                                                    break;
                                                }
                                                else
                                                {
                                                    if (usarAjustePosicaoCorteGuilhotina && contIteracoes > linhasMetadeComprovanteGuilhotina)
                                                    {
                                                        ComunicacaoECF.AcionarGuilhotina(corteGuilhotina == TiposCorteGuilhotina.CorteTotal, false);
                                                        usarAjustePosicaoCorteGuilhotina = false;
                                                    }
                                                }

                                                textoParaIncluir = string.Empty;
                                            }
                                        }

                                        // A failed block abandons the copy, and the checks below
                                        // pass the failure up through the copy loop and the
                                        // transaction loop.
                                        if (falhaImpressao)
                                        {
                                            break;
                                        }
                                        else
                                        {
                                            if (textoParaIncluir.Length > 0)
                                            {
                                                if (relatorioGerencial)
                                                {
                                                    sucesso = ComunicacaoECF.ImprimirTextoEmRelatorioGerencial(textoParaIncluir);
                                                }
                                                else
                                                {
                                                    sucesso = ComunicacaoECF.ImprimirTextoEmComprovanteCreditoDebito(textoParaIncluir);
                                                }
                                                if (!sucesso)
                                                {
                                                    falhaImpressao = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }

                                if (falhaImpressao)
                                {
                                    break;
                                }
                                else
                                {
                                    // Each transaction's voucher is closed after both copies. A
                                    // failure to close counts as a print failure and leaves the
                                    // voucher flagged as open for the retry.
                                    if (!relatorioGerencial)
                                    {
                                        sucesso = ComunicacaoECF.FecharComprovanteCreditoDebito();
                                        if (sucesso)
                                        {
                                            comprovanteCreditoDebitoAberto = false;
                                        }
                                        else
                                        {
                                            falhaImpressao = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        // An opening failure retries straight away in report mode. falhaImpressao
                        // is still false here, so no prompt is shown.
                        if (falhaAberturaComprovante)
                        {
                            tentarNovamente = true;
                            relatorioGerencial = true;
                        }
                        else if (relatorioGerencial)
                        {
                            sucesso = ComunicacaoECF.FecharRelatorioGerencial();
                            if (sucesso)
                            {
                                relatorioGerencialAberto = false;
                            }
                            else
                            {
                                falhaImpressao = true;
                            }
                        }
                    }

                    // Answering yes retries, always in management report mode whatever the
                    // original mode was. Answering no ends the loop and the method returns false.
                    if (falhaImpressao)
                    {
                        string textoMsgErro = "Houve um problema na impressão do comprovante TEF. Verifique se a impressora está ligada, com papel, e com os cabos conectados corretamente.\r\n\r\nDeseja tentar novamente?";
                        if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(textoMsgErro, TiposMensagem.Erro))
                        {
                            Util.GerarLog(TiposLog.PDV, "ERRO na impressão do comprovante TEF. Apresentou mensagem: " + textoMsgErro + " - Usuário respondeu SIM");

                            tentarNovamente = true;
                            relatorioGerencial = true;
                        }
                        else
                        {
                            Util.GerarLog(TiposLog.PDV, "ERRO na impressão do comprovante TEF. Apresentou mensagem: " + textoMsgErro + " - Usuário respondeu NÃO");
                        }
                    }
                } while (tentarNovamente);

                ControleECF.ImprimindoTEF = false;

                // False means the last attempt failed and the operator declined to retry.
                return !falhaImpressao;
            }
        }

        /// <summary>
        /// Método que finaliza um conjunto de transações de DTEF
        /// </summary>
        /// <param name="conjuntoTransacoesDTEF">Objeto com o conjunto de transações do DTEF em questão</param>
        /// <param name="confirmarTransacoes">True para confirmar a transação e false para cancelá-la</param>
        public static void FinalizarConjuntoTransacoesDTEF(ConjuntoTransacoesDTEF conjuntoTransacoesDTEF, bool confirmarTransacoes)
        {
            // Payment details are updated from PagamentosOperacaoVinculada only when DTEF reports
            // success. The swap argument depends on whether PDV.TrocaFormasPgtoAtual is set, not
            // on the transactions themselves.
            if (DTEF.FinalizarConjuntoTransacoes(conjuntoTransacoesDTEF, confirmarTransacoes))
            {
                finalizarDetalhesConjuntoTransacoesDTEF(conjuntoTransacoesDTEF, conjuntoTransacoesDTEF.PagamentosOperacaoVinculada,
                                                        confirmarTransacoes, PDV.TrocaFormasPgtoAtual != null);

                if (conjuntoTransacoesDTEF.Transacoes != null)
                {
                    foreach (TransacaoDTEF transacao in conjuntoTransacoesDTEF.Transacoes)
                    {
                        // After a successful finalization the transactions no longer refer to
                        // their pending records.
                        transacao.Pendencia = null;
                    }
                }
            }
            else
            {
                Util.GerarLog(TiposLog.PDV, "Finalização da transação NÃO foi bem sucedida!");
            }

            // The retain-coupon alert is shown whenever an undo was requested, even if the DTEF
            // finalization call itself failed.
            if (!confirmarTransacoes)
            {
                string notificacao = "Transação não efetuada. Favor reter o Cupom.";
                Util.GerarLog(TiposLog.PDV, "Apresentou mensagem: " + notificacao);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(notificacao, TiposMensagem.Alerta);
            }

        }

        /// <summary>
        /// Método que recupera todas as pendências de um determinado sistema TEF
        /// </summary>
        /// <param name="sistemaTEF">Sistema TEF do qual deve-se recuperar as pendências</param>
        /// <returns>Retorna a lista de pendências encontrada</returns>
        private static List<PendenciaTEF> recuperarPendencias(SistemasTEF sistemaTEF)
        {
            // The session is cleared before querying, so the pending items are loaded by this
            // query rather than taken from objects the session already holds.
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            NHibernate.ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(PendenciaTEF))
                .Add(Restrictions.Eq("IdPDV", (int)Sistema.NumeroTerminal));

            // For PGWeb, rows with a null SistemaTEFNumerico are included as well. Every other
            // system needs an exact match.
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

            // Objects are loaded and unproxied one level deeper than DAO.ComInfoVendaPagamentos,
            // so the sale, receita and payment references read by the callers are already loaded.
            const int nivelDetalhe = DAO.ComInfoVendaPagamentos+1;

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<PendenciaTEF>(Sistema.Sessao,
                                                                        criteria, nivelDetalhe);
        }

        /// <summary>
        /// Método que inicializa o SiTef
        /// </summary>
        /// <returns>Retorna um objeto descrevendo o resultado da operação de inicialização do SiTEf</returns>
        private static ResultadoMetodo inicializarCliSiTef()
        {
            // Both early exits return a failure with no message, so nothing is shown to the
            // operator.
            if (Sistema.Registro.PostoGaragem)
            {
                return new ResultadoMetodo(false);
            }

            if (!Sistema.ExisteImpressoraConectada)
            {
                return new ResultadoMetodo(false);
            }

            string enderecoServidorSiTef = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.EnderecoGPSiTef);
            string identificacaoLojaSiTef = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.IdentificacaoLojaGPSiTef);

            // The server address and the store identification are both required. A blank value
            // fails with a message before the client library is touched.
            if (Util.IsNullOrTrimEmpty(enderecoServidorSiTef))
            {
                return new ResultadoMetodo(false, "O endereço do servidor de TEF Dedicado não foi configurado.\r\nNão será possível realizar transações TEF.");
            }

            if (Util.IsNullOrTrimEmpty(identificacaoLojaSiTef))
            {
                return new ResultadoMetodo(false, "A identificação do estabelecimento perante o TEF Dedicado não foi configurada.\r\nNão será possível realizar transações TEF.");
            }

            // Configurar runs only after Inicializar succeeds. Pending items are handled only
            // after both succeed, and the result returned is Configurar's result.
            ResultadoMetodo retorno = CliSiTef.Inicializar(Sistema.HabilitarProgramaCieloPremia, utilizaTicketCarSiTef, utilizaValeCardSiTef);

            if (retorno.Sucesso)
            {
                var parametrosConfigurarAdicionais = new List<string>();

                if (Sistema.HabilitarProgramaCieloPremia)
                {
                    parametrosConfigurarAdicionais.Add("VersaoAutomacaoCielo=CODIGO_AUTOMACAO");
                }

                //TicketCar
                if (utilizaTicketCarSiTef && !CacheDados.UtilizarModuloTicketCarSiTefAntigo && !ComunicacaoECF.Console && ComunicacaoECF.DadosECFAtual != null && !Util.IsNullOrTrimEmpty(ComunicacaoECF.DadosECFAtual.NumeroSerie))
                {
                    parametrosConfigurarAdicionais.Add("LojaECF=0001");
                    parametrosConfigurarAdicionais.Add("CaixaECF=" + ComunicacaoECF.DadosECFAtual.NumeroECF.ToString("000"));
                    parametrosConfigurarAdicionais.Add("NumeroSerieECF=" + ComunicacaoECF.DadosECFAtual.NumeroSerie);
                }

                string parametrosManuais = string.Empty;
                if (parametrosConfigurarAdicionais.Count > 0)
                {
                    // Example: parameters "A=1" and "B=2" give "[A=1;B=2;]". With no parameters an
                    // empty string is passed.
                    parametrosManuais = "[" + string.Join(";", parametrosConfigurarAdicionais) + ";]";
                }

                retorno = CliSiTef.Configurar(enderecoServidorSiTef, identificacaoLojaSiTef,
                    "PV" +  Sistema.NumeroTerminal.ToString("000000"), parametrosManuais);

                if (retorno.Sucesso)
                {
                    tratarPendenciasSiTefAposQuedaSistema();
                }

                // Correspondent banking is switched on only by the exact profile value "s". It is
                // evaluated even when Configurar failed, and it is never switched off here.
                if ((LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.HabilitarCorrespondenteBancario) == "s"))
                {
                    Sistema.CorrespondenteBancarioAtivo = true;
                }
            }

            return retorno;
        }

        public static bool VerificarSeGerenciadorTEFDiscadoFoiInicializado(int idGerenciador)
        {
            // Linear search of the managers already recorded as initialized, matching on
            // CodigoInterno. An empty list yields false.
            bool foiInicializado = false;

            foreach (GerenciadorTEFDiscado gerenciadorInicializado in gerenciadoresTEFDiscadoInicializados)
            {
                if (gerenciadorInicializado.CodigoInterno == idGerenciador)
                {
                    foiInicializado = true;
                    break;
                }
            }

            return foiInicializado;
        }

        /// <summary>
        /// Método que verifica se um gerenciador está ativo, e caso não esteja, inicializa-o
        /// </summary>
        /// <param name="gerenciadorId">Código do gerenciador</param>
        /// <param name="mostrarMsgsStatusProcessamento">Indica se devem ser mostradas mensagens sobre o andamento do processamento</param>
        /// <returns>Retorna true se o gerenciador está ativo ou foi inicializado com sucesso</returns>
        public static bool VerificarAtivacaoGerenciador(int gerenciadorId, bool mostrarMsgsStatusProcessamento)
        {
            // Looks up the manager by id and then applies the same check-and-start logic as the
            // overload below.
            return VerificarAtivacaoGerenciador(obterGerenciadorPorId(gerenciadorId), mostrarMsgsStatusProcessamento);
        }


        /// <summary>
        /// Método que verifica se um gerenciador está ativo, e caso não esteja, inicializa-o
        /// </summary>
        /// <param name="gerenciador">Gerenciador que receberá o teste de ativação</param>
        /// <param name="mostrarMsgsStatusProcessamento">Indica se devem ser mostradas mensagens sobre o andamento do processamento</param>
        /// <returns>Retorna true se o gerenciador está ativo ou foi inicializado com sucesso</returns>
        public static bool VerificarAtivacaoGerenciador(GerenciadorTEFDiscado gerenciador,
            bool mostrarMsgsStatusProcessamento)
        {
            // Records whether the status panel has already been hidden, so the final block does
            // not hide it a second time.
            bool mostrarMsgOcultarStatusProcessamento = false;
            bool janelaPossivelmenteOcultaFoiMostrada = false;

            if (mostrarMsgsStatusProcessamento)
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Verificando gerenciador " + gerenciador.Nome);
            }

            // janelaPossivelmenteOcultaFoiMostrada is passed by ref to every check, so it stays
            // set if any check reports it.
            bool gerenciadorAtivo = Funcoes.VerificarAtivacaoGerenciador(gerenciador, ref janelaPossivelmenteOcultaFoiMostrada);

            if (!gerenciadorAtivo)
            {
                // The manager coded CODIGO_INTERNO_OUTROS is never started. When it is inactive
                // the operator is told it is not installed and false is returned.
                if (gerenciador.CodigoInterno == GerenciadorTEFDiscado.CODIGO_INTERNO_OUTROS)
                {
                    if (mostrarMsgsStatusProcessamento)
                    {
                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    }

                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O Gerenciador " + gerenciador.Nome + " não está instalado, portanto não poderá ser usado.", TiposMensagem.Informacao);

                    return false;
                }

                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O Gerenciador " + gerenciador.Nome + " não está ativo e será ativado agora.", TiposMensagem.Informacao);

                if (mostrarMsgsStatusProcessamento)
                {
                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Verificando gerenciador " + gerenciador.Nome);
                }

                Util.GerarLog(TiposLog.TEF, "Inicializando Gerenciador " + gerenciador.Nome);

                // After a successful launch the thread blocks for 5 s and checks, then up to twice
                // more after 3 s each, which means up to 11 s of waiting and three checks. A
                // failed launch skips every check and ends with gerenciadorAtivo still false.
                if (InicializarGerenciador(gerenciador))
                {
                    System.Threading.Thread.Sleep(5000);

                    Util.GerarLog(TiposLog.TEF, "Verificando ativação do Gerenciador " + gerenciador.Nome);

                    gerenciadorAtivo = Funcoes.VerificarAtivacaoGerenciador(gerenciador, ref janelaPossivelmenteOcultaFoiMostrada);

                    if (!gerenciadorAtivo)
                    {
                        System.Threading.Thread.Sleep(3000);

                        Util.GerarLog(TiposLog.TEF, "Verificando ativação do Gerenciador " + gerenciador.Nome + " (2)");

                        gerenciadorAtivo = Funcoes.VerificarAtivacaoGerenciador(gerenciador,
                            ref janelaPossivelmenteOcultaFoiMostrada);

                        if (!gerenciadorAtivo)
                        {
                            System.Threading.Thread.Sleep(3000);

                            Util.GerarLog(TiposLog.TEF, "Verificando ativação do Gerenciador " + gerenciador.Nome + " (3)");

                            gerenciadorAtivo = Funcoes.VerificarAtivacaoGerenciador(gerenciador,
                                ref janelaPossivelmenteOcultaFoiMostrada);
                        }
                    }
                }


                if (!gerenciadorAtivo)
                {
                    if (mostrarMsgsStatusProcessamento)
                    {
                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                        mostrarMsgOcultarStatusProcessamento = true;
                    }

                    // The error text depends on whether any check reported the possibly hidden
                    // window: a manager that stopped responding, or one that could not be started.
                    if (janelaPossivelmenteOcultaFoiMostrada)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                            "ATENÇÃO: Houve algum problema com o Gerenciador " + gerenciador.Nome +
                            ", que não respondeu à última requisição. Reinicie o Gerenciador manualmente ou reinicie o computador para que o TEF volte a funcionar normalmente." +
                            "\r\n\r\nPor enquanto, não será possível realizar transações TEF utilizando esse gerenciador.", TiposMensagem.Erro);
                    }
                    else
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO: Não foi possível inicializar o Gerenciador " + gerenciador.Nome
                            + ".\r\n\r\nNão será possível realizar transações TEF utilizando esse gerenciador.", TiposMensagem.Erro);
                    }
                }
            }


            // Hides the status panel at the end unless the failure branch has already hidden it.
            if (mostrarMsgsStatusProcessamento)
            {
                if (!mostrarMsgOcultarStatusProcessamento)
                {
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                }
            }

            return gerenciadorAtivo;
        }

        public static bool InicializarGerenciador(GerenciadorTEFDiscado gerenciador)
        {
            try
            {
                // The process is only launched and never waited for. Disposing the Process object
                // releases its handle without stopping the program, and readiness is left to the
                // caller's later checks.
                using (System.Diagnostics.Process programa = new System.Diagnostics.Process())
                {
                    programa.StartInfo.FileName = gerenciador.Executavel;
                    programa.Start();
                }

                return true;
            }
            catch (Exception ex)
            {
                string erro = Util.GetExceptionDetails(ex);
                Util.GerarLog(TiposLog.Sistema, "Erro na inicialização do Gerenciador " + gerenciador.Nome + " : " + erro);

                return false;
            }
        }

        public static TransacaoTEFDiscado OpcoesAdministrativasTEFDiscado(GerenciadorTEFDiscado gerenciador)
        {
            // Opening the administrative options is delegated entirely to Funcoes for the given
            // manager.
            return Funcoes.AbrirOpcoesAdministrativas(gerenciador);
        }
    }
}
