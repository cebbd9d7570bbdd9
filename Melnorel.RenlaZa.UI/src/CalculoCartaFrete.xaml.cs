/*
 * Hosts the freight-letter calculation screen as a modal dialog and supplies its customer lookup.
 * The constructor wires the screen's customer search field: entering a code resolves through
 * Business.Cliente.RecuperarPorCodigo, while an open search lists customers in a grid and hands
 * the chosen one back through PesquisaEventArgs. Once the field reports a selection, the customer
 * is passed to the screen as ClienteSelecionado. OK and Cancel on the screen map straight to
 * DialogResult, and every key press is forwarded to the screen, except Escape while a combo box
 * drop-down is open.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Lógica interna para CalculoCartaFrete.xaml
    /// </summary>
    public partial class CalculoCartaFrete : BaseWindow
    {
        #region Construtor
        public CalculoCartaFrete()
        {
            InitializeComponent();

            // Eventos de pesquisa da tela

            // Cliente
            telaCalculoCartaFrete.CampoPesquisaCliente.eventoPesquisaAcionada += CampoPesquisaCliente_eventoPesquisaAcionada;
            telaCalculoCartaFrete.CampoPesquisaCliente.eventoObjetoSelecionado += CampoPesquisaCliente_eventoObjetoSelecionado;
            // Direct lookup by code; the property names set below must exist on the returned
            // customer, the same Codigo and Nome that form the first two grid columns.
            telaCalculoCartaFrete.CampoPesquisaCliente.MetodoPesquisa = new CampoPesquisa.DelegateMetodoPesquisa(Melnorel.RenlaZa.Business.Cliente.RecuperarPorCodigo);
            telaCalculoCartaFrete.CampoPesquisaCliente.NomePropriedadeCodigo = "Codigo";
            telaCalculoCartaFrete.CampoPesquisaCliente.NomePropriedadeDescricao = "Nome";
            telaCalculoCartaFrete.CampoPesquisaCliente.MensagemObjetoNaoEncontrado = "Cliente não encontrado.";

            // Eventos da tela para finalização com OK ou Cancelar
            telaCalculoCartaFrete.OkClick += telaCalculoCartaFrete_OkClick;
            telaCalculoCartaFrete.CancelarClick += telaCalculoCartaFrete_CancelarClick;
        }
        #endregion

        #region Métodos auxiliares da tela

        /// <summary>
        /// Evento responsável por cancelar operação e fechar a janela
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void telaCalculoCartaFrete_CancelarClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog, and the caller reads
            // false as cancelled and true as confirmed.
            DialogResult = false;
        }

        /// <summary>
        /// Evento responsável por confirmar operação e fechar a janela
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void telaCalculoCartaFrete_OkClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
        #endregion

        #region Pesquisas

        /// <summary>
        /// Evento responsável pela pesquisa de clientes passando lista de colunas e tamanhos
        /// </summary>
        /// <param name="pesquisaEventArgs"></param>
        void CampoPesquisaCliente_eventoPesquisaAcionada(PesquisaEventArgs pesquisaEventArgs)
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Pesquisando clientes");

            bool enviado;
            string termoUtilizadoPesq;
            // Loads every customer matching the cached search parameter ids; enviado and the term
            // actually used come back as out values.
            var listaPesquisa = Business.Cliente.RecuperarTodos(CacheDados.IDsParametrosClientePesquisa, true, out enviado, out termoUtilizadoPesq);

            // When enviado is true the handler leaves with no message and no selection, so
            // ObjetoSelecionado stays unset.
            if (enviado)
                return;

            // A null or empty list ends the search with a notice and no selection.
            if (Util.IsNullOrEmpty(listaPesquisa))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Cliente não encontrado");
                return;
            }
            else
            {
                var listaColunasGrid = new List<ColunaGridSelecao>();
                listaColunasGrid.Clear();

                // Each column names a property path on the row object, a header, a width, a field
                // type and a decimal count; nested paths such as EnderecoPrincipal.Cidade.UF read
                // through the customer's main address, and the limit column is monetary with 2
                // decimals.
                listaColunasGrid.Add(new ColunaGridSelecao("Codigo", "Código", 50, TiposCampoPesquisa.Inteiro, 0));
                listaColunasGrid.Add(new ColunaGridSelecao("Nome", "Nome", 250, TiposCampoPesquisa.Texto, 0));
                listaColunasGrid.Add(new ColunaGridSelecao("EnderecoPrincipal.Cidade.Nome", "Cidade", 150, TiposCampoPesquisa.Texto, 0));
                listaColunasGrid.Add(new ColunaGridSelecao("EnderecoPrincipal.Cidade.UF", "UF", 23, TiposCampoPesquisa.Texto, 0));
                listaColunasGrid.Add(new ColunaGridSelecao("Prazo.Descricao", "Prazo", 150, TiposCampoPesquisa.Texto, 0));
                listaColunasGrid.Add(new ColunaGridSelecao("ValorMenorLimiteCredito", "Limite", 70, TiposCampoPesquisa.Monetario, 2));

                // The grid caption names the term only when one was used, e.g. term "silva" gives
                // "Clientes encontrados (pesquisa pelo termo 'silva')"; a blank term leaves it
                // empty.
                string mensagem = Util.IsNullOrTrimEmpty(termoUtilizadoPesq) ? string.Empty : "Clientes encontrados (pesquisa pelo termo '" + termoUtilizadoPesq + "')";
                // Only an Ok result carries the picked row in Conteudo; any other result leaves
                // the selection unset.
                RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.ApresentarGridPesquisa("Clientes", listaColunasGrid, listaPesquisa, mensagem, 1, false, null, true, "dataGridRowStyleClientes");

                if (retorno.Resultado == TiposRetornoComunicacaoUsuario.OK)
                {
                    // The grid row is used only for its Id; the customer is loaded again through
                    // RecuperarPorId with true and passed through UnproxyTree as a Data.Cliente
                    // before being handed to the search field.
                    var cliente = Business.Cliente.RecuperarPorId((retorno.Conteudo as Data.Pessoa).Id, true);

                    //ajustes objetos
                    cliente = Business.DAO.UnproxyTree<Data.Cliente>(cliente);

                    // CampoPesquisaCliente_eventoObjetoSelecionado casts the selected object to
                    // Data.Cliente, which this value satisfies.
                    pesquisaEventArgs.ObjetoSelecionado = cliente;
                }
            }
        }

        /// <summary>
        /// Evento acionado quando o cliente for selecionado
        /// </summary>
        /// <param name="objetoSelecionado"></param>
        void CampoPesquisaCliente_eventoObjetoSelecionado(object objetoSelecionado)
        {
            // The cast requires a Data.Cliente; any other selected type throws here.
            telaCalculoCartaFrete.ClienteSelecionado = (Data.Cliente)objetoSelecionado;
        }
        #endregion

        #region Comandos de teclado

        /// <summary>
        /// Evento responsável pela captura do pressionamento de teclas assim que o usuário pressiona uma tecla
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BaseWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            //tratar cancelar na tela, mas só se não tiver nenhuma combobox aberta!
            if (e.Key == Key.Escape && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                // Escape is kept from the screen only while the focused combo box, or the combo
                // box owning a focused item, has its drop-down open, so closing the list does not
                // also trigger the screen's Escape handling.
                if (e.KeyboardDevice.FocusedElement is ComboBox cbx)
                {
                    if (cbx != null && cbx.IsDropDownOpen)
                        return;
                }
                else if (e.KeyboardDevice.FocusedElement is ComboBoxItem cbxi)
                {
                    if (ItemsControl.ItemsControlFromItemContainer(cbxi) is ComboBox cbxip)
                    {
                        if (cbxip != null && cbxip.IsDropDownOpen)
                            return;
                    }
                }
            }
            // All other keys, and Escape in every other case including with modifiers, reach
            // TratarTeclaAtalho.
            telaCalculoCartaFrete.TratarTeclaAtalho(e);
        }
        #endregion
    }
}
