/*
 * Declares the CamposItemVenda enum of sale-item fields and three delegates;
 * AlterarBloqueioAlteracoes takes the screen situation by ref, so a handler can replace the
 * caller's value rather than only read it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.APIs.CRMBonus;
using static Melnorel.RenlaZa.Data.CacheDados;

using Ookii.Dialogs.Wpf;

namespace Melnorel.RenlaZa.UI
{
    public enum CamposItemVenda
    {
        Identificacao, 
        Quantidade, 
        PrecoUnitario, 
        ValorTotal 
    }

    public delegate void AlterarBloqueioAlteracoes(ref Data.Enum.SituacoesTelaPDV situacaoTelaPdv);

    public delegate void LocalizarProdutoHandler(object sender, LocalizarProdutoEventArgs e);
    public delegate void InformouDadosItemHandler(object sender, InformouDadosItemEventArgs e);
}
