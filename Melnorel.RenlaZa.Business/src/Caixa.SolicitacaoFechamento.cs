/*
 * Runs the end-of-shift close of a cash box (caixa) and holds a few helpers around it.
 * SolicitarFechamento drives the whole flow. It checks SmartPos use and manager authorization,
 * blocks on old or excess pending fuelings, then gathers pump meter readings, tank measurements,
 * card terminal totals and counted amounts. It asks how the report should be output, builds the
 * report, closes the box, queues the email, shows and/or prints the report, and sends loyalty
 * points. Any cancel or failed check returns false before the report is built or the box is
 * closed. The other methods validate counted amounts, carry the last change amount into a new box,
 * and query withdrawal types through the shared NHibernate session in Sistema.Sessao.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System.Linq;
using Melnorel.RenlaZa.Data.Interfaces;
using NHibernate;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    public partial class Caixa
    {
        /// <summary>
        /// Returns false as soon as the user cancels or a check fails, and true once every step has
        /// run. A partial close skips the authorization and pending-fueling checks and never calls
        /// fechar; it only produces the report when an output type is passed in. A non-null
        /// funcionarioFechamento skips the pump meter reading, the tank measurement and the card
        /// terminal totals.
        /// </summary>
        public static bool SolicitarFechamento(Data.Caixa caixa, bool fechamentoParcial, TiposSaidaRelatorioCaixa tipoSaidaRelatorioFechamentoParcialCaixa, Data.Funcionario funcionarioFechamento)
        //O parametro funcionarioFechamento é passado quando o funcionario está fechando o caixa de outro PDV
        {
            // Clears the session first so the reads below come from the database rather than from
            // objects cached earlier in the session.
            DAO.LimparSessaoAcessoBancoDados();

            #region Recupera o caixa
            Data.Caixa caixaPesquisaSmartPos = null;
            try
            {
                // Reloads the latest box by CacheDados.UltimoCaixa.Id instead of using the caixa
                // argument, so the RealizandoVendaSmartPos flag reflects the current database
                // value; Evict detaches the loaded copy so it is not tracked alongside the caixa
                // instance already in the session.
                caixaPesquisaSmartPos = DAO.RecuperarUnico<Data.Caixa>(CacheDados.UltimoCaixa.Id);
                Sistema.Sessao.Evict(caixaPesquisaSmartPos);
            }
            catch (Exception e)
            {
                // A load failure is only logged; caixaPesquisaSmartPos stays null and the SmartPos
                // warning below is skipped, so the close continues.
                CacheDados.gravaLogSmartPos("Erro ao carregar o caixa do banco de dados");
                CacheDados.gravaLogSmartPos("Exception: " + e.Message);
            }

            #region Verifica se há algum smartPos em venda
            if (caixaPesquisaSmartPos != null && caixaPesquisaSmartPos.RealizandoVendaSmartPos)
            {
                if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Certifique-se de que os aparelhos SmartPos não estão sendo utilizados.\r\n\r\nDeseja realizar o fechamento do turno?", TiposMensagem.Warning))
                    return false;

                // The log names whoever is closing: the employee closing another terminal's box
                // when one is passed, otherwise the box's current responsible person.
                String nome = "";
                if (funcionarioFechamento != null)
                    nome = funcionarioFechamento.Nome;
                else
                    nome = caixa.ResponsavelAtual.Nome;
                    
                string txt = "Usuário " + nome + " optou por realizar o fechamento do turno mesmo sabendo que pode haver alguma venda sendo realizada no SmartPOS.";
                CacheDados.gravaLogSmartPos(txt);
                Util.GerarLog(TiposLog.Informacao, txt);
            }
            #endregion

            #endregion


            // These checks apply only to a full close; a partial close goes straight to the
            // readings below.
            if (!fechamentoParcial)
            {
                //===========================================================================================================
                //Verificar se é necessário informar login/senha de algum administrador antes de realizar o fechamento do caixa
                bool perguntarAntesDeFechar = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SolicitarSenhaGerenteFechamentoCaixa) == "s";
                // Profile flags in this method are compared against the literal "s"; any other
                // value, including empty, counts as off.
                if (perguntarAntesDeFechar)
                {
                    Data.Usuario usuarioAutorizacao = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Fechamento de Caixa", PapeisUsuario.Gerente);
                    // A null user means the manager authorization was not given, so the close
                    // stops without changes.
                    if (usuarioAutorizacao == null)
                        return false;

                    Auditoria.Registrar("Autorização para fechamento de caixa", usuarioAutorizacao.Id, OperacoesTrilhaAuditoria.AutorizacaoBox, caixa.Id);
                }

                // The pending-fueling checks only make sense with pump automation, so without it
                // neither limit is read.
                if (Sistema.UtilizaAutomacaoBombas)
                {
                    //===========================================================================================================
                    //Validar bicos abastecidos que estão há mais de 'x' horas pendentes (se for definido um valor maior que zero)
                    int maximoHorasAbastecimentoPendente = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.MaximoHorasAbastecimentoPendente));

                    // A value of zero or less turns the age check off.
                    if (maximoHorasAbastecimentoPendente > 0)
                    {
                        // The query is capped at this many rows, and the same number drives the
                        // "(mostrando primeiros 10)" note, which is added whenever exactly 10 rows
                        // come back.
                        int quantidadeAbastecimentosApresentar = 10;
                        List<AbastecimentoPendente> abastecimentos = Abastecimento.RecuperarListaAbastecimentosPendentesAntigos(maximoHorasAbastecimentoPendente, quantidadeAbastecimentosApresentar);
                        
                        if (!Util.IsNullOrEmpty(abastecimentos))
                        {
                            // Singular or plural wording is chosen from the count. For example, 1
                            // fueling and a 3-hour limit gives "O abastecimento abaixo está
                            // pendente há mais de 3 horas." followed by the singular request to
                            // settle it.
                            string mensagemGrid = $"O{(abastecimentos.Count > 1 ? "s" : String.Empty)} abastecimento{(abastecimentos.Count > 1 ? "s" : String.Empty)}" +
                                $" abaixo est{(abastecimentos.Count > 1 ? "ão" : "á")} pendente{(abastecimentos.Count > 1 ? "s" : String.Empty)}" +
                                $" há mais de {maximoHorasAbastecimentoPendente} hora{(maximoHorasAbastecimentoPendente > 1 ? "s" : String.Empty)}" +
                                $"{(abastecimentos.Count == quantidadeAbastecimentosApresentar ? " (mostrando primeiros " + quantidadeAbastecimentosApresentar + ")" : String.Empty)}.\r\n" +
                                $"É necessário baixar esse{(abastecimentos.Count > 1 ? "s" : String.Empty)} abastecimento{(abastecimentos.Count > 1 ? "s" : String.Empty)} antes de fechar o caixa.";

                            // Shows the blocking fuelings in a read-only grid; the close is then
                            // refused, so the user must settle them and start again.
                            mensagemBloqueioValidacaoAbastecimentosPendentes(abastecimentos, mensagemGrid);

                            return false;
                        }
                    }

                    //===========================================================================================================
                    //Validar a quantidade máxima de abastecimentos pendentes permitidos no fechamento de caixa (se for definido um valor menor que 999)
                    int maximoAbastecimentosPendentesFechamentoCaixa = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.MaximoAbastecimentosPendentesNoFechamentoDeCaixa));
                    // Per the comment above, 999 or more means no limit. With a limit of 5, six
                    // pending fuelings block the close, while five are allowed.
                    if (maximoAbastecimentosPendentesFechamentoCaixa < 999)
                    {
                        // Unlike the age check, this list is not capped, so the grid shows every
                        // pending fueling.
                        List<AbastecimentoPendente> abastecimentos = Abastecimento.RecuperarListaAbastecimentosPendentes(true);
                        
                        if (abastecimentos.Count > maximoAbastecimentosPendentesFechamentoCaixa)
                        {
                            string mensagemGrid = $"O{(abastecimentos.Count > 1 ? "s" : String.Empty)} abastecimento{(abastecimentos.Count > 1 ? "s" : String.Empty)}" +
                                $" abaixo ultrapass{(abastecimentos.Count > 1 ? "am" : "a")} o limite máximo de abastecimentos pendentes permitidos no momento do fechamento de caixa ({maximoAbastecimentosPendentesFechamentoCaixa}).\r\n" +
                                $"É necessário baixar esse{(abastecimentos.Count > 1 ? "s" : String.Empty)} abastecimento{(abastecimentos.Count > 1 ? "s" : String.Empty)} antes de fechar o caixa.";

                            mensagemBloqueioValidacaoAbastecimentosPendentes(abastecimentos, mensagemGrid);

                            return false;
                        }
                    }
                }

                //Apresentar mensagem avisando quando não há vendas no caixa
                if (!Venda.VerificarExistenciaVendasCaixa(caixa))
                {
                    // A box with no sales can still be closed, but only after an explicit
                    // confirmation.
                    if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Não foi realizada nenhuma venda nesse caixa.\r\n\r\nDeseja realmente fechá-lo?", TiposMensagem.Warning))
                        return false;
                }
            }

            // Starts as an empty list rather than null, so the report always receives a list even
            // when no meter reading is taken.
            bool executarLeituraEncerrantes = false;
            List<EncerranteTurno> encerrantesBicosTurno = new List<EncerranteTurno>();

            if (funcionarioFechamento == null)
            {
                // The meter reading runs only when the box is this terminal's own, the terminal is
                // not an ATM (number 0), pumps exist, and this terminal is the one responsible for
                // the readings.
                if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NumeroTerminalATM)) == 0) //Caso seja um PDV ATM, a leitura de encerrantes não deve ser executada
                {
                    // verifica se existem bicos
                    if (Bico.ObterQuantidadeBicos(false) > 0)
                        executarLeituraEncerrantes = PDV.VerificarPDVResponsavelFechamentoEncerrantes();
                }

                //Realizar a atualização dos encerrantes agora antes de preparar a string de fechamento
                if (executarLeituraEncerrantes)
                {
                    // The reason passed depends on whether the close is partial or full; an empty
                    // result means the reading did not complete, and the close is aborted.
                    encerrantesBicosTurno = Abastecimento.AtualizarEncerrantesBicosTurno(caixa, (fechamentoParcial ? MotivosSolicitacaoEncerrantes.FechamentoParcialCaixa : MotivosSolicitacaoEncerrantes.FechamentoCaixa), "Encerrantes", true, false);
                    if (Util.IsNullOrEmpty(encerrantesBicosTurno))
                        return false;
                }
            }

            //==============================================================
            //Definir a medicao física dos tanques do caixa
            List<MedicaoFisica> medicoesFisicas = null;
            if (funcionarioFechamento == null) //Caso o fechamento de caixa seja o de outro PDV, não realiza a validação da Medição Física
            {
                int turnoLimiteValidacaoMedicaoFisica = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ValidarMedicaoFisicaTurnoLimite));
                // Asks for tank measurements only on a full close at the responsible terminal with
                // the requirement on. A limit shift of 0 applies this to every shift; otherwise
                // only to that shift, so a value of 3 asks only when closing shift 3.
                if (!fechamentoParcial && PDV.VerificarPDVResponsavelMedicaoFisicaFechamento() &&
                    Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NecessitaLancarMedicaoFisica)) == 1 &&
                    (turnoLimiteValidacaoMedicaoFisica == 0 || turnoLimiteValidacaoMedicaoFisica == caixa.Turno))
                {
                    var retorno = CacheDados.ComunicacaoUsuario.SolicitarMedicaoFisicaTanques();
                    if (retorno.Resultado == TiposRetornoComunicacaoUsuario.Confirmou)
                    {
                        medicoesFisicas = retorno.Conteudo as List<MedicaoFisica>;
                    }
                    else
                    {
                        // Declining the measurement is allowed after this second confirmation;
                        // medicoesFisicas then stays null when passed to fechar.
                        if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("ATENÇÃO! Deseja realmente prosseguir com o fechamento de caixa sem o registro da Medição Física dos tanques?\r\n\r\n" +
                            "Se o caixa for fechado dessa forma, a medição deverá ser digitada posteriormente no sistema de Retaguarda.", TiposMensagem.Warning, false))
                        {
                            return false;
                        }
                    }
                }
            }

            //==============================================================
            //Definir os totais consolidados de pagamento POS agora antes de preparar a string de fechamento
            List<TotalPagamentosCartaoTurno> totaisPagtosCartoesPOS = null;

            if (funcionarioFechamento == null && Sistema.InformarValoresConsolidadosPagamentosPOS)
            {
                string mensagemPergunta = $"Deseja realmente cancelar o fechamento de caixa?";
                string mensagemConfirmacao = $"Não foram informados valores de pagamentos POS.\r\nDeseja prosseguir com o fechamento de caixa sem a informação desses valores?";

                // The cancelou out flag is set when the user chooses to cancel during card total
                // entry; a null or empty list with cancelou false means the close goes on without
                // those totals.
                totaisPagtosCartoesPOS = Cartao.SolicitarDigitacaoTotaisValoresRecebidosCartoesPOS(out bool cancelou, mensagemPergunta, mensagemConfirmacao);
                if (cancelou)
                    return false;
            }

            //==============================================================
            //Definir as modalidades que o usuário conferiu/contou no caixa
            List<ModalidadeCaixa> modalidadesConferidasPeloUsuario = null;
            // Nenhuma is the default; a partial close uses the caller's choice, and a full close
            // derives it below from the ApresentarRelatorioFechamentoCaixa profile.
            var tipoSaidaRelatorio = TiposSaidaRelatorioCaixa.Nenhuma;

            if (fechamentoParcial)
                tipoSaidaRelatorio = tipoSaidaRelatorioFechamentoParcialCaixa;
            else
            {
                if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ApresentarTelaConferenciaDinheiroNaoDepositadoFechamento) == "s")
                {
                    List<TipoModalidadeCaixa> tiposModalidadeCaixa = RecuperarListaTiposModalidadeCaixa(false, true);
                    if (!Util.IsNullOrEmpty(tiposModalidadeCaixa))
                    {
                        // Anything but Confirmou on the counting screen aborts the close; the
                        // counted amounts are kept here and attached to the box only after the
                        // final confirmation below.
                        RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.SolicitarConferenciaCaixa(caixa, tiposModalidadeCaixa);
                        if (retorno.Resultado != TiposRetornoComunicacaoUsuario.Confirmou)
                            return false;

                        modalidadesConferidasPeloUsuario = retorno.Conteudo as List<ModalidadeCaixa>;
                    }
                }

                // Coupons for remaining fuel are issued only when a meter reading was taken here,
                // the profile asks for it, and the site is not a PostoGaragem; a failed issue
                // stops the close.
                if (executarLeituraEncerrantes && !Util.IsNullOrEmpty(encerrantesBicosTurno) && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.EmitirAbastecimentosRemanescentesAntesFecharCaixa) == "s" && !Sistema.Registro.PostoGaragem)
                {
                    if (!Abastecimento.TratarEmissaoCupomRemanescente(encerrantesBicosTurno, true, false))
                        return false;
                }

                //==============================================================
                //Verificar se existem produtos em cobertura para transferir e baixar antes de realizar o fechamento de caixa
                if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ControlarSaldoProdutoCobertura) == "s")
                {
                    int numeroTerminalTratarSaldoCobertura = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NumeroTerminalTratarSaldoCobertura));

                    // Only the terminal configured for the shelf/cover balances handles the stock
                    // transfer screen; other terminals skip it.
                    if (numeroTerminalTratarSaldoCobertura == Sistema.NumeroTerminalPDV)
                    {
                        bool utilizaWorklist = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UtilizaWorkListCriterioTransferencia) == "s";

                        Produto.ApresentarTelaTransferenciasLocalEstoque(true, utilizaWorklist, out bool possuiSaldos);

                        //Avisar caso tenha saldos de produtos alterados
                        if (utilizaWorklist && possuiSaldos)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                                String.Format("Não é permitido fechar o caixa sem emitir os cupons fiscais{0} referentes aos saldos remanescentes dos produtos da prateleira/cobertura",
                                Sistema.ExistemFichasCadastradas ? " (ou gerar as pré contas)" : String.Empty),
                                TiposMensagem.Error);

                            return false;
                        }
                    }
                }

                string textoFechamento = string.Format("Data de Movimento: {0}\r\nTurno: {1}\r\nPDV: {2}", caixa.DataMovimento.ToString("dd/MM/yyyy"), caixa.Turno, caixa.NumeroPDV);
                textoFechamento += "\r\n\r\nConfirma o fechamento deste caixa?";

                // Level 1 previews on screen, level 2 previews and prints, any other value
                // produces no report output. Level 2 drops to 1 when no printer is connected, so
                // printing is never offered without one.
                int nivelRelatorioFechamento = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ApresentarRelatorioFechamentoCaixa));
                if (nivelRelatorioFechamento == 2 && !Sistema.ExisteImpressoraConectada)
                    nivelRelatorioFechamento = 1;

                if (nivelRelatorioFechamento == 1)
                {
                    textoFechamento += "\r\n\r\nEm caso positivo, o relatório de fechamento será apresentado na tela";
                    tipoSaidaRelatorio = TiposSaidaRelatorioCaixa.ApresentarTela;
                }
                else if (nivelRelatorioFechamento == 2)
                    tipoSaidaRelatorio = TiposSaidaRelatorioCaixa.ApresentarTelaImprimir;

                //Inciar o fechamento do caixa
                if (tipoSaidaRelatorio == TiposSaidaRelatorioCaixa.Nenhuma || tipoSaidaRelatorio == TiposSaidaRelatorioCaixa.ApresentarTela)
                {
                    if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(textoFechamento, TiposMensagem.Question))
                        return false;
                }
                else
                {
                    textoFechamento += "\r\n\r\nEm caso positivo, escolha a forma de apresentação do relatório de fechamento";

                    List<CaracteristicasBotao> lstBotoes = new List<CaracteristicasBotao>();
                    lstBotoes.Add(new CaracteristicasBotao() { Id = 1, Caption = "Tela", TeclaAtalho = System.Windows.Input.Key.F1, LarguraBotao = 120, NomeArquivoImagem = "MonitorVideo.png" });
                    lstBotoes.Add(new CaracteristicasBotao() { Id = 2, Caption = "Tela e Impressão", TeclaAtalho = System.Windows.Input.Key.F2, LarguraBotao = 120, NomeArquivoImagem = "Impressora.png" });
                    lstBotoes.Add(new CaracteristicasBotao() { Id = 3, Caption = "Cancelar", TeclaAtalho = System.Windows.Input.Key.Escape, LarguraBotao = 120, NomeArquivoImagem = "Cancelar48.png" });
                    // The return value is the Id of the chosen button. 3 cancels, 1 lowers the
                    // output to screen-only and records that choice in the log and audit trail,
                    // and 2 keeps screen plus print.
                    int retorno = CacheDados.ComunicacaoUsuario.ApresentarMensagemTresBotoesPersonalizados("Fechamento de Caixa", textoFechamento, TiposMensagem.Question, false, lstBotoes);
                    if (retorno == 3)
                        return false;
                    if (retorno == 1)
                    {
                        tipoSaidaRelatorio = TiposSaidaRelatorioCaixa.ApresentarTela;
                        string txtAuditoria = String.Format("Usuário optou por apresentar apenas na tela o relatório de fechamento de caixa, ao invés de apresentar na tela e também imprimir no ECF. Data Mov: {0:dd/MM/yyyy} - Turno: {1}", caixa.DataMovimento, caixa.Turno);
                        Util.GerarLog(TiposLog.Informacao, txtAuditoria);
                        Auditoria.Registrar(txtAuditoria, OperacoesTrilhaAuditoria.ParametrosAlteradosReimpressaoRelatorios);
                    }
                    else if (retorno == 2)
                        tipoSaidaRelatorio = TiposSaidaRelatorioCaixa.ApresentarTelaImprimir;
                }

                // Counted amounts are added to the box only now, after every cancel point above,
                // so cancelling never leaves them attached.
                if (!Util.IsNullOrEmpty(modalidadesConferidasPeloUsuario))
                {
                    foreach (ModalidadeCaixa modalidadeCaixaPreenchidaPeloUsuario in modalidadesConferidasPeloUsuario)
                    {
                        if (modalidadeCaixaPreenchidaPeloUsuario.TipoModalidadeCaixa.NaturezaFinanceira == NaturezasFinanceiras.Credito) //Não gera modalidade para as com natureza financeira de crédito (geralmente 'a prazo')
                            continue;

                        //Caso não tenha sido incluído nenhum valor na modalidade, não adiciona ela no caixa (pois no relatório print fiscal irá
                        // apresentar a modalidade 'zerada' mesmo que o estado da impressora não exija cupom fiscal
                        if (modalidadeCaixaPreenchidaPeloUsuario.Valor <= 0)
                            continue;

                        //Adiciona a modalidade caixa
                        modalidadeCaixaPreenchidaPeloUsuario.Caixa = caixa;
                        // The back-reference is set before adding so that each amount points to
                        // the box that holds it.
                        caixa.ModalidadesCaixa.Add(modalidadeCaixaPreenchidaPeloUsuario);
                    }
                }

                // Runs only when readings were taken on this terminal; otherwise the box's
                // existing meter entries are left as they are.
                if (executarLeituraEncerrantes && !Util.IsNullOrEmpty(encerrantesBicosTurno))
                {
                    //Fazer a remoção dos encerrantes antes de calcular o relatório (pois podem estar adicionados os zerados se tiver limite de abastecimentos por dia ativo)
                    caixa.EncerrantesTurno.Clear();
                    caixa.EncerrantesTurno.AddAll(encerrantesBicosTurno);

                }
            }

            string relatorioFechamentoCaixa = String.Empty;
            bool usuarioOptouCancelar;

            // A full close always builds the report, because it is stored in the box and emailed;
            // a partial close builds it only when some output was asked for.
            if (tipoSaidaRelatorio != TiposSaidaRelatorioCaixa.Nenhuma || !fechamentoParcial)
            {
                // Lazy loading is forced only while the report is being built, on a freshly
                // cleared session, and is switched off right after.
                CacheDados.ForcarLazyLoad = true;
                DAO.ForcarLimpezaSessaoAcessoBancoDados();
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Gerando relatório de fechamento de caixa");

                relatorioFechamentoCaixa = GerarRelatorioCaixa(caixa, encerrantesBicosTurno, fechamentoParcial, funcionarioFechamento, totaisPagtosCartoesPOS, out usuarioOptouCancelar);
                CacheDados.ForcarLazyLoad = false;
                // The report builder can also let the user cancel; the status message is hidden
                // before returning so it does not stay on screen.
                if (usuarioOptouCancelar)
                {
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    return false;
                }
            }

            if (!fechamentoParcial)
            {
                // The report text is assigned before fechar runs, so the box carries it at the
                // moment it is closed.
                caixa.RelatorioFechamento = relatorioFechamentoCaixa;

                //Chama metodo responsavel pelo fechamento do caixa
                fechar(caixa, medicoesFisicas);

                //Cria tarefa para enviar email com o relatório
                string nomeArquivoAnexoEmail = String.Format("FechamentoCaixa_{0}_{1:dd-MM-yyyy}_Turno{2}_PDV{3}.pdf", Sistema.Empresa.NomeFantasiaOuRazaoSocial, caixa.DataMovimento, caixa.Turno, caixa.NumeroPDV);
                // The email is only queued as a task with the report text as its attachment
                // content; recipients come from the EmailsRelatoriosFechamentoCaixa profile.
                EnvioEmail.CriarTarefaEnvioEmail(false, "Fechamento de Caixa", "Aviso de Fechamento de Caixa", true,
                     $"Segue em anexo o relatório de fechamento de caixa do dia {caixa.DataMovimento:dd/MM/yyyy}, turno {caixa.Turno}, PDV {caixa.NumeroPDV}.",
                     null, LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.EmailsRelatoriosFechamentoCaixa), caixa.DataHoraFechamentoCPU, caixa.NumeroPDV, 0,
                     relatorioFechamentoCaixa, nomeArquivoAnexoEmail,
                     FinalidadesEnvioEmail.RelatorioFechamentoCaixa, false);
            }

            if (tipoSaidaRelatorio == TiposSaidaRelatorioCaixa.ApresentarTela || tipoSaidaRelatorio == TiposSaidaRelatorioCaixa.ApresentarTelaImprimir)
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                // The preview uses Courier New, a fixed-width font, so the report's columns line
                // up on screen as they do on the printer.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(relatorioFechamentoCaixa, TiposMensagem.Information, "Fechamento de Caixa - Prévia", new System.Windows.Media.FontFamily("Courier New"));
            }

            // Impressora alone can only come from a partial close's caller, since the full-close
            // path only sets Nenhuma, ApresentarTela or ApresentarTelaImprimir.
            if (tipoSaidaRelatorio == TiposSaidaRelatorioCaixa.Impressora || tipoSaidaRelatorio == TiposSaidaRelatorioCaixa.ApresentarTelaImprimir)
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório de fechamento de caixa");

                //Imprimir no ECF o relatório de movimento de caixa.
                if (CacheDados.ModoDesenvolvimento)
                    ComunicacaoECF.ImprimirRelatorioGerencialComTratamentoReinicioEmCasoErro(Fiscal.IndiceTipoRelatorioGerencialCaixa, "RELAT. CAIXA", relatorioFechamentoCaixa);
                else
                    ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialCaixa, relatorioFechamentoCaixa);

                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }

            //Armazenar os dados da última redução Z
            if (!fechamentoParcial)
                ComunicacaoECF.GravarDadosUltimaReducaoZ();

            // Hides the status message on every path, including the ones where nothing was shown
            // or printed.
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            // The contingency check for NFC-e runs only on a full close and only when NFC-e is
            // active.
            if (Sistema.NFCeAtiva && !fechamentoParcial)
                NFCe.VerificarNecessidadeTratamentoForcadoContingencias();

            if (!fechamentoParcial)
            {
                ResultadoMetodo retornoEnvioLotePontosFidelidade = GerenciadorProgramasFidelidade.EnviarPontuacaoEmLote(caixa);

                // A failed loyalty points send does not undo the close; the method still returns
                // true after telling the user how to resend later.
                if (!retornoEnvioLotePontosFidelidade.Sucesso)
                {
                    string mensagem = retornoEnvioLotePontosFidelidade.Mensagem;

                    // Falls back to a generic text when the send result has no message of its own.
                    if (Util.IsNullOrTrimEmpty(mensagem))
                        mensagem = "Não foi possível concluir o envio das pontuações aos Programas de Fidelidade.";

                    mensagem += "\r\n\r\nO envio pode ser feito mais tarde através do botão localizado no menu externo do sistema.";

                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem, TiposMensagem.Error);
                }
            }

            return true;
        }

        /// <summary>
        /// Builds the read-only grid that explains why the close is blocked. Each column binds by
        /// property name to AbastecimentoPendente, so renaming those properties breaks the grid
        /// silently. Quantity and unit price show 3 decimals, total value 2. The caller returns
        /// false right after the grid closes.
        /// </summary>
        private static void mensagemBloqueioValidacaoAbastecimentosPendentes(List<AbastecimentoPendente> abastecimentos, string mensagemGrid)
        {
            List<ColunaGridSelecao> colunasGrid = new List<ColunaGridSelecao>();
            colunasGrid.Add(new ColunaGridSelecao()
            {
                Descricao = "Bico",
                Propriedade = "NomeBico",
                TipoCampo = TiposCampoPesquisa.Texto,
                LarguraMinima = 30
            });
            colunasGrid.Add(new ColunaGridSelecao()
            {
                Descricao = "Combustível",
                Propriedade = "DescricaoCombustivel",
                TipoCampo = TiposCampoPesquisa.Texto,
                LarguraMinima = 200
            });
            colunasGrid.Add(new ColunaGridSelecao()
            {
                Descricao = "Data/Hora",
                Propriedade = "DataHoraAutomacao",
                TipoCampo = TiposCampoPesquisa.DataHora,
                LarguraMinima = 100
            });
            colunasGrid.Add(new ColunaGridSelecao()
            {
                Descricao = "Funcionário",
                Propriedade = "NomeAtendente",
                TipoCampo = TiposCampoPesquisa.Texto,
                LarguraMinima = 250
            });
            colunasGrid.Add(new ColunaGridSelecao()
            {
                Descricao = "Quant.",
                Propriedade = "Quantidade",
                TipoCampo = TiposCampoPesquisa.Numero,
                LarguraMinima = 60,
                NumeroCasasDecimais = 3
            });
            colunasGrid.Add(new ColunaGridSelecao()
            {
                Descricao = "Un.",
                Propriedade = "SiglaUnidadeMedida",
                TipoCampo = TiposCampoPesquisa.Texto,
                LarguraMinima = 20
            });
            colunasGrid.Add(new ColunaGridSelecao()
            {
                Descricao = "Preço (R$)",
                Propriedade = "PrecoUnitario",
                TipoCampo = TiposCampoPesquisa.ValorMonetario,
                LarguraMinima = 60,
                NumeroCasasDecimais = 3
            });
            colunasGrid.Add(new ColunaGridSelecao()
            {
                Descricao = "Valor (R$)",
                Propriedade = "ValorTotal",
                TipoCampo = TiposCampoPesquisa.ValorMonetario,
                LarguraMinima = 60,
                NumeroCasasDecimais = 2
            });

            CacheDados.ComunicacaoUsuario.ApresentarGridInformativo("Fechamento de Caixa", colunasGrid, abastecimentos, mensagemGrid);
        }

        /// <summary>
        /// Finds the box's single supply entry flagged as TrocoInicial, on a freshly cleared
        /// session. The last argument, 2, is passed through to the unproxy helper as a depth.
        /// </summary>
        private static Suprimento RecuperarSuprimentoTrocoInicial(Data.Caixa caixa)
        {
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            ICriteria criteria = Sistema.Sessao.CreateCriteria<Suprimento>()
                .Add(Restrictions.Eq("Caixa", caixa))
                .Add(Restrictions.Eq("TrocoInicial", true));

            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Suprimento>(Sistema.Sessao, criteria, 2);
        }

        /// <summary>
        /// Checks the counted amounts, collects every problem, and shows them together in one
        /// warning. It returns false if any exist and true otherwise. Credit-nature modalities are
        /// skipped. A negative value is an error. When the TrocoFinalLimite profile is above zero,
        /// any value above it is an error too; for example, a limit of 500 rejects 600. A limit of
        /// 0 or less turns the cap off. When the ObrigarInformarTrocoFinalFechamentoCaixa profile
        /// requires it, a change amount (Id 2) that is missing or zero is also an error.
        /// </summary>
        public static bool ValidarValoresModalidadesFechamentoCaixa(List<ModalidadeCaixa> modalidadesCaixa)
        {
            bool validarInformacaoTrocoFinal = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ObrigarInformarTrocoFinalFechamentoCaixa) == "s";
            double valorLimiteTroco = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TrocoFinalLimite));

            List<String> erros = new List<string>();
            double valorTrocoFinal = 0;

            foreach (ModalidadeCaixa modalidadeCaixa in modalidadesCaixa)
            {
                if (modalidadeCaixa.TipoModalidadeCaixa.NaturezaFinanceira == NaturezasFinanceiras.Credito) //Não gera modalidade para as com natureza financeira de crédito (geralmente 'a prazo')
                    continue;

                // The else means a negative value is reported only as negative, never also as over
                // the limit.
                if (modalidadeCaixa.Valor < 0)
                    erros.Add("O valor da modalidade " + modalidadeCaixa.TipoModalidadeCaixa.Descricao + " não pode ser negativo");
                else if (valorLimiteTroco > 0 && modalidadeCaixa.Valor > valorLimiteTroco)
                    erros.Add("O valor da modalidade " + modalidadeCaixa.TipoModalidadeCaixa.Descricao + " não pode ser maior que " + valorLimiteTroco.ToString("c"));

                // If the list holds more than one Id 2 entry, the last one wins.
                if (modalidadeCaixa.TipoModalidadeCaixa.Id == 2) //Troco
                    valorTrocoFinal = modalidadeCaixa.Valor;
            }

            if (validarInformacaoTrocoFinal && valorTrocoFinal == 0)
                erros.Add("É obrigatória a informação do valor do Troco Final");

            //Apresentar mensagem agrupando todas as críticas, caso haja alguma
            if (Util.IsNullOrEmpty(erros))
                return true;
            else
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Join("\r\n", erros.ToArray()), TiposMensagem.Warning);
                return false;
            }
        }

        /// <summary>
        /// Returns the change amount (Id 2) left in the last box, to be brought into a new box. It
        /// returns 0 when there is no last box, when that box has no change entry, or when the gap
        /// is too large.
        /// </summary>
        public static double ImportarTrocoFinalUltimoCaixa(DateTime dataMovimentoNovoCaixa)
        {
            //Não importa se não há último caixa
            if (Sistema.UltimoCaixa == null)
                return 0;

            //Não importa se o último caixa foi antigo, de mais de 2 dias atrás (o novo caixa tem de ser da mesma data, ou o posterior)
            DateTime date = dataMovimentoNovoCaixa.Date;
            // Whole days between movement dates, with times dropped. Last box on day 1 and new box
            // on day 3 gives 2, so the change is imported; a new box on day 4 gives 3, so it
            // returns 0.
            if (date.Subtract(Sistema.UltimoCaixa.DataMovimento.Date).Days > 2)
                return 0;

            //Importar o troco final do último caixa
            double trocoFinalUltimoCaixa = 0;

            foreach (ModalidadeCaixa mod in Sistema.UltimoCaixa.ModalidadesCaixa)
            {
                // The first Id 2 entry is taken and the loop stops there.
                if (mod.TipoModalidadeCaixa.Id == 2) //Troco
                {
                    trocoFinalUltimoCaixa = mod.Valor;
                    break;
                }
            }
            return trocoFinalUltimoCaixa;
        }

        /// <summary>
        /// Lists all withdrawal types, sorted ascending by the given property name; a null or blank
        /// name adds no sort order.
        /// </summary>
        public static List<TipoRetirada> RecuperarListaTiposRetirada(string campoOrdenacao)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<TipoRetirada>();
            // The name is passed straight to the criteria, so it must be a mapped property of
            // TipoRetirada.
            if (!Util.IsNullOrTrimEmpty(campoOrdenacao))
                criteria.AddOrder(new Order(campoOrdenacao, true));

            return criteria.List<TipoRetirada>().ToList();
        }

        public static TipoRetirada RecuperarTipoRetiradaPorId(int id)
        {
            // Restricting by Id gives at most one row, so UniqueResult returns the matching type
            // or null when none exists.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<TipoRetirada>().Add(Restrictions.IdEq(id));

            return criteria.UniqueResult<TipoRetirada>();
        }
    }
}
