/*
 * Tab of the main menu that creates a range of pre-account slips at once, hosting the
 * TelaCadastroGrupoFichas control: Gerar saves one free, active slip for each number from the
 * first to the last one typed (numbers already registered are kept as they are), with the
 * remaining-balance reservation from the checkbox; Fechar closes the tab.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.UI
{
    using DAO = Melnorel.RenlaZa.Business.DAO;

    public class CadastroGrupoFichas : UserControl
    {
        private readonly TelaCadastroGrupoFichas telaCadastroGrupoFichas = new TelaCadastroGrupoFichas();
        private const string titulo = "Cadastro de Grupo de Fichas";

        /// <summary>
        /// Both handlers are attached once, here; the control raises GerarClick and FecharClick and
        /// this tab decides what each one does.
        /// </summary>
        public CadastroGrupoFichas()
        {
            this.Content = new HeaderedContentControl { Header = titulo, Content = telaCadastroGrupoFichas };
            telaCadastroGrupoFichas.GerarClick += new RoutedEventHandler(telaCadastroGrupoFichas_GerarClick);
            telaCadastroGrupoFichas.FecharClick += new RoutedEventHandler(telaCadastroGrupoFichas_FecharClick);
        }

        private void telaCadastroGrupoFichas_GerarClick(object sender, RoutedEventArgs e)
        {
            int numeroInicial = Util.ToInt32(telaCadastroGrupoFichas.TextBoxNumeroInicial.Text);
            int numeroFinal = Util.ToInt32(telaCadastroGrupoFichas.TextBoxNumeroFinal.Text);

            // Rejects a start of zero or less and a reversed range such as 10 to 5; a range of one
            // number, such as 7 to 7, passes.
            if (numeroInicial <= 0 || numeroFinal < numeroInicial)
            {
                MessageBox.Show("Informe o número inicial e o número final (igual ou maior que o inicial) das fichas.", titulo, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (MessageBox.Show(String.Format("Deseja gerar as fichas de {0} a {1}?", numeroInicial, numeroFinal), titulo, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                return;

            // When VersaoClientePadraoNacional is set, the reservation is always false, whatever
            // the checkbox shows; IsChecked is nullable, so == true treats an indeterminate box as
            // unchecked.
            bool reservada = !Sistema.VersaoClientePadraoNacional && telaCadastroGrupoFichas.CheckBoxReservadaSaldoRemanescente.IsChecked == true;
            // The Ids of the registered slips are read once before the loop, so any number in the
            // range that is already taken is skipped rather than saved again.
            var existentes = FichaPreConta.RecuperarTodasFichas(true).Select(f => f.Id).ToList();
            int geradas = 0;

            // The range includes both ends, so 10 to 15 tries six numbers.
            for (int numero = numeroInicial; numero <= numeroFinal; numero++)
            {
                if (existentes.Contains(numero))
                    continue;

                Data.FichaPreConta ficha = new Data.FichaPreConta();
                ficha.Id = numero;
                ficha.Situacao = SituacoesFichaPreConta.Livre;
                ficha.Ativa = true;
                ficha.ReservadaParaSaldoRemanescente = reservada;
                DAO.Salvar(ficha);
                geradas++;
            }

            // The count of skipped slips is derived, not counted: for 10 to 15 with 12 and 13
            // already registered, geradas is 4 and 6 - 4 = 2 is reported as already registered.
            MessageBox.Show(String.Format("{0} ficha(s) gerada(s); {1} já estava(m) cadastrada(s).", geradas, numeroFinal - numeroInicial + 1 - geradas), titulo, MessageBoxButton.OK, MessageBoxImage.Information);
            // The fields are cleared only after a run; a failed check or a No answer leaves the
            // typed numbers in place.
            telaCadastroGrupoFichas.TextBoxNumeroInicial.Text = string.Empty;
            telaCadastroGrupoFichas.TextBoxNumeroFinal.Text = string.Empty;
        }

        private void telaCadastroGrupoFichas_FecharClick(object sender, RoutedEventArgs e)
        {
            UIFunctions.CloseTabItem(this);
        }
    }
}
