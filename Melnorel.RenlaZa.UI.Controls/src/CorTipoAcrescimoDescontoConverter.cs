/*
 * Maps a TiposDescontoAcrescimo value to a brush for WPF binding: Acrescimo gives red, Desconto
 * blue, and any other value black.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.UI
{
  class CorTipoAcrescimoDescontoConverter : IValueConverter
  {
    #region IValueConverter Members

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      // The cast throws if the bound value is null or not this enum type.
      TiposDescontoAcrescimo tipoAcresucimoDesconto = (TiposDescontoAcrescimo)value;

      if (tipoAcresucimoDesconto == TiposDescontoAcrescimo.Acrescimo)
        return Brushes.Red;

      if (tipoAcresucimoDesconto == TiposDescontoAcrescimo.Desconto)
        return Brushes.Blue;

      return Brushes.Black;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      // No reverse conversion is done, so any two-way binding gets null back.
      return null;
    }

    #endregion
  }
}
