/*
 * Defines a menu entry control whose description, shortcut, text margin and submenu indicators are
 * dependency properties, so the XAML can bind to them. The constructors set these only after
 * InitializeComponent. A click on its inner button is re-raised as the control's own Click event,
 * and other panels can take the same path by calling buttonControleMenu_Click directly. The
 * background brush is kept in a field and pushed onto the first Button found in the visual tree.
 * TornarInacessivel swaps the whole content for a plain text block.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Melnorel.RenlaZa.Business;

namespace Melnorel.RenlaZa.UI
{
    public partial class ControleMenu : UserControl
    {
        #region Dependency Properties
        /// <summary>
        /// TextMargin defaults to 4 above the text and 0 on the other sides.
        /// </summary>
        public static DependencyProperty TextMarginProperty = DependencyProperty.Register("TextMargin", typeof(Thickness), typeof(ControleMenu), new PropertyMetadata(new Thickness { Bottom = 0, Left = 0, Right = 0, Top = 4 }));
        public static DependencyProperty DescricaoProperty = DependencyProperty.Register("Descricao", typeof(String), typeof(ControleMenu));
        public static DependencyProperty AtalhoProperty = DependencyProperty.Register("Atalho", typeof(String), typeof(ControleMenu));
        /// <summary>
        /// Both submenu indicators start Collapsed, so an entry shows neither unless a caller sets
        /// them, as the four-argument constructor does for IndicadorSubMenu.
        /// </summary>
        public static DependencyProperty IndicadorSubMenuProperty = DependencyProperty.Register("IndicadorSubMenu", typeof(Visibility), typeof(ControleMenu), new PropertyMetadata(Visibility.Collapsed));
        public static DependencyProperty IndicadorSubMenuVoltarProperty = DependencyProperty.Register("IndicadorSubMenuVoltar", typeof(Visibility), typeof(ControleMenu), new PropertyMetadata(Visibility.Collapsed));
        #endregion

        #region CTORs
        public ControleMenu()
        {
            this.InitializeComponent();
        }

        public ControleMenu(String descricao, String atalho)
            : this()
        {
            this.Descricao = descricao;
            this.Atalho = atalho;
        }

        public ControleMenu(String descricao, String atalho, Visibility indicadorSubMenu, Thickness textMargin)
            : this()
        {
            this.Descricao = descricao;
            this.Atalho = atalho;
            this.IndicadorSubMenu = indicadorSubMenu;
            this.TextMargin = textMargin;
        }
        #endregion

        #region Properties
        public Thickness TextMargin
        {
            get
            {
                return (Thickness)GetValue(ControleMenu.TextMarginProperty);
            }
            set
            {
                SetValue(ControleMenu.TextMarginProperty, value);
            }
        }

        public String Descricao
        {
            get
            {
                return (String)GetValue(ControleMenu.DescricaoProperty);
            }
            set
            {
                SetValue(ControleMenu.DescricaoProperty, value);
            }
        }

        public String Atalho
        {
            get
            {
                return (String)GetValue(ControleMenu.AtalhoProperty);
            }
            set
            {
                SetValue(ControleMenu.AtalhoProperty, value);
            }
        }

        public Visibility IndicadorSubMenu
        {
            get
            {
                return (Visibility)GetValue(ControleMenu.IndicadorSubMenuProperty);
            }
            set
            {
                SetValue(ControleMenu.IndicadorSubMenuProperty, value);
            }
        }

        public Visibility IndicadorSubMenuVoltar
        {
            get
            {
                return (Visibility)GetValue(ControleMenu.IndicadorSubMenuVoltarProperty);
            }
            set
            {
                SetValue(ControleMenu.IndicadorSubMenuVoltarProperty, value);
            }
        }

        /// <summary>
        /// Null means not resolved yet; the getter then loads the AzulGradiente resource, and
        /// assigning null later makes the next read load it again.
        /// </summary>
        private Brush backGroundBrush = null;
        public Brush BackgroundBrush
        {
            get
            {
                // FindResource throws if the key is not found, and the cast requires the resource
                // to be a LinearGradientBrush.
                if (backGroundBrush == null)
                    backGroundBrush = (LinearGradientBrush)FindResource("AzulGradiente");
                return backGroundBrush;
            }
            set
            {
                backGroundBrush = value;
                // With no visual children yet, the brush is only stored. Otherwise a Button
                // descendant must exist, since First throws on an empty sequence, and an identical
                // brush is not reassigned.
                if (this.VisualChildrenCount > 0)
                {
                    Button visualChildButton = UIFunctions.FindVisualChildren<Button>(this).First();
                    if (visualChildButton.Background != backGroundBrush)
                    {
                        visualChildButton.Background = backGroundBrush;
                    }
                }
                else
                {
                }
            }
        }
            
        #endregion

        #region Eventos
        public event RoutedEventHandler Click;
        #endregion
        #region Metodos Click do botão
        /// <summary>
        /// Public so other controls can forward their clicks here; the incoming sender and args are
        /// dropped, and Click is raised with this control as sender.
        /// </summary>
        public void buttonControleMenu_Click(object sender, RoutedEventArgs e)
        {
            if (Click != null)
                Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Replaces the content with a fixed 60x60 wrapped text block, so the inner button is no
        /// longer shown. Descricao is updated so readers get the new text, and the shortcut is
        /// cleared.
        /// </summary>
        public void TornarInacessivel(String novoTexto)
        {
            Descricao = novoTexto;
            Atalho = string.Empty;
            this.Content = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Width = 60,
                Height = 60,
                Text = novoTexto,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };
        }
        #endregion
    }
}
