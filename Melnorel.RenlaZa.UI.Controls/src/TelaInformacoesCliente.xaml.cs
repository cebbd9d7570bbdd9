/*
 * Shows a read-only summary of one customer for a host screen. The host calls SetCamposCliente
 * with a customer id; that call loads the customer, recomputes its credit position and then fills
 * the text fields, check boxes and phone combos. Depending on the data, it shows or hides the
 * term-notes, cheques and special-prices tabs, and it builds credit warning texts. The loaded
 * customer and the special prices stay in fields until the next call. The close button raises
 * EventoFechar, and the host's handler decides what closing means.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Melnorel.RenlaZa.UI
{
    public partial class TelaInformacoesCliente : UserControl
    {
        /// <summary>
        /// Special prices for the customer last passed to SetCamposCliente; this same list is bound
        /// to the special-prices grid.
        /// </summary>
        private List<PrecoEspecial> precosEspeciais = null;

        /// <summary>
        /// Stays null until SetCamposCliente runs, then holds the customer with its refreshed
        /// PosicaoCredito.
        /// </summary>
        public Data.Cliente cliente;

        public TelaInformacoesCliente()
        {
            InitializeComponent();

        }

        /// <summary>
        /// Raised only by the close button; the host subscribes to it to dismiss the control.
        /// </summary>
        public delegate void DelegateEventoFechar ();
        public event DelegateEventoFechar EventoFechar;

        /// <summary>
        /// Order matters here: the credit position is replaced first, because the tab visibility,
        /// the warning texts and the credit fields further down all read cliente.PosicaoCredito.
        /// </summary>
        public void SetCamposCliente(int clienteId)
        {
            cliente = Business.Cliente.RecuperarPorId(clienteId, true);

            // Overwrites whatever credit position came with the loaded record with a freshly
            // computed one.
            cliente.PosicaoCredito = Business.Cliente.AtualizarPosicaoCreditoCliente(clienteId, false);

            // The term-notes tab appears only for a customer with a Prazo whose Id is positive; a
            // null Prazo or Id 0 collapses it.
            if (cliente.Prazo != null && cliente.Prazo.Id > 0)
                tabItemDadosCreditoNotasPrazo.Visibility = Visibility.Visible;
            else
                tabItemDadosCreditoNotasPrazo.Visibility = Visibility.Collapsed;

            // Any one of three conditions shows the cheques tab. For example, with no limit date,
            // a null limit and 2 open cheques, the tab is still visible.
            if (cliente.DataLimiteCreditoCheques != DateTime.MinValue || cliente.ParametroLimiteCreditoCheque.GetValueOrDefault() > 0 || (cliente.PosicaoCredito != null && cliente.PosicaoCredito.QtdChequesEmAberto > 0))
                tabItemDadosCreditoCheques.Visibility = Visibility.Visible;
            else
                tabItemDadosCreditoCheques.Visibility = Visibility.Collapsed;

            precosEspeciais = Business.Venda.ObterPrecosEspeciaisPorPessoa(cliente);
            // A null or empty list hides the tab and leaves the grid's source as it was.
            if (Util.IsNullOrEmpty(precosEspeciais))
                tabItemPrecosEspeciais.Visibility = Visibility.Collapsed;
            else
            {
                tabItemPrecosEspeciais.Visibility = Visibility.Visible;
                // Clearing the source first makes the grid drop its old rows before it binds the
                // new list.
                datagridPrecosEspeciais.ItemsSource = null;
                datagridPrecosEspeciais.ItemsSource = precosEspeciais;
            }

            // Item order is significant: SelectedIndex is set later to TipoTelefone minus one, so
            // type value 1 selects "Residencial" and 4 selects "Fax".
            tipoFone1.Items.Add(new ComboBoxItem() { Content = "Residencial" });
            tipoFone1.Items.Add(new ComboBoxItem() { Content = "Comercial" });
            tipoFone1.Items.Add(new ComboBoxItem() { Content = "Celular" });
            tipoFone1.Items.Add(new ComboBoxItem() { Content = "Fax" });

            tipoFone2.Items.Add(new ComboBoxItem() { Content = "Residencial" });
            tipoFone2.Items.Add(new ComboBoxItem() { Content = "Comercial" });
            tipoFone2.Items.Add(new ComboBoxItem() { Content = "Celular" });
            tipoFone2.Items.Add(new ComboBoxItem() { Content = "Fax" });

            //Dados Pessoais
            if (Util.IsNullOrTrimEmpty(cliente.NumeroCPFCNPJ)) campoCPFCNPJ.Text = string.Empty; else campoCPFCNPJ.Text = (cliente.TipoPessoa == "F" ? Util.FormatarCPF(cliente.NumeroCPFCNPJ) : Util.FormatarCNPJ(cliente.NumeroCPFCNPJ));
            // As with the document number, TipoPessoa "F" picks the personal format; any other
            // value shows the registration exactly as stored.
            if (Util.IsNullOrTrimEmpty(cliente.NumeroRGIE)) campoIE.Text = string.Empty; else campoIE.Text = (cliente.TipoPessoa == "F" ? Util.FormatarRG(cliente.NumeroRGIE) : cliente.NumeroRGIE);

            campoNomeCliente.Text = cliente.Nome;
            // The inclusion date is left empty when none is recorded.
            campoDataInclusao.Text = cliente.DataIncluido.HasValue ? cliente.DataIncluido.Value.ToShortDateString() : string.Empty;

            // Without a principal address, the address fields are not touched; without a city,
            // city, state and country are not touched.
            if (cliente.EnderecoPrincipal != null)
            {
                campoCEP.Text = cliente.EnderecoPrincipal.CEP.ToString();
                campoLogradouro.Text = cliente.EnderecoPrincipal.Logradouro;
                campoNumero.Text = cliente.EnderecoPrincipal.Numero;
                campoComplemento.Text = cliente.EnderecoPrincipal.Complemento;
                campoBairro.Text = cliente.EnderecoPrincipal.Bairro;

                if (cliente.EnderecoPrincipal.Cidade != null)
                {
                    campoCidade.Text = cliente.EnderecoPrincipal.Cidade.Nome;
                    campoDescricaoUF.Text = cliente.EnderecoPrincipal.Cidade.UF;
                    campoPais.Text = cliente.EnderecoPrincipal.Cidade.Pais != null ? cliente.EnderecoPrincipal.Cidade.Pais.Nome : string.Empty;
                }
            }

            if (cliente.Telefones != null && cliente.Telefones.Count > 0)
            {
                // Only the first two phones are shown. For example, TipoTelefone 3 gives index 2,
                // which is "Celular".
                tipoFone1.SelectedIndex = (int)cliente.Telefones.ElementAt(0).TipoTelefone - 1;
                string numFone1 = Util.ObterApenasNumeros(cliente.Telefones.ElementAt(0).NumeroTelefone);
                // Keeps digits only. A result shorter than 10 characters is left-padded with
                // zeros: "12345678" becomes "0012345678", and a null becomes "0000000000". Results
                // of 10 or more digits are shown untouched.
                campoFone1.Text = (numFone1 == null || numFone1.Trim().Length < 10 ? (numFone1 ?? string.Empty).Trim().PadLeft(10, '0') : numFone1);

                if (cliente.Telefones.Count > 1)
                {
                    string numFone2 = Util.ObterApenasNumeros(cliente.Telefones.ElementAt(1).NumeroTelefone);
                    tipoFone2.SelectedIndex = (int)cliente.Telefones.ElementAt(1).TipoTelefone - 1;
                    campoFone2.Text = (numFone2 == null || numFone2.Trim().Length < 10 ? (numFone2 ?? string.Empty).Trim().PadLeft(10, '0') : numFone2);
                }
            }

            if (cliente.Emails != null && cliente.Emails.Count > 0)
            {
                Data.Email emailUsadoParaEnvioNFe = null;
                // With a single e-mail, that one is shown whatever its flag. With several, the
                // first one flagged for NF-e wins, falling back to the first in the list.
                if (cliente.Emails.Count > 1)
                    emailUsadoParaEnvioNFe = cliente.Emails.FirstOrDefault(e => e.EmailUsadoParaEnvioNFe == true);

                if (emailUsadoParaEnvioNFe == null)
                    emailUsadoParaEnvioNFe = cliente.Emails.ElementAt(0);

                campoEmail.Text = emailUsadoParaEnvioNFe.EnderecoEmail;
            }

            // Displayed as "Id - Descricao", for example "5 - " followed by the description.
            campoTipoCliente.Text = cliente.Prazo != null ? cliente.Prazo.Id + " - " + cliente.Prazo.Descricao : string.Empty;
            // Each of these boxes is checked only when its parameter reads "s" in either case; any
            // other text leaves it unchecked.
            checkBoxPlaca.IsChecked = (cliente.LerParametro(3).ToLower() == "s" ? true : false);
            checkBoxEmiteNF.IsChecked = (cliente.LerParametro(7).ToLower() == "s" ? true : false);
            checkBoxSubIcms.IsChecked = (cliente.LerParametro(14).ToLower() == "s" ? true : false);
            checkBoxAdiantamentoVale.IsChecked = (cliente.LerParametro(13).ToLower() == "s" ? true : false);

            // The value is parsed as a number. For example, 1 gives "1 dia", 3 gives "3 dias", and
            // 0 or a negative value gives "Sem carência".
            int diasCarencia = Util.ToInt32(cliente.LerParametro(6));
            if (diasCarencia <= 0)
                campoDiasCarenciaVencimento.Text = "Sem carência";
            else
                campoDiasCarenciaVencimento.Text = string.Format("{0} dia{1}", diasCarencia, (diasCarencia > 1 ? "s" : string.Empty));

            checkBoxKm.IsChecked = cliente.LerParametro(4).ToLower() == "s";

            // For example, 2 gives "2 dias do vencimento"; zero or less means no suspension.
            int diasVencimento = Util.ToInt32(cliente.LerParametro(11));
            if (diasVencimento <= 0)
                campoDiasVencimento.Text = "Não suspender";
            else
                campoDiasVencimento.Text = string.Format("{0} dia{1} do vencimento", diasVencimento, (diasVencimento > 1 ? "s" : string.Empty));

            checkBoxConveniador.IsChecked = cliente.LerParametro(9).ToLower() == "s";
            checkBoxCartao.IsChecked = cliente.LerParametro(10).ToLower() == "s";
            // Parameter 5 is compared here as the text "1". The same parameter is parsed as a
            // number below to pick the credit situation.
            checkBoxAutorizaPista.IsChecked = cliente.LerParametro(5).Trim() == "1";
            checkBoxAutorizaProdutos.IsChecked = cliente.LerParametro(21).ToLower() == "s";
            // Shown with two decimal places in the current culture's number format.
            campoBrinde.Text = string.Format("{0:0.00}", Util.ToDouble(cliente.LerParametro(28)));
            checkBoxFestival.IsChecked = cliente.LerParametro(29).ToLower() == "s";
            checkBoxChqMaosTerceiro.IsChecked = cliente.LerParametro(82).ToLower() == "s";
            checkBoxLavagem.IsChecked = cliente.LerParametro(83).ToLower() == "s";
            checkBoxImpSaldoLimite.IsChecked = cliente.LerParametro(84).ToLower() == "s";
            campoObservacao.Text = cliente.Observacao;

            // Any parameter value other than 2, 3 or 4, including 0 and 1, leaves the situation as
            // AUTORIZADO.
            string situacaoCredito = "AUTORIZADO";
            switch (Util.ToInt32(cliente.LerParametro(5)))
            {
                case 2:
                    situacaoCredito = "SUSPENSO"; break;
                case 3:
                    situacaoCredito = "PROTESTADO"; break;
                case 4:
                    situacaoCredito = "FALÊNCIA"; break;
            }
            campoSituacaoCredito.Text = situacaoCredito;
            // Both warning texts are reset and then built by appending. Every message starts with
            // "\r\n", so the text begins with a line break.
            textBlockDescricaoProblemaCredito.Text = string.Empty;
            textBlockDescricaoProblemaCreditoCheques.Text = string.Empty;

            // DateTime.MinValue marks "no date"; in that case the field keeps its current text.
            if (cliente.DataLimiteCreditoNotasPrazo != DateTime.MinValue)
                campoDataLimiteCreditoNotasPrazo.Text = cliente.DataLimiteCreditoNotasPrazo.ToString("dd/MM/yyyy");

            if (cliente.DataLimiteCreditoCheques != DateTime.MinValue)
                campoDataLimiteCreditoCheques.Text = cliente.DataLimiteCreditoCheques.ToString("dd/MM/yyyy");

            if (cliente.ParametroLimiteCreditoCheque.GetValueOrDefault() > 0)
                campoLimiteCreditoCheques.Text = string.Format("{0:0.00}", cliente.ParametroLimiteCreditoCheque.GetValueOrDefault());

            if (cliente.ParametroLimiteCreditoPrazo.GetValueOrDefault() > 0)
                campoLimiteCredito.Text = string.Format("{0:0.00}", cliente.ParametroLimiteCreditoPrazo.GetValueOrDefault());

            if (!cliente.SituacaoCreditoAutorizado)
                textBlockDescricaoProblemaCredito.Text += "\r\nSituação de crédito: " + situacaoCredito;

            if (cliente.SuspensoPorPossuirNotasVencidas)
            {
                // Counts whole days from the last cash register's movement date back to the oldest
                // due note. For example, a movement on the 10th and a due date on the 3rd give "7
                // dias".
                int quantidadeDiasPassados = Sistema.UltimoCaixa.DataMovimento.Subtract(cliente.PosicaoCredito.DataVencimentoNotaMaisAntiga).Days;
                textBlockDescricaoProblemaCredito.Text += "\r\nPossui documentos vencidos há " + quantidadeDiasPassados.ToString() + " dia" + (quantidadeDiasPassados > 1 ? "s" : string.Empty);
            }

            if (cliente.DataLimiteCreditoNotasPrazoExpirada)
                textBlockDescricaoProblemaCredito.Text += "\r\nA data limite de crédito de Notas a Prazo expirou em " + cliente.DataLimiteCreditoNotasPrazo.ToString("dd/MM/yyyy");

            if (cliente.DataLimiteCreditoChequesExpirada)
                textBlockDescricaoProblemaCreditoCheques.Text += "\r\nA data limite de crédito de cheques expirou em " + cliente.DataLimiteCreditoCheques.ToString("dd/MM/yyyy");

            // Cleared up front, so they stay blank when there is no credit position or no positive
            // limit.
            campoSaldoPrazo.Text = string.Empty;
            campoSaldoPrazoCheques.Text = string.Empty;
            campoDataFechamentoNotaAbertaMaisAntiga.Text = string.Empty;

            if (cliente.PosicaoCredito != null)
            {
                campoQtdNotasAbertas.Text = cliente.PosicaoCredito.QtdNotasEmAberto.ToString();
                campoQtdChequesAbertos.Text = cliente.PosicaoCredito.QtdChequesEmAberto.ToString();

                // A negative total is a credit in the customer's favour. It is shown as a positive
                // number under the title "Total Haver (R$)"; for example, -150 is shown as
                // "150.00".
                if (cliente.PosicaoCredito.ValorTotalNotasEmAberto < 0)
                {
                    campoValorTotalNotasAbertas.Text = (cliente.PosicaoCredito.ValorTotalNotasEmAberto * -1).ToString("0.00");
                    textBlockTituloNotasAbertas.Text = "Total Haver (R$)";
                }
                else
                    campoValorTotalNotasAbertas.Text = cliente.PosicaoCredito.ValorTotalNotasEmAberto.ToString("0.00");

                campoValorTotalChequesAbertos.Text = cliente.PosicaoCredito.ValorTotalChequesEmAberto.ToString("0.00");

                // A year of 2000 or earlier, such as a default DateTime, is treated as no date,
                // and the field stays blank.
                if (cliente.PosicaoCredito.DataVencimentoNotaMaisAntiga.Year > 2000)
                    campoDataFechamentoNotaAbertaMaisAntiga.Text = cliente.PosicaoCredito.DataVencimentoNotaMaisAntiga.ToString("dd/MM/yyyy");

                // The balance is shown only when a positive limit exists. A negative balance, say
                // -200, produces an overrun message with 200 in the currency format; exactly zero
                // produces the "zerado" message.
                if (cliente.ParametroLimiteCreditoPrazo.GetValueOrDefault() > 0)
                {
                    campoSaldoPrazo.Text = cliente.PosicaoCredito.SaldoCreditoNotasPrazo.ToString("0.00");

                    if (cliente.PosicaoCredito.SaldoCreditoNotasPrazo < 0)
                        textBlockDescricaoProblemaCredito.Text += "\r\nO limite de Notas a Prazo foi ultrapassado em " + (cliente.PosicaoCredito.SaldoCreditoNotasPrazo * -1).ToString("c");
                    else if (cliente.PosicaoCredito.SaldoCreditoNotasPrazo == 0)
                        textBlockDescricaoProblemaCredito.Text += "\r\nO saldo de Notas a Prazo está zerado";
                }

                // Same rules as the term-notes balance, applied to cheques and written to the
                // cheques warning text.
                if (cliente.ParametroLimiteCreditoCheque.GetValueOrDefault() > 0)
                {
                    campoSaldoPrazoCheques.Text = cliente.PosicaoCredito.SaldoCreditoCheques.ToString("0.00");

                    if (cliente.PosicaoCredito.SaldoCreditoCheques < 0)
                        textBlockDescricaoProblemaCreditoCheques.Text += "\r\nO limite de cheques foi ultrapassado em " + (cliente.PosicaoCredito.SaldoCreditoCheques * -1).ToString("c");
                    else if (cliente.PosicaoCredito.SaldoCreditoCheques == 0)
                        textBlockDescricaoProblemaCreditoCheques.Text += "\r\nO saldo de cheques está zerado";
                }
            }
        }

        private void buttonFechar_Click_1(object sender, RoutedEventArgs e)
        {
            // Notifies the host that the user asked to close.
            EventoFechar.Invoke();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Starts the user on the basic data tab each time the control loads.
            FocusHelper.Focus(tabItemDadosBasicos);
        }
    }
}
