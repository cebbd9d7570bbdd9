/*
 * Plain data holder pairing a Data.Pessoa with an int pending count and a DateTime; all three are
 * unchecked auto-properties.
 */
using System;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.UI
{
  public class AbastecimentosClienteConveniado
  {
    #region Propriedades

    public Data.Pessoa Pessoa
    {
      get;
      set;
    }

    public int QuantidadeAbastecimentosPendentes
    {
      get;
      set;
    }

    public DateTime DataHoraUltimoAbastecimento
    {
      get;
      set;
    }

    #endregion Propriedades
  }
}
