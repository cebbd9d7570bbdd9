using System.Windows;

using Melnorel.RenlaZa.Business.RegrasDeNegocio;
using Melnorel.RenlaZa.Data.CacheDados;
using Melnorel.RenlaZa.Data.Modelo;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Signature for handlers that receive the chosen SelecaoAbastecimento.
    /// </summary>
    public delegate void SelecionarAbastecimentoHandler(object sender, SelecaoAbastecimento e);
}
