/*
 * Base for dialog windows. On load it looks for the newest other loaded window and passes it to
 * UIFunctions.EscurecerJanela, and on close it passes the newest loaded window to
 * DesfazerEscurecerJanela. Each load and size change runs reloadSize. It finds the first Viewbox
 * holding a GroupBox, sizes it from the content times Sistema.ScaleTransform, caps it to the
 * screen bounds cached in Sistema.LimitesTelaUtilizada and centres the window. When the fiscal
 * check asks for it, the content is wrapped once with a MensagemMenuFiscalNaoAcessivel below it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Melnorel.RenlaZa.Business;
using System.Windows.Threading;
using Melnorel.RenlaZa;
using Melnorel.RenlaZa.UI;

namespace Melnorel.RenlaZa.UI
{
    public class BaseWindow : Window
    {
        public BaseWindow()
        {
            // Read once at construction. reloadSize acts on it the first time it finds UserControl
            // content.
            MostrarMensagemMenuFiscalNaoAcessivel = Business.Fiscal.VerificarNecessidadeApresentarMensagemMenuFiscalInacessivelNestaTela();
            PreviewKeyDown += BaseWindow_PreviewKeyDown;
            Closed += new EventHandler(BaseWindow_Closed);
            Loaded += new RoutedEventHandler(BaseWindow_Loaded);
            Activated += BaseWindow_Activated;
            SizeChanged += new SizeChangedEventHandler(BaseWindow_SizeChanged);

            ShowInTaskbar = false;
            ShowActivated = true;

            // The theme is loaded when no dictionary is merged yet or the first one is temaAntigo.
            // Any other first dictionary is left as it is.
            if (Application.Current.Resources.MergedDictionaries.Count == 0 || Application.Current.Resources.MergedDictionaries[0].Source == temaAntigo)
            {
                Util.CarregarTemaPostoFacil();
            }

            this.FontSize = 14;
        }

        /// <summary>
        /// When true the Viewbox may use the full screen width instead of 95 percent of it.
        /// </summary>
        public Boolean PermitirLarguraMaximaTela { get; set; }

        public bool MostrarMensagemMenuFiscalNaoAcessivel { get; set; }

        /// <summary>
        /// Set after the content has been wrapped, so later passes read the UserControl from the
        /// StackPanel instead of wrapping it again.
        /// </summary>
        private bool mostrandoMensagemMenuFiscalNaoAcessivel { get; set; }

        /// <summary>
        /// Last width reloadSize gave the Viewbox. A value of 0 means none has been set yet.
        /// </summary>
        private double newWidth = 0;

        private void BaseWindow_Activated(Object sender, EventArgs e)
        {
            Activate();
        }

        private void BaseWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (Application.Current == null || Application.Current.Windows == null)
                return;

            // The scan starts at index Count - 2, skipping the last entry, and walks backwards
            // until it finds a loaded window. With 3 windows it tries index 1, then 0, and stops
            // when i reaches 4.
            int i = 2;
            Window w = null;

            while ((w == null || !w.IsLoaded) && i <= Application.Current.Windows.Count)
            {
                w = Application.Current.Windows[Application.Current.Windows.Count - i++];
            };

            if (w != null && w.IsLoaded)
                UIFunctions.EscurecerJanela(w, false);
            reloadSize();
        }

        private void BaseWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            reloadSize();
        }

        private void reloadSize()
        {
            // These bounds are shared by all windows and are fetched only while the cached width
            // is still 0.
            if (Sistema.LimitesTelaUtilizada.Width == 0)
                Sistema.LimitesTelaUtilizada = UIFunctions.ObterLimitesTela(this);

            Viewbox viewbox = null;

            foreach (var v in UIFunctions.FindVisualChildren<Viewbox>(this))
            {
                if (v.Child is GroupBox)
                {
                    viewbox = v;

                    GroupBox g = (GroupBox)v.Child;

                    if (this.mostrandoMensagemMenuFiscalNaoAcessivel)
                    {
                        // After wrapping, the GroupBox holds a StackPanel whose first child is the
                        // original UserControl.
                        StackPanel sp = (StackPanel)g.Content;
                        UserControl uc = (UserControl)sp.Children[0];

                        // For example, an ActualWidth of 500 with ScaleTransform 1.2 sets the
                        // Viewbox width to 600.
                        v.Width = uc.ActualWidth * Sistema.ScaleTransform;
                    }
                    else if (g.Content is UserControl)
                    {
                        UserControl uc = (UserControl)g.Content;
                        v.Width = uc.ActualWidth * Sistema.ScaleTransform;

                        if (this.MostrarMensagemMenuFiscalNaoAcessivel)
                        {
                            g.Content = null;

                            var sp = new StackPanel();

                            sp.Children.Add(uc);
                            sp.Children.Add(new MensagemMenuFiscalNaoAcessivel());

                            g.Content = sp;

                            this.mostrandoMensagemMenuFiscalNaoAcessivel = true;
                        }
                    }
                    else
                    {
                        // Content that is not a UserControl is sized from the GroupBox's own
                        // width.
                        v.Width = g.ActualWidth * Sistema.ScaleTransform;
                    }

                    break;
                }
            }

            if (viewbox != null)
            {
                if (PermitirLarguraMaximaTela)
                    viewbox.MaxWidth = Sistema.LimitesTelaUtilizada.Width;
                else
                    viewbox.MaxWidth = Sistema.LimitesTelaUtilizada.Width * 0.95;
                // The height cap is always 95 percent of the screen, whatever
                // PermitirLarguraMaximaTela is.
                viewbox.MaxHeight = Sistema.LimitesTelaUtilizada.Height * 0.95;

                // The width set above is enlarged by 30 percent unless it already equals the
                // stored newWidth. For example, 600 becomes 780, and 780 is stored.
                if (this.newWidth == 0 || viewbox.Width != this.newWidth)
                {
                    this.newWidth = viewbox.Width * 1.3;

                    viewbox.Width = this.newWidth;
                }
            }

            // Only a window in Normal state is re-centred. Maximized or minimized windows keep
            // their position.
            if (this.WindowState == WindowState.Normal)
                UIFunctions.CentralizarJanela(this, Sistema.LimitesTelaUtilizada);
        }

        private void BaseWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Alt combinations arrive as Key.System, so the real key is read from SystemKey.
            // Alt+F4, Alt alone and Alt+Space are marked handled, which stops Alt+F4 from closing
            // the window.
            if (e.SystemKey == Key.F4 && e.KeyboardDevice.Modifiers == ModifierKeys.Alt)
            {
                e.Handled = true;
            }
            else if ((e.SystemKey == Key.LeftAlt && e.KeyboardDevice.Modifiers == ModifierKeys.Alt)
                || (e.SystemKey == Key.Space && e.KeyboardDevice.Modifiers == ModifierKeys.Alt))

                e.Handled = true;
        }

        private void BaseWindow_Closed(object sender, EventArgs e)
        {
            if (Application.Current == null || Application.Current.Windows == null)
                return;

            // Unlike the load scan, this one starts at the last entry, index Count - 1.
            int i = 1;
            Window w = null;

            while ((w == null || !w.IsLoaded) && i <= Application.Current.Windows.Count)
            {
                w = Application.Current.Windows[Application.Current.Windows.Count - i++];
            };

            if (w == null || !w.IsLoaded)
                return;

            UIFunctions.DesfazerEscurecerJanela(w, false);
        }

        /// <summary>
        /// Compared by Uri equality with the Source of the first merged dictionary in the
        /// constructor.
        /// </summary>
        public static Uri temaAntigo = new Uri("pack://application:,,,/Melnorel.RenlaZa.UI.Controls;component/Themes/TemaAntigo.xaml", UriKind.RelativeOrAbsolute);
    }
}
