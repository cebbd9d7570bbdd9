/*
 * Provides a text or password entry control that validates a minimum length before reporting the
 * typed value through its OK and Cancel events. It can also format bill-payment barcodes while
 * they are typed. AcertarParametrosFuncionamentoTela configures the control: casing, password or
 * multi-line mode, length limits, width, warning and instruction text. It can also pre-validate
 * suggested barcode content. The host passes keys to TratarTeclaPressionada, which maps F4, Escape
 * and Enter onto the private OK/Cancel handlers. When barcode mode is on,
 * textObservacao_TextChanged revalidates and reformats the text after each insertion, using the
 * shared detection flag and document type fields.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Melnorel.RenlaZa.Business;
using System.Text.RegularExpressions;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interaction logic for TelaEntradaDadoAlfaNumerico.xaml
    /// </summary>
    public partial class TelaEntradaDadoAlfaNumerico : UserControl
    {
        /// <summary>
        /// Zero means no minimum; buttonOK_Click only enforces the minimum when it is greater than
        /// zero.
        /// </summary>
        private int qtdMinimaDigitos = 0;
        /// <summary>
        /// Zero leaves MaxLength and the default grid width untouched.
        /// </summary>
        private int qtdMaximaDigitos = 0;
        /// <summary>
        /// Only ever set to true, in AcertarParametrosFuncionamentoTela, which then switches the
        /// visible input from the text box to the password box.
        /// </summary>
        private bool digitacaoSenha = false;
        private bool validarCodigoBarras = false;
        /// <summary>
        /// Once the document type is known, TextChanged stops calling the validator on every
        /// keystroke and only revalidates at the complete length for that type. It is cleared when
        /// the text becomes empty.
        /// </summary>
        private bool jaIdentificouTipoDocumentoPagamentoConta = false;
        private TipoDocumentoPagamentoConta tipoDocumentoPagamentoConta;
        public event RoutedEventHandler EventButtonOK_Click;
        public event RoutedEventHandler EventButtonCancelar_Click;
        /// <summary>
        /// Filled by the OK path from whichever box is active, or set to empty on cancel, before
        /// the matching event is raised.
        /// </summary>
        private string dadoDigitado;

        public string DadoDigitado
        {
            get { return dadoDigitado; }
        }

        /// <summary>
        /// Read inside AcertarParametrosFuncionamentoTela, so it must be set before that call to
        /// appear as the hint or the label.
        /// </summary>
        public string Instrucao { get; set; }

        public TelaEntradaDadoAlfaNumerico()
        {
            InitializeComponent();
        }

        public void Limpar()
        {
            textObservacao.Clear();
            passwordBox.Clear();

            textBlockAviso.Text = "";
            textBlockAviso.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Uses the password box in password mode and the text box otherwise. It is called on both
        /// Loaded and GotFocus so the whole content is selected and ready to be overwritten.
        /// </summary>
        public void SelecionarCaixaTexto()
        {
            if (digitacaoSenha)
            {
                passwordBox.SelectAll();
                FocusHelper.Focus(passwordBox);
            }
            else
            {
                textObservacao.SelectAll();
                FocusHelper.Focus(textObservacao);
            }
        }

        private void UserControl_GotFocus(object sender, RoutedEventArgs e)
        {
            SelecionarCaixaTexto();
        }

        private void buttonOK_Click()
        {
            // Lengths are measured after Trim. For example, with a minimum of 4, an entry of "ab
            // " counts as 2 and is rejected.
            if (((digitacaoSenha && passwordBox.Password.Trim().Length < qtdMinimaDigitos) && qtdMinimaDigitos > 0) ||
                ((!digitacaoSenha && textObservacao.Text.Trim().Length < qtdMinimaDigitos) && qtdMinimaDigitos > 0))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Digite no mínimo " + qtdMinimaDigitos.ToString() + " letras/dígitos", TiposMensagem.Alerta);

                if (digitacaoSenha)
                    FocusHelper.Focus(passwordBox);
                else
                    FocusHelper.Focus(textObservacao);
            }
            else
            {
                if (digitacaoSenha)
                    dadoDigitado = passwordBox.Password;
                else
                    dadoDigitado = textObservacao.Text;

                EventButtonOK_Click(this, null);
            }
        }

        private void buttonCancelar_Click()
        {
            dadoDigitado = string.Empty;
            EventButtonCancelar_Click(this, null);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            SelecionarCaixaTexto();
        }

        /// <summary>
        /// F4 confirms and Escape cancels, both only without modifiers. Enter confirms directly
        /// when the text box does not have focus. If the text box has focus, Enter only acts when
        /// the text is blank or the line limit is reached. Otherwise the key is left to the text
        /// box. Enter is ignored entirely while the Cancel button has focus.
        /// </summary>
        public void TratarTeclaPressionada(KeyEventArgs e)
        {
            if (e.Key == Key.F4 && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                buttonOK_Click();
            }
            else if (e.Key == Key.Escape && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                buttonCancelar_Click();
            }
            else if ((e.Key == Key.Enter || e.Key == Key.Return) 
                && e.KeyboardDevice.Modifiers == ModifierKeys.None 
                && !barraBotoesOKCancelar.buttonCancelar.IsFocused)
            {
                if (!textObservacao.IsFocused)
                {
                    e.Handled = true;
                    buttonOK_Click();
                }
                else
                    if (Util.IsNullOrTrimEmpty(textObservacao.Text) || textObservacao.LineCount >= textObservacao.MaxLines)
                    {
                        // A single-line box confirms at once. A multi-line box only moves focus to
                        // the OK button, so a second Enter is needed to confirm.
                        if (textObservacao.MaxLines == 1)
                        {
                            e.Handled = true;
                            buttonOK_Click();
                        }
                        else
                        {
                            e.Handled = true;
                            barraBotoesOKCancelar.ButtonOKSetFocus();
                        }
                    }
            }
        }

        /// <summary>
        /// The width is reset to 290 on every call before the optional width derived from
        /// qtdMaximaDigitos is applied.
        /// </summary>
        public void AcertarParametrosFuncionamentoTela(int numeroMaximoLinhas, int qtdMinimaDigitos, int qtdMaximaDigitos, bool digitacaoSenha, string conteudoSugerido, bool isCodigoBarrasPagamentoConta, string aviso, bool mostrarTextoInstrucaoDentroTextBox, bool permitirApenasLetrasMinusculas, TipoLetra tipoLetra)
        {
            gridTela.Width = 290;
            gridTela.MinWidth = 290;
            
            // The lowercase-only flag takes precedence over tipoLetra.
            if (permitirApenasLetrasMinusculas)
                textObservacao.CharacterCasing = CharacterCasing.Lower;
            else
                switch (tipoLetra)
                {
                    case TipoLetra.Normal: textObservacao.CharacterCasing = CharacterCasing.Normal; break;
                    case TipoLetra.Maiusculas: textObservacao.CharacterCasing = CharacterCasing.Upper; break;
                    case TipoLetra.Minusculas: textObservacao.CharacterCasing = CharacterCasing.Lower; break;
                }

            if (digitacaoSenha)
            {
                this.digitacaoSenha = digitacaoSenha;

                textObservacao.Visibility = Visibility.Collapsed;
                passwordBox.Visibility = Visibility.Visible;
            }
            else
            {
                if (numeroMaximoLinhas > 0)
                {
                    textObservacao.MaxLines = numeroMaximoLinhas;
                    // Each line gets 23 units plus 4 of padding. For example, 3 lines give a
                    // minimum height and height of 73.
                    textObservacao.MinHeight = (23*numeroMaximoLinhas) + 4;
                    textObservacao.Height = textObservacao.MinHeight;
                }
            }

            this.qtdMinimaDigitos = qtdMinimaDigitos;
            this.qtdMaximaDigitos = qtdMaximaDigitos;

            if (this.qtdMaximaDigitos > 0)
            {
                textObservacao.MaxLength = this.qtdMaximaDigitos;
                passwordBox.MaxLength = this.qtdMaximaDigitos;
                // Integer arithmetic. For example, a maximum of 40 characters over 2 lines gives 9
                // * 40 / 2 = 180. Math.Max keeps a line count of zero or less from dividing by
                // zero.
                gridTela.Width = 9 * qtdMaximaDigitos / Math.Max(1, numeroMaximoLinhas);
            }

            textObservacao.Text = conteudoSugerido;

            validarCodigoBarras = isCodigoBarrasPagamentoConta;
            // A suggested barcode is validated up front. If the validator identifies a type, the
            // text is shown already formatted and the caret is placed at the end, so typing
            // continues from there.
            if (isCodigoBarrasPagamentoConta && conteudoSugerido.Length > 0)
            {
                ResultadoMetodo resultadoMetodo = TEF.ValidarCodigoBarras(Util.SubstringEx(conteudoSugerido, 5));
                if (resultadoMetodo.Resultado != null)
                {
                    jaIdentificouTipoDocumentoPagamentoConta = true;
                    // The validator's Resultado holds the document type code as a short, so it is
                    // unboxed as short before the cast to the enum. Null means no type was
                    // recognised.
                    tipoDocumentoPagamentoConta = (TipoDocumentoPagamentoConta)(short)resultadoMetodo.Resultado;
                    
                    textObservacao.Text = formatarCodigoBarrasPagamentoConta(conteudoSugerido, tipoDocumentoPagamentoConta);
                    textObservacao.CaretIndex = textObservacao.Text.Length;
                }
            }

            textBlockAviso.Text = aviso;
            // In barcode mode the warning line stays visible even when empty, so that validation
            // messages can appear in it later.
            if (isCodigoBarrasPagamentoConta)
                textBlockAviso.Visibility = Visibility.Visible;
            else
                textBlockAviso.Visibility = Util.IsNullOrTrimEmpty(textBlockAviso.Text) ? Visibility.Collapsed : Visibility.Visible;

            if (mostrarTextoInstrucaoDentroTextBox)
            {
                textObservacao.TextBoxInfo = Instrucao;
                PasswordBoxMonitor.SetPasswordBoxInfo(passwordBox, Instrucao);
                textBlockInstrucao.Visibility = Visibility.Collapsed;
            }
            else
            {
                textBlockInstrucao.Text = Instrucao;
                textBlockInstrucao.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The reformatting below assigns Text again, which raises this handler once more. That
        /// nested call sees a replacement with RemovedLength greater than zero and returns early,
        /// so formatting does not loop. The same early return leaves user deletions unformatted.
        /// </summary>
        private void textObservacao_TextChanged(object sender, TextChangedEventArgs e)
        {
            int posicaoAtual = textObservacao.CaretIndex;

            if (validarCodigoBarras)
            {
                if (textObservacao.Text.Length == 0)
                    jaIdentificouTipoDocumentoPagamentoConta = false;

                if (e.Changes.First().RemovedLength > 0)
                    return;

                // Only digits are kept, so the separators inserted by the formatter do not count
                // toward the barcode length.
                string codigoBarras = Regex.Replace(textObservacao.Text, @"[^0-9]", "");
                // Built with true, and this is the value tested below when the validator is not
                // called on this keystroke.
                ResultadoMetodo resultado = new ResultadoMetodo(true);
                // The validator runs while the type is still unknown, and again once the digit
                // count reaches the full length for the identified type: 47 for Boleto and 48 for
                // Concessionaria.
                if ((codigoBarras.Length > 0 && !jaIdentificouTipoDocumentoPagamentoConta) 
                    || (tipoDocumentoPagamentoConta == TipoDocumentoPagamentoConta.Boleto && codigoBarras.Length == 47)
                    || (tipoDocumentoPagamentoConta == TipoDocumentoPagamentoConta.Concessionaria && codigoBarras.Length == 48))
                {
                    resultado = TEF.ValidarCodigoBarras(codigoBarras);
                    if (resultado.Resultado != null)
                    {
                        tipoDocumentoPagamentoConta = (TipoDocumentoPagamentoConta)(short)resultado.Resultado;
                        jaIdentificouTipoDocumentoPagamentoConta = true;
                        textBlockAviso.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        textBlockAviso.Text = resultado.Mensagem;
                        textBlockAviso.Visibility = Visibility.Visible;
                    }
                }

                if (resultado.Sucesso)
                {
                    if (tipoDocumentoPagamentoConta == TipoDocumentoPagamentoConta.Boleto)
                    {
                        // Input that goes past 47 digits has the just-inserted text removed, using
                        // the change's offset and added length, so the content never grows beyond
                        // a full boleto.
                        if (codigoBarras.Length > 47)
                        {
                            textObservacao.Text = textObservacao.Text.Remove(e.Changes.First().Offset,e.Changes.First().AddedLength);
                            codigoBarras = Regex.Replace(textObservacao.Text, @"[^0-9]", "");
                        }
                        else if (posicaoAtual == 6 || posicaoAtual == 12 || posicaoAtual == 18 || posicaoAtual == 25 || posicaoAtual == 31 || posicaoAtual == 38 || posicaoAtual == 40)
                            posicaoAtual = posicaoAtual + 1;
                    }
                    else
                    {
                        if (codigoBarras.Length > 48)
                        {
                            textObservacao.Text = textObservacao.Text.Remove(e.Changes.First().Offset,e.Changes.First().AddedLength);
                            codigoBarras = Regex.Replace(textObservacao.Text, @"[^0-9]", "");
                        }
                        else if (posicaoAtual == 13 || posicaoAtual == 26 || posicaoAtual == 39)
                            posicaoAtual = posicaoAtual + 1;
                    }

                    textObservacao.Text = formatarCodigoBarrasPagamentoConta(codigoBarras, tipoDocumentoPagamentoConta);
                }
                else
                {
                    // When validation fails, the text is cut back by the length of the inserted
                    // text, and the message stays visible in the warning line.
                    textObservacao.Text = Util.SubstringEx(textObservacao.Text, textObservacao.Text.Length - e.Changes.First().AddedLength);                    
                }

                textObservacao.CaretIndex = posicaoAtual;
            }
        }

        /// <summary>
        /// Spaces and dots are stripped first, so text that is already formatted can be formatted
        /// again without duplicating separators. Types other than the two handled here come back
        /// only stripped.
        /// </summary>
        private string formatarCodigoBarrasPagamentoConta(string codigoBarrasPagamentoConta, TipoDocumentoPagamentoConta tipoDocumentoPagamentoConta)
        {
            codigoBarrasPagamentoConta = codigoBarrasPagamentoConta.Replace(" ", "").Replace(".", "");

            switch (tipoDocumentoPagamentoConta)
            {
                case TipoDocumentoPagamentoConta.Concessionaria:
                    // Concessionaria digits are split into groups of 12 separated by spaces. For
                    // example, 30 digits become 12, 12 and 6 digits.
                    if (codigoBarrasPagamentoConta.Length >= 12 && codigoBarrasPagamentoConta.Length < 24)
                        codigoBarrasPagamentoConta = string.Format("{0} {1}", Util.SubstringEx(codigoBarrasPagamentoConta, 12), codigoBarrasPagamentoConta.Substring(12));
                    else if (codigoBarrasPagamentoConta.Length >= 24 && codigoBarrasPagamentoConta.Length < 36)
                        codigoBarrasPagamentoConta = string.Format("{0} {1} {2}", Util.SubstringEx(codigoBarrasPagamentoConta, 12), codigoBarrasPagamentoConta.Substring(12, 12), codigoBarrasPagamentoConta.Substring(24));
                    else if (codigoBarrasPagamentoConta.Length >= 36)
                        codigoBarrasPagamentoConta = string.Format("{0} {1} {2} {3}", Util.SubstringEx(codigoBarrasPagamentoConta, 12), codigoBarrasPagamentoConta.Substring(12, 12), codigoBarrasPagamentoConta.Substring(24, 12), codigoBarrasPagamentoConta.Substring(36));
                    break;
                case TipoDocumentoPagamentoConta.Boleto:
                    // Boleto groups run 5.5 5.6 5.6 1 and then the remainder. For example, 12
                    // digits become "12345.67890 12". At an exact boundary the last group is
                    // empty, so 10 digits give "12345.67890" followed by a trailing space. Below 5
                    // digits the text is returned unchanged.
                    if (codigoBarrasPagamentoConta.Length >= 5 && codigoBarrasPagamentoConta.Length < 10)
                        codigoBarrasPagamentoConta = string.Format("{0}.{1}", Util.SubstringEx(codigoBarrasPagamentoConta, 5), codigoBarrasPagamentoConta.Substring(5));
                    else if (codigoBarrasPagamentoConta.Length >= 10 && codigoBarrasPagamentoConta.Length < 15)
                        codigoBarrasPagamentoConta = string.Format("{0}.{1} {2}", Util.SubstringEx(codigoBarrasPagamentoConta, 5), codigoBarrasPagamentoConta.Substring(5, 5), codigoBarrasPagamentoConta.Substring(10));
                    else if (codigoBarrasPagamentoConta.Length >= 15 && codigoBarrasPagamentoConta.Length < 21)
                        codigoBarrasPagamentoConta = string.Format("{0}.{1} {2}.{3}", Util.SubstringEx(codigoBarrasPagamentoConta, 5), codigoBarrasPagamentoConta.Substring(5, 5), codigoBarrasPagamentoConta.Substring(10, 5), codigoBarrasPagamentoConta.Substring(15));
                    else if (codigoBarrasPagamentoConta.Length >= 21 && codigoBarrasPagamentoConta.Length < 26)
                        codigoBarrasPagamentoConta = string.Format("{0}.{1} {2}.{3} {4}", Util.SubstringEx(codigoBarrasPagamentoConta, 5), codigoBarrasPagamentoConta.Substring(5, 5), codigoBarrasPagamentoConta.Substring(10, 5), codigoBarrasPagamentoConta.Substring(15, 6), codigoBarrasPagamentoConta.Substring(21));
                    else if (codigoBarrasPagamentoConta.Length >= 26 && codigoBarrasPagamentoConta.Length < 32)
                        codigoBarrasPagamentoConta = string.Format("{0}.{1} {2}.{3} {4}.{5}", Util.SubstringEx(codigoBarrasPagamentoConta, 5), codigoBarrasPagamentoConta.Substring(5, 5), codigoBarrasPagamentoConta.Substring(10, 5), codigoBarrasPagamentoConta.Substring(15, 6), codigoBarrasPagamentoConta.Substring(21, 5), codigoBarrasPagamentoConta.Substring(26));
                    else if (codigoBarrasPagamentoConta.Length >= 32 && codigoBarrasPagamentoConta.Length < 33)
                        codigoBarrasPagamentoConta = string.Format("{0}.{1} {2}.{3} {4}.{5} {6}", Util.SubstringEx(codigoBarrasPagamentoConta, 5), codigoBarrasPagamentoConta.Substring(5, 5), codigoBarrasPagamentoConta.Substring(10, 5), codigoBarrasPagamentoConta.Substring(15, 6), codigoBarrasPagamentoConta.Substring(21, 5), codigoBarrasPagamentoConta.Substring(26, 6), codigoBarrasPagamentoConta.Substring(32));
                    else if (codigoBarrasPagamentoConta.Length >= 33)
                        codigoBarrasPagamentoConta = string.Format("{0}.{1} {2}.{3} {4}.{5} {6} {7}", Util.SubstringEx(codigoBarrasPagamentoConta, 5), codigoBarrasPagamentoConta.Substring(5, 5), codigoBarrasPagamentoConta.Substring(10, 5), codigoBarrasPagamentoConta.Substring(15, 6), codigoBarrasPagamentoConta.Substring(21, 5), codigoBarrasPagamentoConta.Substring(26, 6), codigoBarrasPagamentoConta.Substring(32, 1), codigoBarrasPagamentoConta.Substring(33));
                    break;
            }

            return codigoBarrasPagamentoConta;
        }
    }
}
