/*
 * Code-behind for a manual sale entry form. Its properties give a host direct access to the named
 * XAML controls so it can read and fill them. LocalizarProduto is raised from the item code box on
 * F2, Enter or Tab without modifiers, and whenever that box loses keyboard focus. The CPF/CNPJ
 * field drops its mask on focus; on Tab or Enter its text is analysed, and the matching mask and
 * title are set or the key is blocked. The host calls ValidarCamposTela before accepting the sale.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.UI
{
  public partial class TelaLancamentoVendaManual : UserControl
  {
    #region Properties

    public BotoesOKCancelar BarraBotoesOkCancelar
    {
      get { return barraBotoesOKCancelar; }
      set { barraBotoesOKCancelar = value; }
    }
    #endregion

    #region Events

    /// <summary>
    /// Null when nobody subscribes; both raising handlers check this before invoking it.
    /// </summary>
    public event LocalizarProdutoHandler LocalizarProduto;

    #endregion

    public InfoTextBox TextBoxDescricaoItem
    {
      get { return textBoxDescricaoProdutoServico; }
      set { textBoxDescricaoProdutoServico = value; }
    }

    public InfoTextBox TextBoxCodigoItem
    {
      get { return textBoxCodProdutoServico; }
      set { textBoxCodProdutoServico = value; }
    }

    public InfoTextBox TextBoxNumero
    {
      get { return textBoxNumero; }
      set { textBoxNumero = value; }
    }

    public InfoTextBox TextBoxSerie
    {
      get { return textBoxSerie; }
      set { textBoxSerie = value; }
    }

    public InfoTextBox TextBoxSubSerie
    {
      get { return textBoxSubSerie; }
      set { textBoxSubSerie = value; }
    }

    public InfoTextBox TextBoxPrecoUnitario
    {
      get { return textBoxPrecoUnitarioProdutoServico; }
      set { textBoxPrecoUnitarioProdutoServico = value; }
    }

    public CaixaTextoComTitulo TextBoxCPF_CNPJ
    {
      get { return campoCPFCNPJ; }
      set { campoCPFCNPJ = value; }
    }

    public InfoTextBox TextBoxQuantidadeItem
    {
      get { return textBoxQtdeProdutoServico; }
      set { textBoxQtdeProdutoServico = value; }
    }
    public InfoTextBox TextBoxValorItem
    {
      get { return textBoxValorProdutoServico; }
      set { textBoxValorProdutoServico = value; }
    }

    public DataGrid DataGridItensVendaManual
    {
      get { return dataGridItensVendaManual; }
      set { dataGridItensVendaManual = value; }
    }

    public TextBlock TextBlockValorTotal
    {
      get { return textBlockValorTotal; }
      set { textBlockValorTotal = value; }
    }

    public bool ModoExecucaoVendaCombustivelSemAutomacao { get; set; }

    /// <summary>
    /// Reads Sistema.UltimoCaixa while the control is built, so it must be non-null by then.
    /// </summary>
    public TelaLancamentoVendaManual()
    {
      InitializeComponent();
      FocusHelper.Focus(textBoxNumero);
      textBoxDataMovimento.Text = Sistema.UltimoCaixa.DataMovimento.ToShortDateString();
      textBoxTurno.Text = Sistema.UltimoCaixa.Turno.ToString();
    }

    #region Private Methods

    private void textBoxCodProdutoServico_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      // The modifier check lets Shift+Tab move back without a lookup. Because Tab also moves
      // focus, the lost-focus handler below fires too, so subscribers can get two requests, one
      // with Tab and one with Key.None.
      if ((e.Key == Key.F2 || e.Key == Key.Enter || e.Key == Key.Tab) && e.KeyboardDevice.Modifiers == ModifierKeys.None)
      {
        if (LocalizarProduto != null)
        {
          LocalizarProdutoEventArgs args = new LocalizarProdutoEventArgs
          {
            Texto = textBoxCodProdutoServico.Text,
            Tecla = e.Key
          };
          LocalizarProduto(this, args);
        }
      }
    }
    /// <summary>
    /// Raised on every focus loss, even with an empty code box; Tecla is Key.None so subscribers
    /// can tell it apart from a key press.
    /// </summary>
    private void textBoxCodProdutoServico_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
      if (LocalizarProduto != null)
      {
        LocalizarProdutoEventArgs args = new LocalizarProdutoEventArgs
        {
          Texto = textBoxCodProdutoServico.Text,
          Tecla = Key.None
        };
        LocalizarProduto(this, args);
      }
    }

    private void campoCPFCNPJ_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      // Shift is not checked here, so Shift+Tab also triggers the analysis; setting Handled keeps
      // focus in the field when the text is rejected.
      if (e.Key == Key.Tab || e.Key == Key.Enter)
      {
        // Only the pass or fail result is used by this caller; the person type is discarded.
        bool pj = false;
        if (!analisarCPF_CNPJ(ref pj))
          e.Handled = true;
      }
    }

    /// <summary>
    /// Blank text passes and leaves pessoaJuridica unchanged. CPFValido is tried before CNPJValido,
    /// so text accepted by both is treated as CPF. Rejected text shows a message, refocuses the
    /// field and returns false.
    /// </summary>
    private bool analisarCPF_CNPJ(ref bool pessoaJuridica)
    {
      if (campoCPFCNPJ.TextoDigitado.IsNullOrTrimEmpty())
      {
        return true;
      }
      if (campoCPFCNPJ.TextoDigitado.CPFValido())
      {
        prepararCamposParaTipoPessoa(false, string.Empty);
        pessoaJuridica = false;
        return true;
      }
      else if (campoCPFCNPJ.TextoDigitado.CNPJValido())
      {
        prepararCamposParaTipoPessoa(true, null);
        pessoaJuridica = true;
        return true;
      }
      else
      {
        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O CPF/CNPJ informado é inválido.");
        campoCPFCNPJ.Focus();
        return false;
      }
    }

    private void prepararCamposParaTipoPessoa(bool pj, string ie)
    {
      // The typed text is saved before the mask and title change and written back afterwards, so
      // the user's entry is kept when the mask is swapped.
      string textoOriginal = campoCPFCNPJ.TextoDigitado;
      if (!pj) // Fisica
      {
        campoCPFCNPJ.MascaraDados = "999,999,999-99";
        campoCPFCNPJ.Titulo = "CPF";
      }
      else
      {
        campoCPFCNPJ.MascaraDados = "99,999,999/9999-99";
        campoCPFCNPJ.Titulo = "CNPJ";
      }
      campoCPFCNPJ.TextoDigitado = textoOriginal;
    }
    #endregion

    private void campoCPFCNPJ_GotFocus(object sender, RoutedEventArgs e)
    {
      // With no mask either kind of number can be typed; the analysis on Tab or Enter puts a mask
      // back.
      campoCPFCNPJ.MascaraDados = string.Empty;
      campoCPFCNPJ.Titulo = "CPF ou CNPJ";
    }

    /// <summary>
    /// Checks number, series, at least one grid row, then CPF/CNPJ. The first failure shows a
    /// message, focuses the offending field and returns false, so only one problem is reported per
    /// call.
    /// </summary>
    public bool ValidarCamposTela()
    {
      if (textBoxNumero.Text.IsNullOrEmpty())
      {
        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O campo Número não pode estar vazio.");
        FocusHelper.Focus(textBoxNumero);
        return false;
      }
      if (textBoxSerie.Text.IsNullOrEmpty())
      {
        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O campo Série não pode estar vazio.");
        FocusHelper.Focus(textBoxSerie);
        return false;
      }
      if (dataGridItensVendaManual.Items.Count == 0)
      {
        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("É necessário que a venda contenha um ou mais itens.");
        FocusHelper.Focus(textBoxCodProdutoServico);
        return false;
      }
      // The analysis is skipped for an empty field, so CPF/CNPJ stays optional.
      if (!campoCPFCNPJ.TextoDigitado.IsNullOrEmpty())
      {
        bool pj = false;
        if (!analisarCPF_CNPJ(ref pj))
          return false;
      }
      return true;
    }
  }
}
