/*
 * Code side of the login screen, plus two attached behaviours for WPF. TelaLogin fills its labels
 * from Sistema and CacheDados when PrepararTela is called. It exposes the entered user, password,
 * chosen database connection and check-box choices as properties, and turns button clicks, Return
 * in the password box and combo selection changes into its own events for the host to handle.
 * PasswordBoxBound lets a PasswordBox's password take part in data binding through an attached
 * BoundPassword property, kept in step both ways by a re-entrancy flag. EnterAsTab makes Return
 * move focus to the next control wherever it is enabled, except when a Button has focus.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaLogin.xaml
    /// </summary>
    public partial class TelaLogin : UserControl
    {
        public TelaLogin()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reads the static Sistema and CacheDados values once and copies text into the controls,
        /// so call it after those values are set and again whenever they change.
        /// </summary>
        public void PrepararTela()
        {
            // A coverage number of 0 shows only the terminal type and number; any other value is
            // appended, so 2 gives "<type> <number> - Cobertura 2".
            if (Sistema.NumeroCobertura == 0)
                textPDVCobertura.Text = String.Format("{0} {1}", Sistema.DescricaoTipoTerminal, Sistema.NumeroTerminal);
            else
                textPDVCobertura.Text = String.Format("{0} {1} - Cobertura {2}", Sistema.DescricaoTipoTerminal, Sistema.NumeroTerminal, Sistema.NumeroCobertura);

            // The note about the authenticated-files list is collapsed when Util.IsNullOrTrimEmpty
            // reports the path as empty; otherwise the path is shown on its own line below the
            // heading.
            if (Util.IsNullOrTrimEmpty(Sistema.LocalArquivoListaArquivosAutenticadosPAFECF))
                textBlockLocalArquivoListaArquivos.Visibility = System.Windows.Visibility.Collapsed;
            else
            {
                textBlockLocalArquivoListaArquivos.Text = "A lista de arquivos autenticados do PAF-ECF foi gerada em:\r\n" + Sistema.LocalArquivoListaArquivosAutenticadosPAFECF;
                textBlockLocalArquivoListaArquivos.Visibility = System.Windows.Visibility.Visible;
            }

            // The same check box means "go straight in" for whichever application is running, so
            // only its caption changes.
            if (CacheDados.ExecutandoAplicativoPDA)
                this.checkDiretoPDVouPDA.Content = "Entrar diretamente no PDA";
            else
                this.checkDiretoPDVouPDA.Content = "Entrar diretamente no PDV";
        }

        /// <summary>
        /// Raised from buttonOK_Click with this control as sender and null event args, so handlers
        /// cannot use the args.
        /// </summary>
        public event RoutedEventHandler OKClick;

        public event RoutedEventHandler CancelarClick;

        public event RoutedEventHandler AcessoRemotoClick;

        /// <summary>
        /// Unlike the other three events, this one forwards the combo's own sender and
        /// SelectionChangedEventArgs.
        /// </summary>
        public event SelectionChangedEventHandler BancoDadosSelectionChanged;


        /// <summary>
        /// An indeterminate (null) check box reads as false here and in the other check-box
        /// properties.
        /// </summary>
        public bool ModoSeguranca
        {
            get { return checkModoSeguranca.IsChecked.GetValueOrDefault(); }
        }

        public bool ExibirRenovacao
        {
            get { return checkRenovacao.IsChecked.GetValueOrDefault(); }
            set { checkRenovacao.IsChecked = value; }
        }

        /// <summary>
        /// Setting true checks the renewal box and disables it so the user cannot uncheck it;
        /// setting false unchecks it and enables it again. The getter reports only the disabled
        /// state, so a box disabled by any other means also reads as true.
        /// </summary>
        public bool ForcarRenovacaoCertificado
        {
            get { return !checkRenovacao.IsEnabled; }
            set { ExibirRenovacao = value; checkRenovacao.IsEnabled = !value; }
        }
        public bool EntrarDiretamentePDVouPDA
        {
            get { return checkDiretoPDVouPDA.IsChecked.GetValueOrDefault(); }
        }

        /// <summary>
        /// Write-only. Assign it before ConexaoPadrao, because the combo does not select an item
        /// that is not in its current list.
        /// </summary>
        public List<ConexaoBancoDados> ConexoesDisponiveis
        {
            set
            {
                comboBancoDados.ItemsSource = value;
            }
        }

        public ConexaoBancoDados ConexaoPadrao 
        {
            set
            {
                comboBancoDados.SelectedItem = value;
            }
        }

        /// <summary>
        /// Casts SelectedValue, so the combo's value must be the connection object itself; it is
        /// null when nothing is selected.
        /// </summary>
        public ConexaoBancoDados ConexaoSelecionada
        {
            get
            {
                return (ConexaoBancoDados)comboBancoDados.SelectedValue;
            }
        }

        public String Usuario
        {
            get { return textUsuario.Text; }
            set { textUsuario.Text = value; }
        }

        public String Senha
        {
            get { return passwordSenha.Password; }
            set { passwordSenha.Password = value; }
        }

        /// <summary>
        /// Exposes the raw controls so the host can focus them or hook their events directly.
        /// </summary>
        public TextBox TextUsuario
        {
            get
            {
                return textUsuario;
            }
        }

        public PasswordBox PasswordSenha
        {
            get
            {
                return passwordSenha;
            }
        }

        /// <summary>
        /// After this, EntrarDiretamentePDVouPDA reads false until the user checks the box again.
        /// </summary>
        public void DesmarcarSugestaoEntradaDiretaPDV()
        {
            checkDiretoPDVouPDA.IsChecked = false;
        }

        /// <summary>
        /// Shows the fiscal-menu hint only outside the PDA application and only on a
        /// national-standard client version.
        /// </summary>
        public void AcertarAtalhoMenuFiscal()
        {
            if (!CacheDados.ExecutandoAplicativoPDA && Sistema.VersaoClientePadraoNacional)
                textBlockMenuFiscal.Visibility = System.Windows.Visibility.Visible;
            else
                textBlockMenuFiscal.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Shared by the OK path and by Return in the password box; when nothing is subscribed,
        /// nothing happens.
        /// </summary>
        private void buttonOK_Click()
        {
            if (OKClick != null)
                OKClick(this, null);
        }

        private void buttonCancelar_Click()
        {
            if (CancelarClick != null)
                CancelarClick(this, null);
        }

        private void buttonAcessoRemoto_Click()
        {
            if (AcessoRemotoClick != null)
                AcessoRemotoClick(this, null);
        }

        private void comboBancoDados_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (BancoDadosSelectionChanged != null)
                BancoDadosSelectionChanged(sender, e);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }
        /// <summary>
        /// Return in the password box submits like OK. The key is not marked handled, so it keeps
        /// routing.
        /// </summary>
        private void passwordSenha_PreviewKeyDown(object sender, KeyEventArgs e)
        {
           if (e.Key == Key.Return)
               buttonOK_Click();
        }

        /// <summary>
        /// Goes straight to Funcoes instead of raising AcessoRemotoClick, which only
        /// buttonAcessoRemoto_Click raises.
        /// </summary>
        private void menuAcessoRemoto_Click(object sender, RoutedEventArgs e)
        {
            Funcoes.AcionarOpcaoAcessoRemotoLogMeIn();
        }




        /// <summary>
        /// The host forwards its key events here so the OK/Cancel bar and the remote-access button
        /// can react to their shortcuts. Both receive the same args, OK/Cancel first.
        /// </summary>
        public void TratarTeclaPressionada(KeyEventArgs e)
        {
            botoesOKCancelar.TratarTeclaAtalho(e);
            botaoAcessoRemoto.TratarTeclaAtalho(e);
        }



    }


    /// <summary>
    /// PasswordBox.Password is a plain CLR property, so it cannot be a binding target; these
    /// attached properties carry the value instead. BindPassword switches syncing on, BoundPassword
    /// holds the bindable copy, and the private UpdatingPassword flag marks a change that came from
    /// the box itself.
    /// </summary>
    public static class PasswordBoxBound
    {

        /// <summary>
        /// BoundPassword defaults to an empty string and its callback writes into the box;
        /// BindPassword defaults to false and its callback subscribes to or unsubscribes from the
        /// box's PasswordChanged.
        /// </summary>
        public static readonly DependencyProperty BoundPassword = DependencyProperty.RegisterAttached("BoundPassword", typeof(string), typeof(PasswordBoxBound), new FrameworkPropertyMetadata(string.Empty, OnBoundPasswordChanged));
        public static readonly DependencyProperty BindPassword = DependencyProperty.RegisterAttached("BindPassword", typeof(bool), typeof(PasswordBoxBound), new PropertyMetadata(false, OnBindPasswordChanged));
        private static readonly DependencyProperty UpdatingPassword = DependencyProperty.RegisterAttached("UpdatingPassword", typeof(bool), typeof(PasswordBoxBound));

        private static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PasswordBox box = d as PasswordBox;

            // only handle this event when the property is attached to a PasswordBox
            // and when the BindPassword attached property has been set to true
            if (box == null || !GetBindPassword(d))
            {
                return;
            }

            // avoid recursive updating by ignoring the box's changed event
            box.PasswordChanged -= HandlePasswordChanged;

            string newPassword = (string)e.NewValue;

            // When the change came from HandlePasswordChanged, the box already holds this text, so
            // the write-back is skipped. Otherwise, for example when a bound source sets "abc",
            // the box is set to "abc".
            if (!GetUpdatingPassword(box))
            {
                box.Password = newPassword;
            }

            // Re-subscribing only after the write stops that write from echoing back into
            // BoundPassword, and removing first keeps a single subscription.
            box.PasswordChanged += HandlePasswordChanged;
        }

        private static void OnBindPasswordChanged(DependencyObject dp, DependencyPropertyChangedEventArgs e)
        {
            // when the BindPassword attached property is set on a PasswordBox, 
            // start listening to its PasswordChanged event

            PasswordBox box = dp as PasswordBox;

            if (box == null)
            {
                return;
            }

            bool wasBound = (bool)(e.OldValue);
            bool needToBind = (bool)(e.NewValue);

            // Removing before adding keeps at most one subscription; switching from true to false
            // only removes it.
            if (wasBound)
            {
                box.PasswordChanged -= HandlePasswordChanged;
            }

            if (needToBind)
            {
                box.PasswordChanged += HandlePasswordChanged;
            }
        }

        /// <summary>
        /// Brackets the write with the flag. OnBoundPasswordChanged runs synchronously inside
        /// SetBoundPassword, sees the flag and does not write the password back into the box.
        /// </summary>
        private static void HandlePasswordChanged(object sender, RoutedEventArgs e)
        {
            PasswordBox box = sender as PasswordBox;

            // set a flag to indicate that we're updating the password
            SetUpdatingPassword(box, true);
            // push the new password into the BoundPassword property
            SetBoundPassword(box, box.Password);
            SetUpdatingPassword(box, false);
        }

        public static void SetBindPassword(DependencyObject dp, bool value)
        {
            dp.SetValue(BindPassword, value);
        }
        public static bool GetBindPassword(DependencyObject dp)
        {
            return (bool)dp.GetValue(BindPassword);
        }

        public static string GetBoundPassword(DependencyObject dp)
        {
            return (string)dp.GetValue(BoundPassword);
        }

        public static void SetBoundPassword(DependencyObject dp, string value)
        {
            dp.SetValue(BoundPassword, value);
        }

        private static bool GetUpdatingPassword(DependencyObject dp)
        {
            return (bool)dp.GetValue(UpdatingPassword);
        }

        private static void SetUpdatingPassword(DependencyObject dp, bool value)
        {
            dp.SetValue(UpdatingPassword, value);
        }
     }


    /// <summary>
    /// The attached IsEnabled property makes Return act like Tab on the element it is set on and,
    /// because KeyDown bubbles, on the controls inside it.
    /// </summary>
    public class EnterAsTab
    {
        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached(
                           "IsEnabled", typeof(bool), typeof(EnterAsTab), new UIPropertyMetadata(false, isEnabledChanged));

        public static bool GetIsEnabled(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsEnabledProperty);
        }

        public static void SetIsEnabled(DependencyObject obj, bool value)
        {
            obj.SetValue(IsEnabledProperty, value);
        }

        /// <summary>
        /// Setting true hooks KeyDown and Unloaded; setting false unhooks KeyDown only. Targets
        /// that are not FrameworkElements are ignored.
        /// </summary>
        private static void isEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FrameworkElement element = d as FrameworkElement;
            if (element == null) return;

            if ((bool)e.NewValue)
            {
                element.Unloaded += FrameworkElement_Unloaded;
                element.KeyDown += FrameworkElement_PreviewKeyDown;
            }
            else
                element.KeyDown -= FrameworkElement_PreviewKeyDown;
        }

        /// <summary>
        /// Starts the move from OriginalSource, the control that actually had the key. Return on a
        /// Button is left alone so it still clicks; otherwise focus moves to the next element in
        /// tab order, and the key is marked handled so the focused control does not also act on it.
        /// </summary>
        private static void FrameworkElement_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            FrameworkElement element = e.OriginalSource as FrameworkElement;

            if (e.Key == Key.Return &&
                !(e.OriginalSource is Button))
            {
                element.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                e.Handled = true;
            }
        }

        /// <summary>
        /// On unload, removes itself from Unloaded and removes the key handler from PreviewKeyDown.
        /// </summary>
        private static void FrameworkElement_Unloaded(object sender, RoutedEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            if (element == null) return;

            element.Unloaded -= FrameworkElement_Unloaded;
            element.PreviewKeyDown -= FrameworkElement_PreviewKeyDown;
        }

        /// <summary>
        /// Counts the handlers of a System.ComponentModel-style event by reflection. It walks from
        /// the object's type up through its base types looking for a non-public field named EVENT_
        /// plus the upper-cased event name ("Click" gives EVENT_CLICK). It uses that field's value
        /// as the key into the object's non-public Events list and returns the length of the stored
        /// delegate's invocation list. It returns 0 when no matching field holds a handler.
        /// </summary>
        private static int CountSubscribers(object eventSource, string eventName)
        {
            string eventKeyName = "EVENT_" + eventName.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
            int count = 0;
            Type typeToReflect = eventSource.GetType();
            do
            {
                System.Reflection.FieldInfo[] events =
                   typeToReflect.GetFields(System.Reflection.BindingFlags.Static |
                                           System.Reflection.BindingFlags.Instance |
                                           System.Reflection.BindingFlags.NonPublic);

                foreach (System.Reflection.FieldInfo fi in events)
                {
                    if (fi.Name == eventKeyName)
                    {
                        System.ComponentModel.EventHandlerList list =
                           (System.ComponentModel.EventHandlerList)eventSource.GetType().
                              GetProperty("Events",
                                  System.Reflection.BindingFlags.NonPublic |
                                  System.Reflection.BindingFlags.Instance |
                                  System.Reflection.BindingFlags.FlattenHierarchy).
                              GetValue(eventSource, null);
                        Delegate eventDelegate = list[fi.GetValue(eventSource)];
                        if (eventDelegate != null)
                        {
                            Delegate[] delegates = eventDelegate.GetInvocationList();
                            foreach (Delegate d in delegates)
                            {
                                count += 1;
                            }
                            return count;
                        }
                    }
                }
                typeToReflect = typeToReflect.BaseType;
            }
            while (typeToReflect != null);
            return count;
        }
    }

}
