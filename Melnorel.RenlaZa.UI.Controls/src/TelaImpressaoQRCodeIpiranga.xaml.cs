using System.Windows;
using System.Windows.Controls;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaImpressaoQRCodeIpiranga.xaml
    /// </summary>
    public partial class TelaImpressaoQRCodeIpiranga : UserControl
    {
        /// <summary>
        /// Evento disparado quando o usuário clica no botão imprimir
        /// </summary>
        public event RoutedEventHandler ImprimirClick;
        /// <summary>
        /// Evento disparado quando o usuário clica no botão fechar
        /// </summary>
        public event RoutedEventHandler FecharClick;
        /// <summary>
        /// Guarda se o botão imprimir pode ser utilizado
        /// </summary>
        public bool PodeImprimir
        {
            // IsVisible is also false while the control itself is not shown, so this is false
            // before the screen appears.
            get
            {
                return this.buttonImprimir.IsEnabled && this.buttonImprimir.IsVisible;
            }
        }
        /// <summary>
        /// Guarda se o botão fechar pode ser utilizado
        /// </summary>
        public bool PodeFechar
        {
            get
            {
                return this.buttonFechar.IsEnabled && this.buttonFechar.IsVisible;
            }
        }
        /// <summary>
        /// Retorna a imagem do QRCode para que o mesmo possa ser alterado
        /// </summary>
        public Image ImageQRCode
        {
            get
            {
                // The caller fills the QR code image; this control never sets its Source.
                return this.imageQRCode;
            }
        }

        /// <summary>
        /// Retorna o painel com logos das eCarteiras para que o mesmo possa ser alterado
        /// </summary>
        public WrapPanel PainelLogoWallets
        {
            get
            {
                // The caller adds the logos; the panel starts empty.
                return this.painelLogoWallets;
            }
        }

        public System.Windows.Forms.PictureBox picQrCode { get; set; }


        /// <summary>
        /// Retorna o componente de texto escaneie aqui para que o mesmo possa ser alterado
        /// </summary>
        public TextBlock TxtEscaneieAqui
        {
            get
            {
                return this.txtEscaneieAqui;
            }
        }

        /// <summary>
        /// Construtor genérico da classe
        /// </summary>
        public TelaImpressaoQRCodeIpiranga()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Evento de clique no botão imprimir
        /// </summary>
        /// <param name="sender">Origem do evento</param>
        /// <param name="e">Parâmetros relacionados ao evento</param>
        private void ButtonImprimir_Click(object sender, RoutedEventArgs e)
        {
            // The click is forwarded with the button as sender; without a handler the click does
            // nothing.
            if (this.ImprimirClick != null)
                this.ImprimirClick(sender, e);
        }
        /// <summary>
        /// Evento de clique no botão fechar
        /// </summary>
        /// <param name="sender">Origem do evento</param>
        /// <param name="e">Parâmetros relacionados ao evento</param>
        private void ButtonFechar_Click(object sender, RoutedEventArgs e)
        {
            // The click is forwarded with the button as sender; without a handler the click does
            // nothing.
            if (this.FecharClick != null)
                this.FecharClick(sender, e);
        }
    }
}
