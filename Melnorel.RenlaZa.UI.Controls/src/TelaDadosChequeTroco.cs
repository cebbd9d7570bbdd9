/*
 * A user control in which the operator lists the cheques given as change. It holds an editable
 * grid bound to a ListaChequesEmitidos, an optional list of already issued cheques that adds one
 * to the grid on double-click, and OK/Cancel buttons. AtribuirDados must be called first to set
 * the amount and clear the list. OK raises EventoOK only after every row has a number and a
 * positive value and the rounded sum equals the amount, while Cancel raises EventoCancelar
 * directly. The caller then reads the cheques from ListaChequesEmitidos.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Digitação dos cheques dados como troco: a grade recebe os cheques (número, nominal, valor); quando a
    /// pesquisa nos cheques emitidos no retaguarda é pedida, um duplo clique na lista de baixo inclui o cheque
    /// escolhido. OK só é aceito quando a soma dos cheques fecha o valor do troco.
    /// </summary>
    public class TelaDadosChequeTroco : UserControl
    {
        public delegate void DelegateEventoOK();
        public delegate void DelegateEventoCancelar();

        public event DelegateEventoOK EventoOK;
        public event DelegateEventoCancelar EventoCancelar;

        /// <summary>
        /// The amount the cheques must add up to. AtribuirDados sets it and confirmar compares
        /// against it.
        /// </summary>
        private double valorTotal;
        private readonly ListaChequesEmitidos listaChequesEmitidos = new ListaChequesEmitidos();
        private readonly TextBlock textoValorTotal = new TextBlock { Margin = new Thickness(4), FontWeight = FontWeights.Bold };
        private readonly DataGrid gridCheques = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = true, CanUserDeleteRows = true, MinHeight = 150, Margin = new Thickness(4) };
        private readonly ListBox listaChequesPFWIN = new ListBox { MinHeight = 100, Margin = new Thickness(4), Visibility = Visibility.Collapsed };

        public TelaDadosChequeTroco()
        {
            gridCheques.Columns.Add(new DataGridTextColumn { Header = "Número", Binding = new Binding("NumeroCheque"), Width = 120 });
            gridCheques.Columns.Add(new DataGridTextColumn { Header = "Nominal", Binding = new Binding("Nominal"), Width = 250 });
            gridCheques.Columns.Add(new DataGridTextColumn { Header = "Valor", Binding = new Binding("ValorTotal") { StringFormat = "N2" }, Width = 100 });
            // The grid edits the same list instance that the property exposes and that
            // incluirChequePFWIN adds to, so rows added by typing and by double-click are all read
            // after OK.
            gridCheques.ItemsSource = listaChequesEmitidos;
            listaChequesPFWIN.DisplayMemberPath = "Descricao";
            listaChequesPFWIN.MouseDoubleClick += (s, e) => incluirChequePFWIN();

            Button botaoOK = new Button { Content = "OK", Width = 90, Margin = new Thickness(4) };
            Button botaoCancelar = new Button { Content = "Cancelar", Width = 90, Margin = new Thickness(4) };
            botaoOK.Click += (s, e) => confirmar();
            botaoCancelar.Click += (s, e) => { if (EventoCancelar != null) EventoCancelar(); };

            StackPanel botoes = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            botoes.Children.Add(botaoOK);
            botoes.Children.Add(botaoCancelar);

            StackPanel painel = new StackPanel();
            painel.Children.Add(textoValorTotal);
            painel.Children.Add(gridCheques);
            painel.Children.Add(listaChequesPFWIN);
            painel.Children.Add(botoes);
            Content = painel;
        }

        /// <summary>
        /// Cheques informados; lida pela janela depois do OK.
        /// </summary>
        public ListaChequesEmitidos ListaChequesEmitidos
        {
            get { return listaChequesEmitidos; }
        }

        public void AtribuirDados(double valorTotal, bool pesquisarEmChequesPFWIN, List<DocumentoQuitacaoPostoFacil> chequesEmitidosPFWIN)
        {
            this.valorTotal = valorTotal;
            textoValorTotal.Text = string.Format("Valor do troco em cheque: {0:N2}", valorTotal);
            listaChequesEmitidos.Clear();

            // The issued-cheque list appears only when the search is requested and at least one
            // cheque is given. Otherwise it is hidden and keeps whatever items it had before.
            if (pesquisarEmChequesPFWIN && chequesEmitidosPFWIN != null && chequesEmitidosPFWIN.Count > 0)
            {
                // Each document is wrapped in an anonymous object holding the document and a
                // one-line description, which DisplayMemberPath shows. incluirChequePFWIN reads
                // the document back by reflection on the Cheque property.
                listaChequesPFWIN.ItemsSource = chequesEmitidosPFWIN
                    .Select(c => new { Cheque = c, Descricao = string.Format("{0}  {1}  {2:N2}", c.NumeroDocumentoFormatado, c.Responsavel, c.ValorTotal) })
                    .ToList();
                listaChequesPFWIN.Visibility = Visibility.Visible;
            }
            else
                listaChequesPFWIN.Visibility = Visibility.Collapsed;
        }

        public void AcertarFocoGrid()
        {
            gridCheques.Focus();
            // Focus is set on the grid in both ways so the operator can start typing in it.
            Keyboard.Focus(gridCheques);
        }

        private void incluirChequePFWIN()
        {
            if (listaChequesPFWIN.SelectedItem == null)
                return;

            DocumentoQuitacaoPostoFacil documento = (DocumentoQuitacaoPostoFacil)listaChequesPFWIN.SelectedItem.GetType().GetProperty("Cheque").GetValue(listaChequesPFWIN.SelectedItem, null);
            // A cheque whose number is already in the grid is not added a second time, so a
            // repeated double-click does nothing.
            if (listaChequesEmitidos.Any(c => c.NumeroCheque == documento.NumeroDocumento))
                return;

            listaChequesEmitidos.Add(new ChequeEmitido
            {
                NumeroCheque = documento.NumeroDocumento,
                Nominal = documento.Responsavel,
                ValorTotal = (double)documento.ValorTotal,
                Observacao = documento.Observacoes
            });
        }

        private void confirmar()
        {
            // A row still being edited is committed first so its values are in the list before
            // they are checked. Otherwise the last typed cell could be left out of the checks and
            // the sum.
            gridCheques.CommitEdit(DataGridEditingUnit.Row, true);

            // A row with a blank number, or with a zero or negative value, blocks the confirmation
            // and leaves the screen open.
            if (listaChequesEmitidos.Any(c => string.IsNullOrWhiteSpace(c.NumeroCheque) || c.ValorTotal <= 0))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Informe o número e o valor de cada cheque", TiposMensagem.Aviso);
                return;
            }

            // Both sides are rounded to cents before comparing. Cheques of 100.00 and 49.999 sum
            // to 149.999, which rounds to 150.00 and matches a change of 150.00.
            double soma = Math.Round(listaChequesEmitidos.Sum(c => c.ValorTotal), 2);
            if (soma != Math.Round(valorTotal, 2))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("A soma dos cheques ({0:N2}) deve ser igual ao valor do troco ({1:N2})", soma, valorTotal), TiposMensagem.Aviso);
                return;
            }

            if (EventoOK != null)
                EventoOK();
        }
    }
}
