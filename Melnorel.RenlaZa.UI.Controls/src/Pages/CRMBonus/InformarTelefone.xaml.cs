using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

using WinForms = System.Windows.Forms;

namespace Melnorel.RenlaZa.UI.Pages.CRMBonus
{
    public partial class InformarTelefone : Page
    {
        #region [ Propriedades ]

        /// <summary>
        /// Obtém ou define o número do telefone (Caixa de texto Telefone)
        /// </summary>
        public string Numero
        {
            get => tecladoNumericoComCaixaTexto.ValorInformado;
            // Keeps only digits from the suggested value, so "(11) 9999-0000" becomes
            // "1199990000"; null or empty clears the suggestion.
            set => tecladoNumericoComCaixaTexto.ValorSugerido = value.IsNullOrEmpty() ? null : new string(value.Where(char.IsDigit).ToArray());
        }

        #endregion

        #region [ Delegates e Eventos ]

        // Delegate define a assintura do método
        public delegate void DelegateOnClickEnviarCodigo();
        public delegate void DelegateOnClickCancelar();

        // Eventos externos para serem capturados pela página principal que controla a tela atual.
        public event DelegateOnClickEnviarCodigo OnClickEnviarCodigo;
        public event DelegateOnClickCancelar OnClickCancelar;

        #endregion


        /// <summary>
        /// Construtor padrão da tela "Informar Telefone"
        /// </summary>
        public InformarTelefone()
        {
            InitializeComponent();

            //- Disparado quando o usuário deseja alterar o número do telefone
            botoes.AlterarTextoBotaoOk("Enviar");
            // Both button handlers only forward to this page's events; the hosting screen decides
            // what cancel and send do.
            botoes.EventoCancelarClick += () => 
            {
                OnClickCancelar?.Invoke();
            };


            //- Disparado quando o usuário informa o número do telefone
            botoes.EventoOKClick += () =>
            {
                OnClickEnviarCodigo?.Invoke();
            };

            tecladoNumericoComCaixaTexto.Focus();

            Loaded += new RoutedEventHandler(InformarTelefone_Loaded);
        }

        #region [ Eventos load e unload da tela ]

        private void InformarTelefone_Loaded(object sender, RoutedEventArgs e)
        {
            tecladoNumericoComCaixaTexto.textBoxNumero.Focus();
            // Read on Loaded, so PermiteAlterarTelefone must be set before the page is shown to
            // take effect.
            tecladoNumericoComCaixaTexto.IsEnabled = PermiteAlterarTelefone;
            if (!PermiteAlterarTelefone)
                lblTitle.Text = "Alteração de telefone não é permitida.";
        }
        #endregion

        #region " Eventos teclado "

        public void TratarTeclaAtalho(KeyEventArgs e)
        {
            // All shortcut keys are delegated to the OK/Cancel button bar.
            botoes.TratarTeclaAtalho(e);
        }
        #endregion

        /// <summary>
        /// Defaults to true, so editing the phone is allowed unless the caller turns it off.
        /// </summary>
        public bool PermiteAlterarTelefone { get; set; } = true;
    }
}
