/*
 * Runs the kiosk's full-screen payment flow: startup checks and fiscal device setup, then a
 * polling loop on the card collector, then the screens from pending fuellings to receipt. A
 * one-shot System.Timers.Timer polls the collector on a pool thread. A card with pending fuellings
 * stops the polling, locks the card and opens the tax-ID screen; the payment screen then calls
 * PAAIniciarPagamento, which builds the sale, pays, prints, and keeps or returns the card. Screens
 * are swapped inside three Viewboxes (main area, progress overlay, message overlay), always
 * through the Dispatcher. The constructor routes static events from AguardarProgresso and
 * ComunicacaoUsuario into these overlays, and encerrarPAA unhooks them. InicializaDependencias
 * must succeed before the main menu loads, and it also starts low-priority background threads that
 * loop while their continuar* flags stay true.
 */
namespace Melnorel.RenlaZa.UI
{
    using DAO = Melnorel.RenlaZa.Business.DAO;
    using Melnorel.RenlaZa.Data;
    using Melnorel.RenlaZa.Data.Enum;
    using Melnorel.RenlaZa.Data.Interfaces;
    using Melnorel.RenlaZa.Business;
    using NHibernate;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Timers;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Threading;
    using System.Drawing;
    using static Business.AliquotasImpostoTotal;
using PreConta = Melnorel.RenlaZa.Data.PreConta;
using Caixa = Melnorel.RenlaZa.Data.Caixa;
using Cartao = Melnorel.RenlaZa.Data.Cartao;
using Cheque = Melnorel.RenlaZa.Data.Cheque;
using CondicaoPagamento = Melnorel.RenlaZa.Data.CondicaoPagamento;
using EnvioEmail = Melnorel.RenlaZa.Data.EnvioEmail;
using Funcionario = Melnorel.RenlaZa.Data.Funcionario;
using NFCe = Melnorel.RenlaZa.Data.NFCe;
using NFSe = Melnorel.RenlaZa.Data.NFSe;
using Pagamento = Melnorel.RenlaZa.Data.Pagamento;
using Pessoa = Melnorel.RenlaZa.Data.Pessoa;
using Usuario = Melnorel.RenlaZa.Data.Usuario;

    /// <summary>
    /// Interaction logic for PAA.xaml
    /// </summary>
    public partial class PAA : BaseWindow
    {
        /// <summary>
        /// Valor da venda sem truncar. Usado na seleção de pagamento com nota a prazo
        /// </summary>
        private double valorTotal;
        /// <summary>
        /// These two threads hold the one-shot NFC-e and NFS-e auxiliary setup started by
        /// InicializaDependencias. Each thread runs its setup once, logs, releases its per-thread
        /// connection and ends.
        /// </summary>
        private Thread threadInicializacaoAssincronaControlesAuxiliaresNFCe = null;
        private Thread threadInicializacaoAssincronaControlesAuxiliaresNFSe = null;
        /// <summary>
        /// Carries wallet logo links to the QR payment screens. ApresentarImagemQRBeltaro
        /// subscribes each new QR screen to it, and ApresentarLogotiposWalletsQRBeltaro raises it.
        /// </summary>
        private event EventoApresentarLogotiposWalletsQRBeltaro ApresentarLogotipos;
        private delegate void EventoApresentarLogotiposWalletsQRBeltaro(List<string> logotipos);

        /// <summary>
        /// Set by encerrarPAA. InicializaDependencias checks it right after the ECF verification,
        /// because that verification can start shutdown and still return true.
        /// </summary>
        private bool encerramentoSolicitado = false;
        private bool encerrarAplicacao = false;
        /// <summary>
        /// Failure text left by realizarVerificacaoCompletaECF for InicializaDependencias to show.
        /// It is cleared after display, so a later failure never shows stale text.
        /// </summary>
        private string mensagemFalhaECF = string.Empty;
        /// <summary>
        /// Turned false by each ECF status, authorization, listing, clock or data-read failure
        /// during verification.
        /// </summary>
        private bool ecf_OK = true;
        /// <summary>
        /// Out value from TratarDocumentoAberto. It is passed on to ObterDadosECF, and it also
        /// blocks the sync check when a receipt was left open at startup.
        /// </summary>
        private bool cupomFiscalAbertoECFNaInicializacao = false;
        /// <summary>
        /// Loop-condition flags for the background threads. Each is set true just before its thread
        /// starts, and a false value makes the loop leave at its next check.
        /// </summary>
        private bool continuarThreadTarefasParalelas = false;
        private bool continuarThreadAtualizacaoHashCodes = false;
        private bool continuarThreadConsultaRequisicoesRemotas = false;
        private bool continuarThreadEnvioPontuacoesProgramasFidelidade = false;
        /// <summary>
        /// STA thread started only to build the progress control the first time the overlay is
        /// shown.
        /// </summary>
        private Thread threadAguardeProgresso = null;
        private Thread threadTarefasParalelas = null;
        private Thread threadAtualizacaoHashCodes = null;
        private Thread threadConsultaRequisicoesRemotas = null;
        private Thread threadEnvioPontuacoesProgramasFidelidade = null;
        /// <summary>
        /// Gate for executarTarefasParalelas: while false, each five-second tick returns without
        /// doing any task.
        /// </summary>
        private bool terminouAberturaCaixa = false;
        /// <summary>
        /// Collector polling timer. It is null while polling is off: EncerrarLeituraCartaoColetora
        /// and encerrarPAA dispose it and set it to null, and IniciarLeituraCartaoColetora creates
        /// it again.
        /// </summary>
        private System.Timers.Timer timerLeituraColetora = null;
        /// <summary>
        /// Serializes ExibirTelaAguardeProgresso and OcultarTelaAguardeProgresso so that a show and
        /// a hide from different threads cannot interleave their visibility changes.
        /// </summary>
        private readonly object lockObjectAguardeProgresso = new object();
        /// <summary>
        /// Loaded once by carregarConfiguracoesPAA and handed to the main menu and payment screens.
        /// If loading failed, both stay null.
        /// </summary>
        private ConfiguracaoAutoatendimento configuracaoAutoatendimento = null;
        private List<ValorParametroAutoatendimento> parametrosAutoatendimento = null;
        /// <summary>
        /// Pending bill found for the card that was read. Card reading sets it, and loading the
        /// main menu resets it to null. The CPF, payment and cancel steps all read or change it,
        /// and the payment screen receives it by ref.
        /// </summary>
        private PreConta preConta = null;
        /// <summary>
        /// True while PAAIniciarPagamento runs. While true, OcultarTelaAguardeProgresso ignores
        /// hide requests so the progress overlay stays up between payment steps. ApresentarMensagem
        /// sets it back to false.
        /// </summary>
        private bool isRealizandoVenda = false;
        /// <summary>
        /// Last alert texts seen. Each is updated only when the newly fetched text differs.
        /// </summary>
        private string ultimaMsgAlertaSituacaoNFCe = null;
        private string ultimaMsgAlertaValidadeCertificado = null;
        private string ultimaMsgAlertaSituacaoRPS = null;
        /// <summary>
        /// Created lazily on the first background tick and then reused. It is passed to fiscal and
        /// TEF routines so they can check that the kiosk screen is idle.
        /// </summary>
        private CacheDados.DelegateMetodoVerificarEstadoInicioOperacao metodoVerificarEstadoInicioOperacao = null;
        private DateTime dataHoraUltimaAtualizacaoAbastecimentos_BaixaAutomatica = DateTime.MinValue;
        /// <summary>
        /// MinValue means the pump-communication check has never run, which lets the first tick run
        /// it at once.
        /// </summary>
        private DateTime dataHoraUltimaVerificacaoComunicacaoBicos = DateTime.MinValue;

        /// <summary>
        /// Construtor da classe PAA
        /// </summary>
        public PAA()
        {
            // Topmost is raised only for the constructor so that Activate and BringToFront put the
            // window in front. The finally lowers it again, even if a step throws, so later
            // dialogs can appear above it.
            try
            {
                InitializeComponent();
                Topmost = true;
                this.Activate();
                UIFunctions.BringToFront(this);
                // Marks the kiosk app as running and clears query mode and the abort flag before
                // any check runs. Failure paths in InicializaDependencias set AbortarEntradaCaixa
                // again.
                Util.ExecutandoAplicativoPAA = true;
                Sistema.ModoConsulta = false;
                Sistema.AbortarEntradaCaixa = false;

                //Aplica o título da janela
                Title = Util.ApplicationName + " - " + Util.ModuloName;

                //Registra o form que deve ficar na frente sempre quando o autoatendimento estiver ativo
                CacheDados.TipoTelaPrincipal = this.GetType();

                //Adiciona os eventos da tela de apresentar mensagens no PAA
                AguardarProgresso.AutoatendimentoAguardeProgressoExibir += new AguardarProgresso.EventoTelaAutoatendimentoAguardeProgressoExibir(ExibirTelaAguardeProgresso);
                AguardarProgresso.AutoatendimentoAguardeProgressoOcultar += new AguardarProgresso.EventoTelaAutoatendimentoAguardeProgressoOcultar(OcultarTelaAguardeProgresso);
                // Both message events bind to an overload of ApresentarMensagem. The compiler
                // picks the overload whose signature matches each delegate type: one argument for
                // OK, a string and a bool for yes/no.
                ComunicacaoUsuario.AutoatendimentoApresentarMensagemOK += new ComunicacaoUsuario.EventoAutoatendimentoApresentarMensagemOK(ApresentarMensagem);
                ComunicacaoUsuario.AutoatendimentoApresentarMensagemSimNao += new ComunicacaoUsuario.EventoAutoatendimentoApresentarMensagemSimNao(ApresentarMensagem);
                ComunicacaoUsuario.AutoatendimentoSolicitarEntradaDadoNumerico += new ComunicacaoUsuario.EventoAutoatendimentoSolicitarEntradaDadoNumerico(SolicitarEntradaDadoNumerico);
                ComunicacaoUsuario.AutoatendimentoSolicitarEntradaDadoAlfanumerico += new ComunicacaoUsuario.EventoAutoatendimentoSolicitarEntradaDadoAlfanumerico(SolicitarEntradaDadoAlfanumerico);

                //Cria a tela de aguarde enquanto carrega as configurações do PAA na inicialização
                AguardarProgresso.Exibir(this, "Aguarde...", "Iniciando configuração do autoatendimento");

                // Lets Business.PDV ask for shutdown. encerrarPAA then runs the same teardown used
                // by every failure path here.
                Business.PDV.EventoSolicitacaoEncerramento += new Business.PDV.DelegateEventoSolicitacaoEncerramento(encerrarPAA);
            }
            finally
            {
                Topmost = false;
            }
        }

        /// <summary>
        /// Método que valida as licenças, a coletora de cartões e inicializa os dispositivos fiscais utilizados pelo autoatendimento
        /// </summary>
        /// <returns>Retorna se o autoatendimento pode ser iniciado</returns>
        public bool InicializaDependencias()
        {
            // The first four gates run in this order: license, PDV association, loyalty setting,
            // card collector. Each failure shows its message (the collector check shows its own),
            // calls encerrarPAA(true), which closes the window, and returns false.
            if (!ValidaLicenca())
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O sistema não possui licença de uso do Posto Fácil Autoatendimento.\n\nSe desejar adquirir a licença, entre em contato com a Beltaro ou suporte técnico em caso de dúvidas.");
                Util.ExecutandoAplicativoPAA = false;
                encerrarPAA(true);
                return false;
            }

            if (!ValidaAssociacaoAutoAtendimentoPdv())
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Este terminal de Autoatendimento não possui associação com um PDV para processar as vendas.\n\nEntre em contato com suporte técnico.");
                Util.ExecutandoAplicativoPAA = false;
                encerrarPAA(true);
                return false;
            }

            if (!ValidaPremmia())
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O parâmetro \"2.5.12 - Código de funcionário para o Premmia no PAA\" deve ser preenchido para iniciar o PAA." + Environment.NewLine +
                    "Caso contrário, é necessário habilitar o envio do código vazio no parâmetro \"2.5.13 - Habilitar o envio do código do funcionário vazio no Premmia no PAA\".");
                Util.ExecutandoAplicativoPAA = false;
                encerrarPAA(true);
                return false;
            }

            if (!IniciarComunicacaoColetoraCartoes())
            {
                encerrarPAA(true);
                return false;
            }

            // Profiles are reloaded before every LerValorPerfilGenerico call below, then payment
            // forms, TEF managers, integrated payment services and the kiosk configuration are
            // loaded.
            AguardarProgresso.Exibir(this, "Aguarde...", "Carregando parâmetros do Autoatendimento");

            Perfil.RecarregarConteudoPerfisMemoria();
            // Only the exact value "s" enables pump automation; "S" or "sim" leave it false.
            Sistema.UtilizaAutomacaoBombas = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UtilizaAutomacaoBombas) == "s";
            Sistema.ExistemFichasCadastradas = Business.FichaPreConta.VerificarExistenciaFichasCadastradas();
            Business.FormaPagamento.DefinirFormasPagamentoPadrao();
            TEF.CarregarGerenciadoresTEF();
            Business.Pagamento.CarregarServicosPagamentoIntegradoAtivos();
            Business.Cartao.LerParametroDataBaseCalculoDepositoCartao();
            carregarConfiguracoesPAA();
            verificarRetaguardaPreparadaDeOlhoNoImposto();

            // These three flags are reset to false so that only a successful initialization below
            // can set one of them true.
            ComunicacaoImpressoraNaoFiscal.ImpressoraConfigurada = false;
            Sistema.NFCeAtiva = false;
            Sistema.SATAtivo = false;

            // Fiscal document setup is skipped for the national standard build, the PDA app, demo
            // builds and garage registrations.
            if (!Sistema.VersaoClientePadraoNacional && !CacheDados.ExecutandoAplicativoPDA && !Sistema.VersaoDemonstracao && !Sistema.Registro.PostoGaragem)
            {
                // The profile value is compared as an integer with each enum id. A match with
                // NFC-e takes the first branch and a match with SAT the second; any other value
                // skips both.
                if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TipoDocumentoFiscal)) == Util.GetId(TiposDocumentoFiscalParametro.NFCe))
                {
                    //Verifica se o estado permite a emissão de NFC-e
                    if (!Fiscal.VerificarPermissaoGeracaoDocumentoFiscal(TiposDocumentoFiscal.NFCe))
                    {
                        Util.GerarLog(TiposLog.InicializacaoSistema, "Uso de NFC-e não permitida para o estado " + (Sistema.Registro.UF ?? "NULL"));
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! A emissão de NFC-e não está autorizada no seu estado (" + (Sistema.Registro.UF ?? string.Empty) +
                            ").\r\nConfigure o sistema para trabalhar com um documento fiscal autorizado.", TiposMensagem.Erro);
                        Sistema.AbortarEntradaCaixa = true;
                        return false;
                    }

                    // The out flag tells a database access failure apart from a back office that
                    // is not prepared, and so picks which message to show. Both cases abort
                    // startup.
                    bool falhaAcessoBancoPFWin;
                    if (!Sistema.VerificarPFWinPreparadoNFCe_e_SAT(out falhaAcessoBancoPFWin))
                    {
                        if (falhaAcessoBancoPFWin)
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não foi possível acessar o banco de dados do PFWin para verificar se ele está preparado para trabalhar com NFC-e.\r\n\r\nPor favor, verifique a rede e tente novamente. Essa verificação é obrigatória e é necessária apenas uma vez.", TiposMensagem.Erro);
                        else
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! O PFWin não está preparado para trabalhar com NFC-e.\r\n\r\nPor favor, atualize-o para a versão 5.0.0 ou superior.", TiposMensagem.Erro);

                        Sistema.AbortarEntradaCaixa = true;
                        return false;
                    }

                    // When the profile value is 1, EmitirNFCePeloMIDe is set and the NFC-e license
                    // check right below is skipped.
                    CacheDados.EmitirNFCePeloMIDe = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.EmitirNFCePeloMIDe)) == 1;

                    if (!CacheDados.EmitirNFCePeloMIDe && !Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.NFCe))
                    {
                        Sistema.AbortarEntradaCaixa = true;
                        return false;
                    }

                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Inicializando NFC-e");
                    bool reiniciarSistema;
                    // The status text stays up only around the call. reiniciarSistema can come
                    // back true even when the result is a success.
                    ResultadoMetodo resultadoNFCe = Business.NFCe.Inicializar(out reiniciarSistema);
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                    if (!resultadoNFCe.Sucesso)
                    {
                        Util.GerarLog(TiposLog.InicializacaoSistema, "ERRO na inicialização da NFC-e: " + (resultadoNFCe.Mensagem ?? "NULL"));
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível inicializar o sistema de emissão de NFC-e!\r\nPor favor, entre em contato com o suporte técnico.\r\n\r\nDetalhes: " + resultadoNFCe.Mensagem, TiposMensagem.Erro);
                        Sistema.AbortarEntradaCaixa = true;
                        return false;
                    }

                    // Initialization succeeded but needs a restart, so the kiosk explains, shuts
                    // down through encerrarPAA and reports failure.
                    if (reiniciarSistema)
                    {
                        Util.GerarLog(TiposLog.InicializacaoSistema, "O sistema será encerrado, pois é necessário reiniciá-lo para que as DLLs da Daruma sejam carregadas com todas as configurações prontas");
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Os componentes responsáveis pela geração de NFC-e foram atualizados e reconfigurados, e isso requer a reinicialização do sistema.\r\nO sistema será encerrado agora. Por favor, inicie-o novamente para continuar trabalhando.", TiposMensagem.Informacao);
                        Sistema.AbortarEntradaCaixa = true;
                        encerrarPAA(true);
                        return false;
                    }

                    // NFCeAtiva becomes true only after every check above has passed. The
                    // auxiliary controls are set up on a separate low-priority thread so startup
                    // does not wait for them.
                    Sistema.NFCeAtiva = true;
                    executarInicializacaoAssincronaControlesAuxiliaresNFCe();
                }
                else if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TipoDocumentoFiscal)) == Util.GetId(TiposDocumentoFiscalParametro.SAT))
                {
                    // The entries logged under TiposLog.Erros in the SAT branch trace each step of
                    // SAT startup, not only errors.
                    Util.GerarLog(TiposLog.Erros, "Vai inicializar SAT.");

                    //Verifica se o estado permite a emissão de CF-e-SAT
                    if (!Fiscal.VerificarPermissaoGeracaoDocumentoFiscal(TiposDocumentoFiscal.SAT))
                    {
                        Util.GerarLog(TiposLog.SAT, "Uso de SAT não permitido para o estado " + (Sistema.Registro.UF ?? "NULL"));
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! A emissão de CF-e-SAT não está autorizado no seu estado (" + (Sistema.Registro.UF ?? string.Empty) +
                            ").\r\nConfigure o sistema para trabalhar com um documento fiscal autorizado.", TiposMensagem.Erro);
                        Sistema.AbortarEntradaCaixa = true;
                        return false;
                    }

                    Util.GerarLog(TiposLog.Erros, "UF permite SAT.");

                    bool falhaAcessoBancoPFWin;
                    if (!Sistema.VerificarPFWinPreparadoNFCe_e_SAT(out falhaAcessoBancoPFWin))
                    {
                        if (falhaAcessoBancoPFWin)
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não foi possível acessar o banco de dados do PFWin para verificar se ele está preparado para trabalhar com SAT.\r\n\r\nPor favor, verifique a rede e tente novamente. Essa verificação é obrigatória e é necessária apenas uma vez.", TiposMensagem.Erro);
                        else
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! O PFWin não está preparado para trabalhar com SAT.\r\n\r\nPor favor, atualize-o para a versão 5.0.0 ou superior.", TiposMensagem.Erro);

                        Sistema.AbortarEntradaCaixa = true;
                        return false;
                    }

                    Util.GerarLog(TiposLog.Erros, "PFWin preparado para SAT.");

                    if (!Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.SAT))
                    {
                        Sistema.AbortarEntradaCaixa = true;
                        return false;
                    }

                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Inicializando SAT");
                    ResultadoMetodo resultadoSAT = ComunicacaoSAT.Inicializar();
                    Util.GerarLog(TiposLog.Erros, string.Format("Verificou configurações SAT. Retornou: {0}|{1}|{2}", resultadoSAT.Sucesso.ToString(), resultadoSAT.Mensagem, resultadoSAT.Resultado));
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                    // On failure, Resultado is cast to TipoFalhaInicializacao. ImpressoraNaoFiscal
                    // shows the non-fiscal printer message; any other value shows the generic SAT
                    // message with the details text.
                    if (resultadoSAT.Sucesso)
                    {
                        Util.GerarLog(TiposLog.Erros, "SAT ativado.");
                        Sistema.SATAtivo = true;
                    }
                    else
                    {
                        Util.GerarLog(TiposLog.Erros, "SAT não ativado.");
                        Util.GerarLog(TiposLog.SAT, "ERRO na inicialização do SAT: " + (resultadoSAT.Mensagem ?? "NULL"));

                        if ((TipoFalhaInicializacao)resultadoSAT.Resultado == TipoFalhaInicializacao.ImpressoraNaoFiscal)
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Falha na inicialização da Impressora Não Fiscal.\r\n\r\n" + resultadoSAT.Mensagem, TiposMensagem.Erro);
                        else
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível inicializar o SAT!\r\n\r\nDetalhes: " + resultadoSAT.Mensagem, TiposMensagem.Erro);

                        Util.GerarLog(TiposLog.Erros, "Modo consulta = False");
                        Sistema.AbortarEntradaCaixa = true;
                        return false;
                    }

                    Util.GerarLog(TiposLog.Erros, "Fim inicialização SAT.");
                }
            }

            // The ECF manufacturer must be known before any ECF call. The handler check keeps the
            // PDV error handler from being attached twice.
            string mensagemFabricanteECF;
            if (ComunicacaoECF.DefinirFabricanteECF(out mensagemFabricanteECF))
            {
                if (!ComunicacaoECF.EventoErroECF_PossuiHandler)
                    ComunicacaoECF.EventoErroECF += new ComunicacaoECF.EventHandlerErroECF(PDV.ComunicacaoECF_EventoErroECF);
            }
            else
            {
                // Without a manufacturer, ECF initialization is marked failed and startup stops
                // with the returned message.
                Sistema.InicializacaoECF = false;
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemFabricanteECF, TiposMensagem.Erro);
                mensagemFalhaECF = string.Empty;
                Sistema.AbortarEntradaCaixa = true;
                return false;
            }

            // Cheque printer, drawer and turnstile start as unused. The block below sets them only
            // outside query mode.
            Sistema.UtilizaImpressoraCheques = false;
            Sistema.UtilizaGaveta = false;
            Sistema.UtilizaCatraca = false;

            if (!Sistema.ModoConsulta)
            {
                TEF.InicializarGerenciadoresTEFUtilizados();

                // The full ECF verification runs only for a physical ECF. A console ECF skips both
                // the state permission check and the status checks.
                if (!ComunicacaoECF.Console)
                {
                    //Verifica se o estado permite o uso de ECF
                    if (!Fiscal.VerificarPermissaoGeracaoDocumentoFiscal(TiposDocumentoFiscal.ECF))
                    {
                        Util.GerarLog(TiposLog.InicializacaoSistema, "Uso de ECF não permitido para o estado " + (Sistema.Registro.UF ?? "NULL"));
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! O uso de ECF não está autorizado no seu estado (" + (Sistema.Registro.UF ?? string.Empty) +
                            ").\r\nConfigure o sistema para trabalhar com um documento fiscal autorizado.", TiposMensagem.Erro);
                        Sistema.AbortarEntradaCaixa = true;
                        return false;
                    }

                    AguardarProgresso.Exibir(this, "Verificando impressora fiscal");
                    // realizarVerificacaoCompletaECF may call encerrarPAA and still return true.
                    // The encerramentoSolicitado check right after catches that case before the
                    // success test.
                    Sistema.InicializacaoECF = realizarVerificacaoCompletaECF();

                    if (encerramentoSolicitado)
                    {
                        Sistema.AbortarEntradaCaixa = true;
                        return false;
                    }

                    if (!Sistema.InicializacaoECF)
                    {
                        // Shows whatever text the verification left in mensagemFalhaECF, then
                        // clears it. Some failure paths leave it empty because they already showed
                        // their own dialog.
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemFalhaECF, TiposMensagem.Erro);
                        mensagemFalhaECF = string.Empty;
                        Sistema.AbortarEntradaCaixa = true;
                        return false;
                    }

                    Sistema.ImprimirValeEmImpressoraNaoFiscal = false;

                    // The cfg value is trimmed and upper-cased, so " sim " matches "SIM". The
                    // non-fiscal printer is used for vouchers only when this line says so and it
                    // communicates.
                    if (!Sistema.VersaoClientePadraoNacional &&
                        Util.LerCFG(Path.Combine(Util.PastaExecutavel, "cfwin.cfg"), "Imprimir Vale-Promoção Em Impressora Não Fiscal").Trim().ToUpper() == "SIM")
                    {
                        AguardarProgresso.Exibir(this, "Verificando impressora não fiscal");
                        ResultadoMetodo resultadoImpressoraNaoFiscal = ComunicacaoImpressoraNaoFiscal.IniciarComunicacaoImpressoraNaoFiscal();

                        if (resultadoImpressoraNaoFiscal.Sucesso)
                            Sistema.ImprimirValeEmImpressoraNaoFiscal = true;
                        else
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não foi possível comunicar com a impressora não fiscal. Os vales serão impressos em ECF até que o problema seja resolvido." +
                                (!resultadoImpressoraNaoFiscal.Mensagem.IsNullOrEmpty() ? "\r\n\r\nDetalhes: " + resultadoImpressoraNaoFiscal.Mensagem : ""), TiposMensagem.Informacao);
                    }

                    AguardarProgresso.Ocultar();

                    if (!Sistema.InicializacaoECF && !Sistema.ModoConsulta)
                        return false;
                }

                // Pending dial-up TEF transactions are undone at each startup, but only when that
                // TEF mode was initialized.
                if (Sistema.TEFDiscadoInicializado)
                    TEF.DesfazerTransacoesTEFDiscado(true);

                // Garage registrations require the non-fiscal printer and abort without it. The
                // PDA app carries on, and its alerts depend on a profile value.
                if (Sistema.Registro.PostoGaragem || CacheDados.ExecutandoAplicativoPDA)
                {
                    AguardarProgresso.Exibir(this, "Verificando impressora não fiscal");
                    ResultadoMetodo resultadoImpressora = ComunicacaoImpressoraNaoFiscal.IniciarComunicacaoImpressoraNaoFiscal();

                    if (!resultadoImpressora.Sucesso)
                    {
                        if (Sistema.Registro.PostoGaragem)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não foi possível comunicar com a impressora não fiscal.", TiposMensagem.Erro);
                            Sistema.AbortarEntradaCaixa = true;
                            return false;
                        }
                        else if (CacheDados.ExecutandoAplicativoPDA)
                        {
                            // Profile value 1 shows the full message with the reason, 2 shows only
                            // the reason, and any other value stays silent.
                            if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.AlertaFalhaImpressoraNaoFiscalPDA)) == 1)
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("ATENÇÃO! Não foi possível se comunicar com a impressora não fiscal.\r\n\r\nMotivo: {0}", resultadoImpressora.Mensagem), TiposMensagem.Informacao);
                            else if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.AlertaFalhaImpressoraNaoFiscalPDA)) == 2)
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("ATENÇÃO! {0}.", resultadoImpressora.Mensagem), TiposMensagem.Informacao);
                        }
                    }

                    AguardarProgresso.Ocultar();
                }

                // The drawer and turnstile flags take the result of their own initialization, so a
                // missing device simply leaves the flag false.
                Sistema.UtilizaGaveta = Business.PDV.InicializarGaveta();
                Sistema.UtilizaCatraca = ComunicacaoCatraca.Inicializar();
                Sistema.UtilizaImpressoraCheques = false;

                // The cheque printer counts as in use only if both initialization and opening its
                // port succeed.
                if (Business.Cheque.InicializarImpressoraCheques())
                {
                    if (Business.Cheque.AbrirPorta())
                        Sistema.UtilizaImpressoraCheques = true;
                }
            }

            Sistema.NFSeAtiva = false;

            // NFS-e starts only in the PDV app, never for garage registrations, and in demo builds
            // only in development mode.
            if (CacheDados.ExecutandoAplicativoPDV && !Sistema.Registro.PostoGaragem && (!Sistema.VersaoDemonstracao || CacheDados.ModoDesenvolvimento))
            {
                if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UtilizarNFSe) == "s")
                {
                    if (!Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.NFSE))
                    {
                        Sistema.AbortarEntradaCaixa = true;
                        return false;
                    }

                    string mensagemNFSe;
                    // NFSeAtiva takes the result directly. mensagemNFSe is shown whenever it is
                    // not blank, whether or not initialization succeeded.
                    Sistema.NFSeAtiva = Business.NFSe.Inicializar(out mensagemNFSe);

                    if (Sistema.NFSeAtiva)
                        executarInicializacaoAssincronaControlesAuxiliaresNFSe();

                    if (!mensagemNFSe.IsNullOrTrimEmpty())
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemNFSe, TiposMensagem.Informacao, "NFS-e");
                }
            }

            // These three limits are read from profiles as integers and stored on Sistema for the
            // payment rules used elsewhere.
            Sistema.TamanhoCodigoBarrasFichas = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TamanhoCodigoBarrasFichas));
            Sistema.TempoAposAbastecimentoPendenteParaPermitirApenasPagamentoEmDinheiro = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TempoAposAbastecimentoPendenteParaPermitirApenasPagamentoEmDinheiro));
            Sistema.TempoAposAbastecimentoPendenteParaImpedirPagamentoComNotaAPrazo = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TempoAposAbastecimentoPendenteParaImpedirPagamentoComNotaAPrazo));

            // AbortarEntradaCaixa is a shared flag, so a value set by any call above still stops
            // startup here, before screen handlers and threads are registered.
            if (Sistema.AbortarEntradaCaixa)
                return false;

            //Registra os métodos de apresentação de mensagens em tela do autoatendimento
            CacheDados.ComunicacaoUsuario.DefinirMetodosMensagemTela(
                new DelegateMetodoApresentarMensagemTela(ApresentarMensagemTela),
                new DelegateMetodoLimparMensagemTela(LimparMensagemTela),
                null, null, null, null, null, null, null,
                new DelegateMetodoApresentarImagemTela(ApresentarImagemQRBeltaro),
                new DelegateMetodoApresentarLogotiposWalletsQRBeltaro(ApresentarLogotiposWalletsQRBeltaro));

            // Business.PDV gets the same ComunicacaoUsuario instance whose screen handlers were
            // just registered, so text and QR images raised during payment reach this window.
            Business.PDV.ComunicacaoUsuario = CacheDados.ComunicacaoUsuario;

            // The flag is set before Start; otherwise the thread's while test could read false and
            // end at once. IsBackground lets the process exit without waiting for the loop.
            continuarThreadTarefasParalelas = true;
            threadTarefasParalelas = new Thread(new ThreadStart(executarThreadTarefasParalelas));
            threadTarefasParalelas.IsBackground = true;
            threadTarefasParalelas.Priority = ThreadPriority.Lowest;
            threadTarefasParalelas.Start();

            // The mere presence of this file in the executable folder turns off the remote-request
            // thread; its content is never read.
            if (File.Exists(Path.Combine(Util.PastaExecutavel, "DesativaConsultaRequisicoesRemotas.cfg")))
            {
                Util.GerarLog(TiposLog.AplicativoPrincipal, "Envio de logs desativado pela presença do arquivo DesativaConsultaRequisicoesRemotas.cfg");
                continuarThreadConsultaRequisicoesRemotas = false;
            }
            else
            {
                continuarThreadConsultaRequisicoesRemotas = true;
                threadConsultaRequisicoesRemotas = new Thread(new ThreadStart(executarThreadConsultaRequisicoesRemotas));
                threadConsultaRequisicoesRemotas.IsBackground = true;
                threadConsultaRequisicoesRemotas.Priority = ThreadPriority.Lowest;
                threadConsultaRequisicoesRemotas.Start();
            }

            // The gradual hash-code thread starts only when an update is pending, and it stops
            // itself once the update is done or another terminal is handling it.
            if (Fiscal.VerificarNecessidadeAtualizarHashCodesPAFECF(TiposAtualizacaoHashCodes.HashCodesIndividuaisLinhasTabelasBanco))
            {
                continuarThreadAtualizacaoHashCodes = true;
                threadAtualizacaoHashCodes = new Thread(new ThreadStart(executarThreadAtualizacaoHashCodes));
                threadAtualizacaoHashCodes.IsBackground = true;
                threadAtualizacaoHashCodes.Priority = ThreadPriority.Lowest;
                threadAtualizacaoHashCodes.Start();
            }

            // The loyalty points thread runs only in the PDV app and only after the program
            // reported a successful initialization.
            if (CacheDados.ExecutandoAplicativoPDV && GerenciadorProgramasFidelidade.VerificarInicializacaoPrograma(ProgramasFidelidade.Premmia))
            {
                continuarThreadEnvioPontuacoesProgramasFidelidade = true;
                threadEnvioPontuacoesProgramasFidelidade = new Thread(new ThreadStart(executarThreadEnvioPontuacoesProgramasFidelidade));
                threadEnvioPontuacoesProgramasFidelidade.IsBackground = true;
                threadEnvioPontuacoesProgramasFidelidade.Priority = ThreadPriority.Lowest;
                threadEnvioPontuacoesProgramasFidelidade.Start();
            }

            MostrarMensagemMenuFiscalNaoAcessivel = false;
            // The shift check comes last. A failure there only shows a message, so startup still
            // returns true and the main menu loads.
            ValidaTurno();
            return true;
        }

        /// <summary>
        /// Loads the single configuration row (Take(1) with SingleOrDefault gives null on an empty
        /// table) and every parameter value. A failure is only logged, so both fields keep their
        /// previous values, which are null on first start, and the screens receive those.
        /// </summary>
        private void carregarConfiguracoesPAA()
        {
            try
            {
                //Carrega a configuração e os parâmetros do autoatendimento
                configuracaoAutoatendimento = Sistema.Sessao.QueryOver<ConfiguracaoAutoatendimento>().Take(1).SingleOrDefault();
                IList<ValorParametroAutoatendimento> _parametrosAutoatendimento = Sistema.Sessao.QueryOver<ValorParametroAutoatendimento>().List();
                // Kept as a List because the payment screen constructor receives it in that form.
                if (_parametrosAutoatendimento != null)
                    parametrosAutoatendimento = _parametrosAutoatendimento.ToList();
            }
            catch (Exception ex)
            {
                CacheDados.gravaLogPaa("Não foi possível carregar as configurações do autoatendimento. " + ex.Message);
            }
        }
        /// <summary>
        /// Registered as the logo callback. It forwards the link list to every QR screen subscribed
        /// to ApresentarLogotipos and does nothing when nothing is subscribed or the list is null.
        /// </summary>
        private void ApresentarLogotiposWalletsQRBeltaro(List<string> linksLogotipos)
        {
            if (ApresentarLogotipos == null || linksLogotipos == null)
                return;
            ApresentarLogotipos(linksLogotipos);
        }
        /// <summary>
        /// Registered as the image callback. A non-null image opens a QR payment screen wired to
        /// the cancel handler and subscribed to logo updates. A null image ends that display.
        /// </summary>
        private void ApresentarImagemQRBeltaro(Bitmap imagem)
        {
            if(imagem != null)
            {
                TelaAutoatendimentoTransacaoQRBeltaro QRBeltaro = new TelaAutoatendimentoTransacaoQRBeltaro(imagem, new TelaAutoatendimentoTransacaoQRBeltaro.EventoCancelarQRBeltaro(PAACancelarPagamentoQRBeltaro));
                ApresentarLogotipos = null;
                ApresentarLogotipos += QRBeltaro.ApresentarLogotipos;
                AddUserControl(QRBeltaro, true);
            }
            else
            {
                // On null, the kiosk returns to the payment screen if a QR screen is showing.
                // Otherwise it only hides the progress overlay.
                if(viewboxBackground.Child is TelaAutoatendimentoTransacaoQRBeltaro)
                    CarregarTela(TiposTelaAutoatendimento.TelaPagamento);
                else
                    AguardarProgresso.Ocultar();
            }
        }

        /// <summary>
        /// Shows progress and raises the shared CacheDados cancel flag; it does not stop the
        /// payment itself.
        /// </summary>
        private void PAACancelarPagamentoQRBeltaro()
        {
            AguardarProgresso.Exibir(null, "Cancelando pagamento QRBeltaro");
            CacheDados.BotaoCancelarPagamentoQrBeltaro = true;
        }


        /// <summary>
        /// Método que oculta a tela de aguarde progresso do autoatendimento
        /// </summary>
        private void OcultarTelaAguardeProgresso()
        {
            // Hide requests are ignored during a sale so that inner steps, such as printing or
            // loading a screen, do not drop the overlay before PAAIniciarPagamento reaches its
            // finally.
            if (isRealizandoVenda)
                return;

            // Runs on the UI thread through Invoke. It resets the progress text to its default so
            // the next show starts clean, then shows the main area again.
            lock (lockObjectAguardeProgresso)
            {
                viewboxBackgroundAguardeProgresso.Dispatcher.Invoke(new Action(() =>
                {
                    //Limpa as informações da mensagem
                    if (viewboxBackgroundAguardeProgresso.Child is TelaAutoatendimentoAguardarProgresso)
                    {
                        TelaAutoatendimentoAguardarProgresso telaAguardeProgresso = viewboxBackgroundAguardeProgresso.Child as TelaAutoatendimentoAguardarProgresso;
                        telaAguardeProgresso.Dispatcher.Invoke(new Action(() =>
                        {
                            telaAguardeProgresso.Titulo = "Aguarde...";
                            telaAguardeProgresso.Mensagem = null;
                        }));
                    }

                    viewboxBackgroundAguardeProgresso.Visibility = Visibility.Hidden;
                    viewboxBackgroundApresentarMensagem.Visibility = Visibility.Hidden;
                    viewboxBackground.Visibility = Visibility.Visible;

                    // Invalidates and updates the layout at Render priority so the hidden overlay
                    // is redrawn before the call returns.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        this.InvalidateVisual();
                        this.UpdateLayout();
                    }), DispatcherPriority.Render);
                }));
            }
        }

        /// <summary>
        /// Shows the alphanumeric screen, validated by PAAValidaEntradaAlfaNumerica, and returns
        /// whatever the screen's Aguardar reports.
        /// </summary>
        private RetornoComunicacaoUsuario SolicitarEntradaDadoAlfanumerico(string instrucao, int? numeroMinimoDigitos, int? numeroMaximoDigitos)
        {
            TelaAutoatendimentoEntradaDadoAlfanumerico telaEntradaDadoAlfanumerico = new TelaAutoatendimentoEntradaDadoAlfanumerico(instrucao, numeroMinimoDigitos, numeroMaximoDigitos, new TelaAutoatendimentoEntradaDadoAlfanumerico.EventoValidaDadoDigitado(PAAValidaEntradaAlfaNumerica));
            AddUserControl(telaEntradaDadoAlfanumerico, true);

            return telaEntradaDadoAlfanumerico.Aguardar();
        }
        private RetornoComunicacaoUsuario SolicitarEntradaDadoNumerico(string instrucao, int? numeroMinimoDigitos, int? numeroMaximoDigitos)
        {
            // The screen is prefilled with the tax ID already stored on the pending bill, or empty
            // when no bill is loaded.
            var documento = preConta == null ? string.Empty : this.preConta.CPF_CNPJ_Consumidor;

            // The limits given to the screen are always 0 and 14, whatever bounds the caller
            // passed, and PAAValidaPromocao validates the entry.
            TelaAutoatendimentoEntradaDadoNumerico telaEntradaDadoNumerico = new TelaAutoatendimentoEntradaDadoNumerico(PAAValidaPromocao, null, documento, instrucao, null, null, true, 0, 14);
            AddUserControl(telaEntradaDadoNumerico, true);

            return telaEntradaDadoNumerico.Aguardar();
        }

        /// <summary>
        /// Shows the progress overlay from any thread: the lock serializes it with the hide, and
        /// the Dispatcher runs the changes on the UI thread.
        /// </summary>
        private void ExibirTelaAguardeProgresso(string titulo, string mensagem)
        {
            lock (lockObjectAguardeProgresso)
            {
                viewboxBackgroundAguardeProgresso.Dispatcher.Invoke(new Action(() =>
                {
                    viewboxBackgroundAguardeProgresso.Visibility = Visibility.Visible;
                    viewboxBackgroundApresentarMensagem.Visibility = Visibility.Hidden;
                    viewboxBackground.Visibility = Visibility.Hidden;

                    this.InvalidateVisual();
                    this.UpdateLayout();

                    // The first call creates the control through an STA thread. The 200 ms sleep
                    // inside the UI delegate holds the UI thread, and that thread's Invoke runs
                    // right after this delegate returns.
                    if (viewboxBackgroundAguardeProgresso.Child == null)
                    {
                        threadAguardeProgresso = new Thread(new ParameterizedThreadStart(configuraTelaAguardeProgresso));
                        threadAguardeProgresso.IsBackground = true;
                        threadAguardeProgresso.SetApartmentState(ApartmentState.STA);
                        threadAguardeProgresso.Start(new string[] { titulo, mensagem });
                        CacheDados.gravaLogPaa("Tela de progresso autoatendimento criada com sucesso.");
                        Thread.Sleep(200);
                    }
                    else
                    {
                        // Later calls only replace the title and message on the existing control.
                        TelaAutoatendimentoAguardarProgresso telaAguardeProgresso = viewboxBackgroundAguardeProgresso.Child as TelaAutoatendimentoAguardarProgresso;
                        telaAguardeProgresso.Dispatcher.Invoke(new Action(() =>
                        {
                            telaAguardeProgresso.Titulo = titulo;
                            telaAguardeProgresso.Mensagem = mensagem;
                        }));
                    }
                }));
            }
        }

        /// <summary>
        /// Runs on the STA thread started above but marshals back to the Viewbox's dispatcher, so
        /// the control is created on the UI thread. Child is checked again because a second show
        /// before creation starts another thread, which must then update the control instead of
        /// replacing it.
        /// </summary>
        private void configuraTelaAguardeProgresso(object msg1)
        {
            string[] mensagens = (string[])msg1;
            string titulo = mensagens[0];
            string mensagem = mensagens[1];

            viewboxBackgroundAguardeProgresso.Dispatcher.Invoke(new Action(() =>
            {
                if (viewboxBackgroundAguardeProgresso.Child == null)
                {
                    viewboxBackgroundAguardeProgresso.Child = new TelaAutoatendimentoAguardarProgresso(titulo, mensagem);
                    CacheDados.gravaLogPaa("Tela de progresso instanciada. Titulo: "+titulo+ " | Mensagem: "+mensagem);
                }
                else
                {
                    TelaAutoatendimentoAguardarProgresso telaAguardeProgresso = viewboxBackgroundAguardeProgresso.Child as TelaAutoatendimentoAguardarProgresso;
                    telaAguardeProgresso.Titulo = titulo;
                    telaAguardeProgresso.Mensagem = mensagem;
                    CacheDados.gravaLogPaa("Tela de progresso atualizada. Titulo: " + titulo + " | Mensagem: " + mensagem);
                }
            }));
        }

        /// <summary>
        /// Makes sure the base PDV has an open shift. If none is open, the next shift is opened
        /// with the auto-service operator, today's date and the last cashier. Failure is only
        /// reported; it is not returned.
        /// </summary>
        private void ValidaTurno()
        {
            int numero = VendaAuto.RetornaNumeroPdv();
            if (!VendaAuto.VerificaTurnoAberto(numero))
            {
                try
                {
                    //Abrir Turno
                    Pessoa pessoa = Sistema.Sessao.QueryOver<Pessoa>().Where(p => p.Nome == "AUTOATENDIMENTO" && p.Classe == 3).Take(1).SingleOrDefault();
                    // If no person named AUTOATENDIMENTO with class 3 exists, pessoa is null,
                    // reading pessoa.Id throws, and the catch shows the message.
                    Funcionario usuario = Sistema.Sessao.QueryOver<Funcionario>().Where(f => f.Id == pessoa.Id).SingleOrDefault();

                    Business.Caixa.AbrirProximoTurno((short)(numero), DateTime.Now.Date, usuario, Sistema.UltimoCaixa, true);
                }
                catch (Exception ex)
                {
                    // The error is logged and shown but not rethrown. Card reads still check for
                    // an open shift before searching for fuellings.
                    Util.GerarLog(TiposLog.Erros, "Abertura de turno automatica Autoatendimento. " + ex.Message);
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Turno do PDV base encontra-se fechado, não foi possível abrir com usuário 'AUTOATENDIMENTO' para iniciar os pagamentos.\n\rDirija-se até o PDV convencional.", TiposMensagem.Atencao, "Autoatendimento");
                }
            }
        }

        /// <summary>
        /// Método de validação se existe configuração Premmia para o autoatendimento neste pdv
        /// </summary>
        /// <returns></returns>
        private bool ValidaPremmia()
        {
            AguardarProgresso.Exibir(null, "Aguarde...", "Validando Premmia PDV base do autoatendimento");
            try
            {
                bool premmiaAtivo = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PremmiaAtivoAutoatendimento) == "s";

                bool habilitarParcial = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PremmiaAtivoAutoatendimentoParcial) == "s";
                string numeroCartao = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PremmiaNumeroFuncionarioPAA);

                // Startup passes when the setting is off, partial mode is on, or the employee code
                // is filled. For example: setting on, partial off and code empty gives false and
                // stops startup.
                return !premmiaAtivo || habilitarParcial || !numeroCartao.IsNullOrEmpty();
            }
            finally
            {
                AguardarProgresso.Ocultar();
            }
        }

        private bool ValidaAssociacaoAutoAtendimentoPdv()
        {
            AguardarProgresso.Exibir(null, "Aguarde...", "Validando PDV base do autoatendimento");
            try
            {
                var numeroPDVAutoatendimento = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NumeroPDVBaseAutoatendimento);
                // A value of -1 or lower means no base PDV; for example, "3" passes and "-1"
                // fails.
                return Convert.ToInt32(numeroPDVAutoatendimento) > -1;
            }
            finally
            {
                AguardarProgresso.Ocultar();
            }
        }
        /// <summary>
        /// Splits the model list returned by Coletora.RetornaModelosColetora on '|' and uses the
        /// profile value as a zero-based index into it. A result that names no supported model, a
        /// failed connection, or a null list or selection returns false.
        /// </summary>
        private bool IniciarComunicacaoColetoraCartoes()
        {
            AguardarProgresso.Exibir(null, "Aguarde...", "Inicializando comunicação com a coletora de cartões");
            try
            {
                var coletoraSelecionada = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ColetoraSelecionada);
                string[] modelosColetora = Coletora.RetornaModelosColetora.Split('|');

                if (modelosColetora != null && coletoraSelecionada != null)
                {
                    // For example, if the list were "Nenhum|X" and the selection "1", the case for
                    // "X" would be chosen.
                    switch (modelosColetora[Convert.ToInt32(coletoraSelecionada)])
                    {
                        // "Nenhum" and any model without its own case share the "no collector
                        // configured" message.
                        case "Nenhum":
                        default:
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O sistema não possui uma coletora de cartões configurada neste terminal.\n\n\nEntre em contato com suporte técnico.");
                            return false;
                        case "MT163":
                            if (!ColetoraMT163.IniciarComunicacao())
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O sistema não conseguiu comunicar-se com a coletora de cartões configurada neste terminal.\n\n\nEntre em contato com suporte técnico.");
                                return false;
                            }

                            return true;

                    }

                }
            }
            finally
            {
                AguardarProgresso.Ocultar();
            }

            // Reached only when the model list or the selection is null, because every switch case
            // returns.
            return false;
        }
        /// <summary>
        /// Checks the auto-service license while the progress overlay is up; the finally hides it
        /// again.
        /// </summary>
        private bool ValidaLicenca()
        {
            AguardarProgresso.Exibir(null, "Aguarde...", "Validando serviços.");
            try
            {
                return Sistema.ValidarLicencaUsoServico(ServicosLicencaUso.AUTOATENDIMENTO_POSTO);
            }
            finally
            {
                AguardarProgresso.Ocultar();
            }
        }
        /// <summary>
        /// Puts a screen in the main Viewbox on the UI thread, hiding both overlays. A null control
        /// is ignored.
        /// </summary>
        private void AddUserControl(UserControl userControl, bool limparTelas)
        {
            if (userControl == null)
                return;

            this.Dispatcher.Invoke(new Action(() =>
            {
                if (limparTelas)
                {
                    // Clearing Child first releases the old screen before the new one is attached.
                    viewboxBackground.Child = null;

                    // Only when returning to the main menu, a forced collection and finalizer wait
                    // run on a pool thread so the UI thread is not blocked. Failures are only
                    // logged.
                    if (userControl is TelaAutoAtendimentoMenuPrincipal)
                        Task.Run(new Action(() =>
                        {
                            try
                            {
                                GC.Collect();
                                GC.WaitForPendingFinalizers();
                                Util.GerarLog(TiposLog.AutoatendimentoPagamentos, "Memória limpa com sucesso.");
                            }
                            catch (Exception e)
                            {
                                Util.GerarLog(TiposLog.AutoatendimentoPagamentos, "Problemas para limpar a memória. " + e.Message);
                            }
                        })
                        );
                }

                viewboxBackgroundApresentarMensagem.Visibility = Visibility.Hidden;
                viewboxBackgroundAguardeProgresso.Visibility = Visibility.Hidden;
                viewboxBackground.Visibility = Visibility.Visible;
                viewboxBackground.Child = userControl;
            }));
        }
        /// <summary>
        /// Método para carregar as telas do autoatendimento
        /// </summary>
        /// <param name="tipoTela"></param>
        private void CarregarTela(TiposTelaAutoatendimento tipoTela)
        {
            // Loads the screen and clears the previous one.
            this.CarregarTela(tipoTela, true);
        }

        /// <summary>
        /// Método para carregar as telas do autoatendimento
        /// </summary>
        /// <param name="tipoTela"></param>
        /// <param name="limparTelas"></param>
        private void CarregarTela(TiposTelaAutoatendimento tipoTela, bool limparTelas)
        {
            // Builds the screen for the requested step. The menu step resets the bill and restarts
            // card polling, and the tax-ID step stops polling. The progress overlay is hidden
            // before the screen is shown.
            UserControl telaAutoatendimento = null;
            switch (tipoTela)
            {
                //inicialização, leitura do cartão da máquina e aguarde do progresso
                case TiposTelaAutoatendimento.MenuPrincipal:
                case TiposTelaAutoatendimento.TelaAguardarProgresso:
                case TiposTelaAutoatendimento.TelaApresentarMensagem:
                default:
                    {
                        // Any menu, progress or message request, or any unknown value, resets the
                        // pending bill and amount, so a new card starts from a clean state.
                        preConta = null;
                        valorTotal = 0;
                        telaAutoatendimento = new TelaAutoAtendimentoMenuPrincipal(configuracaoAutoatendimento);
                        // Polling restarts every time the menu is shown.
                        IniciarLeituraCartaoColetora();
                        break;
                    }
                //inicio do pagamento, seleção do CPF/CNPJ no caso de pagamento por NOTA e a forma de pagamento
                case TiposTelaAutoatendimento.TelaCapturaCpfNota:
                    {
                        //Encerra a leitura quando o cliente informa os documentos na nota
                        EncerrarLeituraCartaoColetora();
                        var documento = preConta == null ? string.Empty : this.preConta.CPF_CNPJ_Consumidor;
                        // Polling stops here because the card stays locked while the customer
                        // types. The screen accepts up to 14 digits and is prefilled with any
                        // stored tax ID.
                        telaAutoatendimento = new TelaAutoatendimentoEntradaDadoNumerico(PAAValidaCPFCNPJ, PAACancelarOperacao, documento, 14, true);

                        break;
                    }
                case TiposTelaAutoatendimento.TelaPagamento:
                    {
                        // preConta is passed by ref, so the screen works on the field itself;
                        // PAAIniciarPagamento receives the chosen payment.
                        var telaPagamentoAutoatendimento = new TelaAutoatendimentoPagamento(PAAVoltar, PAACancelarOperacao, PAAIniciarPagamento, ref preConta, this.configuracaoAutoatendimento, parametrosAutoatendimento);
                        telaAutoatendimento = telaPagamentoAutoatendimento;                        
                        break;
                    }
                //tela de erro a ser exibida em caso de problemas na finalização do pagamento
                case TiposTelaAutoatendimento.TelaFinalizacaoPagamento:
                    {
                        // Closing this screen calls PAAFinalizarOperacaoVenda, which goes back to
                        // the menu.
                        telaAutoatendimento = new TelaAutoatendimentoFinalizacaoVenda(PAAFinalizarOperacaoVenda);
                        break;
                    }
            }

            if (telaAutoatendimento != null)
            {
                // During a sale this hide is ignored, but AddUserControl sets the overlays to
                // Hidden anyway, so the new screen appears.
                AguardarProgresso.Ocultar();
                this.AddUserControl(telaAutoatendimento, limparTelas);
            }
        }

        /// <summary>
        /// Return to the menu after a finished sale, which also resets the bill and restarts
        /// polling.
        /// </summary>
        private void PAAFinalizarOperacaoVenda()
        {
            CarregarTela(TiposTelaAutoatendimento.MenuPrincipal);
        }
        
        /// <summary>
        /// Método para encerrar a leitura da colentora de cartões
        /// </summary>
        private void EncerrarLeituraCartaoColetora()
        {
            // Stops, disposes and nulls the timer, so the next start builds a new timer with its
            // 1000 ms default.
            if (this.timerLeituraColetora != null)
            {
                ControladorExecucaoTimerColetora(false);
                this.timerLeituraColetora.Dispose();
                this.timerLeituraColetora = null;
            }
        }

        /// <summary>
        /// Método para iniciar a leitura da coletora de cartões
        /// </summary>
        private void IniciarLeituraCartaoColetora()
        {
            // A new timer starts at 1000 ms. A timer that still exists is reused with 3000 ms for
            // its next tick.
            if (this.timerLeituraColetora == null)
            {
                ConfiguraTimerLeituraColetora();
            }
            else
            {
                this.timerLeituraColetora.Interval = 3000;
            }
            // The LED is turned on before polling starts, and the timer is started through the
            // controller so a start failure is ignored.
            ColetoraMT163.LigarLed();
            ControladorExecucaoTimerColetora(true);
            Thread.Sleep(200);//Necessário executar esse comando ao iniciar o aplicativo PAA, caso contrário ocorre travamento dizendo que já está com outra operação em execução.
        }

        /// <summary>
        /// Método para configurar o timer de leitura da coletora
        /// </summary>
        private void ConfiguraTimerLeituraColetora()
        {
            // Builds the timer only once. Because AutoReset is false, each tick fires once and
            // must be restarted with ControladorExecucaoTimerColetora(true).
            if (this.timerLeituraColetora == null)
            {
                this.timerLeituraColetora = new System.Timers.Timer();
                //Tempo de validar o cartão na coletora quando reader
                this.timerLeituraColetora.Interval = 1000;
                this.timerLeituraColetora.AutoReset = false;
                this.timerLeituraColetora.Elapsed += timerLeituraColetora_Elapsed;
            }
        }

        /// <summary>
        ///  Método de evento executado a cada intervalo do timer de leitura da coletora
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void timerLeituraColetora_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Runs on a pool thread. Stopping first keeps a slow read from overlapping the next
            // tick.
            ControladorExecucaoTimerColetora(false);

            // Any longer interval left by the previous read, such as 3000 ms after an empty
            // search, is brought back to 1000 ms while the timer is stopped.
            if (this.timerLeituraColetora != null && this.timerLeituraColetora.Interval > 1000)
                this.timerLeituraColetora.Interval = 1000;

            //Reter o cartão caso esteja com algum cartão válido dentro da coletora
            ColetoraMT163.ReterCartaoNaPosicaoLeitura();
            // The read decides whether polling restarts: it restarts on an empty read or no
            // fuellings, and it stays stopped while a card with fuellings is being handled.
            PAALeituraStatusColetora();
        }
        /// <summary>
        /// Handler for OK messages; it discards the click result.
        /// </summary>
        private void ApresentarMensagem(string mensagem)
        {
            ApresentarMensagem(mensagem, false);
        }
        /// <summary>
        /// Shows a message over everything on the UI thread and returns what AguardarClick reports,
        /// which yes/no callers use as the answer.
        /// </summary>
        private bool ApresentarMensagem(string mensagem, bool aguardarRespostaPergunta)
        {
            return viewboxBackgroundApresentarMensagem.Dispatcher.Invoke(new Func<bool>(() =>
            {
                // Clearing isRealizandoVenda here lets the following hide take effect even in the
                // middle of a sale, so the message is not covered by the progress overlay.
                isRealizandoVenda = false;

                AguardarProgresso.Ocultar();
                // Pumps pending UI work so the hidden overlay is drawn before the message appears.
                Util.DoEvents();

                TelaAutoAtendimentoApresentarMensagemUsuario telaApresentarMensagemAuto = new TelaAutoAtendimentoApresentarMensagemUsuario(mensagem, PAAApresentarMensagemOK, aguardarRespostaPergunta);
                viewboxBackgroundApresentarMensagem.Child = telaApresentarMensagemAuto;

                viewboxBackground.Visibility = Visibility.Hidden;
                viewboxBackgroundAguardeProgresso.Visibility = Visibility.Hidden;
                viewboxBackgroundApresentarMensagem.Visibility = Visibility.Visible;

                return telaApresentarMensagemAuto.AguardarClick();
            }));
        }

        /// <summary>
        /// Callback from the message screen: it drops the message control and shows the main area
        /// again.
        /// </summary>
        private void PAAApresentarMensagemOK()
        {
            viewboxBackgroundApresentarMensagem.Dispatcher.Invoke(new Action(() =>
            {
                viewboxBackgroundApresentarMensagem.Child = null;

                viewboxBackgroundAguardeProgresso.Visibility = Visibility.Hidden;
                viewboxBackgroundApresentarMensagem.Visibility = Visibility.Hidden;
                viewboxBackground.Visibility = Visibility.Visible;
                Util.DoEvents();
            }));
        }
        /// <summary>
        /// Método de evento de carregamento da janela principal do autoatendimento
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs startup. On success the menu appears and polling begins; on failure the kiosk
            // shuts down.
            if (InicializaDependencias())
            {
                CarregarTela(TiposTelaAutoatendimento.MenuPrincipal);
            }
            else if (!encerramentoSolicitado)
            {
                encerrarPAA(true);
            }
        }
        /// <summary>
        /// Método de evento de finalização da janela de autoatendimento
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closed(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// Handles keys only while the main menu is shown, no message control is attached, and the
        /// message area is not visible. Any such key stops card polling first.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (viewboxBackground.Child is TelaAutoAtendimentoMenuPrincipal && !(viewboxBackgroundApresentarMensagem.Child is TelaAutoAtendimentoApresentarMensagemUsuario) && !viewboxBackgroundApresentarMensagem.Visibility.Equals(Visibility.Visible))
                {
                    EncerrarLeituraCartaoColetora();
                    switch (e.Key)
                    {
                        case Key.Escape:
                            {
                                e.Handled = true;
                                // Escape asks whether to leave. Yes shuts down through
                                // encerrarPAA; no restarts polling.
                                if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Autoatendimento", "Deseja ir para o menu do sistema?", TiposMensagem.Pergunta, false))
                                {
                                    encerrarPAA(true);
                                }
                                else
                                {
                                    //Inicia a task de leitura do cartão na coletora novamente caso o cliente volte para fazer outro abastecimento
                                    IniciarLeituraCartaoColetora();
                                }
                                break;
                            }
                        // Windows keys are marked handled so they cannot take the customer out of
                        // the kiosk.
                        case Key.LWin:
                        case Key.RWin:
                            {
                                e.Handled = true;
                                break;
                            }
                    }
                }
            }));
        }

        /// <summary>
        /// Método executado quando a coletora de cartões retorna o status do cartão na coletora
        /// </summary>
        private void PAALeituraStatusColetora()
        {
            // Reads the card number through the collector status. With a number, it searches for
            // fuellings and, if none are found, returns the card and resumes polling. Without a
            // number, it only resumes polling.
            CacheDados.gravaLogPaa("Iniciando validação status da coletora");
            string numeroCartao = null;
            //Carregar o cartão, travar e validar se existe abastecimento, caso exista mostra a tela de emissão dos cupons
            if (ColetoraMT163.ValidarStatusColetoraComLeituraNumeroCartao(out numeroCartao) && !numeroCartao.IsNullOrEmpty())
            {
                CacheDados.gravaLogPaa("Coletora retornou status com sucesso e fez leitura do cartão número: " + numeroCartao);
                // The timer can be nulled by shutdown or a key press while the read runs on the
                // pool thread; then the search is skipped.
                if (this.timerLeituraColetora != null)
                {
                    if (!ValidarAbastecimentosLeituraCartaoColetora(numeroCartao))
                    {
                        // No fuellings or no shift: the card goes back to the customer before
                        // polling restarts.
                        ColetoraMT163.LiberarCartao();
                        ControladorExecucaoTimerColetora(true);
                    }
                }
            }
            else
            {
                CacheDados.gravaLogPaa("Não foi possível validar status coletora");
                ControladorExecucaoTimerColetora(true);
            }
        }
        /// <summary>
        /// Método para iniciar ou parar o timer de leitura da coletora
        /// </summary>
        /// <param name="iniciar"></param>
        private void ControladorExecucaoTimerColetora(bool iniciar)
        {
            // Start and Stop errors are swallowed, so calls that race with disposal do nothing.
            try
            {
                if (this.timerLeituraColetora != null)
                {
                    if (iniciar)
                    {
                        this.timerLeituraColetora.Start();
                    }
                    else
                    {
                        this.timerLeituraColetora.Stop();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Método para validar os abastecimentos dependendo do número do cartão lido na coletora
        /// </summary>
        /// <param name="numeroCartao"></param>
        /// <returns></returns>
        private bool ValidarAbastecimentosLeituraCartaoColetora(string numeroCartao)
        {
            // Runs on the UI thread because it changes screens. It returns true only when a bill
            // was found and the CPF screen is shown with the card locked. The finally hides the
            // status text in every case.
            try
            {
                return this.Dispatcher.Invoke(new Func<bool>(() =>
                {
                    if (numeroCartao.IsNullOrEmpty())
                    {
                        CacheDados.gravaLogPaa("Não possui número de cartão para realizar busca dos abastecimentos");
                        return false;
                    }
                    else
                    {
                        // Fuellings are searched only when the base PDV has an open shift.
                        if (VendaAuto.VerificaTurnoAberto(VendaAuto.RetornaNumeroPdv()))
                        {
                            AguardarProgresso.Exibir(null, "Buscando abastecimentos");

                            //Busca todos os abastecimentos do cliente pelo cartão RFID
                            preConta = VendaAuto.LeituraRFID(numeroCartao);
                            // A null bill means no pending fuellings for this card.
                            if (preConta != null && numeroCartao.Length > 0)
                            {
                                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Abastecimento(s) encontrado(s)");
                                if (ColetoraMT163.IsLedAtivado)
                                    ColetoraMT163.DesligarLed();

                                // The screen changes before the card is locked; the CPF screen
                                // step also stops polling.
                                CarregarTela(TiposTelaAutoatendimento.TelaCapturaCpfNota);

                                //Trava o cartão dentro da coletora
                                ColetoraMT163.ManterCartaoTravado();
                                return true;
                            }
                            else
                            {
                                // After the one-second pause and the message, the next tick is set
                                // to 3000 ms so the customer can take the card back.
                                Thread.Sleep(1000);
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem abastecimentos para o cartão inserido.", TiposMensagem.Informacao);
                                if (this.timerLeituraColetora != null)
                                    this.timerLeituraColetora.Interval = 3000;
                                return false;
                            }
                        }
                        else {
                            // No open shift: the customer is sent to the staffed PDV and the card
                            // is returned by the caller.
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi identificado um turno disponível para iniciar os pagamentos.\n\rDirija-se até o PDV convencional.", TiposMensagem.Atencao, "Autoatendimento");
                            return false;
                        }
                    }
                        
                    
                }));
            }
            finally
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }
        }

        /// <summary>
        /// Turns the payment screen's controls on or off only when that screen is in the main area.
        /// </summary>
        private void PAAHabilitaComponentesTelaPagamento(bool habilita)
        {
            if (viewboxBackground.Child is TelaAutoatendimentoPagamento)
            {
                (viewboxBackground.Child as TelaAutoatendimentoPagamento).ControlesHabilitados = habilita;
            }
        }

        /// <summary>
        /// Método para iniciar o processo de pagamento no PAA
        /// </summary>
        private void PAAIniciarPagamento(PagamentoAutoatendimentoEventArgs pagamentoAutoatendimento)
        {
            // Controls are disabled so a second payment cannot start; they are re-enabled only
            // when payment fails.
            PAAHabilitaComponentesTelaPagamento(false);
            Util.GerarLog(TiposLog.AutoatendimentoPagamentos, $"Inicio da venda autoatendimento: {DateTime.Now}");

            AguardarProgresso.Exibir(null, "Aguarde...", "Iniciando processo de pagamento");
            try
            {
                // Set after the first progress display; from now on, hide requests keep the
                // overlay up until the finally.
                isRealizandoVenda = true;

                if (!Sistema.TecladoMouseTravados && CacheDados.ExecutandoAplicativoPAA)
                {
                    Util.GerarLog(TiposLog.AutoatendimentoPagamentos, "Teclado e mouse travados");
                }

                string erroEncontrado = "";
                string extratoSAT = "";

                AguardarProgresso.Exibir(null, "Aguarde...", "Validando os itens e o tipo de pagamento");

                //Cria a venda base com os itens de abastecimento passados para os mesmos serem validados posteriormente
                var saleRequestAutoAtendimento = new SaleRequestAutoAtendimento()
                {
                    Uid = Guid.NewGuid(),
                    Payments = new List<Payments>
                    {
                        new Payments()
                        {
                            // Payment Id is 2 for credit or debit card and 3 for any other choice.
                            // The single payment covers the whole net value with no change,
                            // discount or addition.
                            Id = new[] { FormaDePagamentoPAA.CreditCard, FormaDePagamentoPAA.DebitCard }.Contains(pagamentoAutoatendimento.FormaDePagamento) ? 2 : 3,
                            Value = preConta.ValorTotalLiquido,
                            Troco = 0,
                            Discount = 0,
                            Addition = 0,
                            Tefs = null
                        }
                    },
                    Items = preConta.Itens.Select((item, index) => new Items
                    {
                        Id = (int)item.NumeroItem,
                        Quantity = item.Quantidade,
                        UnitPrice = item.PrecoUnitario,
                        Subtotal = item.ValorTotal,
                        Discount = 0,
                        Addition = 0,
                        Total = item.ValorTotal,
                        FuellingId = item.Id,
                        FuelPumpId = item.Bico.Id

                    }).ToList(),
                    Total = Util.TruncarValor(preConta.ValorTotalLiquido, 2) //Resolve problemas de casas decimais no preenchimento da venda atual e o cancelamento da venda,& no caso de erro ao finalizar o pagamento
                };

                CacheDados.gravaLogPaa("Truncando valor total da venda");
                // The truncated total is stored in valorTotal, which FinalizarPagamento uses as
                // the amount to charge, so this must run before that call.
                valorTotal = saleRequestAutoAtendimento.Total;
                // AddPayment takes preConta by ref and may replace the bill used by the steps
                // below.
                VendaAuto.AddPayment(saleRequestAutoAtendimento, (int)Sistema.NumeroTerminal, ref preConta);

                CacheDados.gravaLogPaa("Criando a venda atual");
                // Fills the current sale from the request and the bill; the later cancellation
                // paths undo this same sale.
                VendaAuto.PreencherVendaAtual(saleRequestAutoAtendimento, preConta, true);

                CacheDados.gravaLogPaa("Venda atual criada");

                CacheDados.gravaLogPaa("Recuperando a ficha pre conta");
                // Uses the bill's own ficha id when positive, otherwise the first ficha linked to
                // the bill. If neither exists, reading Id throws and the finally still runs.
                Data.FichaPreConta fichaPreConta = (preConta.IdFichaPreConta > 0) ? DAO.RecuperarUnico<Data.FichaPreConta>(preConta.IdFichaPreConta) : Sistema.Sessao.QueryOver<Data.FichaPreConta>().Where(i => i.PreConta.Id == preConta.Id).Take(1).SingleOrDefault();
                CacheDados.gravaLogPaa("Ficha pre conta recuperada");

                // The ficha is settled before payment, and a payment failure then cancels the
                // sale.
                VendaAuto.tratarBaixaFichaPreConta(fichaPreConta.Id.ToString(), true);
                // The sale uses the default OUTROS payment form, and the customer's choice travels
                // in the event args.
                if (this.FinalizarPagamento(Business.FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.OUTROS), pagamentoAutoatendimento))
                {
                    AguardarProgresso.Exibir(null, "Aguarde...", "Finalizando operação");
                    //Envia os cupons fiscais para impressão quando a venda for finalizada com sucesso
                    if (VendaAuto.VendaPagamento(Sistema.PDV.Id, out erroEncontrado, ref preConta, out extratoSAT, out bool coletarCartao))
                    {
                        // Shows the print screen, which calls PAAImprimirComprovanteSAT with the
                        // extract, and waits for it.
                        TelaAutoatendimentoImprimirComprovantes telaImprimirComprovantePAA = new TelaAutoatendimentoImprimirComprovantes(PAAImprimirComprovanteSAT, extratoSAT);
                        AddUserControl(telaImprimirComprovantePAA, true);
                        telaImprimirComprovantePAA.Aguardar();

                        CacheDados.gravaLogPaa("Pagamento realizado com sucesso");
                        CacheDados.gravaLogPaa("Coletando cartão do cliente");

                        AguardarProgresso.Exibir(null, "Aguarde...", "Coletando cartão");
                        //Reter e coletar o cartão do cliente com sucesso após o processo de finalização
                        if (coletarCartao)
                        {
                            CacheDados.gravaLogPaa("Coleta do cartão realizada com sucesso");
                            AguardarProgresso.Exibir(null, "Aguarde...", "Abrindo a cancela");
                            ColetoraMT163.ColetarCartao();

                            //Abre a cancela
                            var modoAberturaCancela = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ModoAberturaCancela);
                            Cancela.AbrirCancela(modoAberturaCancela);
                        }
                        else
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Problemas no pagamento. Por favor, informe ao frentista.", TiposMensagem.Informacao);
                            CacheDados.gravaLogPaa("Pagamento realizado com sucesso");
                            //Não foi possível reter o cartão do cliente na máquina e passa o envento de libera o cartão na máquina
                            CacheDados.gravaLogPaa("Não obteve resposta da coletora, devolvendo o cartão para o cliente");
                            // Otherwise the customer is told to see staff and gets the card back.
                            ColetoraMT163.LiberarCartao();
                        }

                        // The end screen waits for the customer, then returns to the menu.
                        CarregarTela(TiposTelaAutoatendimento.TelaFinalizacaoPagamento);
                    }
                    else
                    {
                        try
                        {
                            
                            // The fiscal document failed after payment, so the sale and payment
                            // are cancelled and the card is returned.
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível realizar a emissão do documento fiscal.\n\nA venda e o pagamento serão cancelados.", TiposMensagem.Erro);
                            Util.GerarLog(TiposLog.AutoatendimentoPagamentos, erroEncontrado);

                            //Realiza o cancelamento da venda e retorna o cartão para o cliente na máquina
                            Util.GerarLog(TiposLog.AutoatendimentoPagamentos, "Erro ao finalizar a venda. Realizando cancelamento da operação...");
                            AguardarProgresso.Exibir(null, "Aguarde...", "Realizando cancelamento do pagamento");
                            // The pause keeps the cancellation progress text on screen before the
                            // call.
                            Thread.Sleep(1500);

                            VendaAuto.CancelarVenda(Business.PDV.VendaAtual, true, true, (int)Sistema.NumeroTerminal, out erroEncontrado);
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Pagamento cancelado com sucesso.\n\nPor favor, refaça a operação ou dirija - se ao guichê de atendimento.", TiposMensagem.Informacao);
                            ColetoraMT163.LiberarCartao();

                            if (!string.IsNullOrEmpty(erroEncontrado))
                                Util.GerarLog(TiposLog.AutoatendimentoPagamentos, erroEncontrado);

                            // After a successful cancellation the kiosk returns to the menu, which
                            // restarts polling.
                            CarregarTela(TiposTelaAutoatendimento.MenuPrincipal);
                        }
                        catch (Exception ex)
                        {
                            // If cancelling throws, the kiosk only logs and tells the customer to
                            // see staff; the current screen stays.
                            Util.GerarLog(TiposLog.AutoatendimentoPagamentos, ex.Message);
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível realizar o cancelamento do pagamento.\n\nPor favor dirija - se ao guichê de atendimento.", TiposMensagem.Erro);
                        }
                    }

                    // The database session is cleared after every sale that reached payment,
                    // whatever its outcome.
                    DAO.LimparSessaoAcessoBancoDados();//Realizado por causa de erros de session locked do nhibernate (#73)

                    Util.GerarLog(TiposLog.AutoatendimentoPagamentos, $"Fim da venda autoatendimento: {DateTime.Now}");
                }
                else
                {
                    // Payment failed before any document: the sale is cancelled, and the payment
                    // screen's controls come back so the customer can try again.
                    AguardarProgresso.Exibir(this, "Finalizando cancelamento");
                    VendaAuto.CancelarVenda(Business.PDV.VendaAtual, true, true, (int)Sistema.NumeroTerminal, out erroEncontrado);
                    Util.GerarLog(TiposLog.AutoatendimentoPagamentos, $"Erro ao finalizar pagamento. Tipo pagamento: {pagamentoAutoatendimento.FormaDePagamento}");
                    PAAHabilitaComponentesTelaPagamento(true);
                }
            }
            finally
            {
                // Always clears the sale flag, hides progress and unlocks keyboard and mouse if
                // they were locked.
                isRealizandoVenda = false;
                AguardarProgresso.Ocultar();
                if (Sistema.TecladoMouseTravados)
                    Sistema.TravarTecladoMouse(false);
            }
        }

        /// <summary>
        /// Prints the SAT extract while showing progress and returns the printer result to the
        /// print screen.
        /// </summary>
        private bool PAAImprimirComprovanteSAT(string textoExtrato)
        {
            {
                try
                {
                    AguardarProgresso.Exibir(null, "Realizando impressão do cupom fiscal");
                    return ComunicacaoSAT.ImprimirExtratoCFeSAT(textoExtrato);
                }
                finally
                {
                    AguardarProgresso.Ocultar();
                }
            }
        }

        /// <summary>
        /// Método para voltar a tela de captura do documento do autoatendimento
        /// </summary>
        private void PAAVoltar()
        {
            // Goes back to the tax-ID screen, which keeps the card locked and polling stopped.
            AguardarProgresso.Exibir(null, "Aguarde...", "");
            //Volta para a tela de captura do CPF/CNPJ do atendimento
            CarregarTela(TiposTelaAutoatendimento.TelaCapturaCpfNota);
            AguardarProgresso.Ocultar();
        }
        /// <summary>
        /// Método para cancelar o pagamento do autoatendimento caso o cliente clique cancelar
        /// </summary>
        private void PAACancelarOperacao()
        {
            // Frees the bill's fuellings, returns the card, turns the LED on if needed and reloads
            // the menu, which restarts polling.
            AguardarProgresso.Exibir(null, "Aguarde...", "Cancelando operação");
            try
            {
                //Libera todos os abastecimentos ao clicar em cancelar operação
                VendaAuto.LiberarAbastecimentos(preConta);

                //Libera o cartão da coletora caso ele tenha sido bloqueado e inicia a nova leitura do cartão
                ColetoraMT163.LiberarCartao();
                if (!ColetoraMT163.IsLedAtivado)
                    ColetoraMT163.LigarLed();

                //Volta para a tela principal do autoatendimento
                CarregarTela(TiposTelaAutoatendimento.MenuPrincipal);
            }
            finally
            {
                AguardarProgresso.Ocultar();
            }
        }
        /// <summary>
        /// Método para validar a entrada de dado do autoatendimento
        /// </summary>
        /// <param name="valor"></param>
        /// <param name="numeroMinimoDigitos"></param>
        /// <param name="numeroMaximoDigitos"></param>
        /// <returns></returns>
        private bool ValidaEntradaDadoNumerico(string valor, int numeroMinimoDigitos, int numeroMaximoDigitos)
        {
            // Accepts a value only when its length is within the bounds and it passes the CPF or
            // CNPJ check; for example, 11 digits go through the CPF test and 14 through the CNPJ
            // test. A bad length shows a message, while a bad check digit just returns false.
            AguardarProgresso.Exibir(null, "Aguarde...", "Realizando validação");
            try
            {
                if((valor.Length >= numeroMinimoDigitos) && (valor.Length <= numeroMaximoDigitos))
                {
                    return (valor.CPFValido() || valor.CNPJValido());
                }

                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A quantidade de dígitos não corresponde ao mínimo e máximo permitidos." + Environment.NewLine + "Por favor, tente novamente.", TiposMensagem.Informacao);
                return false;
            }
            catch(Exception e)
            {
                // Any exception, such as a null value, is logged and counts as invalid.
                CacheDados.gravaLogPaa("Não foi possível validar entrada de dado numérico. " + e.Message);
                return false;
            }
        }
        /// <summary>
        /// Método para validar a entrada de dado alfa numerico do autoatendimento
        /// </summary>
        /// <param name="valor"></param>
        /// <param name="numeroMinimoDigitos"></param>
        /// <param name="numeroMaximoDigitos"></param>
        /// <returns></returns>
        private bool ValidaEntradaDadoAlfanumerico(string valor, int? numeroMinimoDigitos, int? numeroMaximoDigitos)
        {
            // Checks only the length. With a null bound, the lifted comparison is false, so the
            // value is rejected with the length message.
            AguardarProgresso.Exibir(null, "Aguarde...", "Realizando validação");
            try
            {
                if((valor.Length >= numeroMinimoDigitos) && (valor.Length <= numeroMaximoDigitos))
                {
                    return true;
                }

                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A quantidade de dígitos não corresponde ao mínimo e máximo permitidos." + Environment.NewLine + "Por favor, tente novamente.", TiposMensagem.Informacao);
                return false;
            }
            catch(Exception e)
            {
                CacheDados.gravaLogPaa("Não foi possível validar entrada de dado alfanumérico. " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Callback of the alphanumeric screen. An empty value or a valid one ends the wait; an
        /// invalid one keeps the screen waiting.
        /// </summary>
        private void PAAValidaEntradaAlfaNumerica(string valor, int? numeroMinimoDigitos, int? numeroMaximoDigitos)
        {
            TelaAutoatendimentoEntradaDadoAlfanumerico telaEntradaAlfaNumerica = viewboxBackground.Child as TelaAutoatendimentoEntradaDadoAlfanumerico;

            bool itemInvalido = false;
            try
            {
                if (valor.IsNullOrEmpty() || ValidaEntradaDadoAlfanumerico(valor, numeroMinimoDigitos, numeroMaximoDigitos))
                {
                    return;
                }
                else
                {
                    itemInvalido = true;
                }
            }
            finally
            {
                // The finally writes the typed value back and sets whether the screen keeps
                // waiting, on every path, including the early return.
                telaEntradaAlfaNumerica.ValorDigitado = valor;
                telaEntradaAlfaNumerica.ContinuarAguardando = itemInvalido;
            }

        }

        /// <summary>
        /// Callback of the numeric entry screen. Empty input is accepted, and invalid input keeps
        /// the screen waiting without a message of its own.
        /// </summary>
        private void PAAValidaPromocao(string valor, int numeroMinimoDigitos, int numeroMaximoDigitos)
        {
            TelaAutoatendimentoEntradaDadoNumerico telaEntradaNumerica = viewboxBackground.Child as TelaAutoatendimentoEntradaDadoNumerico;

            bool itemInvalido = false;
            try
            {
                if (valor.IsNullOrEmpty() || ValidaEntradaDadoNumerico(valor, numeroMinimoDigitos, numeroMaximoDigitos))
                {
                    return;
                }
                else
                {
                    itemInvalido = true;
                }
            }
            finally
            {
                telaEntradaNumerica.ValorDigitado = valor;
                telaEntradaNumerica.ContinuarAguardando = itemInvalido;
            }
        }

        /// <summary>
        /// An empty entry or a valid CPF/CNPJ is stored on the bill and saved before the payment
        /// screen opens. An empty entry means no tax ID on the receipt.
        /// </summary>
        private void PAAValidaCPFCNPJ(string valor, int numeroMinimoDigitos, int numeroMaximoDigitos)
        {
            if (valor.IsNullOrEmpty() || ValidaEntradaDadoNumerico(valor, numeroMinimoDigitos, numeroMaximoDigitos))
            {
                // Neste momento o número do CPF ou CNPJ são registrados na pré-conta 28.02.22.
                preConta.CPF_CNPJ_Consumidor = valor;
                DAO.Salvar(preConta);

                CarregarTela(TiposTelaAutoatendimento.TelaPagamento);

            }
            else
            {
                // An invalid document leaves the CPF screen in place for another try.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível validar o nº do documento digitado." + Environment.NewLine + "Por favor, tente novamente.", TiposMensagem.Informacao);
            }
        }

        /// <summary>
        /// Método para encerrar o aplicativo do autoatendimento
        /// </summary>
        private void encerrarPAA( bool finalizarSistema)
        {
            // Shuts the kiosk down: it stops polling, returns the card, closes the collector and
            // devices, clears the screens and ends the PDV. The finally always unhooks the static
            // handlers and closes the window.
            AguardarProgresso.Exibir(this, "Aguarde...", "Preparando encerramento do autoatendimento");
            try
            {
                // encerramentoSolicitado tells InicializaDependencias that shutdown has started
                // during the ECF check.
                encerramentoSolicitado = true;
                encerrarAplicacao = finalizarSistema;

                //Interrompe o timer de leitura da coletora de cartões
                if (this.timerLeituraColetora != null)
                {
                    // The timer is stopped and dropped first so no tick can touch the collector
                    // after it is closed.
                    this.timerLeituraColetora.Stop();
                    this.timerLeituraColetora.Dispose();
                    this.timerLeituraColetora = null;
                }

                AguardarProgresso.Exibir(this, "Aguarde...", "Encerrando comunicação com coletora de cartões");
                //Libera o cartão na maquina caso exista e desliga o led caso esteja ativado
                ColetoraMT163.LiberarCartao();
                // The card is released and the LED turned off before the collector link is closed.
                ColetoraMT163.DesligarLed();
                //Encerra a comunicação com a coletora de cartões
                Coletora.EncerrarComunicacao();

                // When called with false, the whole system still ends if the current user has no
                // permission outside "1", "1.1" and "1.1.1"; for example, a user with "1" and
                // "1.1" only ends the system, while one with "2.3" does not.
                if (!finalizarSistema)
                {
                    try
                    {
                        List<PermissaoAcesso> permissoesUsuarioPAA = Business.Usuario.ObterPermissoesEfetivas(Sistema.UsuarioAtual);
                        finalizarSistema = !permissoesUsuarioPAA.Exists(p => p.Codigo.Equals("1") == false && p.Codigo.Equals("1.1") == false && p.Codigo.Equals("1.1.1") == false);
                    }
                    catch (Exception e)
                    {
                        Util.GerarLog(TiposLog.AutoatendimentoPagamentos, "ERRO na finalização do PAA: " + e.GetExceptionDetails());
                    }
                }

                if (Sistema.UtilizaImpressoraCheques)
                    Business.Cheque.FecharPorta(false);

                // Screens are detached before Business.PDV.Finalizar so no control stays in a
                // Viewbox.
                viewboxBackground.Child = null;
                viewboxBackgroundAguardeProgresso.Child = null;
                viewboxBackgroundApresentarMensagem.Child = null;

                Business.PDV.Finalizar(finalizarSistema);
            }
            finally
            {
                AguardarProgresso.Ocultar();

                // Removal matches on target and method, so these new delegate instances remove the
                // ones added in the constructor.
                AguardarProgresso.AutoatendimentoAguardeProgressoExibir -= new AguardarProgresso.EventoTelaAutoatendimentoAguardeProgressoExibir(ExibirTelaAguardeProgresso);
                AguardarProgresso.AutoatendimentoAguardeProgressoOcultar -= new AguardarProgresso.EventoTelaAutoatendimentoAguardeProgressoOcultar(OcultarTelaAguardeProgresso);
                ComunicacaoUsuario.AutoatendimentoApresentarMensagemOK -= new ComunicacaoUsuario.EventoAutoatendimentoApresentarMensagemOK(ApresentarMensagem);
                ComunicacaoUsuario.AutoatendimentoApresentarMensagemSimNao -= new ComunicacaoUsuario.EventoAutoatendimentoApresentarMensagemSimNao(ApresentarMensagem);
                ComunicacaoUsuario.AutoatendimentoSolicitarEntradaDadoNumerico -= new ComunicacaoUsuario.EventoAutoatendimentoSolicitarEntradaDadoNumerico(SolicitarEntradaDadoNumerico);
                ComunicacaoUsuario.AutoatendimentoSolicitarEntradaDadoAlfanumerico -= new ComunicacaoUsuario.EventoAutoatendimentoSolicitarEntradaDadoAlfanumerico(SolicitarEntradaDadoAlfanumerico);
                Business.PDV.EventoSolicitacaoEncerramento -= new Business.PDV.DelegateEventoSolicitacaoEncerramento(encerrarPAA);

                Util.ExecutandoAplicativoPAA = false;
                // Closing the window comes last, after the app flag is cleared.
                this.Close();
            }
        }

        #region Métodos para execução dos controles auxiliares, como impressora não fiscal

        /// <summary>
        /// Cria uma thread para realizar a criação dos controles auxiliares de NFC-e (em uma thread paralela para 
        /// reduzir o tempo de abertura do sistema), assim que o sistema é aberto.
        /// </summary>
        private void executarInicializacaoAssincronaControlesAuxiliaresNFCe()
        {
            // Lowest priority and IsBackground keep the setup from competing with the UI or
            // holding the process open.
            threadInicializacaoAssincronaControlesAuxiliaresNFCe = new Thread(new ThreadStart(iniciarControlesAuxiliaresNFCe));
            threadInicializacaoAssincronaControlesAuxiliaresNFCe.IsBackground = true;
            threadInicializacaoAssincronaControlesAuxiliaresNFCe.Priority = ThreadPriority.Lowest;
            threadInicializacaoAssincronaControlesAuxiliaresNFCe.Start();
        }

        /// <summary>
        /// Cria uma thread para realizar a criação dos controles auxiliares de NFS-e (em uma thread paralela para 
        /// reduzir o tempo de abertura do sistema), assim que o sistema é aberto.
        /// </summary>
        private void executarInicializacaoAssincronaControlesAuxiliaresNFSe()
        {
            threadInicializacaoAssincronaControlesAuxiliaresNFSe = new Thread(new ThreadStart(iniciarControlesAuxiliaresNFSe));
            threadInicializacaoAssincronaControlesAuxiliaresNFSe.IsBackground = true;
            threadInicializacaoAssincronaControlesAuxiliaresNFSe.Priority = ThreadPriority.Lowest;
            threadInicializacaoAssincronaControlesAuxiliaresNFSe.Start();
        }

        /// <summary>
        /// Método utilizado como a thread de criação dos controles auxiliares de NFC-e
        /// </summary>
        private void iniciarControlesAuxiliaresNFCe()
        {
            Util.GerarLog(TiposLog.AplicativoPrincipal, "Inicializada thread de criação de controles auxiliares de NFC-e: ID " +
                Thread.CurrentThread.ManagedThreadId.ToString());

            // Each worker thread forces lazy loading before touching the database and, when
            // per-thread connections are used, removes its own connection at the end.
            CacheDados.ForcarLazyLoad = true; //Evita que ocorra erros de session lock devido à acesso simultâneo de múltiplas threads

            try
            {
                //Cria os controles auxiliares utilizados no sistema de NFC-e
                Business.NFCe.IniciarControlesAuxiliares();

                atualizarMensagemAlertaSituacaoNFCe();
                atualizarMensagemAlertaValidadeCertificadoDigitalInvoiCy();
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.InicializacaoSistema, "ERRO na inicialização dos controles auxiliares de NFC-e: " + ex.GetExceptionDetails());
            }

            //Remove a conexão utilizada pela thread de acesso ao banco de dados
            if (Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread)
                Sistema.Conexao.RemoverConexaoReferenteThreadAtual();

            Util.GerarLog(TiposLog.AplicativoPrincipal, "Encerrando thread de criação de controles auxiliares de NFC-e: ID " +
                Thread.CurrentThread.ManagedThreadId.ToString());
        }

        private void atualizarMensagemAlertaSituacaoNFCe()
        {
            // Fetches the current NFC-e contingency alert and stores it only when it differs from
            // the last one.
            string msgAlertaSituacaoNFCe = Business.NFCe.ObterMensagemAlertaContingencia();

            // Somente notifica o controle para reapresentar SE a mensagem de alerta mudou em relação à anterior. Evita acesso 
            //indevido ao controle de objetos UI originados em threads diferentes da Main Thread
            if (msgAlertaSituacaoNFCe != ultimaMsgAlertaSituacaoNFCe)
            {
                ultimaMsgAlertaSituacaoNFCe = msgAlertaSituacaoNFCe;
            }
        }

        private void atualizarMensagemAlertaValidadeCertificadoDigitalInvoiCy()
        {
            // Skipped when NFC-e is emitted through MIDe, because the certificate check does not
            // apply then.
            if (CacheDados.EmitirNFCePeloMIDe) return;

            string msgAlertaValidadeCertificado = Business.NFCe.ObterMensagemValidadeCertificadoDigitalInvoiCy();

            // Somente notifica o controle para reapresentar SE a mensagem de alerta mudou em relação à anterior. Evita acesso 
            //indevido ao controle de objetos UI originados em threads diferentes da Main Thread
            if (msgAlertaValidadeCertificado != ultimaMsgAlertaValidadeCertificado)
            {
                ultimaMsgAlertaValidadeCertificado = msgAlertaValidadeCertificado;
            }
        }

        /// <summary>
        /// Método utilizado como a thread de criação dos controles auxiliares de NFS-e
        /// </summary>
        private void iniciarControlesAuxiliaresNFSe()
        {
            // Same pattern as the NFC-e setup: it logs, creates the controls, refreshes the RPS
            // alert and releases its connection.
            Util.GerarLog(
                TiposLog.AplicativoPrincipal,
                "Inicializada thread de criação de controles auxiliares de NFS-e: ID " + Thread.CurrentThread.ManagedThreadId.ToString());

            CacheDados.ForcarLazyLoad = true; //Evita que ocorra erros de session lock devido à acesso simultâneo de múltiplas threads

            try
            {
                //Cria os controles auxiliares utilizados no sistema de NFS-e
                Business.NFSe.IniciarControlesAuxiliares();

                atualizarMensagemAlertaSituacaoRPS();
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Erros, "ERRO na inicialização dos controles auxiliares de NFS-e: " + ex.GetExceptionDetails());
            }

            //Remove a conexão utilizada pela thread de acesso ao banco de dados
            if (Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread)
                Sistema.Conexao.RemoverConexaoReferenteThreadAtual();

            Util.GerarLog(
                TiposLog.AplicativoPrincipal,
                "Encerrando thread de criação de controles auxiliares de NFS-e: ID " + Thread.CurrentThread.ManagedThreadId.ToString());
        }

        private void atualizarMensagemAlertaSituacaoRPS()
        {
            string msgAlertaSituacaoRPS = Business.NFSe.ObterMensagemAlertaContingencia();

            // Somente notifica o controle para reapresentar SE a mensagem de alerta mudou em relação à anterior. Evita acesso 
            //indevido ao controle de objetos UI originados em threads diferentes da Main Thread
            if (msgAlertaSituacaoRPS != ultimaMsgAlertaSituacaoRPS)
            {
                ultimaMsgAlertaSituacaoRPS = msgAlertaSituacaoRPS;
            }
        }

        #endregion

        #region Método de tratamento da atualização do banco de dados do Fire Bird com os dados da retaguarda

        /// <summary>
        /// Runs only in the PDV app. It passes AliquotasImpostoTotal_MigrarAliquotas as the
        /// migration step to the restructuring routine.
        /// </summary>
        private void verificarRetaguardaPreparadaDeOlhoNoImposto()
        {

            if (!CacheDados.ExecutandoAplicativoPDV) return; //Só necessário ser executado no PDV

            //Verifica a preparação da retaguarda para inicialização do PDV 
            DelegateMetodoMigrarAliquotas metodoMigrarAliquotasTemporariasParaDefinitivas = new DelegateMetodoMigrarAliquotas(AliquotasImpostoTotal_MigrarAliquotas);

            AliquotasImpostoTotal.ReestruturarDadosLeiDeOlhoNoImposto(metodoMigrarAliquotasTemporariasParaDefinitivas);
        }


        /// <summary>
        /// Replicates the first tax-rate table and fills the second only when the first reported
        /// zero records. It returns true only when the count is still zero after those calls.
        /// </summary>
        private bool AliquotasImpostoTotal_MigrarAliquotas()
        {
            int qtdRegistrosRetaguarda = 0;

            //Atualiza a conexão de banco de dados utilizada pela thread (isso pode ser necessário em casos onde é necessária a conexão de uma conexão específica de uma thread da criação do menu)
            Replicador.Business.Replicador.IniciarRegistroConexaoAtual(Sistema.Sessao, Sistema.Conexao);
            // Progress events from the initial replication go to the PDV's handler.
            Replicador.Business.Replicador.ProgressoReplicacaoInicial += PDV.Replicador_ProgressoReplicacaoInicial;
            Replicador.Business.Replicador.ReplicarTabelaPFWin("PERFIL_IBPT", "PERFIL_IBPT", ref qtdRegistrosRetaguarda, false);

            // Both calls share qtdRegistrosRetaguarda, so a non-zero count from the first call
            // skips the second and makes the method return false.
            if (qtdRegistrosRetaguarda == 0)   // Chamamos a segunda tabela somente se o retorno da 1a for 0. Caso contrario  da pau e trava.
                Replicador.Business.Replicador.ReplicarTabelaPFWin("ALIQUOTAS_IBPT", "ALIQUOTAS_IBPT", ref qtdRegistrosRetaguarda, false);

            return qtdRegistrosRetaguarda == 0;
        }

        #endregion

        #region Método de tratamento da inicialização do ECF

        /// <summary>
        /// Realiza a verificação completa do ECF: se está conectado, configurado, tratamento de documento aberto e estações 
        ///de comunicação. 
        /// Se ocorrer perda da comunicação com o ECF, grava um log explicando o ocorrido e uma mensagem é apresentada ao usuário, 
        ///dizendo que o sistema entrará em funcionamento no modo de consultas.
        /// </summary>
        private bool realizarVerificacaoCompletaECF()
        {
            // Runs the full ECF check. On success it marks the ECF initialized and records the
            // last Z reduction. On each failure it sets ecf_OK and mensagemFalhaECF as the caller
            // expects.
            bool closeApplication;

            ResultadoMetodo resultadoInicializacao = ComunicacaoECF.InicializarECF(out closeApplication);

            //Se ecf_OK = false: impressora fiscal desconfigurada (QtdeAliquotasTransportadas = 0) ou desconectada

            if (closeApplication)
            {
                //Apresenta uma mensagem informando o motivo do encerramento do sistema, se a mensagem estiver preenchida
                if (!resultadoInicializacao.Mensagem.IsNullOrTrimEmpty())
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(resultadoInicializacao.Mensagem, TiposMensagem.Atencao);

                encerrarPAA(true);
                // Shutdown has already started here. The caller detects it through
                // encerramentoSolicitado, not through this return value.
                return true;
            }
            else if (!resultadoInicializacao.Sucesso)
            {
                //Apresenta uma mensagem informando o motivo da falha na inicialização do ECF, se a mensagem estiver preenchida
                if (!resultadoInicializacao.Mensagem.IsNullOrTrimEmpty())
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(resultadoInicializacao.Mensagem, TiposMensagem.Erro);

                // The failure message was already shown, so mensagemFalhaECF is left unchanged.
                return false;
            }

            // A console ECF needs none of the status, authorization or clock checks below.
            if (ComunicacaoECF.Console)
                return true; //Se é ECF Console, não existe a necessidade fazer validações abaixo.

            bool ecfSemComunicacao = false, ecfSemPapel = false, ecfVerificarStatusBematech = false;
            // The three flags come back by ref. The last one asks for the returned status object
            // to be checked below.
            object statusBematechMP4200TH = ComunicacaoECF.VerificarStatusECF(ref ecfSemComunicacao, ref ecfSemPapel, ref ecfVerificarStatusBematech);

            string notificaMsg = string.Empty;

            //Verifica se ocorreu falha ao obter o status do ECF no comando de inicialização EntradaCaixa
            if (ecfSemComunicacao || ecfSemPapel)
            {
                //Cria uma mensagem de acordo com o problema que houve no ECF
                if (ecfSemComunicacao)
                    notificaMsg = "Não foi possível estabelecer comunicação com o ECF. O sistema será \nexecutado apenas para consulta de informações, com todas as funções fiscais desativadas";
                else if (ecfSemPapel)
                    notificaMsg = "A impressora fiscal está sem papel. O sistema será executado apenas \npara consulta de informações, com todas as funções fiscais desativadas";

                // No communication or no paper shows its own dialog owned by the active window,
                // which is why mensagemFalhaECF is left empty for the caller.
                AguardarProgresso.Ocultar();
                MensagemDetalhe messageBox = new MensagemDetalhe(notificaMsg, string.Empty, TiposMensagem.Erro);
                messageBox.Owner = UIFunctions.ObterJanelaAtiva();
                messageBox.ShowDialog();

                ecf_OK = false;
                mensagemFalhaECF = string.Empty;

                //Interrompe a inicialização do sistema, pois ocorreu falha ao obter o status do ECF
                return false;
            }
            else if (ecfVerificarStatusBematech && !ComunicacaoECF.TratarRetornoECFObjeto(statusBematechMP4200TH, "Houve um problema com a impressora fiscal.\r\nO sistema será executado apenas para consulta de informações.", false))
            {
                ecf_OK = false;
                mensagemFalhaECF = string.Empty;

                //Interrompe a inicialização do sistema, pois ocorreu falha ao obter o status do ECF
                return false;
            }

            //Verifica se a impressora possui autorização de órgão competente
            if (!Fiscal.ValidarAutorizacaoECFConectado(out string mensagem))
            {
                ecf_OK = false;
                // The reason is followed by a line break only when a reason exists; for example,
                // "X" becomes "X" plus a line break plus the fixed text, and an empty reason gives
                // the fixed text alone.
                mensagemFalhaECF = mensagem + (mensagem.IsNullOrTrimEmpty() ? string.Empty : "\r\n") + "O sistema será executado apenas para consulta de informações.\r\nEntre em contato com o suporte técnico.";

                //Interrompe a inicialização do sistema
                return false;
            }

            // Validates that the connected ECF serial number is listed, reusing the mensagem
            // variable for the reason.
            bool ecfListado = Fiscal.ValidarECFListadoCertificado(Sistema.NumeroSerieECFUtilizado, out mensagem);

            if (!ecfListado)
            {
                ecf_OK = false;
                mensagemFalhaECF = mensagem + (mensagem.IsNullOrTrimEmpty() ? string.Empty : "\r\n") + "O sistema será executado apenas para consulta de informações.";

                //Interrompe a inicialização do sistema
                return false;
            }

            bool ecfComErroNaoObteveOQueEnviouEmEntradaCaixa;
            // A clock difference beyond the margin fails the check. The out flag picks the
            // communication-error text; otherwise the message stays empty.
            bool ecfDataHoraDentroMargemArqMFAdicional = Fiscal.ValidarDiferencaDataHoraEcfComputador(out ecfComErroNaoObteveOQueEnviouEmEntradaCaixa);

            if (!ecfDataHoraDentroMargemArqMFAdicional)
            {
                mensagemFalhaECF = string.Empty;

                if (ecfComErroNaoObteveOQueEnviouEmEntradaCaixa)
                    mensagemFalhaECF = "Erro de comunicação com o ECF. O sistema será executado apenas \npara consulta de informações, com todas as funções fiscais desativadas";

                ecf_OK = false;

                //Interrompe a inicialização do sistema
                return false;
            }

            // A pending Z reduction is resolved before open documents are handled.
            ComunicacaoECF.ResolverRZPendente();

            //Verifica se existe cupom fiscal aberto e tenta fechar, caso necessário
            if (!ComunicacaoECF.TratarDocumentoAberto(false, out cupomFiscalAbertoECFNaInicializacao))
                return false;

            //Obtem os dados do ECF
            if (!ComunicacaoECF.ObterDadosECF(cupomFiscalAbertoECFNaInicializacao))
            {
                // The ECF data read uses the open-document result, and a failed read ends the
                // check with the communication text.
                ecf_OK = false;
                mensagemFalhaECF = "Erro de comunicação com o ECF. O sistema será executado apenas \npara consulta de informações, com todas as funções fiscais desativadas";
                return false;
            }

            // Marked initialized before the Z reduction is recorded, which may block today's
            // sales.
            Sistema.InicializacaoECF = true;

            //Na Epson M114, se a última Reduçao Z foi realizada na data atual, gera alerta e bloqueia as vendas (se o estado exigir)
            ComunicacaoECF.GravarDadosUltimaReducaoZ(true, true, out bool estadoBloqueiaVendasHoje, out List<int> idsOperadoresCaixa);

            //Se a i9 foi conectada depois que o ECF já estava inicializado anteriormente, grava a informação de sincronismo
            if (!estadoBloqueiaVendasHoje && !cupomFiscalAbertoECFNaInicializacao)
                ComunicacaoECF.VerificarSincronismoDados();

            // The sync check runs only when the state allows sales today and no receipt was open
            // at startup.
            return true;
        }

        #endregion

        #region Método de execução de tarefas paralelas

        /// <summary>
        /// Every five seconds it runs one pass of executarTarefasParalelas, until the flag is
        /// cleared.
        /// </summary>
        private void executarThreadTarefasParalelas()
        {
            Util.GerarLog(TiposLog.AplicativoPrincipal, "Inicializada thread de tarefas paralelas: ID " +
    Thread.CurrentThread.ManagedThreadId.ToString());

            CacheDados.ForcarLazyLoad = true; //Evita que ocorra erros de session lock devido à acesso simultâneo de múltiplas threads

            //Só sai do laço de repetição quando o sistema é encerrado
            while (continuarThreadTarefasParalelas)
            {
                // Sleeping first gives startup five seconds before the first pass.
                Thread.Sleep(5 * 1000);

                executarTarefasParalelas();
            }

            //Remove a conexão utilizada pela thread de acesso ao banco de dados
            if (Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread)
                Sistema.Conexao.RemoverConexaoReferenteThreadAtual();
        }

        /// <summary>
        /// Realiza a execução de tarefas paralelas
        /// </summary>
        private void executarTarefasParalelas()
        {
            // No tasks run in query mode or before terminouAberturaCaixa is set.
            if (Sistema.ModoConsulta || !terminouAberturaCaixa)
                return;

            // The idle-screen check is cached as a delegate on first use and reused on every pass.
            if (metodoVerificarEstadoInicioOperacao == null)
                metodoVerificarEstadoInicioOperacao = VerificarEstadoInicioOperacaoTelaPrincipal;

            // The session is cleared before each pass so this thread works on fresh data.
            DAO.ForcarLimpezaSessaoAcessoBancoDados(); //Foi necessário implementar este método devido à NH_Profiler tiver acusado a ocorrência de problemas de Session Lock (Issue 73)

            // The flag is checked again between tasks, so a stop request ends the pass after the
            // task in progress.
            if (!continuarThreadTarefasParalelas) return;

            //Verifica se as bombas da Gilbarco perderam ou tiveram o retorno da comunicação por causa de desligamento,
            //mesmo que momentâneo e tenta corrigir. Usado caso elas tenham sido desligadas enquanto o sistema esteve aberto 
            //(tarefa que deve ser realizada periodicamente enquanto o sistema estiver funcionando).
            if (!CacheDados.ExecutandoAplicativoPDA
                && (Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.DADOS_FISCAIS_SOFTWARE_EDIT_BICOS)
                || Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.DADOS_AUTOMACAO)))
            {
                // Runs at most every 10 seconds: a last check at t=0 makes the t=5 s pass skip and
                // the t=10 s pass run. The time is stored only when no operation was in progress,
                // so a busy pass tries again on the next tick.
                if (dataHoraUltimaVerificacaoComunicacaoBicos == DateTime.MinValue ||
                    DateTime.Now.Subtract(dataHoraUltimaVerificacaoComunicacaoBicos).TotalSeconds >= 10) //Realiza a comunicação no máximo a cada 10 segundos
                {
                    //Verifica se existe venda ocorrendo (ou em estágio de pré-venda) no momento atual
                    if (!Business.PDV.VerificarExistenciaOperacaoEmAndamento())
                    {
                        try
                        {
                            // The routine gets the Dispatcher and the idle check so any printing
                            // waits for the kiosk screen to be idle.
                            Fiscal.TratarImpressaoRelatoriosPerdaERetornoComunicacaoBicos(this.Dispatcher, metodoVerificarEstadoInicioOperacao);
                        }
                        catch (Exception ex)
                        {
                            Util.GerarLog(TiposLog.Erros, "ERRO no tratamento de perda/retorno de comunicação dos bicos: " + ex.GetExceptionDetails());
                        }

                        dataHoraUltimaVerificacaoComunicacaoBicos = DateTime.Now;
                    }
                }
            }

            if (!continuarThreadTarefasParalelas) return;

            //Verifica alterações temporárias que ocorrem comumente no sistema remoto. Adicionado em 16/11/2021 para
            //tratar importantes alterações temporárias dos Exchanges do IBPT realizados em 15/11/2021 que não gerou auto-incremento
            //na coluna data_hora da tabela perfil_ibpt e nas colunas de auto-incremento da tabela aliquotas_ibpt, sendo que o ERP já tinha ids maiores.
            try
            {
                // Runs the replicator's temporary checks on every pass; errors are logged.
                Replicador.Business.Replicador.ExecutarVerificacoesTemporarias(false);
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Erros, "ERRO na verificação da atividade da replicação: " + ex.GetExceptionDetails());
            }

            if (!continuarThreadTarefasParalelas) return;

            //Verifica se existe venda ocorrendo (ou em estágio de pré-venda) no momento atual
            if (!Business.PDV.VerificarExistenciaOperacaoEmAndamento())
            {
                // TEF pre-sales waiting for printing are handled only while no sale is in
                // progress.
                try
                {
                    //Inclusão das verificações para finalização das PreVendas realizadas nas máquinas TEF Wifi
                    TEF.VerificarPreVendasTEFImpressaoPendente(this.Dispatcher, metodoVerificarEstadoInicioOperacao);
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Erros, "ERRO no tratamento de pré-contas realizadas nas máquinas TEF WiFi: " + ex.GetExceptionDetails());
                }
            }

            if (!continuarThreadTarefasParalelas) return;

            // NFC-e upkeep runs on each pass: contingency handling, alert refresh, certificate
            // validity (except for MIDe) and numbering-gap monitoring, each with its own catch.
            if (CacheDados.ExecutandoAplicativoPDV && Sistema.NFCeAtiva)
            {
                try
                {
                    //Realiza um tratamento de documentos emitidos em contingência
                    Business.NFCe.ExecutarTratamentosPeriodicos(false);
                    atualizarMensagemAlertaSituacaoNFCe();
                }
                catch (Exception ex)
                {
                    // A contingency failure is also reported to NFCe before it is logged.
                    Business.NFCe.InformarErroTratamentoEventosContingencia();
                    Util.GerarLog(TiposLog.Erros, "ERRO no tratamento das NFC-e's emitidas em contingência: " + ex.GetExceptionDetails());
                }

                if (!CacheDados.EmitirNFCePeloMIDe)
                {
                    if (!continuarThreadTarefasParalelas) return;

                    try
                    {
                        atualizarMensagemAlertaValidadeCertificadoDigitalInvoiCy();
                    }
                    catch (Exception ex)
                    {
                        Util.GerarLog(TiposLog.Erros, "ERRO na verificação da data de validade do certificado digital existente no InvoiCy (NFC-e): " + ex.GetExceptionDetails());
                    }
                }

                if (!continuarThreadTarefasParalelas) return;

                try
                {
                    Business.NFCe.MonitorarSaltosNumeracao();
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Erros, "ERRO no monitoramento de saltos de numeração de NFC-e: " + ex.GetExceptionDetails());
                }
            }

            if (!continuarThreadTarefasParalelas) return;

            if (CacheDados.ExecutandoAplicativoPDV && Sistema.NFSeAtiva)
            {
                try
                {
                    // RPS contingency handling with argument 1, followed by an RPS alert refresh.
                    Business.NFSe.TratarRPSsContingencia(1);
                    atualizarMensagemAlertaSituacaoRPS();
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Erros, "ERRO no tratamento das NFS-e's emitidas em contingência: " + ex.GetExceptionDetails());
                }
            }

            if (!continuarThreadTarefasParalelas) return;

            // Delivery orders are fetched only after the delivery systems were initialized.
            if (CacheDados.ExecutandoAplicativoPDV && GerenciadorDelivery.SistemasDeliveryInicializados)
            {
                GerenciadorDelivery.BuscarPedidos();
            }

            if (!continuarThreadTarefasParalelas) return;

            //Verifica alertas da fila de envio do SAT com objetivo de notificar usuário sobre demora
            if (CacheDados.ExecutandoAplicativoPDV && ComunicacaoSAT.UsarFilaSAT && ComunicacaoSAT.FilaSAT != null && ComunicacaoSAT.FilaSAT.Id > 0)
            {
                // Runs only when the SAT queue is in use and has a stored id.
                try
                {
                    analisarSituacaoFilaSAT();
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Erros, "ERRO na verificação da situação da fila SAT: " + ex.GetExceptionDetails());
                }
            }

            if (!continuarThreadTarefasParalelas) return;

            //Verifica alertas da fila de impressões de documentos com objetivo de notificar usuário sobre demora
            if (CacheDados.ExecutandoAplicativoPDV && Sistema.FilaImpressoesDocumentosPDV != null && Sistema.FilaImpressoesDocumentosPDV.Id > 0)
            {
                try
                {
                    // Runs only when the PDV print queue exists and has a stored id.
                    analisarSituacaoFilasImpressoes();
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Erros, "ERRO na verificação da situação das filas de impressão: " + ex.GetExceptionDetails()); ;
                }
            }

            if (!continuarThreadTarefasParalelas) return;

            //Processa a fila de envio de emails
            if (CacheDados.ExecutandoAplicativoPDV)
            {
                try
                {
                    // Emails waiting for a fiscal document are handled first, then the next emails
                    // in the queue are sent.
                    Business.EnvioEmail.TratarEmailsPendentesAguardandoDocumentoFiscal();
                    Business.EnvioEmail.EnviarProximosEmailsFila();
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Erros, "ERRO no processamento da fila de envio de e-mails: " + ex.GetExceptionDetails());
                }
            }

            if (!continuarThreadTarefasParalelas) return;

            if (CacheDados.ExecutandoAplicativoPDV && Sistema.IntegradorFiscalAtivo)
            {
                try
                {
                    // Handles CF-e records still lacking a fiscal answer, only when the fiscal
                    // integrator is active.
                    ComunicacaoIntegradorFiscal.TratarRespostaFiscalVendaMFE();
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Erros, "ERRO no tratamento dos CF-e's sem RespostaFiscal: " + ex.GetExceptionDetails());
                }
            }

            if (!continuarThreadTarefasParalelas) return;

            // Status queries for sent XMLs run only in the national standard build with that
            // fiscal requirement flag set.
            if (CacheDados.ExecutandoAplicativoPDV && Sistema.VersaoClientePadraoNacional && Fiscal.ER0206PAFECF)
            {
                try
                {
                    Fiscal.TratarConsultaStatusXMLsBlocoX();
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Erros, "ERRO na consulta de status dos XMLs enviados (Bloco X - PAF-ECF): " + ex.GetExceptionDetails());
                }
            }

            if (!continuarThreadTarefasParalelas) return;

            // Runs only after that integration reported it had started: it sends pending receipts
            // and a monitoring ping.
            if (CacheDados.ExecutandoAplicativoPDV && Veloe.Iniciado)
            {
                Veloe.EnviarComprovanteVenda();
                Veloe.RealizarPingMonitoriaVeloe();
            }
        }

        /// <summary>
        /// Verifica se a tela principal está no estado estável correto para inicialização de operações do PDV
        /// </summary>
        /// <returns></returns>
        private bool VerificarEstadoInicioOperacaoTelaPrincipal()
        {
            // True only when no operation is in progress and the active window is of the
            // registered main type, which the constructor set to this window, so any dialog on top
            // makes it false.
            if (Business.PDV.VerificarExistenciaOperacaoEmAndamento())
                return false;

            Window activeWindow = UIFunctions.ObterJanelaAtiva();
            return activeWindow != null && CacheDados.TipoTelaPrincipal != null && activeWindow.GetType() == CacheDados.TipoTelaPrincipal;
        }

        private void analisarSituacaoFilaSAT()
        {
            // Hands the SAT queue analysis to GerenciadorTarefas.
            string mensagemControleFilaSAT = GerenciadorTarefas.AnalisarSituacaoFilaSAT();
        }

        private void analisarSituacaoFilasImpressoes()
        {
            // Hands the print queue analysis to GerenciadorTarefas.
            string mensagemControleFilasImpressoes = GerenciadorTarefas.AnalisarSituacaoFilasImpressao();
        }

        #endregion

        #region Métodos para Consulta de Requisições Remotas

        /// <summary>
        /// Executa uma thread para realizar a consulta periódica das requisições remotas, enquanto o sistema estiver aberto.
        /// </summary>
        private void executarThreadConsultaRequisicoesRemotas()
        {
            // Queries once, then waits 60 one-second steps, checking the flag at each step, so a
            // stop request is seen within about a second.
            Util.GerarLog(TiposLog.AplicativoPrincipal, "Inicializada thread de consulta de requisicoes remotas: ID " +
                Thread.CurrentThread.ManagedThreadId.ToString());

            CacheDados.ForcarLazyLoad = true; //Evita que ocorra erros de session lock devido à acesso simultâneo de múltiplas threads

            while (continuarThreadConsultaRequisicoesRemotas)
            {
                executarConsultaRequisicoesRemotas();

                //OBS: como contagem de 60 segundos é feita desta forma, o sistema pode demorar alguns segundos para encerrar completamente
                //(o responsável pelo tíquete dessa funcionalidade acha melhor contar somente 60 segundos para evitar espera demorada quando o caixa 
                //finaliza o dia, e precisa abrir novamente no dia seguinte.)
                for (int i = 0; i < 60; i++)
                {
                    if (!continuarThreadConsultaRequisicoesRemotas)
                    {
                        break;
                    }
                    Thread.Sleep(1000);
                }
            }

            //Remove a conexão utilizada pela thread de acesso ao banco de dados
            if (Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread)
                Sistema.Conexao.RemoverConexaoReferenteThreadAtual();
        }

        private void executarConsultaRequisicoesRemotas()
        {
            // Nothing is queried until the registration is loaded.
            if (Sistema.Registro == null)
                return;

            // The CRM code is used when it parses to a positive number; otherwise the company id
            // is used.
            long idPosto = Util.ToInt64(Sistema.Registro.CodigoCRM);
            if (!(idPosto > 0))
                idPosto = Sistema.Registro.IdEmpresa;

            AcessoAzureStorage.ConsultarRequisicoesRemotas(idPosto);
        }

        #endregion

        #region Métodos para Thread de atualização dos Hash Codes

        /// <summary>
        /// Executa uma thread com objetivo de atualizar os hash codes individuais das linhas das tabelas de forma gradual
        /// </summary>
        private void executarThreadAtualizacaoHashCodes()
        {
            // Every 10 seconds it updates one batch of row hash codes, until the update finishes
            // or another terminal owns it.
            Util.GerarLog(TiposLog.AplicativoPrincipal, "Inicializada thread de atualização dos Hash Codes: ID " +
                Thread.CurrentThread.ManagedThreadId.ToString());

            CacheDados.ForcarLazyLoad = true; //Evita que ocorra erros de session lock devido à acesso simultâneo de múltiplas threads

            // The batch size comes from cfwin.cfg, and 0 (or a missing value) falls back to 200
            // rows.
            int qtdLinhasLoteAtualizacao = Util.ToInt32(Util.LerCFG(Path.Combine(Util.PastaExecutavel, "cfwin.cfg"),
                "Qtd Linhas Lote Atualizacao Hash Codes Individuais"));

            if (qtdLinhasLoteAtualizacao == 0)
                qtdLinhasLoteAtualizacao = 200;

            while (continuarThreadAtualizacaoHashCodes)
            {
                Thread.Sleep(10 * 1000); //Executa a cada 10 segundos

                executarAtualizacaoGradualHashCodesLinhasTabelas(qtdLinhasLoteAtualizacao);
            }

            //Remove a conexão utilizada pela thread de acesso ao banco de dados
            if (Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread)
                Sistema.Conexao.RemoverConexaoReferenteThreadAtual();
        }

        private void executarAtualizacaoGradualHashCodesLinhasTabelas(int qtdLinhasLoteAtualizacao)
        {
            // Defaults are used when no usable control record exists: start at id 1, with this
            // terminal and no date.
            int idInicialConsultado = 1, idFinalConsultado = 0;
            short terminalUltimoLote = Sistema.NumeroTerminal;
            DateTime dataUltimoLote = DateTime.MinValue;
            string retaguardaUltimoLote = null;

            try
            {
                DAO.ForcarLimpezaSessaoAcessoBancoDados(); //Foi necessário implementar este método devido à NH_Profiler tiver acusado a ocorrência de problemas de Session Lock (Issue 73)

                // Stops the thread once no update is needed any more.
                if (!Fiscal.VerificarNecessidadeAtualizarHashCodesPAFECF(TiposAtualizacaoHashCodes.HashCodesIndividuaisLinhasTabelasBanco))
                {
                    Util.GerarLog(TiposLog.Erros, "Encerrando thread de atualização gradual dos hash codes, pois já estão atualizados");
                    continuarThreadAtualizacaoHashCodes = false;
                    return;
                }

                string informacaoControleAtualizacao = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.ControleRespostaAtualizacaoHashCodes_LinhasTabelas);

                if (!informacaoControleAtualizacao.IsNullOrTrimEmpty())
                {
                    string[] itensInformacao = informacaoControleAtualizacao.Split('|');

                    // The control record must have five '|' parts: terminal, first id, last id,
                    // dd/MM/yyyy date and version. Any other shape is ignored and the batch starts
                    // from the defaults.
                    if (itensInformacao.Length == 5)
                    {
                        retaguardaUltimoLote = itensInformacao[4];

                        // The saved position is resumed only if it was written by this same
                        // version; otherwise the update starts again from id 1.
                        if (retaguardaUltimoLote == Sistema.Versao.ToString(4))
                        {

                            terminalUltimoLote = Util.ToInt16(itensInformacao[0]);
                            idInicialConsultado = Util.ToInt32(itensInformacao[1]);
                            idFinalConsultado = Util.ToInt32(itensInformacao[2]);
                            string dataLote = itensInformacao[3];

                            // If parsing fails, dataUltimoLote becomes DateTime.MinValue, so the
                            // day difference is huge and the other-terminal test below does not
                            // stop the thread.
                            DateTime.TryParseExact(dataLote, "dd/MM/yyyy", null, System.Globalization.DateTimeStyles.None, out dataUltimoLote);

                            // Another terminal that recorded progress less than 4 days ago owns
                            // the update; for example, 3 days ago gives 3 < 4 and this thread
                            // stops.
                            if (terminalUltimoLote != Sistema.NumeroTerminal && DateTime.Today.Subtract(dataUltimoLote).TotalDays < 4)
                            {
                                //Sai da thread caso tenha atualizado os hash codes no mesmo dia por outro PDV
                                Util.GerarLog(TiposLog.Erros, "Encerrando thread de atualização gradual dos hash codes, pois a atualização está sendo executada por outro PDV (" +
                                               terminalUltimoLote.ToString() + ")");
                                continuarThreadAtualizacaoHashCodes = false;
                                return;
                            }
                        }
                    }
                }

                bool atualizacaoConcluida;

                // The batch moves both ids by ref and reports through atualizacaoConcluida whether
                // every row is done.
                Fiscal.AtualizarHashCodesPAFECF(TiposAtualizacaoHashCodes.HashCodesIndividuaisLinhasTabelasBanco,
                            false, ref idInicialConsultado, qtdLinhasLoteAtualizacao, ref idFinalConsultado, out atualizacaoConcluida);

                // The new position is saved in the same five-part format so the next tick, or
                // another terminal, can resume or back off.
                informacaoControleAtualizacao = $"{Sistema.NumeroTerminal}|{idInicialConsultado}|{idFinalConsultado}|{DateTime.Today:dd/MM/yyyy}|" +
                    $"{Sistema.Versao.ToString(4)}";

                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.ControleRespostaAtualizacaoHashCodes_LinhasTabelas, informacaoControleAtualizacao);
                Util.GerarLog(TiposLog.Erros, "Atualizou controle de atualização gradual dos hash codes individuais: " + informacaoControleAtualizacao);

                // On completion the version is recorded as the finishing marker and the loop ends.
                if (atualizacaoConcluida)
                {
                    Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.DataHoraUltimaAtualizacaoHashCodesIndividuaisConcluida, Sistema.Versao.ToString(4));
                    continuarThreadAtualizacaoHashCodes = false;
                    Util.GerarLog(TiposLog.Erros, "Encerrando thread de atualização gradual dos hash codes, pois a atualização foi concluída");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and the loop tries again on the next tick.
                Util.GerarLog(TiposLog.Erros,
                    "ERRO na atualização gradual dos hash codes: " + ex.GetExceptionDetails());
            }
        }

        #endregion

        #region Métodos para Thread de envio de pontuações de programas de fidelidade

        /// <summary>
        /// Executa uma thread com objetivo de realizar o envio das pontuações dos clientes para os programas 
        /// de fidelidade detectados durante a inicialização do sistema
        /// </summary>
        private void executarThreadEnvioPontuacoesProgramasFidelidade()
        {
            // Sends loyalty points in the background every 100 × 3 s = 300 s.
            Util.GerarLog(TiposLog.AplicativoPrincipal, "Inicializada thread de envio das pontuações dos programas de fidelidade: ID " +
                Thread.CurrentThread.ManagedThreadId.ToString());

            CacheDados.ForcarLazyLoad = true; //Evita que ocorra erros de session lock devido à acesso simultâneo de múltiplas threads

            while (continuarThreadEnvioPontuacoesProgramasFidelidade)
            {
                // The flag is checked every 3 seconds, so shutdown does not wait the full five
                // minutes.
                for (int i = 1; i <= 100; i++) //Segundos para esperar até que ocorra o próximo envio de pontuação
                {
                    if (continuarThreadEnvioPontuacoesProgramasFidelidade == false)
                        break;

                    Thread.Sleep(3 * 1000); // 3 segundos
                }

                //Verifica se a thread de execução do sistema não foi encerrada
                if (!continuarThreadEnvioPontuacoesProgramasFidelidade)
                    break;

                //Executa o processo de envio de pontuação de forma síncrona (sem frente de caixa)
                try
                {
                    // Sends for this PDV's terminal number; errors are logged and the loop
                    // continues.
                    GerenciadorProgramasFidelidade.ExecutarEnvioPeriodicoPontuacaoEmBackground(Sistema.NumeroTerminalPDV);
                }
                catch (Exception e)
                {
                    Util.GerarLog(TiposLog.Erros, "ERRO na thread de envio periódico de pontuações de programas de fidelidade: " + e.GetExceptionDetails());
                }
            }

            //Remove a conexão utilizada pela thread de acesso ao banco de dados
            if (Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread)
                Sistema.Conexao.RemoverConexaoReferenteThreadAtual();
        }

        #endregion

        #region Métodos de apresentação de mensagens em tela e de pagamento

        /// <summary>
        /// Método que apresenta em tela uma mensagem para o usuário
        /// </summary>
        /// <param name="mensagem"></param>
        /// <param name="tipo"></param>
        public void ApresentarMensagemTela(string mensagem, TiposMensagemTela tipo, bool limparOutraMsg)
        {
            // Text callback for TEF and other status: TEF messages are titled "TEF", everything
            // else "Aguarde...", and both use the progress overlay.
            if (tipo == TiposMensagemTela.TEF)
            {
                AguardarProgresso.Exibir(this, "TEF", mensagem);
            }
            else
            {
                AguardarProgresso.Exibir(this, "Aguarde...", mensagem);
            }
        }

        /// <summary>
        /// Método que limpa uma mensagem anterior apresentada ao usuário
        /// </summary>
        public void LimparMensagemTela()
        {
            // Clears the status text by hiding the progress overlay, which has no effect during a
            // sale.
            AguardarProgresso.Ocultar();
        }

        /// <summary>
        /// Charges valorTotal, which PAAIniciarPagamento set before calling, using the given
        /// payment form and an empty payment condition. Any exception is logged and counts as
        /// failure.
        /// </summary>
        public bool FinalizarPagamento(Data.FormaPagamento formaPgto, PagamentoAutoatendimentoEventArgs pagamentoAutoatendimento)
        {
            try
            {
                CondicaoPagamento condicao = new CondicaoPagamento();
                EventArgsValorPagamentoInformado informacoesPagamento = new EventArgsValorPagamentoInformado()
                {
                    Valor = valorTotal,
                    FormaPagamento = formaPgto,
                    CondicaoPagamento = condicao,
                    GerenciadorTEFVinculadoServicoPagamentoIntegrado = null,
                    GerenciadorTEFPreSelecionado = null,
                    PagamentoAutoatendimento = pagamentoAutoatendimento
                };
                // The handler reports success through its out parameter, which becomes the return
                // value.
                TelaPAA_EventoValorPagamentoInformado(ref informacoesPagamento, out bool sucesso);

                return sucesso;
            }
            catch(Exception e)
            {
                Util.GerarLog(TiposLog.AutoatendimentoPagamentos, "erro: "+e.Message);
                return false;
            }
        }

        

        private void TelaPAA_EventoValorPagamentoInformado(ref EventArgsValorPagamentoInformado eventArgs, out bool sucesso)
        {
            // The value is checked against the payment form first; a rejected value fails with no
            // message here.
            if (!Business.PDV.ValidarValorPagamento(eventArgs.FormaPagamento, eventArgs.GerenciadorTEFVinculadoServicoPagamentoIntegrado, eventArgs.Valor))
            {
                sucesso = false;
                return;
            }

            PagamentoEfetuadoSistemaIntegrado pagamentoSistemaIntegrado = null;
            List<int> codigosSistemasIntegradosPagamentosBloqueados = null;

            // With the arguments FinalizarPagamento builds, this manager is null, so the
            // integrated-service block is skipped for kiosk payments.
            if (eventArgs.GerenciadorTEFVinculadoServicoPagamentoIntegrado != null)
            {
                //Alguns serviços ou situações podem exigir o pagamento somente com dinheiro. Esta informação é um integer indicando a situação.
                //Quando maior que zero, ela poderá conter uma ou mais informações (em bits), indicando as opções que devem ser consideradas, 
                //Por padrão, existe uma enum chamada "MotivosBloqueioPagamentoIntegrado", que deve ser preenchida com os respectivos valores, caso existam.
                //Atualmente, a única situação prevista é para o teste de aceitação do AT. Caso exista a declaração de mais opções, alterar a 
                //lógica para considerar os novos bits ativados

                //Verifica se o valor passado é igual ou maior que o mínimo exigido e igual ou menor que o máximo permitido ao transacionar através do sistema integrado
                if (!Business.Pagamento.ValidarValorPagamentoAtravesServicoIntegrado(eventArgs.Valor, eventArgs.GerenciadorTEFVinculadoServicoPagamentoIntegrado,
                             out double valorValidado, out codigosSistemasIntegradosPagamentosBloqueados))
                {
                    sucesso = false;
                    return;
                }

                // The value may be adjusted by the min/max validation, and the adjusted value is
                // what gets recorded and charged.
                eventArgs.Valor = valorValidado;

                //Armazena a informação de que o pagamento ocorrerá através de um sistema integrado
                pagamentoSistemaIntegrado = new PagamentoEfetuadoSistemaIntegrado();
                pagamentoSistemaIntegrado.CodigoSistemaIntegrado = eventArgs.GerenciadorTEFVinculadoServicoPagamentoIntegrado.Id;
                pagamentoSistemaIntegrado.Valor = eventArgs.Valor;

                // Integrated payments are recorded under the default OUTROS form.
                eventArgs.FormaPagamento = Business.FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.OUTROS);
            }

            // Sends the kiosk's chosen payment method and instalments along with the value.
            sucesso = Business.PDV.RealizarPagamento(eventArgs.FormaPagamento, eventArgs.CondicaoPagamento, pagamentoSistemaIntegrado, eventArgs.Valor, true,
                                            eventArgs.GerenciadorTEFPreSelecionado, eventArgs.PagamentoAutoatendimento.FormaDePagamento, eventArgs.PagamentoAutoatendimento.QuantidadeParcelas);

            eventArgs.PagamentoEfetivado = sucesso;
            // The remaining balance is logged after every attempt, successful or not.
            Util.GerarLog(TiposLog.AutoatendimentoPagamentos, $"Saldo a pagar após retorno do TEF: {Business.PDV.VendaAtual.SaldoAPagar}");

            if (!sucesso)
            {
                string mensagemFalhaPagamento = null; 

                // A failed wallet payment tells the customer that a debit will be refunded; any
                // other method gets the generic text. Both add the retry line.
                switch(eventArgs.PagamentoAutoatendimento.FormaDePagamento)
                {
                    default: 
                        {
                            mensagemFalhaPagamento = "Problemas ao realizar o pagamento.";
                            break;
                        }
                    case FormaDePagamentoPAA.QRBeltaroWallet:
                        {
                            mensagemFalhaPagamento = "Caso o valor tenha sido debitado da conta será estornado em até 48h.";
                            break;
                        }
                }
                Util.GerarLog(TiposLog.AutoatendimentoPagamentos, mensagemFalhaPagamento);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemFalhaPagamento + "\r\n\r\nTente novamente ou dirija-se ao guichê de atendimento.", TiposMensagem.Informacao);
            }
        }

        #endregion
    }
}
