/*
 * Plain data holder bundling a Pessoa, a Funcionario, ControleBico and ControleBomba objects, a
 * TiposSelecaoAbastecimento value and two AbastecimentoPendente lists. No property is validated or
 * initialized, so both lists stay null until assigned.
 */
using System.Collections.Generic;

namespace Melnorel.RenlaZa.UI
{
  public class SelecaoAbastecimento
  {
    #region Propriedades

    public Data.Pessoa ClienteConveniado
    {
      get;
      set;
    }

    public Data.Funcionario Funcionario
    {
      get;
      set;
    }

    public ControleBico ControleBico
    {
      get;
      set;
    }

    public ControleBomba ControleBomba
    {
      get;
      set;
    }

    public Data.Enum.TiposSelecaoAbastecimento TipoSelecaoAbastecimento
    {
      get;
      set;
    }

    public IList<Data.AbastecimentoPendente> AbastecimentosPendentes
    {
      get;
      set;
    }

    public IList<Data.AbastecimentoPendente> AbastecimentosSelecionados
    {
      get;
      set;
    }

    #endregion Propriedades
  }
}
