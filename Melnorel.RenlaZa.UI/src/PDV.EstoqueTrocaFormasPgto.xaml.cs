/*
 * Runs several cashier-screen operations for the PDV window, each as a private method that chains
 * modal dialogs and stops at the first cancel or empty result. The methods share state through
 * static holders: CacheDados flags for cashier (PDV) versus order-taking (PDA) mode,
 * Business.PDV's ticket being edited, current sale and in-progress payment swap, and Sistema's
 * last cash register and terminal records. The shelf stock report goes through these steps in
 * order: filter dialog, stock lookup, report-type choice, movement query, output choice, and then
 * the A4 viewer, a text message box or the fiscal printer (ECF). Switching modes and finalizing a
 * pre-bill both end at RetornarCaixaLivre. Swapping payment methods checks parameters and
 * authorization, records the swap and then hands control to the payment screen.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.ServiceProcess;
using System.Windows.Threading;

using AMS.Profile;

using NHibernate;
using FirebirdSql.Data.FirebirdClient;
using CrystalDecisions.CrystalReports.Engine;
using SAPBusinessObjects.WPF.Viewer;

using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Reports;
using Cheque = Melnorel.RenlaZa.Data.Cheque;
using Cliente = Melnorel.RenlaZa.Data.Cliente;
using Funcionario = Melnorel.RenlaZa.Data.Funcionario;
using Pessoa = Melnorel.RenlaZa.Data.Pessoa;
using Produto = Melnorel.RenlaZa.Data.Produto;
using Usuario = Melnorel.RenlaZa.Data.Usuario;

namespace Melnorel.RenlaZa.UI
{
    using DAO = Melnorel.RenlaZa.Business.DAO;
    partial class PDV
    {
        //------------------------------------------------------------------------------------//
        private void prepararEmissaoRelatorioEstoquePrateleira()
        {
            //EFETUAR LIMPEZA DE SESSÃO CASO ESTEJA ÓRFÃ (CASO ESTEJA)
            Sistema.Sessao.Clear();

            //CASO ESTEJA NO PDA, PEGAR OS DADOS MAIS RECENTES DA PRÉ-CONTA DO VERDADEIRO CAIXA DE ORIGEM
            if (CacheDados.ExecutandoAplicativoPDA)
                Business.PreConta.AtualizarDadosUltimoCaixaAberto();

            // The filter dialog is owned by the active window and set topmost. A closed or
            // cancelled dialog yields null or false, and GetValueOrDefault turns both into an
            // early return.
            Nullable<bool> rDialog;
            FiltroRelatorioEstoque wFiltro = new FiltroRelatorioEstoque();
            wFiltro.Owner = UIFunctions.ObterJanelaAtiva();
            wFiltro.ShowActivated = true;
            wFiltro.Topmost = true;
            rDialog = wFiltro.ShowDialog();
            if (!rDialog.GetValueOrDefault()) return;

            // Stocks are looked up only for the level-2 products picked in the filter. An empty or
            // null list ends the operation with a warning before the report type is asked.
            List<EstoqueProdutoLocal> listaEstoques = Business.Produto.RecuperarEstoquesReferentesCoberturaAtual(wFiltro.ProdutosNivel2Selecionados);
            if (listaEstoques.IsNullOrEmpty())
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existe nenhum produto vinculado a este local de estoque (cobertura/prateleira)", TiposMensagem.Atencao);
                return;
            }

            //Escolher detalhes do relatório
            List<ItemListaOpcoes> itensDecisao = new List<ItemListaOpcoes>();
            // These ids are tested later: id 2 selects the counting sheet, and any other id gives
            // the stock position.
            itensDecisao.Add(new ItemListaOpcoes(1, "Posição de Estoque"));
            itensDecisao.Add(new ItemListaOpcoes(2, "Planilha de Contagem"));
            // Any processing status still shown is hidden before the operator is asked to choose.
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            RetornoComunicacaoUsuario ret = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Relatório de Estoque", itensDecisao, true, false, "Selecione o tipo de relatório");
            if (ret.Resultado != TiposRetornoComunicacaoUsuario.ConteudoPreenchido) return;
            // The cast assumes the returned content is one of the items just offered.
            // tipoRelatorio is reused below for the output choice, so planilha must be captured
            // here, before that reuse.
            int tipoRelatorio = (ret.Conteudo as ItemListaOpcoes).Id;
            bool planilha = tipoRelatorio == 2;

            //Fazer consulta no banco de dados
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando dados de estoque");
            bool exibirInterferenciasSaidas = false;
            // Output interferences are considered only for the stock position. For the counting
            // sheet the flag stays false whatever the parameter holds, and the parameter counts as
            // enabled only when it equals exactly "s".
            if (!planilha) exibirInterferenciasSaidas = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.EstoqueExibirInterferenciasSaidas02) == "s";
            // The list is reordered by the configured parameter before it is passed to the
            // shift-movement query.
            listaEstoques = Business.Produto.OrdenarProdutosPrateleiraConformeParametro(listaEstoques);
            List<EstoqueProdutoLocalResumoTurno> listaVendasEntradasSaidasAjustes = Business.Produto.RecuperarMovimentacaoEstoquesPrateleiraNesteTurno(listaEstoques, exibirInterferenciasSaidas);
            if (listaVendasEntradasSaidasAjustes.IsNullOrEmpty())
            {
                // The status indicator shown at the start of the query is hidden before the
                // warning, so it does not stay on screen after the early return.
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existe nenhuma movimentação de estoque para ser apresentada no relatório", TiposMensagem.Atencao);
                return;
            }

            //Escolher forma de saída
            itensDecisao = new List<ItemListaOpcoes>();
            // Option 1 (screen) is always offered. Option 2 (ECF) needs a connected printer, and
            // option 3 (A4) is left out in the national-standard client version. For example, with
            // no printer and that version, only option 1 remains.
            itensDecisao.Add(new ItemListaOpcoes(1, "Visualizar na tela"));
            if (Sistema.ExisteImpressoraConectada) itensDecisao.Add(new ItemListaOpcoes(2, "Imprimir no ECF"));
            if (!Sistema.VersaoClientePadraoNacional) itensDecisao.Add(new ItemListaOpcoes(3, "Visualizar/imprimir no formato A4"));
            // With a single option the choice list is skipped and that option's id is used
            // directly.
            if (itensDecisao.Count > 1)
            {
                ret = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Relatório de Estoque", itensDecisao, true, false, "Selecione a saída do relatório");
                if (ret.Resultado != TiposRetornoComunicacaoUsuario.ConteudoPreenchido) return;
                tipoRelatorio = (ret.Conteudo as ItemListaOpcoes).Id;
            }
            else
                tipoRelatorio = itensDecisao[0].Id;

            //Exibir o relatório
            if (tipoRelatorio == 3) //NO FORMATO Relatório
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Preparando relatório de estoque");
                // On the A4 route, a report viewer window is filled with the movement summary and
                // the counting-sheet flag.
                VisualizacaoRelatorio wRel = new VisualizacaoRelatorio();
                wRel.PopularRelatorioEstoquePrateleira(listaVendasEntradasSaidasAjustes, planilha);
                wRel.Owner = UIFunctions.ObterJanelaAtiva();
                wRel.ShowActivated = true;
                //
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                // Failures while showing or printing the report are logged and reported to the
                // operator instead of leaving this method as an exception.
                try
                {
                    wRel.ShowDialog();
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Padrao, "ERRO ocorrido enquanto exibia o relatório de estoque: " + Util.GetExceptionDetails(ex));
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Ocorreu um erro no relatório.\r\n\r\nSe você estava tentando imprimir, verifique se realmente existe alguma impressora instalada e configurada no Windows", TiposMensagem.Erro);
                    // Closing the viewer after a failure can itself throw. Any such exception is
                    // swallowed, so the error message stays the only outcome.
                    try
                    {
                        wRel.DialogResult = false;
                        wRel = null;
                    }
                    catch
                    {
                    }
                }
            }
            else //IMPRIMIR (tela ou no ECF)
            {
                //Preparar conteúdo em formato texto puro
                string conteudo = Business.Produto.GerarRelatorioEstoquePrateleiraImpressaoECF(listaVendasEntradasSaidasAjustes, planilha);
                //Exibir resultado na tela OU no ECF
                if (tipoRelatorio == 1) //Tela
                {
                    // The same plain-text content serves both the screen and the ECF. On screen it
                    // is shown in Courier New, a fixed-width font, so the text columns keep their
                    // alignment.
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(conteudo, TiposMensagem.Texto, "Relatório de Estoque da Prateleira", new FontFamily("Courier New"));
                }
                else //Imprimir no ECF
                {
                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório de estoque");
                    // The text is printed as a managerial report under the stock report index
                    // taken from Fiscal. The status is hidden only after the print call returns.
                    ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialEstoque, conteudo);
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                }
            }
        }

        //------------------------------------------------------------------------------------//
        private void alternarEntrePDVePDA()
        {
            // The current PDA flag decides the direction of the switch. Each branch registers the
            // terminal's record on first use, sets the two mode flags to opposite values, renames
            // the module and returns to the free register screen.
            if (CacheDados.ExecutandoAplicativoPDA)
            {
                //ALTERNAR PARA O PDV
                if (Sistema.PDV == null)
                {
                    // The PDV record is fetched by terminal number only when none is registered
                    // yet, so later switches reuse it. The PDA branch follows the same rule.
                    Data.PDV pdv = Business.PDV.RecuperarPorId(Sistema.NumeroTerminal);
                    Sistema.RegistrarPDV(pdv);
                }

                // The ECF is reactivated before the mode flags change. The PDA branch deactivates
                // it at the same point.
                ComunicacaoECF.ReativarECF();
                // Both flags are set together, so exactly one of them is true after the switch.
                CacheDados.ExecutandoAplicativoPDA = false;
                CacheDados.ExecutandoAplicativoPDV = true;
                Util.DefinirNomesModuloPDV();
                RetornarCaixaLivre();
            }
            else
            {
                //ALTERNAR PARA O PDA
                if (Sistema.PDA == null)
                {
                    PDA pda = Business.PreConta.RecuperarPDAPorId(Sistema.NumeroTerminal);
                    Sistema.RegistrarPDA(pda);
                }

                ComunicacaoECF.DesativarECF();
                CacheDados.ExecutandoAplicativoPDA = true;
                CacheDados.ExecutandoAplicativoPDV = false;
                Util.DefinirNomesModuloPDA();
                RetornarCaixaLivre();
            }
        }
        
        //------------------------------------------------------------------------------------//
        private void finalizarAlteracoesPreConta()
        {
            // All commands are collected here and run in one transaction, so the new pre-bill
            // insert, any production orders and the ticket update succeed or fail together.
            List<ComandoBD> listaComandos = new List<ComandoBD>();
            // A ticket without a pre-bill gets a new one, stamped with the current CPU time.
            // Customer, agreement holder, vehicle, driver, mileage and hour-meter data are copied
            // from the current sale, and the insert is queued before the ticket update.
            if (Business.PDV.FichaEmEdicao.PreConta == null)
            {
                Business.PDV.FichaEmEdicao.PreConta = new Data.PreConta();
                Business.PDV.FichaEmEdicao.PreConta.DataHoraInicioOperacaoCPU = DateTime.Now;
                Business.PDV.FichaEmEdicao.PreConta.Cliente = Business.PDV.VendaAtual.Cliente;
                Business.PDV.FichaEmEdicao.PreConta.Conveniado = Business.PDV.VendaAtual.Conveniado;
                Business.PDV.FichaEmEdicao.PreConta.Veiculo = Business.PDV.VendaAtual.Veiculo;
                Business.PDV.FichaEmEdicao.PreConta.PlacaVeiculo = Business.PDV.VendaAtual.PlacaVeiculo;
                Business.PDV.FichaEmEdicao.PreConta.MarcaVeiculo = Business.PDV.VendaAtual.MarcaVeiculo;
                Business.PDV.FichaEmEdicao.PreConta.Motorista = Business.PDV.VendaAtual.Motorista;
                Business.PDV.FichaEmEdicao.PreConta.Kilometragem = Business.PDV.VendaAtual.Kilometragem;
                Business.PDV.FichaEmEdicao.PreConta.Horimetro = Business.PDV.VendaAtual.Horimetro;
                listaComandos.Add(new ComandoBD(Business.PDV.FichaEmEdicao.PreConta, TipoComandoBD.Inserir));
            }

            // Production orders are sent only when the parameter is "s". The list is passed by ref
            // so that commands can be added to the same transaction.
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.EnviarOrdemProducao) == "s")
                FilaProducao.EnviarOrdemProducao(Business.PDV.FichaEmEdicao, ref listaComandos);

            // The ticket is marked as released and the editing terminal number is cleared to 0
            // before its update is queued.
            Business.PDV.FichaEmEdicao.Situacao = SituacoesFichaPreConta.Liberada;
            Business.PDV.FichaEmEdicao.NumeroTerminalEditando = 0;
            listaComandos.Add(new ComandoBD(Business.PDV.FichaEmEdicao, TipoComandoBD.Atualizar));

            DAO.ExecutarComandosTransacionados(listaComandos);
            // The turnstile is informed only after the commit. It receives the ticket, the current
            // sale and the count of valid items recorded before editing, so this call must come
            // before those values are reset below.
            ComunicacaoCatraca.InformarAlteracaoConsumoItemFicha(Business.PDV.FichaEmEdicao, Business.PDV.VendaAtual, Business.PDV.QtdItensValidosPreContaAntesEdicao);
            // The edit state is cleared so that no later operation sees this ticket or its old
            // item count.
            Business.PDV.FichaEmEdicao = null;
            Business.PDV.QtdItensValidosPreContaAntesEdicao = 0;

            //PARA O PDV
            if (Sistema.VerificarAtualizacaoAutomatica(false, false)) {
                encerrarPDV(true);
            }

            RetornarCaixaLivre();
        }

        #region Operações

        //------------------------------------------------------------------------------------//
        private void consultarCPFCNPJ()
        {
            // The loop asks again whenever the number is neither a valid CPF nor a valid CNPJ.
            // Every pass resets the flags and cgc, so an invalid entry leaves nothing behind.
            string cgc = String.Empty;
            Boolean sair = false;
            Boolean ehCnpj = false;
            Boolean ehCpf = false;
            do
            {
                ehCnpj = false;
                ehCpf = false;
                cgc = String.Empty;
                sair = false;
                // The numeric entry accepts up to 14 digits. A cancel or null content ends the
                // method at once.
                RetornoComunicacaoUsuario ret = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("Consulta de CPF/CNPJ", "Informe o CPF ou CNPJ", false, 0, 0, null, null, 14, true, false, null, true);
                if (ret.Resultado != TiposRetornoComunicacaoUsuario.ConteudoPreenchido || ret.Conteudo == null) return;
                cgc = ret.Conteudo.ToString();
                //
                ehCpf = Util.CPFValido(cgc);
                if (!ehCpf)
                {
                    ehCnpj = Util.CNPJValido(cgc);
                    if (!ehCnpj)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O CPF ou CNPJ informado é inválido.", TiposMensagem.Alerta);
                        sair = true;
                        cgc = String.Empty;
                    }
                }
            } while (sair);

            if (cgc.IsNullOrTrimEmpty()) return;

            // A valid CNPJ shorter than 14 digits is left-padded with zeros. For example, a
            // 13-digit value gains one leading zero.
            if (cgc.Length < 14 & ehCnpj) cgc = cgc.PadLeft(14, '0');
            // The customer lookup may find no one. The check query still runs with the document,
            // the last register's current responsible person and movement date, a zero value and
            // an empty string.
            Pessoa cliente = Business.Cliente.RecuperarPorCPF_CNPJ(cgc);
            RetornoConsultaCheque resultadoConsultaCPFCNPJ = Business.Cheque.ConsultarCheque(cliente, cgc, null, Sistema.UltimoCaixa.ResponsavelAtual, Sistema.UltimoCaixa.DataMovimento, 0, String.Empty);

            // A null result means the query could not be done, which is different from a clean
            // result.
            if (resultadoConsultaCPFCNPJ == null)
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível realizar a consulta desse CPF/CNPJ", TiposMensagem.Atencao);
            else
            {
                TiposMensagem tipoMensagem = TiposMensagem.Informacao;
                string mensagem = (ehCpf ? Util.FormatarCPF(cgc) : Util.FormatarCNPJ(cgc)) + "\r\n\r\n";
                // An external service error takes priority and gives an error message. Next, an
                // occurrence from the external service or an internal Bloqueado result gives an
                // alert. Otherwise the message is informational and says no occurrence exists.
                if (resultadoConsultaCPFCNPJ.ErroConsultaServicoExterno)
                {
                    mensagem += "Houve um erro na consulta " + resultadoConsultaCPFCNPJ.NomeServicoExterno;
                    tipoMensagem = TiposMensagem.Erro;
                }
                else if (resultadoConsultaCPFCNPJ.ConsultaServicoExternoRetornouOcorrencia || resultadoConsultaCPFCNPJ.ResultadoConsultaInterna == TiposResultadoConsultaCheque.Bloqueado)
                {
                    mensagem += "CONSTA ocorrência para esse CPF/CNPJ";
                    tipoMensagem = TiposMensagem.Alerta;
                }
                else
                    mensagem += "NÃO consta ocorrência para esse CPF/CNPJ";

                //Perguntar se quer visualizar os detalhes da consulta
                mensagem += "\r\n\r\nDeseja ver os detalhes da consulta?";
                // The details window opens only if the operator answers yes. The message type set
                // above decides how the question is shown.
                if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Consulta de CPF/CNPJ", mensagem, tipoMensagem, true)) return;

                DetalhesConsultaCheque consulta = new DetalhesConsultaCheque(resultadoConsultaCPFCNPJ, null, cgc);
                consulta.Owner = UIFunctions.ObterJanelaAtiva();
                consulta.ShowActivated = true;
                consulta.Topmost = true;
                consulta.ShowDialog();
            }
        }

        //------------------------------------------------------------------------------------//
        private void visualizarHistoricoVendas()
        {
            // The history filter is owned by the active window. Cancelling it leaves without
            // querying anything.
            Nullable<bool> rDialog;
            FiltroHistoricoVendas wFiltro = new FiltroHistoricoVendas();
            wFiltro.Owner = UIFunctions.ObterJanelaAtiva();
            wFiltro.ShowActivated = true;
            rDialog = wFiltro.ShowDialog();
            if (!rDialog.GetValueOrDefault()) return;

            List<Data.Venda> listaVendas = null;
            Exception erro = null;
            ListaLancamentosGenericos lista = null;

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando vendas");
            // The PesquisaPFWin flag chooses between two sources that take the same filter values.
            // An exception is kept in erro and logged rather than rethrown, so the status is still
            // hidden before any message.
            if (wFiltro.PesquisaPFWin)
            {
                try
                {
                    listaVendas = Business.Venda.RecuperarVendasSelectDiretoHistoricoVendasPFWin(wFiltro.ClienteSelecionado, wFiltro.Placa, wFiltro.FuncionarioSelecionado, wFiltro.COO, wFiltro.NumDocPgto, wFiltro.DataInicioPeriodo, wFiltro.DataTerminoPeriodo);
                }
                catch(Exception ex)
                {
                    erro = ex;
                    Util.GerarLog(TiposLog.Padrao, "Erro na recuperação de vendas do PFWIN na operação Histórico de Vendas: " + Util.GetExceptionDetails(ex));
                }
            }
            else
            {
                try
                {
                    listaVendas = Business.Venda.RecuperarVendasSelectDiretoHistoricoVendasCFWin(wFiltro.ClienteSelecionado, wFiltro.Placa, wFiltro.FuncionarioSelecionado, wFiltro.COO, wFiltro.NumDocPgto, wFiltro.DataInicioPeriodo, wFiltro.DataTerminoPeriodo);
                }
                catch (Exception ex)
                {
                    listaVendas = null;
                    erro = ex;
                    Util.GerarLog(TiposLog.Padrao, "Erro na recuperação de vendas do CFWIN na operação Histórico de Vendas: " + Util.GetExceptionDetails(ex));
                }
            }
            // Only a non-empty result is wrapped for display. Otherwise lista stays null and the
            // operator sees the "no sales found" message.
            if (!listaVendas.IsNullOrEmpty())
            {
                lista = new ListaLancamentosGenericos();
                lista.AdicionarListaVendas(listaVendas);
            }
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            //Fazer alguns testes
            if (erro != null)
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível concluir a pesquisa do histórico de vendas.\r\n\r\nDetalhes: " + Util.GetExceptionDetails(erro), TiposMensagem.Erro);
            else
            {
                // This branch runs only when the query raised no error.
                if (!lista.IsNullOrEmpty())
                {
                    UltimosLancamentos w = new UltimosLancamentos(lista);
                    // The viewer receives the same filter criteria used for the query, together
                    // with the source flag.
                    w.HabilitarVisualizacaoHistoricoVendas(wFiltro.PesquisaPFWin, wFiltro.ClienteSelecionado, wFiltro.FuncionarioSelecionado, wFiltro.DataInicioPeriodo, wFiltro.DataTerminoPeriodo, wFiltro.Placa, wFiltro.COO, wFiltro.NumDocPgto);
                    w.ShowActivated = true;
                    w.Owner = UIFunctions.ObterJanelaAtiva();
                    w.ShowDialog();
                }
                else
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhuma venda foi encontrada através dos critérios informados");
            }
        }

        //------------------------------------------------------------------------------------//
        private void trocarFormasPgto()
        {
            // The swap is refused when none of the six consumption parameters allows it. The
            // client-linked-to-agreement parameter is numeric and counts when nonzero; the other
            // five count only when they equal "s".
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.FormaPagamentoPermitirConsumoConvenio) != "s" &&
                Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.FormaPagamentoPermitirConsumoClienteVinculadoConvenio)) == 0 &&
                LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.FormaPagamentoPermitirConsumoAvista) != "s" &&
                LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.FormaPagamentoPermitirConsumoCheque) != "s" &&
                LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.FormaPagamentoPermitirConsumoPrazo) != "s" &&
                LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.FormaPagamentoPermitirConsumoCartao) != "s"
                )
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhuma forma de pagamento pode ser trocada.\r\nPor favor, revise os parâmetros do sistema (grupo 1.23).", TiposMensagem.Atencao);
                return;
            }

            // The release level decides authorization: 0 blocks the swap, 4 needs no password, 1
            // needs an operator, 3 needs supervision, and any other nonzero value, such as 2,
            // needs management.
            int tipoLiberacao = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.FormaPagamentoLiberarConfigurarFormasPagamento));
            if (tipoLiberacao == 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A troca de formas de pagamento não está autorizada.", TiposMensagem.Atencao);
                return;
            }

            if (tipoLiberacao != 4)
            {
                PapeisUsuario papel = PapeisUsuario.Gerencia;
                if (tipoLiberacao == 1) papel = PapeisUsuario.Operador;
                else if (tipoLiberacao == 3) papel = PapeisUsuario.Supervisao;
                // A null user means no authorization was given. A successful authorization is
                // written to the audit trail with the authorizing user's id.
                Usuario supervisor = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Troca de Formas de Pagamento", papel);
                if (supervisor == null) return;
                Auditoria.Registrar("Autorizada troca de forma de pagamento através da senha de usuário autorizado", OperacoesTrilhaAuditoria.FormaPagamentoAutorizacaoLiberadaDescontoCreditoDebito, supervisor.Id);
            }

            //Capturar detalhes da troca de forma de pagamento
            TrocaFormasPagamento w = new TrocaFormasPagamento();
            w.Owner = UIFunctions.ObterJanelaAtiva();
            w.ShowActivated = true;
            w.Topmost = true;
            Nullable<bool> rDialog = w.ShowDialog();
            if (!rDialog.GetValueOrDefault()) return;

            // The total entered in the dialog becomes both the swap value and the amount shown on
            // the payment screen.
            Double totalReferencia = w.ValorTotalTroca;
            //
            Business.PDV.TrocaFormasPgtoAtual = new Data.TrocaFormasPagamento();
            Business.PDV.TrocaFormasPgtoAtual.Caixa = Sistema.UltimoCaixa;
            Business.PDV.TrocaFormasPgtoAtual.DataHoraCPU = DateTime.Now;
            Business.PDV.TrocaFormasPgtoAtual.EmAndamento = true;
            Business.PDV.TrocaFormasPgtoAtual.ValorTotal = totalReferencia;
            Business.PDV.TrocaFormasPgtoAtual.Cliente = w.Cliente;
            Business.PDV.TrocaFormasPgtoAtual.Conveniado = w.Conveniado;
            Business.PDV.TrocaFormasPgtoAtual.Veiculo = w.Veiculo;
            Business.PDV.TrocaFormasPgtoAtual.PlacaVeiculo = w.Placa;
            Business.PDV.TrocaFormasPgtoAtual.MarcaVeiculo = w.Marca;
            Business.PDV.TrocaFormasPgtoAtual.Motorista = w.Motorista;
            Business.PDV.TrocaFormasPgtoAtual.Kilometragem = w.KM;
            Business.PDV.TrocaFormasPgtoAtual.Horimetro = w.Horimetro;
            Business.PDV.TrocaFormasPgtoAtual.CPF_CNPJ_Cliente = w.CPF_CNPJ_Cliente;
            Business.PDV.TrocaFormasPgtoAtual.BloquearPagamentoCheque = w.BloquearPagamentoCheque;
            // The record returned by the employee identification is assigned back to the shared
            // field.
            Business.PDV.TrocaFormasPgtoAtual = identificarFuncionarioResponsavel(Business.PDV.TrocaFormasPgtoAtual);

            // The payment screen opens with the swap flag and the swap record, and the swap
            // continues from there.
            TelaPDV.ApresentarTelaPagamento(false, totalReferencia, trocaFormaPgto: true, trocaFormaPgtoAtual: Business.PDV.TrocaFormasPgtoAtual);
        }

        //------------------------------------------------------------------------------------//
        static private Data.TrocaFormasPagamento identificarFuncionarioResponsavel(Data.TrocaFormasPagamento troca)
        {
            // The method asks for an employee only when the swap has none, or one with an id of 0
            // or less, and the parameter is "s". In every other case, including a null swap, the
            // input is returned unchanged.
            if (troca != null && (troca.Funcionario == null || troca.Funcionario.Id <= 0))
            {
                if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.VendaIdentificarFuncionarioResponsavel) == "s")
                {
                    Funcionario respVenda = null;
                    Boolean repetir = false;
                    do
                    {
                        repetir = false;
                        // A cancel shows the mandatory-identification message and asks again. Any
                        // other result takes the content as a Funcionario, which may be null, and
                        // ends the loop.
                        RetornoComunicacaoUsuario retAnoteFiado = CacheDados.ComunicacaoUsuario.SolicitarIdentificacaoFuncionario("funcionário responsável");
                        if (retAnoteFiado.Resultado == TiposRetornoComunicacaoUsuario.Cancelada)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A identificação do funcionário é obrigatória.", TiposMensagem.Atencao, "Troca de Formas de Pagamento");
                            repetir = true;
                        }
                        else
                            respVenda = retAnoteFiado.Conteudo as Funcionario;
                    } while (repetir);
                    troca.Funcionario = respVenda;
                }
            }
            return troca;
        }

        //------------------------------------------------------------------------------------//
        private void calcularFrete()
        {
            // The freight calculation window is shown modally, owned by the active window. Its
            // result is not read here.
            CalculoCartaFrete w = new CalculoCartaFrete();
            w.ShowActivated = true;
            w.Owner = UIFunctions.ObterJanelaAtiva();
            w.ShowDialog();
        }

        #endregion
    }
}
