/*
 * Code-behind for an instalment-entry screen. AtribuirValorTotalEsperado splits a total into dated
 * instalments and loads them into a list that the grid is bound to. Cell edits are checked,
 * rejected values are reverted, and the due date and the days-to-due column are kept in step. The
 * totals panel shows what is missing or in excess. OK commits the pending edit, recalculates,
 * validates and raises EventoOK; cancel asks first and then raises EventoCancelar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

using DevExpress.Xpf.Grid;

namespace Melnorel.RenlaZa.UI
{
    public partial class TelaCrediario : UserControl
    {
        public delegate void DelegateEventoOK();
        public delegate void DelegateEventoCancelar();

        private ListaParcelasCrediario listaParcelasCrediario;
        /// <summary>
        /// Target total for the instalments, set only by AtribuirValorTotalEsperado; every
        /// percentage and sum check is made against it.
        /// </summary>
        private double valorTotalPgtoCrediario = 0;
        /// <summary>
        /// Always stored as a non-negative amount after atualizarValoresTela; the sign is shown
        /// only through the label and colour.
        /// </summary>
        private double saldoValorTotalEsperado = 0;
        /// <summary>
        /// True while the OK routine runs, so that focus changes raised during it do not start it
        /// again.
        /// </summary>
        private bool processandoBotaoOK = false;
        private bool fechandoTela = false;

        /// <summary>
        /// ToList builds a new list on each read, but it holds the same instalment objects that the
        /// grid edits.
        /// </summary>
        public List<ParcelaCrediario> ListaParcelasInformadas { get { return listaParcelasCrediario.ToList(); } }
        public short NumeroParcelas { get; set; }
        public short Periodicidade { get; set; }
        public event DelegateEventoOK EventoOK;
        public event DelegateEventoCancelar EventoCancelar;

        public TelaCrediario()
        {
            InitializeComponent();
            listaParcelasCrediario = new ListaParcelasCrediario();
            // Binding the grid to the list itself makes additions and in-place changes show up in
            // the grid.
            gridCrediario.ItemsSource = listaParcelasCrediario;
        }

        private void atualizarValoresTela()
        {
            textBlockValorPgtoCrediario.Text = valorTotalPgtoCrediario.ToString("0.00");
            double valorPgto = 0;
            // Sums the values with rounding to 2 decimals at each step and recomputes each
            // instalment's share of the target total.
            foreach (ParcelaCrediario parcela in listaParcelasCrediario)
            {
                valorPgto = Math.Round(valorPgto + parcela.Valor, 2);
                parcela.PorcentagemValorTotalCrediario = Math.Round(parcela.Valor / valorTotalPgtoCrediario * 100, 2);
            }
            saldoValorTotalEsperado = Math.Round(valorTotalPgtoCrediario - valorPgto, 2);
            Brush corSaldo = Brushes.Blue;
            string tituloSaldo = "Falta:";
            // A negative balance means the instalments exceed the total. For example, a total of
            // 100 and a sum of 100.50 gives -0.50, which is shown as 0.50 in red under
            // "Ultrapassou:".
            if (saldoValorTotalEsperado < 0)
            {
                saldoValorTotalEsperado = saldoValorTotalEsperado * -1;
                corSaldo = Brushes.Red;
                tituloSaldo = "Ultrapassou:";
            }            
            textBlockSaldo.Text = saldoValorTotalEsperado.ToString("0.00");
            textBlockTituloSaldo.Text = tituloSaldo;                
            textBlockTituloSaldo.Foreground = corSaldo;
            textBlockMoedaSaldo.Foreground = corSaldo;            
            textBlockSaldo.Foreground = corSaldo;
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys that are still unhandled are passed to the button bar so it can act on its
            // shortcuts.
            if (!e.Handled)
                barraBotoesOkCancelar.TratarTeclaAtalho(e);
        }

        public void AcertarFocoGrid()
        {
            // A negative handle means no row has focus, so the first row and the Documento cell
            // are focused and opened for editing.
            if (tableViewCrediario.FocusedRowHandle < 0)
            {
                tableViewCrediario.FocusedRowHandle = 0;
                tableViewCrediario.FocusedColumn = colDocumento;
                tableViewCrediario.ShowEditor();
            }
        }

        private void tableViewCrediario_FocusedColumnChanged(object sender, FocusedColumnChangedEventArgs e)
        {
            if (processandoBotaoOK)
                return;

            // Leaving the NumeroParcela column while it is empty or zero is treated as a request
            // to confirm. Focus stays on that cell and the OK routine runs.
            if (e.OldColumn != null && e.OldColumn.FieldName == "NumeroParcela" && Util.ToInt32((gridCrediario.GetFocusedRowCellValue(colNumeroParcela) ?? "").ToString()) == 0)
            {
                tableViewCrediario.FocusedColumn = colNumeroParcela;  // mantém o foco na célula...
                e.Handled = true;
                barraBotoesOkCancelar_eventoOKClick();
            }
        }

        private void barraBotoesOkCancelar_eventoOKClick()
        {
            processandoBotaoOK = true;
            // Commits the cell still being edited so that the totals and the validation see the
            // last typed value.
            this.tableViewCrediario.PostEditor();
            atualizarValoresTela();
            if (!validarDadosCrediario())
            {
                // On a failed validation the editor is reopened so the user can keep correcting.
                this.tableViewCrediario.ShowEditor();
                processandoBotaoOK = false;
            }
            else
            {
                this.EventoOK();
                processandoBotaoOK = false;
            }
        }

        private void barraBotoesOkCancelar_eventoCancelarClick()
        {
            if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente cancelar o lançamento das parcelas do Crediário?", TiposMensagem.Pergunta))
            {
                // This flag is set before the host is notified.
                this.fechandoTela = true;
                this.EventoCancelar();
            }            
        }

        private bool validarDadosCrediario()
        {
            DateTime dataReferencia = DateTime.Today;
            // The checks run in order and stop at the first failure: no zero values, then an exact
            // sum, then dates, then a final user confirmation.
            int cont = listaParcelasCrediario.Count(p => p.Valor == 0);
            if (cont > 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é permitido parcela com valor igual a zero.", TiposMensagem.Erro);
                return false;
            }

            double somaValorParcelas = Math.Round(listaParcelasCrediario.Sum(p => p.Valor), 2);
            // Both sides are at 2 decimals here, so any difference of one cent or more fails.
            if (somaValorParcelas != valorTotalPgtoCrediario)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A soma do valor das parcelas não confere com o valor total do pagamento em Crediário.", TiposMensagem.Erro);
                return false;
            }

            foreach (ParcelaCrediario parcela in listaParcelasCrediario)
            {
                // Each due date must fall no more than 365 days after the cash movement date.
                if (parcela.DataVencimento.Subtract(Sistema.UltimoCaixa.DataMovimento).Days > 365)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("Vencimento das parcelas não pode ser superior a {0:dd/MM/yyyy}.", Sistema.UltimoCaixa.DataMovimento.AddDays(365)), TiposMensagem.Erro);
                    return false;
                }
                // The first instalment is not compared with today. Each later one must not be
                // earlier than the previous instalment's date, and equal dates are accepted.
                // CompareTo returning 1 means the reference date is later.
                if (parcela.NumeroParcela > 1)
                {
                    if (dataReferencia.CompareTo(parcela.DataVencimento) == 1)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Data de vencimento das parcelas fora de ordem.", TiposMensagem.Erro);
                        return false;
                    }
                }
                dataReferencia = parcela.DataVencimento;
            }

            if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Confirma os dados das parcelas?", TiposMensagem.Pergunta))
                return false;

            return true;
        }

        private void tableViewCrediario_CellValueChanged(object sender, CellValueChangedEventArgs e)
        {
            if (e.Column.FieldName == "Valor")
                atualizarValoresTela();

            if (e.Column.FieldName == "DataVencimento")
            {
                if (((DateTime)e.Value).CompareTo(Sistema.UltimoCaixa.DataMovimento) == -1)
                {
                    // The row is found by assuming that instalment numbers run from 1 in row
                    // order, so row handle 0 is instalment 1. Single throws if no instalment, or
                    // more than one, has that number.
                    listaParcelasCrediario.Single(p => p.NumeroParcela == e.RowHandle + 1).DataVencimento = (DateTime)e.OldValue;
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Vencimento não pode ser anterior à data do movimento do caixa.", TiposMensagem.Erro);
                }
                else if (((DateTime)e.Value).Subtract(Sistema.UltimoCaixa.DataMovimento).Days > 365)
                {
                    listaParcelasCrediario.Single(p => p.NumeroParcela == e.RowHandle + 1).DataVencimento = (DateTime)e.OldValue;
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("Vencimento não pode ser posterior a {0:dd/MM/yyyy}.", Sistema.UltimoCaixa.DataMovimento.AddDays(365)), TiposMensagem.Erro);
                }
                else
                {
                    int diasParaVencimento = ((DateTime)e.Value).Subtract(Sistema.UltimoCaixa.DataMovimento).Days;
                    listaParcelasCrediario.Single(p => p.NumeroParcela == e.RowHandle + 1).DiasParaVencimento = diasParaVencimento;
                }
            }

            if (e.Column.FieldName == "DiasParaVencimento")
            {
                // The days column accepts 0 to 365. A valid value sets the due date to the
                // movement date plus that many days, and any other value is reverted.
                if (Convert.ToInt32(e.Value) < 0)
                {
                    listaParcelasCrediario.Single(p => p.NumeroParcela == e.RowHandle + 1).DiasParaVencimento = (int)e.OldValue;
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Dias entre as parcelas não pode ser menor que zero.", TiposMensagem.Erro);
                }
                else if (Convert.ToInt32(e.Value) > 365)
                {
                    listaParcelasCrediario.Single(p => p.NumeroParcela == e.RowHandle + 1).DiasParaVencimento = (int)e.OldValue;
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Dias entre as parcelas não pode ser maior que 365.", TiposMensagem.Erro);
                }
                else
                {
                    DateTime dataVencimento = Sistema.UltimoCaixa.DataMovimento.AddDays(Convert.ToInt32(e.Value));
                    listaParcelasCrediario.Single(p => p.NumeroParcela == e.RowHandle + 1).DataVencimento = dataVencimento;
                }
            }
        }

        public void AtribuirValorTotalEsperado(double valorTotalEsperado, int numeroParcelas, int periodicidade)
        {
            // Every instalment gets the same base value. Whatever the rounding leaves over is
            // added to instalment 1, so the sum matches the total. For example, 100 over 3 with a
            // base of 33.33 leaves 0.01, so the first instalment is 33.34.
            double valorParcela = Util.TruncarValor(valorTotalEsperado / numeroParcelas, 2);
            double valorDiferenca = Math.Round(valorTotalEsperado - (valorParcela * numeroParcelas), 2);

            // New instalments are appended to whatever the list already holds.
            for (int i = 1; i <= numeroParcelas; i++)
            {
                ParcelaCrediario parcela = new ParcelaCrediario();
                parcela.NumeroParcela = i;
                // periodicidade * i - periodicidade equals periodicidade * (i - 1), so instalment
                // 1 falls on the movement date. With a periodicidade of 30, the offsets are 0, 30,
                // 60 days and so on.
                parcela.DataVencimento = Sistema.UltimoCaixa.DataMovimento.AddDays(periodicidade * i - periodicidade);
                parcela.DiasParaVencimento = parcela.DataVencimento.Subtract(Sistema.UltimoCaixa.DataMovimento).Days;
                parcela.Valor = valorParcela;
                if (i == 1)
                    parcela.Valor = parcela.Valor + valorDiferenca;
                parcela.PorcentagemValorTotalCrediario = Math.Round(parcela.Valor / valorTotalEsperado * 100, 2);                
                listaParcelasCrediario.Add(parcela);
            }
            // The target is stored before the refresh, because atualizarValoresTela computes the
            // percentages and the balance against it.
            valorTotalPgtoCrediario = valorTotalEsperado;
            atualizarValoresTela();
        }
    }
}
