/*
 * Runs a multi-step setup dialog over an ordered list of screen types held in telas, walked by
 * indiceTipoTelaAtual. Next first commits the current screen through
 * efetivarConfiguracoesTelaAtual and only then advances. Back and Next both keep stepping until
 * prepararTela accepts a screen, so a screen with nothing to show is skipped. The non-fiscal
 * screen is shown once per selected print queue, tracked by a second index, and the SAT screen is
 * appended only when a database grants coupon permission. Loaded reads the stored settings, the
 * first Activated shows the first screen, and stepping past the last screen saves everything and
 * sets DialogResult.
 */
using Melnorel.RenlaZa.Business;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Lógica interna para AssistenteConfiguracaoGerenciadorTarefas.xaml
    /// </summary>
    public partial class AssistenteConfiguracaoGerenciadorTarefas : BaseWindow
    {
        /// <summary>
        /// Connections being configured. They start from the stored settings read in Loaded and are
        /// replaced by the screen's edited list each time the database screen is committed.
        /// </summary>
        private List<ConexaoBancoDados> conexoesBancoDados = null;
        /// <summary>
        /// Every print queue read from all databases, keyed by queue Id. When several databases
        /// hold the same Id, the first one read is kept.
        /// </summary>
        private Dictionary<int, Data.FilaImpressao> todasFilasImpressaoEncontradasBDs = null;
        /// <summary>
        /// Queues the wizard works on. The queue screen refills it with every found queue, and
        /// committing that screen narrows it to the user's selection, which the non-fiscal screens
        /// then walk by position.
        /// </summary>
        private Dictionary<int, Data.FilaImpressao> filasImpressao = null;
        /// <summary>
        /// Routing per queue Id. Loaded creates it, and the database commit adds a null entry for
        /// every found queue without a stored routing, so the lookup by queue Id in prepararTela
        /// always finds a key.
        /// </summary>
        private Dictionary<int, Data.RoteamentoFilaImpressao> roteamentosImpressao = null;
        /// <summary>
        /// SAT command queues from all databases, with duplicates removed by Descricao. It is only
        /// filled when the SAT screen is part of the wizard.
        /// </summary>
        private List<Data.FilaSAT> todasFilasComandosSATEncontradasBDs = null;
        private int maiorIdFilaSATEncontradaBDs = 0;
        private Data.RoteamentoFilaSAT roteamentoFilaSAT = null;
        /// <summary>
        /// Captured in Loaded from the stored SAT routing. The SAT commit uses it so that the check
        /// for another manager runs only when monitoring is being switched on during this session.
        /// </summary>
        private bool monitoramentoFilaSATAtivoAntesConfiguracao = false;

        /// <summary>
        /// Screen order, which the wizard may extend at run time. indiceTipoTelaAtual may step one
        /// past the end, and that is the signal to save and close.
        /// </summary>
        List<TiposTelaAssistenteConfiguracaoGerenciadorTarefas> telas = null;
        int indiceTipoTelaAtual = 0;
        TiposTelaAssistenteConfiguracaoGerenciadorTarefas tipoTelaAtual = TiposTelaAssistenteConfiguracaoGerenciadorTarefas.ConfiguracaoBancosDados;
        /// <summary>
        /// Position inside filasImpressao of the queue shown on the non-fiscal screen. Moving to
        /// another screen type leaves it unchanged, so going Back from the SAT screen returns to
        /// the last queue.
        /// </summary>
        int indiceFilaImpressaoSendoConfigurada = 0;
        /// <summary>
        /// Activated fires every time the window regains focus, so this flag lets only the first
        /// activation reset the wizard to its first screen.
        /// </summary>
        bool primeiraAtivacaoTela = true;

        public AssistenteConfiguracaoGerenciadorTarefas()
        {
            InitializeComponent();
            // The shared button control raises these events, and the wizard's navigation is driven
            // entirely by them.
            this.telaAssistenteConfiguracaoGerenciadorTarefas.BotoesAssistenteConfiguracao.EventoAnteriorClick += new BotoesAssistenteConfiguracao.DelegateEventoAnteriorClick(BotoesAssistenteConfiguracao_EventoAnteriorClick);
            this.telaAssistenteConfiguracaoGerenciadorTarefas.BotoesAssistenteConfiguracao.EventoProximoClick += new BotoesAssistenteConfiguracao.DelegateEventoProximoClick(BotoesAssistenteConfiguracao_EventoProximoClick);
            this.telaAssistenteConfiguracaoGerenciadorTarefas.BotoesAssistenteConfiguracao.EventoCancelarClick += new BotoesAssistenteConfiguracao.DelegateEventoCancelarClick(BotoesOKCancelar_EventoCancelarClick);

            // Monta lista de telas que o assistente deve apresentar:
            this.telas = new List<TiposTelaAssistenteConfiguracaoGerenciadorTarefas>()
            {
                TiposTelaAssistenteConfiguracaoGerenciadorTarefas.ConfiguracaoBancosDados,
                TiposTelaAssistenteConfiguracaoGerenciadorTarefas.SelecaoFilasImpressao,
                TiposTelaAssistenteConfiguracaoGerenciadorTarefas.RoteamentoFilaImpressao,
            };

            // SAT is deliberately absent from the initial list; the database commit appends it
            // only when permission allows.
            this.indiceTipoTelaAtual = 0;
        }
        /// <summary>
        /// Steps backwards, first through the queues of the non-fiscal screen and then through the
        /// screen types. The loop keeps stepping while prepararTela rejects a screen, for example
        /// the queue screen when no queues were found.
        /// </summary>
        private void BotoesAssistenteConfiguracao_EventoAnteriorClick()
        {
            do
            {
                // On the non-fiscal screen, Back moves to the previous queue. Only at queue 0 does
                // it leave for the previous screen type.
                if ((tipoTelaAtual == TiposTelaAssistenteConfiguracaoGerenciadorTarefas.RoteamentoFilaImpressao) &&
                    (this.indiceFilaImpressaoSendoConfigurada > 0))
                    this.indiceFilaImpressaoSendoConfigurada--;
                else
                    this.indiceTipoTelaAtual--;
            } while (!this.prepararTela());
        }
        /// <summary>
        /// Advances only after the current screen's data is accepted; a failed commit leaves the
        /// user on the same screen. Example with three selected queues: Next on the non-fiscal
        /// screen moves the queue index 0→1→2, and at 2 it moves the screen index instead.
        /// </summary>
        private void BotoesAssistenteConfiguracao_EventoProximoClick()
        {
            if (!this.efetivarConfiguracoesTelaAtual()) return;

            // Se a tela atual é a de roteamento das filas de impressão não fiscal,
            // e existem ainda mais filas para serem roteadas, então permanece no mesmo indice da tela
            do
            {
                // Stays on the non-fiscal screen while queues remain after the current one.
                // Otherwise it moves to the next screen type, and prepararTela may then skip it or
                // save.
                if ((tipoTelaAtual == TiposTelaAssistenteConfiguracaoGerenciadorTarefas.RoteamentoFilaImpressao) &&
                    (!Util.IsNullOrEmpty(this.filasImpressao)) &&
                    (this.indiceFilaImpressaoSendoConfigurada < this.filasImpressao.Count - 1))
                    this.indiceFilaImpressaoSendoConfigurada++;
                else
                    this.indiceTipoTelaAtual++;
            } while (!this.prepararTela());
        }
        /// <summary>
        /// Validates and applies whatever the current screen holds, shows the user any problem, and
        /// returns false to block navigation. A screen type with no branch here is always accepted.
        /// </summary>
        private bool efetivarConfiguracoesTelaAtual()
        {
            if (tipoTelaAtual == TiposTelaAssistenteConfiguracaoGerenciadorTarefas.ConfiguracaoBancosDados)
            {
                // Efetiva configurações da tela de configuração do banco de dados
                if (!telaAssistenteConfiguracaoGerenciadorTarefas.ValidarConexoesBancosDados())
                    return false;
                // Take the connection list as edited on the screen. The collections below are
                // rebuilt from scratch on every commit, so going Back and changing databases
                // discards the queues found before.
                this.conexoesBancoDados = telaAssistenteConfiguracaoGerenciadorTarefas.ConexoesBancoDadosConfiguradas;
                Data.CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Conectando-se ao banco de dados");
                this.filasImpressao = new Dictionary<int, Data.FilaImpressao>();
                this.todasFilasImpressaoEncontradasBDs = new Dictionary<int, Data.FilaImpressao>();
                this.todasFilasComandosSATEncontradasBDs = new List<Data.FilaSAT>();
                this.maiorIdFilaSATEncontradaBDs = 0;
                // Each database is opened and authorized separately. The first failure or refused
                // authorization stops the whole commit and keeps the user on this screen.
                foreach (var conexaoBanco in this.conexoesBancoDados)
                {
                    string mensagem;

                    try
                    {
                        // Drop any connection left from an earlier commit of this screen before
                        // reopening, so AbrirConexao starts from no open connection and uses the
                        // access data now on screen.
                        conexaoBanco.DadosConexao = null;
                        if (conexaoBanco.DbConnection != null)
                        {
                            if (conexaoBanco.DbConnection.State != System.Data.ConnectionState.Closed) conexaoBanco.DbConnection.Close();
                            conexaoBanco.DbConnection = null;
                        }
                        Sistema.AbrirConexao(conexaoBanco);
                    }
                    catch (Exception ex)
                    {
                        Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format(
                            "Não foi possível conectar-se ao banco de dados '{0}'.\r\nPor favor, revise os dados de acesso informados.\r\n\r\n{1}", conexaoBanco.Apelido, Util.GetExceptionDetails(ex) ?? string.Empty),
                            Data.Enum.TiposMensagem.Erro);
                        return false;
                    }

                    // A manager password is requested once per database, against that database's
                    // session. A null user means the release was not granted.
                    Data.Usuario usuarioAutorizado = Data.CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha(
                        string.Format("Configuração do Gerenciador de Filas\r\n(banco '{0}')", conexaoBanco.Apelido),
                        Data.Enum.PapeisUsuario.Gerente, conexaoBanco.Sessao);
                    if (usuarioAutorizado == null)
                        return false;

                    // Montar configurações específicas de acordo com os papéis e permissões dos usuários:
                    if (!telas.Contains(TiposTelaAssistenteConfiguracaoGerenciadorTarefas.ConfiguracaoFilaSAT))
                    {
                        // The registry is loaded only for this check and unloaded right after, so
                        // the fiscal permission is evaluated against the certificate data of the
                        // current database.
                        Sistema.InicializarRegistro();
                        Sistema.Registro.CarregarDadosCertificado(Registro.ObterRegistroBancoDados(conexaoBanco.Sessao));
                        Fiscal.CarregarInformacoesAplicativo();
                        if (Fiscal.VerificarPermissaoGeracaoDocumentoFiscal(Data.Enum.TiposDocumentoFiscal.CupomFiscal))
                            telas.Add(TiposTelaAssistenteConfiguracaoGerenciadorTarefas.ConfiguracaoFilaSAT);
                        // Descarregar dados do registro utilizado para carregamento de informações do sistema:
                        Sistema.DescarregarRegistro();
                    }

                    Data.CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando filas de impressão");
                    // Informar que a liberação do gerenciador de filas foi feita pelo usuário xxx
                    mensagem = string.Format("Configuração do Gerenciador de Filas autorizada pelo usuário {0} - {1} (banco '{2}')",
                        usuarioAutorizado.Id, usuarioAutorizado.Login, conexaoBanco.Apelido);
                    // The authorization is written both to the local log and to the audit trail of
                    // the database that granted it.
                    Util.GerarLog(TiposLog.ConfiguracaoGerenciadorFilas, mensagem);
                    Auditoria.Registrar(mensagem, Data.Enum.OperacoesTrilhaAuditoria.OutrasAcoesSistema,
                        usuarioAutorizado.Id, conexaoBanco.Sessao);

                    // Carregar filas cadastradas
                    foreach (var fila in conexaoBanco.Sessao.CreateCriteria<Data.FilaImpressao>().List<Data.FilaImpressao>())
                    {
                        // ContainsKey keeps the first copy of a queue Id seen across databases,
                        // and Add would throw on a duplicate key without it.
                        if (!todasFilasImpressaoEncontradasBDs.ContainsKey(fila.Id))
                            todasFilasImpressaoEncontradasBDs.Add(fila.Id, fila);

                        // A queue without a stored routing gets a null entry here, and an existing
                        // routing is left untouched.
                        if (!roteamentosImpressao.ContainsKey(fila.Id))
                            roteamentosImpressao.Add(fila.Id, null);
                    }

                    if (telas.Contains(TiposTelaAssistenteConfiguracaoGerenciadorTarefas.ConfiguracaoFilaSAT))
                    {
                        Data.CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando filas de comandos SAT");
                        obterFilasSATCadastradas(conexaoBanco.Sessao);
                    }
                }
                Data.CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                // With no print queues anywhere, the wizard can continue only if the SAT screen
                // exists. The empty collections then make prepararTela skip both the queue screen
                // and the non-fiscal screen.
                if (todasFilasImpressaoEncontradasBDs.Count == 0)
                {
                    if (telas.Contains(TiposTelaAssistenteConfiguracaoGerenciadorTarefas.ConfiguracaoFilaSAT))
                    {
                        Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                            "Não existem filas de impressão cadastradas no(s) banco(s) de dados informados.\r\nProsseguindo diretamente para a configuração da fila de envio de comandos para o equipamento SAT.",
                            Data.Enum.TiposMensagem.Informacao, Util.ModuloName);
                    }
                    else
                    {
                        Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                            "Não existem filas de impressão cadastradas no(s) banco(s) de dados informados.",
                            Data.Enum.TiposMensagem.Informacao, Util.ModuloName);
                        return false;
                    }
                }
            }
            else if (tipoTelaAtual == TiposTelaAssistenteConfiguracaoGerenciadorTarefas.SelecaoFilasImpressao)
            {
                // Efetiva configurações da tela de seleção das filas de impressão que serão gerenciadas por este computador:
                telaAssistenteConfiguracaoGerenciadorTarefas.EfetivarSelecaoFilasImpressao();
                // An empty selection is allowed only when the SAT screen follows, because then the
                // non-fiscal screens are skipped and the SAT queue can still be configured.
                if (Util.IsNullOrEmpty(telaAssistenteConfiguracaoGerenciadorTarefas.FilasImpressaoSelecionadas) && !telas.Contains(TiposTelaAssistenteConfiguracaoGerenciadorTarefas.ConfiguracaoFilaSAT))
                {
                    Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                        "Selecione ao menos uma fila de impressão para ser monitorada por este gerenciador",
                        Data.Enum.TiposMensagem.Informacao, Util.ModuloName);
                    return false;
                }
                // Replace the full list loaded by prepararTela with just the selection. The
                // non-fiscal screens then visit the selected queues in this order.
                filasImpressao.Clear();
                foreach (var fila in telaAssistenteConfiguracaoGerenciadorTarefas.FilasImpressaoSelecionadas)
                    filasImpressao.Add(fila.Id, fila);
            }
            else if (tipoTelaAtual == TiposTelaAssistenteConfiguracaoGerenciadorTarefas.RoteamentoFilaImpressao)
            {
                // Efetiva configurações da tela de conexão com a impressora
                if (!this.telaAssistenteConfiguracaoGerenciadorTarefas.ValidarRoteamentoImpressora(this.roteamentosImpressao.Values.ToList()))
                    return false;

                Data.RoteamentoFilaImpressao roteamentoImpressoraSelecionada = telaAssistenteConfiguracaoGerenciadorTarefas.RoteamentoImpressora;
                Data.CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Testando comunicação com a impressora");
                // A printer is confirmed only if communication can be opened. On success it is
                // closed at once, so the test does not keep the printer busy.
                Data.ResultadoMetodo resultado = ComunicacaoImpressoraNaoFiscal.IniciarComunicacaoImpressoraNaoFiscal(roteamentoImpressoraSelecionada);
                Data.CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                if (!resultado.Sucesso)
                {
                    // Falls back to a generic message when the result carries no usable text.
                    string mensagemErro = Util.IsNullOrTrimEmpty(resultado.Mensagem) ? "Não foi possível comunicar-se com a impressora" : resultado.Mensagem;
                    Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemErro, Data.Enum.TiposMensagem.Erro, Util.ModuloName);
                    return false;
                }
                ComunicacaoImpressoraNaoFiscal.EncerrarComunicacaoImpressoraNaoFiscal();

                // The routing is stored under its queue Id only after a successful test. Returning
                // to the queue screen clears this confirmation again.
                roteamentoImpressoraSelecionada.ConfiguracaoConfirmada = true;
                this.roteamentosImpressao[roteamentoImpressoraSelecionada.IdFila] = roteamentoImpressoraSelecionada;
            }
            else if (tipoTelaAtual == TiposTelaAssistenteConfiguracaoGerenciadorTarefas.ConfiguracaoFilaSAT)
            {
                // Efetiva configurações da tela de configuração da fila para envio de comandos SAT
                if (!telaAssistenteConfiguracaoGerenciadorTarefas.ValidarRoteamentoFilaSAT(todasFilasComandosSATEncontradasBDs))
                    return false;

                roteamentoFilaSAT = telaAssistenteConfiguracaoGerenciadorTarefas.RoteamentoFilaSAT;
                // With no routing, or with monitoring off, the SAT screen is accepted without any
                // ownership check or device test.
                if ((roteamentoFilaSAT != null) && (roteamentoFilaSAT.MonitoramentoAtivo))
                {
                    // A queue that was already monitored here before the wizard opened is not
                    // rechecked.
                    if (!monitoramentoFilaSATAtivoAntesConfiguracao)
                    {
                        if (!Business.GerenciadorTarefas.ValidarSituacaoMonitoramentoFilaSAT(conexoesBancoDados, roteamentoFilaSAT))
                        {
                            // The commit fails whatever the answer is. Answering yes only switches
                            // the screen into adding a new SAT queue, which the user must then
                            // fill in and confirm.
                            if (Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(String.Format(
                                "{0}\r\n\r\nATENÇÃO! Essa fila de comandos SAT já está sendo gerenciada por outro aplicativo Gerenciador de Filas. " +
                                "Antes de ativar o gerenciamento aqui, é necessário desativá-lo no outro aplicativo.\r\nSe necessário, entre em contato com o suporte técnico." +
                                "\r\n\r\nOutra opção é incluir uma nova fila de comandos SAT para ser gerenciada por este aplicativo." +
                                "\r\nDeseja incluir uma nova fila?", roteamentoFilaSAT.DescricaoFila),
                                Data.Enum.TiposMensagem.Alerta, false))
                                telaAssistenteConfiguracaoGerenciadorTarefas.iniciarInclusaoNovaFilaSAT();

                            return false;
                        }
                    }

                    Data.CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Testando comunicação com o equipamento SAT");
                    string erro;
                    // Uses the manufacturer and activation code entered on the screen. If the test
                    // fails, its error text is shown, or a generic hint when that text is blank.
                    bool sucesso = Business.ComunicacaoSAT.TestarComunicacaoSAT(roteamentoFilaSAT.FabricanteSAT, roteamentoFilaSAT.CodigoAtivacao, out erro);
                    Data.CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    if (!sucesso)
                    {
                        string mensagemErro = Util.IsNullOrTrimEmpty(erro) ?
                            "Não foi possível comunicar-se com o equipamento SAT. Confira a instalação do equipamento e o código de ativação informado" : erro;
                        Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemErro, Data.Enum.TiposMensagem.Erro, Util.ModuloName);
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Gives the SAT screen only the queues with no active monitoring, so it offers queues
        /// nobody is managing yet.
        /// </summary>
        private List<Data.FilaSAT> obterFilasSATNaoGerenciadas(List<Data.FilaSAT> todasFilasComandosSATEncontradasBDs)
        {
            return todasFilasComandosSATEncontradasBDs.Where(x => !x.MonitoramentoAtivo).ToList();
        }
        /// <summary>
        /// Adds this session's SAT queues to the shared list, skipping any whose Descricao is
        /// already present. A queue with the same description in two databases therefore appears
        /// once, taken from the first database read.
        /// </summary>
        private void obterFilasSATCadastradas(NHibernate.ISession sessao)
        {
            List<Data.FilaSAT> todasFilasSatCadastradasNoBanco = sessao.CreateCriteria<Data.FilaSAT>().List<Data.FilaSAT>().ToList();
            foreach ( Data.FilaSAT fila in todasFilasSatCadastradasNoBanco )
            {
                maiorIdFilaSATEncontradaBDs = Math.Max(maiorIdFilaSATEncontradaBDs, fila.Id);
                if (!todasFilasComandosSATEncontradasBDs.Any(x => x.Descricao == fila.Descricao))
                    todasFilasComandosSATEncontradasBDs.Add(fila);
            }
        }
        /// <summary>
        /// Shows the screen at indiceTipoTelaAtual and returns false to ask the caller to step
        /// again when that screen has nothing to show. Once the index passes the last screen it
        /// saves, sets DialogResult and returns true, which ends the navigation loop.
        /// </summary>
        private bool prepararTela()
        {
            // Se não existir mais telas para serem preparadas, grava configurações e finaliza assistente
            if (indiceTipoTelaAtual > telas.Count - 1)
            {
                bool sucesso = gravarConfiguracoes();
                // The save result becomes the dialog result, so a failed save closes the wizard
                // with false.
                DialogResult = sucesso;
                return true;
            }
            tipoTelaAtual = telas[indiceTipoTelaAtual];
            if (tipoTelaAtual == TiposTelaAssistenteConfiguracaoGerenciadorTarefas.ConfiguracaoBancosDados)
            {
                telaAssistenteConfiguracaoGerenciadorTarefas.PrepararTela(this.conexoesBancoDados);
                return true;
            }
            else if (tipoTelaAtual == TiposTelaAssistenteConfiguracaoGerenciadorTarefas.SelecaoFilasImpressao)
            {
                // Skipped when no print queues were found, which happens only when the SAT screen
                // follows.
                if (Util.IsNullOrEmpty(this.todasFilasImpressaoEncontradasBDs))
                    return false;
                // The screen is always offered every found queue, not the previous selection,
                // because filasImpressao is refilled from the full list here.
                this.filasImpressao.Clear();
                foreach (var filaKeyValue in todasFilasImpressaoEncontradasBDs)
                    this.filasImpressao.Add(filaKeyValue.Key, filaKeyValue.Value);
                // Coming back to queue selection clears the confirmation on every existing
                // routing, so each printer must be confirmed again on its non-fiscal screen.
                foreach(var fila in roteamentosImpressao)
                {
                    if(fila.Value != null)
                        fila.Value.ConfiguracaoConfirmada = false;
                }
                telaAssistenteConfiguracaoGerenciadorTarefas.PrepararTela(this.filasImpressao, this.roteamentosImpressao);
                return true;
            }
            else if (tipoTelaAtual == TiposTelaAssistenteConfiguracaoGerenciadorTarefas.RoteamentoFilaImpressao)
            {
                if (Util.IsNullOrEmpty(this.filasImpressao))
                    return false;
                // Picks the queue by its position in the dictionary's values. A null routing from
                // the lookup means the queue has no routing yet.
                Data.FilaImpressao filaImpressao = this.filasImpressao.Values.ElementAt(this.indiceFilaImpressaoSendoConfigurada);
                telaAssistenteConfiguracaoGerenciadorTarefas.PrepararTela(filaImpressao, this.roteamentosImpressao[filaImpressao.Id], verificarUltimaTela());
                return true;
            }
            else if (tipoTelaAtual == TiposTelaAssistenteConfiguracaoGerenciadorTarefas.ConfiguracaoFilaSAT)
            {
                // The last argument tells the screen whether Next will finish the wizard.
                telaAssistenteConfiguracaoGerenciadorTarefas.PrepararTela(this.roteamentoFilaSAT, this.obterFilasSATNaoGerenciadas(this.todasFilasComandosSATEncontradasBDs), verificarUltimaTela());
                return true;
            }
            return true;
        }
        private bool gravarConfiguracoes()
        {
            Data.CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Gravando configurações");
            // Both zero and negative Ids count as unassigned and get a new Id.
            if ((roteamentoFilaSAT != null) && (!(roteamentoFilaSAT.IdFila > 0)))
                roteamentoFilaSAT = resolverIdFilaSAT(roteamentoFilaSAT);

            /* Atualiza registro de roteamento em todos os bancos de dados múltimos, incluindo o banco de destino, 
            * para que todos os computadores conectados em qualquer um destes bancos reconheçam o monitoramento de filas a partir daqui. */
            GerenciadorTarefas.GravarConfiguracoesBDs(this.conexoesBancoDados, this.roteamentoFilaSAT, this.roteamentosImpressao);

            bool sucesso = GerenciadorTarefas.GravarConfiguracoes(this.conexoesBancoDados, this.roteamentosImpressao, this.roteamentoFilaSAT);
            Data.CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            return sucesso;
        }
        /// <summary>
        /// Assigns the next free SAT queue Id from the queues found in the databases. Example:
        /// found Ids 2 and 5 give 6; with none found the Id is 1. Queues that were filtered out as
        /// duplicates by description are also considered.
        /// </summary>
        private Data.RoteamentoFilaSAT resolverIdFilaSAT(Data.RoteamentoFilaSAT rot)
        {
            if (rot.IdFila > 0)
                return rot;

            if (Util.IsNullOrEmpty(this.todasFilasComandosSATEncontradasBDs))
                rot.IdFila = 1;
            else
                rot.IdFila = this.maiorIdFilaSATEncontradaBDs + 1;

            return rot;
        }
        /// <summary>
        /// True when Next will save. Example: with no SAT screen, telas has three entries, so the
        /// third non-fiscal screen of three queues is the last one. Once SAT is appended, the
        /// non-fiscal screen is never last, because its index no longer matches the final one.
        /// </summary>
        private bool verificarUltimaTela()
        {
            return (indiceTipoTelaAtual == telas.Count - 1) &&
                   (Util.IsNullOrEmpty(this.filasImpressao) || (indiceFilaImpressaoSendoConfigurada >= filasImpressao.Count - 1));
        }
        private void BotoesOKCancelar_EventoCancelarClick()
        {
            // Closing happens only after the user confirms; answering no leaves the wizard where
            // it was.
            if (Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja cancelar a configuração?", Data.Enum.TiposMensagem.Pergunta))
                DialogResult = false;
        }

        private void BaseWindow_Loaded(object sender, RoutedEventArgs e)
        {
            List<Data.RoteamentoFilaImpressao> roteamentos;

            // Reads the stored connections, print routings and SAT routing. When no connection is
            // stored, a single local default is offered so the first screen has something to edit.
            GerenciadorTarefas.LerConfiguracoes(out conexoesBancoDados, out roteamentos, out roteamentoFilaSAT);
            if (Util.IsNullOrEmpty(this.conexoesBancoDados))
            {
                this.conexoesBancoDados = new List<ConexaoBancoDados>();
                this.conexoesBancoDados.Add(new ConexaoBancoDados() { Apelido = "CFWin", Servidor = "localhost", Porta = "3050", Banco = "CFWin", Usuario = "SYSDBA", Senha = "masterkey" });
            }

            this.roteamentosImpressao = new Dictionary<int, Data.RoteamentoFilaImpressao>();

            // Routings are keyed by queue Id, which the later lookup and ContainsKey calls depend
            // on.
            foreach (var roteamento in roteamentos)
                this.roteamentosImpressao.Add(roteamento.IdFila, roteamento);

            // Armazena variável de memória para comparação de mesmo monitoramento de fila SAT (tratamento de Erro na 015555):
            if (roteamentoFilaSAT != null)
                monitoramentoFilaSATAtivoAntesConfiguracao = roteamentoFilaSAT.MonitoramentoAtivo;
        }

        private void BaseWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // PreviewKeyDown tunnels down from the window, so the inner screen sees shortcut keys
            // before the focused child control handles them.
            telaAssistenteConfiguracaoGerenciadorTarefas.TratarTeclaAtalho(e);
        }

        private void BaseWindow_Activated(object sender, EventArgs e)
        {
            if (this.primeiraAtivacaoTela)
            {
                this.primeiraAtivacaoTela = false;
                // Hides any status indicator left showing, then starts the wizard at the first
                // screen.
                Data.CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                this.indiceTipoTelaAtual = 0;
                prepararTela();
            }
        }
    }
}
