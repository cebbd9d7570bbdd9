/*
 * Declares two delegate types nested in TelaUltimosLancamentos: one takes and returns a
 * ClienteAvulso, the other takes nothing and returns nothing.
 */
using System.Windows;
using System.Windows.Controls;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

using Ookii.Dialogs.Wpf;

namespace Melnorel.RenlaZa.UI
{
  public partial class TelaUltimosLancamentos : UserControl
  {
    #region delegates

    public delegate ClienteAvulso DelegateEventoAbrirTelaClienteAvulso(ClienteAvulso clienteAvulso);
    public delegate void DelegateEventoSairClick();

    #endregion
  }
}
