/*
 * Shows the replication status on screen: an optional error text, the time of the last completed
 * replication, a message counting failures and a grid that lists them. Callers push values through
 * properties, and each setter shows or collapses its own text block or grid at once. The failure
 * message is rebuilt by acertarMensagemFalhas whenever either the failure count or the failure
 * list is set. It reads both through their stored fields, so setting the count after the list lets
 * the message see the new list's size.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.UI {
    /// <summary>
    /// Interaction logic for ApresentacaoSituacaoReplicacao.xaml
    /// </summary>
    public partial class ApresentacaoSituacaoReplicacao : UserControl {
        public ApresentacaoSituacaoReplicacao() {
            InitializeComponent();
        }

        public string MensagemErro {
            set {
                // Util.IsNullOrTrimEmpty decides the case here; when it accepts the value, the
                // error block is emptied and collapsed so it takes no layout space.
                if(Util.IsNullOrTrimEmpty(value)) {
                    textBlockErroReplicadorBD.Text = string.Empty;
                    textBlockErroReplicadorBD.Visibility = Visibility.Collapsed;
                }
                else { // existe mensagem de erro
                    textBlockErroReplicadorBD.Text = value;
                    textBlockErroReplicadorBD.Visibility = Visibility.Visible;
                }
            }
        }

        private List<ReplicacaoFalha> falhasReplicacaoGrid;
        public List<ReplicacaoFalha> FalhasReplicacaoGrid {
            get { // usado para teste automatizado
                return falhasReplicacaoGrid;
            }
            set {
                // When Util.IsNullOrEmpty reports no items, the grid is collapsed rather than left
                // showing an empty table.
                if(Util.IsNullOrEmpty(value)) // não existem falhas
                    dataGridFalhasReplicacao.Visibility = Visibility.Collapsed;
                else // existem falhas
                    dataGridFalhasReplicacao.Visibility = Visibility.Visible;

                // The message is rebuilt here before the field below is assigned, so during this
                // call it still reads the previously stored list.
                acertarMensagemFalhas();
                dataGridFalhasReplicacao.ItemsSource = value;
                falhasReplicacaoGrid = value; // usado para teste automatizado
            }
        }

        private int quantidadeTotalFalhas;
        public int QuantidadeTotalFalhas {
            get { // usado para teste automatizado
                return quantidadeTotalFalhas;
            }
            set {
                quantidadeTotalFalhas = value;
                acertarMensagemFalhas();
            }
        }

        public DateTime DataHoraConclusaoUltimaReplicacao {
            set {
                if(value == DateTime.MinValue) { // se ainda não ocorreu nenhuma replicação concluída (ou seja, virá como null no banco de dados)
                    textBlockDataHoraUltimaReplicacaoConcluida.Text = string.Empty;
                    textBlockDataHoraUltimaReplicacaoConcluida.Visibility = Visibility.Collapsed;
                } else {
                    // The fixed format puts the day first and uses 24-hour time with seconds,
                    // whatever the machine's culture.
                    textBlockDataHoraUltimaReplicacaoConcluida.Text = "Última replicação concluída em: " + value.ToString("dd/MM/yyyy HH:mm:ss");
                    textBlockDataHoraUltimaReplicacaoConcluida.Visibility = Visibility.Visible;
                }
            }
        }

        private void acertarMensagemFalhas() {
            // A negative count hides the message entirely, while zero and positive counts keep it
            // visible with different wording.
            if(QuantidadeTotalFalhas < 0) { // situação de algum erro (possivelmente erro de replicação)
                textBlockMensagemFalhas.Text = string.Empty;
                textBlockMensagemFalhas.Visibility = Visibility.Collapsed;
            } else {
                textBlockMensagemFalhas.Visibility = Visibility.Visible;

                if(QuantidadeTotalFalhas == 0) { // não existem falhas
                    textBlockMensagemFalhas.Text = "Não existem falhas de replicação.";
                } else { // existem falhas
                    // For 250 failures with 100 rows in the list this yields "Existem 250 falhas
                    // de replicação (mostrando primeiras 100):". For 1 failure it yields "Existe 1
                    // falha de replicação :". The suffix is added only when the count exceeds the
                    // rows the stored list holds.
                    bool plural = QuantidadeTotalFalhas > 1;
                    textBlockMensagemFalhas.Text = string.Format("Existe{0} {1} falha{2} de replicação {3}:"
                        , plural ? "m" : string.Empty
                        , QuantidadeTotalFalhas
                        , plural ? "s" : string.Empty
                        , FalhasReplicacaoGrid != null && QuantidadeTotalFalhas > FalhasReplicacaoGrid.Count ? "(mostrando primeiras " + FalhasReplicacaoGrid.Count.ToString() + ")" : string.Empty
                        );
                }
            }
        }
    }
}
