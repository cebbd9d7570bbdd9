/*
 * Shows the result of a cheque query: a coloured status, the lists of open and returned cheques
 * with count and total, and either the external service's text or the local query history. It also
 * shows the responsible person's account and credit data. The host passes the data through
 * AtribuirDetalhesConsulta and may then call RemoverBarraRolagem once layout is known. The inner
 * grids never keep focus or selection, because any focus or selection change in them is redirected
 * back to the scroll viewer.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Pessoa = Melnorel.RenlaZa.Data.Pessoa;


namespace Melnorel.RenlaZa.UI
{
    public partial class TelaDetalhesConsultaCheque : UserControl
    {
        public delegate void DelegateEventoBotaoFecharClick();
        
        public TelaDetalhesConsultaCheque()
        {
            // Kinetic scrolling and initial focus go to the scroll viewer, which is also where
            // acertarFocoTela returns focus.
            this.InitializeComponent();
            KineticBehaviour.SetHandleKineticScrolling(this.scrollViewerTela, true);
            FocusHelper.Focus(this.scrollViewerTela);
        }

        private RetornoConsultaCheque detalhesConsulta { get; set; }

        /// <summary>
        /// Rounds the scrollable height to two decimals, so 0.003 counts as zero and disables the
        /// bar, while 0.006 rounds to 0.01 and keeps it. The method never turns the bar back on.
        /// </summary>
        public void RemoverBarraRolagem()
        {
            //Insiro esta validacao para buggear numero fracionado. Ex.: ScrollableHeight = 7.9999999 -> este valor gera barra de rolagem
            //adicionei esta validacao forçando rolagem zero
            if (Math.Round(this.scrollViewerTela.ScrollableHeight, 2) <= 0)
            {
                this.scrollViewerTela.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                this.scrollViewerTela.Padding = new Thickness(0);
            }
        }

        public void AtribuirDetalhesConsulta(RetornoConsultaCheque detalhesConsulta, Pessoa responsavel, string cpf_cnpj_responsavel)
        {
            this.detalhesConsulta = detalhesConsulta;

            // The message block is collapsed when the message is null, empty or only whitespace.
            this.textBlockMensagemResultado.Text = detalhesConsulta.Mensagem;

            if (Util.IsNullOrTrimEmpty(this.textBlockMensagemResultado.Text))
                this.textBlockMensagemResultado.Visibility = Visibility.Collapsed;
            else
                this.textBlockMensagemResultado.Visibility = Visibility.Visible;
                                    
            // The branches are checked in order, so an internal CPF/CNPJ alert or an external
            // occurrence shows CONSTA even when the external query also reported an error. When no
            // branch matches, the description block keeps its previous text and colour. The other
            // branches set the text and colour but do not change Visibility.
            if (detalhesConsulta.ResultadoConsultaInterna == TiposResultadoConsultaCheque.AlertaEncontrouCPFouCNPJ ||
                detalhesConsulta.ConsultaServicoExternoRetornouOcorrencia)
            {
                this.textBlockDescricaoResultado.Text = "CONSTA";
                this.textBlockDescricaoResultado.Foreground = Brushes.Red;
            }
            else if (detalhesConsulta.ErroConsultaServicoExterno)
            {
                this.textBlockDescricaoResultado.Text = "ERRO";
                this.textBlockDescricaoResultado.Foreground = Brushes.Red;                
            }
            else if (detalhesConsulta.ResultadoConsultaInterna == TiposResultadoConsultaCheque.MensagemOperadorCpfCnpj)
                this.textBlockDescricaoResultado.Visibility = Visibility.Collapsed;
            else if (detalhesConsulta.ResultadoConsultaInterna == TiposResultadoConsultaCheque.NadaConsta)
            {
                this.textBlockDescricaoResultado.Text = "NADA CONSTA";
                this.textBlockDescricaoResultado.Foreground = Brushes.Green;
            }
            else if (detalhesConsulta.ResultadoConsultaInterna == TiposResultadoConsultaCheque.NadaConstaComSaldoNegativo)
            {
                this.textBlockDescricaoResultado.Text = "NADA CONSTA";
                this.textBlockDescricaoResultado.Foreground = Brushes.Goldenrod;
            }

            #region Cheques em aberto...

            // An empty or null list collapses the whole section. The "c" format uses the current
            // culture's currency format.
            if (Util.IsNullOrEmpty(this.detalhesConsulta.ChequesEmAberto))
                this.stackPanelChequesEmAberto.Visibility = Visibility.Collapsed;
            else
            {
                this.dataGridChequesEmAberto.ItemsSource = this.detalhesConsulta.ChequesEmAberto;

                this.textBlockQuantidadeChequesEmAberto.Text = this.detalhesConsulta.ChequesEmAberto.Count.ToString();
                this.textBlockTotalChequesEmAberto.Text = Business.Cheque.ObterTotalCheques(detalhesConsulta.ChequesEmAberto).ToString("c");
            }

            #endregion

            #region Cheques devolvidos...

            if (Util.IsNullOrEmpty(this.detalhesConsulta.ChequesDevolvidos))
                this.stackPanelChequesDevolvidos.Visibility = Visibility.Collapsed;
            else
            {
                this.dataGridChequesDevolvidos.ItemsSource = this.detalhesConsulta.ChequesDevolvidos;

                this.textBlockQuantidadeChequesDevolvidos.Text = this.detalhesConsulta.ChequesDevolvidos.Count.ToString();
                this.textBlockTotalChequesDevolvidos.Text = Business.Cheque.ObterTotalChequesDevolvidos(this.detalhesConsulta.ChequesDevolvidos).ToString("c");
            }

            #endregion

            #region Consulta serviço externo, histórico de consultas...

            // The history panel and the external result panel are mutually exclusive: when the
            // external service returned text, the history is not loaded at all.
            if (Util.IsNullOrTrimEmpty(this.detalhesConsulta.TextoRetornoConsultaServicoExterno))
            {
                this.stackPanelResultadoConsultaServicoExterno.Visibility = Visibility.Collapsed;

                // Asks for the history of this CPF/CNPJ with the value 10 and the current query Id
                // as arguments.
                List< Data.HistoricoConsultaCheque > rankingPassagens = Business.HistoricoConsultaCheque.RecuperarHistorico(cpf_cnpj_responsavel, 10, this.detalhesConsulta.IdConsulta);
                if (Util.IsNullOrEmpty(rankingPassagens))
                {
                    this.dataGridHistoricoConsultas.Visibility = Visibility.Collapsed;
                    this.textBlockRelatorioPassagens.Text = "Esta é a primeira consulta realizada para esse CPF/CNPJ.";
                }
                else
                {
                    this.dataGridHistoricoConsultas.ItemsSource = rankingPassagens;
                    this.dataGridHistoricoConsultas.Visibility = Visibility.Visible;
                    // The suffix is added only when more than 10 rows come back. With 12 rows the
                    // title reads "Relatório de Passagens (últimas 10)", and with exactly 10 it
                    // has no suffix.
                    this.textBlockRelatorioPassagens.Text = String.Format("Relatório de Passagens{0}", rankingPassagens.Count > 10 ? " (últimas 10)" : string.Empty);
                }
            }
            else
            {
                this.stackPanelHistoricoConsultas.Visibility = Visibility.Collapsed;

                this.textBlockDescricaoResultadoConsultaServicoExterno.Text = "Resultado da consulta " + this.detalhesConsulta.NomeServicoExterno + ":";
                this.textBlockTextoResultadoConsultaServicoExterno.Text = this.detalhesConsulta.TextoRetornoConsultaServicoExterno;

                this.stackPanelResultadoConsultaServicoExterno.Visibility = Visibility.Visible;
            }

            #endregion

            #region Dados da conta...
            // Without a responsible person, the whole client group is hidden.
            if (null == responsavel)
                groupBoxDadosCliente.Visibility = Visibility.Collapsed;
            else
            {
                textBlockCodigoCliente.Text = responsavel.Codigo.ToString();
                textBlockNomeCliente.Text = responsavel.Nome;

                // A null DataIncluido becomes DateTime.MinValue and fails the test, so only the
                // title is collapsed.
                if (responsavel.DataIncluido.GetValueOrDefault() > DateTime.MinValue)
                    textBlockClienteDesde.Text = responsavel.DataIncluido.GetValueOrDefault().ToString("dd/MM/yyyy");
                else
                    textBlockTituloClienteDesde.Visibility = Visibility.Collapsed;

                // The second phone is read only when the first exists, and the two are joined as
                // "first / second".
                Telefone telefone = responsavel.ObterTelefone(0);
                if (null != telefone)
                {
                    textBlockTelefone.Text = telefone.NumeroTelefone;
                    telefone = responsavel.ObterTelefone(1);
                    if (null != telefone)
                        textBlockTelefone.Text += " / " + telefone.NumeroTelefone;
                }
                else
                    stackPanelTelefone.Visibility = Visibility.Collapsed;

                Endereco endereco = responsavel.EnderecoPrincipal;
                // City and state are written as "Name-UF" only when an address with a city exists;
                // otherwise the block is left unchanged.
                if ((null != endereco) && (null != endereco.Cidade))
                    textBlockCidadeEstado.Text = responsavel.EnderecoPrincipal.Cidade.Nome + "-" + responsavel.EnderecoPrincipal.Cidade.UF;

                // Null limits become 0, so a section is hidden unless its limit is positive, and
                // the balance is shown only together with a positive limit.
                double limiteCreditoPrazo = responsavel.ParametroLimiteCreditoPrazo.GetValueOrDefault();
                double limiteCreditoCheque = responsavel.ParametroLimiteCreditoCheque.GetValueOrDefault();
                double saldoCreditoPrazo = responsavel.SaldoCreditoPrazo;
                double saldoCreditoCheque = responsavel.SaldoCreditoCheque;

                if (limiteCreditoPrazo > 0)
                {
                    this.textBlockLimitePrazo.Text = limiteCreditoPrazo.ToString("c");
                    this.textBlockSaldoPrazo.Text = saldoCreditoPrazo.ToString("c");
                }
                else
                    this.stackPanelDadosCreditoPrazoCliente.Visibility = Visibility.Collapsed;

                if (limiteCreditoCheque > 0)
                {
                    this.textBlockLimiteCheque.Text = limiteCreditoCheque.ToString("c");
                    this.textBlockSaldoCheque.Text = saldoCreditoCheque.ToString("c");
                }
                else
                    this.stackPanelDadosCreditoChequeCliente.Visibility = Visibility.Collapsed;

                if (Util.IsNullOrTrimEmpty(responsavel.Observacao))
                    this.stackPanelObservacaoCliente.Visibility = Visibility.Collapsed;
                else
                {
                    // Clearing the inlines first keeps repeated calls from piling up bold labels
                    // and texts.
                    this.textBlockObservacaoCliente.Inlines.Clear();
                    this.textBlockObservacaoCliente.Inlines.Add(new Run("Observação:  ") { FontWeight = FontWeights.DemiBold });
                    this.textBlockObservacaoCliente.Inlines.Add(new Run(responsavel.Observacao));
                }

                if (Util.IsNullOrTrimEmpty(responsavel.MensagemOperador))
                    this.stackPanelMensagemOperadorCliente.Visibility = Visibility.Collapsed;
                else
                {
                    this.textBlockMensagemOperadorCliente.Inlines.Clear();
                    this.textBlockMensagemOperadorCliente.Inlines.Add(new Run("Mensagem ao Operador:  ") { FontWeight = FontWeights.DemiBold });
                    this.textBlockMensagemOperadorCliente.Inlines.Add(new Run(responsavel.MensagemOperador));
                }
            }

            #endregion                        
        }

        /// <summary>
        /// Clears the selections of all three grids and puts focus back on the scroll viewer, so
        /// the grids act as display-only lists.
        /// </summary>
        private void acertarFocoTela()
        {
            this.dataGridChequesEmAberto.UnselectAllCells();
            this.dataGridChequesDevolvidos.UnselectAllCells();
            this.dataGridHistoricoConsultas.UnselectAllCells();            
            FocusHelper.Focus(this.scrollViewerTela);
        }

        private void dataGrid_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Marking the event handled stops the grid from taking focus. The cleanup is queued at
            // Render priority, so it runs after the current focus change has finished rather than
            // inside it.
            e.Handled = true;
            this.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() => acertarFocoTela()));
        }

        private void dataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection is cleared through the same deferred call, so any row or cell selected by
            // click or touch is undone.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() => acertarFocoTela()));
        }

        #region Botao fechar...

        public event DelegateEventoBotaoFecharClick EventoBotaoFecharClick;

        /// <summary>
        /// Raises EventoBotaoFecharClick; this control does nothing else on close.
        /// </summary>
        private void buttonFechar_Click(object sender, RoutedEventArgs e)
        {
            this.EventoBotaoFecharClick();
        }

        #endregion        
    }    
}
