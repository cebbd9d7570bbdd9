/*
 * Asks a user of higher rank to approve an operation that needs a minimum role. OK checks that
 * name and password were filled in, then checks the credentials through the session. It tells
 * apart a wrong password from an unknown user, and the role check from the operator approving
 * themselves. Failed passwords are counted for the same user name in a row; the third one is
 * audited and closes the window. A successful check stores the approver in UsuarioLiberador and
 * returns true.
 */
namespace Melnorel.RenlaZa.UI
{
    #region Usings
    using System;
    using System.Windows;
    using System.Windows.Input;
    using Melnorel.RenlaZa.Business;
    using static Melnorel.RenlaZa.Data.CacheDados;
    using Melnorel.RenlaZa.Data.Enum;
    using NHibernate;
    #endregion

    /// <summary>
    /// Window que solicita informações de autorização de um usuário "superior" (Líder / Gerente).
    /// </summary>
    public partial class LiberacaoSenha : BaseWindow
    {
        /// <summary>
        /// Session used only to check the credentials; its lifetime belongs to the caller.
        /// </summary>
        private ISession sessao;

	#region Properties (2)

        /// <summary>
        /// Papel mínimo exigido para a realização da operação liberada.
        /// </summary>
        private PapeisUsuario papelMinimoRequerido { get; set; }

        /// <summary>
        /// Usuário liberador.
        /// </summary>
        public Data.Usuario UsuarioLiberador { get; set; }

	#endregion Properties

	#region Constructors (1)

        /// <summary>
        /// Counter state kept across OK clicks while the window stays open: the last name with a
        /// wrong password, how many wrong passwords that name had in a row, and the function name
        /// used in the audit text.
        /// </summary>
        string ultimoNomeUsuario = String.Empty;
        int tentativasSenhaInvalida = 0;
        string nomeFuncao = String.Empty;

        /// <summary>
        /// Método construtor.
        /// </summary>
        public LiberacaoSenha(string _nomeFuncao, PapeisUsuario _papelMinimoRequerido, ISession _sessao)
        {
            InitializeComponent();
            sessao = _sessao;
            // Estabelecer o papel
            papelMinimoRequerido = _papelMinimoRequerido;
            // Limpar o usuário liberador
            UsuarioLiberador = null;

            // Definir título da janela
            nomeFuncao = _nomeFuncao;
            // The header names the required role: ADMINISTRADOR and SUPERVISOR map to their own
            // titles, and any other role shows "Operador".
            telaLiberacaoSenha.NomeFuncao = nomeFuncao;
            headerTitulo.Header = String.Format("Liberação do {0}", papelMinimoRequerido == PapeisUsuario.Administrador ? "Administrador" : papelMinimoRequerido == PapeisUsuario.Supervisor ? "Supervisor" : "Operador");

            // Delegates
            telaLiberacaoSenha.BarraBotoesOKCancelar.EventoOKClick += new BotoesOKCancelar.DelegateEventoOKClick(BarraBotoesOKCancelar_eventoOKClick);
            // The handlers are attached to the control's button bar rather than to buttons in this
            // window, so key shortcuts reach them through TratarTeclaAtalho.
            telaLiberacaoSenha.BarraBotoesOKCancelar.EventoCancelarClick += new BotoesOKCancelar.DelegateEventoCancelarClick(BarraBotoesOKCancelar_eventoCancelarClick);
        }

        #endregion Constructors

        #region Events

        /// <summary>
        /// Evento cancelar.
        /// </summary>
        private void BarraBotoesOKCancelar_eventoCancelarClick()
        {
            // UsuarioLiberador stays null after Cancel, so callers can check either it or the
            // dialog result.
            DialogResult = false;
        }

        /// <summary>
        /// Evento OK.
        /// </summary>
        private void BarraBotoesOKCancelar_eventoOKClick()
        {
            // Validar preenchimento do login
            if (telaLiberacaoSenha.NomeUsuario.IsNullOrTrimEmpty())
            {
                // Empty or blank fields show a message and move focus without calling the
                // validation, so no attempt is counted.
                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Informe o nome do usuário");
                telaLiberacaoSenha.NomeUsuarioSetFocus();
                return;
            }

            // Validar preenchimento da senha
            if (telaLiberacaoSenha.SenhaUsuario.IsNullOrTrimEmpty())
            {
                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Informe a senha do usuário");
                telaLiberacaoSenha.SenhaUsuarioSetFocus();
                return;
            }

            // senhaInvalida is only read when no user comes back; it tells a wrong password apart
            // from an unknown name.
            bool senhaInvalida = false;
            // Obter usuário pelo login e validar a senha
            Data.Usuario usuario = Usuario.ValidarUsuarioSenha(telaLiberacaoSenha.NomeUsuario, telaLiberacaoSenha.SenhaUsuario, sessao, out senhaInvalida);

            // Usuário inexistente ?
            if (usuario == null)
            {
                // A wrong password counts up only if the name matches the previous one; a new name
                // starts back at 1. Two misses for A, one for B and two more for B reach 3 on B's
                // last try.
                if (senhaInvalida)
                {
                    // Controlar tentativas
                    if (telaLiberacaoSenha.NomeUsuario == ultimoNomeUsuario)
                        tentativasSenhaInvalida++;
                    else
                        tentativasSenhaInvalida = 1;

                    ultimoNomeUsuario = telaLiberacaoSenha.NomeUsuario;

                    Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Senha inválida");

                    // Pode tentar mais uma ?
                    if (tentativasSenhaInvalida < 3)
                    {
                        telaLiberacaoSenha.SenhaUsuarioSetFocus();
                    }
                    else
                    {
                        // Registrar tentativa
                        Auditoria.Registrar("Realizadas três tentativas com senha incorreta para liberação da função " + nomeFuncao, OperacoesTrilhaAuditoria.LiberacaoFuncionalidadeProibida);

                        // Encerrar
                        DialogResult = false;
                    }
                }
                else
                {
                    // An unknown name neither counts an attempt nor resets the counter.
                    Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Usuário não encontrado");
                    telaLiberacaoSenha.NomeUsuarioSetFocus();
                }
                return;
            }

            // Validar se o usuário pode autorizar a operação
            if (Usuario.ValidarPermissaoPapel(usuario, papelMinimoRequerido))
            {
                // When no current user is set, any user with the required role is accepted.
                if (Sistema.UsuarioAtual != null && usuario.Id == Sistema.UsuarioAtual.Id)
                {
                    Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O usuário autorizador não pode ser o mesmo que está operando o sistema.", TiposMensagem.Informacao);
                    telaLiberacaoSenha.NomeUsuarioSetFocus();
                    return;
                }
                else
                {
                    // Guardar
                    UsuarioLiberador = usuario;
                    // Retornar resultado positivo
                    DialogResult = true;
                }
            }
            else
            {
                // The user exists but ValidarPermissaoPapel refused the role; the window stays
                // open for another user.
                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Esse usuário não tem permissão para autorizar essa operação", TiposMensagem.Informacao);
                telaLiberacaoSenha.NomeUsuarioSetFocus();
            }
        }

        /// <summary>
        /// Interceptação de teclas pressionadas (atalhos de teclado).
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys go to the OK/Cancel bar before normal routing, so its shortcuts work from any
            // field.
            telaLiberacaoSenha.BarraBotoesOKCancelar.TratarTeclaAtalho(e);
        }

        #endregion Events
    }
}
