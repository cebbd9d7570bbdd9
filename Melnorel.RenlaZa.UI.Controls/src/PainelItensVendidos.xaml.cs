using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ookii.Dialogs.Wpf;
using FichaPreConta = Melnorel.RenlaZa.Data.FichaPreConta;

namespace Melnorel.RenlaZa.UI
{
  public partial class PainelItensVendidos : UserControl
  {
    #region Construtores

    public PainelItensVendidos()
    {
      InitializeComponent();
    }

    #endregion Construtores

    #region Propriedades

    private string imagemCupom = string.Empty;
    private bool configurouRolagemGrid = false;

    /// <summary>
    /// Must be assigned before Atualizar. Discount, surcharge, tax and gross totals are computed
    /// only when this is a List&lt;ItemVendaResumido&gt;.
    /// </summary>
    public IList Itens
    {
      get;
      set;
    }

    #endregion Propriedades

    #region Eventos

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
    }

    #endregion Eventos

    #region Métodos

    /// <summary>
    /// Only ever makes rows visible. A row shown earlier stays visible even when its value later
    /// drops to zero, whereas Atualizar hides it again.
    /// </summary>
    public void AtualizarSubtotalDescAcresc(double totalBruto, double totalLiquido, double desconto, double acrescimo)
    {
      textValorTotal.Text = totalLiquido.ToString("c");

      if (totalBruto != totalLiquido)
      {
        textTituloTotalBruto.Visibility = Visibility.Visible;
        textValorTotalBruto.Visibility = Visibility.Visible;
        textValorTotalBruto.Text = totalBruto.ToString("c");
      }
      if (acrescimo > 0)
      {
        textTituloTotalAcrescimos.Visibility = Visibility.Visible;
        textValorTotalAcrescimos.Visibility = Visibility.Visible;
        textValorTotalAcrescimos.Text = acrescimo.ToString("c");
      }
      if (desconto > 0)
      {
        textTituloTotalDescontos.Visibility = Visibility.Visible;
        textValorTotalDescontos.Visibility = Visibility.Visible;
        textValorTotalDescontos.Text = desconto.ToString("c");
      }
    }

    public void Atualizar(double total)
    {
      Atualizar(total, 0, false);
    }

    /// <summary>
    /// Limpa a lista e preenche novamente com os dados.
    /// </summary>
    /// <param name="total">Total da venda.</param>
    public void Atualizar(double total, double totalQtd, bool mostrarTotalQtd)
    {
      // Column visibility is set before rebinding so the grid lays out with the right columns.
      acertarVisibilidadeColunas();

      // Setting ItemsSource to null and back forces the grid to rebind when the caller has changed
      // the same list instance.
      dataGridItensVendidos.ItemsSource = null;
      dataGridItensVendidos.ItemsSource = Itens;
      dataGridItensVendidos.Items.Refresh();

      double totalDesconto = 0;
      double totalAcrescimo = 0;
      double totalImpostoRetido = 0;
      double totalBruto = 0;
      // Only items in the Normal situation count toward the totals. Each running sum is rounded to
      // two decimals at every step, e.g. 0.1 + 0.2 gives 0.3, not 0.30000000000000004. For any
      // other list type every total stays zero, so all total detail rows are hidden below.
      if (Itens is List<ItemVendaResumido>)
      {
        foreach (ItemVendaResumido vendido in dataGridItensVendidos.Items)
        {
          if (vendido.ItemVenda.Situacao == SituacoesItemVenda.Normal)
          {
            if (vendido.ItemVenda.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo)
              totalAcrescimo = Math.Round(totalAcrescimo + vendido.ItemVenda.ValorDescontoAcrescimo, 2);
            else if (vendido.ItemVenda.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto)
              totalDesconto = Math.Round(totalDesconto + vendido.ItemVenda.ValorDescontoAcrescimo, 2);

            totalImpostoRetido = Math.Round(totalImpostoRetido + vendido.ItemVenda.ValorISSRetido, 2);

            totalBruto = Math.Round(totalBruto + vendido.ValorTotalBruto, 2);
          }

          // Apenas houve a necessidade do controle de -Exibidor Ativado- para não ficar um espaço em branco no Grid PDA.
          if (Sistema.VersaoClientePadraoNacional && CacheDados.ExecutandoAplicativoPDA && vendido.ItemVenda.Situacao == SituacoesItemVenda.Normal)
          {
            // In the national-standard PDA app, normal items never show their details row.
            dataGridItensVendidos.SetDetailsVisibilityForItem(vendido, Visibility.Collapsed);
          }
          // No aplicativo PDA nunca fica visível a grid de detalhes, pois esta grid sempre só mostra a informação do Atendente ou o Estorno de Item, 
          // no entanto, em algumas situações se não for feito este tratamento ele pode exibir essas informações, como na situação de cancelamento de item.
          // Então, caso a linha de cancelamento de item e a linha de informacoes de atendente estejam ocultas, então a grid de detalhes sera sempre oculta.
          else if (!((vendido.VisibilidadeLinhaInformacoesAtendente != Visibility.Visible) && (vendido.VisibilidadeLinhaCancelamentoItem != Visibility.Visible)) || (vendido.VisibilidadeLinhaTelaDescontoAcrescimo == Visibility.Visible))
            dataGridItensVendidos.SetDetailsVisibilityForItem(vendido, Visibility.Visible);
          else
            dataGridItensVendidos.SetDetailsVisibilityForItem(vendido, Visibility.Collapsed);
        }
      }
      // Necessario para excluir toda a indentacao que fica sendo mostrada no grid, ela ocupa espaço e tira a legibilidade.
      dataGridItensVendidos.UpdateLayout();
      // Scrolls to the last item so the latest sale stays in view. Skipped when the list is null
      // or empty.
      if (!Util.IsNullOrEmpty(Itens))
        dataGridItensVendidos.ScrollIntoView(Itens[Itens.Count - 1]);

      textValorTotal.Text = total.ToString("c");

      // Gross appears only when it is positive and differs from the total passed in.
      if (totalBruto > 0 && totalBruto != total)
      {
        textTituloTotalBruto.Visibility = Visibility.Visible;
        textValorTotalBruto.Visibility = Visibility.Visible;
        textValorTotalBruto.Text = totalBruto.ToString("c");
      }
      else
      {
        textTituloTotalBruto.Visibility = Visibility.Collapsed;
        textValorTotalBruto.Visibility = Visibility.Collapsed;
        textValorTotalBruto.Text = string.Empty;
      }

      if (totalAcrescimo > 0)
      {
        textTituloTotalAcrescimos.Visibility = Visibility.Visible;
        textValorTotalAcrescimos.Visibility = Visibility.Visible;
        textValorTotalAcrescimos.Text = totalAcrescimo.ToString("c");
      }
      else
      {
        textTituloTotalAcrescimos.Visibility = Visibility.Collapsed;
        textValorTotalAcrescimos.Visibility = Visibility.Collapsed;
        textValorTotalAcrescimos.Text = string.Empty;
      }
      if (totalDesconto > 0)
      {
        textTituloTotalDescontos.Visibility = Visibility.Visible;
        textValorTotalDescontos.Visibility = Visibility.Visible;
        textValorTotalDescontos.Text = totalDesconto.ToString("c");
      }
      else
      {
        textTituloTotalDescontos.Visibility = Visibility.Collapsed;
        textValorTotalDescontos.Visibility = Visibility.Collapsed;
        textValorTotalDescontos.Text = string.Empty;
      }
      if (totalImpostoRetido > 0)
      {
        textTituloTotalImpostoRetido.Visibility = Visibility.Visible;
        textValorTotalImpostoRetido.Visibility = Visibility.Visible;
        textValorTotalImpostoRetido.Text = totalImpostoRetido.ToString("c");
      }
      else
      {
        textTituloTotalImpostoRetido.Visibility = Visibility.Collapsed;
        textValorTotalImpostoRetido.Visibility = Visibility.Collapsed;
        textValorTotalImpostoRetido.Text = string.Empty;
      }

      if (mostrarTotalQtd)
      {
        textTotal.Text = "Totais";
        textTotalQtd.Visibility = Visibility.Visible;
        // Three decimals plus a litres suffix, e.g. 12.5 shows "12.500 LT", with the decimal
        // separator taken from the current culture.
        textTotalQtd.Text = totalQtd.ToString("0.000") + " LT";
      }
      else
      {
        textTotal.Text = "Total";
        textTotalQtd.Visibility = Visibility.Collapsed;
      }

      // The scroll viewer may not exist until the grid's template is applied. Each call retries
      // until one is found, and kinetic scrolling is then set up only once.
      if (!configurouRolagemGrid)
      {
        DependencyObject scrollViewer = UIFunctions.GetScrollViewer(dataGridItensVendidos);
        if (scrollViewer != null)
        {
          KineticBehaviour.SetHandleKineticScrolling(scrollViewer, true);
          configurouRolagemGrid = true;
        }
      }
    }
    /// <summary>
    /// Esconde informações de acordo com a versão executando, se for a versão do Exibidor PDA, esconde as suas respectivas colunas.
    /// </summary>
    private void acertarVisibilidadeColunas()
    {
      if (Sistema.VersaoClientePadraoNacional && CacheDados.ExecutandoAplicativoPDA)
      {
        colUnidadeMedida.Visibility = Visibility.Collapsed;
        colPrecoUnitario.Visibility = Visibility.Collapsed;
        colValorTotalItem.Visibility = Visibility.Collapsed;
      }
      else
      {
        colUnidadeMedida.Visibility = Visibility.Visible;
        colPrecoUnitario.Visibility = Visibility.Visible;
        colValorTotalItem.Visibility = Visibility.Visible;
      }
    }

    private List<ItemVendaResumido> ordenarCancelamentos(List<ItemVendaResumido> cancelamentos)
    {
      return cancelamentos.OrderBy(c => c.ItemVenda.SequenciaCancelamento).ToList();
    }

    #endregion Métodos

    /// <summary>
    /// Pads only on the left, by half the shortfall, e.g. "ABC" in a 10-character line gets 3
    /// spaces. Text at or over the width comes back unchanged.
    /// </summary>
    private string centralizarTexto(string texto, int numeroCaracteresLinha)
    {
      if (texto.Length < numeroCaracteresLinha)
      {
        return new string(' ', (numeroCaracteresLinha - texto.Length) / 2) + texto;
      }
      return texto;
    }

    /// <summary>
    ///   Evento que fica sendo disparado quando uma linha muda de estado (é acionado o GotFocus), então é chamado o 
    ///   método para colocar o foco novamente na tela de venda.
    ///   O GotKeyboardFocus é usado ao invés do GotFocus porque o GotFocus quando seta o foco na tela de 
    ///   venda acaba não mantendo a propriedade da linha selecionada como TRUE, ficando desmarcada
    /// </summary>
    private void dataGridItensVendidos_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
      // Marking the event handled keeps the grid from taking keyboard focus. The selection is
      // cleared afterwards at Render priority.
      e.Handled = true;
      this.Dispatcher.BeginInvoke(
        System.Windows.Threading.DispatcherPriority.Render,
        new Action(() => acertarFocoTelaVenda()));
    }

    private void dataGridItensVendidos_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      this.Dispatcher.BeginInvoke(
        System.Windows.Threading.DispatcherPriority.Render,
        new Action(() => acertarFocoTelaVenda()));
    }

    private void acertarFocoTelaVenda()
    {
      // Clearing cells after every change means no row stays highlighted in the grid.
      dataGridItensVendidos.UnselectAllCells();
    }

    public void AlterarInformacaoFichaEmEdicao(FichaPreConta fichaPreConta)
    {
      // Only a saved ticket (Id > 0) shows its number. A null or unsaved ticket clears both the
      // ticket line and the note line.
      if (fichaPreConta != null && fichaPreConta.Id > 0)
      {
        textBlockNumeroFicha.Text = "Ficha " + fichaPreConta.Id.ToString();
        textBlockNumeroFicha.Visibility = Visibility.Visible;
        if (!Util.IsNullOrTrimEmpty(Business.PDV.VendaAtual.ObservacaoPreConta))
        {
          // A profile value of 1 labels the note as a table number; any other value labels it as a
          // plain note.
          if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.MostrarNumeroMesaRecuperarFicha)) == 1)
            textObservacao.Text = "Mesa: " + Business.PDV.VendaAtual.ObservacaoPreConta;
          else
            textObservacao.Text = "Obs: " + Business.PDV.VendaAtual.ObservacaoPreConta;
          textObservacao.Visibility = Visibility.Visible;
        }
        else
        {
          textObservacao.Text = string.Empty;
          textObservacao.Visibility = Visibility.Collapsed;
        }
      }
      else
      {
        textBlockNumeroFicha.Text = string.Empty;
        textBlockNumeroFicha.Visibility = Visibility.Collapsed;
        textObservacao.Text = string.Empty;
        textObservacao.Visibility = Visibility.Collapsed;
      }
    }
  }
}
