/*
 * Implements the program's operator-facing interface by opening modal windows for each kind of
 * prompt and turning the window's outcome into a result object the calling flow can act on. Nearly
 * every method repeats one pattern: note whether keyboard and mouse are locked, unlock them, hide
 * the progress overlay, create the window owned by the active window, show it modally, then
 * re-lock and wrap the outcome. A successful dialog becomes ReceberDados with the data read from
 * the window. A cancelled one becomes VoltarPasso (the cancel outcome) with no data. Prompts
 * that skip the window are forwarded to screen delegates registered once through
 * DefinirMetodosMensagemTela, and when CacheDados.ExecutandoAplicativoPAA is set some prompts go
 * to static events handled by whoever subscribed.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Business.APIs.CRMBonus;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.APIs.CRMBonus;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.UI.Pages;
using Melnorel.RenlaZa.UI.Pages.CRMBonus;
using NHibernate;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Bico = Melnorel.RenlaZa.Data.Bico;
using Caixa = Melnorel.RenlaZa.Data.Caixa;
using Cheque = Melnorel.RenlaZa.Data.Cheque;
using CondicaoPagamento = Melnorel.RenlaZa.Data.CondicaoPagamento;
using Pagamento = Melnorel.RenlaZa.Data.Pagamento;
using Usuario = Melnorel.RenlaZa.Data.Usuario;
using Venda = Melnorel.RenlaZa.Data.Venda;
using Servico = Melnorel.RenlaZa.Business.APIs.CRMBonus.Servico;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Instance methods share the delegate fields set by DefinirMetodosMensagemTela, while the
    /// listing stack and the self-service events are static and therefore shared by every instance
    /// of the class. Each dialog method restores the keyboard and mouse lock only if it found it
    /// set on entry, so nested calls (a prompt opening another prompt) leave the lock as they found
    /// it.
    /// </summary>
    public class ComunicacaoUsuario : IComunicacaoUsuario
    {
        #region Campos Privados
        /// <summary>
        /// These delegates are null until DefinirMetodosMensagemTela runs. Some callers test for
        /// null before invoking (ExibirMensagemTela, ApresentarImagemTela, the print-queue and logo
        /// methods). Others invoke directly (LimparMensagemTela,
        /// AguardarQualquerTeclaParaContinuar, PrepararTelaCancelamentoTEF, and the non-window
        /// branches of the option, numeric and text prompts), so registration must come first on
        /// those paths.
        /// </summary>
        private DelegateMetodoApresentarMensagemTela metodoApresentarMensagemTela;
        private DelegateMetodoLimparMensagemTela metodoLimparMensagemTela;
        private DelegateMetodoAguardarQualquerTeclaTEF metodoAguardarQualquerTeclaParaContinuar;
        private DelegateMetodoApresentarMenuOpcoes metodoApresentarMenuOpcoes;
        private DelegateMetodoAguardarDigitacaoDadoNumerico metodoAguardarDigitacaoDadoNumerico;
        private DelegateMetodoAguardarDigitacaoDadoAlfanumerico metodoAguardarDigitacaoDadoAlfanumerico;
        private DelegateMetodoApresentarOpcaoCancelarEsperaRespostaPeriferico metodoApresentarOpcaoCancelarEsperaRespostaPeriferico;
        private DelegateMetodoPrepararTelaCancelamentoTEF metodoPrepararTelaCancelamentoTEF;
        private DelegateMetodoApresentarMensagemSituacaoFilasImpressoes metodoApresentarMensagemSituacaoFilasImpressoes;
        private DelegateMetodoApresentarImagemTela metodoApresentarImagemTela;
        /// <summary>
        /// Stack of the grid windows currently open through apresentarGrid, newest last. A grid
        /// opened from inside another grid's button handler is pushed on top, so index Count - 1 is
        /// always the innermost open grid. It stays null until the first grid is opened.
        /// </summary>
        private static List<Listagem> listaInstanciasTelaListagem;
        private DelegateMetodoApresentarLogotiposWalletsQRBeltaro metodoApresentarLogotiposWalletsQRBeltaro;
        #endregion
        #region Métodos Principais
        /// <summary>
        /// Hands objetoRetorno to the innermost open grid so that grid ends with that value as its
        /// result. If no grid has been opened yet, or all have been closed (null or empty stack),
        /// the call does nothing. Only the top entry is affected; outer grids keep waiting.
        /// </summary>
        public void ForcarRetornoGrid(object objetoRetorno)
        {
            if (Util.IsNullOrEmpty(listaInstanciasTelaListagem))
                return;

            listaInstanciasTelaListagem[listaInstanciasTelaListagem.Count - 1].ForcarRetornoListagem(objetoRetorno);
        }

        /// <summary>
        /// Stores the screen callbacks used by the non-window paths and by the on-screen message
        /// area. Each call replaces all eleven at once, so passing null for one clears it. The
        /// methods that test for null then become no-ops, while those that invoke the delegate
        /// directly will fail.
        /// </summary>
        public void DefinirMetodosMensagemTela(DelegateMetodoApresentarMensagemTela metodoApresentarMensagemTela,
                                               DelegateMetodoLimparMensagemTela metodoLimparMensagemTela,
                                               DelegateMetodoAguardarQualquerTeclaTEF metodoAguardarQualquerTeclaTEF,
                                               DelegateMetodoApresentarMenuOpcoes metodoApresentarMenuOpcoes,
                                               DelegateMetodoAguardarDigitacaoDadoNumerico metodoAguardarDigitacaoDadoNumerico,
                                               DelegateMetodoAguardarDigitacaoDadoAlfanumerico metodoAguardarDigitacaoDadoAlfanumerico,
                                               DelegateMetodoApresentarOpcaoCancelarEsperaRespostaPeriferico metodoApresentarOpcaoCancelarEsperaRespostaPeriferico,
                                               DelegateMetodoPrepararTelaCancelamentoTEF metodoPrepararTelaCancelamentoTEF,
                                               DelegateMetodoApresentarMensagemSituacaoFilasImpressoes metodoApresentarMensagemSituacaoFilasImpressoes,
                                               DelegateMetodoApresentarImagemTela metodoApresentarImagemTela,
                                               DelegateMetodoApresentarLogotiposWalletsQRBeltaro metodoApresentarLogotiposWalletsQRBeltaro)
        {
            this.metodoApresentarMenuOpcoes = metodoApresentarMenuOpcoes;
            this.metodoApresentarMensagemTela = metodoApresentarMensagemTela;
            this.metodoLimparMensagemTela = metodoLimparMensagemTela;
            this.metodoAguardarQualquerTeclaParaContinuar = metodoAguardarQualquerTeclaTEF;
            this.metodoAguardarDigitacaoDadoNumerico = metodoAguardarDigitacaoDadoNumerico;
            this.metodoAguardarDigitacaoDadoAlfanumerico = metodoAguardarDigitacaoDadoAlfanumerico;
            this.metodoApresentarOpcaoCancelarEsperaRespostaPeriferico = metodoApresentarOpcaoCancelarEsperaRespostaPeriferico;
            this.metodoPrepararTelaCancelamentoTEF = metodoPrepararTelaCancelamentoTEF;
            this.metodoApresentarMensagemSituacaoFilasImpressoes = metodoApresentarMensagemSituacaoFilasImpressoes;
            this.metodoApresentarImagemTela = metodoApresentarImagemTela;
            this.metodoApresentarLogotiposWalletsQRBeltaro = metodoApresentarLogotiposWalletsQRBeltaro;
        }
        #endregion
        #region "Eventos do Autoatendimento"
        /// <summary>
        /// Self-service hooks. The methods below raise these only when
        /// CacheDados.ExecutandoAplicativoPAA is true and at least one handler is attached;
        /// otherwise they fall through to the normal window. Because the events are static, a
        /// handler attached once serves every ComunicacaoUsuario instance. With several handlers
        /// the value returned is the one from the last handler invoked, as usual for multicast
        /// delegates.
        /// </summary>
        public delegate void EventoAutoatendimentoApresentarMensagemOK(string mensagem);
        public static event EventoAutoatendimentoApresentarMensagemOK AutoatendimentoApresentarMensagemOK;

        public delegate bool EventoAutoatendimentoApresentarMensagemSimNao(string mensagem, bool aguardarRespostaPergunta);
        public static event EventoAutoatendimentoApresentarMensagemSimNao AutoatendimentoApresentarMensagemSimNao;

        public delegate RetornoComunicacaoUsuario EventoAutoatendimentoSolicitarEntradaDadoNumerico(string instrucao, int? numeroMinimoDigitos, int? numeroMaximoDigitos);
        public static event EventoAutoatendimentoSolicitarEntradaDadoNumerico AutoatendimentoSolicitarEntradaDadoNumerico;

        public delegate RetornoComunicacaoUsuario EventoAutoatendimentoSolicitarEntradaDadoAlfanumerico(string instrucao, int? numeroMinimoDigitos, int? numeroMaximoDigitos);
        public static event EventoAutoatendimentoSolicitarEntradaDadoAlfanumerico AutoatendimentoSolicitarEntradaDadoAlfanumerico;
        #endregion

        /// <summary>
        /// Uses the global Sistema.Sessao. Call the overload with an explicit session when the
        /// check must run against a different NHibernate session, such as one inside an ongoing
        /// transaction.
        /// </summary>
        public Usuario SolicitarLiberacaoAtravesSenha(string nomeFuncao, PapeisUsuario papelMinimoRequerido)
        {
            return this.SolicitarLiberacaoAtravesSenha(nomeFuncao, papelMinimoRequerido, Sistema.Sessao);
        }

        /// <summary>
        /// Returns the user who authorised the action, or null when the password window closes
        /// without authorisation. Callers such as ApresentarTelaManutencaoBico treat null as
        /// refusal. The required role is passed through to the LiberacaoSenha window, which
        /// performs the check itself.
        /// </summary>
        public Usuario SolicitarLiberacaoAtravesSenha(string nomeFuncao, PapeisUsuario papelMinimoRequerido, ISession sessao)
        {
            ///Se tecladom ouse for travado, a tela de senha será responsavel pelo travamento.
            ///Entao, deve ser destravado antes de chamar essa tela para evitar que usuarios limpem a senha gravada no refresh do travamento
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            // Hides any progress overlay first so the overlay cannot sit above or compete with the
            // modal window. The same call opens almost every dialog method below.
            OcultarStatusProcessamento();
            LiberacaoSenha telaLiberacaoSenha = new LiberacaoSenha(nomeFuncao, papelMinimoRequerido, sessao);
            // The active window becomes the owner so the password dialog stays in front of it and
            // minimises with it. ShowDialog blocks here until the operator closes the dialog.
            telaLiberacaoSenha.Owner = UIFunctions.ObterJanelaAtiva();
            telaLiberacaoSenha.ShowActivated = true;
            telaLiberacaoSenha.ShowDialog();
            // Re-locks only when the lock was on at entry. A caller that was unlocked stays
            // unlocked.
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

            // UsuarioLiberador is read after the window has closed. The window object remains
            // readable even though it is no longer shown.
            return telaLiberacaoSenha.UsuarioLiberador;
        }

        /// <summary>
        /// The overloads from here to the seven-argument version only fill defaults: the
        /// application name as title, focus on "No" (focoBotaoSim false), no detail text and no
        /// countdown. All of them end in the last overload.
        /// </summary>
        public bool ApresentarMensagemSimNao(string texto, TiposMensagem icon)
        {
            return this.ApresentarMensagemSimNao(Util.ApplicationName, texto, icon, false);
        }

        public bool ApresentarMensagemSimNao(string texto, TiposMensagem icon, bool focoBotaoSim)
        {
            return this.ApresentarMensagemSimNao(Util.ApplicationName, texto, icon, focoBotaoSim);
        }

        public bool ApresentarMensagemSimNao(string titulo, string texto, TiposMensagem icon, bool focoBotaoSim)
        {
            return this.ApresentarMensagemSimNao(titulo, texto, icon, focoBotaoSim, null);
        }

        /// <summary>
        /// Countdown variant. The detail text is null and "No" gets focus. A countdown is started
        /// only when aguardarTempoContagemRegressiva is true and minutosEsperaNecessarios is
        /// greater than zero.
        /// </summary>
        public bool ApresentarMensagemSimNao(string texto, TiposMensagem icon, bool aguardarTempoContagemRegressiva, double minutosEsperaNecessarios)
        {
            return this.ApresentarMensagemSimNao(Util.ApplicationName, texto, icon, false, null, aguardarTempoContagemRegressiva, minutosEsperaNecessarios);
        }

        public bool ApresentarMensagemSimNao(string titulo, string texto, TiposMensagem icon, bool focoBotaoSim, string mensagemDetalheTextoAlinhado)
        {
            return this.ApresentarMensagemSimNao(titulo, texto, icon, focoBotaoSim, mensagemDetalheTextoAlinhado, false, 0);
        }

        /// <summary>
        /// Returns true only when the dialog ends with a true DialogResult. Closing it any other
        /// way gives a null DialogResult, which GetValueOrDefault turns into false, the same as
        /// answering "No".
        /// </summary>
        public bool ApresentarMensagemSimNao(string titulo, string texto, TiposMensagem icon, bool focoBotaoSim, string mensagemDetalheTextoAlinhado, bool aguardarTerminoContagemRegressiva, double minutosEsperaNecessarios)
        {
            // In self-service mode the question goes to the subscribed handler with
            // aguardarRespostaPergunta fixed at true, and its answer is returned directly. None of
            // the title, icon, focus, detail or countdown arguments reach the handler, and no lock
            // handling or logging happens on this path.
            if (CacheDados.ExecutandoAplicativoPAA && AutoatendimentoApresentarMensagemSimNao != null)
            {
                return AutoatendimentoApresentarMensagemSimNao(texto, true);
            }

            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            // Extra interaction logging records the question here and the answer after the dialog
            // closes, which lets the log pair each prompt with its response.
            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Interacao, "Apresentando mensagem 'Sim/Não': " + texto);

            OcultarStatusProcessamento();
            // The two null arguments are button definitions and a font. Neither is needed for a
            // plain Yes/No box, so the window uses its own defaults.
            CaixaMensagemPadrao telaMensagem = new CaixaMensagemPadrao(texto, titulo, BotoesMensagem.SimNao, icon, focoBotaoSim, null, null, mensagemDetalheTextoAlinhado, aguardarTerminoContagemRegressiva, minutosEsperaNecessarios);
            telaMensagem.Owner = UIFunctions.ObterJanelaAtiva();
            telaMensagem.ShowActivated = true;
            telaMensagem.Topmost = true;


            // Example: aguardarTerminoContagemRegressiva true with minutosEsperaNecessarios 2
            // hides textBlockTempo and starts the count before ShowDialog. With 0 minutes, or with
            // the flag false, the box behaves as an ordinary Yes/No.
            if (aguardarTerminoContagemRegressiva && minutosEsperaNecessarios > 0)
            {
                telaMensagem.textBlockTempo.Visibility = Visibility.Collapsed;
                telaMensagem.IniciarContagem();
            }

            // ShowDialog blocks until the operator answers. The answer is logged as "SIM" or "NÃO"
            // when extra logging is on.
            bool retornaResultado = telaMensagem.ShowDialog().GetValueOrDefault();
            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Interacao, "Usuário respondeu: " + (retornaResultado ? "SIM" : "NÃO"));

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

            return retornaResultado;
        }

        /// <summary>
        /// OK/Cancel box with the application name as the title. It returns true only for OK.
        /// </summary>
        public bool ApresentarMensagemOKCancelar(string texto, TiposMensagem icon)
        {
            return this.ApresentarMensagemOKCancelar(texto, icon, Util.ApplicationName);
        }

        /// <summary>
        /// Has no self-service branch and no interaction logging, unlike the Yes/No and OK boxes.
        /// Topmost keeps it above windows that do not belong to the active owner.
        /// </summary>
        public bool ApresentarMensagemOKCancelar(string texto, TiposMensagem icon, string titulo)
        {
            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            OcultarStatusProcessamento();
            CaixaMensagemPadrao telaMensagem = new CaixaMensagemPadrao(texto, titulo, BotoesMensagem.OKCancelar, icon);
            telaMensagem.Owner = UIFunctions.ObterJanelaAtiva();
            telaMensagem.ShowActivated = true;
            telaMensagem.Topmost = true;
            bool retornaResultado = telaMensagem.ShowDialog().GetValueOrDefault();

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

            return retornaResultado;
        }

        /// <summary>
        /// The OK overloads default the icon to Confirmacao, the title to the application name, and
        /// the font and detail text to null. All of them reach the five-argument version.
        /// </summary>
        public void ApresentarMensagemOK(string texto)
        {
            this.ApresentarMensagemOK(texto, TiposMensagem.Confirmacao);
        }

        public void ApresentarMensagemOK(string texto, TiposMensagem icon)
        {
            this.ApresentarMensagemOK(texto, icon, Util.ApplicationName);
        }

        public void ApresentarMensagemOK(string texto, TiposMensagem icon, string titulo)
        {
            this.ApresentarMensagemOK(texto, icon, titulo, null);
        }

        public void ApresentarMensagemOK(string texto, TiposMensagem icon, string titulo, FontFamily fonte)
        {
            this.ApresentarMensagemOK(texto, icon, titulo, fonte, null);
        }

        /// <summary>
        /// In self-service mode only the text goes to the subscribed handler and the method returns
        /// immediately, so no window, logging or lock handling happens. The focoBotaoSim argument
        /// is fixed at false because the box has a single button.
        /// </summary>
        public void ApresentarMensagemOK(string texto, TiposMensagem icon, string titulo, FontFamily fonte, string mensagemDetalheTextoAlinhado)
        {
            if (CacheDados.ExecutandoAplicativoPAA && AutoatendimentoApresentarMensagemOK != null)
            {
                AutoatendimentoApresentarMensagemOK(texto);
                return;
            }

            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Interacao, "Apresentando mensagem 'OK': " + texto);

            OcultarStatusProcessamento();
            CaixaMensagemPadrao telaMensagem = new CaixaMensagemPadrao(texto, titulo, BotoesMensagem.OK, icon, false, null, fonte, mensagemDetalheTextoAlinhado);
            telaMensagem.Owner = UIFunctions.ObterJanelaAtiva();
            telaMensagem.ShowActivated = true;
            telaMensagem.Topmost = true;
            telaMensagem.ShowDialog();
            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Interacao, "Usuário fechou mensagem");

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);
        }

        /// <summary>
        /// Shows a message the operator must acknowledge and returns the window's ConfirmouLeitura
        /// flag instead of the dialog result. Closing without confirming therefore gives false even
        /// though the window closed normally.
        /// </summary>
        public bool ApresentarMensagemComConfirmacaoLeitura(string titulo, string texto, string urlMaisInfo)
        {
            OcultarStatusProcessamento();
            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Interacao, String.Format("Apresentando mensagem 'CONFIRMACAO LEITURA': {0} - {1} - {2}", titulo, texto, urlMaisInfo));

            // The active window is captured before the dialog opens so it can be reactivated
            // afterwards. Topmost is false and the dialog shows in the taskbar, so the operator
            // can switch away while it is open, for example to a browser opened from the link.
            Window janelaAtiva = UIFunctions.ObterJanelaAtiva();

            // BotoesMensagem.OKApenasESC with the link and the true flag selects the
            // read-confirmation layout of CaixaMensagemPadrao.
            CaixaMensagemPadrao telaMensagem = new CaixaMensagemPadrao(texto, titulo, BotoesMensagem.OKApenasESC, urlMaisInfo, true);
            telaMensagem.Owner = janelaAtiva;
            telaMensagem.ShowActivated = true;
            telaMensagem.Topmost = false;
            telaMensagem.ShowInTaskbar = true;
            telaMensagem.ShowDialog();

            // Restores focus to the window that was active before the dialog. A null owner (no
            // active window) is skipped.
            if (janelaAtiva != null)
                janelaAtiva.Activate();

            return telaMensagem.ConfirmouLeitura;
        }

        /// <summary>
        /// Same layout rules as the read-confirmation box: not topmost, listed in the taskbar, and
        /// the previous window reactivated afterwards. It returns nothing.
        /// </summary>
        public void ApresentarMensagemComLink(string titulo, string texto, TiposMensagem tipoMensagem, string urlCliqueAqui, string textoComplementarCliqueAqui)
        {
            OcultarStatusProcessamento();
            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Interacao, String.Format("Apresentando mensagem 'COM LINK': {0} - {1} - {2}", titulo, texto, urlCliqueAqui));

            Window janelaAtiva = UIFunctions.ObterJanelaAtiva();

            // A null complementary text becomes an empty string before reaching the window, so the
            // window always receives a string for that argument.
            CaixaMensagemPadrao telaMensagem = new CaixaMensagemPadrao(texto, titulo, BotoesMensagem.OKApenasESC, tipoMensagem, urlCliqueAqui, textoComplementarCliqueAqui == null ? string.Empty : textoComplementarCliqueAqui);
            telaMensagem.Owner = janelaAtiva;
            telaMensagem.ShowActivated = true;
            telaMensagem.Topmost = false;
            telaMensagem.ShowInTaskbar = true;
            telaMensagem.ShowDialog();

            if (janelaAtiva != null)
                janelaAtiva.Activate();
        }

        /// <summary>
        /// Writes a message into the main screen's message area through the registered delegate
        /// instead of opening a window. When no delegate has been registered the call is silently
        /// ignored, including the logging.
        /// </summary>
        public void ExibirMensagemTela(string texto, TiposMensagemTela tipo, bool limparOutraMsg)
        {
            if (this.metodoApresentarMensagemTela == null)
                return;

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Interacao, "Vai exibir na tela a mensagem: " + texto);

            this.metodoApresentarMensagemTela(texto, tipo, limparOutraMsg);

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Interacao, "Exibiu na tela a mensagem: " + texto);
        }

        /// <summary>
        /// Passes the bitmap to the registered image delegate. With no delegate registered nothing
        /// happens. The bitmap is passed straight through, and disposing it is left to the caller
        /// or the delegate.
        /// </summary>
        public void ApresentarImagemTela(System.Drawing.Bitmap imagem)
        {
            if (this.metodoApresentarImagemTela == null)
                return;

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Interacao, "Vai exibir imagem na tela");

            this.metodoApresentarImagemTela(imagem);

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Interacao, "Exibiu imagem na tela");
        }

        /// <summary>
        /// Sends the list of logo links to the registered logo delegate, or does nothing when none
        /// is registered.
        /// </summary>
        public void ApresentarLogotiposWalletsQRBeltaro(List<string> linksLogotipos)
        {
            if (this.metodoApresentarLogotiposWalletsQRBeltaro == null)
                return;

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Interacao, "Vai exibir os logotipos na tela");

            this.metodoApresentarLogotiposWalletsQRBeltaro(linksLogotipos);

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Interacao, "Exibiu os logotipos na tela");
        }

        /// <summary>
        /// Calls the clear delegate without a null test, so DefinirMetodosMensagemTela must have
        /// run before this is used.
        /// </summary>
        public void LimparMensagemTela()
        {
            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Interacao, "Vai limpar a mensagem da tela");

            this.metodoLimparMensagemTela();

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Interacao, "Limpou a mensagem da tela");
        }

        /// <summary>
        /// Shortcut with no instruction text.
        /// </summary>
        public RetornoComunicacaoUsuario ApresentarListaOpcoes(string titulo, List<ItemListaOpcoes> opcoes, bool apresentarJanela, bool permitirVoltarPasso)
        {
            return this.ApresentarListaOpcoes(titulo, opcoes, apresentarJanela, permitirVoltarPasso, null);
        }

        /// <summary>
        /// When apresentarJanela is false the choice is delegated to the registered menu delegate
        /// and its result returned as is. Otherwise the ListaOpcoes window is used and the chosen
        /// item is returned as the data.
        /// </summary>
        public RetornoComunicacaoUsuario ApresentarListaOpcoes(string titulo, List<ItemListaOpcoes> opcoes, bool apresentarJanela, bool permitirVoltarPasso, string instrucao)
        {
            // Defaults to the first row. The loop below overrides it with the position of a
            // pre-selected item.
            int indiceOpcaoPreSelecionada = 0;
            OcultarStatusProcessamento();
            if (!(apresentarJanela))
                return this.metodoApresentarMenuOpcoes(titulo, opcoes, permitirVoltarPasso);
            else
            {
                List<String> textos = new List<String>();
                // Builds the display texts in list order. If several items are marked Selecionado
                // the last one wins, and IndexOf returns the first equal item, so duplicate
                // entries resolve to the earliest match.
                foreach (ItemListaOpcoes item in opcoes)
                {
                    textos.Add(item.Descricao);
                    if (item.Selecionado) indiceOpcaoPreSelecionada = opcoes.IndexOf(item);
                }

                //Desabilitar Teclado e Mouse
                Boolean configurarTravamentoSetTimer = false;
                if (Sistema.TecladoMouseTravados)
                {
                    configurarTravamentoSetTimer = true;
                    Sistema.TravarTecladoMouse(false);
                }

                ListaOpcoes listaOpcoesTela = new ListaOpcoes(titulo, textos, instrucao, indiceOpcaoPreSelecionada);
                // In self-service mode the window is created but never shown, and the first option
                // is chosen automatically. The lock is restored on that branch as well. In both
                // modes opcoes must contain at least one item, because index 0 or the chosen index
                // is read from it.
                if (!CacheDados.ExecutandoAplicativoPAA)
                {
                    listaOpcoesTela.Owner = UIFunctions.ObterJanelaAtiva();
                    listaOpcoesTela.ShowActivated = true;
                    listaOpcoesTela.ShowDialog();

                    //Reabilitar Teclado e Mouse
                    if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

                    // A negative OpcaoSelecionada means the window closed without a choice, which
                    // maps to VoltarPasso.
                    if (listaOpcoesTela.OpcaoSelecionada < 0)
                        return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);
                }
                else
                {
                    listaOpcoesTela.OpcaoSelecionada = 0;
                    if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);
                }

                // Example: options A, B and C with the operator picking the second row gives
                // OpcaoSelecionada 1, and the ItemListaOpcoes for B (not its text) is returned.
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, opcoes[listaOpcoesTela.OpcaoSelecionada]);
            }
        }

        /// <summary>
        /// Builds the same texts and pre-selected index as ApresentarListaOpcoes, but the window
        /// actually shown is ListaControleCancela. After a choice it asks Business.Cancela to open
        /// the gate at the IP the window returns, and then returns the option at the chosen index.
        /// </summary>
        public RetornoComunicacaoUsuario ApresentarListaBotoes(string titulo, List<ItemListaOpcoes> opcoes, bool apresentarJanela, bool permitirVoltarPasso, string instrucao)
        {
            int indiceOpcaoPreSelecionada = 0;
            OcultarStatusProcessamento();
            if (!(apresentarJanela))
                return this.metodoApresentarMenuOpcoes(titulo, opcoes, permitirVoltarPasso);
            else
            {
                List<String> textos = new List<String>();
                foreach (ItemListaOpcoes item in opcoes)
                {
                    textos.Add(item.Descricao);
                    if (item.Selecionado) indiceOpcaoPreSelecionada = opcoes.IndexOf(item);
                }

                //Desabilitar Teclado e Mouse
                Boolean configurarTravamentoSetTimer = false;
                if (Sistema.TecladoMouseTravados)
                {
                    configurarTravamentoSetTimer = true;
                    Sistema.TravarTecladoMouse(false);
                }

                // The window creates its own choices. The titulo, instrucao and text list built
                // above are not passed to it.
                ListaControleCancela listaCancela = new ListaControleCancela();
                listaCancela.Owner = UIFunctions.ObterJanelaAtiva();
                listaCancela.ShowActivated = true;
                listaCancela.ShowDialog();

                //Reabilitar Teclado e Mouse
                if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

                // A negative index means no selection, so no gate is opened and the caller gets
                // VoltarPasso.
                if (listaCancela.OpcaoSelecionada < 0)
                    return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);
                else
                {
                    // The gate call is wrapped so an error is written to the console instead of
                    // propagating. When the gate call fails the caller gets VoltarPasso.
                    try
                    {
                        AguardarProgresso.Exibir(UIFunctions.ObterJanelaAtiva(), "Realizando a abertura da cancela.");
                        Business.Cancela.AbrirCancela(listaCancela.IpCancela);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                        return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);
                    }
                    finally
                    {
                        AguardarProgresso.Ocultar();
                    }
                    // The returned option comes from opcoes at the window's index, so the window's
                    // row order must match the order of opcoes.
                    return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, opcoes[listaCancela.OpcaoSelecionada]);

                }
            }
        }

        /// <summary>
        /// Numeric prompt with three routes: the self-service event, the registered screen delegate
        /// when apresentarJanela is false, or the EntradaDadoNumerico window. Only the window route
        /// uses titulo and the lock handling.
        /// </summary>
        public RetornoComunicacaoUsuario SolicitarEntradaDadoNumerico(string titulo, string instrucao, bool monetario, int numeroCasasDecimais,
                                                                      double? valorMinimo, double? valorMaximo, int? numeroMinimoDigitos,
                                                                      int? numeroMaximoDigitos, bool apresentarJanela, bool permitirVoltarPasso,
                                                                      object valorSugerido, bool manterZeroEsquerda)
        {
            // The self-service handler receives only the instruction and the digit limits.
            // Monetary flags, decimals, value bounds and the suggestion are not forwarded.
            if (CacheDados.ExecutandoAplicativoPAA && AutoatendimentoSolicitarEntradaDadoNumerico != null)
            {
                OcultarStatusProcessamento();
                return AutoatendimentoSolicitarEntradaDadoNumerico(instrucao, numeroMinimoDigitos, numeroMaximoDigitos);
            }

            if (!apresentarJanela)
                return this.metodoAguardarDigitacaoDadoNumerico(instrucao, monetario, numeroCasasDecimais, valorMinimo, valorMaximo, numeroMinimoDigitos, numeroMaximoDigitos, permitirVoltarPasso, manterZeroEsquerda, valorSugerido != null ? Convert.ToDouble(valorSugerido) : 0);
            else
            {
                //Desabilitar Teclado e Mouse
                Boolean configurarTravamentoSetTimer = false;
                if (Sistema.TecladoMouseTravados)
                {
                    configurarTravamentoSetTimer = true;
                    Sistema.TravarTecladoMouse(false);
                }

                OcultarStatusProcessamento();
                EntradaDadoNumerico dialogoNumerico = new EntradaDadoNumerico();
                dialogoNumerico.Instrucao = instrucao;
                // The suggestion is passed to the window as an object without conversion, and only
                // when it is not null.
                if (valorSugerido != null)
                    dialogoNumerico.ValorSugerido = valorSugerido;

                // A blank or whitespace title falls back to the application name.
                if (Util.IsNullOrTrimEmpty(titulo))
                    titulo = Util.ApplicationName;

                dialogoNumerico.Titulo = titulo;
                dialogoNumerico.NumeroCasasDecimais = numeroCasasDecimais;
                dialogoNumerico.ValorMonetario = monetario;
                // Only the maximum digit count reaches the window. numeroMinimoDigitos is used on
                // the self-service and delegate routes only.
                dialogoNumerico.NumeroMaximoDigitos = numeroMaximoDigitos;
                dialogoNumerico.ValorMinimo = valorMinimo;
                dialogoNumerico.ValorMaximo = valorMaximo;
                dialogoNumerico.Owner = UIFunctions.ObterJanelaAtiva();
                dialogoNumerico.ManterZeroEsquerda = manterZeroEsquerda;
                dialogoNumerico.ShowActivated = true;
                bool retornaResultado = dialogoNumerico.ShowDialog().GetValueOrDefault();

                //Reabilitar Teclado e Mouse
                if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

                // A cancelled window returns VoltarPasso. Otherwise DadoDigitado is passed back
                // unchanged, and interpreting its type is up to the caller.
                if (!retornaResultado) return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, dialogoNumerico.DadoDigitado);
            }
        }

        /// <summary>
        /// Password entry without RFID reading.
        /// </summary>
        public RetornoComunicacaoUsuario SolicitarDigitacaoSenha(string titulo, string instrucao, bool senhaAlfaNumerica, int limiteDigitos)
        {
            return this.SolicitarDigitacaoSenha(titulo, instrucao, senhaAlfaNumerica, limiteDigitos, false);
        }

        /// <summary>
        /// Reuses the numeric entry window in password mode: no decimals, not monetary, leading
        /// zeros kept (so "0012" stays four digits), length capped at limiteDigitos and the window
        /// topmost. The senhaAlfaNumerica argument is not used by this method.
        /// </summary>
        public RetornoComunicacaoUsuario SolicitarDigitacaoSenha(string titulo, string instrucao, bool senhaAlfaNumerica, int limiteDigitos, bool permitirLeituraRFID)
        {
            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            OcultarStatusProcessamento();
            EntradaDadoNumerico dialogoNumerico = new EntradaDadoNumerico();
            dialogoNumerico.Instrucao = instrucao;

            if (Util.IsNullOrTrimEmpty(titulo))
                titulo = Util.ApplicationName;

            // When PermitirLeituraRFID is true the window is also told it may accept a read from
            // an RFID device, alongside typed input.
            dialogoNumerico.PermitirLeituraRFID = permitirLeituraRFID;
            dialogoNumerico.Titulo = titulo;
            dialogoNumerico.NumeroCasasDecimais = 0;
            dialogoNumerico.ValorMonetario = false;
            dialogoNumerico.NumeroMaximoDigitos = limiteDigitos;
            dialogoNumerico.Owner = UIFunctions.ObterJanelaAtiva();
            dialogoNumerico.Topmost = true;
            dialogoNumerico.ManterZeroEsquerda = true;
            dialogoNumerico.ShowActivated = true;
            dialogoNumerico.DigitacaoSenha = true;
            bool retornaResultado = dialogoNumerico.ShowDialog().GetValueOrDefault();

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

            if (!retornaResultado)
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);

            return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, dialogoNumerico.DadoDigitado);
        }

        /// <summary>
        /// Forwards to the registered wait-for-key delegate with no null test. It blocks for as
        /// long as that delegate blocks.
        /// </summary>
        public void AguardarQualquerTeclaParaContinuar(string mensagem)
        {
            this.metodoAguardarQualquerTeclaParaContinuar(mensagem);
        }

        /// <summary>
        /// The selection-grid overloads differ only in the buttons, row style and multi-selection
        /// they pass. All of them allow selection and go to apresentarGrid with no third button.
        /// </summary>
        public RetornoComunicacaoUsuario ApresentarGridSelecao(string titulo, List<ColunaGridSelecao> colunas, IList listaObjetos, string textoInstrucao)
        {
            return this.ApresentarGridSelecao(titulo, colunas, listaObjetos, textoInstrucao, (string)null);
        }

        public RetornoComunicacaoUsuario ApresentarGridSelecao(string titulo, List<ColunaGridSelecao> colunas, IList listaObjetos, string textoInstrucao, string resourceRowStyle)
        {
            return this.apresentarGrid(titulo, colunas, listaObjetos, textoInstrucao, true, BotoesMensagem.OKCancelar, false, null, resourceRowStyle, null, Key.None);
        }

        public RetornoComunicacaoUsuario ApresentarGridSelecao(string titulo, List<ColunaGridSelecao> colunas, IList listaObjetos, string textoInstrucao, BotoesMensagem botoes)
        {
            return this.apresentarGrid(titulo, colunas, listaObjetos, textoInstrucao, true, botoes, false, null, null, null, Key.None);
        }

        public RetornoComunicacaoUsuario ApresentarGridSelecao(string titulo, List<ColunaGridSelecao> colunas, IList listaObjetos, string textoInstrucao, bool permitirMultiplaSelecao)
        {
            return this.apresentarGrid(titulo, colunas, listaObjetos, textoInstrucao, true, BotoesMensagem.OKCancelar, permitirMultiplaSelecao, null, null, null, Key.None);
        }

        public RetornoComunicacaoUsuario ApresentarGridSelecao(string titulo, List<ColunaGridSelecao> colunas, IList listaObjetos, string textoInstrucao, BotoesMensagem botoes, string resourceRowStyle)
        {
            return this.apresentarGrid(titulo, colunas, listaObjetos, textoInstrucao, true, botoes, false, null, resourceRowStyle, null, Key.None);
        }

        /// <summary>
        /// The informative-grid overloads default to read-only rows (permitirSelecao false) with an
        /// OK button. Some accept a third-button callback, its caption and its shortcut key.
        /// </summary>
        public RetornoComunicacaoUsuario ApresentarGridInformativo(string titulo, List<ColunaGridSelecao> colunas, IList listaObjetos, string textoInstrucao)
        {
            return this.apresentarGrid(titulo, colunas, listaObjetos, textoInstrucao, false, BotoesMensagem.OK, false, null, null, null, Key.None);
        }

        public RetornoComunicacaoUsuario ApresentarGridInformativo(string titulo, List<ColunaGridSelecao> colunas, IList listaObjetos, String textoInstrucao, bool permitirSelecao, DelegateMetodoBotao3TelaListagem metodoBotao3, BotoesMensagem botoes = BotoesMensagem.OK)
        {
            return this.apresentarGrid(titulo, colunas, listaObjetos, textoInstrucao, permitirSelecao, botoes, false, metodoBotao3, null, null, Key.None);
        }

        public RetornoComunicacaoUsuario ApresentarGridInformativo(string titulo, List<ColunaGridSelecao> colunas, IList listaObjetos, string textoInstrucao, BotoesMensagem botoes)
        {
            return this.apresentarGrid(titulo, colunas, listaObjetos, textoInstrucao, false, botoes, false, null, null, null, Key.None);
        }

        public RetornoComunicacaoUsuario ApresentarGridInformativo(string titulo, List<ColunaGridSelecao> colunas, IList listaObjetos, string textoInstrucao, BotoesMensagem botoes, DelegateMetodoBotao3TelaListagem metodoBotao3)
        {
            return this.apresentarGrid(titulo, colunas, listaObjetos, textoInstrucao, false, botoes, false, metodoBotao3, null, null, Key.None);
        }

        public RetornoComunicacaoUsuario ApresentarGridInformativo(string titulo, List<ColunaGridSelecao> colunas, IList listaObjetos, string textoInstrucao, bool permitirSelecao, DelegateMetodoBotao3TelaListagem metodoBotao3, BotoesMensagem botoes, string textoBotao3, Key teclaAtalhoBotao3)
        {
            return this.apresentarGrid(titulo, colunas, listaObjetos, textoInstrucao, permitirSelecao, botoes, false, metodoBotao3, null, textoBotao3, teclaAtalhoBotao3);
        }

        /// <summary>
        /// Shows a Listagem window and returns the object chosen. The window is pushed onto the
        /// static listing stack while it is open, so ForcarRetornoGrid can end it from code running
        /// during the selection. It is popped after the selection returns.
        /// </summary>
        private RetornoComunicacaoUsuario apresentarGrid(string titulo, List<ColunaGridSelecao> colunas, IList listaObjetos, string textoInstrucao, bool permitirSelecao, BotoesMensagem botoes, bool permitirMultiplaSelecao, DelegateMetodoBotao3TelaListagem metodoBotao3, string resourceRowStyle, string textoBotao3, Key teclaAtalhoBotao3)
        {
            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            OcultarStatusProcessamento();
            // Copies each ColunaGridSelecao into the listing's own column type field by field.
            // Columns keep their order, and the caption, minimum width, property name, field type
            // and decimal count are carried over.
            List<ColunaListagem> colunasListagem = new List<ColunaListagem>();
            foreach (ColunaGridSelecao coluna in colunas)
            {
                ColunaListagem colunaListagem = new ColunaListagem();
                colunaListagem.Descricao = coluna.Descricao;
                colunaListagem.LarguraMinima = coluna.LarguraMinima;
                colunaListagem.Propriedade = coluna.Propriedade;
                colunaListagem.TipoCampo = coluna.TipoCampo;
                colunaListagem.NumeroCasasDecimais = coluna.NumeroCasasDecimais;

                colunasListagem.Add(colunaListagem);
            }
            // Listagem takes a read-only flag, so permitirSelecao is inverted here: selection
            // allowed means not read-only.
            Listagem telaListagem = new Listagem(titulo, !permitirSelecao, textoInstrucao, botoes, metodoBotao3, textoBotao3, teclaAtalhoBotao3);
            telaListagem.Owner = UIFunctions.ObterJanelaAtiva();
            telaListagem.ShowActivated = true;

            // The stack is created lazily on the first grid and never discarded, only emptied
            // again.
            if (ComunicacaoUsuario.listaInstanciasTelaListagem == null)
                ComunicacaoUsuario.listaInstanciasTelaListagem = new List<Listagem>();

            ComunicacaoUsuario.listaInstanciasTelaListagem.Add(telaListagem);

            //Faz a Seleção do Item
            object retornoListagem = null;

            // The row style is looked up by key in the first merged resource dictionary of the
            // application. A key missing from that dictionary gives null, and the listing then
            // uses its default style.
            Style rowStyle = null;
            if (resourceRowStyle != null)
                rowStyle = (Style)Application.Current.Resources.MergedDictionaries[0][resourceRowStyle];

            // Selecionar shows the window and blocks until it closes. The multi-selection overload
            // is used only when several rows may be chosen, in which case the returned object is
            // the selection set produced by that overload.
            if (!permitirMultiplaSelecao)
                retornoListagem = telaListagem.Selecionar(listaObjetos, colunasListagem, rowStyle);
            else
                retornoListagem = telaListagem.Selecionar(listaObjetos, colunasListagem, rowStyle, permitirMultiplaSelecao);

            // DialogResult is read from the closed window. An unset result counts as false.
            bool retornaResultado = telaListagem.DialogResult.GetValueOrDefault();

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

            telaListagem = null;

            // Pops the top entry. This relies on the innermost grid always closing first, which
            // holds because each grid is modal over the previous one.
            ComunicacaoUsuario.listaInstanciasTelaListagem.RemoveAt(ComunicacaoUsuario.listaInstanciasTelaListagem.Count - 1);

            // Data is returned when the dialog ended positively, or when selection was allowed and
            // something was chosen even without a positive result. Example: a selectable grid
            // closed by double-click with a row object and no DialogResult still yields
            // ReceberDados.
            if (retornaResultado || (permitirSelecao && retornoListagem != null))
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, retornoListagem);

            return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);
        }

        /// <summary>
        /// Private bridge used by the combined overload further down. It turns on neither
        /// multi-selection nor customer details, and passes no search options.
        /// </summary>
        private RetornoComunicacaoUsuario apresentarGridPesquisa(string titulo, List<ColunaGridSelecao> colunas, IList listaObjetos, string textoInstrucao, int indiceColunaPesquisa, string resourceRowStyle)
        {
            return this.ApresentarGridPesquisa(titulo, colunas, listaObjetos, textoInstrucao, indiceColunaPesquisa, false, null, false, resourceRowStyle);
        }

        /// <summary>
        /// The public search-grid overloads default exibeInformacoesCliente to false and the row
        /// style to none.
        /// </summary>
        public RetornoComunicacaoUsuario ApresentarGridPesquisa(string titulo, List<ColunaGridSelecao> colunas, IList listaObjetos, string textoInstrucao, int indiceColunaPesquisa, bool multiplaSelecao, List<string> opcoesPesquisa)
        {
            return this.ApresentarGridPesquisa(titulo, colunas, listaObjetos, textoInstrucao, indiceColunaPesquisa, multiplaSelecao, opcoesPesquisa, false);
        }

        public RetornoComunicacaoUsuario ApresentarGridPesquisa(string titulo, List<ColunaGridSelecao> colunas, IList listaObjetos, string textoInstrucao, int indiceColunaPesquisa, bool multiplaSelecao, List<string> opcoesPesquisa, bool exibeInformacoesCliente)
        {
            return this.ApresentarGridPesquisa(titulo, colunas, listaObjetos, textoInstrucao, indiceColunaPesquisa, multiplaSelecao, opcoesPesquisa, exibeInformacoesCliente, null);
        }

        /// <summary>
        /// Shows the Pesquisa search window over the given objects. indiceColunaPesquisa chooses
        /// the column searched first, and opcoesPesquisa can offer alternative criteria that send
        /// the caller back with a code.
        /// </summary>
        public RetornoComunicacaoUsuario ApresentarGridPesquisa(string titulo, List<ColunaGridSelecao> colunas, IList listaObjetos,
                                                                string textoInstrucao, int indiceColunaPesquisa, bool multiplaSelecao,
                                                                List<string> opcoesPesquisa, bool exibeInformacoesCliente, string estiloLinha)
        {
            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            OcultarStatusProcessamento();
            // Every column is made searchable and visible. The property name becomes NomeFisico,
            // which the search window uses to read each object.
            List<ColunaResultadoPesquisa> colunasPesquisa = new List<ColunaResultadoPesquisa>();
            foreach (ColunaGridSelecao coluna in colunas)
            {
                ColunaResultadoPesquisa colunaPesquisa = new ColunaResultadoPesquisa();
                colunaPesquisa.Descricao = coluna.Descricao;
                colunaPesquisa.LarguraMinima = coluna.LarguraMinima;
                colunaPesquisa.NomeFisico = coluna.Propriedade;
                colunaPesquisa.Tipo = coluna.TipoCampo;
                colunaPesquisa.CasasDecimais = coluna.NumeroCasasDecimais;
                // Alignment is chosen from the field type: Texto and TextoMultilinha columns get
                // one alignment and all other types the other.
                colunaPesquisa.Alinhamento = (coluna.TipoCampo == Melnorel.RenlaZa.Data.Enum.TiposCampoPesquisa.Texto || coluna.TipoCampo == TiposCampoPesquisa.TextoMultilinha ? HorizontalAlignment.Left : HorizontalAlignment.Right);
                colunaPesquisa.Pesquisa = true;
                colunaPesquisa.ExibirNaLista = true;

                colunasPesquisa.Add(colunaPesquisa);
            }
            // The empty string is the initial search text given to the constructor. Executar below
            // also receives String.Empty, so the window opens without a pre-filled filter.
            Pesquisa telaPesquisa = new Pesquisa(titulo, colunasPesquisa, listaObjetos, "", indiceColunaPesquisa, opcoesPesquisa, textoInstrucao, multiplaSelecao, exibeInformacoesCliente);
            telaPesquisa.Owner = UIFunctions.ObterJanelaAtiva();
            telaPesquisa.ShowActivated = true;

            var styleLinha = default(Style);
            // The row style is looked up only for a non-blank key. Like apresentarGrid, it reads
            // from the first merged dictionary.
            if (!Util.IsNullOrTrimEmpty(estiloLinha)) styleLinha = (Style)Application.Current.Resources.MergedDictionaries[0][estiloLinha];

            bool retornaResultado = telaPesquisa.Executar(String.Empty, false, styleLinha);

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

            // Without a confirmed selection, an OpcaoPesquisaPorOutroCriterio of 0 or more is
            // returned as VoltarPasso data. The caller can then tell "search by another criterion"
            // (for example index 2 of opcoesPesquisa) from a plain cancel, which carries null.
            if (!retornaResultado)
            {
                if (telaPesquisa.OpcaoPesquisaPorOutroCriterio > -1)
                    return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, telaPesquisa.OpcaoPesquisaPorOutroCriterio);
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);
            }

            else
            {
                // A confirmed window with no item selected is treated as a cancel.
                object retorno = telaPesquisa.ItemSelecionado;
                if (retorno == null)
                    return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, retorno);
            }
        }

        /// <summary>
        /// Cheque entry. The window receives the expected cheques and the total, and on success the
        /// ChequesEsperados list it exposes is returned as the data.
        /// </summary>
        public RetornoComunicacaoUsuario SolicitarDadosCheques(TiposPagamentoCheque TipoPagamentoCheque, List<Cheque> ChequesEsperados, double ValorTotalCheques, CondicaoPagamento condicaoPgtoCheque)
        {
            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            OcultarStatusProcessamento();
            EntradaDadosCheques telaEntradaDadosCheques = new EntradaDadosCheques(TipoPagamentoCheque, ChequesEsperados, ValorTotalCheques, condicaoPgtoCheque);
            telaEntradaDadosCheques.Owner = UIFunctions.ObterJanelaAtiva();
            telaEntradaDadosCheques.ShowActivated = true;

            bool retornaResultado = telaEntradaDadosCheques.ShowDialog().GetValueOrDefault();

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

            if (!retornaResultado)
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);

            return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, telaEntradaDadosCheques.ChequesEsperados);
        }

        /// <summary>
        /// Discount/surcharge entry for a sale. On success only ValorDesconto is returned to the
        /// caller.
        /// </summary>
        public RetornoComunicacaoUsuario SolicitarDadosDescontoAcrescimo(Venda venda)
        {
            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            OcultarStatusProcessamento();
            EntradaDescontoAcrescimo telaEntradaDescontoAcrescimo = new EntradaDescontoAcrescimo(venda);
            telaEntradaDescontoAcrescimo.Owner = UIFunctions.ObterJanelaAtiva();
            telaEntradaDescontoAcrescimo.ShowActivated = true;

            bool retornaResultado = telaEntradaDescontoAcrescimo.ShowDialog().GetValueOrDefault();

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

            if (!retornaResultado)
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);

            return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, telaEntradaDescontoAcrescimo.ValorDesconto);
        }

        /// <summary>
        /// Message box that closes with the OK-only-by-Esc button set. It has no self-service
        /// branch, is not set Topmost and returns nothing.
        /// </summary>
        public void ApresentarMensagemOKApenasESC(string texto, TiposMensagem icon, string titulo)
        {
            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Interacao, "MENSAGEM: " + texto);

            OcultarStatusProcessamento();
            CaixaMensagemPadrao telaMensagem = new CaixaMensagemPadrao(texto, titulo, BotoesMensagem.OKApenasESC, icon);
            telaMensagem.Owner = UIFunctions.ObterJanelaAtiva();
            telaMensagem.ShowActivated = true;
            telaMensagem.ShowDialog();

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);
        }

        /// <summary>
        /// Defaults the icon to Confirmacao and the title to the application name.
        /// </summary>
        public void ApresentarMensagemOKApenasESC(string texto)
        {
            this.ApresentarMensagemOKApenasESC(texto, TiposMensagem.Confirmacao);
        }

        public void ApresentarMensagemOKApenasESC(string texto, TiposMensagem icon)
        {
            this.ApresentarMensagemOKApenasESC(texto, icon, Util.ApplicationName);
        }

        /// <summary>
        /// Cash-drawer count screen. CacheDados.ExibindoGridModalidadesCaixa is true for as long as
        /// the window is open and is cleared on both the cancel and the success paths, so other
        /// code can check whether this grid is on screen.
        /// </summary>
        public RetornoComunicacaoUsuario SolicitarConferenciaCaixa(Caixa caixa, List<TipoModalidadeCaixa> tiposModalidadesCaixa)
        {
            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            OcultarStatusProcessamento();
            CacheDados.ExibindoGridModalidadesCaixa = true;
            ConferenciaCaixa telaConferenciaCaixa = new ConferenciaCaixa(caixa, tiposModalidadesCaixa);
            telaConferenciaCaixa.Owner = UIFunctions.ObterJanelaAtiva();
            telaConferenciaCaixa.ShowActivated = true;

            bool retornaResultado = telaConferenciaCaixa.ShowDialog().GetValueOrDefault();

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

            if (!retornaResultado)
            {
                CacheDados.ExibindoGridModalidadesCaixa = false;
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);
            }

            // The entered values are read before the flag is cleared. The list returned is the one
            // the window exposes.
            List<ModalidadeCaixa> valoresInformados = telaConferenciaCaixa.ValoresInformados;
            CacheDados.ExibindoGridModalidadesCaixa = false;
            return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, valoresInformados);
        }

        /// <summary>
        /// Numeric range entry with captions and maximum lengths for the start and end fields. The
        /// window's valoresDigitados are returned as is.
        /// </summary>
        public RetornoComunicacaoUsuario SolicitarPeriodoNumerico(String titulo, String instrucao, String nomeCampoDadoInicial, String nomeCampoDadoFinal, Int32 qtdMaxDigitoTextInicial, Int32 qtdMaxDigitoTextFinal)
        {
            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            OcultarStatusProcessamento();
            PeriodoNumerico telaPeriodoNumerico = new PeriodoNumerico(titulo, instrucao, nomeCampoDadoInicial, nomeCampoDadoFinal, qtdMaxDigitoTextInicial, qtdMaxDigitoTextFinal);

            telaPeriodoNumerico.Owner = UIFunctions.ObterJanelaAtiva();
            telaPeriodoNumerico.ShowActivated = true;
            Boolean retornaResultado = telaPeriodoNumerico.ShowDialog().GetValueOrDefault();

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

            if (!retornaResultado)
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);

            return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, telaPeriodoNumerico.valoresDigitados);
        }

        /// <summary>
        /// Date range entry. The window's valoresDigitados are returned.
        /// </summary>
        public RetornoComunicacaoUsuario SolicitarPeriodoData(string titulo, string instrucao)
        {
            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            OcultarStatusProcessamento();
            PeriodoData telaPeriodoData = new PeriodoData(titulo, instrucao);

            telaPeriodoData.Owner = UIFunctions.ObterJanelaAtiva();
            telaPeriodoData.ShowActivated = true;
            Boolean retornaResultado = telaPeriodoData.ShowDialog().GetValueOrDefault();

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

            if (!retornaResultado)
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);

            return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, telaPeriodoData.valoresDigitados);
        }

        /// <summary>
        /// Date-and-shift range entry. The suggested values are loaded before the window is shown
        /// so they appear as defaults. Any of them may be null, and the window decides how to treat
        /// a missing value.
        /// </summary>
        public RetornoComunicacaoUsuario SolicitarPeriodoDataTurno(string titulo, string instrucao, DateTime? dataInicialSugerida, int? turnoInicialSugerido, DateTime? dataFinalSugerida, int? turnoFinalSugerido)
        {
            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            OcultarStatusProcessamento();
            PeriodoDataTurno telaPeriodoData = new PeriodoDataTurno(titulo, instrucao);

            telaPeriodoData.SugerirDados(dataInicialSugerida, turnoInicialSugerido, dataFinalSugerida, turnoFinalSugerido);

            telaPeriodoData.Owner = UIFunctions.ObterJanelaAtiva();
            telaPeriodoData.ShowActivated = true;
            Boolean retornaResultado = telaPeriodoData.ShowDialog().GetValueOrDefault();

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

            if (!retornaResultado)
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);

            return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, telaPeriodoData.PeriodoInformado);
        }

        /// <summary>
        /// Shift meter readings entry. CacheDados.ExibindoGridEncerrantes marks that this grid is
        /// open and is reset on both exits, in the same way as the drawer count screen.
        /// </summary>
        public RetornoComunicacaoUsuario SolicitarEncerrantesTurno(List<EncerranteTurno> encerrantesCaixa, MotivosSolicitacaoEncerrantes motivoSolicitacaoEncerrantes, string titulo)
        {
            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            OcultarStatusProcessamento();
            CacheDados.ExibindoGridEncerrantes = true;
            ConferenciaEncerranteCaixa telaConferenciaEncerrantesCaixa = new ConferenciaEncerranteCaixa(encerrantesCaixa, motivoSolicitacaoEncerrantes, titulo);
            telaConferenciaEncerrantesCaixa.Owner = UIFunctions.ObterJanelaAtiva();
            telaConferenciaEncerrantesCaixa.ShowActivated = true;

            bool retornaResultado = telaConferenciaEncerrantesCaixa.ShowDialog().GetValueOrDefault();

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

            if (!retornaResultado)
            {
                CacheDados.ExibindoGridEncerrantes = false;
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);
            }

            List<EncerranteTurno> valoresInformados = telaConferenciaEncerrantesCaixa.ValoresInformados;
            CacheDados.ExibindoGridEncerrantes = false;
            return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, valoresInformados);
        }

        /// <summary>
        /// Message box with three caller-defined buttons. Returns the window's OpcaoBotao123
        /// without checking DialogResult, so the caller must read that value to learn which button,
        /// if any, was pressed.
        /// </summary>
        public int ApresentarMensagemTresBotoesPersonalizados(string titulo, string texto, TiposMensagem icone, bool focoBotaoSim, List<CaracteristicasBotao> caracteristicasBotoes)
        {
            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            OcultarStatusProcessamento();
            CaixaMensagemPadrao telaMensagem = new CaixaMensagemPadrao(texto, titulo, BotoesMensagem.TresBotoesPersonalizados, icone, focoBotaoSim, caracteristicasBotoes, null);
            telaMensagem.Owner = UIFunctions.ObterJanelaAtiva();
            telaMensagem.ShowActivated = true;
            telaMensagem.ShowDialog();

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

            return telaMensagem.OpcaoBotao123;
        }

        /// <summary>
        /// Chooses between a plain selection grid (when permitirPesquisa is false) and the search
        /// grid, passing the same style key to both.
        /// </summary>
        public RetornoComunicacaoUsuario ApresentarGridSelecao(string titulo, List<ColunaGridSelecao> colunas, IList listaObjetos, string textoInstrucao, bool permitirPesquisa, int indiceColunaPesquisa, string styleResourceKey)
        {
            if (!permitirPesquisa)
                return this.ApresentarGridSelecao(titulo, colunas, listaObjetos, textoInstrucao, styleResourceKey);

            return this.apresentarGridPesquisa(titulo, colunas, listaObjetos, textoInstrucao, indiceColunaPesquisa, styleResourceKey);
        }

        /// <summary>
        /// Shows the progress overlay over the active window. permitirCancelamento tells the
        /// overlay whether to offer a cancel option.
        /// </summary>
        public void ExibirStatusProcessamento(string mensagem, Boolean permitirCancelamento)
        {
            AguardarProgresso.Exibir(UIFunctions.ObterJanelaAtiva(), mensagem, permitirCancelamento);
        }

        /// <summary>
        /// Hides the overlay. Every dialog method calls this before opening its window.
        /// </summary>
        public void OcultarStatusProcessamento()
        {
            AguardarProgresso.Ocultar();
        }

        /// <summary>
        /// The overloads default to not asking for a password, no parameter filter and no custom
        /// instruction.
        /// </summary>
        public RetornoComunicacaoUsuario SolicitarIdentificacaoFuncionario(String nomeFuncaoFuncionario)
        {
            return this.SolicitarIdentificacaoFuncionario(nomeFuncaoFuncionario, false);
        }

        public RetornoComunicacaoUsuario SolicitarIdentificacaoFuncionario(String nomeFuncaoFuncionario, Boolean pedirSenha)
        {
            return this.SolicitarIdentificacaoFuncionario(nomeFuncaoFuncionario, pedirSenha, null);
        }

        public RetornoComunicacaoUsuario SolicitarIdentificacaoFuncionario(String nomeFuncaoFuncionario, Boolean pedirSenha, List<int> idsParametrosDesejados)
        {
            return SolicitarIdentificacaoFuncionario(nomeFuncaoFuncionario, pedirSenha, idsParametrosDesejados, null);
        }

        /// <summary>
        /// Identifies an employee through the IdentificacaoPessoa window. On success the selected
        /// person is returned as is, and on cancel the result is VoltarPasso.
        /// </summary>
        public RetornoComunicacaoUsuario SolicitarIdentificacaoFuncionario(String nomeFuncaoFuncionario, Boolean pedirSenha, List<int> idsParametrosDesejados, String instrucao)
        {
            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            OcultarStatusProcessamento();
            // A blank role name falls back to "funcionário". The lower-case and PascalCase forms
            // of it are used in the instruction and title built below.
            if (Util.IsNullOrTrimEmpty(nomeFuncaoFuncionario))
                nomeFuncaoFuncionario = "funcionário";

            // The generic profile setting counts as on only when its value is exactly "1". Any
            // other value, including an empty one, leaves it off.
            var usarSistemaPickBestUser = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UsarSistemaPickBestUser) == "1";
            IdentificacaoPessoa telaIdentificacaoPessoa;
            // Password mode is used when the profile setting is on or pedirSenha is true.
            // Otherwise the code, card, recent-list or F2-search mode is used, backed by the
            // employee grid search.
            if (usarSistemaPickBestUser || pedirSenha)
            {
                if (Util.IsNullOrTrimEmpty(instrucao)) instrucao = "Digite a senha do " + nomeFuncaoFuncionario.ToLower();

                // The parameter-id list goes to the window only when supplied. A null list selects
                // the constructor without it.
                if (idsParametrosDesejados != null)
                    telaIdentificacaoPessoa = new IdentificacaoPessoa(Util.ToPascalCase(nomeFuncaoFuncionario), instrucao, ClassesPessoa.Funcionario, true, idsParametrosDesejados);
                else
                    telaIdentificacaoPessoa = new IdentificacaoPessoa(Util.ToPascalCase(nomeFuncaoFuncionario), instrucao, ClassesPessoa.Funcionario, true);
            }
            else
            {
                if (Util.IsNullOrTrimEmpty(instrucao)) instrucao = "Identifique o " + nomeFuncaoFuncionario.ToLower() + " através do código, cartão magnético, ou lista dos últimos atendentes selecionados, ou ainda faça uma pesquisa (tecla F2).";

                // This constructor receives the employee search method for F2, the search dialog's
                // title and caption, and TiposRegistroSelecao.Ultimos so the picker lists recently
                // chosen employees.
                telaIdentificacaoPessoa = new IdentificacaoPessoa(Util.ToPascalCase(nomeFuncaoFuncionario), instrucao, ClassesPessoa.Funcionario, true, new ControleIdentificacaoPessoa.DelegateMetodoPesquisa(Business.Funcionario.SelecionarGridPesquisa), Util.ApplicationName, "Selecione o " + nomeFuncaoFuncionario.ToLower(), true, TiposRegistroSelecao.Ultimos);
            }

            telaIdentificacaoPessoa.Owner = UIFunctions.ObterJanelaAtiva();
            telaIdentificacaoPessoa.ShowActivated = true;
            bool retornaResultado = telaIdentificacaoPessoa.ShowDialog().GetValueOrDefault();

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

            if (retornaResultado)
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, telaIdentificacaoPessoa.PessoaSelecionada);

            return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);
        }

        /// <summary>
        /// Returns true at once when the operator already cancelled a peripheral wait (the cached
        /// flag). Otherwise it asks the registered delegate, except in self-service mode, where the
        /// answer is always false.
        /// </summary>
        public bool VerificarOpcaoCancelarEsperaRespostaPeriferico()
        {
            if (CacheDados.UsuarioCancelouEsperaPeriferico)
                return true;
            else
                if (!CacheDados.ExecutandoAplicativoPAA)
                return this.metodoApresentarOpcaoCancelarEsperaRespostaPeriferico();

            return false;
        }

        /// <summary>
        /// Text entry entry point. In self-service mode with a subscriber the request goes to the
        /// event with only the instruction and limits. Otherwise it continues with a two-line text
        /// box and the later defaults.
        /// </summary>
        public RetornoComunicacaoUsuario SolicitarEntradaDadoAlfanumerico(string titulo, string instrucao, int? numeroMinimoDigitos,
                                                                          int? numeroMaximoDigitos, bool apresentarJanela,
                                                                          bool permitirVoltarPasso, string conteudoSugerido)
        {
            if (CacheDados.ExecutandoAplicativoPAA && AutoatendimentoSolicitarEntradaDadoAlfanumerico != null)
            {
                // gravaLogPaa records which route was taken, before the event call here and for
                // the non-self-service route below.
                CacheDados.gravaLogPaa("Solicitou Entrada AlfaNumerico PAA");
                CacheDados.gravaLogPaa("Vai Chamar o método da tela do PAA");

                return AutoatendimentoSolicitarEntradaDadoAlfanumerico(instrucao, numeroMinimoDigitos, numeroMaximoDigitos);
            }

            CacheDados.gravaLogPaa("Solicitou Entrada AlfaNumerico Não PAA");

            return this.SolicitarEntradaDadoAlfanumerico(titulo, instrucao, numeroMinimoDigitos, numeroMaximoDigitos, apresentarJanela, permitirVoltarPasso, conteudoSugerido, 2);
        }

        /// <summary>
        /// This chain adds defaults one at a time: no password masking, not a bill barcode, empty
        /// notice, instruction shown inside the box, lower-case restriction off, and
        /// TipoLetra.Regular.
        /// </summary>
        public RetornoComunicacaoUsuario SolicitarEntradaDadoAlfanumerico(string titulo, string instrucao, int? numeroMinimoDigitos, int? numeroMaximoDigitos, bool apresentarJanela, bool permitirVoltarPasso, string conteudoSugerido, int numeroMaximoLinhas)
        {
            return this.SolicitarEntradaDadoAlfanumerico(titulo, instrucao, numeroMinimoDigitos, numeroMaximoDigitos, apresentarJanela, permitirVoltarPasso, conteudoSugerido, numeroMaximoLinhas, false);
        }

        public RetornoComunicacaoUsuario SolicitarEntradaDadoAlfanumerico(string titulo, string instrucao, int? numeroMinimoDigitos, int? numeroMaximoDigitos, bool apresentarJanela, bool permitirVoltarPasso, string conteudoSugerido, int numeroMaximoLinhas, bool digitacaoSenha)
        {
            return this.SolicitarEntradaDadoAlfanumerico(titulo, instrucao, numeroMinimoDigitos, numeroMaximoDigitos, apresentarJanela, permitirVoltarPasso, conteudoSugerido, numeroMaximoLinhas, digitacaoSenha, false, "");
        }

        public RetornoComunicacaoUsuario SolicitarEntradaDadoAlfanumerico(string titulo, string instrucao, int? numeroMinimoDigitos, int? numeroMaximoDigitos, bool apresentarJanela, bool permitirVoltarPasso, string conteudoSugerido, int numeroMaximoLinhas, bool digitacaoSenha, bool isCodigoBarrasPagamentoConta, string aviso)
        {
            return this.SolicitarEntradaDadoAlfanumerico(titulo, instrucao, numeroMinimoDigitos, numeroMaximoDigitos, apresentarJanela, permitirVoltarPasso, conteudoSugerido, numeroMaximoLinhas, digitacaoSenha, isCodigoBarrasPagamentoConta, aviso, true);
        }

        public RetornoComunicacaoUsuario SolicitarEntradaDadoAlfanumerico(string titulo, string instrucao, int? numeroMinimoDigitos, int? numeroMaximoDigitos, bool apresentarJanela, bool permitirVoltarPasso, string conteudoSugerido, int numeroMaximoLinhas, bool digitacaoSenha, bool isCodigoBarrasPagamentoConta, string aviso, bool mostrarTextoInstrucaoDentroTextBox)
        {
            return this.SolicitarEntradaDadoAlfanumerico(titulo, instrucao, numeroMinimoDigitos, numeroMaximoDigitos, apresentarJanela, permitirVoltarPasso, conteudoSugerido, numeroMaximoLinhas, digitacaoSenha, isCodigoBarrasPagamentoConta, aviso, mostrarTextoInstrucaoDentroTextBox, false);
        }

        public RetornoComunicacaoUsuario SolicitarEntradaDadoAlfanumerico(string titulo, string instrucao, int? numeroMinimoDigitos, int? numeroMaximoDigitos, bool apresentarJanela, bool permitirVoltarPasso, string conteudoSugerido, int numeroMaximoLinhas, bool digitacaoSenha, bool isCodigoBarrasPagamentoConta, string aviso, bool mostrarTextoInstrucaoDentroTextBox, bool permitirApenasLetrasMinusculas)
        {
            return this.SolicitarEntradaDadoAlfanumerico(titulo, instrucao, numeroMinimoDigitos, numeroMaximoDigitos, apresentarJanela, permitirVoltarPasso, conteudoSugerido, numeroMaximoLinhas, digitacaoSenha, isCodigoBarrasPagamentoConta, aviso, mostrarTextoInstrucaoDentroTextBox, permitirApenasLetrasMinusculas, TipoLetra.Regular);
        }

        public RetornoComunicacaoUsuario SolicitarEntradaDadoAlfanumerico(string titulo, 
                                                                          string instrucao, 
                                                                          int? numeroMinimoDigitos, 
                                                                          int? numeroMaximoDigitos, 
                                                                          bool apresentarJanela, 
                                                                          bool permitirVoltarPasso, 
                                                                          string conteudoSugerido, 
                                                                          int numeroMaximoLinhas, 
                                                                          bool digitacaoSenha, 
                                                                          bool isCodigoBarrasPagamentoConta, 
                                                                          string aviso, 
                                                                          bool mostrarTextoInstrucaoDentroTextBox, 
                                                                          TipoLetra tipoLetra)
        {
            return this.SolicitarEntradaDadoAlfanumerico(titulo, instrucao, numeroMinimoDigitos, numeroMaximoDigitos, apresentarJanela, permitirVoltarPasso, conteudoSugerido, numeroMaximoLinhas, digitacaoSenha, isCodigoBarrasPagamentoConta, aviso, mostrarTextoInstrucaoDentroTextBox, false, tipoLetra);
        }

        /// <summary>
        /// When apresentarJanela is false only the instruction, limits, back-step flag and
        /// suggestion reach the screen delegate. Lines, masking, barcode mode, notice and font
        /// apply only to the window.
        /// </summary>
        public RetornoComunicacaoUsuario SolicitarEntradaDadoAlfanumerico(string titulo, string instrucao, int? numeroMinimoDigitos, 
                                                                          int? numeroMaximoDigitos, bool apresentarJanela, bool permitirVoltarPasso, string conteudoSugerido, 
                                                                          int numeroMaximoLinhas, 
                                                                          bool digitacaoSenha, 
                                                                          bool isCodigoBarrasPagamentoConta, 
                                                                          string aviso, 
                                                                          bool mostrarTextoInstrucaoDentroTextBox, 
                                                                          bool permitirApenasLetrasMinusculas, 
                                                                          TipoLetra tipoLetra)
        {
            if (!(apresentarJanela))
                return this.metodoAguardarDigitacaoDadoAlfanumerico(instrucao, numeroMinimoDigitos, numeroMaximoDigitos, permitirVoltarPasso, conteudoSugerido);
            else
            {
                //Desabilitar Teclado e Mouse
                Boolean configurarTravamentoSetTimer = false;
                if (Sistema.TecladoMouseTravados)
                {
                    configurarTravamentoSetTimer = true;
                    Sistema.TravarTecladoMouse(false);
                }

                OcultarStatusProcessamento();
                EntradaDadoAlfaNumerico dialogoEntradaDados = new EntradaDadoAlfaNumerico();

                if (Util.IsNullOrTrimEmpty(titulo))
                    titulo = Util.ApplicationName;

                dialogoEntradaDados.Titulo = titulo;
                dialogoEntradaDados.Instrucao = instrucao;
                dialogoEntradaDados.Owner = UIFunctions.ObterJanelaAtiva();
                dialogoEntradaDados.ShowActivated = true;
                dialogoEntradaDados.NumeroMaximoLinhas = numeroMaximoLinhas;
                // Null limits become 0 through GetValueOrDefault. How the window treats 0 as a
                // minimum or maximum is up to the window.
                dialogoEntradaDados.QtdMinimaDigitos = numeroMinimoDigitos.GetValueOrDefault();
                dialogoEntradaDados.QtdMaximaDigitos = numeroMaximoDigitos.GetValueOrDefault();
                dialogoEntradaDados.DigitacaoSenha = digitacaoSenha;
                dialogoEntradaDados.ConteudoSugerido = conteudoSugerido;
                dialogoEntradaDados.IsCodigoBarrasPagamentoConta = isCodigoBarrasPagamentoConta;
                dialogoEntradaDados.Aviso = aviso;
                dialogoEntradaDados.MostrarTextoInstrucaoDentroTextBox = mostrarTextoInstrucaoDentroTextBox;
                dialogoEntradaDados.PermitirApenasLetrasMinusculas = permitirApenasLetrasMinusculas;
                dialogoEntradaDados.TipoLetra = tipoLetra;

                bool retornaResultado = dialogoEntradaDados.ShowDialog().GetValueOrDefault();

                //Reabilitar Teclado e Mouse
                if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

                if (!retornaResultado)
                    return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);

                // The typed text is returned as DadoDigitado.
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, dialogoEntradaDados.DadoDigitado);
            }
        }

        /// <summary>
        /// Card identification after a payment, given the card BIN and amount. The cancel message
        /// and its confirmation flag are handed to the window, which uses them when the operator
        /// backs out.
        /// </summary>
        public RetornoComunicacaoUsuario SolicitarIdentificacaoCartaoUtilizado(string mensagemCancelamento, bool apresentarMensagemConfirmacaoCancelamento, int binCartao, double valorPago, bool pagamentoCartaoPOS)
        {
            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            OcultarStatusProcessamento();

            IdentificacaoCartao telaIdentificacaoCartao = new IdentificacaoCartao();
            telaIdentificacaoCartao.BinCartao = binCartao;
            telaIdentificacaoCartao.ValorPagoCartao = valorPago;
            telaIdentificacaoCartao.MensagemCancelamento = mensagemCancelamento;
            telaIdentificacaoCartao.ApresentarMensagemConfirmacaoCancelamento = apresentarMensagemConfirmacaoCancelamento;
            telaIdentificacaoCartao.PagamentoCartaoPOS = pagamentoCartaoPOS;
            telaIdentificacaoCartao.Owner = UIFunctions.ObterJanelaAtiva();
            telaIdentificacaoCartao.ShowActivated = true;

            bool retornaResultado = telaIdentificacaoCartao.ShowDialog().GetValueOrDefault();

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

            if (!retornaResultado)
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);

            // The data is a three-element list in fixed order: selected card, POS authorisation
            // code, POS NSU. Callers read it by position, so the order must not change.
            List<object> retorno = new List<object>();
            retorno.Add(telaIdentificacaoCartao.CartaoSelecionado);
            retorno.Add(telaIdentificacaoCartao.CodigoAutorizacaoPOS);
            retorno.Add(telaIdentificacaoCartao.NSUPOS);
            return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, retorno);
        }

        /// <summary>
        /// Dims or restores the active window through UIFunctions. forcarAtualizacaoTela is passed
        /// on unchanged.
        /// </summary>
        public void EscurecerJanela(bool forcarAtualizacaoTela)
        {
            UIFunctions.EscurecerJanela(forcarAtualizacaoTela);
        }

        public void DesfazerEscurecerJanela(bool forcarAtualizacaoTela)
        {
            UIFunctions.DesfazerEscurecerJanela(forcarAtualizacaoTela);
        }

        /// <summary>
        /// -1 marks the neighbouring-reading values as not supplied. Inclusion stays unlocked and
        /// no divergence is flagged.
        /// </summary>
        public RetornoComunicacaoUsuario ApresentarTelaManutencaoBico(Bico bico, double encerranteAberturaTurno, double encerranteFechamentoTurno)
        {
            return this.ApresentarTelaManutencaoBico(bico, encerranteAberturaTurno, encerranteFechamentoTurno, -1, -1, false, false);
        }

        public RetornoComunicacaoUsuario ApresentarTelaManutencaoBico(Bico bico, double encerranteAberturaTurno, double encerranteFechamentoTurno, double encerranteAnteriorOcorrencia, 
                                                                      double encerrantePosteriorOcorrencia, bool bloquearEncerrantesInclusao, bool registroDescontinuidadeNecessarioDevidoDivergenciaDetectadaEncerrantes)
        {
            // Forwards with a null authoriser, which makes the full overload ask for an
            // administrator password first.
            return this.ApresentarTelaManutencaoBico(bico, encerranteAberturaTurno, encerranteFechamentoTurno,
                                                     encerranteAnteriorOcorrencia, encerrantePosteriorOcorrencia,
                                                     bloquearEncerrantesInclusao, registroDescontinuidadeNecessarioDevidoDivergenciaDetectadaEncerrantes, null);
        }



        /// <summary>
        /// Records or deletes a meter-discontinuity entry for a pump nozzle. An administrator
        /// authorises first. On confirmation the change is saved or deleted, audited under the
        /// authoriser's id and acknowledged to the operator, and then a tagged result is returned.
        /// </summary>
        public RetornoComunicacaoUsuario ApresentarTelaManutencaoBico(Bico bico, double encerranteAberturaTurno, double encerranteFechamentoTurno, 
                                                                      double encerranteAnteriorOcorrencia, double encerrantePosteriorOcorrencia, bool bloquearEncerrantesInclusao, 
                                                                      bool registroDescontinuidadeNecessarioDevidoDivergenciaDetectadaEncerrantes, Usuario usuarioAutorizador)
        {
            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            OcultarStatusProcessamento();

            bool retornaResultado = false;
            ManutencaoBico telaManBico = null;

            // Asks for an administrator password only when no authoriser was passed in. The
            // request goes through CacheDados.ComunicacaoUsuario, the shared instance, not this
            // one.
            if (usuarioAutorizador == null)
                usuarioAutorizador = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Descontinuidade do Encerrante", PapeisUsuario.Administrador);

            // A refused or cancelled password skips the window entirely. retornaResultado stays
            // false and the method returns VoltarPasso.
            if (usuarioAutorizador != null)
            {
                telaManBico = new Melnorel.RenlaZa.UI.ManutencaoBico();
                telaManBico.BicoSelecionado = bico;
                telaManBico.EncerranteInicialTurnoBico = encerranteAberturaTurno;
                telaManBico.EncerranteFinalTurnoBico = encerranteFechamentoTurno;
                telaManBico.EncerranteAnteriorOcorrencia = encerranteAnteriorOcorrencia;
                telaManBico.EncerrantePosteriorOcorrencia = encerrantePosteriorOcorrencia;
                telaManBico.BloquearEncerrantesInclusao = bloquearEncerrantesInclusao;
                telaManBico.Owner = UIFunctions.ObterJanelaAtiva();
                telaManBico.ShowActivated = true;
                telaManBico.Topmost = true;
                retornaResultado = telaManBico.ShowDialog().GetValueOrDefault();

                if (retornaResultado)
                {
                    // The window fills exactly one of ManutencaoBicoExcluida and
                    // ManutencaoBicoCriada. A non-null deleted entry selects the delete path, and
                    // any other outcome is treated as a new entry.
                    if (telaManBico.ManutencaoBicoExcluida != null)
                    {
                        Business.ManutencaoBico.ExcluirManutencaoBico(telaManBico.ManutencaoBicoExcluida);
                        Business.Auditoria.Registrar("Registro de descontinuidade do encerrante (exclusão) autorizada por usuário Administrador", OperacoesTrilhaAuditoria.PreenchimentoCampos, usuarioAutorizador.Id);
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O registro de descontinuidade do encerrante foi excluído.", TiposMensagem.Confirmacao);
                    }
                    else
                    {
                        // The divergence flag goes with the new entry so the saving logic knows
                        // the record was required by a detected mismatch of meter readings.
                        Business.ManutencaoBico.SalvarManutencaoBico(telaManBico.ManutencaoBicoCriada, registroDescontinuidadeNecessarioDevidoDivergenciaDetectadaEncerrantes);

                        // The management report prints when the special fiscal feature is active
                        // or the profile setting is "s" in any letter case. Both "S" and "s"
                        // enable it.
                        if (Business.Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.ImpRelMedTanquesEncapsMan)
                            || LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ImprimirGerencialDescontinuidadeEncerrante).ToLower() == "s")
                            Business.ManutencaoBico.ImprimirRelatorioGerencialDescontinuidadeEncerrante(telaManBico.ManutencaoBicoCriada);

                        Business.Auditoria.Registrar("Registro de descontinuidade do encerrante autorizada por usuário Administrador", OperacoesTrilhaAuditoria.PreenchimentoCampos, usuarioAutorizador.Id);
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Descontinuidade do encerrante registrada com sucesso.", TiposMensagem.Confirmacao);
                    }
                }
            }

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

            // The data is a two-element array: a marker string, "MANUTENCAO EXCLUIDA" or
            // "MANUTENCAO CRIADA", followed by the entry. Callers test the marker to know which
            // case occurred. telaManBico is read only when retornaResultado is true, and that can
            // only happen after the window was created.
            if (!retornaResultado)
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);
            else if (telaManBico.ManutencaoBicoExcluida != null)
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, new object[] { "MANUTENCAO EXCLUIDA", telaManBico.ManutencaoBicoExcluida });
            else
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, new object[] { "MANUTENCAO CRIADA", telaManBico.ManutencaoBicoCriada });
        }

        /// <summary>
        /// Change entry for an operation that produced change. On success the amounts per change
        /// form come from ValoresFormasTroco.
        /// </summary>
        public RetornoComunicacaoUsuario SolicitarInformeTroco(TiposOperacaoGeradoraTroco tipoOperacaoGeradoraTroco, List<Pagamento> pagamentosOperacao, double valorTroco)
        {
            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            OcultarStatusProcessamento();

            InformeTroco telaInformeTroco = new InformeTroco(tipoOperacaoGeradoraTroco, pagamentosOperacao, valorTroco);
            telaInformeTroco.Owner = UIFunctions.ObterJanelaAtiva();
            telaInformeTroco.ShowActivated = true;
            telaInformeTroco.Topmost = true;

            bool retornaResultado = telaInformeTroco.ShowDialog().GetValueOrDefault();

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

            if (!retornaResultado)
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);

            return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, telaInformeTroco.ValoresFormasTroco);
        }

        /// <summary>
        /// Settlement details entry. The result travels in the window's Tag property, so its type
        /// is whatever the window stored there.
        /// </summary>
        public RetornoComunicacaoUsuario SolicitarInformacoesQuitacao(decimal valorHaveres, decimal valorNotas, bool permitirEdicaoValorAPagar)
        {
            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            OcultarStatusProcessamento();

            InformacoesQuitacao telaInformacoesQuitacao = new InformacoesQuitacao(valorHaveres, valorNotas, permitirEdicaoValorAPagar);
            telaInformacoesQuitacao.Owner = UIFunctions.ObterJanelaAtiva();
            telaInformacoesQuitacao.ShowActivated = true;
            telaInformacoesQuitacao.Topmost = true;

            bool retornaResultado = telaInformacoesQuitacao.ShowDialog().GetValueOrDefault();

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

            if (!retornaResultado)
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);

            return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, telaInformacoesQuitacao.Tag);
        }

        /// <summary>
        /// Shows the settled-notes statement. It has no return value, and the window is shown
        /// without an owner.
        /// </summary>
        public void ApresentarRelatorioNotasPrazoQuitadas(Data.Quitacao quitacao)
        {
            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            OcultarStatusProcessamento();

            //Instancia a janela principal de visualização:
            VisualizacaoRelatorioNotasPrazoQuitadas visor = new VisualizacaoRelatorioNotasPrazoQuitadas();

            // The progress overlay covers loading the requisition data and is hidden before the
            // viewer is shown. If the load throws, the overlay and the unlocked keyboard stay as
            // they were.
            ExibirStatusProcessamento("Preparando extrato de quitação");

            visor.PopularRelatorio(Business.Quitacao.ObterDadosRequisicoes(quitacao));

            OcultarStatusProcessamento();

            visor.ShowDialog();

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);
        }

        /// <summary>
        /// Defaults: no customer display or selected customer, no cheque deposit-date or payee
        /// handling, and no search button.
        /// </summary>
        public RetornoComunicacaoUsuario SolicitarItensQuitacao(string Titulo, List<ColunaGridSelecao> colunasGrid, IList documentosQuitacao, string TextoInstrucao, bool quitacaoNotasAPrazo, bool quitacaoChequesTerceiros, double valorTotalEsperado, string mensagemConfirmacaoCancelamento)
        {
            return this.SolicitarItensQuitacao(Titulo, colunasGrid, documentosQuitacao, TextoInstrucao, quitacaoNotasAPrazo, quitacaoChequesTerceiros, valorTotalEsperado, mensagemConfirmacaoCancelamento, false, null, false);
        }

        public RetornoComunicacaoUsuario SolicitarItensQuitacao(string Titulo, List<ColunaGridSelecao> colunasGrid, IList documentosQuitacao, string TextoInstrucao, bool quitacaoNotasAPrazo, bool quitacaoCheques, double valorTotalEsperado, string mensagemConfirmacaoCancelamento, bool exibirCliente, Data.Cliente clienteSelecionado, bool tratarCamposDataDepositoENomeFavorecidoCheque)
        {
            return this.SolicitarItensQuitacao(Titulo, colunasGrid, documentosQuitacao, TextoInstrucao, quitacaoNotasAPrazo, quitacaoCheques, valorTotalEsperado, mensagemConfirmacaoCancelamento, exibirCliente, clienteSelecionado, tratarCamposDataDepositoENomeFavorecidoCheque, false);
        }

        /// <summary>
        /// Settlement item selection. ObterSelecao shows the window and returns the selected
        /// documents, and Cancelado rather than a dialog result decides whether the caller steps
        /// back.
        /// </summary>
        public RetornoComunicacaoUsuario SolicitarItensQuitacao(String Titulo, List<ColunaGridSelecao> colunasGrid, IList documentosQuitacao, String TextoInstrucao, Boolean quitacaoNotasAPrazo, Boolean quitacaoCheques, Double valorTotalEsperado, String mensagemConfirmacaoCancelamento, Boolean exibirCliente, Data.Cliente clienteSelecionado, Boolean tratarCamposDataDepositoENomeFavorecidoCheque, Boolean mostrarBotaoPesquisa)
        {
            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            OcultarStatusProcessamento();
            SelecaoQuitacao telaSelecaoQuitacao = new SelecaoQuitacao();

            telaSelecaoQuitacao.Owner = UIFunctions.ObterJanelaAtiva();
            telaSelecaoQuitacao.ShowActivated = true;
            // The window is made topmost only outside development mode, presumably so a debugger
            // can still be reached while it is open.
            if (!CacheDados.ModoDesenvolvimento)
                telaSelecaoQuitacao.Topmost = true;
            telaSelecaoQuitacao.MensagemConfirmacaoCancelamento = mensagemConfirmacaoCancelamento;
            telaSelecaoQuitacao.TratarCamposDataDepositoENomeFavorecidoCheque = tratarCamposDataDepositoENomeFavorecidoCheque;
            telaSelecaoQuitacao.MostrarBotaoPesquisa = mostrarBotaoPesquisa;

            // The two true flags are fixed arguments to ObterSelecao, whose meaning is defined by
            // SelecaoQuitacao. The total expected amount goes with them for the window's checks.
            Object retornoListagem = telaSelecaoQuitacao.ObterSelecao(Titulo, colunasGrid, documentosQuitacao, true, TextoInstrucao, true, quitacaoNotasAPrazo, quitacaoCheques, valorTotalEsperado, exibirCliente, clienteSelecionado);

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

            if (telaSelecaoQuitacao.Cancelado)
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);

            return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, retornoListagem);
        }

        public RetornoComunicacaoUsuario SolicitarIdentificacaoCliente(string titulo, string instrucao)
        {
            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            OcultarStatusProcessamento();
            IdentificacaoPessoa telaIdentificacaoPessoa = new IdentificacaoPessoa(titulo, instrucao, ClassesPessoa.Cliente, true, new ControleIdentificacaoPessoa.DelegateMetodoPesquisa(Business.Cliente.SelecionarGridPesquisa), Util.ApplicationName, "Selecione o Cliente", true, TiposRegistroSelecao.Todos);
            telaIdentificacaoPessoa.Owner = UIFunctions.ObterJanelaAtiva();
            telaIdentificacaoPessoa.ShowActivated = true;
            telaIdentificacaoPessoa.Topmost = true;
            bool retornaResultado = telaIdentificacaoPessoa.ShowDialog().GetValueOrDefault();

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

            if (!retornaResultado)
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);

            // The selected person is cast with as, so anything that is not a Data.Cliente arrives
            // as null inside a ReceberDados result.
            return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, telaIdentificacaoPessoa.PessoaSelecionada as Data.Cliente);
        }

        /// <summary>
        /// Asks whether to run in query mode and writes the answer into the ref argument. The
        /// self-service event is used when available, otherwise a topmost Yes/No box titled
        /// "Atenção" is shown.
        /// </summary>
        public void PerguntarModoConsulta(string texto, ref bool resultado)
        {
            if (CacheDados.ExecutandoAplicativoPAA && AutoatendimentoApresentarMensagemSimNao != null)
            {
                resultado = AutoatendimentoApresentarMensagemSimNao(texto, true);
                return;
            }

            OcultarStatusProcessamento();

            string detalhes = string.Empty;
            // Two line breaks separate the caller's text from the fixed question only when there
            // is text. With no text the box shows just the question.
            if (!Util.IsNullOrEmpty(texto))
                detalhes = "\r\n\r\n";

            detalhes += "Deseja executar o PDV em Modo Consulta ?";

            CaixaMensagemPadrao telaMensagem = new CaixaMensagemPadrao(texto + detalhes, "Atenção", BotoesMensagem.SimNao, TiposMensagem.Informativa);
            telaMensagem.Owner = UIFunctions.ObterJanelaAtiva();
            telaMensagem.ShowActivated = true;
            telaMensagem.Topmost = true;
            resultado = telaMensagem.ShowDialog().GetValueOrDefault();
        }

        /// <summary>
        /// Shows a Listagem directly and returns what Selecionar returns. Unlike apresentarGrid it
        /// sets no owner, touches no lock and does not use the listing stack, so ForcarRetornoGrid
        /// cannot reach this window.
        /// </summary>
        public object ApresentarListagem(string titulo, bool somenteLeitura, string textoInstrucao, BotoesMensagem botoes, IEnumerable lista, IList<ColunaListagem> colunas, string rowStyleResourceName)
        {
            Listagem listagem = new Listagem(titulo, somenteLeitura, textoInstrucao, botoes);
            return listagem.Selecionar(lista, colunas, rowStyleResourceName == null ? null : (Style)Application.Current.TryFindResource(rowStyleResourceName));
        }

        /// <summary>
        /// Customer swap for a sale. The sale is attached before the window is shown, and on
        /// success the altered sale from VendaAlterada is returned.
        /// </summary>
        public RetornoComunicacaoUsuario ApresentarTelaTrocaCliente(Venda venda)
        {
            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            OcultarStatusProcessamento();
            TrocaCliente telaTrocaCliente = new TrocaCliente();
            telaTrocaCliente.Owner = UIFunctions.ObterJanelaAtiva();
            telaTrocaCliente.ShowActivated = true;
            telaTrocaCliente.Topmost = true;

            telaTrocaCliente.AtribuirVenda(venda);
            bool retornaResultado = telaTrocaCliente.ShowDialog().GetValueOrDefault();

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

            if (!retornaResultado)
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);

            return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, telaTrocaCliente.VendaAlterada);
        }

        /// <summary>
        /// A progress message covers the construction of the freight-letter window, which may do
        /// its own loading, and is hidden before the window is shown.
        /// </summary>
        public RetornoComunicacaoUsuario SolicitarDadosCartaFrete(double valorTotalPagamento)
        {
            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Preparando tela para entrada dos dados das Cartas Fretes");

            CartaFrete telaCartaFrete = new CartaFrete(valorTotalPagamento);

            OcultarStatusProcessamento();
            telaCartaFrete.Owner = UIFunctions.ObterJanelaAtiva();
            telaCartaFrete.ShowActivated = true;
            telaCartaFrete.Topmost = true;

            bool retornaResultado = telaCartaFrete.ShowDialog().GetValueOrDefault();

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

            if (!retornaResultado)
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);

            return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, telaCartaFrete.ListaCartasFretes);
        }

        /// <summary>
        /// Menu whose options carry long descriptions. SelecionarOpcao shows the window and returns
        /// the chosen index, or null when nothing was chosen.
        /// </summary>
        public RetornoComunicacaoUsuario ApresentarMenuComDescricaoDetalhada(string titulo, List<ItemListaOpcoes> opcoes)
        {
            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            OcultarStatusProcessamento();
            ListaOpcoesComDescricao telaMenu = new ListaOpcoesComDescricao();
            telaMenu.Owner = UIFunctions.ObterJanelaAtiva();
            telaMenu.ShowActivated = true;
            telaMenu.Topmost = true;
            int? resultadoSelecao = telaMenu.SelecionarOpcao(titulo, opcoes);

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

            if (!resultadoSelecao.HasValue)
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);

            // The data is the selected index as an int, not the ItemListaOpcoes object, unlike
            // ApresentarListaOpcoes.
            return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, resultadoSelecao.Value);
        }

        public RetornoComunicacaoUsuario SolicitarMedicaoFisicaTanques()
        {
            return this.SolicitarMedicaoFisicaTanques(false);
        }

        /// <summary>
        /// Physical tank measurement entry. The monthly flag is set on the window before it is
        /// shown, and the list of measurements is returned on success.
        /// </summary>
        public RetornoComunicacaoUsuario SolicitarMedicaoFisicaTanques(bool medicaoFisicaMensalPAFECF)
        {
            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            OcultarStatusProcessamento();

            MedicaoFisicaDigitacao telaMedicaoFisica = new MedicaoFisicaDigitacao();
            telaMedicaoFisica.MedicaoFisicaMensalPAFECF = medicaoFisicaMensalPAFECF;
            telaMedicaoFisica.Owner = UIFunctions.ObterJanelaAtiva();
            telaMedicaoFisica.ShowActivated = true;
            telaMedicaoFisica.Topmost = true;

            bool retornaResultado = telaMedicaoFisica.ShowDialog().GetValueOrDefault();

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

            if (retornaResultado)
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, telaMedicaoFisica.ListaMedicoesFisicas);

            return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);
        }

        /// <summary>
        /// Same as the full overload without shift meter readings (null).
        /// </summary>
        public RetornoComunicacaoUsuario ApresentarTelaAcompanhamentoEmissaoCuponsSaldoRemanescente(List<GrupoItensSaldoRemanescente> listaGrupoItensSaldoRemanescente, Caixa caixa, ModosOperacaoTelaEmissaoCuponsSaldoRemanescente modoOperacaoTela, List<List<ItemVendaResumido>> agrupamentoItensVenda)
        {
            return this.ApresentarTelaAcompanhamentoEmissaoCuponsSaldoRemanescente(listaGrupoItensSaldoRemanescente, caixa, modoOperacaoTela, agrupamentoItensVenda, null);
        }

        /// <summary>
        /// Progress screen for issuing remaining-balance receipts. It returns ReceberDados with no
        /// data on success, so callers learn only whether the operator finished or backed out.
        /// </summary>
        public RetornoComunicacaoUsuario ApresentarTelaAcompanhamentoEmissaoCuponsSaldoRemanescente(List<GrupoItensSaldoRemanescente> listaGrupoItensSaldoRemanescente,
                                                                                                     Caixa caixa,
                                                                                                     ModosOperacaoTelaEmissaoCuponsSaldoRemanescente modoOperacaoTela,
                                                                                                     List<List<ItemVendaResumido>> agrupamentoItensVenda,
                                                                                                     List<EncerranteTurno> encerrantesTurno)
        {
            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            OcultarStatusProcessamento();

            EmissaoCuponsSaldoRemanescente telaEmissaoCuponsSaldoRemanescente = new EmissaoCuponsSaldoRemanescente();
            telaEmissaoCuponsSaldoRemanescente.ModoOperacaoTela = modoOperacaoTela;
            telaEmissaoCuponsSaldoRemanescente.Caixa = caixa;
            telaEmissaoCuponsSaldoRemanescente.ListaGruposItensSaldoRemanescente = listaGrupoItensSaldoRemanescente;
            telaEmissaoCuponsSaldoRemanescente.AgrupamentoItensVenda = agrupamentoItensVenda;
            telaEmissaoCuponsSaldoRemanescente.EncerrantesTurno = encerrantesTurno;
            telaEmissaoCuponsSaldoRemanescente.Owner = UIFunctions.ObterJanelaAtiva();
            telaEmissaoCuponsSaldoRemanescente.ShowActivated = true;
            telaEmissaoCuponsSaldoRemanescente.Topmost = true;

            bool retornaResultado = telaEmissaoCuponsSaldoRemanescente.ShowDialog().GetValueOrDefault();

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

            if (retornaResultado)
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, null);

            return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);
        }

        /// <summary>
        /// Timed message. The countdown starts before ShowDialog, so the time runs from when the
        /// box appears. The dialog result decides between ReceberDados and VoltarPasso, both with
        /// no data.
        /// </summary>
        public RetornoComunicacaoUsuario ApresentarMensagemTimer(string titulo, string texto, double minutosEsperaNecessarios, bool aguardarTerminoContagemRegressiva, BotoesMensagem botoesMensagem, TiposMensagem tipoMensagem)
        {
            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Interacao, "Apresentando mensagem 'Timer': " + texto);

            OcultarStatusProcessamento();
            CaixaMensagemPadrao telaMensagem = new CaixaMensagemPadrao(texto, titulo, botoesMensagem, tipoMensagem, false, minutosEsperaNecessarios, aguardarTerminoContagemRegressiva);
            telaMensagem.Owner = UIFunctions.ObterJanelaAtiva();
            telaMensagem.ShowActivated = true;
            telaMensagem.Topmost = true;
            telaMensagem.IniciarContagem();

            bool retornaResultado = telaMensagem.ShowDialog().GetValueOrDefault();

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

            if (retornaResultado)
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, null);

            return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);
        }

        /// <summary>
        /// Timed message with no operator input. Outside development mode keyboard and mouse are
        /// locked for its duration, and afterwards they are unlocked no matter what state they were
        /// in before.
        /// </summary>
        public RetornoComunicacaoUsuario ApresentarMensagemTimerSemInteracao(string titulo, string texto, double minutosEsperaNecessarios, TiposMensagem tipoMensagem)
        {
            //Desabilitar Teclado e Mouse
            if (!CacheDados.ModoDesenvolvimento) Sistema.TravarTecladoMouse(true);

            // An empty title is replaced by a fixed product caption here, not by the application
            // name used elsewhere.
            if (Util.IsNullOrEmpty(titulo)) titulo = "Posto Fácil";
            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Interacao, "Apresentando mensagem 'Timer sem interação': " + texto);

            OcultarStatusProcessamento();
            CaixaMensagemPadrao telaMensagem = new CaixaMensagemPadrao(texto, titulo, minutosEsperaNecessarios, tipoMensagem);
            telaMensagem.Owner = UIFunctions.ObterJanelaAtiva();
            telaMensagem.ShowActivated = true;
            telaMensagem.Topmost = true;
            telaMensagem.IniciarContagem();

            bool retornaResultado = telaMensagem.ShowDialog().GetValueOrDefault();

            //Reabilitar Teclado e Mouse
            Sistema.TravarTecladoMouse(false);

            if (retornaResultado)
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, null);

            return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);
        }

        /// <summary>
        /// Countdown box for the seasonal time-change block. It has no lock handling and no
        /// progress hiding, and the dialog result maps to Confirmar (the value 0 the ECF caller
        /// checks) or VoltarPasso with no data.
        /// </summary>
        public RetornoComunicacaoUsuario ApresentarMensagemBloqueioHorarioVerao(int minutosEsperaNecessarios)
        {
            CaixaMensagemTimerHorarioVerao telaMensagem = new CaixaMensagemTimerHorarioVerao(minutosEsperaNecessarios);
            telaMensagem.Owner = UIFunctions.ObterJanelaAtiva();
            telaMensagem.ShowActivated = true;
            telaMensagem.Topmost = true;
            telaMensagem.IniciarContagem();
            bool retornaResultado = telaMensagem.ShowDialog().GetValueOrDefault();

            if (retornaResultado)
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.Confirmar, null);

            return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);
        }

        /// <summary>
        /// Entry of cheques issued as change. The flag and the list passed in let the window look
        /// up previously issued cheques.
        /// </summary>
        public RetornoComunicacaoUsuario SolicitarDadosChequeTroco(double valorTotal, bool pesquisarEmChequesPFWIN, List<DocumentoQuitacaoPostoFacil> chequesEmitidosPFWIN)
        {
            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            DadosChequeTroco telaDadosChequeTroco = new DadosChequeTroco(valorTotal, pesquisarEmChequesPFWIN, chequesEmitidosPFWIN);
            telaDadosChequeTroco.Owner = UIFunctions.ObterJanelaAtiva();
            telaDadosChequeTroco.ShowActivated = true;
            telaDadosChequeTroco.Topmost = true;
            bool retornaResultado = telaDadosChequeTroco.ShowDialog().GetValueOrDefault();

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

            // ToList copies the window's cheque collection into a new list, so the caller's list
            // does not change if the window's collection changes later.
            if (retornaResultado)
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, telaDadosChequeTroco.ListaChequesEmitidos.ToList());

            return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);
        }

        /// <summary>
        /// Stock transfer screen, optionally in remaining-balance counting mode. The progress
        /// message is shown while the window is constructed, and lock handling is not done here.
        /// </summary>
        public RetornoComunicacaoUsuario ApresentarTelaTransferenciasLocalEstoque(bool fechandoCaixa, bool tratarSaldoRemanescente, List<EstoqueProdutoLocal> estoquesReferentesCoberturaAtual)
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento((tratarSaldoRemanescente ? "Carregando tela de transferência e contagem de estoque" : "Carregando tela de transferência de estoque"));

            TransferenciaLocalEstoque telaTransferenciaLocalEstoque = new TransferenciaLocalEstoque();
            // tratarSaldoRemanescente picks between the counting mode and plain transfer mode.
            telaTransferenciaLocalEstoque.ModoOperacaoTela = tratarSaldoRemanescente ? ModosOperacaoTelaTransferenciaEstoque.TransferenciaESaldoRemanescente : ModosOperacaoTelaTransferenciaEstoque.ApenasTransferencia;
            telaTransferenciaLocalEstoque.ProdutosLocalEstoqueCoberturaAtual = estoquesReferentesCoberturaAtual;
            telaTransferenciaLocalEstoque.TelaChamadaDuranteFechamentoCaixa = fechandoCaixa;
            telaTransferenciaLocalEstoque.Owner = UIFunctions.ObterJanelaAtiva();
            telaTransferenciaLocalEstoque.ShowActivated = true;
            telaTransferenciaLocalEstoque.Topmost = true;

            if (!telaTransferenciaLocalEstoque.ShowDialog().GetValueOrDefault())
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);

            // The data is a two-element list in fixed order: the transfers entered, then the items
            // with a positive remaining balance.
            return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, new List<object>() { telaTransferenciaLocalEstoque.TransferenciasLancadas, telaTransferenciaLocalEstoque.ItensSaldoRemanescentePositivo });
        }

        /// <summary>
        /// Cash-closing value entry for one employee. The computed credit-note and freight-letter
        /// totals are given to the window for comparison with the typed values.
        /// </summary>
        public RetornoComunicacaoUsuario ApresentarTelaDigitacaoValoresFechamentoCaixa(Caixa caixa, Data.Funcionario funcionario, double valorNotaPrazo, double valorCartaFrete)
        {
            DigitacaoValoresFechamentoCaixa telaDigitacaoValoresFechamentoCaixa = new DigitacaoValoresFechamentoCaixa();
            telaDigitacaoValoresFechamentoCaixa.Caixa = caixa;
            telaDigitacaoValoresFechamentoCaixa.Funcionario = funcionario;
            telaDigitacaoValoresFechamentoCaixa.Owner = UIFunctions.ObterJanelaAtiva();
            telaDigitacaoValoresFechamentoCaixa.ShowActivated = true;
            telaDigitacaoValoresFechamentoCaixa.Topmost = true;
            telaDigitacaoValoresFechamentoCaixa.ValorNotaPrazoCalculado = valorNotaPrazo;
            telaDigitacaoValoresFechamentoCaixa.ValorCartaFreteCalculado = valorCartaFrete;

            if (!telaDigitacaoValoresFechamentoCaixa.ShowDialog().GetValueOrDefault())
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);

            return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, telaDigitacaoValoresFechamentoCaixa.ItensFechamentoCaixaFuncionario);
        }

        /// <summary>
        /// Forwards to the registered TEF cancel-screen delegate with no null test.
        /// </summary>
        public void PrepararTelaCancelamentoTEF()
        {
            this.metodoPrepararTelaCancelamentoTEF();
        }

        /// <summary>
        /// Manual invoice screen. Which registered object is returned depends on the mode: in
        /// fuel-without-automation mode it is the invoice covering the pending receipt, otherwise
        /// the manual sale.
        /// </summary>
        public RetornoComunicacaoUsuario ApresentarTelaLancamentoNFEmitidaManualmente(bool prepararTelaParaVendaCombustivelSemAutomacao, 
                                                                                      bool reservarAbastecimentosParaVenda, 
                                                                                      Bico bicoRetornandoComunicacao, 
                                                                                      double encerranteMomentoPerdaComunicacao)
        {
            LancamentoVendaManual telaLancamentoNF = new LancamentoVendaManual(prepararTelaParaVendaCombustivelSemAutomacao);
            telaLancamentoNF.ReservarAbastecimentosParaVenda = reservarAbastecimentosParaVenda;
            telaLancamentoNF.BicoRetornandoComunicacao = bicoRetornandoComunicacao;
            telaLancamentoNF.EncerranteMomentoPerdaComunicacao = encerranteMomentoPerdaComunicacao;
            telaLancamentoNF.ShowActivated = true;
            telaLancamentoNF.Topmost = true;
            telaLancamentoNF.Owner = UIFunctions.ObterJanelaAtiva();

            if (telaLancamentoNF.ShowDialog().GetValueOrDefault())
            {
                if (prepararTelaParaVendaCombustivelSemAutomacao)
                    return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, telaLancamentoNF.NotaFiscalAcobertamentoCupomPendenteRegistrada);
                else
                    return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, telaLancamentoNF.VendaLancamentoManualRegistrada);
            }
            else
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);
        }

        /// <summary>
        /// Progress overlay without a cancel option.
        /// </summary>
        public void ExibirStatusProcessamento(string mensagem)
        {
            this.ExibirStatusProcessamento(mensagem, false);
        }

        /// <summary>
        /// Instalment split for store credit. Construction runs under a progress message, and the
        /// list of instalments is returned on success.
        /// </summary>
        public RetornoComunicacaoUsuario SolicitarDesdobramentoParcelasCrediario(double valorPgto, int parcelas, int periodicidade)
        {
            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Preparando tela para lançamento das parcelas do Crediário");

            Crediario telaCrediario = new Crediario(valorPgto, parcelas, periodicidade);

            OcultarStatusProcessamento();
            telaCrediario.Owner = UIFunctions.ObterJanelaAtiva();
            telaCrediario.ShowActivated = true;
            telaCrediario.Topmost = true;

            bool retornaResultado = telaCrediario.ShowDialog().GetValueOrDefault();

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

            if (!retornaResultado)
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);

            return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, telaCrediario.ListaParcelasCrediario);
        }

        /// <summary>
        /// Edits an external pre-bill. On success the window's PreContaExterna is returned, which
        /// may be the object passed in after changes.
        /// </summary>
        public RetornoComunicacaoUsuario SolicitarAlteracaoItensPreContaExterna(PreContaExterna preContaExterna)
        {
            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            AlteracaoDadosPreContaExterna telaPreConta = new AlteracaoDadosPreContaExterna(preContaExterna);

            telaPreConta.Owner = UIFunctions.ObterJanelaAtiva();
            telaPreConta.ShowActivated = true;
            telaPreConta.Topmost = true;

            bool retornaResultado = telaPreConta.ShowDialog().GetValueOrDefault();

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

            if (!retornaResultado)
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);

            return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, telaPreConta.PreContaExterna);
        }

        /// <summary>
        /// Identifies customer, agreement and vehicle in one window. The preferred-customer flag
        /// changes how that window selects customers.
        /// </summary>
        public RetornoComunicacaoUsuario SolicitarIdentificacaoClienteConveniadoVeiculo(string titulo, bool tratarSelecaoClientePreferencial)
        {
            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            OcultarStatusProcessamento();
            IdentificacaoClienteConveniadoVeiculo telaIdentificacaoClienteConveniadoVeiculo = new IdentificacaoClienteConveniadoVeiculo();
            telaIdentificacaoClienteConveniadoVeiculo.Titulo = titulo;
            telaIdentificacaoClienteConveniadoVeiculo.TratarSelecaoClientePreferencial = tratarSelecaoClientePreferencial;
            telaIdentificacaoClienteConveniadoVeiculo.Owner = UIFunctions.ObterJanelaAtiva();
            telaIdentificacaoClienteConveniadoVeiculo.ShowActivated = true;
            telaIdentificacaoClienteConveniadoVeiculo.Topmost = true;

            bool retornaResultado = telaIdentificacaoClienteConveniadoVeiculo.ShowDialog().GetValueOrDefault();

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

            if (!retornaResultado)
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);

            return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, telaIdentificacaoClienteConveniadoVeiculo.DadosIdentificacaoClienteConveniadoVeiculo);
        }

        /// <summary>
        /// Passes print-queue status text to its delegate when one is registered, and otherwise
        /// ignores it.
        /// </summary>
        public void ExibirMensagemReferenteFilaImpressoes(string texto)
        {
            if (this.metodoApresentarMensagemSituacaoFilasImpressoes != null)
                this.metodoApresentarMensagemSituacaoFilasImpressoes(texto);
        }

        /// <summary>
        /// Grid for typing values into a list of objects. On success the objects holding the typed
        /// data are returned.
        /// </summary>
        public RetornoComunicacaoUsuario ApresentarTelaGridDigitacaoDados(string titulo, string textoInstrucao, List<ColunaGridDigitacaoDados> colunasGrid, IList objetos)
        {
            //Desabilitar Teclado e Mouse
            Boolean configurarTravamentoSetTimer = false;
            if (Sistema.TecladoMouseTravados)
            {
                configurarTravamentoSetTimer = true;
                Sistema.TravarTecladoMouse(false);
            }

            OcultarStatusProcessamento();
            GridDigitacaoDados telaGridDigitacaoDados = new GridDigitacaoDados(titulo, textoInstrucao, colunasGrid, objetos);
            telaGridDigitacaoDados.Owner = UIFunctions.ObterJanelaAtiva();
            telaGridDigitacaoDados.ShowActivated = true;
            telaGridDigitacaoDados.Topmost = true;

            bool retornaResultado = telaGridDigitacaoDados.ShowDialog().GetValueOrDefault();

            //Reabilitar Teclado e Mouse
            if (configurarTravamentoSetTimer) Sistema.TravarTecladoMouse(true);

            if (!retornaResultado)
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);

            return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, telaGridDigitacaoDados.ObjetosDadosInformados);
        }

        /// <summary>
        /// Card data for a payment on an external terminal, chosen from the given brands and
        /// networks. No lock or progress handling is done here.
        /// </summary>
        public RetornoComunicacaoUsuario SolicitarDadosCartaoPOS(IList<BandeiraCartao> listaBandeiraCartao, IList<RedeAdministradoraCartao> listaRede)
        {
            DadosCartaoPOS telaDadosCartaoPOS = new DadosCartaoPOS(listaBandeiraCartao, listaRede);

            telaDadosCartaoPOS.Owner = UIFunctions.ObterJanelaAtiva();
            telaDadosCartaoPOS.ShowActivated = true;
            telaDadosCartaoPOS.Topmost = true;

            bool retornaResultado = telaDadosCartaoPOS.ShowDialog().GetValueOrDefault();

            if (!retornaResultado)
                return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.VoltarPasso, null);

            return new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.ReceberDados, telaDadosCartaoPOS.DetalhePgtoCartao);
        }

        /// <summary>
        /// Shows bonus campaigns in a paged modal and returns the selected item. The result is read
        /// from the page, not from the dialog result, so closing the modal returns whatever the
        /// page holds, possibly nothing.
        /// </summary>
        public CampanhasItem ApresentarCampanhasCRMBonus(IEnumerable<CampanhasItem> campanhasPontuacao, double totalCampanhaEspecialAtiva)
        {
            OcultarStatusProcessamento();

            ModalComPaginas modal = new ModalComPaginas();
            CampanhaPontuacao campanhas = new CampanhaPontuacao(campanhasPontuacao, totalCampanhaEspecialAtiva);

            modal.Owner = UIFunctions.ObterJanelaAtiva();
            modal.ShowActivated = true;
            modal.Topmost = true;
            // Key presses reach the campaign page through the modal's PreviewKeyDown, so shortcuts
            // work wherever focus is inside the modal.
            modal.PreviewKeyDown += (s, e) => campanhas.TratarTeclaAtalho(e);
            // OK on the page closes the modal by setting DialogResult. This works because the
            // modal is open through ShowDialog.
            campanhas.EventoOKClick += delegate
            {
                modal.DialogResult = true;
            };
            modal.Navegar(campanhas);
            modal.ShowDialog();

            return campanhas.ItemSelecionado;
        }

        /// <summary>
        /// Phone-and-PIN flow for the bonus service. The phone page sends a PIN, and the PIN page
        /// validates it or asks for it again. The method returns true only when the modal closes
        /// with a true result: a validated PIN, or a service answer that no PIN is needed.
        /// </summary>
        public bool ApresentarValidacaoPinCRMBonus(Venda venda, string numeroTelefone = null, bool permiteAlterarTelefone = true)
        {
            OcultarStatusProcessamento();

            ModalComPaginas modal = new ModalComPaginas();
            InformarTelefone infoTelefone = new InformarTelefone();
            InformarPIN infoPin = new InformarPIN();
            infoTelefone.Numero = numeroTelefone;
            infoTelefone.PermiteAlterarTelefone = permiteAlterarTelefone;

            // Local function: adds " para o número" and the formatted phone to progress messages,
            // or nothing when no phone has been entered. It reads the current number at call time.
            string obterMensagemInformarPin() => Util.IsNullOrEmpty(infoTelefone.Numero) ? string.Empty : " para o número " + Util.FormatarTelefone(infoTelefone.Numero);
            // Local function: shows the typed PIN in the validation message when there is one,
            // otherwise a generic text.
            string obterMensagemValidarPin() => Util.IsNullOrEmpty(infoPin.Pin) ? "Validando o código PIN" : "Validando o PIN " + infoPin.Pin;

            // Shortcut keys are routed to whichever page the modal currently shows, and the other
            // page never sees them.
            modal.PreviewKeyDown += (s, e) =>
            {
                if (modal.ValidarPaginaAtiva(infoTelefone))
                    infoTelefone.TratarTeclaAtalho(e);
                else if (modal.ValidarPaginaAtiva(infoPin))
                    infoPin.TratarTeclaAtalho(e);
            };
            // Cancel on the phone page closes the modal with false.
            infoTelefone.OnClickCancelar += delegate
            {
                modal.DialogResult = false;
            };
            // Sending the PIN and then asking whether validation is needed happen in that order.
            // If the send returns false nothing changes and the operator stays on the phone page.
            // If the service says no PIN is needed, the operator is told and the modal closes as
            // success.
            infoTelefone.OnClickEnviarCodigo += delegate
            {
                try
                {
                    AguardarProgresso.Exibir(null, "Enviando o código PIN" + obterMensagemInformarPin());
                    if (Servico.EnviarPin(infoTelefone.Numero, venda))
                    {
                        if (Servico.ValidarSolicitacaoPin(venda))
                        {
                            // Moves forward to the PIN page. The true argument is passed to
                            // Avancar, and modal.Voltar from that page returns to the phone page.
                            modal.Avancar(infoPin, true);
                        }
                        else
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é necessário informar código PIN.");
                            modal.DialogResult = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Service errors are logged with their message and shown as an error box. The
                    // operator stays on the current page and can try again.
                    Util.GerarLog(TiposLog.Interacao, "Erro ao enviar PIN CRMBonus. " + ex.Message);
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Ocorreu uma falha no CRMBonus.\nSe o problema persistir, entre em contato com o suporte do Postofácil.", TiposMensagem.Erro);
                }
                finally
                {
                    // The overlay is hidden in finally, so it is cleared on success, on a false
                    // result and on an exception.
                    AguardarProgresso.Ocultar();
                }
            };
            // Back on the PIN page returns to the phone page, where the number can be changed if
            // permitted.
            infoPin.OnClickVoltar += delegate
            {
                modal.Voltar();
            };
            // Resend returns true only when the service confirmed a new send. Any exception is
            // logged, shown, and gives false.
            infoPin.OnClickReenviarPin += delegate
            {
                bool reenviado = false;
                try
                {
                    AguardarProgresso.Exibir(null, "Reenviando o código PIN" + obterMensagemInformarPin());
                    reenviado = Servico.ReenviarPin();
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Interacao, "Erro ao reenviar PIN CRMBonus. " + ex.Message);
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Ocorreu uma falha no CRMBonus.\nSe o problema persistir, entre em contato com o suporte do Postofácil.", TiposMensagem.Erro);
                    reenviado = false;
                }
                finally
                {
                    AguardarProgresso.Ocultar();
                }

                return reenviado;
            };
            // Validation closes the modal with true only when the service accepts the PIN. A
            // rejected PIN returns false to the page and keeps the modal open.
            infoPin.OnClickValidarPin += delegate
            {
                bool validado = false;
                try
                {
                    AguardarProgresso.Exibir(null, obterMensagemValidarPin());
                    if (Servico.ValidarPin(infoPin.Pin, venda))
                    {
                        validado = true;
                        modal.DialogResult = true;
                    }
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Interacao, "Erro ao validar PIN CRMBonus. " + ex.Message);
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Ocorreu uma falha no CRMBonus.\nSe o problema persistir, entre em contato com o suporte do Postofácil.", TiposMensagem.Erro);
                    validado = false;
                }
                finally
                {
                    AguardarProgresso.Ocultar();
                }

                return validado;
            };

            // The phone page is shown first, and the owner is set just before the modal blocks in
            // ShowDialog. A modal closed without a true result, for example through Cancel,
            // returns false.
            modal.Navegar(infoTelefone);
            modal.Owner = UIFunctions.ObterJanelaAtiva();
            return modal.ShowDialog().GetValueOrDefault();
        }
    }
}
