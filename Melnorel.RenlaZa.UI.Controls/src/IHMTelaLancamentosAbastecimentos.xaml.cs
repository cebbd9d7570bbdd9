/*
 * Declares the SelecionarAbastecimentoHandler delegate, whose second parameter is a
 * SelecaoAbastecimento.
 */
using System.Windows;

using static Melnorel.RenlaZa.Data.CacheDados;

namespace Melnorel.RenlaZa.UI
{
    public delegate void SelecionarAbastecimentoHandler(object sender, SelecaoAbastecimento e);
}
