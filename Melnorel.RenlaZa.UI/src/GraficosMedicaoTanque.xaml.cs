/*
 * Shows tank stock for one of three sources chosen in the constructor: a live physical reading,
 * book stock built from stored stock rows, or an earlier reading passed in by the caller.
 * ApresentarConsultaMedicoesTanques drives the flow. It gets the reading, asks the user how to
 * show it, and then either prints it or builds charts into the inner screen's wrap panel, sets the
 * title, saves fresh readings and opens the window modally. The list of measurable tanks is loaded
 * once and cached in a field. Both building a book-stock reading and resolving items whose tank
 * data is incomplete use that cached list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Reports;
using System.Windows.Threading;

namespace Melnorel.RenlaZa.UI
{
    public partial class GraficosMedicaoTanque : BaseWindow
    {
        #region Atributos

        /// <summary>
        /// Chosen mode: it decides where the reading comes from, whether printing is offered, which
        /// title is shown and whether the reading is saved.
        /// </summary>
        private Data.Enum.TiposMedicaoTanque tipoMedicaoTanque;
        /// <summary>
        /// True for per-tank charts (menu option 1) and false for per-fuel summaries (option 2). It
        /// is set before the charts are built and reused when resizing.
        /// </summary>
        private bool visualizacaoGraficosTanques = false;
        /// <summary>
        /// Loaded on first need, then shared by fazerConsultaMedicao and obterTanqueVinculado so
        /// the tanks are read only once per window.
        /// </summary>
        private List<Tanque> tanquesPassiveisMedicao = null;

        #endregion

        #region Construtores

        public GraficosMedicaoTanque(Data.Enum.TiposMedicaoTanque tipoMedicaoTanque)
        {
            InitializeComponent();

            this.tipoMedicaoTanque = tipoMedicaoTanque;
            // The inner screen owns the close button, so its click is routed here to close this
            // window.
            this.telaGraficosMedicaoTanque.ButtonFechar.Click += new RoutedEventHandler(ButtonFechar_Click);
            this.Topmost = true;
            this.ShowActivated = true;
        }

        #endregion

        #region Métodos Públicos

        /// <summary>
        /// Returns false when there is no reading, no items, the menu is cancelled or no chart can
        /// be built. Returns true after printing, or after the modal window has been closed.
        /// </summary>
        public bool ApresentarConsultaMedicoesTanques(ConsultaMedicaoFisica consultaMedicaoAnterior)
        {
            ConsultaMedicaoFisica consultaMedicao = null;
            // An earlier reading is taken as given; the other modes build a fresh one, which may
            // be null.
            if (tipoMedicaoTanque == Data.Enum.TiposMedicaoTanque.ConsultaMedicaoAnterior)
                consultaMedicao = consultaMedicaoAnterior;
            else
                consultaMedicao = fazerConsultaMedicao();
            if (consultaMedicao == null || consultaMedicao.Itens.IsNullOrEmpty())
                return false;

            // Book stock goes through this business step, and the returned object replaces the
            // reading for everything that follows.
            if (tipoMedicaoTanque == Data.Enum.TiposMedicaoTanque.EscrituraIndividual)
                consultaMedicao = Business.Abastecimento.TratarSubtracaoAbastecimentosPendentesEstoqueEscritural(consultaMedicao);

            int? formaApresentacaoTelaEstoqueTanques = selecionarFormaApresentacaoEstoqueTanques();
            if (formaApresentacaoTelaEstoqueTanques == null)
                return false;

            // Option 3 is only added to the menu for an earlier reading, so only that mode can
            // print. Printing returns without opening the window.
            if (formaApresentacaoTelaEstoqueTanques == 3)
            {
                // imprimir a própria consulta de medição física de tanques
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório de consulta de medição física");
                Business.Abastecimento.ImprimirRelatorioGerencialConsultaMedicaoTanques(consultaMedicao);
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                return true;
            }

            visualizacaoGraficosTanques = (formaApresentacaoTelaEstoqueTanques == 1);

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Preparando gráficos de estoque de " + (visualizacaoGraficosTanques ? "tanques" : "combustíveis"));
            // On failure the status message is hidden here, because the early return would skip
            // the hide at the end.
            if (!prepararGraficosEstoqueTanques(consultaMedicao))
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                return false;
            }

            if (tipoMedicaoTanque == Data.Enum.TiposMedicaoTanque.MedicaoOnline)
                headerTitulo.Header = "Estoque Físico Online";
            else if (tipoMedicaoTanque == Data.Enum.TiposMedicaoTanque.EscrituraIndividual)
                headerTitulo.Header = "Estoque Escritural Online";
            else if (tipoMedicaoTanque == Data.Enum.TiposMedicaoTanque.ConsultaMedicaoAnterior)
                headerTitulo.Header = "Consulta a Medição Anterior";

            telaGraficosMedicaoTanque.ExibirInformacoesConsultaEstoqueTanques(consultaMedicao, (tipoMedicaoTanque == Data.Enum.TiposMedicaoTanque.ConsultaMedicaoAnterior));
            // Only fresh readings are saved, so reopening an earlier reading does not store it
            // again. Saving happens after chart building, so any tanks resolved there are already
            // set on the items.
            if (tipoMedicaoTanque != Data.Enum.TiposMedicaoTanque.ConsultaMedicaoAnterior)
                Business.Combustivel.SalvarConsultaMedicao(consultaMedicao);
            acertarTamanhoTela();

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            // Blocks until the user closes the window with the button or Escape.
            ShowDialog();
            return true;
        }

        #endregion

        #region Métodos Privados

        private ConsultaMedicaoFisica fazerConsultaMedicao()
        {
            // Lazy load into the shared cache; a null or empty result stops both modes with a
            // message.
            if (this.tanquesPassiveisMedicao == null)
                this.tanquesPassiveisMedicao = Business.Combustivel.RecuperarTodosTanques(true, true, true);
            if (this.tanquesPassiveisMedicao.IsNullOrEmpty())
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem tanques ativos que possam ser medidos");
                return null;
            }

            ConsultaMedicaoFisica consultaMedicao = null;

            // Other modes return null from here, because consultaMedicao is never assigned for
            // them.
            if (tipoMedicaoTanque == Data.Enum.TiposMedicaoTanque.MedicaoOnline)
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Obtendo estoque físico online");
                consultaMedicao = Business.Combustivel.ObterMedicaoTanquesPFCBI(this.tanquesPassiveisMedicao);
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                // A null result from the live read has already hidden the status and ends the
                // query. When a fallback reading is returned instead, the user is told to check
                // its date and time.
                if (consultaMedicao == null)
                    return null;
                consultaMedicao.TipoMedicao = Data.Enum.TiposMedicaoTanque.MedicaoOnline;

                if (consultaMedicao.ErroLeituraOnline)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível realizar a leitura online, portanto será apresentada a última leitura registrada no sistema.\r\n\r\nVerifique na tela a data e hora em que a medição foi realizada.", Data.Enum.TiposMensagem.Informacao);
            }
            else if (tipoMedicaoTanque == Data.Enum.TiposMedicaoTanque.EscrituraIndividual)
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Obtendo estoque escritural online");
                List<Data.EstoqueTanqueCombustivel> estoqueTanqueCombustivels = Business.EstoqueTanqueCombustivel.RecuperarEstoqueTanquesCombustiveis();
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                if (estoqueTanqueCombustivels.IsNullOrEmpty())
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum estoque escritural foi encontrado.");
                    return null;
                }

                consultaMedicao = new ConsultaMedicaoFisica();
                consultaMedicao.DataHoraConsulta = DateTime.Now;
                consultaMedicao.DataMovimento = Business.Sistema.UltimoCaixa.DataMovimento;
                consultaMedicao.NumeroPDV = Business.Sistema.UltimoCaixa.NumeroPDV;
                consultaMedicao.Turno = Business.Sistema.UltimoCaixa.Turno;
                consultaMedicao.TipoMedicao = Data.Enum.TiposMedicaoTanque.EscrituraIndividual;
                // The most recent update among all stock rows becomes the end time of the reading.
                // First cannot fail, because an empty list returned earlier.
                consultaMedicao.DataHoraTerminoLeitura = estoqueTanqueCombustivels.OrderByDescending(e => e.DataHoraUltimaAtualizacao).First().DataHoraUltimaAtualizacao;
                int sequencia = 0;
                List<string> listaErros = new List<string>();
                foreach (Tanque tanque in this.tanquesPassiveisMedicao)
                {
                    // A stock row must match both the tank and its current fuel. Tanks without
                    // such a row go into listaErros instead of getting an item.
                    Data.EstoqueTanqueCombustivel estoque = estoqueTanqueCombustivels.FirstOrDefault(c => c.IdTanque == tanque.Id && c.IdCombustivel == tanque.Combustivel.Id);
                    if (estoque != null)
                    {
                        ItemConsultaMedicaoFisica itemConsultaMedicaoTanque = new ItemConsultaMedicaoFisica();
                        // Sequence numbers count only the items actually added, so they stay
                        // contiguous when tanks are skipped.
                        itemConsultaMedicaoTanque.SequenciaItem = ++sequencia;
                        itemConsultaMedicaoTanque.Volume = estoque.Quantidade;
                        // Free space is capacity minus stock, rounded to 3 decimals and floored at
                        // zero. For example, capacity 15000 and stock 9876.54321 give 5123.457,
                        // while stock 15020.5 gives -20.5, which becomes 0.
                        itemConsultaMedicaoTanque.VolumeComplementar = Math.Round((tanque.Tipo.CapacidadeTratada - estoque.Quantidade), 3);
                        if (itemConsultaMedicaoTanque.VolumeComplementar < 0d) itemConsultaMedicaoTanque.VolumeComplementar = 0d;
                        itemConsultaMedicaoTanque.Tanque = tanque;
                        itemConsultaMedicaoTanque.Combustivel = tanque.Combustivel;
                        itemConsultaMedicaoTanque.CodigoAutomacao = tanque.CodigoAutomacao;
                        itemConsultaMedicaoTanque.DataHoraLeitura = estoque.DataHoraUltimaAtualizacao;

                        consultaMedicao.Itens.Add(itemConsultaMedicaoTanque);
                    }
                    else
                        listaErros.Add(string.Format("{0} - {1}", tanque.Codigo, tanque.Combustivel.Descricao));
                }
                
                // All missing tanks are reported in one message, one per line, with plural wording
                // when more than one: two tanks give "desses tanques".
                if (listaErros.Count > 0)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("" + String.Join("\r\n", listaErros) + string.Format("\r\n\r\nO estoque escritural desse{0} tanque{0} não foi encontrado", listaErros.Count > 1 ? "s" : string.Empty), Data.Enum.TiposMensagem.Alerta);
            }

            // A reading with no items becomes null, so the caller treats it the same as no data.
            if (consultaMedicao != null && consultaMedicao.Itens.IsNullOrEmpty())
                consultaMedicao = null;

            return consultaMedicao;
        }

        private int? selecionarFormaApresentacaoEstoqueTanques()
        {
            List<ItemListaOpcoes> itensMenu = new List<ItemListaOpcoes>();
            itensMenu.Add(new ItemListaOpcoes(1, "Por tanque"));
            itensMenu.Add(new ItemListaOpcoes(2, "Sumarizado por combustível"));
            if (tipoMedicaoTanque == Data.Enum.TiposMedicaoTanque.ConsultaMedicaoAnterior)
                itensMenu.Add(new ItemListaOpcoes(3, "Imprimir relatório"));

            RetornoComunicacaoUsuario ret = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Medição de Tanques", itensMenu, true, false);
            // Any result other than OK, such as closing the menu, returns null and the caller
            // stops.
            if (ret.Resultado != Data.Interfaces.TiposRetornoComunicacaoUsuario.ReceberDados) return null;

            int itemSelecionado = (ret.Conteudo as ItemListaOpcoes).Id;

            return itemSelecionado;
        }

        private bool prepararGraficosEstoqueTanques(ConsultaMedicaoFisica consultaMedicao)
        {
            bool retorno = true;
            // Cleared first so that each build starts from an empty panel.
            telaGraficosMedicaoTanque.WrapPanelMedicoes.Children.Clear();

            // Items without a tank are dropped here and never reach either chart path.
            List<ItemConsultaMedicaoFisica> itensMedicaoTanque = consultaMedicao.Itens.Where(i => i.Tanque != null).OrderBy(i => i.Tanque.Id).ToList();

            // Se é um dos tipos de medição por tanque, verificar se os identificadores de automação estão configurados corretamente
            if (tipoMedicaoTanque != Data.Enum.TiposMedicaoTanque.ConsultaMedicaoAnterior && tipoMedicaoTanque != Data.Enum.TiposMedicaoTanque.EscrituraIndividual)
                Business.Abastecimento.AlertarMedicoesTanquesInvalidos(consultaMedicao, this.tanquesPassiveisMedicao, tipoMedicaoTanque, out retorno);

            if (!retorno)
            {
                if (tipoMedicaoTanque == Data.Enum.TiposMedicaoTanque.MedicaoOnline)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhuma medição válida foi encontrada.\r\nVerifique a configuração do campo 'Código de Automação' dos tanques.", Data.Enum.TiposMensagem.Informacao);
                else
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi encontrado o estoque de nenhum tanque.", Data.Enum.TiposMensagem.Informacao);
                return false;
            }

            if (visualizacaoGraficosTanques)
            { // Exibe por tanque
                itensMedicaoTanque = itensMedicaoTanque.OrderBy(i => i.Tanque.Id).ToList();
                foreach (ItemConsultaMedicaoFisica itemConsultaMedicaoTanque in itensMedicaoTanque)
                {
                    // An item with neither stock nor free space has nothing to draw and is
                    // skipped.
                    if (itemConsultaMedicaoTanque.VolumeComplementar <= 0d && itemConsultaMedicaoTanque.Volume <= 0d)
                        continue;

                    GraficoTanque graficoTanque = new GraficoTanque();

                    // Se não vier da rotina de medição online, já deve vir com os dados do tanque de medição validados na identificação de medição física pelo bico
                    Tanque tanqueMedicao = itemConsultaMedicaoTanque.Tanque;
                    if (tanqueMedicao == null || tanqueMedicao.Id <= 0 || tanqueMedicao.Tipo == null || tanqueMedicao.Tipo.Id <= 0)
                    {
                        // A tank with no id or no type is replaced by the cached tank with the
                        // same automation code. If none matches, the item is skipped. The found
                        // tank is written back to the item itself, so later saving sees it.
                        tanqueMedicao = obterTanqueVinculado(itemConsultaMedicaoTanque.CodigoAutomacao);
                        if (tanqueMedicao == null)
                            continue;
                        itemConsultaMedicaoTanque.Tanque = tanqueMedicao;
                    }
                    graficoTanque.AtualizarValores(itemConsultaMedicaoTanque.Volume, itemConsultaMedicaoTanque.VolumeComplementar, itemConsultaMedicaoTanque.Combustivel, tanqueMedicao);
                    telaGraficosMedicaoTanque.WrapPanelMedicoes.Children.Add(graficoTanque);
                }
            }
            else
            { // Mostra de forma sumarizada
                List<GraficoCombustivel> listaGraficosCombustiveis = new List<GraficoCombustivel>();
                itensMedicaoTanque = itensMedicaoTanque.OrderBy(i => i.Combustivel.Id).ToList();
                foreach (ItemConsultaMedicaoFisica itemConsultaMedicaoTanque in itensMedicaoTanque)
                {
                    if (itemConsultaMedicaoTanque.VolumeComplementar <= 0d && itemConsultaMedicaoTanque.Volume <= 0d)
                        continue;

                    // Se não vier da rotina de medição online, já deve vir com os dados do tanque de medição validados na identificação de medição física pelo bico
                    Tanque tanqueMedicao = itemConsultaMedicaoTanque.Tanque;
                    if (tanqueMedicao == null || tanqueMedicao.Id <= 0 || tanqueMedicao.Tipo == null || tanqueMedicao.Tipo.Id <= 0)
                    {
                        tanqueMedicao = obterTanqueVinculado(itemConsultaMedicaoTanque.CodigoAutomacao);
                        if (tanqueMedicao == null)
                            continue;
                        itemConsultaMedicaoTanque.Tanque = tanqueMedicao;
                    }

                    // One chart per fuel id. The first item of a fuel creates the chart, and later
                    // items add to its totals.
                    GraficoCombustivel grafico = listaGraficosCombustiveis.FirstOrDefault(g => g.Combustivel != null && g.Combustivel.Id == itemConsultaMedicaoTanque.Combustivel.Id);
                    if (grafico != null)
                    {
                        // Totals grow by each tank's values. For example, gasoline tanks holding
                        // 8000 and 5000 leave VolumeAtual at 13000.
                        grafico.AtualizarValores(grafico.VolumeAtual + itemConsultaMedicaoTanque.Volume, grafico.VolumeComplementar + itemConsultaMedicaoTanque.VolumeComplementar, grafico.CapacidadeTotalTanques + tanqueMedicao.Tipo.CapacidadeTratada, itemConsultaMedicaoTanque.Combustivel);
                    }
                    else
                    {
                        grafico = new GraficoCombustivel();
                        grafico.AtualizarValores(itemConsultaMedicaoTanque.Volume, itemConsultaMedicaoTanque.VolumeComplementar, tanqueMedicao.Tipo.CapacidadeTratada, itemConsultaMedicaoTanque.Combustivel);
                        listaGraficosCombustiveis.Add(grafico);
                    }
                }

                // PrepararApresentacao runs once per chart, only after all tanks of that fuel have
                // been summed, and the charts are added in fuel id order.
                foreach (GraficoCombustivel graficoCombustivel in listaGraficosCombustiveis.OrderBy(g => g.Combustivel.Id))
                {
                    graficoCombustivel.PrepararApresentacao();
                    telaGraficosMedicaoTanque.WrapPanelMedicoes.Children.Add(graficoCombustivel);
                }
            }

            return retorno;
        }

        private void acertarTamanhoTela()
        {
            telaGraficosMedicaoTanque.AcertarTamanhoTela(visualizacaoGraficosTanques);
            // In development mode, per-tank charts are also asked to fill their chart data. The
            // cast holds because in this mode the panel only holds GraficoTanque.
            if (this.visualizacaoGraficosTanques && Melnorel.RenlaZa.Business.Sistema.ModoDesenvolvimento)
                foreach (GraficoTanque graficoTanque in telaGraficosMedicaoTanque.WrapPanelMedicoes.Children)
                    graficoTanque.PreencherDadosGrafico();
        }

        private Tanque obterTanqueVinculado(string codigoAutomacao)
        {
            if (this.tanquesPassiveisMedicao == null)
                this.tanquesPassiveisMedicao = Business.Combustivel.RecuperarTodosTanques(true, true, true);
            if (this.tanquesPassiveisMedicao.IsNullOrEmpty())
                return null;

            // Returns the first tank whose automation code is equal, or null when no tank matches
            // or the cache is empty.
            Tanque tanque = tanquesPassiveisMedicao.FirstOrDefault(t => t.CodigoAutomacao == codigoAutomacao);
            return tanque;
        }

        #endregion

        #region Eventos

        private void ButtonFechar_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void BaseWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // F5 with no modifiers only reruns the sizing in development mode, so the layout can
            // be rechecked without reopening the window.
            if (e.Key == Key.F5 && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                if (Business.Sistema.ModoDesenvolvimento)
                    acertarTamanhoTela();
            }
            else if (e.Key == Key.Escape && e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                // Escape closes like the button. Marking it handled keeps it from reaching other
                // handlers.
                ButtonFechar_Click(sender, null);
                e.Handled = true;
            }
        }

        #endregion
    }
}
