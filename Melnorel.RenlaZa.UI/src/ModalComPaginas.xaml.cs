/*
 * Hosts a Frame whose navigation journal drives page changes. Navegar pushes a page, Voltar steps
 * back when history exists, and Avancar reuses a forward entry when there is one.
 * ValidarPaginaAtiva compares the displayed content by its exact runtime type.
 */
using System.Windows;
using System.Windows.Controls;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for ModalComPaginas.xaml
    /// </summary>
    public partial class ModalComPaginas : BaseWindow
    {

        public ModalComPaginas()
        {
            InitializeComponent();
        }

        public void Avancar(Page pagina, bool deveValidarNavegacao = true)
        {
            if (pagina == null) return;

            // When validation is on and a forward entry exists, that journal entry is shown and
            // the passed page is ignored. When validation is off, the page is always navigated to
            // as a new entry.
            if (deveValidarNavegacao && frame.NavigationService.CanGoForward)
            {
                frame.NavigationService.GoForward();
            } else
            {
                Navegar(pagina);
            }
        }

        public void Voltar()
        {
            if (frame.NavigationService.CanGoBack)
            {
                frame.NavigationService.GoBack();
            }
        }

        /// <summary>
        /// Realiza a navegação enviando a página por parãmetro
        /// </summary>
        /// <param name="pagina">Página que deve ser redirecionada</param>
        public void Navegar(Page pagina)
        {
            if (pagina == null) return;
            frame.NavigationService.Navigate(pagina);
        }

        public bool ValidarPaginaAtiva(Page page)
        {
            if (page == null) {
               return false;
            }

            // The types must match exactly, so a subclass instance does not count as the same
            // page.
            return frame.Content != null && frame.Content.GetType() == page.GetType();
        }

    }
}
