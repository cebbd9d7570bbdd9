/*
 * Describes one selectable grid entry: an id, a description, an attached object and its payment
 * object type, an image, a shortcut key with modifiers, a disabled flag and a tooltip. It also
 * builds a readable shortcut label.
 */
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Melnorel.RenlaZa.UI
{
    public class ItemGridSelecao
    {
        private ImageSource imagem = null;

        public int Id { get; set; }

        public string Descricao { get; set; }

        public object Objeto { get; set; }

        public TiposObjetoPagamento TipoObjetoPagamento { get; set; }

        public ImageSource Imagem
        {
            // When no image has been set, each read builds a new BitmapImage of the default menu
            // icon rather than caching one.
            get { return (imagem != null) ? imagem : new BitmapImage(new System.Uri(@"pack://application:,,,/Melnorel.RenlaZa.UI.Resources;component/ItemMenu48.png")); }
            set { imagem = value; }
        }

        public Key TeclaAtalho { get; set; }

        public ModifierKeys ModificadorTecla { get; set; }

        public bool Desabilitado { get; set; }

        public string ToolTip { get; set; }

        /// <summary>
        /// Only Shift alone or Ctrl+Shift produce a prefix, so Ctrl without Shift and Alt are left
        /// out. For example, Control|Shift with F2 gives "Ctrl+Shift+F2", while Control alone with
        /// F2 gives just "F2".
        /// </summary>
        public string DescricaoTeclaAtalho
        {
            get
            {
                string modificador = string.Empty;
                if ((ModificadorTecla & ModifierKeys.Shift) == ModifierKeys.Shift)
                {
                    if ((ModificadorTecla & ModifierKeys.Control) == ModifierKeys.Control)
                        modificador = "Ctrl+Shift+";
                    else
                        modificador = "Shift+";
                }

                return (modificador + TeclaAtalho.ToString());
            }
        }
    }
}
