/*
 * Collects card identification for a payment. It exposes its inner search field, instruction text,
 * deposit date, authorization code and NSU boxes and their panels, so the caller can fill and show
 * them. It raises EventoOK or EventoCancelar from its button bar or from AcionarBotaoOK and
 * AcionarBotaoCancelar.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaIdentificacaoCartao.xaml
    /// </summary>
    public partial class TelaIdentificacaoCartao : UserControl
    {
        public TelaIdentificacaoCartao()
        {
            InitializeComponent();
        }
        public delegate void DelegateEventoOK();
        public event DelegateEventoOK EventoOK;
        private void barraBotoesOkCancelar_eventoOKClick()
        {
            EventoOK();
        }

        public delegate void DelegateEventoCancelar();
        public event DelegateEventoCancelar EventoCancelar;
        private void barraBotoesOkCancelar_eventoCancelarClick()
        {
            EventoCancelar();
        }

        /// <summary>
        /// Lets a host confirm from its own key handling through the same path as the OK button,
        /// raising EventoOK.
        /// </summary>
        public void AcionarBotaoOK()
        {
            barraBotoesOkCancelar_eventoOKClick();
        }

        public void AcionarBotaoCancelar()
        {
            barraBotoesOkCancelar_eventoCancelarClick();
        }

        #region Properties
        public CampoPesquisa CampoPesquisaCartao
        {
            get { return campoPesquisaCartao; }
        }
        public TextBlock TextBlockInstrucao
        {
            get { return textBlockInstrucao; }
        }
        public TextBox TextBoxDataDeposito
        {
            get { return textBoxDataDeposito; }
        }
        public TextBox TextBoxCodigoAutorizacao
        {
            get { return textBoxCodigoAutorizacao; }
        }
        public StackPanel StackPanelCodAutorizacao
        {
            get { return stackPanelCodAutorizacao; }
        }
        public TextBox TextBoxNSU
        {
            get { return textBoxNSU; }
        }
        public StackPanel StackPanelNSU
        {
            get { return stackPanelNSU; }
        }
        public Grid GridIdentificacaoCartao
        {
            get { return gridTelaIdentificacaoCartao; }
        }
        #endregion

        /// <summary>
        /// Drops every character that is not a letter or digit, so spaces, punctuation and pasted
        /// separators do not stay in the authorization code; the caret is then set past the last
        /// remaining character.
        /// </summary>
        private void textBoxCodigoAutorizacao_TextChanged(object sender, TextChangedEventArgs e)
        {
            textBoxCodigoAutorizacao.Text = new string(textBoxCodigoAutorizacao.Text.Where(char.IsLetterOrDigit).ToArray());
            textBoxCodigoAutorizacao.SelectionStart = textBoxCodigoAutorizacao.Text.Length + 1;
        }

        /// <summary>
        /// Same filtering as the authorization code, applied to the NSU box.
        /// </summary>
        private void textBoxNSU_TextChanged(object sender, TextChangedEventArgs e)
        {
            textBoxNSU.Text = new string(textBoxNSU.Text.Where(char.IsLetterOrDigit).ToArray());
            textBoxNSU.SelectionStart = textBoxNSU.Text.Length + 1;
        }
    }
}
