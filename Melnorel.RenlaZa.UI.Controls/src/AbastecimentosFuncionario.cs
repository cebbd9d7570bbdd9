/*
 * Plain data holder pairing a Data.Funcionario with an int count; both auto-properties accept any
 * value, including null and negatives.
 */
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.UI
{
  public class AbastecimentosFuncionario
  {
    #region Propriedades

    public Data.Funcionario Funcionario
    {
      get;
      set;
    }

    public int QuantidadeAbastecimentosPendentes
    {
      get;
      set;
    }

    #endregion Propriedades
  }
}
