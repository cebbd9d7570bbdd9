/*
 * Runs the login dialog of the cash register. The constructor only stores the application info;
 * the first Activated event runs inicializarSistema, which starts Sistema and the Replicador and
 * then calls prepararTelaLogin to test every configured Firebird connection and fill the TelaLogin
 * control. OK runs validarLogin (executable expiry, clock, licence and service certificate), the
 * PAF-ECF hash checks and verificarCargaInicial. It then matches the user by login and encrypted
 * password, registers the user, the PDV or PDA terminal and the Computador row, and closes with
 * DialogResult true. Most failed checks close with false; empty fields or a wrong password keep
 * the window open until the third miss. The associouTratamentoEventoProgressoReplicacao flag keeps
 * the replication progress handler from being attached twice.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;

#endregion

namespace Melnorel.RenlaZa.UI
{
    using DAO = Melnorel.RenlaZa.Business.DAO;
    using Replicador = Melnorel.RenlaZa.Replicador.Business.Replicador;
using InformacoesAplicativo = Melnorel.RenlaZa.Data.InformacoesAplicativo;
using Caixa = Melnorel.RenlaZa.Data.Caixa;
using Cliente = Melnorel.RenlaZa.Data.Cliente;
using Combustivel = Melnorel.RenlaZa.Data.Combustivel;
using DocumentoFiscal = Melnorel.RenlaZa.Data.DocumentoFiscal;
using FichaPreConta = Melnorel.RenlaZa.Data.FichaPreConta;
using NFCe = Melnorel.RenlaZa.Data.NFCe;
using PreConta = Melnorel.RenlaZa.Data.PreConta;

    public partial class Login : BaseWindow
    {
		#region Variáveis privadas

		/// <summary>
		/// Count of wrong user/password attempts; prepararTelaLogin resets it to 0, and the third
		/// miss closes the dialog with false.
		/// </summary>
		private int tentativas;
		/// <summary>
		/// Application info received in the constructor and handed to Sistema.Inicializar on first
		/// activation.
		/// </summary>
		private InformacoesAplicativo infoApp;

		#endregion

		#region Propriedades

		/// <summary>
		/// Lets the caller read, after the dialog closes, the direct-entry choice made on the
		/// TelaLogin control; Window_Loaded can clear that suggestion when a menu argument is
		/// passed.
		/// </summary>
		public bool EntrarDiretamentePDVouPDA
		{
			get { return telaLogin.EntrarDiretamentePDVouPDA; }
		}

        #endregion

        #region Variáveis privadas

        /// <summary>
        /// Shared by verificarCargaInicial and telaLogin_OKClick so
        /// PDV.Replicador_ProgressoReplicacaoInicial is not attached twice to
        /// ProgressoReplicacaoInicial; once the initial load attaches it, the flag stays true and
        /// the handler stays attached.
        /// </summary>
        private bool associouTratamentoEventoProgressoReplicacao = false;
		/// <summary>
		/// Makes Window_Activated run the system start-up only on the first activation; later
		/// activations (e.g. returning from a message box) do nothing.
		/// </summary>
		private bool primeiraAtivacaoTela = true;
        /// <summary>
        /// Set by the Alt+F1 path once it has opened its own session and passed the hash check, so
        /// a later Alt+F1 reuses that state instead of reconnecting.
        /// </summary>
        private bool iniciouConexaoBD = false;

		#endregion

		#region Construtores

        /// <summary>
        /// Only stores the info; nothing touches the database here, because all start-up work waits
        /// for the first Activated event.
        /// </summary>
        public Login(InformacoesAplicativo _infoApp)
		{
			InitializeComponent();

		    infoApp = _infoApp;
		}

        #endregion

        #region Métodos privados

		private void prepararTelaLogin()
		{
			// Restarts the attempt count each time the screen is prepared, so the three-try limit
			// applies per preparation.
			this.tentativas = 0;

            foreach (ConexaoBancoDados conexaoBD in Configuracao.ConexoesBancoDados)
            {
                // Opens and closes each connection only to prove it works; the first failure is
                // rethrown with the details appended, so the screen is never filled with an
                // unreachable database.
                try
                {
                    //Dispara uma exceção sem MensagemErro e MensagemExtra no caso de problemas de conexão
                    conexaoBD.DbConnection = new FirebirdSql.Data.FirebirdClient.FbConnection(conexaoBD.ObterStringConexaoFirebird());
                    conexaoBD.DbConnection.Open();
                    conexaoBD.DbConnection.Close();
                }
                catch (Exception e)
                {
                    throw new Exception("Erro ao tentar a conexão com o banco de dados:\r\n\r\n" + e.GetExceptionDetails());
                }
            }

			// The list and default must be set before ConexaoSelecionada is read at 110, since the
			// session is configured from whatever the control reports as selected.
			telaLogin.ConexoesDisponiveis = Configuracao.ConexoesBancoDados;
			telaLogin.ConexaoPadrao = Configuracao.ConexaoPadrao;

			// Pre-fills the login saved by Configuracao.GravarUltimoUsuario on the last successful
			// login; the password always starts empty.
			telaLogin.TextUsuario.Text = Configuracao.UltimoUsuario;
			telaLogin.PasswordSenha.Password = string.Empty;
            Util.VerificarExistenciaArquivosNecessariosFirebird();
            Sistema.ConfigurarSessao(telaLogin.ConexaoSelecionada);

		    // A missing registry row (null) is treated as no forced renewal.
		    telaLogin.ForcarRenovacaoCertificado = Registro.ObterRegistroBancoDados()?.ForcarRenovacao ?? false;

            string textoTesteExecucao = string.Empty;
            int            maxDigitsVersao = 4;
            if (Sistema.ModoDesenvolvimento)
                textoTesteExecucao = " - TESTES";

			this.headerTitulo.Header = string.Format(Util.ModuloName + " - {0}", Sistema.Versao.ToString(maxDigitsVersao)) + textoTesteExecucao;

			// força a janela a ficar em primeiro plano
            ShowActivated = true;
			// Together with ShowActivated this keeps the login window above other windows while it
			// waits for input.
			Topmost = true;

            // define o método que permite replicar o documento fiscal emitido assim que o processo de login
            // é encerrado de forma bem sucedida
		    CacheDados.MetodoForcarReplicacaoDados = Replicador.ForcarReplicacao;

            //Sempre deve iniciar com esta mensagem desmarcada
		    MostrarMensagemMenuFiscalNaoAcessivel = false;

		    // Done last, after the session and connection list exist, so the control can set up
		    // the fiscal menu shortcut from the prepared state.
		    telaLogin.AcertarAtalhoMenuFiscal();
		}

        /// <summary>
        /// Rotina que verifica se o banco de dados está vazio e ainda sem nenhuma replicação de carga inicial, para oferecer
        /// a execução da carga inicial.
        /// </summary>
        /// <param name="fezReplicacaoInicialCompleta">Na saída desse método, retorna true caso tenha acontecido uma replicação completa
        /// de dados que pode afetar a configuração do caixa, controle caixa e a estação do caixa.</param>
        private bool verificarCargaInicial(out bool fezReplicacaoInicialCompleta)
        {
            // Starts false so every early return reports that no full replication happened.
            fezReplicacaoInicialCompleta = false;
            ICriteria criteriaReplicacaoStatus = Sistema.Sessao.CreateCriteria<ReplicacaoStatus>();
            criteriaReplicacaoStatus.SetMaxResults(1);

            // SetMaxResults(1) makes UniqueResult safe against several status rows; it returns
            // null when the table is empty.
            ReplicacaoStatus repStatus = criteriaReplicacaoStatus.UniqueResult<ReplicacaoStatus>();

            // Any one of three signs counts as an empty database: no ReplicacaoStatus row, a row
            // with Status "2", or no users at all; in each case the load must run before anyone
            // can log in.
            if (repStatus == null || repStatus.Status == "2" || !Business.Usuario.ExistemUsuarios())
			{
                // When the Replicador could not initialise, the load cannot run and the user only
                // gets the error with MensagemReplicador appended.
                if (Replicador.Inicializado)
                {
                    // Answering No returns false, which closes the login dialog, since the message
                    // says work cannot go on without the load.
                    if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("ATENÇÃO!!! O banco de dados aparentemente está vazio.\r\n\r\nDeseja realizar uma carga de dados a partir do " + Util.RetaguardaNome + " agora?\r\nSem essa carga, não é possível continuar.", TiposMensagem.Erro))
                    {
                        AguardarProgresso.Exibir(this, "Carregando dados");

                        if (!associouTratamentoEventoProgressoReplicacao)
                        {
                            Replicador.ProgressoReplicacaoInicial += PDV.Replicador_ProgressoReplicacaoInicial;
                            associouTratamentoEventoProgressoReplicacao = true;
                        }

                        // ProcessandoReplicacaoInicial is true only for the duration of the load
                        // call and is set back to false right after it returns.
                        Replicador.ProcessandoReplicacaoInicial = true;
                        bool resultado = Replicador.ReplicarCargaInicialCaixa(Sistema.Sessao);
                        Replicador.ProcessandoReplicacaoInicial = false;

                        // On failure the progress window is hidden first so the message box is
                        // visible; the Replicador's own message, when present, replaces the
                        // generic one.
                        if (!resultado)
                        {
                            AguardarProgresso.Ocultar();

                            if (Replicador.MensagemReplicador.IsNullOrTrimEmpty())
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO!!! Ocorreram erros durante a carga de dados.\r\n\r\nVerifique o log de erros e resolva o problema antes de continuar.", TiposMensagem.Erro);
                            else
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(Replicador.MensagemReplicador, TiposMensagem.Aviso);
                            return false;
                        }

                        // Reported to the caller, which passes it to
                        // VerificarTarefasReplicacaoAvulsas so the later replication check knows a
                        // full load just ran.
                        fezReplicacaoInicialCompleta = true;
                        AguardarProgresso.Ocultar();
                    }
                    else
                        return false;
                }
                else
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("ATENÇÃO!!! O banco de dados aparentemente está vazio e não é possível realizar uma carga de dados devido a um problema de acesso ao banco de dados do {0}.\r\nVerifique se o {0} está instalado e se o local de seu banco de dados está configurado corretamente no aplicativo ConfigCFWin.exe.\r\n\r\n{1}", Util.RetaguardaNome, Replicador.MensagemReplicador), TiposMensagem.Erro);
                    return false;
                }
			}
			else
			{
				// For a database that already has data, profiles and permissions are refreshed
				// instead, under a status message that is hidden again afterwards.
				CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Atualizando parâmetros");
                Perfil.AtualizarPerfis();
                Seguranca.AtualizarPermissoes();
				CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
			}

            return true;
		}

        /// <summary>
        /// Realiza mais algumas verificações necessárias antes de proceder com o login, além dos dados informados pelo usuário
        /// </summary>
        /// <returns>True se a validação ocorreu sem problemas e é possível continuar com o processo de login ou False caso encontre
        /// alguma situação problemática</returns>
        private bool validarLogin()
        {
            // Test builds and production builds each have their own expiry check; either failing
            // stops the login with a warning.
            if (Sistema.ModoDesenvolvimento)
            {
                if (!Sistema.VerificarDataValidadeExecutavelVersaoTestes())
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Esta versão de testes está expirada.", TiposMensagem.Advertencia);

                    return false;
                }
            }
            else
            {
                if (!Sistema.VerificarDataValidadeExecutavelVersaoProducao())
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Esta versão está expirada. Entre em contato com o suporte técnico e solicite a atualização.", TiposMensagem.Advertencia);

                    return false;
                }
            }

            // Compares dates only: an executable generated on day 10 rejects a computer clock set
            // to day 9 at any hour, while day 10 passes.
            if (DateTime.Today < Sistema.DataHoraGeracaoExecutavel.Date)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A data do computador não pode ser menor que a data de geração do executável. Acerte a data e tente novamente.", TiposMensagem.Advertencia);

                return false;
            }

            // The licence check shows any message itself; this method just stops.
            if (!LicenseServer.ValidarLicencaPorReguaCobranca())
                return false;

            Business.PostosHub.PostosHub.ObterCredenciaisApi();

            // Ensures the forced renewal screen opens at most once per OK click; a certificate
            // that still has errors after renewal can still raise the question again.
            bool ja_executou = false;
            while (true)
            {
                // Reloaded on every pass, so after a successful Liberacao dialog the loop checks
                // the renewed certificate.
                Sistema.Registro.CarregarDadosCertificado(Registro.ObterRegistroBancoDados());

                // && binds before ||, so this reads (error that is neither post-dated nor
                // pre-dated) OR (renewal requested and not yet shown); post-dated and pre-dated
                // certificates fall through to TratarValidacaoDatasCertificado at 270 instead.
                if (Sistema.Registro.ContemErro && Sistema.Registro.Situacao != SituacaoRegistro.CertificadoPosDatado
                                                && Sistema.Registro.Situacao != SituacaoRegistro.CertificadoPreDatado
                                                || (telaLogin.ExibirRenovacao && !ja_executou))
                {
                    Sistema.RenovaLicenca = true;

                    // A real error switches off silent renewal, so the user is asked Yes/No;
                    // without an error but with ExibirRenovacao true, Liberacao opens without
                    // asking.
                    if (Sistema.Registro.ContemErro)
                        telaLogin.ExibirRenovacao = false;

                    if (telaLogin.ExibirRenovacao || CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao($"Certificado de serviços inválido.\r\nSituação do certificado: {Sistema.Registro.MensagemSituacao} ({Convert.ToInt32(Sistema.Registro.Situacao)}).\r\n\r\nDeseja atualizar os serviços?", TiposMensagem.Confirmacao))
                    {
                        ja_executou = true;
                        // The first argument is true when the registry already has a PDV serial
                        // number.
                        var loader = new Liberacao(!Sistema.Registro.NumeroSerieRegistroPdv.IsNullOrTrimEmpty(),Sistema.Sessao);
                        loader.Owner = UIFunctions.ObterJanelaAtiva();

                        // Only a true result retries the loop; cancelling or closing the dialog
                        // falls to 264, clears RenovaLicenca and stops the login.
                        if (loader.ShowDialog() == true)
                        {
                            continue;
                        }
                    }

                    Sistema.RenovaLicenca = false;
                    return false;
                }

                // Reached only for a certificate without blocking errors; each later check ends
                // the login with false on failure.
                if (!Business.PDV.ValidarDataExpiracaoExecutavel(0))
                    return false;
                if (!PDV.TratarValidacaoDatasCertificado(true))
                    return false;
                break;
            }

		    return true;
		}

        #endregion

        #region Manipuladores de eventos privados

		private void telaLogin_OKClick(object sender, RoutedEventArgs e)
		{
            // Empty fields are only required outside renewal mode. The user check ignores
            // whitespace, but the password must be exactly empty to be rejected, so a password of
            // spaces goes on to the database check.
            if (telaLogin.Usuario.IsNullOrTrimEmpty() && !telaLogin.ExibirRenovacao)
			{
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Digite um nome de usuário", TiposMensagem.Aviso);
				FocusHelper.Focus(telaLogin.TextUsuario);
			}
			else if (string.Empty.Equals(telaLogin.Senha) && !telaLogin.ExibirRenovacao)
			{
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Digite a senha do usuário", TiposMensagem.Aviso);
				FocusHelper.Focus(telaLogin.PasswordSenha);
			}
			else
			{
			    bool fezReplicacaoInicialCompleta = false;

				// Disabling and hiding the window during the checks keeps further clicks out while
				// dialogs from the checks appear; each early exit sets IsEnabled back to true.
				this.IsEnabled = false;
				this.Opacity = 0.0;

				UIFunctions.ForcarAtualizacaoTela(this);

                // Setting DialogResult closes the modal window, so any failed pre-check ends the
                // login rather than allowing another attempt.
                if (!validarLogin())
                {
					this.DialogResult = false;
                    IsEnabled = true;
                    return;
                }

                // Se o banco de dados for uma versão antiga do Firebird, a conversão não tem como atualizar esses registros e eles podem estar
                // com id nulo, o que causa problemas na replicação
                Business.PDV.TratarMigracaoIDsInformacoesSistema();

			    // When another station is updating the PAF-ECF hash totals, this one stops instead
			    // of running TratarPreenchimentoHashCodesTotaisTabelasPAFECF at the same time.
			    if (Fiscal.VerificarOutraEstacaoProcessandoAtualizacaoHashCodesTotaisTabelasPAFECF())
			    {
					this.DialogResult = false;
                    IsEnabled = true;
                    return;
			    }
                Fiscal.TratarPreenchimentoHashCodesTotaisTabelasPAFECF();

                // Runs before the user lookup because on an empty database the users themselves
                // arrive with the initial load.
                if (!verificarCargaInicial(out fezReplicacaoInicialCompleta))
                {
					this.DialogResult = false;
                    IsEnabled = true;
                    return;
                }

                // Lê as informações do Banco de Dados e apresenta uma mensagem de validar o login
				ICriteria criteriaUsuario = Sistema.Sessao.CreateCriteria<Data.Usuario>();
				// Exact match on the Login column; SetMaxResults(1) keeps UniqueResult from
				// failing if several rows match.
				criteriaUsuario.Add(Restrictions.Eq("Login", telaLogin.Usuario));
				criteriaUsuario.SetMaxResults(1);

				Data.Usuario usuarioSelecionado = criteriaUsuario.UniqueResult<Data.Usuario>();
                // The typed password is encrypted the same way as stored ones, so stored and typed
                // values are compared in encrypted form.
                string senhaCriptografada = Sistema.CriptografarSenha(telaLogin.Senha);

                // An unknown user and a wrong password give the same message.
                if (usuarioSelecionado == null || usuarioSelecionado.Senha != senhaCriptografada)
				{
				    AguardarProgresso.Ocultar();
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Usuário e/ou senha inválido(s).", TiposMensagem.Erro);
					FocusHelper.Focus(telaLogin.TextUsuario);

					// Example: misses one and two only show the error and re-enable the window;
					// the third also shows the closing message and sets DialogResult false.
					tentativas++;
					if (tentativas == 3)
					{
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Fechando o sistema após 3 tentativas", TiposMensagem.Erro);

						this.DialogResult = false;
					}
					IsEnabled = true;
					this.Opacity = 1.0;
				}
				else
				{
					// A required password change must succeed before login continues; cancelling
					// it closes the login with false.
					if (usuarioSelecionado.ExigirAlteracaoSenha)
					{
                        AlteracaoSenha frmAlteracaoSenha = new AlteracaoSenha("Por favor, altere a senha do usuário " + usuarioSelecionado.Login);
						frmAlteracaoSenha.ShowActivated = true;
						frmAlteracaoSenha.Topmost = true;
						frmAlteracaoSenha.Owner = this;
						if (frmAlteracaoSenha.ShowDialog() == false)
						{
							this.DialogResult = false;

                            IsEnabled = true;

							return;
						}

						// The new password is stored encrypted and the flag cleared, so the change
						// is asked only once.
						usuarioSelecionado.Senha = Sistema.CriptografarSenha(frmAlteracaoSenha.NovaSenha);
						usuarioSelecionado.ExigirAlteracaoSenha = false;
						DAO.Salvar(usuarioSelecionado);
					}

					// The user is registered before the terminal checks; a terminal failure below
					// still closes the dialog with false.
					Sistema.RegistrarUsuarioAtual(usuarioSelecionado);

                    IsEnabled = true;

                    Sistema.ModoSeguranca = telaLogin.ModoSeguranca;

                    // Verifica se está com a versão para pré-venda
                    if (CacheDados.ExecutandoAplicativoPDA)
                    {
                        // Recupera o PDA
                        PDA pda = Business.PreConta.RecuperarPDAPorId((int)Sistema.NumeroTerminal);

                        // A missing or inactive PDA gets one chance: when the replication status
                        // is "0", Coberturas and PDAs are replicated and the PDA is read again
                        // before giving up.
                        if (pda == null || !pda.Ativo)
                        {
                            if (Replicacao.ConsultarSituacaoAtual().Status == "0")
                            {
                                // c is the counter passed by reference through both replication
                                // calls.
                                int c = 0; Replicador.IniciarRegistroConexaoAtual(Sistema.Sessao, Sistema.Conexao);
                                Replicador.ReplicarTabelaPFWin("Coberturas", "COBERTURA", ref c, false);
                                Replicador.ReplicarTabelaPFWin("PDAs", "PDA", ref c, false);

                                pda = Business.PreConta.RecuperarPDAPorId((int)Sistema.NumeroTerminal);
                            }

                            if (pda == null || !pda.Ativo)
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("ATENÇÃO: O número do terminal de PDA configurado ({0}) não está cadastrado ou está inativo.\r\nCorrija o número do terminal no aplicativo de configuração do " + Util.ModuloName + " ou cadastre/ative esse terminal no " + Util.RetaguardaNome + ".", Sistema.NumeroTerminal), TiposMensagem.Advertencia);

                                this.DialogResult = false;
                                return;
                            }
                        }

                        // A PDA without a cobertura, or one with Id 0, cannot operate and ends the
                        // login.
                        if (pda.Cobertura == null || pda.Cobertura.Id == 0)
                        { CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("ATENÇÃO: É necessário vincular este PDA a uma cobertura.\r\nPor favor, preencha essa informação no cadastro de PDAs do " + Util.RetaguardaNome + ".", (object)null), TiposMensagem.Advertencia);

                            this.DialogResult = false;
                            return;
                        }

                        Sistema.RegistrarPDA(pda);
                    }
                    else
                    {
                    // Recupera o PDV
                    Data.PDV pdv = Business.PDV.RecuperarPorId((int)Sistema.NumeroTerminal);

                    // Same recovery as for the PDA: with replication status "0", Coberturas and
                    // PDVs are replicated and the terminal read again.
                    if (pdv == null || !pdv.Ativo)
                    {
                            if (Replicacao.ConsultarSituacaoAtual().Status == "0")
                            {
                                int c = 0; Replicador.IniciarRegistroConexaoAtual(Sistema.Sessao, Sistema.Conexao);
                                Replicador.ReplicarTabelaPFWin("Coberturas", "COBERTURA", ref c, false);
                                Replicador.ReplicarTabelaPFWin("PDVs", "PDV", ref c, false);

                        pdv = Business.PDV.RecuperarPorId((int)Sistema.NumeroTerminal);
                            }
                        }

                        if (pdv == null || !pdv.Ativo)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("ATENÇÃO: O número do terminal de PDV configurado ({0}) não está cadastrado ou está inativo.\r\nCorrija o número do terminal no aplicativo de configuração do " + Util.ModuloName + " ou cadastre/ative esse terminal no " + Util.RetaguardaNome + ".", Sistema.NumeroTerminal), TiposMensagem.Advertencia);

							this.DialogResult = false;
							return;
						}

                        // A cobertura with Id 0 counts as missing, just like null.
                        if (pdv.Cobertura == null || pdv.Cobertura.Id == 0)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("ATENÇÃO: É necessário vincular este terminal de PDV a uma cobertura.\r\nPor favor, preencha essa informação no cadastro de PDVs do " + Util.RetaguardaNome + ".", (object)null), TiposMensagem.Advertencia);

                            this.DialogResult = false;
                            return;
                        }

                    Sistema.RegistrarPDV(pdv);
                    
                    // Example: a last sale on day 12 with the computer clock on day 11 blocks the
                    // login, so new sales cannot be dated before earlier ones.
                    if (pdv.DataHoraUltimaVenda.Date > DateTime.Today)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Existe uma inconsistência de datas. Já foram realizadas vendas com data superior à data atual do computador. Acerte a data e tente novamente.", TiposMensagem.Advertencia);

                        this.DialogResult = false;
                        return;
                    }
					}

                // The NFC-e series control is checked only on stations allowed to issue NFC-e.
                if (Fiscal.VerificarPermissaoGeracaoDocumentoFiscal(TiposDocumentoFiscal.NFCe))
                    Business.NFCe.VerificarControleSeriesNFCe();

			        // Na hora do login, sempre recarrega a memória de perfis, evitando ir ao banco de dados.
			        // Durante o uso do aplicativo, os perfis podem ser alterados (ex: mudança de preço, por isso a necessidade de recarregar
			        // os valores em memória, por si só, a memória de perfis já evita ir várias vezes ao banco de dados)
                    Perfil.RecarregarConteudoPerfisMemoria();

                    // Atualiza informações dos níveis da tabela Combustivel e Tipo_Combustivel caso necessite baseado na nova flag PFCBI-Medições de tanques
                    Business.Combustivel.AcertarConfiguracaoPFCBIMedicaoTanques();

                    // Registra o número de casas decimais de mostragem de quantidade de combustível nas configurações de controle de acesso restrita
                    Business.Combustivel.RegistrarNumeroCasasDecimaisCombustivelAdmRestrita();

                    // Valida se a rejeição de documento fiscal está ativa. Somente nesse caso processa a consulta e atualiza o cache.
                    CacheDados.ObrigarNFeClientePJ = Business.DocumentoFiscal.verificarAtivacaoProibicaoNFCECNPJ();

                    // Valida se a rejeição de documento fiscal está ativa. Somente nesse caso processa a consulta e atualiza o cache.
                    CacheDados.BloquearNFeAcobertamento = Business.DocumentoFiscal.verificarAtivacaoBloqueioNFAcobertamento();

                    // Obrigar o destaque do CBS/IBS na NFC-e
                    if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.DESTACA_CBSIBS_NFCE) == "n" && Business.DocumentoFiscal.verificaAtivacaoObrigacaoDestaqueCBSIBSNFCe())
                    {
                        // Writes "S" for this terminal only when the profile currently reads "n"
                        // and the CBS/IBS highlight is mandatory, so an existing setting of "S" is
                        // left alone.
                        PerfilGenerico perfilGenericoDestaqueCBSIBSNFCe = Perfil.ObterPerfilGenerico(PerfisLogicos.DESTACA_CBSIBS_NFCE, (Int32)Sistema.NumeroTerminal);
                        Perfil.GravarPerfilGenericoTerminal(perfilGenericoDestaqueCBSIBSNFCe, "S", (Int32)Sistema.NumeroTerminal);
                    }

					// Verifica se existe alguma replicação pendente
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Verificando replicações pendentes");

                // The handler is attached here only when verificarCargaInicial did not already
                // attach it, and this local reference lets exactly that attachment be removed at
                // 504.
                EventHandler<System.ComponentModel.ProgressChangedEventArgs> delegateProgressoReplicacaoVerificar = null;
                if (!associouTratamentoEventoProgressoReplicacao)
                {
                    delegateProgressoReplicacaoVerificar = PDV.Replicador_ProgressoReplicacaoInicial;
                    Replicador.ProgressoReplicacaoInicial += delegateProgressoReplicacaoVerificar;
                    associouTratamentoEventoProgressoReplicacao = true;
                }

                // fezReplicacaoInicialCompleta from verificarCargaInicial is passed on here.
                Replicador.VerificarTarefasReplicacaoAvulsas(Sistema.Sessao, Sistema.Conexao, fezReplicacaoInicialCompleta);

                // Após efetuar a replicação inicial de dados, podem ter vindo preços e/ou limites de crédito diferentes dos valores presentes no BD local, por isso chama o recálculo da posição de crédito aqui
                Business.Cliente.RecalcularPosicaoCreditoTodosClientes();

                // The status message is hidden before the handler is removed; a handler attached
                // by verificarCargaInicial stays attached.
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                if (delegateProgressoReplicacaoVerificar != null)
                    Replicador.ProgressoReplicacaoInicial -= delegateProgressoReplicacaoVerificar;

					// The computer is identified by the disk serial after SubstringEx(20); the
					// same expression is used at 519, so the stored value always matches the
					// lookup.
					ICriteria criteriaComputador = Sistema.Sessao.CreateCriteria(typeof(Computador));
                    criteriaComputador.Add(Restrictions.Eq("SerialHD", Sistema.NumeroSerieHD.SubstringEx(20)));

					// Only the first match is used when several rows share the serial.
					IList<Computador> listaComputadores = (IList<Computador>)criteriaComputador.List<Computador>();
					Computador computadorCadastrado = null;

					if (listaComputadores.Count == 0)
					{
						// Clear evicts every entity the session is tracking, so the commit at 531
						// flushes only the new Computador.
						Sistema.Sessao.Clear();

						var transacao = Sistema.Sessao.BeginTransaction();

						computadorCadastrado = new Computador() { SerialHD = Sistema.NumeroSerieHD.SubstringEx(20) };

                        // Tanto o pdv quanto o pda têm as mesmas informações básicas (o que é guardado na tabela Computador), por isso não há
                        // problemas em criar a instância do objeto sem se importar com as informações do objeto real, porque os assessors
                        // do cache de dados vão sempre buscar no bd o objeto atual
                        if (CacheDados.ExecutandoAplicativoPDA)
						    computadorCadastrado.PDA = new PDA() { Id = (int)Sistema.NumeroTerminal };
                        else
						    computadorCadastrado.PDV = new Data.PDV() { Id = (int)Sistema.NumeroTerminal };

						// The PDV or PDA set above carries only the terminal Id, so saving links
						// the Computador to the existing terminal row by key.
						Sistema.Sessao.Save(computadorCadastrado);

						transacao.Commit();
					}
					else
					{
						computadorCadastrado = DAO.UnproxyTree<Computador>(listaComputadores[0]);
					}

					// Saved only on full success; prepararTelaLogin reads it back to pre-fill the
					// user field next time.
					Configuracao.GravarUltimoUsuario(telaLogin.Usuario);

					Sistema.RegistrarComputadorAtual(computadorCadastrado);

					// The only place that closes the dialog with true; every other exit gives
					// false.
					this.DialogResult = true;
				}
			}
		}

		private void telaLogin_CancelarClick(object sender, RoutedEventArgs e)
		{
			// Cancel closes with false; nothing was registered by this point unless a previous OK
			// got that far.
			this.DialogResult = false;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// Verifica se foram passados parâmetros na inicialização, devido às configurações que podem
			// ocorrer sem a necessidade de login (log, etc)
			string[] args = Environment.GetCommandLineArgs();
			// Index 0 of GetCommandLineArgs is the executable path, so Count > 1 means at least
			// one real argument was passed.
			if (args != null && args.Count() > 1)
			{
				bool menu = false;

				foreach (string arg in args)
				{
					// Trims, lowercases and strips slashes, so "/menu", "\\MENU" and " Menu " all
					// match.
					if (arg.Trim().ToLower().Replace("/", "").Replace("\\", "") == "menu")
					{
						menu = true;
						break;
					}
				}

				if (menu)
					telaLogin.DesmarcarSugestaoEntradaDiretaPDV();
			}
		}

		private void title_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// DragMove lets the borderless window be moved by the mouse; it must be called while
			// the left button is down, which this MouseLeftButtonDown handler guarantees.
			DragMove();
		}

		private void Window_Activated(object sender, EventArgs e)
		{
			// The flag is cleared before start-up runs, so a failing start-up is not retried on
			// the next activation.
			if (primeiraAtivacaoTela)
			{
				primeiraAtivacaoTela = false;

				// A failed start-up closes the dialog at once; inicializarSistema has already
				// shown any message.
				if (!inicializarSistema())
				{
					this.DialogResult = false;
					return;
				}

				// Depois de retornado da inicialização do sistema, ajustar os campos de nome de usuário e senha na tela de login
				telaLogin.PrepararTela();

				FocusHelper.Focus(this);
				Focus();
				Activate();

				// The cursor goes to the user box when it is empty, otherwise straight to the
				// password of the remembered user.
				if (telaLogin.TextUsuario.Text.IsNullOrTrimEmpty())
					FocusHelper.Focus(telaLogin.TextUsuario);
				else
					FocusHelper.Focus(telaLogin.PasswordSenha);

				UIFunctions.BringToFront(this);
			}
		}

		private void Window_Deactivated(object sender, EventArgs e)
		{
		}

		private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
		{
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, which
            // is why F1 is read from SystemKey together with the Alt modifier check.
            if (Sistema.VersaoClientePadraoNacional && e.SystemKey == Key.F1 && e.KeyboardDevice.Modifiers == ModifierKeys.Alt)
            {
                bool continuar = true;

                //Caso ainda não tenha se conectado ao BD então já executa as rotinas de conexão para poder acessar alguns dados que são necessários para
                //o funcionamento da Menu Fiscal e também são usados na tela de login.
                if (!iniciouConexaoBD)
                {
                    // The fiscal menu can open before login, so this path builds its own session
                    // from the basic configuration instead of the connection chosen on the screen.
                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Conectando ao banco de dados");

                    ConexaoBancoDados conexaoBD = new ConexaoBancoDados();
                    short numeroPDVouPDAPadrao = 0, numeroCaixaPDVPadrao = 0;
                    int numeroEstacao = 0;
                    bool reutilizarEstacao = false, fecharMultipleCaixas = false, bloquearSangriaNaoZerado = false, corrigirVendasGeradas = false;

                    Configuracao.ObterConfiguracoesBasicasRenlaZa(out numeroCaixaPDVPadrao, out numeroPDVouPDAPadrao,
                        out numeroEstacao, out conexaoBD, out reutilizarEstacao, out fecharMultipleCaixas, out bloquearSangriaNaoZerado, out corrigirVendasGeradas);

                    Sistema.ConfigurarSessao(conexaoBD);

                    // The default terminal number from the configuration is used; a missing PDV is
                    // simply not registered.
                    Data.PDV pdv = Business.PDV.RecuperarPorId(numeroPDVouPDAPadrao);
                    if (pdv != null)
                        Sistema.RegistrarPDV(pdv);
                    Sistema.UltimoCaixa = Business.Caixa.RecuperarUltimoCaixa(numeroPDVouPDAPadrao, false);
                    Sistema.Registro.CarregarDadosCertificado(Registro.ObterRegistroBancoDados());
                    Sistema.ObterDadosEmpresa((Int32)Sistema.Registro.IdEmpresa);

                    Perfil.RecarregarConteudoPerfisMemoria();

                    // If another station is updating the hash totals, the menu is not opened and
                    // iniciouConexaoBD stays false, so the next Alt+F1 tries the whole connection
                    // again.
                    if (Fiscal.VerificarOutraEstacaoProcessandoAtualizacaoHashCodesTotaisTabelasPAFECF())
                    {
                        continuar = false;

                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    }
                    else
                    {
                        Fiscal.TratarPreenchimentoHashCodesTotaisTabelasPAFECF();
                        Sistema.ExistemFichasCadastradas = Business.FichaPreConta.VerificarExistenciaFichasCadastradas();
                        Business.Sistema.VerificarAtivacaoAutomacaoBombas();

                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                        iniciouConexaoBD = true;
                    }
                }

                if (continuar)
                {
                    // ForcarLazyLoad is true only while the fiscal menu dialog is open and is
                    // cleared when it closes.
                    CacheDados.ForcarLazyLoad = true;

                    MenuFiscal MenuFiscalJanela = new MenuFiscal();
                    MenuFiscalJanela.Owner     = UIFunctions.ObterJanelaAtiva();
                    MenuFiscalJanela.Topmost   = true;
                    MenuFiscalJanela.ShowDialog();

                    CacheDados.ForcarLazyLoad = false;
                }
            }

            // Every key, including Alt+F1 after the menu closes, is still passed on to the
            // TelaLogin control.
            telaLogin.TratarTeclaPressionada(e);
		}

        #endregion

        #region Métodos privados

		private bool inicializarSistema()
		{
            SplashScreen.Exibir();

		    bool abortarInicializacao;
		    // abortarInicializacao set means any message was already handled, so the error paths
		    // below stay silent.
		    bool inicializouSistemaSemErros = Sistema.Inicializar(infoApp, out abortarInicializacao);
		    if (!inicializouSistemaSemErros)
			{
                SplashScreen.Ocultar();
                if (!abortarInicializacao)
				{
					// The relative path is resolved against the current working directory; a
					// missing file gets the message asking to run the configuration tool instead
					// of the generic error.
					if (File.Exists(@"..\Config\cfwin.ini"))
					{
						if (Sistema.UltimaMensagemErro.IsNullOrTrimEmpty())
							CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Ocorreu um erro inesperado ao tentar inicializar o sistema.", TiposMensagem.Advertencia);
						else
							CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(Sistema.UltimaMensagemErro, TiposMensagem.Advertencia);
					}
					else
						CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível encontrar os parâmetros de configuração. Execute o aplicativo de configuração para criá-los.", TiposMensagem.Aviso);
				}

				return false;
			}

            // Verifica a criação da pasta de log
            if (!Directory.Exists(Configuracao.LogPath))
                Directory.CreateDirectory(Configuracao.LogPath);

            if (!Directory.Exists(Util.PastaArquivosFiscais))
                Directory.CreateDirectory(Util.PastaArquivosFiscais);

            // O login é executado antes do controle caixa, assim as tabelas de tributação e configurações fiscais serão atualizadas antes
            // que o PDV inicie a operação (abrindo o Controle Caixa). Log.Net já foi inicializado em Sistema.Inicializar
            Replicador.Inicializar(true, null);

            prepararTelaLogin();

            // The splash stays visible through the connection tests in prepararTelaLogin and is
            // hidden only after they pass.
            SplashScreen.Ocultar();

            return true;
		}

        #endregion
    }
}
