/*
 * Dialog for moving stock between cobertura and prateleira, with counting of stock in the second
 * operating mode. Before the dialog is shown, the caller sets ModoOperacaoTela,
 * ProdutosLocalEstoqueCoberturaAtual and TelaChamadaDuranteFechamentoCaixa, and Loaded builds the
 * grid from them. OK validates the entries and gathers the launched transfers. It then asks the
 * user to confirm their count and any leftover sale value, and sets DialogResult to true. The
 * results are left in TransferenciasLancadas and ItensSaldoRemanescentePositivo. Cancel closes
 * with false only after a yes/no question.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Venda = Melnorel.RenlaZa.Data.Venda;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Lógica interna para TransferenciaLocalEstoque.xaml
    /// </summary>
    public partial class TransferenciaLocalEstoque : BaseWindow
    {
        #region PROPRIEDADES

        /// <summary>
        /// Transferências informadas e lançadas
        /// </summary>
        public List<EstoqueProdutoLocalResumoTurno> TransferenciasLancadas { get; set; }

        /// <summary>
        /// Itens que ficaram com saldo remanescente positivo
        /// </summary>
        public List<EstoqueProdutoLocalResumoTurno> ItensSaldoRemanescentePositivo { get; set; }

        /// <summary>
        /// Modo de operação da tela
        /// </summary>
        public ModosOperacaoTelaTransferenciaEstoque ModoOperacaoTela { get; set; }

        /// <summary>
        /// Produtos de cobertura e prateleira 
        /// </summary>
        public List<EstoqueProdutoLocal> ProdutosLocalEstoqueCoberturaAtual { get; set; }

        /// <summary>
        /// Indica se a tela foi chamda durante a abertura/fechamento de caixa
        /// </summary>
        public bool TelaChamadaDuranteFechamentoCaixa { get; set; }

        #endregion

        #region CONSTRUTORES

        /// <summary>
        /// Construtor da classe <see cref="TransferenciaLocalEstoque"/>.
        /// </summary>
        public TransferenciaLocalEstoque()
        {
            InitializeComponent();

            telaTransferenciaLocalEstoque.BarraBotoesOKCancelar.EventoOKClick += new BotoesOKCancelar.DelegateEventoOKClick(BarraBotoesOKCancelar_eventoOKClick);
            telaTransferenciaLocalEstoque.BarraBotoesOKCancelar.EventoCancelarClick += new BotoesOKCancelar.DelegateEventoCancelarClick(BarraBotoesOKCancelar_EventoCancelarClick);
        }

        #endregion

        #region MÉTODOS DE EVENTOS

        private void BarraBotoesOKCancelar_EventoCancelarClick()
        {
            if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja realmente cancelar o lançamento das transferências de estoque?", TiposMensagem.Atencao, false))
                return;

            DialogResult = false;
        }

        private void BarraBotoesOKCancelar_eventoOKClick()
        {

            if (!telaTransferenciaLocalEstoque.ValidarTransferenciasInformadas())
                return;

            // Read before the mode check, so both modes work on the same list.
            TransferenciasLancadas = telaTransferenciaLocalEstoque.ObterTransferenciasLancadas();

            if (ModoOperacaoTela == ModosOperacaoTelaTransferenciaEstoque.TransferenciaEntreCoberturaEPrateleiraNaAberturaFechamentoCaixa)
            {
                //Se nenhuma transferência foi confirmada (lançada)
                if (Util.IsNullOrEmpty(TransferenciasLancadas))
                {
                    // With nothing launched during a till closing, a Yes answer closes the dialog
                    // with true and an empty list. Outside a closing, only an alert is shown and
                    // the dialog stays open.
                    if (TelaChamadaDuranteFechamentoCaixa)
                    {
                        if(CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Nenhuma transferência foi informada ou alterada.\r\n\r\nDeseja realmente confirmar essas informações e prosseguir com o fechamento do caixa?", TiposMensagem.Informacao)) 
                            DialogResult = true;
                    }
                    else
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhuma transferência foi informada ou alterada", TiposMensagem.Alerta);

                    return;
                }
            }
            else
            {
                // The counted quantities of all grid items are stored before the remaining
                // balances are checked, so they are kept even when that check stops the
                // confirmation.
                Business.Produto.ArmazenarQuantidadeContadaProdutosEstoqueLocal(telaTransferenciaLocalEstoque.ObterTodosItens());

                if (!telaTransferenciaLocalEstoque.ValidarSaldosRemanescentes())
                    return;

                // This property is assigned only in this branch. In the opening/closing mode it
                // keeps whatever value it already held.
                ItensSaldoRemanescentePositivo = telaTransferenciaLocalEstoque.ObterItensComSaldoRemanescentePositivo();
            }

            if (!Util.IsNullOrEmpty(TransferenciasLancadas))
            {
                //retorna quantidade de itens que não foram informadas transferências (zerada)
                var qtdNaoLancada = TransferenciasLancadas.Count(t => t.QtdTransferidaDigitadaGridRelativa == 0 && t.QtdTransferidaRecuperadaBDRelativa != 0);

                //retorna quantidade de itens que estão efetivamente no grupo para montar a mensagem de confirmação
                var qtdLancada = TransferenciasLancadas.Count - qtdNaoLancada;

                string complementoMsgLancamento = string.Empty;
                bool plural = false;

                // For example, 2 launched and 1 cancelled give "Foram informadas 2 transferências,
                // e foi cancelada 1 transferência".
                if (qtdLancada > 0)
                {
                    plural = qtdLancada > 1;
                    complementoMsgLancamento = string.Format("Fo{1} informada{0} {2} transferência{0}", (plural ? "s" : string.Empty), (plural ? "ram" : "i"), qtdLancada);
                }

                //se houver transferências canceladas
                if (qtdNaoLancada > 0)
                {
                    plural = qtdNaoLancada > 1;
                    // Argument {3} starts a sentence with "F" when no launched part precedes it,
                    // and otherwise joins the two parts with ", e f".
                    complementoMsgLancamento += string.Format("{3}o{1} cancelada{0} {2} transferência{0}", plural ? "s" : string.Empty, plural ? "ram" : "i", qtdNaoLancada, string.IsNullOrWhiteSpace(complementoMsgLancamento) ? "F" : ", e f");
                }

                // The plural of the question follows the full list count, cancelled rows included.
                plural = TransferenciasLancadas.Count > 1;
                if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(complementoMsgLancamento + string.Format(".\r\n\r\nDeseja realmente confirmar essa{0} informaç{1}?", plural ? "s" : string.Empty, plural ? "ões" : "ão"), TiposMensagem.Atencao))
                    return;
            }

            if (!Util.IsNullOrEmpty(ItensSaldoRemanescentePositivo))
            {
                string mensagemValorRemanescente;
                
                // PDA mode always names pré contas. Otherwise the wording depends on whether
                // fichas are registered.
                if(CacheDados.ExecutandoAplicativoPDA)
                    mensagemValorRemanescente = "a geração das pré contas"; 
                else
                {
                    if((Sistema.ExistemFichasCadastradas))
                        mensagemValorRemanescente = "a emissão dos cupons fiscais (ou geração das pré contas)";
                    else
                        mensagemValorRemanescente = "a emissão dos cupons fiscais";
                }
                

                // The total sums CalcularValorTotalItem for each leftover quantity at the cash
                // price, with a missing price counted as 0. It is rounded to 2 decimals and shown
                // in currency format.
                if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(string.Format("ATENÇÃO! A contagem dos produtos gerou um saldo remanescente de {0:c}.\r\n\r\nConfirma {1} nesse valor?", Math.Round(ItensSaldoRemanescentePositivo.Sum(i => Business.Venda.CalcularValorTotalItem(i.QtdSaldoRemanescente, i.Produto.PrecoVendaVista.GetValueOrDefault(), Sistema.VerificarNecessidadeArredondarValorTotalItem(TiposEntidadeItemVenda.ItemVenda))), 2), mensagemValorRemanescente), TiposMensagem.Informacao))
                    return;
            }

            DialogResult = true;
        }

        private void BaseWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The title depends on the mode and has the cobertura description added when one is
            // set.
            if (ModoOperacaoTela == ModosOperacaoTelaTransferenciaEstoque.TransferenciaEntreCoberturaEPrateleiraNaAberturaFechamentoCaixa)
                headerTitulo.Header = "Transferência de Estoque (Cobertura/Prateleira)";
            else
                headerTitulo.Header = "Transferência e Contagem de Estoque (Cobertura/Prateleira)";

            if (Sistema.Cobertura != null && !Util.IsNullOrTrimEmpty(Sistema.Cobertura.Descricao))
                headerTitulo.Header += string.Format(" - {0}", Sistema.Cobertura.Descricao);

            // The grid rows come from this turn's shelf movements for the products the caller
            // supplied.
            List<EstoqueProdutoLocalResumoTurno> itensGrid = Business.Produto.RecuperarMovimentacaoEstoquesPrateleiraNesteTurno(ProdutosLocalEstoqueCoberturaAtual, false);
            telaTransferenciaLocalEstoque.IniciarOperacao(itensGrid, ModoOperacaoTela);
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        private void BaseWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            telaTransferenciaLocalEstoque.TratarTeclaPressionada(e);
        }

        private void BaseWindow_Activated(object sender, EventArgs e)
        {
            // Runs each time the window becomes active, not only once, and restarts editing of the
            // selected row.
            telaTransferenciaLocalEstoque.IniciarEdicaoLinhaSelecionada();
        }
        #endregion
    }
}
