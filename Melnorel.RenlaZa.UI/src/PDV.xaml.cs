/*
 * Holds the state of the point-of-sale window as fields only: handles for five background threads
 * and for two threads that set up electronic invoice controls, bool flags for those loops, startup
 * options, fiscal printer state, and the last alert text kept for each invoice or certificate
 * warning. Nothing here runs logic, and every flag starts false except the four continuation
 * flags, which start true.
 */
using Fluent;
using Hardcodet.Wpf.TaskbarNotification;
using Melnorel.RenlaZa.BLL;
using Melnorel.RenlaZa.BLL.REPOSITORIO;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Business.NFCe;
using Melnorel.RenlaZa.Business.RPS;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Util;
using Melnorel.RenlaZa.Data.CacheDados;
using Melnorel.RenlaZa.SAT;
using Melnorel.RenlaZa.UI.Classes;
using Melnorel.RenlaZa.UI.Controls;
using Melnorel.RenlaZa.Util;
using Melnorel.RenlaZa.UI.Processos;
using Melnorel.RenlaZa.UI.PromocaoServico;
using Microsoft.Win32;
using NHibernate.SqlCommand;
using System;
using System.IO.Ports;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Collections.Generic;
using CrystalDecisions.CrystalReports.Engine;
using TamanhoPapel = Melnorel.RenlaZa.Data.TamanhoPapel;
using Melnorel.RenlaZa.Data.util;
using Melnorel.RenlaZa.Replicador.Business;
using Melnorel.RenlaZa.UI.DTO.ClienteFidelidade;
using Melnorel.RenlaZa.UI.ViewDialogs;
using Melnorel.RenlaZa.UI.Componentes;
using Melnorel.RenlaZa.Business.IntegracaoFidelidade;
using Melnorel.RenlaZa.UI.Boleto.BoletoRegistrado;
using Melnorel.RenlaZa.UI.BoletoRegistrado.CCB;
using Melnorel.RenlaZa.Data.CacheDados.Results;
using Melnorel.RenlaZa.UI.Batimento;
using Melnorel.RenlaZa.UI.PDV;
using Melnorel.RenlaZa.UI.InformacoesPAF;
using Melnorel.RenlaZa.UI.Relatorios.NFCe;
using Melnorel.RenlaZa.Business.ControleAcesso;
using Melnorel.RenlaZa.Business.Relatorios;
using Melnorel.RenlaZa.Business.EFD_ICMS_IPI;
using AMS.Profile;
using System.Net.Mail;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for PDV.xaml
    /// </summary>
    public partial class PDV : BaseWindow
    {
        ListagemAbastecimento listagemAbastecimento;

        #region Threads

        /// <summary>
        /// Both start false, so nothing is marked for refresh until other code sets them.
        /// </summary>
        bool atualizarAbastecimentos = false;
        bool atualizarSituacaoBicos = false;
        /// <summary>
        /// Each starts true and matches by name one of the thread fields below; the nozzle status
        /// thread has no such flag here.
        /// </summary>
        bool continuarThreadTarefasParalelas = true;
        bool continuarThreadAtualizacaoHashCodes = true;
        bool continuarThreadConsultaRequisicoesRemotas = true;
        bool continuarThreadEnvioPontuacoesProgramasFidelidade = true;

        /// <summary>
        /// Each handle is null until a thread is assigned to it.
        /// </summary>
        Thread threadSituacaoBicos;
        Thread threadTarefasParalelas;
        Thread threadAtualizacaoHashCodes;
        Thread threadConsultaRequisicoesRemotas;
        Thread threadEnvioPontuacoesProgramasFidelidade;

        #endregion

        #region vars

        // Solicitar que o operador informe o atendente ao iniciar o sistema
        bool solicitarAtendente = false;

        bool solicitarCliente = false;

        // Caso esteja true, apos selecionar ATENDENTE
        // vai direto pra tela de informar senha
        bool identificacaoAtendentePorSenha = false;

        private bool ecf_OK;

        // Armazena a mensagem de falha da comunicação
        // com a ECF na inicialização do PDV
        private string mensagemFalhaECF;

        /// <summary>
        /// Static, so one value is shared by every PDV instance instead of being held per window.
        /// </summary>
        static ResultadoMetodo resultado;
        private bool solicitarDadosVeiculo;

        private bool encerramentoSolicitado;
        private bool cupomFiscalAbertoECFNaInicializacao;

        /// <summary>
        /// Public field of a delegate type, so code outside this class can assign it or invoke it.
        /// </summary>
        public Melnorel.RenlaZa.Data.delegateProdutosTicket stringProdutoTicket;

        private bool encerrarAplicacao = false;

        private bool terminouAberturaCaixa = false;

        private Thread threadInicializacaoAssincronaControlesAuxiliaresNFCe;
        private Thread threadInicializacaoAssincronaControlesAuxiliaresNFSe;

        /// <summary>
        /// Starts null, which marks that no status list has been stored yet.
        /// </summary>
        private List<BicoSituacao> ultimaListaSituacaoBicos = null;

        //Baixa de abastecimentos executada diariamente
        private CacheDados.DelegateMetodoVerificarEstadoInicioOperacao metodoVerificarEstadoInicioOperacao;
        /// <summary>
        /// Set to local DateTime.Now when the window object is built, so unlike the next field it
        /// begins as a recent timestamp.
        /// </summary>
        private DateTime dataHoraUltimaAtualizacaoAbastecimentos_BaixaAutomatica = DateTime.Now;

        /// <summary>
        /// DateTime.MinValue is earlier than any real time, so this value marks that no
        /// communication check has been recorded yet.
        /// </summary>
        private DateTime dataHoraUltimaVerificacaoComunicacaoBicos = DateTime.MinValue;

        /// <summary>
        /// One string per alert kind, each starting empty, so the last text of each warning is kept
        /// apart from the others.
        /// </summary>
        private string ultimaMsgAlertaSituacaoRPS = string.Empty;
        private string ultimaMsgAlertaSituacaoNFCe = string.Empty;
        private string ultimaMsgAlertaSituacaoNFe = string.Empty;
        private string ultimaMsgAlertaValidadeCertificado = string.Empty;

        #endregion

        #region Layout

        /// <summary>
        /// Internal, so other code in the same assembly can reach the viewbox and the screen
        /// control.
        /// </summary>
        internal Viewbox viewboxPDV;
        internal TelaPDV TelaPDV;

        #endregion
    }
}
