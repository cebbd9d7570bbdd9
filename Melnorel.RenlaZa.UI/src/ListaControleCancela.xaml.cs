/*
 * Lets the user pick either an option index or a gate address from an embedded list screen, and
 * closes as soon as either one is reported. Handlers are subscribed before CarregarOpcoes runs.
 * The caller reads OpcaoSelecionada or IpCancela after closing, and the one not reported keeps its
 * earlier value.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Tela para monitorar uma barreira
    /// </summary>
    public partial class ListaControleCancela : BaseWindow
    {
        public int OpcaoSelecionada { get; set; }
        public string IpCancela { get; set; }

        public ListaControleCancela()
        {
            InitializeComponent();
            
            telaListaControleCancela.OpcaoSelecionada += telaListaControleCancela_OpcaoSelecionada;
            telaListaControleCancela.IpCancela += telaListaControleCancela_IpCancela;
            
            telaListaControleCancela.CarregarOpcoes();
        }
               
        #region BARRABOTOES - JANELA - PORTASERIAL
        private void telaListaControleCancela_OpcaoSelecionada(int indiceOpcao)
        {
            OpcaoSelecionada = indiceOpcao;
            // The window closes with Close instead of a DialogResult, so the properties alone tell
            // the caller what was chosen.
            Close();
        }

        private void telaListaControleCancela_IpCancela(string ipCancela)
        {
            IpCancela = ipCancela;
            Close();
        }

        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            
        }

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            
        }
        #endregion
    }
}
