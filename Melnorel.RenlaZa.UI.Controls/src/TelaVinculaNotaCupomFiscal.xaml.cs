/*
 * Exposes a form's number and series fields, OK/Cancel bar and unlink button read-only to the
 * hosting code, which reads the fields and wires the buttons. Focus starts on the number field,
 * and a click on the unlink button is passed on as the parameterless EnventoDesvincularNF event.
 */
using System.Windows;
using System.Windows.Controls;


namespace Melnorel.RenlaZa.UI
{
  public partial class TelaVinculaNotaCupomFiscal : UserControl
  {
    #region Properties

    public TextBox TextBoxNumero
    {
      get
      {
        return this.textBoxNumero;
      }
    }

    public TextBox TextBoxSerie
    {
      get
      {
        return this.textBoxSerie;
      }
    }

    public BotoesOKCancelar BotoesOKCancelar
    {
      get
      {
        return this.barraBotoesOKCancelar;
      }
    }

    public Button BotaoDesvincularNF
    {
      get
      {
        return this.buttonDesvincularNF;
      }
    }
    #endregion

    public TelaVinculaNotaCupomFiscal()
    {
      InitializeComponent();
      // Runs after InitializeComponent, because textBoxNumero is only created once the XAML is
      // loaded.
      FocusHelper.Focus(textBoxNumero);
    }

    #region Delegates

    public delegate void DelegateEventoDesvincularNF();

    #endregion

    #region Events

    public event DelegateEventoDesvincularNF EnventoDesvincularNF;

    #endregion

    private void buttonDesvincularNF_Click(object sender, RoutedEventArgs e)
    {
      // Raised with no null check, so a handler must be attached before the button is clicked.
      this.EnventoDesvincularNF();
    }
  }
}
