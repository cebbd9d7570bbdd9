/*
 * Runs the closing of a cash register shift (caixa), either total or partial, as a sequence of
 * gated steps. Total closing first passes through validations (manager password, pending fuel
 * dispensings, a confirmation when nothing was sold). When no closing employee is given, pump
 * meter readings, physical tank measurements and POS card totals are then collected, followed by
 * conference values and the choice of report output. After that the report is generated, the caixa
 * is closed and e-mailed, the report is shown or printed, and post-closing tasks run. Any refusal
 * or cancellation before Caixa.fechar returns false without closing; settings are read through
 * LeituraPerfis and every dialog goes through CacheDados.ComunicacaoUsuario.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Timers;

namespace Melnorel.RenlaZa.Business
{
    public partial class Caixa
    {
        /// <summary>
        /// Returns false as soon as the operator refuses or cancels, or a validation fails, and
        /// true once the flow reaches its end. With fechamentoParcial true, the total-closing
        /// validations, the conference dialog and the confirmation are skipped. The report output
        /// is then taken from tipoSaidaRelatorioFechamentoParcialCaixa, and fechar, the e-mail
        /// task, the last Z reduction record and the loyalty upload never run. A non-null
        /// funcionarioFechamento skips the meter readings, tank measurement and POS totals.
        /// </summary>
        public static Boolean SolicitarFechamento(Melnorel.RenlaZa.Data.Caixa caixa, bool fechamentoParcial, TiposSaidaRelatorioCaixa tipoSaidaRelatorioFechamentoParcialCaixa, Melnorel.RenlaZa.Data.Funcionario funcionarioFechamento)
        {
            // Everything in this region applies only to total closing; a partial closing goes
            // straight to the meter readings.
            if (!fechamentoParcial)
            {
                #region Validações para Fechamento TOTAL de Caixa

                // When the profile reads "s", a user with the store manager role must type a
                // password; a null user means the request was refused and the closing stops.
                if (Melnorel.RenlaZa.Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PedirSenhaFechamentoCaixa) == "s")
                {
                    Usuario usuario = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Fechamento de Caixa", PapeisUsuario.GerenteLoja);
                    if (usuario == null)
                        return false;

                    // The authorization is audited with the authorizing user's Id and the caixa
                    // Id, before any of the remaining checks run.
                    Auditoria.Registrar("Autorização para fechamento de caixa", usuario.Id, OperacoesTrilhaAuditoria.Autorizacao, caixa.Id);
                }

                // Both pending-dispensing checks below run only when pump automation is in use.
                if (Sistema.UtilizaAutomacaoBombas)
                {
                    int horasMaximasAbastecimentoPendente = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.MaximoHorasAbastecimentoPendente));

                    // A configured limit of zero or less disables the age check; otherwise at most
                    // maxResults old pending dispensings are fetched.
                    if (horasMaximasAbastecimentoPendente > 0)
                    {
                        int maxResults = 10;

                        List<AbastecimentoPendente> abastecimentosPendentes = Abastecimento.RecuperarListaAbastecimentosPendentesAntigos(horasMaximasAbastecimentoPendente, maxResults);
                        if (!Util.IsNullOrEmpty(abastecimentosPendentes))
                        {
                            // The placeholders build the Portuguese plurals. With one dispensing
                            // and a limit of 1 hour, the text reads "O abastecimento abaixo está
                            // pendente há mais de 1 hora." With 10 dispensings (equal to
                            // maxResults), it uses "Os ... estão pendentes" and appends "
                            // (mostrando primeiros 10)", because the list may have been cut at the
                            // cap.
                            string mensagemGrid = string.Format("O{0} abastecimento{0} abaixo est{1} pendente{0} há mais de {2} hora{3}{4}.\r\nÉ necessário baixar esse{0} abastecimento{0} antes de fechar o caixa.", 
                                abastecimentosPendentes.Count > 1 ? "s" : string.Empty, 
                                abastecimentosPendentes.Count > 1 ? "ão" : "á", 
                                horasMaximasAbastecimentoPendente, 
                                horasMaximasAbastecimentoPendente > 1 ? "s" : string.Empty,
                                abastecimentosPendentes.Count == maxResults ? " (mostrando primeiros " + maxResults.ToString() + ")" : string.Empty);

                            // The grid is only informative: closing is blocked whatever the
                            // operator does in it.
                            mensagemBloqueioValidacaoAbastecimentosPendentes(abastecimentosPendentes, mensagemGrid);
                            return false;
                        }
                    }

                    int maximoQtdeAbastecimUltimas24hrs = Util.ToInt32(Melnorel.RenlaZa.Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.MaxAbastecimUltimas24horasNaoBaixados));

                    // A configured maximum of 999 or more disables this count check. For example,
                    // with a maximum of 5, six pending dispensings block the closing and five do
                    // not.
                    if (maximoQtdeAbastecimUltimas24hrs < 999)
                    {
                        List<AbastecimentoPendente> abastecimentosPendentesUltimas24hrs = Abastecimento.RecuperarListaAbastecimentosPendentes(true);
                        if (abastecimentosPendentesUltimas24hrs.Count > maximoQtdeAbastecimUltimas24hrs)
                        {
                            string mensagemGrid = string.Format("O{0} abastecimento{0} abaixo ultrapass{1} o limite máximo de abastecimentos pendentes permitidos no momento do fechamento de caixa ({2}).\r\nÉ necessário baixar esse{0} abastecimento{0} antes de fechar o caixa.",
                                abastecimentosPendentesUltimas24hrs.Count > 1 ? "s" : string.Empty,
                                abastecimentosPendentesUltimas24hrs.Count > 1 ? "am" : "a",
                                maximoQtdeAbastecimUltimas24hrs);

                            mensagemBloqueioValidacaoAbastecimentosPendentes(abastecimentosPendentesUltimas24hrs, mensagemGrid);
                            return false;
                        }
                    }
                }

                // A caixa with no sales can still be closed, but only after the operator confirms
                // with Yes.
                if (Venda.VerificarExistenciaVendasCaixa(caixa) == false)
                {
                    if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Não foi realizada nenhuma venda nesse caixa.\r\n\r\nDeseja realmente fechá-lo?", TiposMensagem.Question))
                    {
                        return false;
                    }
                }

                #endregion Validações para Fechamento TOTAL de Caixa
            }

            //------------------------------------------------------------------------------------
            bool permitirAtualizacaoEncerrante = false;

            // Starts as an empty list rather than null, so the report generator and the checks
            // below receive an empty list when no readings are collected.
            List<EncerranteTurno> ultimosEncerrantesBicos = new List<EncerranteTurno>();

            // Pump meter readings are collected only when no closing employee is given.
            if (funcionarioFechamento == null)
            {
                // The flag is true when the BicosPresos profile converts to 0, and readings are
                // requested only if at least one nozzle exists as well.
                bool bicosPresos = Util.ToInt32(Melnorel.RenlaZa.Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.BicosPresos)) == 0;

                if (bicosPresos && Bico.ObterQuantidadeBicos(false) > 0) 
                {
                    // Only the PDV reported as responsible for closing meter readings updates
                    // them; on any other PDV the list stays empty.
                    permitirAtualizacaoEncerrante = PDV.VerificarPDVResponsavelFechamentoEncerrantes();
                }

                if (permitirAtualizacaoEncerrante)
                {
                    // The reason passed along distinguishes partial from total closing; the
                    // returned list becomes the shift's final readings.
                    ultimosEncerrantesBicos = Abastecimento.AtualizarEncerrantesBicosTurno(caixa,
                        fechamentoParcial ? MotivosSolicitacaoEncerrantes.FechamentoCaixaParcial : MotivosSolicitacaoEncerrantes.FechamentoCaixaTotal,
                        "Encerrantes", true, false);

                    // A null or empty result means the readings were not obtained, and the closing
                    // stops.
                    if (Util.IsNullOrEmpty(ultimosEncerrantesBicos))
                    {
                        return false;
                    }
                }
            }

            //------------------------------------------------------------------------------------
            List<MedicaoFisica> listaMedicoesFisicas = null;

            if (funcionarioFechamento == null)
            {
                // Read once here and compared with the caixa's turn below: 0 accepts any turn, any
                // other value must equal caixa.Turno.
                int posto = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PostoMedicaoFisica));

                //Apresentar tela de medição física de tanques para os seguintes casos:
                //  - O caixa está sendo fechado TOTALMENTE (fechamentoParcial = false).
                //  - O PDV logado é o responsável pelos fechamentos (PDV.VerificarPDVResponsavelFechamento().
                //  - O Perfil "PedirMedicaoFisicaFechamentoCaixa" está com o valor "S".
                //  - Se o Perfil "Posto para medição física de tanques" (idx = 368) estiver configurado com o valor "0" , então todos os turnos serão detalhados na tela de medição física.
                //  - Se o Perfil "Posto para medição física de tanques" (idx = 368) estiver configurado com o valor "1", então apenas o turno do caixa em questão sera detalhado na tela de medição física.

                if (!fechamentoParcial && PDV.VerificarPDVResponsavelMedicaoFisicaFechamento() && Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PedirMedicaoFisicaFechamentoCaixa)) == 1)
                {
                    if (posto == 0 || posto == caixa.Turno)
                    {
                        // The measurement screen runs only for total closing on the responsible
                        // PDV when the profile converts to 1.
                        Melnorel.RenlaZa.Data.Interfaces.RetornoComunicacaoUsuario oRetorno = CacheDados.ComunicacaoUsuario.SolicitarMedicaoFisicaTanques();
                        if (oRetorno.Resultado == TiposRetornoComunicacaoUsuario.Sucesso)
                        {
                            // The "as" cast yields null if the dialog content is not a
                            // List<MedicaoFisica>, and in that case fechar receives null.
                            listaMedicoesFisicas = oRetorno.Conteudo as List<MedicaoFisica>; 
                        }
                        else if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("ATENÇÃO! Deseja realmente prosseguir com o fechamento de caixa sem o registro da Medição Física dos tanques?\r\n\r\n"
                            + "Se o caixa for fechado dessa forma, a medição deverá ser digitada posteriormente no sistema de Retaguarda.", TiposMensagem.Question, false))
                        {
                            return false;
                        }
                    }
                }
            }

            //------------------------------------------------------------------------------------
            List<TotalPagamentosCartaoTurno> relacaoTotaisValoresPOS = null;

            //Os valores serão solicitados independente da apresentação da tela de medição física dos tanques.
            if (funcionarioFechamento == null && Sistema.InformarValoresConsolidadosPagamentosPOS)
            {
                string mensagemConfirmacao = "Deseja realmente cancelar o fechamento de caixa?";
                string mensagemAlternativaNaoInformou = "Não foram informados valores de pagamentos POS.\r\nDeseja prosseguir com o fechamento de caixa sem a informação desses valores?";

                // The POS totals dialog receives both messages: one confirms cancellation, the
                // other confirms proceeding with no values. Only an explicit cancellation aborts,
                // while an empty result still continues.
                relacaoTotaisValoresPOS = Cartao.SolicitarDigitacaoTotaisValoresRecebidosCartoesPOS(out var cancelou,
                    mensagemConfirmacao, mensagemAlternativaNaoInformou);

                if (cancelou)
                {
                    return false;
                }
            }

            //------------------------------------------------------------------------------------
            List<ModalidadeCaixa> listaModalidadesCaixa = null;

            // Stays NaoApresentarImpressao for total closing unless the report profile or the
            // operator's button choice sets another output.
            TiposSaidaRelatorioCaixa tipoSaidaRelatorio = TiposSaidaRelatorioCaixa.NaoApresentarImpressao;

            //Se for Fechamento Parcial, não apresentar tela de conferência/mensagem confirmação e também já setar as as mesmas configurações realizadas no Fechamento Total de Caixa.
            if (fechamentoParcial)
            {
                // A partial closing uses the caller's output choice as is, with no confirmation
                // dialog.
                tipoSaidaRelatorio = tipoSaidaRelatorioFechamentoParcialCaixa;
            }
            else //Se for Fechamento Total.
            {
                if (Melnorel.RenlaZa.Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PedirValoresModalidadesFechamento) == "s")
                {
                    List<TipoModalidadeCaixa> listaTiposModalidadeCaixa = Caixa.RecuperarListaTiposModalidadeCaixa(false, true);

                    // With no modality types configured, the conference dialog is skipped and
                    // listaModalidadesCaixa stays null.
                    if (!Util.IsNullOrEmpty(listaTiposModalidadeCaixa))
                    {
                        Melnorel.RenlaZa.Data.Interfaces.RetornoComunicacaoUsuario oRetorno = CacheDados.ComunicacaoUsuario.SolicitarConferenciaCaixa(caixa, listaTiposModalidadeCaixa);

                        // Any result other than Sucesso from the conference dialog cancels the
                        // closing.
                        if (oRetorno.Resultado != TiposRetornoComunicacaoUsuario.Sucesso)
                        {
                            return false;
                        }

                        listaModalidadesCaixa = oRetorno.Conteudo as List<ModalidadeCaixa>;
                    }
                }

                // Remaining-coupon handling needs meter readings from this run, the profile set to
                // "s", and a site that is not marked PostoGaragem; a false result stops the
                // closing.
                if (permitirAtualizacaoEncerrante && !Util.IsNullOrEmpty(ultimosEncerrantesBicos) && funcionarioFechamento == null && Melnorel.RenlaZa.Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NaoExibirMsgCupomAbastecRemanescente) == "s" && !Sistema.Registro.PostoGaragem)
                {
                    if (!Abastecimento.TratarEmissaoCupomRemanescente(ultimosEncerrantesBicos, true, false))
                    {
                        return false;
                    }
                }

                //Solicitar confirmação de cupons de cobertura/prateleira com saldo restante.
                if (Melnorel.RenlaZa.Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.HabilitaTransferenciaParaDespesaLojaAoFecharCaixa) == "s" &&
                    Util.ToInt32(Melnorel.RenlaZa.Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PostoDespesaLoja)) == Sistema.NumeroTerminalPDV)
                {
                    // Shelf stock is offered in the transfer screen only on the PDV whose number
                    // matches the PostoDespesaLoja profile.
                    bool apresentarPrateleira = Melnorel.RenlaZa.Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ControlaProdutosPrateleira) == "s";

                    Produto.ApresentarTelaTransferenciasLocalEstoque(true, apresentarPrateleira, out bool localEstoquePrateleiraApresentado);

                    // If shelf stock was shown, the closing is blocked so that its remaining
                    // balances are billed first; the warning mentions pre-bills only when cards
                    // (fichas) exist.
                    if (apresentarPrateleira && localEstoquePrateleiraApresentado)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("Não é permitido fechar o caixa sem emitir os cupons fiscais{0} referentes aos saldos remanescentes dos produtos da prateleira/cobertura",
                            Sistema.ExistemFichasCadastradas ? " (ou gerar as pré contas)" : string.Empty), TiposMensagem.Warning);

                        return false;
                    }
                }

                //----------------------------------------------------

                string mensagemConfirmacao = string.Format("Data de Movimento: {0}\r\nTurno: {1}\r\nPDV: {2}",
                    caixa.DataMovimento.ToString("dd/MM/yyyy"),
                    caixa.Turno,
                    caixa.NumeroPDV);

                mensagemConfirmacao += "\r\n\r\nConfirma o fechamento deste caixa?";

                // For example, a configured value of 2 with no printer connected becomes 1, so the
                // report is shown on screen only. Values other than 1 and 2 leave the output as
                // NaoApresentarImpressao.
                int relatorioConfiguradoFechamento = Util.ToInt32(Melnorel.RenlaZa.Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TipoRelatorioFechamentoCaixa));

                if (relatorioConfiguradoFechamento == 2 && !Sistema.ExisteImpressoraConectada)
                {
                    relatorioConfiguradoFechamento = 1;
                }

                if (relatorioConfiguradoFechamento == 1)
                {
                    mensagemConfirmacao += "\r\n\r\nEm caso positivo, o relatório de fechamento será apresentado na tela";
                    tipoSaidaRelatorio = TiposSaidaRelatorioCaixa.ApresentarNaTela;
                }
                else if (relatorioConfiguradoFechamento == 2)
                {
                    tipoSaidaRelatorio = TiposSaidaRelatorioCaixa.ApresentarNaTelaEImprimir;
                }

                //----------------------------------------------------

                //NAO permite escolher.
                if (tipoSaidaRelatorio == TiposSaidaRelatorioCaixa.NaoApresentarImpressao || tipoSaidaRelatorio == TiposSaidaRelatorioCaixa.ApresentarNaTela)
                {
                    if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagemConfirmacao, TiposMensagem.Success))
                    {
                        return false;
                    }
                }
                else //Permite escolher.
                {
                    mensagemConfirmacao += "\r\n\r\nEm caso positivo, escolha a forma de apresentação do relatório de fechamento";

                    // The button Ids are the values returned by the dialog: 1 means screen only, 2
                    // means screen and print, 3 means cancel.
                    List<CaracteristicasBotao> botoes = new List<CaracteristicasBotao>();
                    botoes.Add(new CaracteristicasBotao() { Id = 1, Caption = "Tela", TeclaAtalho = System.Windows.Input.Key.F1, LarguraBotao = 120, NomeArquivoImagem = "MonitorVideo.png" });
                    botoes.Add(new CaracteristicasBotao() { Id = 2, Caption = "Tela e Impressão", TeclaAtalho = System.Windows.Input.Key.F2, LarguraBotao = 120, NomeArquivoImagem = "Impressora.png" });
                    botoes.Add(new CaracteristicasBotao() { Id = 3, Caption = "Cancelar", TeclaAtalho = System.Windows.Input.Key.Escape, LarguraBotao = 120, NomeArquivoImagem = "Cancelar48.png" });

                    int exibirRelatorio = CacheDados.ComunicacaoUsuario.ApresentarMensagemTresBotoesPersonalizados("Fechamento de Caixa", mensagemConfirmacao, TiposMensagem.Success, false, botoes);

                    if (exibirRelatorio == 3)
                    {
                        return false;
                    }
                    else
                    {
                        // Choosing screen only when printing was configured is written both to the
                        // log and to the audit trail, with the movement date and turn.
                        if (exibirRelatorio == 1)
                        {
                            tipoSaidaRelatorio = TiposSaidaRelatorioCaixa.ApresentarNaTela;

                            string mensagemAuditoria = string.Format("Usuário optou por apresentar apenas na tela o relatório de fechamento de caixa, ao invés de apresentar na tela e também imprimir no ECF. Data Mov: {0:dd/MM/yyyy} - Turno: {1}", 
                                caixa.DataMovimento, caixa.Turno);

                            Util.GerarLog(TiposLog.Informacao, mensagemAuditoria);
                            Auditoria.Registrar(mensagemAuditoria, OperacoesTrilhaAuditoria.MudancaDeDados);
                        }
                        else if (exibirRelatorio == 2)
                        {
                            // Any return other than 1 or 3 leaves the output as
                            // ApresentarNaTelaEImprimir, which is already its value on this
                            // branch.
                            tipoSaidaRelatorio = TiposSaidaRelatorioCaixa.ApresentarNaTelaEImprimir;
                        }
                    }
                }

                //Carregar lista de modalidades da conferencia caixa.
                if (!Util.IsNullOrEmpty(listaModalidadesCaixa))
                {
                    // Only conference entries with a positive value are attached to the caixa, and
                    // physical-conference withdrawals are left out. The back-reference to the
                    // caixa is set before adding, so both sides of the association agree.
                    foreach (ModalidadeCaixa modalidadeCaixa in listaModalidadesCaixa)
                    {
                        if (modalidadeCaixa.TipoModalidadeCaixa.NaturezaFinanceira == NaturezasFinanceiras.RetiradaConferenciaFisica)
                        { 
                            continue;
                        }

                        if (modalidadeCaixa.Valor <= 0)
                        {
                            continue;
                        }

                        modalidadeCaixa.Caixa = caixa;
                        caixa.ModalidadesCaixa.Add(modalidadeCaixa);
                    }
                }

                // The caixa's stored meter readings are replaced, not merged, by the readings
                // collected in this run.
                if (permitirAtualizacaoEncerrante && !Util.IsNullOrEmpty(ultimosEncerrantesBicos))
                {
                    caixa.EncerrantesTurno.Clear();
                    caixa.EncerrantesTurno.AddAll(ultimosEncerrantesBicos);
                }
            }

            string textoRetornoRelatorio = string.Empty;

            // The report is generated for every total closing, and for a partial closing only when
            // some output was requested. For example, a partial closing with
            // NaoApresentarImpressao skips generation, so textoRetornoRelatorio stays empty.
            if (tipoSaidaRelatorio != TiposSaidaRelatorioCaixa.NaoApresentarImpressao || fechamentoParcial == false)
            {
                // Lazy loading is forced on and the data session is cleared just before the report
                // is built; the flag is switched off again right after the call.
                CacheDados.ForcarLazyLoad = true;

                DAO.ForcarLimpezaSessaoAcessoBancoDados();

                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Gerando relatório de fechamento de caixa");

                bool cancelou;
                // The generator can be cancelled through the out flag, and the status message is
                // then hidden before returning false.
                textoRetornoRelatorio = Caixa.GerarRelatorioCaixa(caixa, ultimosEncerrantesBicos, fechamentoParcial, funcionarioFechamento, relacaoTotaisValoresPOS, out cancelou);

                CacheDados.ForcarLazyLoad = false;

                if (cancelou)
                {
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    return false;
                }
            }

            if (!fechamentoParcial)
            {
                // The report text is stored on the caixa before fechar, so it is saved together
                // with the closing.
                caixa.RelatorioFechamento = textoRetornoRelatorio;
                // Only total closing calls fechar, with the physical measurements, which may be
                // null.
                Caixa.fechar(caixa, listaMedicoesFisicas);

                //Gerar tarefa de envio de email (considera o preenchimento do campo de finalidade com o valor 'RelatorioFechamentoTurnoCaixa').

                string nomeArquivoAnexoRelatorio = string.Format("FechamentoCaixa_{0}_{1:dd-MM-yyyy}_Turno{2}_PDV{3}.pdf", 
                    Sistema.Empresa.NomeFantasiaOuRazaoSocial, caixa.DataMovimento, caixa.Turno, caixa.NumeroPDV);

                // The e-mail task gets the report text and a PDF attachment name built from the
                // company name, the movement date as dd-MM-yyyy, the turn and the PDV. Recipients
                // come from the EmailAutomaticoFechamentoCaixa profile, and the closing timestamp
                // is passed along.
                EnvioEmail.CriarTarefaEnvioEmail(false, "Fechamento de Caixa", "Aviso de Fechamento de Caixa", true, 
                    string.Format("Segue em anexo o relatório de fechamento de caixa do dia {0:dd/MM/yyyy}, turno {1}, PDV {2}.", 
                        caixa.DataMovimento, caixa.Turno, caixa.NumeroPDV), null,
                    Melnorel.RenlaZa.Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.EmailAutomaticoFechamentoCaixa), 
                    caixa.DataHoraFechamentoCPU, caixa.NumeroPDV, 0, textoRetornoRelatorio, nomeArquivoAnexoRelatorio, 
                    FinalidadesEnvioEmail.RelatorioFechamentoTurnoCaixa, false);
            }

            //------------------------------------------------------------------------------------
            if (tipoSaidaRelatorio == TiposSaidaRelatorioCaixa.ApresentarNaTela || tipoSaidaRelatorio == TiposSaidaRelatorioCaixa.ApresentarNaTelaEImprimir)
            {
                // The status message is hidden before the preview is shown, and a fixed-width font
                // keeps the report's column layout intact.
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(textoRetornoRelatorio, TiposMensagem.Caracteristico, "Fechamento de Caixa - Prévia", new System.Windows.Media.FontFamily("Courier New"));
            }

            // ApresentarNaImpressora is never set by the total-closing path, so it can only arrive
            // through the partial-closing parameter.
            if (tipoSaidaRelatorio == TiposSaidaRelatorioCaixa.ApresentarNaImpressora || tipoSaidaRelatorio == TiposSaidaRelatorioCaixa.ApresentarNaTelaEImprimir)
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório de fechamento de caixa");

                // Development mode prints through the variant that handles a restart after an
                // error; otherwise the plain gerencial report call is used.
                if (CacheDados.ModoDesenvolvimento)
                {
                    ComunicacaoECF.ImprimirRelatorioGerencialComTratamentoReinicioEmCasoErro(Fiscal.IndiceTipoRelatorioGerencialCaixa, "RELAT. CAIXA", textoRetornoRelatorio);
                }
                else
                {
                    ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialCaixa, textoRetornoRelatorio);
                }

                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }

            if (!fechamentoParcial)
            {
                // The last Z reduction data is recorded only after a total closing.
                ComunicacaoECF.GravarDadosUltimaReducaoZ();
            }

            // The status message is hidden again here, so no message is left on screen whichever
            // output branches ran.
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            if (Sistema.NFCeAtiva && !fechamentoParcial)
            {
                // NFC-e contingency handling runs only after a total closing with NFC-e active.
                NFCe.VerificarNecessidadeTratamentoForcadoContingencias();
            }

            if (!fechamentoParcial)
            {
                // A failed loyalty points upload only produces a warning, and the method still
                // returns true because the caixa is already closed.
                ResultadoMetodo resultado = GerenciadorProgramasFidelidade.EnviarPontuacaoEmLote(caixa);
                if (!resultado.Sucesso)
                {
                    string mensagem = resultado.Mensagem;
                    // A blank failure message is replaced by a generic text, and the note about
                    // sending later is always appended.
                    if (Util.IsNullOrTrimEmpty(mensagem))
                    {
                        mensagem = "Não foi possível concluir o envio das pontuações aos Programas de Fidelidade.";
                    }

                    mensagem += "\r\n\r\nO envio pode ser feito mais tarde através do botão localizado no menu externo do sistema.";

                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem, TiposMensagem.Warning);
                }
            }

            // Reaching this point means every step was accepted; for total closing, fechar has
            // already run.
            return true;
        }

        /// <summary>
        /// Shows the pending dispensings in a read-only grid with the given header text. Each
        /// column's Propriedade must match a property name of AbastecimentoPendente for its value
        /// to appear.
        /// </summary>
        private static void mensagemBloqueioValidacaoAbastecimentosPendentes(List<AbastecimentoPendente> abastecimentos, string mensagemGrid)
        {
            List<ColunaGridSelecao> colunas = new List<ColunaGridSelecao>();
            colunas.Add(new ColunaGridSelecao() { Descricao = "Bico", Propriedade = "NomeBico", TipoCampo = TiposCampoPesquisa.Texto, LarguraMinima = 30 });
            colunas.Add(new ColunaGridSelecao() { Descricao = "Combustível", Propriedade = "DescricaoCombustivel", TipoCampo = TiposCampoPesquisa.Texto, LarguraMinima = 200 });
            colunas.Add(new ColunaGridSelecao() { Descricao = "Data/Hora", Propriedade = "DataHoraAutomacao", TipoCampo = TiposCampoPesquisa.DataHora, LarguraMinima = 100 });
            colunas.Add(new ColunaGridSelecao() { Descricao = "Funcionário", Propriedade = "NomeAtendente", TipoCampo = TiposCampoPesquisa.Texto, LarguraMinima = 250 });
            // Quantity and unit price are shown with 3 decimal places, and the total value with 2.
            colunas.Add(new ColunaGridSelecao() { Descricao = "Quant.", Propriedade = "Quantidade", TipoCampo = TiposCampoPesquisa.Decimal, LarguraMinima = 60, NumeroCasasDecimais = 3 });
            colunas.Add(new ColunaGridSelecao() { Descricao = "Un.", Propriedade = "SiglaUnidadeMedida", TipoCampo = TiposCampoPesquisa.Texto, LarguraMinima = 20 });
            colunas.Add(new ColunaGridSelecao() { Descricao = "Preço (R$)", Propriedade = "PrecoUnitario", TipoCampo = TiposCampoPesquisa.Moeda, LarguraMinima = 60, NumeroCasasDecimais = 3 });
            colunas.Add(new ColunaGridSelecao() { Descricao = "Valor (R$)", Propriedade = "ValorTotal", TipoCampo = TiposCampoPesquisa.Moeda, LarguraMinima = 60, NumeroCasasDecimais = 2 });

            CacheDados.ComunicacaoUsuario.ApresentarGridInformativo("Fechamento de Caixa", colunas, abastecimentos, mensagemGrid);
        }

        /// <summary>
        /// The data session is cleared before querying, so the supply is read fresh from the
        /// database instead of from cached entities. The criteria match the supply that belongs to
        /// this caixa and is flagged as initial change, and the result is unproxied to a depth of
        /// 2.
        /// </summary>
        private static Suprimento RecuperarSuprimentoTrocoInicial(Melnorel.RenlaZa.Data.Caixa caixa)
        {
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            ICriteria criteriaSuprimento = Sistema.Sessao.CreateCriteria<Suprimento>();
            criteriaSuprimento.Add(Restrictions.Eq("Caixa", caixa));
            criteriaSuprimento.Add(Restrictions.Eq("TrocoInicial", true));

            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Suprimento>(Sistema.Sessao, criteriaSuprimento, 2);
        }

        /// <summary>
        /// Checks every conference entry, collects all error messages, and shows them together in
        /// one dialog; it returns true only when the list stays empty.
        /// </summary>
        public static Boolean ValidarValoresModalidadesFechamentoCaixa(List<ModalidadeCaixa> modalidadesCaixa)
        {
            // Whether a final change is mandatory and its maximum both come from profiles; a
            // maximum of zero or less disables the upper-limit check.
            bool restringirTrocoFinalObrigatorio = Melnorel.RenlaZa.Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TrocoFinalObrigatorioAoFecharCaixa) == "s";
            double valorMaximoTrocoFinalPermitido = Util.ToDouble(Melnorel.RenlaZa.Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TrocoFinalMaximoAoFecharCaixa));

            List<string> mensagens = new List<string>();
            double valorTrocoFinal = 0;

            foreach (ModalidadeCaixa modalidadeCaixa in modalidadesCaixa)
            {
                // Physical-conference withdrawals are skipped here, as they are when the entries
                // are attached to the caixa during closing.
                if (modalidadeCaixa.TipoModalidadeCaixa.NaturezaFinanceira == NaturezasFinanceiras.RetiradaConferenciaFisica)
                {
                    continue;
                }

                // The maximum applies to every remaining entry, not only to the final change. With
                // a maximum of 500, an entry of 600 adds a message and one of 500 does not; a
                // negative value reports only the negative-value error.
                if (modalidadeCaixa.Valor < 0)
                {
                    mensagens.Add("O valor da modalidade " + modalidadeCaixa.TipoModalidadeCaixa.Descricao + " não pode ser negativo");
                }
                else if (valorMaximoTrocoFinalPermitido > 0 && modalidadeCaixa.Valor > valorMaximoTrocoFinalPermitido)
                {
                    mensagens.Add("O valor da modalidade " + modalidadeCaixa.TipoModalidadeCaixa.Descricao + " não pode ser maior que " + valorMaximoTrocoFinalPermitido.ToString("c"));
                }

                // The value of the entry whose type Id is 2 is held as the final change; if no
                // such entry exists it stays 0.
                if (modalidadeCaixa.TipoModalidadeCaixa.Id == 2)
                {
                    valorTrocoFinal = modalidadeCaixa.Valor;
                }
            }

            // When the profile makes it mandatory, a final change of exactly 0 fails, and this
            // also covers the case where the entry is missing.
            if (restringirTrocoFinalObrigatorio && valorTrocoFinal == 0)
            {
                mensagens.Add("É obrigatória a informação do valor do Troco Final");
            }

            if (Util.IsNullOrEmpty(mensagens))
            {
                return true;
            }

            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Join("\r\n", mensagens), TiposMensagem.Question);
            return false;
        }

        /// <summary>
        /// Returns 0 when there is no previous caixa or when the new movement date is more than two
        /// days later; otherwise it returns the previous caixa's type-Id-2 modality value, or 0 if
        /// that modality is absent.
        /// </summary>
        public static double ImportarTrocoFinalUltimoCaixa(DateTime dataMovimentoNovoCaixa)
        {
            if (Sistema.UltimoCaixa == null)
            {
                return 0;
            }

            double trocoFinal;

            //Sempre importa o ultimo troco, son no caso do dia seguinte a pelo menos menos 2 day (segunda-feira, por exemplo).
            //Qualquer dia separadento por mais do que isso, o troco do ultimo caixa não é importado.
            DateTime dataMovimentoAux = dataMovimentoNovoCaixa.Date;
            // Only the date parts are subtracted, so times of day do not matter. For example,
            // dates two days apart give Days = 2 and import the value, while three days apart
            // return 0; a new date earlier than the last caixa gives a negative span and also
            // imports.
            TimeSpan diaSeguinte = dataMovimentoAux.Subtract(Sistema.UltimoCaixa.DataMovimento.Date);

            if (diaSeguinte.Days > 2)
            {
                return 0;
            }

            trocoFinal = 0;
            // Takes the first matching modality and stops; any further entries with the same type
            // Id are ignored.
            foreach (ModalidadeCaixa modalidade in Sistema.UltimoCaixa.ModalidadesCaixa)
            {
                if (modalidade.TipoModalidadeCaixa.Id == 2)
                {
                    trocoFinal = modalidade.Valor;
                    break;
                }
            }

            return trocoFinal;
        }

        #region Relatórios

        /// <summary>
        /// Builds an expense receipt as plain text sized to the printer's column count, prints it
        /// as a gerencial report, and shows a status message while it runs.
        /// </summary>
        private static void imprimirRelatorioGerencialDespesa(Despesa despesa)
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório gerencial com os detalhes da Despesa");

            int numeroColunasImpressao = ComunicacaoECF.ObterNumeroColunasImpressao();
            StringBuilder sbTextoRelatorio = new StringBuilder();

            sbTextoRelatorio.AppendLine(Util.CentralizarTexto("=======================================", numeroColunasImpressao));
            sbTextoRelatorio.AppendLine(Util.CentralizarTexto("***     COMPROVANTE DE DESPESA      ***", numeroColunasImpressao));
            sbTextoRelatorio.AppendLine(Util.CentralizarTexto("=======================================", numeroColunasImpressao));
            sbTextoRelatorio.AppendLine();

            // The movement, expense and employee lines are truncated to the column count and then
            // padded to it, so each one fills exactly one print line.
            sbTextoRelatorio.AppendLine(Util.SubstringEx(String.Format("MOVIMENTO..: {0:dd/MM/yyyy}  TN: {1}  PDV: {2}", despesa.Caixa.DataMovimento, 
                despesa.Caixa.Turno, despesa.Caixa.NumeroPDV), numeroColunasImpressao).PadRight(numeroColunasImpressao));

            sbTextoRelatorio.AppendLine(Util.SubstringEx(String.Format("DESPESA....: {0} - {1}", despesa.DespesaNivel3.Id, despesa.DespesaNivel3.Descricao),
                numeroColunasImpressao).PadRight(numeroColunasImpressao));

            // The employee line is printed only for an employee with a positive Id.
            if (despesa.Funcionario != null && despesa.Funcionario.Id > 0)
            {
                sbTextoRelatorio.AppendLine(Util.SubstringEx(String.Format("FUNCIONARIO: {0} - {1}", despesa.Funcionario.Codigo, despesa.Funcionario.Nome),
                    numeroColunasImpressao).PadRight(numeroColunasImpressao));
            }

            // The description line is appended without the truncation and padding used on the
            // lines above.
            sbTextoRelatorio.AppendLine(String.Format("DESCRIÇÃO..: {0}", despesa.Observacao));
            sbTextoRelatorio.AppendLine();

            // The value line goes through the printer formatting helper with bold, size, underline
            // and centring applied, instead of being centred as plain text.
            sbTextoRelatorio.AppendLine(Util.FormatarTextoImpressao(string.Format("VALOR: {0:c}", despesa.Valor), FormatacoesTextoImpressao.Alinhar_Negrito_Tamanho_Sublinhado_Centralizado));

            sbTextoRelatorio.AppendLine();
            sbTextoRelatorio.AppendLine();
            sbTextoRelatorio.AppendLine(Util.CentralizarTexto("_____________________________________________", numeroColunasImpressao));
            sbTextoRelatorio.AppendLine(Util.CentralizarTexto("(ASSINATURA DO RESPONSAVEL)", numeroColunasImpressao));

            //Imprimir relatório na impressora ou ECF.
            ComunicacaoECF.ImprimirRelatorioGerencial(sbTextoRelatorio.ToString());

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        /// <summary>
        /// Lists every withdrawal type, sorted ascending by the given property when campoOrdenacao
        /// is not blank; otherwise the database's order is used.
        /// </summary>
        public static List<TipoRetirada> RecuperarListaTiposRetirada(string campoOrdenacao)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<TipoRetirada>();

            if (!Util.IsNullOrTrimEmpty(campoOrdenacao))
            {
                // The string is passed to NHibernate as a property name, so it must name a mapped
                // property of TipoRetirada.
                criteria.AddOrder(new Order(campoOrdenacao, true));
            }

            return criteria.List<TipoRetirada>().ToList();
        }

        /// <summary>
        /// Looks up one withdrawal type by its identifier; NHibernate's UniqueResult returns null
        /// when no row matches.
        /// </summary>
        public static TipoRetirada RecuperarTipoRetiradaPorId(int id)
        {
            return Sistema.Sessao.CreateCriteria<TipoRetirada>().Add(Restrictions.IdEq(id)).UniqueResult<TipoRetirada>();
        }

        #endregion Relatórios
    }
}
