/*
 * Modal window hosting the cash register closing control. It closes with DialogResult true from
 * the OK handler and false from the cancel handler, and the ShowDialog caller reads that result
 * back.
 */
using System;
using System.Windows;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interação lógica para FechamentoCaixa.xaml
    /// </summary>
    public partial class FechamentoCaixa : BaseWindow
    {
        #region Construtores

        /// <summary>
        /// Inicializa uma nova instância da classe FechamentoCaixa.
        /// </summary>
        /// <param name="fechamentoCaixa">Dados do fechamento de caixa.</param>
        public FechamentoCaixa(Caixa fechamentoCaixa)
        {
            InitializeComponent();
        }

        #endregion Construtores

        #region Métodos de Eventos

        private void BarraBotoesOKCancelar_eventoOKClick()
        {
            // DialogResult can only be assigned on a window opened with ShowDialog; otherwise WPF
            // throws InvalidOperationException before Close runs.
            this.DialogResult = true;
            this.Close();
        }

        private void BarraBotoesOKCancelar_eventoCancelarClick()
        {
            this.DialogResult = false;
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Window_Activated(object sender, EventArgs e)
        {
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
        }

        #endregion Métodos de Eventos

        #region Métodos Internos

        /// <summary>
        /// Solicita o fechamento do caixa.
        /// </summary>
        /// <returns>Sempre retorna false.</returns>
        internal static bool Solicitar()
        {
            return false;
        }

        #endregion Métodos Internos
    }
}
