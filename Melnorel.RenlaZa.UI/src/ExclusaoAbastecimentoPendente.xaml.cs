/*
 * Lets the operator pick pending pump fill-ups, either for one nozzle found through the search
 * field or for all nozzles, and delete them after a yes/no confirmation. Picking a nozzle, or
 * clicking the control for all fill-ups, runs SelecionarAbastecimentosPendentes. That method lists
 * the pending fill-ups, lets the operator choose some, and then either deletes them or undoes
 * their reservation. The selected nozzle and the current selection are the only shared state, and
 * the selection is cleared after a deletion. Both buttons close the window with DialogResult
 * false.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Business;
using Bico = Melnorel.RenlaZa.Data.Bico;
using Venda = Melnorel.RenlaZa.Data.Venda;

namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Interação lógica para ExclusaoAbastecimentoPendente.xaml
    /// </summary>

    public partial class ExclusaoAbastecimentoPendente : BaseWindow
    {

        public ExclusaoAbastecimentoPendente()
        {
            bicoSelecionado = null;
            abastecimentosPendentesSelecionados = null;

            InitializeComponent();

            telaExclusaoAbastecimentoPendente.BarraBotoesOkCancelar.EventoCancelarClick += new BotoesOKCancelar.DelegateEventoCancelarClick(BarraBotoesOkCancelar_eventoCancelarClick);
            telaExclusaoAbastecimentoPendente.BarraBotoesOkCancelar.EventoOKClick += new BotoesOKCancelar.DelegateEventoOKClick(BarraBotoesOkCancelar_eventoOKClick);
            telaExclusaoAbastecimentoPendente.TodosAbastecimentosClick += new RoutedEventHandler(telaExclusaoAbastecimentoPendente_TodosAbastecimentosClick);

            telaExclusaoAbastecimentoPendente.CampoPesquisaBico.eventoPesquisaAcionada += new CampoPesquisa.EventoPesquisaAcionada(CampoPesquisaBico_eventoPesquisaAcionada);
            telaExclusaoAbastecimentoPendente.CampoPesquisaBico.eventoObjetoSelecionado += new CampoPesquisa.EventoObjetoSelecionado(CampoPesquisaBico_eventoObjetoSelecionado);
            // The search field resolves a typed code through Bico.RecuperarPorId and shows the
            // nozzle's Id and DescricaoCombustivel properties.
            telaExclusaoAbastecimentoPendente.CampoPesquisaBico.MetodoPesquisa = new CampoPesquisa.DelegateMetodoPesquisa(Business.Bico.RecuperarPorId);
            telaExclusaoAbastecimentoPendente.CampoPesquisaBico.NomePropriedadeCodigo = "Id";
            telaExclusaoAbastecimentoPendente.CampoPesquisaBico.NomePropriedadeDescricao = "DescricaoCombustivel";
            telaExclusaoAbastecimentoPendente.CampoPesquisaBico.MensagemObjetoNaoEncontrado = "Bico não encontrado.";
        }

        private Bico bicoSelecionado;
        /// <summary>
        /// Last selection taken from the listing; set back to null after a deletion.
        /// </summary>
        private List<AbastecimentoPendente> abastecimentosPendentesSelecionados;

        void telaExclusaoAbastecimentoPendente_TodosAbastecimentosClick(object sender, RoutedEventArgs e)
        {
            // Lists pending fill-ups for every nozzle, ignoring bicoSelecionado.
            SelecionarAbastecimentosPendentes(false);
        }

        #region Eventos

        void BarraBotoesOkCancelar_eventoOKClick()
        {
            DialogResult = false;
            this.Close();
        }

        void BarraBotoesOkCancelar_eventoCancelarClick()
        {
            // Reservations are undone only for a selection still held; a deleted selection was
            // already set to null.
            if (abastecimentosPendentesSelecionados != null && abastecimentosPendentesSelecionados.Count > 0)
                Business.Venda.DesfazerReservaAbastecimentoParaVenda(abastecimentosPendentesSelecionados);

            DialogResult = false;
            this.Close();
        }

        void CampoPesquisaBico_eventoObjetoSelecionado(object objetoSelecionado)
        {
            // A null selection is ignored and leaves the current state unchanged.
            if (objetoSelecionado == null)
                return;

            // bicoSelecionado must be set first, because the filtered listing reads its Id.
            bicoSelecionado = (Bico)objetoSelecionado;
            SelecionarAbastecimentosPendentes(true);
        }

        private void SelecionarAbastecimentosPendentes(bool filtrarBicoSelecionado)
        {
            // The nozzle list for this PDV is loaded only when the cache is still empty.
            if (CacheDados.ListaBicosDisponiveisParaVendaNestePDV == null)
                Business.Bico.CarregarListaBicosDisponiveisParaVendaNestePDV();

            List<AbastecimentoPendente> listaAbastecimentoPendente = null;
            ListagemAbastecimento telaListagemAbastecimento = new ListagemAbastecimento();

            if (filtrarBicoSelecionado)
            {
                listaAbastecimentoPendente = Abastecimento.RecuperarListaAbastecimentosPendentes(true, bicoSelecionado.Id, 0, false, false);

                // With nothing pending, the operator is warned and sent back to the nozzle field;
                // the previous selection is left as it was.
                if (listaAbastecimentoPendente.Count == 0)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum abastecimento pendente encontrado para esse bico.", TiposMensagem.Advertencia);
                    telaExclusaoAbastecimentoPendente.CampoPesquisaBico.SetFocus();
                    return;
                }

                abastecimentosPendentesSelecionados = telaListagemAbastecimento.Selecionar(listaAbastecimentoPendente, bicoSelecionado.Id, 0, null, null, TiposSelecaoAbastecimento.Exclusao);
            }
            else
            {
                listaAbastecimentoPendente = Abastecimento.RecuperarListaAbastecimentosPendentes(true);

                if (listaAbastecimentoPendente.Count == 0)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum abastecimento pendente encontrado para esse bico.", TiposMensagem.Advertencia);
                    telaExclusaoAbastecimentoPendente.CampoPesquisaBico.SetFocus();
                    return;
                }

                abastecimentosPendentesSelecionados = telaListagemAbastecimento.Selecionar(listaAbastecimentoPendente, 0, 0, null, null, TiposSelecaoAbastecimento.Exclusao);
            }

            // A non-empty choice goes to confirmation. The total is the sum of ValorTotal in the
            // current culture's currency format, e.g. three fill-ups of 50, 30 and 20 are reported
            // as 3 totalling 100.
            if (abastecimentosPendentesSelecionados.Count > 0)
            {
                double valorTotal = abastecimentosPendentesSelecionados.Sum(a => a.ValorTotal);

                String mensagem = string.Format("Confirma a exclusão de {0} abastecimentos totalizando {1:c} ?", abastecimentosPendentesSelecionados.Count, valorTotal);
                bool exclusaoConfirmada = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagem, TiposMensagem.Pergunta);

                if (exclusaoConfirmada)
                {
                    // excluir os abastecimentos pendentes selecionados
                    Abastecimento.ExcluirListaAbastecimentosPendentes(abastecimentosPendentesSelecionados);
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Abastecimentos excluídos com sucesso !");
                    // Cleared so that Cancel does not try to undo reservations for fill-ups
                    // already deleted.
                    abastecimentosPendentesSelecionados = null;
                }
                else
                {
                    // desfazer a reserva dos abastecimentos pendentes selecionados
                    Business.Venda.DesfazerReservaAbastecimentoParaVenda(abastecimentosPendentesSelecionados);
                }
            }
            else
            {
                // An empty choice resets the nozzle and the search field, so the next search
                // starts from scratch.
                bicoSelecionado = null;
                telaExclusaoAbastecimentoPendente.CampoPesquisaBico.ObjetoSelecionado = null;
            }
        }
        
        #endregion

        void CampoPesquisaBico_eventoPesquisaAcionada(PesquisaEventArgs pesquisaEventArgs)
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Pesquisando bicos");            
            // Only nozzles not flagged BicoFora are offered in the search.
            List<Bico> listaBicos = Business.Bico.RecuperarTodos(true).Where(b => !b.BicoFora).ToList();

            List<ColunaResultadoPesquisa> colunas = new List<ColunaResultadoPesquisa>();
            colunas.Clear();
            colunas.Add(new ColunaResultadoPesquisa("BicoFormatado", "Bico", 50, TiposCampoPesquisa.Texto));
            colunas.Add(new ColunaResultadoPesquisa("DescricaoCombustivel", "Combustível", 250, TiposCampoPesquisa.Texto));

            Pesquisa pesquisaBico = new Pesquisa("Bicos", colunas, listaBicos);
            // The search opens with an empty filter; a pick is passed back through the event args,
            // and otherwise they are left untouched.
            bool encontrouRegistro = pesquisaBico.Executar(String.Empty);

            if (encontrouRegistro)
            {
                pesquisaEventArgs.ObjetoSelecionado = (object)pesquisaBico.ItemSelecionado;
            }
        }

        private void BaseWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Focus starts in the nozzle field so the operator can type a code at once.
            telaExclusaoAbastecimentoPendente.CampoPesquisaBico.SetFocus();
        }

        private void BaseWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
        }

    }
}
