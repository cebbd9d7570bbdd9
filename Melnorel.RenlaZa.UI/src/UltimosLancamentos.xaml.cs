/*
 * Dialog that hosts the TelaUltimosLancamentos list screen and receives its list of entries in the
 * constructor. Before the window is shown, the caller picks one Habilitar method, which sets the
 * screen mode, the window title and the group header, and prepares the screen. After the window
 * closes, the caller reads the selection and the cancel and RPS flags through properties that pass
 * through to the screen. The screen raises events to leave and to open the walk-in customer
 * dialog, and every key press is forwarded to it.
 */
using System;
using System.Collections.Generic;
using System.Windows;

using Melnorel.RenlaZa.Data;
using System.Windows.Input;
using Melnorel.RenlaZa.Data.Interfaces;
using System.Windows.Controls;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Lógica interna para Últimos Lançamentos.
    /// </summary>
    public partial class UltimosLancamentos : BaseWindow
   {
        /// <summary>
        /// These properties hold no state of their own; they read the inner screen's values,
        /// normally after the dialog closes.
        /// </summary>
        public LancamentoGenerico LancamentoSelecionado
        {
            get
            {
                return this.telaUltimosLancamentos.LancamentoSelecionado;
            }
        }

        public bool CancelouVenda
        {
            get
            {
                return this.telaUltimosLancamentos.CancelouVenda;
            }
        }

        public bool TrocouNumeroRPS
        {
            get
            {
                return this.telaUltimosLancamentos.TrocouNumeroRPS;
            }
        }

        /// <summary>
        /// The list is handed to the screen before the handlers are attached, and no mode is set
        /// here.
        /// </summary>
        public UltimosLancamentos(List<LancamentoGenerico> lancamentos)
        {
            this.InitializeComponent();

            this.telaUltimosLancamentos.Lancamentos = lancamentos;
            this.telaUltimosLancamentos.EventoSairClick += new TelaUltimosLancamentos.DelegateEventoSairClick(telaUltimosLancamentos_EventoSairClick);
            this.telaUltimosLancamentos.EventoAbrirTelaClienteAvulso += new TelaUltimosLancamentos.DelegateEventoAbrirTelaClienteAvulso(telaUltimosLancamentos_EventoAbrirTelaClienteAvulso);
        }

        /// <summary>
        /// The instructions are passed unchanged to the screen's preparation for rejected or
        /// contingency documents.
        /// </summary>
        public void HabilitarGerenciamentoDocumentosFiscaisEmSituacaoAlerta(string instrucoes)
        {
            this.telaUltimosLancamentos.ModoFuncionamentoTela = ModosFuncionamentoTelaLancamentos.GerenciamentoDocumentosFiscaisEmSituacaoAlerta;

            Title = "Gerenciamento de Documentos Rejeitados (ou em Alerta de Contingência)";
            this.headerTitulo.Header = Title;

            string strConfigCert = instrucoes;

            this.telaUltimosLancamentos.PrepararTelaParaGerenciamentoDocumentosFiscaisEmSituacaoAlerta(strConfigCert);
        }

        public void HabilitarVisualizacaoHistoricoVendas(Boolean dadosObtidosPFWin, Cliente clienteSelecionado, 
            Funcionario funcionarioSelecionado, DateTime dataInicioPeriodo, DateTime dataTerminoPeriodo,
            string placa, string coo, string numDocPgto)
        {
            // The origin flag reaches the screen and also sets the title suffix: network search or
            // local search.
            this.telaUltimosLancamentos.ModoFuncionamentoTela = ModosFuncionamentoTelaLancamentos.HistoricoVendas;
            this.telaUltimosLancamentos.DadosObtidosPFWin = dadosObtidosPFWin;

            Title = "Histórico de Vendas - " + (dadosObtidosPFWin ? "Pesquisa na Rede (PFWin)" : "Pesquisa Local");
            this.headerTitulo.Header = Title;

            // Builds the criteria line shown on the screen. It always starts with the period and
            // then adds only the filters actually given, for example coo "42" adds ", Documento
            // Fiscal 000042".
            string criteriosPesquisa = String.Format("Critérios de pesquisa: Período de {0} à {1}",
                dataInicioPeriodo.ToString("dd/MM/yyyy"), dataTerminoPeriodo.ToString("dd/MM/yyyy"));

            if (clienteSelecionado != null)
                criteriosPesquisa += ", Cliente " + clienteSelecionado.Codigo.ToString();

            // placa must not be null because Trim is called on it. A value made only of dashes or
            // spaces is treated as empty and omitted.
            if (!Util.IsNullOrEmpty(placa.Trim().Replace("-", String.Empty)))
                criteriosPesquisa += ", Placa " + placa;
            
            if (funcionarioSelecionado != null)
                criteriosPesquisa += ", Atendente " + funcionarioSelecionado.Codigo.ToString();

            // COO and payment document numbers that convert to zero or less are left out. Each one
            // is converted twice, once for the test and once for the text.
            if (Util.ToInt32(coo) > 0)
                criteriosPesquisa += ", Documento Fiscal " + Util.ToInt32(coo).ToString("000000");

            if (Util.ToInt32(numDocPgto) > 0)
                criteriosPesquisa += ", Num. Doc. Pagamento " + Util.ToInt32(numDocPgto).ToString("000000");

            this.telaUltimosLancamentos.PrepararTelaParaHistoricoVendas(criteriosPesquisa);
        }

        public void HabilitarVisualizacaoConsultaFichasPreContasAbertas()
        {
            this.telaUltimosLancamentos.ModoFuncionamentoTela = ModosFuncionamentoTelaLancamentos.ConsultaFichasPreContasAbertas;

            Title = "Consulta de Pré Contas em Aberto";
            this.headerTitulo.Header = Title;

            this.telaUltimosLancamentos.AlterarTituloDetalhesLancamento("Detalhes da pré conta selecionada");

            this.telaUltimosLancamentos.PrepararTelaParaConsultaFichas("Pré contas atualmente em aberto:", false);
        }

        public void HabilitarVisualizacaoConsultaPedidosDeliveryPendentes()
        {
            // Pending delivery orders reuse the open-tab mode. They differ only in the titles and
            // the extra true argument passed to the preparation call.
            this.telaUltimosLancamentos.ModoFuncionamentoTela = ModosFuncionamentoTelaLancamentos.ConsultaFichasPreContasAbertas;

            Title = "Consulta de Pedidos Delivery Pendentes";
            this.headerTitulo.Header = Title;

            this.telaUltimosLancamentos.AlterarTituloDetalhesLancamento("Detalhes do pedido selecionado");

            this.telaUltimosLancamentos.PrepararTelaParaConsultaFichas("Pedidos atualmente pendentes:", true);
        }

        #region "Eventos"

        /// <summary>
        /// Shows the walk-in customer dialog modally, pre-filled with the given data. It returns
        /// the chosen customer, or null when the user cancels.
        /// </summary>
        ClienteAvulso telaUltimosLancamentos_EventoAbrirTelaClienteAvulso(ClienteAvulso clienteAvulso)
        {
            ClienteAvulso retorno = null;

            IdentificacaoClienteAvulso janelaClienteAvulso = new IdentificacaoClienteAvulso();

            janelaClienteAvulso.PreencherCamposTela(clienteAvulso);

            janelaClienteAvulso.ShowDialog();

            if (!janelaClienteAvulso.Cancelado)
                retorno = janelaClienteAvulso.ClienteAvulsoSelecionado;

            return retorno;
        }
                
        void telaUltimosLancamentos_EventoSairClick()
        {
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {   
            // Logs that the screen finished loading, under the query log category.
            Util.GerarLog(TiposLog.Consultas, "Terminou carregamento da tela de últimos lançamentos");            
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        private void acertarPosicaoTela()
        {
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // All key handling is delegated to the screen, which receives the raw event args.
            this.telaUltimosLancamentos.TratarTeclaPressionada(e);
        } 
        #endregion
    }
}
