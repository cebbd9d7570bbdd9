/*
 * Handles keyboard input, window closing and licence-date checks for the cashier window. Each key
 * press first goes through the peripheral-wait cancel check, then through a flag on TelaPDV that
 * blocks further keys while a transaction is waiting for input. Closing is cancelled unless a
 * shutdown was requested, and permitirSaidaSistema decides from the sale, AfericaoAtual and panel
 * states whether leaving is allowed. TratarValidacaoDatasCertificado runs validarDatasCertificado
 * at most once every two hours. It turns that result and the support-hours flag into allow or
 * block, showing prompts and the renewal dialog along the way.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using System.ComponentModel;
using Path = System.IO.Path;
using System.Windows.Controls;
using System.IO;
using System.Data.OleDb;
using NegocioPDV = Melnorel.RenlaZa.Business.PDV;
using Funcionario = Melnorel.RenlaZa.Data.Funcionario;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interação lógica para PDV.xam 
    /// </summary>
    public partial class PDV : BaseWindow
    {

        #region Eventos

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // A key that cancels a wait on a peripheral is consumed here, before the reentrancy
            // flag is looked at, so the cancel still works while other keys are being ignored.
            if ( verificarComandoCancelarEsperaPeriferico( null, e ) )
                return;

            // The flag is set while an earlier key is still being handled, so a key pressed
            // meanwhile is dropped rather than handled twice.
            if ( TelaPDV.DesconsiderarTeclaPressionada )
                return;

            TelaPDV.DesconsiderarTeclaPressionada = true;

            // e is passed by ref, so the handler may replace or mark the event args that WPF sees
            // after this method returns.
            tratarTeclaPressionada( sender, ref e );
            
            // The flag is cleared only when no in-transaction input is pending, or when that wait
            // is meant to go on accepting keys. Otherwise keys stay ignored for as long as the
            // flag remains set.
            if ( ! TelaPDV.AguardandoEntradaDadoDuranteTransacao || TelaPDV.ContinuarAguardandoEntradaDadoDuranteTransacao )
                TelaPDV.DesconsiderarTeclaPressionada = false;
        }

        #endregion 'Eventos

        #region Métodos

        private void solicitarIdentificacaoAtendente()
        {
            RetornoComunicacaoUsuario trc = CacheDados.ComunicacaoUsuario.SolicitarIdentificacaoFuncionario("atendente");
            // The attendant is applied only on an Ok reply. The 'as' cast gives null if Conteudo
            // is not a Funcionario.
            if ( trc.Resultado == TiposRetornoComunicacaoUsuario.OK )
                concluirSelecaoAtendente( trc.Conteudo as Funcionario );
        }

        private bool permitirSaidaSistema()
        {

	        // The checks run in order and the first match wins. An open sale always blocks exit,
	        // even before the PDA exception on the next branch is tested.
	        if ( NegocioPDV.VendaAtual.Iniciada )
				return false;
            else if ( CacheDados.ExecutandoAplicativoPDA && TelaPDV.Situacao == SituacoesTelaPDV.PDA
                      && TelaPDV.PainelPreConta.PermitirSairSistema() )
                return true;
            else if ( NegocioPDV.AfericaoAtual != null && NegocioPDV.AfericaoAtual.Iniciada )
                return false;
            else if ( TelaPDV.Situacao == SituacoesTelaPDV.Afericao )
                return false;
            else if ( solicitarCliente && ! TelaPDV.PainelClienteConveniadoVeiculo.IsVisible )
                return false;
            else if ( ! solicitarCliente && ! TelaPDV.PainelVenda.IsVisible )
                return false;
            else if ( NegocioPDV.DadosProximoItemVenda.Atendente != null || NegocioPDV.VendaAtual.Cliente != null
                 || ! TelaPDV.PainelClienteConveniadoVeiculo.PermitirSairSistema() || ! TelaPDV.PainelVenda.PermitirSairSistema()
                 || NegocioPDV.VendaAtual.ClientePrecoEspecial != null )
                return false;

            return true;
        }

        /// <summary>
        /// Returns true when use may go on. When the check is skipped by the two-hour throttle, it
        /// returns true without looking at the dates.
        /// </summary>
        public static bool TratarValidacaoDatasCertificado( bool forcarValidacao )
		{            
            bool retorno = true;

			Util.GerarLog( TiposLog.Geral, "Validação datas certificado" );
			Util.GerarLog( TiposLog.Geral, "Data hora atual: " + DateTime.Now.ToString( "dd/MM/yyyy HH:mm:ss" ) );
			Util.GerarLog( TiposLog.Geral, "Data hora última validação datas: " + Sistema.DataHoraUltimaValidacaoDatasCertificado.ToString( "dd/MM/yyyy HH:mm:ss" ) );

            // Throttle example: last check at 10:00 and a call at 11:30 gives 1.5 hours, so the
            // check is skipped. A call at 12:00 gives 2.0 and the check runs. MinValue means no
            // check has run yet, and forcarValidacao bypasses the throttle.
            if ( forcarValidacao || Sistema.DataHoraUltimaValidacaoDatasCertificado == DateTime.MinValue || DateTime.Now.Subtract( Sistema.DataHoraUltimaValidacaoDatasCertificado ).TotalHours >= 2 )
            {
                bool horarioComercialSuporte = Sistema.VerificarHorarioComercialSuporte();
				Util.GerarLog( TiposLog.Geral, "Horario comercial suporte: " + horarioComercialSuporte.ToString() );

                int diasPassadosAposExpiracao;
                // Prompts and the renewal dialog are offered only in support hours. Outside them
                // the dates are checked silently.
                retorno = validarDatasCertificado( horarioComercialSuporte, out diasPassadosAposExpiracao );               

                // Within support hours the result stands as returned. Outside them, 1 to 5 days
                // overdue is still allowed; anything else, including 0 days with a false result,
                // gets the expired message and stays false.
                if ( ! retorno && ! horarioComercialSuporte )
                {
                    if ( diasPassadosAposExpiracao > 0 && diasPassadosAposExpiracao <= 5 )
                        retorno = true;
                    else
                    {
					    string tituloMensagem = "A licença de uso dos serviços está vencida. Entre em contato com a Beltaro ou faça a renovação via Internet.";
					    Util.GerarLog( TiposLog.Geral, "Apresentou msg: " + tituloMensagem );

                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK( tituloMensagem, TiposMensagem.Atencao );
                    }
                }

				// The timestamp is updated whether or not validation passed, so a failure is not
				// checked again until two hours later unless forced.
				Sistema.DataHoraUltimaValidacaoDatasCertificado = DateTime.Now;
            }

            return retorno;
		}

		/// <summary>
		/// Checks the rental release date first and the certificate date second, then warns when
		/// the earlier of the two is close. The out value ends up holding the certificate's overdue
		/// days, unless the method returns early after the user declines renewal on the rental
		/// prompt.
		/// </summary>
		private static bool validarDatasCertificado( bool sugerirRenovacaoLicenca, out int diasPassadosAposExpiracao )
		{
			const TiposMensagem iconeMensagem = TiposMensagem.Pergunta;

			diasPassadosAposExpiracao = 0;
			bool forcarRenovacao = false;

			DateTime dataDiaExpiracaoCertificado = Sistema.ObterDataExpiracaoCertificado( Sistema.Registro.DataGeracaoCertificado );
			DateTime dataDiaLiberacaoAluguel;

			// Se for PDA, deixo utilizar mais 30 dias a partir da data de expiração
			if ( CacheDados.ExecutandoAplicativoPDA )
				dataDiaLiberacaoAluguel = Sistema.ObterDiaUtil( Sistema.Registro.DataExpiracaoAluguel.AddDays( 30 ) );
			else
                dataDiaLiberacaoAluguel = Sistema.ObterDiaUtil( Sistema.Registro.DataExpiracaoAluguel );

			Util.GerarLog( TiposLog.Geral, string.Format( "Validando datas de vencimento do certificado: Geração: {0:dd/MM/yyyy} (Data considerada: {1:dd/MM/yyyy}) - Expiração: {2:dd/MM/yyyy}  (Data considerada: {3:dd/MM/yyyy})" , Sistema.Registro.DataGeracaoCertificado, dataDiaExpiracaoCertificado, Sistema.Registro.DataExpiracaoAluguel, dataDiaLiberacaoAluguel ) );

            // Verificar Licença de Aluguel
            if ( ! dataDiaLiberacaoAluguel.Equals( DateTime.MinValue ) )
            {
                // Days overdue are Today minus the release date, cut to whole days by TruncarValor
                // and the cast. Negative values, meaning not yet due, are clamped to 0.
                diasPassadosAposExpiracao = ( int ) Util.TruncarValor( DateTime.Today.Subtract( dataDiaLiberacaoAluguel ).TotalDays, 0 );
                if ( diasPassadosAposExpiracao < 0 )
                    diasPassadosAposExpiracao = 0;

                if ( diasPassadosAposExpiracao > 0 )
                {
                    // Data de expiração passou 
                    if ( sugerirRenovacaoLicenca )
                    {
						const string mensagemExpirado = "A licença de uso de serviços do sistema está expirada!\r\n\r\nDeseja renovar a licença agora?";

                        Util.GerarLog( TiposLog.Geral, "Apresentou mensagem: "+ mensagemExpirado );
						// Yes marks renewal as forced, which skips the certificate prompt and the
						// warnings and opens the Liberacao dialog at the end. No fails at once.
						if ( CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao( mensagemExpirado, iconeMensagem ) )
                        {
                            forcarRenovacao = true;
                            Util.GerarLog( TiposLog.Geral, "Usuário respondeu SIM" );
                        }
                        else
                        {
                            Util.GerarLog( TiposLog.Geral, "Usuário respondeu NÃO" );
                            return false;
                        }
                    }
                }
            }

			// Verificar Certificado Digital
			diasPassadosAposExpiracao = ( int ) Util.TruncarValor( DateTime.Today.Subtract( dataDiaExpiracaoCertificado.Date ).TotalDays, 0 );
			if ( diasPassadosAposExpiracao < 0 )
				diasPassadosAposExpiracao = 0;

			if ( ! forcarRenovacao && diasPassadosAposExpiracao > 0 )
			{
				// Data de expiração passou 
				if ( sugerirRenovacaoLicenca )
				{
					const string mensagemExpirado = "A licença de uso de serviços do sistema está expirada!\r\n\r\nDeseja renovar a licença agora?";

					Util.GerarLog( TiposLog.Geral, "Apresentou mensagem: "+ mensagemExpirado );
					if ( CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao( mensagemExpirado, TiposMensagem.Atencao ) )
					{
						forcarRenovacao = true;
						Util.GerarLog( TiposLog.Geral, "Usuário respondeu SIM" );
					}
					else
					{
						Util.GerarLog( TiposLog.Geral, "Usuário respondeu NÃO" );
						return false;
					}
				}
			}

			// Define por qual data será verificada a expiração
			DateTime dataFinal = dataDiaExpiracaoCertificado;
			// The earlier of the certificate and rental dates drives the warning. Example:
			// certificate due in 10 days and rental in 2 gives a numDias of 2.
			if ( ! dataDiaLiberacaoAluguel.Equals( DateTime.MinValue ) && dataDiaLiberacaoAluguel < dataDiaExpiracaoCertificado )
				dataFinal = dataDiaLiberacaoAluguel;

			// TimeSpan.Days gives whole days and is negative once dataFinal is past.
			int numDias = dataFinal.Subtract( DateTime.Today ).Days;

			// Se não forçar renovação
			if ( ! forcarRenovacao )
			{
				// Mostrar aviso por X dias antes da expiração
				if ( numDias <= 3 )
				{
					// Avisar se for sugerir renovação em casos normais
					if ( sugerirRenovacaoLicenca )
					{
						// Example: numDias 2 gives "expirar em 2 dias" and numDias 1 gives "1
						// dia". A numDias of 0 switches to the expires-today text on the following
						// lines.
						string mensagemAviso = string.Format( "AVISO! A licença de uso dos serviços irá expirar em {0} dia{1}.\r\n\r\nVocê poderá renovar a licença agora ou será lembrado novamente em breve.\r\n\r\nDeseja renovar agora?", numDias, ( numDias > 1 ? "s" : string.Empty ) );
						if ( numDias == 0 )
							mensagemAviso = "AVISO! A licença de uso de serviços expira hoje.\r\n\r\nFaça a renovação ou perderá o acesso ao sistema!\r\n\r\nDeseja renovar agora?";

                        Util.GerarLog( TiposLog.Geral, "Apresentou mensagem: " + mensagemAviso );
						if ( CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao( mensagemAviso, TiposMensagem.Alerta ) )
						{
							forcarRenovacao = true;
                            Util.GerarLog( TiposLog.Geral, "Usuário respondeu SIM" );
						}
                        else
                        {
                            Util.GerarLog( TiposLog.Geral, "Usuário respondeu NÃO" );
                        }
					}
				}

				// Within 8 days of expiry, with no renewal chosen, an automatic certificate update
				// over the internet is tried. This also happens when no prompt was shown.
				if ( ! forcarRenovacao && numDias <= 8 )
				{
					Util.GerarLog( TiposLog.Geral, string.Format( "Faltam {0} dias para expirar a licença de uso. Vai tentar atualizar certificado via internet automaticamente.", numDias ) );
                    Sistema.AtualizarCertificadoViaInternet();
				}
			}

			if ( forcarRenovacao )
			{
				Liberacao frmLiberacao = new Liberacao(! Util.IsNullOrTrimEmpty( Sistema.Registro.NumeroSerieRegistroPdv ), Sistema.Sessao);
				frmLiberacao.Owner = UIFunctions.ObterJanelaAtiva();
				// With forced renewal, the result is whatever the Liberacao dialog returns. A null
				// DialogResult counts as false.
				return frmLiberacao.ShowDialog().GetValueOrDefault();
			}
			else if ( diasPassadosAposExpiracao > 0 )
				return false;
			else
				return true;
		}

        #endregion 'Métodos

        /// <summary>
        /// Every close attempt, including one from the keyboard or the operating system, is
        /// cancelled until encerramentoSolicitado is set.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Caso tenha solicitado encerramento, permite fechar a janela; Caso contrário, cancela o fechamento da tela toda,
            // pois neste ponto o sistema ainda permite o encerramento através do teclado ou do sistema operacional.
            if ( !encerramentoSolicitado )
                e.Cancel = true;
        }

        private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // The touch-keyboard button tied to the key is released only on these two screens.
            if ( TelaPDV.Situacao == SituacoesTelaPDV.Monitoracao || TelaPDV.Situacao == SituacoesTelaPDV.EsperandoIdentificacao )
            {
                TelaPDV.LiberarBotaoTecladoTouch( e.Key, e.KeyboardDevice.Modifiers );
            }

            TelaPDV.AcertarBotaoCancelar();
        }

        private void BaseWindow_Activated(object sender, EventArgs e)
        {
            TelaPDV.TratarRetornoFoco();
        }

        /// <summary>
        /// Static so it can be wired to replication without a window instance. UserState carries
        /// the table name when it is not null, and the progress bar is updated on every report.
        /// </summary>
        public static void Replicador_ProgressoReplicacaoInicial(object sender, ProgressChangedEventArgs e)
        {
            if ( e.UserState != null )
                AguardarProgresso.AlterarMensagem(string.Format("Importando tabela '{0}'", e.UserState));

            AguardarProgresso.AlterarProgresso( e.ProgressPercentage );
        }

        /// <summary>
        /// Resets the main menu to the logged-in user state, with both extra flags false.
        /// </summary>
        private void acertarMenuOpcoesUsuarioLogado() => TelaPDV.PainelMenuPrincipal.AcertarMenuOpcoes( SituacoesTelaPDV.UsuarioLogado, false, false );
    }
}
