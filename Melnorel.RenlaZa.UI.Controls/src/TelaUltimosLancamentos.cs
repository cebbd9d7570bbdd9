/*
 * Part of a WPF user control that lists recent sales entries and shows details for the selected
 * one. The helper methods build the status text and colour of the sale's fiscal document (NFS-e,
 * NFC-e or NF-e) and choose which payment-grid columns appear. Both status methods write their
 * result into textBlockDadosDocumentoFiscal. The key handler sends shortcuts to
 * atualizarDadosLancamentoTela, buttonSair_Click, buttonSelecionar_Click and buttonOpcoes_Click.
 * The select button stores LancamentoSelecionado before leaving through the same exit path, and
 * indicePrimeiraColunaVisivelGridPrincipal is cached across key presses.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.UI;
using Venda = Melnorel.RenlaZa.Data.Venda;

namespace Melnorel.RenlaZa.UI
{
  public partial class TelaUltimosLancamentos : UserControl
  {
    #region Funções auxiliares

    /// <summary>
    /// Builds a multi-line NFS-e status and shows it. It starts with the RPS number and optional
    /// series, then adds either the NFS-e number (once generated) or a processing-state
    /// description, then any cancellation state. The text is black unless a contingency warning or
    /// a rejection turns it red.
    /// </summary>
    private void mostrarTextoSituacaoNFSeVenda(Venda venda)
    {
      var nfse = venda.DocumentoFiscal as Melnorel.RenlaZa.Data.NFSe;

      // Example: RPS 15 with series "A" gives "RPS 15 - Série A"; a blank or whitespace-only
      // series gives just "RPS 15".
      var textoSituacao = string.Format(
        "RPS {0}{1}",
        nfse.NumeroRPS,
        nfse.Serie.IsNullOrTrimEmpty()
          ? string.Empty
          : " - Série " + nfse.Serie);

      // Default colour. Later branches only ever switch it to red and never back, so any single
      // red cause is enough.
      Brush corTexto = System.Windows.Media.Brushes.Black;

      if (nfse.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.NFSeGerada)
        textoSituacao += string.Format("\r\nNFS-e {0}", nfse.NumeroNFSe);
      else
      {
        // Every branch below assigns this before it is appended.
        string textoSituacaoRPS;
        if (nfse.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.AguardandoTransmissao)
        {
          textoSituacaoRPS = "Off-line (aguardando envio para a prefeitura)";

          // The alert is appended only when non-blank, and it is the message, not the offline
          // state, that turns the text red.
          string mensagemAssociacaoContingencia = Melnorel.RenlaZa.Business.NFSe.ObterMensagemAlertaContingencia(nfse);
          if (!mensagemAssociacaoContingencia.IsNullOrTrimEmpty())
          {
            textoSituacaoRPS += "\r\n" + mensagemAssociacaoContingencia;
            corTexto = System.Windows.Media.Brushes.Red;
          }

        }
        else if (nfse.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.AguardandoRetornoNFSe)
        {
          textoSituacaoRPS = "Conversão para NFS-e pendente (aguardando autorização da prefeitura)";

          string mensagemAssociacaoContingencia = Melnorel.RenlaZa.Business.NFSe.ObterMensagemAlertaContingencia(nfse);
          if (!mensagemAssociacaoContingencia.IsNullOrTrimEmpty())
          {
            textoSituacaoRPS += "\r\n" + mensagemAssociacaoContingencia;
            corTexto = System.Windows.Media.Brushes.Red;
          }
        }
        else
        {
          // Any processing state other than generated, awaiting transmission or awaiting return
          // falls here and is shown as a rejection.
          textoSituacaoRPS = string.Format("REJEITADO pela prefeitura!\r\nMotivo: {0}", nfse.DescricaoMotivoRejeicao);
          // The resend hint is shown only while the sale is still open.
          if (venda.Situacao == SituacoesVenda.Aberta)
            textoSituacaoRPS += "\r\n\r\nPara regularizar a situação do documento, resolva o problema que causou a rejeição e reenvie-o para nova autorização através do botão 'Opções'.";

          corTexto = System.Windows.Media.Brushes.Red;
        }

        textoSituacao += string.Format("\r\n{0}", textoSituacaoRPS);
      }

      // Cancellation is checked independently of processing, so a rejected RPS can also get a
      // cancellation line. " - CANCELADO" is glued to the last line without a line break.
      if (nfse.SituacaoCancelamentoNFSe == SituacoesCancelamentoNFSe.Cancelada)
        textoSituacao += " - CANCELADO";
      else if (nfse.SituacaoCancelamentoNFSe == SituacoesCancelamentoNFSe.AguardandoTransmissaoCancelamento)
      {
        textoSituacao += "\r\nCancelamento off-line - aguardando envio para a prefeitura";

        string mensagemAssociacaoContingencia = Melnorel.RenlaZa.Business.NFSe.ObterMensagemAlertaContingencia(nfse);
        if (!mensagemAssociacaoContingencia.IsNullOrTrimEmpty())
        {
          textoSituacao += "\r\n" + mensagemAssociacaoContingencia;
          corTexto = System.Windows.Media.Brushes.Red;
        }
      }
      else if (nfse.SituacaoCancelamentoNFSe == SituacoesCancelamentoNFSe.AguardandoRetornoCancelamento)
      {
        textoSituacao += "\r\nCancelamento pendente - aguardando autorização da prefeitura";

        string mensagemAssociacaoContingencia = Melnorel.RenlaZa.Business.NFSe.ObterMensagemAlertaContingencia(nfse);
        if (!mensagemAssociacaoContingencia.IsNullOrTrimEmpty())
        {
          textoSituacao += "\r\n" + mensagemAssociacaoContingencia;
          corTexto = System.Windows.Media.Brushes.Red;
        }
      }
      else if (nfse.SituacaoCancelamentoNFSe == SituacoesCancelamentoNFSe.CancelamentoRejeitado)
      {
        // Uses the same DescricaoMotivoRejeicao field that the processing-rejection text shows.
        textoSituacao += string.Format("\r\nCANCELAMENTO REJEITADO pela prefeitura!\r\nMotivo: {0}", nfse.DescricaoMotivoRejeicao);

        corTexto = System.Windows.Media.Brushes.Red;
      }

      // The block is made visible on every call; this method never hides it.
      this.textBlockDadosDocumentoFiscal.Text = textoSituacao;
      this.textBlockDadosDocumentoFiscal.Foreground = corTexto;
      this.textBlockDadosDocumentoFiscal.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// NFC-e counterpart of the NFS-e method. The contingency message is collected in one variable
    /// and appended once at the very end, so it appears after any cancellation text and only once,
    /// even if both generation and cancellation are in contingency.
    /// </summary>
    private void mostrarTextoSituacaoNFCeVenda(Venda venda)
    {
      var nfce = venda.DocumentoFiscal as Melnorel.RenlaZa.Data.NFCe;

      var textoSituacao = string.Format(
        "NFC-e {0}{1}",
        nfce.Numero,
        (nfce.Serie.IsNullOrTrimEmpty())
          ? string.Empty
          : " - Série " + nfce.Serie);

      // Stays null unless the pending-send or pending-return branch, or an offline cancellation,
      // fetches a message.
      string mensagemAssociacaoContingencia = null;

      Brush corTexto = System.Windows.Media.Brushes.Black;

      if (nfce.SituacaoAutorizacaoGeracao == SituacoesAutorizacaoGeracaoNFCe.Autorizada)
      {
        // When both generation and cancellation are authorized, " - Autorizada" is skipped, so the
        // text reads "NFC-e 10 - CANCELADA" rather than showing both words.
        if (nfce.SituacaoAutorizacaoCancelamento != SituacoesAutorizacaoCancelamentoNFCe.Autorizado)
          textoSituacao += string.Format(" - Autorizada");
      }
      else
      {
        string textoSituacaoNFCe;

        // Both contingency transmission modes are reported the same way, as offline.
        if (nfce.SituacaoEnvioGeracao == SituacoesEnvioGeracaoNFCe.AguardandoTransmissaoContingencia ||
          nfce.SituacaoEnvioGeracao == SituacoesEnvioGeracaoNFCe.AguardandoTransmissaoContingenciaSCAN)
        {
          textoSituacaoNFCe = " - Off-line (aguardando envio)";
          mensagemAssociacaoContingencia = Melnorel.RenlaZa.Business.NFCe.ObterMensagemAlertaContingencia(nfce);
        }
        else if (nfce.ResultadoTratamentoNumero == ResultadosTratamentoNumeroNFCe.NaoTratado &&
          (nfce.SituacaoEnvioGeracao == SituacoesEnvioGeracaoNFCe.AguardandoRetornoOnLine ||
            nfce.SituacaoEnvioGeracao == SituacoesEnvioGeracaoNFCe.AguardandoRetornoContingencia ||
            nfce.SituacaoEnvioGeracao == SituacoesEnvioGeracaoNFCe.AguardandoRetornoContingenciaSCAN))
        {
          // Reached only while the number is still NaoTratado and a return is awaited in any of
          // the three modes. An awaiting state whose number was already handled drops to the
          // rejection branch.
          textoSituacaoNFCe = " - Aguardando autorização";
          mensagemAssociacaoContingencia = Melnorel.RenlaZa.Business.NFCe.ObterMensagemAlertaContingencia(nfce);
        }
        else
        {
          // "Número inutilizado" is shown whenever that result is set; "O número será inutilizado"
          // appears only when the sale itself is cancelled.
          string textoTratamentoNo = string.Empty;
          if (nfce.ResultadoTratamentoNumero == ResultadosTratamentoNumeroNFCe.NumeroInutilizado)
            textoTratamentoNo = " - Número inutilizado";
          else if (venda.Situacao == SituacoesVenda.Cancelada && nfce.ResultadoTratamentoNumero == ResultadosTratamentoNumeroNFCe.NumeroSeraInutilizado)
            textoTratamentoNo = " - O número será inutilizado";

          // Example: an inutilized number with reason "X" gives " - REJEITADA! - Número
          // inutilizado" followed by "Motivo: X" on the next line.
          textoSituacaoNFCe = string.Format(
            " - REJEITADA!{0}\r\nMotivo: {1}",
            textoTratamentoNo,
            nfce.DescricaoMotivoRejeicao);

          if (venda.Situacao == SituacoesVenda.Aberta)
          {
            // The hint wording depends on CacheDados.EmitirNFCePeloMIDe: resend when it is set,
            // substitute otherwise.
            if (CacheDados.EmitirNFCePeloMIDe)
              textoSituacaoNFCe += "\r\n\r\nPara regularizar a situação do documento, resolva o problema que causou a rejeição e reenvie-o através do botão 'Opções'.";
            else
              textoSituacaoNFCe += "\r\n\r\nPara regularizar a situação do documento, resolva o problema que causou a rejeição e substitua-o através do botão 'Opções'.";
          }

          corTexto = System.Windows.Media.Brushes.Red;
        }

        textoSituacao += textoSituacaoNFCe;
      }

      // Once the cancellation is authorized, the cancellation send state is not examined.
      if (nfce.SituacaoAutorizacaoCancelamento == SituacoesAutorizacaoCancelamentoNFCe.Autorizado)
      {
        textoSituacao += " - CANCELADA";
      }
      else
      {
        if (nfce.SituacaoEnvioCancelamento == SituacoesEnvioCancelamentoNFCe.AguardandoTransmissaoContingencia)
        {
          textoSituacao += "\r\nCancelamento off-line (aguardando envio)";
          // The alert is fetched here only if the generation branch did not already get one, which
          // avoids a duplicate.
          if (mensagemAssociacaoContingencia.IsNullOrTrimEmpty())
            mensagemAssociacaoContingencia = Melnorel.RenlaZa.Business.NFCe.ObterMensagemAlertaContingencia(nfce);
        }
        else if (nfce.SituacaoEnvioCancelamento == SituacoesEnvioCancelamentoNFCe.AguardandoRetorno)
        {
          textoSituacao += "\r\nCancelamento aguardando autorização";
        }
        else if (nfce.SituacaoEnvioCancelamento == SituacoesEnvioCancelamentoNFCe.IgnoradoSefaz)
        {
          textoSituacao += "\r\nCancelamento ignorado(Não processado pela sefaz)";
        }
        else if (nfce.SituacaoAutorizacaoCancelamento == SituacoesAutorizacaoCancelamentoNFCe.Rejeitado)
        {
          // A rejected cancellation is reported only for closed sales; for other sales nothing is
          // added and the colour stays as it was.
          if (venda.Situacao == SituacoesVenda.Fechada)
          {
            textoSituacao += string.Format("\r\nCANCELAMENTO REJEITADO!\r\nMotivo: {0}", nfce.DescricaoMotivoRejeicao);
            corTexto = System.Windows.Media.Brushes.Red;
          }
        }
      }

      // A contingency message from either generation or cancellation forces red.
      if (!mensagemAssociacaoContingencia.IsNullOrTrimEmpty())
      {
        textoSituacao += "\r\n" + mensagemAssociacaoContingencia;
        corTexto = System.Windows.Media.Brushes.Red;
      }

      this.textBlockDadosDocumentoFiscal.Text = textoSituacao;
      this.textBlockDadosDocumentoFiscal.Foreground = corTexto;
      this.textBlockDadosDocumentoFiscal.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Scans every payment of the selected entry to set the visibility flags, then matches each
    /// grid column by a substring of its upper-cased header.
    /// </summary>
    private void acertarColunasGridPagamentos(LancamentoGenerico lancamentoSelecionado)
    {
      //Esconde as colunas necessárias
      var mostrarColunasCartao = false;
      var mostrarColunasSituacaoTransacaoTEF = false;
      Boolean mostrarColunaCodigoAutorizacao = false;
      Boolean mostrarColunaNSU = false;

      // Only payments that have both card detail and a card count, and a single such payment is
      // enough to show the card columns.
      foreach (var pagamento in lancamentoSelecionado.Pagamentos)
      {
        if (pagamento.DetalhePgtoCartao != null &&
            pagamento.DetalhePgtoCartao.Cartao != null)
        {
          mostrarColunasCartao = true;

          if (pagamento.DetalhePgtoCartao.TransacaoTEFDesfeita)
            mostrarColunasSituacaoTransacaoTEF = true;

          // The flag check only skips re-reading once the flag is set; nothing resets the flag to
          // false.
          if (!mostrarColunaCodigoAutorizacao && !pagamento.DetalhePgtoCartao.CodigoAutorizacao.IsNullOrTrimEmpty())
            mostrarColunaCodigoAutorizacao = true;

          if (!pagamento.DetalhePgtoCartao.NSUHost.IsNullOrTrimEmpty())
            mostrarColunaNSU = true;

        }
      }

      foreach (DataGridColumn column in this.dataGridPagamentosLancamento.Columns)
      {
        // The first match wins, so a header containing both "CART" and "SITUA" is treated as a
        // card column. The change (troco) column is shown only when TrocaFormasPgto is null.
        // Columns that match no keyword keep their current visibility.
        string header = (column.Header as string).ToUpper();
        if (header.Contains("CART"))
          column.Visibility = mostrarColunasCartao ? Visibility.Visible : Visibility.Collapsed;
        else if (header.Contains("SITUA"))
          column.Visibility = mostrarColunasSituacaoTransacaoTEF ? Visibility.Visible : Visibility.Collapsed;
        else if (header.Contains("TROCO"))
          column.Visibility = (lancamentoSelecionado.TrocaFormasPgto == null) ? Visibility.Visible : Visibility.Collapsed;
        else if (header.Contains("AUTORIZA"))
          column.Visibility = mostrarColunaCodigoAutorizacao ? Visibility.Visible : Visibility.Collapsed;
        else if (header.Contains("NSU"))
          column.Visibility = mostrarColunaNSU ? Visibility.Visible : Visibility.Collapsed;
      }

    }

    /// <summary>
    /// Returns an empty string when there is no note or it has Id 0. Otherwise the number is padded
    /// to six digits, e.g. NumeroNf "123" with series 1 gives "NF-e: 000123 - Série 1".
    /// </summary>
    private string definirTextoSituacaoNFVenda(NFModelo1 nf)
    {
      //Caso não exista nota fisical associada à venda, retorna o campo em branco
      if (nf == null || nf.Id == 0)
        return string.Empty;

      //Caso exista nota fiscal, atualiza o campo NF-e
      string textoBlock = string.Format("NF-e: {0} - Série {1}",
                                                 Util.ToInt32(nf.NumeroNf).ToString("000000"),
                                                 nf.NumeroSerie);
      // Cancelled and Excluded are checked before StatusPFWin, so they take precedence.
      // "Autorizada" is added without parentheses, and any other status adds nothing.
      if (nf.Situacao == SituacoesNotaFiscal.Cancelada)
        textoBlock += " (Cancelada)";
      else if (nf.Situacao == SituacoesNotaFiscal.Excluida)
        textoBlock += " (Excluída)";
      else if (nf.StatusPFWin == StatusNfPfWin.Recusada)
        textoBlock += " (Recusada)";
      else if (nf.StatusPFWin == StatusNfPfWin.Autorizada)
        textoBlock += " Autorizada";
      else if (nf.StatusPFWin == StatusNfPfWin.Pendente)
        textoBlock += " (Pendente)";

      return textoBlock;
    }

    #endregion

    #region Delegates

    /// <summary>
    /// Every shortcut requires no modifier keys except Ctrl+Enter. Enter loads the details, Esc
    /// exits, and F4 selects only when that button is enabled and visible. Home and End jump to the
    /// first or last row. Any other key focuses the selected row's first visible cell.
    /// </summary>
    public void TratarTeclaPressionada(KeyEventArgs e)
    {

      if ((e.Key == Key.Enter || e.Key == Key.Return) && e.KeyboardDevice.Modifiers == ModifierKeys.None)
      {
        e.Handled = true;

        this.atualizarDadosLancamentoTela(false);
      }
      else if (e.Key == Key.Escape && e.KeyboardDevice.Modifiers == ModifierKeys.None)
      {
        e.Handled = true;

        // Passes null event args, so Esc leaves through the same handler as the exit button.
        this.buttonSair_Click(this, null);
      }
      else if (e.Key == Key.F4 && e.KeyboardDevice.Modifiers == ModifierKeys.None &&
        this.buttonSelecionar.IsEnabled && this.buttonSelecionar.Visibility == Visibility.Visible)
      {
        e.Handled = true;

        this.buttonSelecionar_Click(this, null);
      }
      else if (e.Key == Key.Home && e.KeyboardDevice.Modifiers == ModifierKeys.None)
      {
        // With an empty grid, Home and End are not marked handled and keep their default
        // behaviour.
        if (this.dataGridUltimosLancamentos.Items.Count > 0)
        {
          this.dataGridUltimosLancamentos.SelectedIndex = 0;
          this.dataGridUltimosLancamentos.ScrollIntoView(this.dataGridUltimosLancamentos.SelectedItem);

          e.Handled = true;
        }
      }

      else if (e.Key == Key.End && e.KeyboardDevice.Modifiers == ModifierKeys.None)
      {
        if (this.dataGridUltimosLancamentos.Items.Count > 0)
        {
          this.dataGridUltimosLancamentos.SelectedIndex = this.dataGridUltimosLancamentos.Items.Count - 1;
          this.dataGridUltimosLancamentos.ScrollIntoView(this.dataGridUltimosLancamentos.SelectedItem);

          e.Handled = true;
        }
      }

      else
      {
        // With no selection the last row is used; for example, 5 items and no selection gives
        // index 4.
        var indiceSelecionadoGrid = this.dataGridUltimosLancamentos.SelectedIndex;
        if (indiceSelecionadoGrid < 0 && this.dataGridUltimosLancamentos.Items.Count > 0)
          indiceSelecionadoGrid = this.dataGridUltimosLancamentos.Items.Count - 1;

        if (indiceSelecionadoGrid > -1)
        {
          // A negative value means not yet known. The index is computed once, from the
          // DisplayIndex of the first visible column in collection order, and later visibility
          // changes do not recompute it.
          if (indicePrimeiraColunaVisivelGridPrincipal < 0)
          {
            foreach (DataGridColumn column in this.dataGridUltimosLancamentos.Columns)
            {
              if (column.Visibility == Visibility.Visible)
              {
                indicePrimeiraColunaVisivelGridPrincipal = column.DisplayIndex;
                break;
              }
            }
          }

          this.dataGridUltimosLancamentos.SelectedItem = this.dataGridUltimosLancamentos.Items[indiceSelecionadoGrid];

          // Focus is moved only when the cell is not already focused.
          var cell = UIFunctions.GetCell(this.dataGridUltimosLancamentos, indiceSelecionadoGrid, indicePrimeiraColunaVisivelGridPrincipal);
          if (cell != null && !cell.IsFocused)
            cell.Focus();
        }

        // Ctrl+Enter ends up here because the first branch requires no modifiers. Options opens
        // after focus has moved to the row; other keys are not marked handled and continue
        // normally.
        if (this.buttonOpcoes.Visibility == Visibility.Visible &&
          this.buttonOpcoes.IsEnabled &&
          e.Key == Key.Enter &&
          e.KeyboardDevice.Modifiers == ModifierKeys.Control)
        {
          this.buttonOpcoes_Click(this, null);
          e.Handled = true;
        }

      }
    }

    /// <summary>
    /// Keeps the caption labels readable: black while the button is disabled, white while enabled.
    /// Changes that arrive before the control has loaded are ignored.
    /// </summary>
    private void buttonOpcoes_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      if (!this.IsLoaded)
        return;

      if (!(bool)e.NewValue)
      {
        labelCaptionBotaoOpcoes.Foreground = Brushes.Black;
        labelCaptionBotaoOpcoesAtalho.Foreground = Brushes.Black;
      }
      else
      {
        labelCaptionBotaoOpcoes.Foreground = Brushes.White;
        labelCaptionBotaoOpcoesAtalho.Foreground = Brushes.White;
      }

    }

    /// <summary>
    /// A double-click does the same as pressing Enter.
    /// </summary>
    private void dataGridUltimosLancamentos_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      this.atualizarDadosLancamentoTela(false);
    }

    #endregion

    #region Funções públicas

    public void AlterarTituloDetalhesLancamento(string titulo)
    {
      this.groupBoxDetalhesLancamentos.Header = titulo;
    }

    #endregion

    #region Botões

    /// <summary>
    /// Only entries with a FichaPreConta are accepted; otherwise a message is shown and the screen
    /// stays open.
    /// </summary>
    private void buttonSelecionar_Click(object sender, RoutedEventArgs e)
    {
      var lancamentoSelecionado = this.dataGridUltimosLancamentos.SelectedItem as LancamentoGenerico;

      if (lancamentoSelecionado == null || lancamentoSelecionado.FichaPreConta == null)
      {
        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Selecione uma pré conta");
        return;
      }

      // The property is set before exiting, so whoever reacts to the exit can read the chosen
      // entry.
      this.LancamentoSelecionado = lancamentoSelecionado;

      this.buttonSair_Click(this, null);
    }

    #endregion
  }
}
