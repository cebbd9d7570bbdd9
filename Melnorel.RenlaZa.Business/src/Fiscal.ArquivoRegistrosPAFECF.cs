/*
 * Builds the PAF-ECF register text files, one per ECF. A run covers either the movement day of a
 * given reduction Z or a period and stock mode the user picks in dialogs. Period-wide data
 * (products, services, fuels, stock, nozzle maintenance, open tabs, automation fuellings and
 * electronic invoices) is loaded into shared locals during the first ECF pass and reused by later
 * passes, while reductions, sales, payments and documents are read again for each ECF. Each pass
 * collects lines in file order: U1; the A2 to S3 records when no reduction is given or
 * ER0204PAFECF is on; R01 to R07; and J1 and J2 when that flag is on. Records that check integrity
 * compare stored hashes with recomputed ones, and a failure puts CARACTERE_NAO_ASCII in place of
 * spaces in one text field and in its padding. The files go to the fiscal folder, and a final
 * message lists the paths that exist after writing.
 */
using Melnorel.RenlaZa.Business.ArquivosFiscais;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using NHibernate;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Funcionalidades relacionadas aos arquivos fiscais.
    /// </summary>
    public partial class Fiscal
    {
        // Complemento normal dos campos alfanuméricos e o caractere fora da tabela ASCII que marca falha na verificação de integridade (CRC).
        private const char CARACTERE_VALIDO = ' ';
        /// <summary>
        /// Besides taking the place of spaces and filling flagged fields, this character is also
        /// used in the S2 and S3 lines, where one branch left-pads the tab Id with it to 13
        /// positions and uses it as that field's filler.
        /// </summary>
        private const char CARACTERE_NAO_ASCII = '\u00FF';

        #region Métodos Estáticos

        #region GerarArquivoRegistrosPAFECF
        /// <summary>
        /// Gera um "Arquivo de Registros do PAF-ECF" da REDUÇÃO Z.
        /// </summary>
        /// <param name="rzGerada">REDUÇÃO Z a ser considerada. Se IGUAL a NULL, será apresentada uma tela para que seja selecionado o período que será considerado.</param>
        public static void GerarArquivoRegistrosPAFECF(Data.ReducaoZ rzGerada)
        {
            // The two dates bound every period query further down and are written into the R01
            // line as the file period. When a reduction is passed, both equal its movement date,
            // so the file covers one day.
            DateTime dataInicial;
            DateTime dataFinal;
            List<Data.ECF> ecfs;
            // Only the period path can set this flag. When a reduction is passed it stays false,
            // and the partial stock grid is not shown.
            bool geraEstoqueParcial = false;
            // Starts true, so the P2 and E2 records are written unless the virtual ECF check below
            // reports another reduction on the same movement day.
            bool geraRegistrosCodigosProdutosServicos = true;

            #region [Parte para a geração (caso esteja gerando sem que tenha uma REDUÇÃO Z associada)]

            //---Caso tenha passado uma REDUÇÃO Z para a geração, obtém a partir dela
            if (rzGerada != null)
            {
                dataInicial = rzGerada.DataMovimento;
                dataFinal = rzGerada.DataMovimento;
                // With a reduction, only that reduction's ECF goes through the loop, so at most
                // one file comes out of the run.
                ecfs = new List<Data.ECF>() { rzGerada.ECF };

                //---Caso esteja habilitado ER0204PAFECF, verifica se NÃO tem outra REDUÇÃO Z no mesmo dia de movimento. Em caso afirmativo, deixa de gerar os registros P2 e E2
                if ((ER0204PAFECF == true) && (VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.UtilizarECFVirtualPAFECF) == true))
                {
                    // The flag becomes false only when the lookup reports another reduction for
                    // the same day. With ER0204PAFECF off, or the virtual ECF feature disabled,
                    // the default of true is kept and P2 and E2 are written.
                    geraRegistrosCodigosProdutosServicos = (ECF.VerificarExistenciaOutraRZMesmoDiaMovimento(rzGerada) == false);
                }
            }
            //---Caso contrário, solicita o período que será considerado e os ECFs
            else
            {
                //---Solicita as datas a serem consideradas
                var retornoSelecaoPeriodo = CacheDados.ComunicacaoUsuario.SolicitarPeriodoData("Período", "Período das Reduções Z para geração do arquivo fiscal.");
                // Cancelling the period dialog ends the method before any status text, database
                // query or file.
                if (retornoSelecaoPeriodo.Resultado != TiposRetornoComunicacaoUsuario.SucessoOk)
                {
                    return;
                }

                // On success the content holds the selected period, and both dates are taken from
                // it as entered.
                var periodoSelecionado = (RetornoSelecaoPeriodo)retornoSelecaoPeriodo.Conteudo;
                dataInicial = periodoSelecionado.DataInicial;
                dataFinal = periodoSelecionado.DataFinal;

                //---Solicita se será estoque total ou parcial
                var itensTipoEstoqueFiscal = new List<ItemListaOpcoes>();
                // The choice is tested by these Ids: Id 2 means partial stock, and any other Id
                // means total stock.
                itensTipoEstoqueFiscal.Add(new ItemListaOpcoes(1, "Estoque total"));
                itensTipoEstoqueFiscal.Add(new ItemListaOpcoes(2, "Estoque parcial"));

                var retornoDadosEstoqueTotalOuParcial = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Dados de Estoque", itensTipoEstoqueFiscal, true, false);
                if (retornoDadosEstoqueTotalOuParcial.Resultado != TiposRetornoComunicacaoUsuario.SucessoOk)
                {
                    return;
                }

                // Choosing "Estoque total" (Id 1) gives false. Choosing "Estoque parcial" (Id 2)
                // gives true, and the selection grid is then shown once, when the first processed
                // ECF reaches the E2 records.
                geraEstoqueParcial = ((retornoDadosEstoqueTotalOuParcial.Conteudo as ItemListaOpcoes).Id == 2);

                //---Obtém a lista de ECFs
                ecfs = DAO.RecuperarLista<Data.ECF>();
                // In period mode every ECF in the database is a candidate. An empty list ends the
                // run here with a warning; ECFs without reductions in the window are skipped
                // later, inside the loop.
                if (ecfs.IsNullOrEmpty() == true)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foram encontrados os dados de nenhum ECF no banco de dados", TiposMensagem.Atencao);
                    return;
                }
            }

            #endregion

            // The status text stays on screen until the hide call after the loop. The partial
            // stock selection shows the same text again after its grid closes.
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Gerando arquivo 'Registros do PAF-ECF'");

            //---Recupera a EMPRESA
            var empresa = DAO.RecuperarUnico<Data.Empresa>(Sistema.Sessao, (int)Sistema.Registro.IdEmpresa);

            // Set after every write. Together with rzGerada it chooses, at the end, between the
            // "no movement" warning and the list of generated files.
            bool uniArquivoGerado = false;
            // Gets a path only when that file exists on disk after the write, so the final message
            // lists files in the order their ECFs were processed.
            var caminhosArquivosGerados = new List<string>();

            // Guards the one-time load of the shared lists below. It is set at the end of that
            // load, during the first ECF that is not skipped.
            bool consultouDadosFiscaisRelatorios = false;
            // Built once, the first time the E2 section runs, and kept for every later ECF. The
            // partial selection grid therefore appears at most once per run, and its choice
            // applies to all files written afterwards.
            List<ItemEstoqueParcial> listaProdutosComERegistroPAFECFGerado = null;
            // Loaded once for the whole period, not per ECF. The same electronic invoices are
            // added to the sales of every ECF, so they take part in each file's sale checks, A2
            // totals, R07 lines and J records.
            List<Data.Venda> listaVendasNFeNFCe = null;
            // These lists hold period-wide data that is not filtered by ECF. Each is filled inside
            // the first loop pass that gets past the reduction check and is then read unchanged by
            // later passes.
            List<Data.Produto> produtos = null;
            List<Data.Servico> servicos = null;
            List<EstoqueProduto> estoqueProdutos = null;
            List<Data.EstoqueTanqueCombustivel> estoquesTanqueCombustiveis = null;
            List<EstoqueProdutoInicioDia> estoqueProdutosInicioDia = null;
            List<EstoqueCombustivelInicioDia> estoqueCombustiveisInicioDia = null;
            List<Data.ManutencaoBico> manutencoes = null;
            List<Data.FichaPreConta> fichasPreConta = null;
            List<AbastecimentoAutomacao> listaAbastecimentosAutomacao = null;
            List<ItemVenda> listaItemVendaComAbastecimentoAutomacao = null;
            List<ItemVendaLancamentoManual> listaItemVendaLancamentoManualComAbastecimentoAutomacao = null;
            List<AbastecimentoPendente> listaAbastecimentosPendentes = null;
            List<Data.Combustivel> listaCombustiveisVigentes = null;


            // Each pass starts from empty per-ECF lists. Only the shared lists declared above
            // carry data from one ECF to the next.
            foreach (var ecf in ecfs)
            {
                //---Recupera a lista de REDUÇÕES Z nos últimos 10 DIAS (para se basear na regra do fechamento Z - certificado lacre)
                var reducoesZ = ReducaoZ.RecuperarListaReducaoZPorPeriodo(dataInicial.AddDays(-10), dataFinal, ecf.Id);

                //---Caso não tenha nenhuma e seja chamada na LEITURA X, pode não ter a persistência no banco mas sim a existência em MEMÓRIA (ano 2020),
                //---então, deve verificar esse caso também (para iniciar o sistema com movimento no ECF em PT B2020)
                if (reducoesZ.IsNullOrEmpty() == true)
                {
                    // With no persisted reduction in the window, the ECF is still processed if
                    // reduction data read in the last ten days is held in memory; otherwise no
                    // file is produced for it.
                    if (ReducaoZ.VerificarExistenciaDadosReducoesZLidosUltimosDezDias(ecf.Id) == false)
                    {
                        // Skipping here also skips the write, so an ECF with no reductions in the
                        // ten-day window gets no file even if it has sales in the period.
                        continue;
                    }
                }

                // Only reductions dated on or after the start date are written. For a start date
                // of the 15th, reductions from the 5th to the 14th only decide whether the ECF is
                // processed. Ordering by user number, then reduction counter, then restart counter
                // sets the order of the R02 and R03 lines.
                reducoesZ = reducoesZ.Where(r => (r.DataMovimento >= dataInicial))
                                     .OrderBy(r => r.NumeroUsuarioECF)
                                     .ThenBy(r => r.ContadorReducaoZ)
                                     .ThenBy(r => r.ContadorReinicioOperacao)
                                     .ToList();

                // The model description comes from the national ECF code table when the code is
                // found there; otherwise the model stored on the ECF is used. This text is reused
                // in the model field of every R record.
                var tabelaCodigoModelo = TabelaNacionalCodigosECF.ObterDadosTabelaNacionalECFs(ecf.CodigoNacional);
                var descricaoModeloECF = tabelaCodigoModelo == null ? ecf.Modelo : tabelaCodigoModelo.DescricaoModeloTabela;

                #region [Dados dos Relatórios]

                //---Caso ainda não tenha obtido os dados dos relatórios, obtém-os
                if (consultouDadosFiscaisRelatorios == false)
                {
                    //---Recupera a lista de produtos
                    produtos = Produto.RecuperarTodosPropriedadesCompletas("Id", false);

                    //---Recupera a lista de serviços
                    servicos = DAO.RecuperarLista<Data.Servico>("Id", null);

                    //---Recupera as manutenções realizadas dos bicos
                    manutencoes = ManutencaoBico.RecuperarManutencoesBicoFiscal(dataInicial, dataFinal);

                    //---Recupera as fichas de consumo em aberto
                    fichasPreConta = FichaPreConta.RecuperarFichasConsumoAberto();

                    // The open tabs come from a lookup that takes no date or ECF, so every tab
                    // open when the file is generated can appear in the S2 and S3 lines of every
                    // file.
                    if (fichasPreConta.IsNullOrEmpty() == false)
                    {
                        // Open tabs without a linked pre-bill are dropped, because the S2 and S3
                        // lines read every value from the pre-bill.
                        fichasPreConta = fichasPreConta.Where(f => ((f.PreConta != null) && (f.PreConta.Id > 0))).ToList();
                    }

                    //---Recupera os combustíveis vigentes
                    listaCombustiveisVigentes = Combustivel.RecuperarCombustiveisVigentes(Bico.RecuperarTodos(false, false, false, true, true), true);

                    //---Recupera a lista de abastecimentos de automacao inexistentes dos abastecimentos pendentes
                    listaAbastecimentosPendentes = Abastecimento.RecuperarListaAbastecimentosPendentesSemAbastecimentoAutomacaoCorrespondentePorPeriodo(dataInicial, dataFinal);
                    if (listaAbastecimentosPendentes.IsNullOrEmpty() == false)
                    {
                        // Each pending fuelling gets an automation record built from its own data,
                        // so it can later be treated like a real automation fuelling.
                        foreach (var abastecimentoPendente in listaAbastecimentosPendentes)
                        {
                            // The automation record built from the pending fuelling is attached to
                            // it in memory. It is not added to the automation fuelling list read
                            // further down, which feeds C2.
                            var abastecimentoAutomacao = Abastecimento.ObterAbastecimentoAutomacaoAPartirAbastecimentoPendente(abastecimentoPendente);
                            abastecimentoPendente.AbastecimentoAutomacao = abastecimentoAutomacao;

                            //---Limpa as chaves para que não dê conflito na serializacao (pois o abastecimento pendente já tem especificado cada uma das chaves quando populado a partir do abastecimento automacao)
                            if ((abastecimentoPendente.ClienteConveniado != null) && (abastecimentoPendente.ClienteConveniado.Id == 0))
                            {
                                // A linked customer or employee with Id 0 is only a placeholder,
                                // so setting it to null keeps only saved records attached.
                                abastecimentoPendente.ClienteConveniado = null;
                            }

                            if ((abastecimentoPendente.Funcionario != null) && (abastecimentoPendente.Funcionario.Id == 0))
                            {
                                abastecimentoPendente.Funcionario = null;
                            }
                        }
                    }

                    //---Obtém, previamente, a lista de abastecimentos de automação obtida nas reduções Z para posteriormente relacionar a quantidade 
                    //---com a lista de abastecimentos obtida da venda (quantidade obtida DIRETAMENTE do encerrante) (ABASTECIMENTO COM AUTOMAÇÃO)
                    listaAbastecimentosAutomacao = Abastecimento.RecuperarListaAbastecimentosAutomacaoPorPeriodo(dataInicial, dataFinal);

                    // The sale items and manual items linked to the automation fuellings are
                    // loaded here so the C2 lines can match each fuelling to the document that
                    // sold it.
                    listaItemVendaComAbastecimentoAutomacao = Abastecimento.RecuperarItemVendaComAbastecimentoAutomacao(listaAbastecimentosAutomacao);
                    // Manual items are matched later through their fuelling reference, not through
                    // an automation reference as sale items are.
                    listaItemVendaLancamentoManualComAbastecimentoAutomacao = Abastecimento.RecuperarItemVendaManualComAbastecimentoAutomacao(listaAbastecimentosAutomacao);

                    // With the flag on, the E2 lines use the stock saved at the start of the day;
                    // with it off they use current stock. Only one pair of lists is filled, and
                    // later code checks the other pair for null.
                    if (ER0204PAFECF == true)
                    {
                        //---Recupera a lista de EstoqueProdutoInicioDia
                        estoqueProdutosInicioDia = Sistema.Sessao.QueryOver<EstoqueProdutoInicioDia>().List().ToList();

                        //---Recupera a lista de EstoqueCombustivelInicioDia
                        estoqueCombustiveisInicioDia = Sistema.Sessao.QueryOver<EstoqueCombustivelInicioDia>().List().ToList();
                    }
                    else
                    {
                        //---Recupera a lista de estoques dos produtos e combustíveis
                        estoqueProdutos = Sistema.Sessao.CreateCriteria<EstoqueProduto>().List<EstoqueProduto>().ToList();

                        //---Recupera a lista de estoques dos tanques de combustível
                        estoquesTanqueCombustiveis = EstoqueTanqueCombustivel.RecuperarEstoqueTanquesCombustiveis();
                    }

                    // Set only after every list is loaded, so later ECFs reuse the data instead of
                    // querying again.
                    consultouDadosFiscaisRelatorios = true;
                }

                #endregion

                #region [Preenchimento das listas de documentos fiscais e itens (vendas e lançamentos manuais)]

                // Per ECF, electronic invoices go first and this ECF's own sales after them. This
                // merged list drives the sale and item checks, the payment list, and the R04, R05,
                // J1 and J2 records.
                var vendasFiscalESATECF = new List<Data.Venda>();

                //---Caso esteja habilitado ER0204PAFECF, recupera as NFCes e NFes        
                if (listaVendasNFeNFCe == null)
                {
                    // Runs in the first pass only. Once the list is set, even to an empty list,
                    // later ECFs reuse it.
                    if (ER0204PAFECF == true)
                    {
                        // NF-e and NFC-e sales are read for the whole period and not limited to an
                        // ECF.
                        listaVendasNFeNFCe = Venda.RecuperarVendasNFeNFCePorPeriodo(dataInicial, dataFinal);
                        // Sorting by document number alone interleaves NF-e and NFC-e. The J1 and
                        // J2 sections later sort their own subsets by date, series and number.
                        listaVendasNFeNFCe = listaVendasNFeNFCe.OrderBy(v => v.NumeroDocumentoFiscal).ToList();
                    }
                    else
                    {
                        // With ER0204PAFECF off, the list is empty, so no electronic invoice
                        // reaches any check or record in any file.
                        listaVendasNFeNFCe = new List<Data.Venda>();
                    }
                }

                //---Recupera a lista de vendas
                var vendas = Venda.RecuperarVendasPorPeriodoECF_ParaRegistrosPAFECF(dataInicial, dataFinal, ecf.Id);
                // ECF sales are ordered by ECF user number and then by CCF, which sets the order
                // of the R04 and R05 lines. Electronic invoices stay ahead of them, ordered by
                // document number.
                vendas = vendas.OrderBy(v => v.ECF.NumeroUsuario).ThenBy(v => v.NumeroCCF).ToList();

                // Electronic invoices are placed first, then this ECF's period sales, which were
                // read with this ECF's Id. Everything below that reads this list sees both.
                vendasFiscalESATECF.AddRange(listaVendasNFeNFCe);
                vendasFiscalESATECF.AddRange(vendas);

                //---Recupera a lista de RECEITAS por período para obter os pagamentos
                var listaReceitas = Caixa.RecuperarReceitasPorPeriodoECF(dataInicial, dataFinal, ecf.Id);

                //---Recupera a lista de QUITAÇÕES por período para obter os pagamentos
                var listaQuitacoes = Quitacao.RecuperarQuitacoesPorPeriodoECF(dataInicial, dataFinal, ecf.Id);

                //---Recupera a lista de TROCAS DE FORMAS DE PAGAMENTO por período para obter os pagamentos
                var listaTrocasFormasPagamento = Pagamento.RecuperarTrocasFormasPgtoPorPeriodoECF(dataInicial, dataFinal, ecf.Id);

                //---Recupera a lista de VENDAS AVULSAS por período com lançamentos manuais
                var listaVendasLancamentosManual = Venda.RecuperarVendasLancamentoManualPorPeriodoECF(dataInicial, dataFinal);

                //---Recupera a lista de DOCUMENTOS NÃO FISCAIS E CRÉDITO/DÉBITO
                var listaDocumentosECF = ECF.RecuperarDocumentosECFPorPerido(dataInicial, dataFinal, ecf.Id);

                //---Vai obtendo uma lista de PAGAMENTOS
                var listaPagamentos = new List<Data.Pagamento>();
                // Payments from ECF sales and electronic invoices, receipts, settlements and
                // payment method changes are merged into one list. It feeds the A2 totals, the R07
                // lines and the integrity check.
                listaPagamentos.AddRange(vendasFiscalESATECF.SelectMany(v => v.Pagamentos));
                // Receipts, settlements and payment method changes were read with this ECF's Id,
                // so each file holds only their payments for its own ECF.
                listaPagamentos.AddRange(listaReceitas.SelectMany(r => r.Pagamentos));
                listaPagamentos.AddRange(listaQuitacoes.SelectMany(q => q.Pagamentos));
                listaPagamentos.AddRange(listaTrocasFormasPagamento.SelectMany(q => q.Pagamentos));

                // Ordered by movement date, then ECF payment description, then document type.
                // Every payment must have a payment method or this sort fails.
                listaPagamentos = listaPagamentos.OrderBy(p => p.DataMovimentoECF).ThenBy(p => p.FormaPagamento.DescricaoECF).ThenBy(p => p.TipoDocumentoPago).ToList();

                #endregion

                var linhasArquivoFiscal = new List<LinhaArquivoFiscal>();

                #region [Validação da integridade das tabelas e REGISTRO U1]

                //---Valida a integridade dos registros considerados
                bool verificarIntegridadeCRC = true;
                // The checks run as a chain: the first table that fails stops the rest, and the
                // result only affects the U1 line. The start and end dates and the ECF limit each
                // check to the records of this file.
                if (verificarIntegridadeCRC == true)
                {
                    // The reductions were already cut to the start date and ordered, so only
                    // reductions that are written in the file are checked. The ten-day lookback
                    // days are not part of this check.
                    verificarIntegridadeCRC = validarHashCodeIdsTabela(typeof(Data.ReducaoZ), dataInicial, dataFinal, ecf, reducoesZ == null ? new List<object>() : reducoesZ.Cast<object>().ToList());
                }

                if (verificarIntegridadeCRC == true)
                {
                    // Totalizers are taken from the same filtered reductions, so the totalizers of
                    // a reduction dropped by the start date are not checked either.
                    verificarIntegridadeCRC = validarHashCodeIdsTabela(typeof(TotalizadorParcialReducaoZ), dataInicial, dataFinal, ecf, reducoesZ == null ? new List<object>() : reducoesZ.SelectMany(r => r.TotalizadoresParciais).Cast<object>().ToList());
                }

                if (verificarIntegridadeCRC == true)
                {
                    // The list holds electronic invoices and ECF sales together, so both kinds are
                    // checked as Venda rows with this ECF passed in.
                    verificarIntegridadeCRC = validarHashCodeIdsTabela(typeof(Data.Venda), dataInicial, dataFinal, ecf, vendasFiscalESATECF == null ? new List<object>() : vendasFiscalESATECF.Cast<object>().ToList());
                }

                if (verificarIntegridadeCRC == true)
                {
                    // Items of every sale in the merged list are checked, whatever their state.
                    verificarIntegridadeCRC = validarHashCodeIdsTabela(typeof(ItemVenda), dataInicial, dataFinal, ecf, vendasFiscalESATECF == null ? new List<object>() : vendasFiscalESATECF.SelectMany(v => v.Itens).Cast<object>().ToList());
                }

                if (verificarIntegridadeCRC == true)
                {
                    // Manual sales are not tied to an ECF, so no ECF is passed and they are
                    // checked for the whole period.
                    verificarIntegridadeCRC = validarHashCodeIdsTabela(typeof(VendaLancamentoManual), dataInicial, dataFinal, null, listaVendasLancamentosManual == null ? new List<object>() : listaVendasLancamentosManual.Cast<object>().ToList());
                }

                if (verificarIntegridadeCRC == true)
                {
                    verificarIntegridadeCRC = validarHashCodeIdsTabela(typeof(ItemVendaLancamentoManual), dataInicial, dataFinal, null, listaVendasLancamentosManual == null ? new List<object>() : listaVendasLancamentosManual.SelectMany(vlm => vlm.Itens).Cast<object>().ToList());
                }

                if (verificarIntegridadeCRC == true)
                {
                    // Documents of every type are checked here, including types that the R06 loop
                    // later skips.
                    verificarIntegridadeCRC = validarHashCodeIdsTabela(typeof(DocumentoECF), dataInicial, dataFinal, ecf, listaDocumentosECF == null ? new List<object>() : listaDocumentosECF.Cast<object>().ToList());
                }

                if (verificarIntegridadeCRC == true)
                {
                    // The merged payment list is checked as one table. The cash payments built
                    // later from manual sales for the A2 totals are not part of it.
                    verificarIntegridadeCRC = validarHashCodeIdsTabela(typeof(Data.Pagamento), dataInicial, dataFinal, ecf, listaPagamentos == null ? new List<object>() : listaPagamentos.Cast<object>().ToList());
                }

                // Only the stock table actually used for E2 is checked. This overload takes the
                // Ids of every row, with no period filter.
                if (ER0204PAFECF == true)
                {
                    //---Estoques do início do dia (REGISTRO E2)
                    if (verificarIntegridadeCRC == true)
                    {
                        verificarIntegridadeCRC = validarHashCodeIdsTabela(typeof(EstoqueProdutoInicioDia), estoqueProdutosInicioDia == null ? new List<int>() : estoqueProdutosInicioDia.Select(x => x.Id).ToList());
                    }

                    if (verificarIntegridadeCRC == true)
                    {
                        verificarIntegridadeCRC = validarHashCodeIdsTabela(typeof(EstoqueCombustivelInicioDia), estoqueCombustiveisInicioDia == null ? new List<int>() : estoqueCombustiveisInicioDia.Select(x => x.Id).ToList());
                    }
                }
                else
                {
                    //---Estoques atuais (REGISTRO E2)
                    if (verificarIntegridadeCRC == true)
                    {
                        // With the flag off, only product stock is checked here; fuel stock is
                        // derived from tank entries and has no row of its own.
                        verificarIntegridadeCRC = validarHashCodeIdsTabela(typeof(EstoqueProduto), estoqueProdutos == null ? new List<int>() : estoqueProdutos.Select(x => x.Id).ToList());
                    }
                }

                if (verificarIntegridadeCRC == true)
                {
                    // Maintenance records and automation fuellings are period-wide, so no ECF is
                    // passed and the same rows are checked in every file.
                    verificarIntegridadeCRC = validarHashCodeIdsTabela(typeof(Data.ManutencaoBico), dataInicial, dataFinal, null, manutencoes == null ? new List<object>() : manutencoes.Cast<object>().ToList());
                }

                if (verificarIntegridadeCRC == true)
                {
                    verificarIntegridadeCRC = validarHashCodeIdsTabela(typeof(AbastecimentoAutomacao), dataInicial, dataFinal, null, listaAbastecimentosAutomacao == null ? new List<object>() : listaAbastecimentosAutomacao.Cast<object>().ToList());
                }

                var linhaArquivoFiscal = new LinhaArquivoFiscal();
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "U1"));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, empresa.CNPJ));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 14, empresa.InscricaoEstadual));
                // The legal name is written unless it is null or blank; then the trade name is
                // used. A null trade name becomes empty, so the Replace below always works on a
                // string.
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 14, empresa.InscricaoMunicipal));

                //---Nome da empresa
                string nomeEmp = (((empresa.Nome.IsNullOrTrimEmpty()) == true) ? empresa.Fantasia : empresa.Nome) ?? string.Empty;

                // If any table failed, the spaces in the company name are replaced by the
                // non-ASCII marker, and the field is padded with that marker instead of the normal
                // filler. This is how the file flags a failed check; the same pattern appears on
                // one text field of most record types below.
                if (verificarIntegridadeCRC == false)
                {
                    nomeEmp = nomeEmp.Replace(' ', CARACTERE_NAO_ASCII);
                }

                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 50, nomeEmp, ((verificarIntegridadeCRC == true) ? CARACTERE_VALIDO : CARACTERE_NAO_ASCII)));

                linhasArquivoFiscal.Add(linhaArquivoFiscal);

                #endregion

                //---REGISTRO A2
                if ((rzGerada == null) || (ER0204PAFECF == true))
                {
                    // Reached when no reduction was passed or ER0204PAFECF is on. For a reduction
                    // with the flag off, the file holds U1 followed directly by the R records. The
                    // list starts from this ECF's merged payments; manual sales are then added as
                    // cash payments.
                    var listaPagamentosNaoFiscais = new List<Data.Pagamento>();
                    // Payments of container return sales are left out of the A2 totals. Payments
                    // with no sale, or with a sale of Id 0, are always kept.
                    listaPagamentosNaoFiscais.AddRange(listaPagamentos.Where(p => ((p.Venda == null) || (p.Venda.Id == 0) || (p.Venda.TipoVenda != TiposVenda.DevolucaoVasilhame))));

                    //---Lançamentos manuais que são consideradas formas de pagamento DINHEIRO
                    foreach (var vendaLancamentoManual in listaVendasLancamentosManual)
                    {
                        // Each manual sale counts as one cash payment of its full total. Its hash
                        // is computed from the in-memory object, so it always passes the per-group
                        // check below.
                        Data.Pagamento pagamento = new Data.Pagamento()
                        {
                            DataMovimentoECF = vendaLancamentoManual.DataEmissao,
                            FormaPagamento = new Data.FormaPagamento()
                            {
                                Classe = ClassesFormaPagamento.Dinheiro,
                                Descricao = "Dinheiro",
                                DescricaoECF = "Dinheiro"
                            },
                            VendaLancamentoManual = vendaLancamentoManual,
                            Valor = vendaLancamentoManual.ValorTotal
                        };

                        pagamento.HashCodePAFECF = GerarHashCodePAFECF(pagamento);

                        // With the description "Dinheiro" and no card detail, these payments group
                        // with any other payment that has the same date, description, no card
                        // detail and the same document type.
                        listaPagamentosNaoFiscais.Add(pagamento);
                    }

                    // Groups are one A2 line each: date, payment description, card kind and
                    // document type. A card payment that is not credit is grouped as debit;
                    // payments with no card detail go under "none".
                    var pagamentosAgrupados = listaPagamentosNaoFiscais.GroupBy(p => new
                    {
                        p.DataMovimentoECF,
                        p.FormaPagamento.DescricaoECF,
                        TipoPagamentoTEF = ((p.DetalhePgtoCartao != null) && (p.DetalhePgtoCartao.Id > 0)) ? ((p.DetalhePgtoCartao.TipoPagamentoTEF == TiposPagamentoTEF.CartaoCredito) ? TiposPagamentoTEF.CartaoCredito : TiposPagamentoTEF.CartaoDebito) : TiposPagamentoTEF.Nenhum,
                        p.TipoDocumentoPago
                    }).Select(gp => gp.ToList());

                    // Stays empty when there are no groups, and then the loop below writes no A2
                    // line.
                    var listaPagamentosAgrupadosNaoFiscaisAux = new List<List<Data.Pagamento>>();
                    // The groups are ordered by the key fields of their first payment, matching
                    // the ordering of the payment list.
                    if (pagamentosAgrupados.IsNullOrEmpty() == false)
                    {
                        listaPagamentosAgrupadosNaoFiscaisAux = pagamentosAgrupados.OrderBy(x => x.First().DataMovimentoECF).ThenBy(x => x.First().FormaPagamento.DescricaoECF).ThenBy(x => x.First().TipoDocumentoPago).ToList();
                    }

                    // Each group becomes one A2 line. The first payment of the group supplies the
                    // date, the label and the document type, and the sum of all its payments gives
                    // the amount.
                    foreach (var pagamentosAgrupados2 in listaPagamentosAgrupadosNaoFiscaisAux)
                    {
                        //---OBJETO (REGISTRO A2)
                        verificarIntegridadeCRC = true;

                        // The first payment whose stored hash differs from its recomputed hash
                        // marks the whole group, and the scan stops there.
                        foreach (var pagamento in pagamentosAgrupados2)
                        {
                            if (pagamento.HashCodePAFECF != GerarHashCodePAFECF(pagamento))
                            {
                                verificarIntegridadeCRC = false;
                                break;
                            }
                        }

                        // Card payments show a fixed credit or debit label instead of the method
                        // description, which keeps the label in line with the grouping key.
                        var descricaoTipoPagamento = pagamentosAgrupados2[0].FormaPagamento.DescricaoECF;
                        // Reading the first payment is enough, because the grouping key already
                        // separates credit, debit and no-card payments. Any card type other than
                        // credit is labelled "Cartão Débito".
                        if ((pagamentosAgrupados2[0].DetalhePgtoCartao != null) && (pagamentosAgrupados2[0].DetalhePgtoCartao.Id > 0))
                        {
                            if (pagamentosAgrupados2[0].DetalhePgtoCartao.TipoPagamentoTEF == TiposPagamentoTEF.CartaoCredito)
                            {
                                descricaoTipoPagamento = "Cartão Crédito";
                            }
                            else
                            {
                                descricaoTipoPagamento = "Cartão Débito";
                            }
                        }

                        if (verificarIntegridadeCRC == false)
                        {
                            descricaoTipoPagamento = descricaoTipoPagamento.Replace(' ', CARACTERE_NAO_ASCII);
                        }

                        linhaArquivoFiscal = new LinhaArquivoFiscal();
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "A2"));
                        // The date of the first payment is the date shared by the whole group.
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, pagamentosAgrupados2[0].DataMovimentoECF));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 25, descricaoTipoPagamento, ((verificarIntegridadeCRC == true) ? CARACTERE_VALIDO : CARACTERE_NAO_ASCII)));

                        // Any document type outside the three listed keeps the default code "1".
                        string caracterTipoPagamentoNaoFiscal = "1";
                        switch (pagamentosAgrupados2[0].TipoDocumentoPago)
                        {
                            case TiposDocumentoReferentePagamento.ReducaoZ:
                                caracterTipoPagamentoNaoFiscal = "1";
                                break;

                            case TiposDocumentoReferentePagamento.Quitacao:
                                caracterTipoPagamentoNaoFiscal = "2";
                                break;

                            case TiposDocumentoReferentePagamento.VendaAvulsaManual:
                                caracterTipoPagamentoNaoFiscal = "3";
                                break;
                        }

                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, caracterTipoPagamentoNaoFiscal));

                        // The group sum is rounded to cents and then written in cents. Sums of
                        // 10.10 and 2.20 give 12.30, written as 1230.
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 12, (Math.Round(Math.Round(pagamentosAgrupados2.Sum(gp => gp.Valor), 2) * 100, 2))));

                        linhasArquivoFiscal.Add(linhaArquivoFiscal);
                    }

                    // P2 and E2 are left out when, with a virtual ECF, another reduction exists on
                    // the same movement day, so they are not repeated.
                    if (geraRegistrosCodigosProdutosServicos == true)
                    {
                        //---REGISTRO P2
                        int numeroRegistro = 1;
                        // Products, then fuels, then services each get one P2 line, with the
                        // company CNPJ passed in.
                        if (produtos.IsNullOrEmpty() == false)
                        {
                            // Products are loaded with full properties in the shared load. The
                            // same list also drives the product E2 lines below.
                            foreach (var produto in produtos)
                            {
                                linhaArquivoFiscal = gerarLinhaRegistroP2TabelaMercadoriasServicos(TiposEntidadeItemVenda.Produto, produto, empresa.CNPJ, numeroRegistro);
                                linhasArquivoFiscal.Add(linhaArquivoFiscal);
                            }
                        }

                        // The fuels in force are derived from the nozzle records in the shared
                        // load. The same list drives the fuel E2 lines below.
                        if (listaCombustiveisVigentes.IsNullOrEmpty() == false)
                        {
                            foreach (var combustivel in listaCombustiveisVigentes)
                            {
                                linhaArquivoFiscal = gerarLinhaRegistroP2TabelaMercadoriasServicos(TiposEntidadeItemVenda.Combustivel, combustivel, empresa.CNPJ, numeroRegistro);
                                linhasArquivoFiscal.Add(linhaArquivoFiscal);
                            }
                        }

                        if (servicos.IsNullOrEmpty() == false)
                        {
                            // Services appear only in P2. They get no E2 line.
                            foreach (var servico in servicos)
                            {
                                linhaArquivoFiscal = gerarLinhaRegistroP2TabelaMercadoriasServicos(TiposEntidadeItemVenda.Servico, servico, empresa.CNPJ, numeroRegistro);
                                linhasArquivoFiscal.Add(linhaArquivoFiscal);
                            }
                        }

                        //---REGISTROS E2
                        if (listaProdutosComERegistroPAFECFGerado == null)
                        {
                            // Built on the first ECF that reaches this point and reused by the
                            // rest. Later files show the same stock items, or the same partial
                            // selection, as the first one.
                            listaProdutosComERegistroPAFECFGerado = new List<ItemEstoqueParcial>();

                            //---Caso tenha obtido a lista de produtos, inclui os registros E2
                            if (produtos != null)
                            {
                                // One E2 candidate per product. With ER0204PAFECF on it comes from
                                // the start-of-day rows, and with the flag off from the current
                                // stock rows.
                                foreach (var produto in produtos)
                                {
                                    //---Caso tenha inicio do dia, utiliza este valor
                                    if (ER0204PAFECF == true)
                                    {
                                        EstoqueProdutoInicioDia estoqueProdutoInicioDia = null;
                                        if (estoqueProdutosInicioDia != null)
                                        {
                                            // The row is found by product Id. If several rows
                                            // share a product, the first one found is used.
                                            estoqueProdutoInicioDia = estoqueProdutosInicioDia.FirstOrDefault(e => (e.Produto.Id == produto.Id));
                                        }

                                        // A product with no saved stock row gets a zero-quantity
                                        // row with a freshly computed hash, so it is written as a
                                        // valid zero instead of being left out.
                                        if (estoqueProdutoInicioDia == null)
                                        {
                                            estoqueProdutoInicioDia = new EstoqueProdutoInicioDia()
                                            {
                                                Produto = produto,
                                                Quantidade = 0
                                            };

                                            estoqueProdutoInicioDia.HashCodePAFECF = GerarHashCodePAFECF(estoqueProdutoInicioDia);
                                        }

                                        // Each ItemEstoqueParcial built here carries exactly one
                                        // of its four stock properties. The E2 writer below tests
                                        // them in a fixed order to find the one that is set.
                                        listaProdutosComERegistroPAFECFGerado.Add(new ItemEstoqueParcial()
                                        {
                                            EstoqueProdutoInicioDia = estoqueProdutoInicioDia
                                        });
                                    }
                                    //---Caso contrário, utilizará o valor ATUAL
                                    else
                                    {
                                        EstoqueProduto estoqueProduto = null;
                                        if (estoqueProdutos != null)
                                        {
                                            // Same lookup by product Id, this time against the
                                            // current stock rows.
                                            estoqueProduto = estoqueProdutos.FirstOrDefault(e => (e.Produto.Id == produto.Id));
                                        }

                                        // Same zero fallback for current stock when the product
                                        // has no stock row.
                                        if (estoqueProduto == null)
                                        {
                                            estoqueProduto = new EstoqueProduto()
                                            {
                                                Produto = produto,
                                                Quantidade = 0
                                            };

                                            estoqueProduto.HashCodePAFECF = GerarHashCodePAFECF(estoqueProduto);
                                        }

                                        listaProdutosComERegistroPAFECFGerado.Add(new ItemEstoqueParcial()
                                        {
                                            EstoqueProdutoAtual = estoqueProduto
                                        });
                                    }
                                }
                            }

                            //---Caso tenha obtido a lista de COMBUSTÍVEIS, inclui os registros E2
                            if (listaCombustiveisVigentes != null)
                            {
                                // Stays null with ER0204PAFECF on. With the flag off, it maps a
                                // fuel Id to the pending quantity to take off that fuel's tank
                                // total.
                                Dictionary<int, double> somaQtdAbastecimentosPendentesRealizadosAposUltimaMedicaoFisicaPorCombustivel = null;

                                //---Recupera a soma da quantidade de abastecimentos pendentes (caso esteja habilitado a controle de estoque)
                                if (ER0204PAFECF == false)
                                {
                                    // Pending fuellings made after the last physical measurement
                                    // are only deducted when current stock is used; start-of-day
                                    // stock is taken as is.
                                    somaQtdAbastecimentosPendentesRealizadosAposUltimaMedicaoFisicaPorCombustivel = Abastecimento.ObterSomaQtdAbastecimentosPendentesRealizadosAposUltimaMedicaoFisicaPorCombustivel();
                                }

                                foreach (var combustivel in listaCombustiveisVigentes)
                                {
                                    // Starts at zero, so a fuel with no tank rows is written as
                                    // zero minus its pending quantity. No tanks and 20.500 pending
                                    // give -20.500, which gets the "-" sign in E2.
                                    double quantidadeAtual = 0;
                                    // Never changed afterwards. The summed fuel row has no stored
                                    // hash of its own, so it is always created valid, and only the
                                    // fuel record's hash can mark its E2 line.
                                    bool hashCodeValido = true;

                                    if (ER0204PAFECF == true)
                                    {
                                        EstoqueCombustivelInicioDia estoqueCombustivelInicioDia = null;
                                        if (estoqueCombustiveisInicioDia != null)
                                        {
                                            // A fuel's start-of-day row is found by fuel Id, and
                                            // the first match is used.
                                            estoqueCombustivelInicioDia = estoqueCombustiveisInicioDia.FirstOrDefault(e => (e.Combustivel.Id == combustivel.Id));
                                        }

                                        // A fuel with no start-of-day row is written with quantity
                                        // zero and a fresh hash.
                                        if (estoqueCombustivelInicioDia == null)
                                        {
                                            estoqueCombustivelInicioDia = new EstoqueCombustivelInicioDia()
                                            {
                                                Combustivel = combustivel,
                                                Quantidade = 0
                                            };

                                            estoqueCombustivelInicioDia.HashCodePAFECF = GerarHashCodePAFECF(estoqueCombustivelInicioDia);
                                        }

                                        listaProdutosComERegistroPAFECFGerado.Add(new ItemEstoqueParcial()
                                        {
                                            EstoqueCombustivelInicioDia = estoqueCombustivelInicioDia
                                        });
                                    }
                                    else
                                    {
                                        //---Calcula a quantidade somando com o dos lançamentos dos tanques
                                        if (estoquesTanqueCombustiveis != null)
                                        {
                                            // Every tank row is scanned for each fuel, and only
                                            // rows of the current fuel add to the total. Tanks
                                            // holding 1000.125 and 500.125 of the same fuel sum to
                                            // 1500.250.
                                            foreach (var estoqueTanque in estoquesTanqueCombustiveis)
                                            {
                                                if ((estoqueTanque.IdCombustivel == combustivel.Id) && (estoqueTanque.IdCombustivel == combustivel.Id))
                                                {
                                                    // Tank quantities for this fuel are summed and
                                                    // rounded to three decimals after each addition.
                                                    quantidadeAtual = Math.Round(quantidadeAtual + estoqueTanque.Quantidade, 3);
                                                }
                                            }
                                        }

                                        //---Deduz da quantidade os abastecimentos pendentes realizados após a última medição física

                                        double quantidadeAbastecimentosPendentes = 0;

                                        if ((somaQtdAbastecimentosPendentesRealizadosAposUltimaMedicaoFisicaPorCombustivel != null) && (somaQtdAbastecimentosPendentesRealizadosAposUltimaMedicaoFisicaPorCombustivel.ContainsKey(combustivel.Id) == true))
                                        {
                                            // A fuel missing from the dictionary has nothing taken
                                            // off its tank total.
                                            quantidadeAbastecimentosPendentes = somaQtdAbastecimentosPendentesRealizadosAposUltimaMedicaoFisicaPorCombustivel[combustivel.Id];
                                        }

                                        // Pending fuellings are subtracted from the tank total.
                                        // With 1500.250 in the tanks and 20.500 pending, 1479.750
                                        // is written.
                                        double quantidadeRetiradaAbastecimentosPendenteNaoRealizados = Math.Round(quantidadeAtual - quantidadeAbastecimentosPendentes, 3);

                                        // The summed row exists only in memory and is not saved.
                                        // Its quantity is the tank total after the pending
                                        // deduction.
                                        var estoqueSumarizadoCombustivel = new EstoqueSumarizadoCombustivel()
                                        {
                                            Combustivel = combustivel,
                                            Quantidade = quantidadeRetiradaAbastecimentosPendenteNaoRealizados
                                        };

                                        estoqueSumarizadoCombustivel.HashCodeValido = hashCodeValido;

                                        listaProdutosComERegistroPAFECFGerado.Add(new ItemEstoqueParcial()
                                        {
                                            EstoqueCombustivelAtual = estoqueSumarizadoCombustivel
                                        });
                                    }
                                }
                            }

                            //---Caso tenha solicitado a seleção dos produtos/combustíveis no estoque, solicita
                            if (geraEstoqueParcial == true)
                            {
                                // The grid reads the Codigo and Descricao properties of each item.
                                // These are the same values that are later written into the E2
                                // code and description fields.
                                var colunasItensSelecionar = new List<ColunaGridSelecao>();
                                colunasItensSelecionar.Add(new ColunaGridSelecao() { Descricao = "Código", TipoCampo = TiposCampoPesquisa.Texto, Propriedade = "Codigo" });
                                colunasItensSelecionar.Add(new ColunaGridSelecao() { Descricao = "Descrição", TipoCampo = TiposCampoPesquisa.HintDescricao, Propriedade = "Descricao" });

                                // The grid offers every built item. Cancelling or selecting
                                // nothing ends the whole generation with no file for this or any
                                // later ECF.
                                var retornoComunicacao = CacheDados.ComunicacaoUsuario.ApresentarGridPesquisa("Estoque Parcial", colunasItensSelecionar, listaProdutosComERegistroPAFECFGerado, "Selecione os produtos e combustíveis para a geração do arquivo", 1, true, null);
                                if (retornoComunicacao.Resultado != TiposRetornoComunicacaoUsuario.SucessoOk)
                                {
                                    return;
                                }
                                else
                                {
                                    // The selection replaces the full list, and later ECFs reuse
                                    // it as chosen here. Items left out of the selection get no E2
                                    // line in any file of this run.
                                    listaProdutosComERegistroPAFECFGerado = (retornoComunicacao.Conteudo as IList<object>).Cast<ItemEstoqueParcial>().ToList();
                                    if (listaProdutosComERegistroPAFECFGerado.IsNullOrEmpty() == true)
                                    {
                                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum produto ou combustível foi selecionado", TiposMensagem.Advertencia);
                                        return;
                                    }
                                    else
                                    {
                                        // The status text is shown again after the grid closes,
                                        // before the E2 lines are written.
                                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Gerando arquivo 'Registros do PAF-ECF'");
                                    }
                                }
                            }
                        }

                        // With no products and no fuels in force, the list is empty and no E2 line
                        // is written.
                        if (listaProdutosComERegistroPAFECFGerado.IsNullOrEmpty() == false)
                        {
                            // Lines are written ordered by each item's sort property, not in the
                            // order they were built.
                            foreach (var itemEstoque in listaProdutosComERegistroPAFECFGerado.OrderBy(i => i.PropriedadeParaOrdenacao))
                            {
                                // These defaults hold only until one of the four branches below
                                // assigns them. An item with none of the four set never uses them,
                                // because it is skipped.
                                string siglaUnidadeMedida = String.Empty;
                                double qtdAtualEstoque = 0;

                                // Starts as failed. An item with none of the four stock kinds set
                                // is skipped. For the others, the stock row hash is checked first
                                // and then the hash of its product or fuel.
                                verificarIntegridadeCRC = false;
                                if (itemEstoque.EstoqueProdutoAtual != null)
                                {
                                    // Product rows take the product's unit. The fuel branches
                                    // below take the unit from the fuel type instead.
                                    siglaUnidadeMedida = itemEstoque.EstoqueProdutoAtual.Produto.SiglaUnidadeMedida;
                                    qtdAtualEstoque = itemEstoque.EstoqueProdutoAtual.Quantidade;

                                    // The stock row must match first. Only then is the product
                                    // hash compared, so a failed stock row is marked without
                                    // checking its product.
                                    verificarIntegridadeCRC = (GerarHashCodePAFECF(itemEstoque.EstoqueProdutoAtual) == itemEstoque.EstoqueProdutoAtual.HashCodePAFECF);
                                    if (verificarIntegridadeCRC == true)
                                    {
                                        verificarIntegridadeCRC = (GerarHashCodePAFECF(itemEstoque.EstoqueProdutoAtual.Produto) == itemEstoque.EstoqueProdutoAtual.Produto.HashCodePAFECF);
                                    }
                                }
                                else if (itemEstoque.EstoqueCombustivelAtual != null)
                                {
                                    siglaUnidadeMedida = itemEstoque.EstoqueCombustivelAtual.Combustivel.Tipo.SiglaUnidadeMedida;
                                    qtdAtualEstoque = itemEstoque.EstoqueCombustivelAtual.Quantidade;

                                    // For summed fuel rows this is the true value set when the row
                                    // was built, so the fuel record's hash is what decides.
                                    verificarIntegridadeCRC = itemEstoque.EstoqueCombustivelAtual.HashCodeValido;
                                    if (verificarIntegridadeCRC == true)
                                    {
                                        verificarIntegridadeCRC = (GerarHashCodePAFECF(itemEstoque.EstoqueCombustivelAtual.Combustivel) == itemEstoque.EstoqueCombustivelAtual.Combustivel.HashCodePAFECF);
                                    }
                                }
                                else if (itemEstoque.EstoqueProdutoInicioDia != null)
                                {
                                    siglaUnidadeMedida = itemEstoque.EstoqueProdutoInicioDia.Produto.SiglaUnidadeMedida;
                                    qtdAtualEstoque = itemEstoque.EstoqueProdutoInicioDia.Quantidade;

                                    verificarIntegridadeCRC = (GerarHashCodePAFECF(itemEstoque.EstoqueProdutoInicioDia) == itemEstoque.EstoqueProdutoInicioDia.HashCodePAFECF);
                                    if (verificarIntegridadeCRC == true)
                                    {
                                        verificarIntegridadeCRC = (GerarHashCodePAFECF(itemEstoque.EstoqueProdutoInicioDia.Produto) == itemEstoque.EstoqueProdutoInicioDia.Produto.HashCodePAFECF);
                                    }
                                }
                                else if (itemEstoque.EstoqueCombustivelInicioDia != null)
                                {
                                    siglaUnidadeMedida = itemEstoque.EstoqueCombustivelInicioDia.Combustivel.Tipo.SiglaUnidadeMedida;
                                    qtdAtualEstoque = itemEstoque.EstoqueCombustivelInicioDia.Quantidade;

                                    verificarIntegridadeCRC = (GerarHashCodePAFECF(itemEstoque.EstoqueCombustivelInicioDia) == itemEstoque.EstoqueCombustivelInicioDia.HashCodePAFECF);
                                    if (verificarIntegridadeCRC == true)
                                    {
                                        verificarIntegridadeCRC = (GerarHashCodePAFECF(itemEstoque.EstoqueCombustivelInicioDia.Combustivel) == itemEstoque.EstoqueCombustivelInicioDia.Combustivel.HashCodePAFECF);
                                    }
                                }
                                else
                                {
                                    continue;
                                }

                                if (verificarIntegridadeCRC == false)
                                {
                                    // Only spaces are replaced. A unit with no spaces, such as
                                    // "KG", shows the failure only through the marker filler of
                                    // this field.
                                    siglaUnidadeMedida = siglaUnidadeMedida.Replace(' ', CARACTERE_NAO_ASCII);
                                }

                                linhaArquivoFiscal = new LinhaArquivoFiscal();
                                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "E2"));
                                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, empresa.CNPJ));
                                // Code and description come from the item itself, not from the
                                // product or fuel record read above.
                                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 14, itemEstoque.Codigo));
                                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 50, itemEstoque.Descricao));
                                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 6, siglaUnidadeMedida, ((verificarIntegridadeCRC == true) ? CARACTERE_VALIDO : CARACTERE_NAO_ASCII)));

                                // The sign goes in its own one-character field before the
                                // quantity.
                                if (qtdAtualEstoque < 0)
                                {
                                    // The quantity field below gets the signed value. A quantity
                                    // of -3.5 gives "-" here and -3500 after the shift to
                                    // thousandths, since the sign is not removed before
                                    // multiplying.
                                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "-"));
                                }
                                else
                                {
                                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "+"));
                                }

                                // The quantity is written in thousandths: 12.345 becomes 12345.
                                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, Math.Round((qtdAtualEstoque * 1000), 0)));

                                linhasArquivoFiscal.Add(linhaArquivoFiscal);
                            }
                        }
                    }

                    //---REGISTRO E3
                    Data.ECF ecfDemaisRegistros = null;
                    // Stays at DateTime.MinValue when no branch below assigns it.
                    DateTime usadoValidacaoECFAtualizacao = DateTime.MinValue;
                    string preferenciasECFAtual = null;
                    bool usouDadosOriginaisExibicaoECF = false;
                    // In the ER0204PAFECF path no document hash is checked, so this flag is still
                    // true when E3 is built there. Only the ECF hash check in the lookup branch
                    // can lower it.
                    verificarIntegridadeCRC = true;

                    // With the flag on, E3 comes from the last stock update saved in the system
                    // settings, not from the first document of the day.
                    if (ER0204PAFECF == true)
                    {
                        // An empty or blank setting leaves ecfDemaisRegistros null and
                        // usouDadosOriginaisExibicaoECF false, so no E3 line is written.
                        preferenciasECFAtual = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.UltimaAtualizacaoEstoqueECF);
                        if (preferenciasECFAtual.IsNullOrTrimEmpty() == false)
                        {
                            string[] valoresVetorPreferencias = preferenciasECFAtual.Split('|');
                            // A three-part value holds a date and time and the ECF Id. Any other
                            // shape is read as the ECF data originally shown and is written as it
                            // is, without looking up an ECF.
                            if (valoresVetorPreferencias.Length == 3)
                            {
                                string dataHoraAtualizacao = valoresVetorPreferencias[0];
                                // The second part is read as the ECF Id, and the first part is
                                // parsed as the date and time just below. The third part is not
                                // read here.
                                int idECFDocumentoAtualizacaoEstoque = valoresVetorPreferencias[1].ToInt32();
                                // The date must match "dd/MM/yyyy HH:mm:ss" exactly. If it does
                                // not, no ECF is looked up and no E3 line is written.
                                if (DateTime.TryParseExact(dataHoraAtualizacao, "dd/MM/yyyy HH:mm:ss", null, DateTimeStyles.None, out usadoValidacaoECFAtualizacao) == true)
                                {
                                    // SingleOrDefault gives null when no ECF has that Id, and then
                                    // no E3 line is written.
                                    ecfDemaisRegistros = Sistema.Sessao.QueryOver<Data.ECF>().Where(e => (e.Id == idECFDocumentoAtualizacaoEstoque)).SingleOrDefault();
                                }
                            }
                            else
                            {
                                // The original-data branch further down reads parts 0 to 5 of the
                                // same value. This shape therefore needs at least six
                                // pipe-separated parts.
                                usouDadosOriginaisExibicaoECF = true;
                            }
                        }
                    }
                    else
                    {
                        // With the flag off, E3 is based on the first document of the current day.
                        // A sale gives its ECF start time and a non-fiscal document gives its
                        // closing time, and that document's hash decides the flag.
                        var primeiraVendaDiaAtual = ECF.ObterPrimeiroDocumentoDiaAtual();
                        if (primeiraVendaDiaAtual != null)
                        {
                            // The first document of the current day is either a sale or, in every
                            // other case, handled as an ECF document.
                            if (primeiraVendaDiaAtual is Data.Venda)
                            {
                                var venda = primeiraVendaDiaAtual as Data.Venda;

                                usadoValidacaoECFAtualizacao = venda.DataHoraInicioOperacaoECF;

                                if (verificarIntegridadeCRC == true)
                                {
                                    verificarIntegridadeCRC = (venda.HashCodePAFECF == GerarHashCodePAFECF(venda));
                                }

                                // The ECF is reloaded from the sale's ECF Id, which can differ
                                // from the ECF of the current loop pass.
                                ecfDemaisRegistros = DAO.RecuperarUnico<Data.ECF>(venda.ECF.Id);
                            }
                            else
                            {
                                var documento = primeiraVendaDiaAtual as DocumentoECF;

                                // For a non-fiscal document its closing time is used, because
                                // there is no ECF start time to take.
                                usadoValidacaoECFAtualizacao = documento.DataHoraEncerramentoDocumento;

                                if (verificarIntegridadeCRC == true)
                                {
                                    verificarIntegridadeCRC = (documento.HashCodePAFECF == GerarHashCodePAFECF(documento));
                                }

                                ecfDemaisRegistros = DAO.RecuperarUnico<Data.ECF>(documento.ECF.Id);
                            }
                        }
                    }

                    // No E3 line is written when no ECF could be found and the original data is
                    // not being used.
                    if ((ecfDemaisRegistros != null) || (usouDadosOriginaisExibicaoECF == true))
                    {
                        //---Caso esteja utilizando os dados originalmente exibidos no ECF
                        if (usouDadosOriginaisExibicaoECF == true)
                        {
                            // The stored value is split again, because the earlier array existed
                            // only inside the lookup block.
                            var valoresVetorPreferencias = preferenciasECFAtual.Split('|');

                            string dataHoraOriginal = valoresVetorPreferencias[0];
                            string numeroSerieOriginal = valoresVetorPreferencias[1];
                            string indicadorMFOriginal = valoresVetorPreferencias[2];
                            string tipoECFOriginal = valoresVetorPreferencias[3];
                            string fabricanteECFOriginal = valoresVetorPreferencias[4];
                            string modeloECFOriginal = valoresVetorPreferencias[5];

                            // The parse result is ignored. If the text does not match the format,
                            // the out value is DateTime.MinValue, and that is what the date and
                            // time fields receive.
                            DateTime.TryParseExact(dataHoraOriginal, "dd/MM/yyyy HH:mm:ss", null, DateTimeStyles.None, out usadoValidacaoECFAtualizacao);

                            linhaArquivoFiscal = new LinhaArquivoFiscal();
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "E3"));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, numeroSerieOriginal));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, (indicadorMFOriginal ?? String.Empty).Trim()));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 7, tipoECFOriginal));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, fabricanteECFOriginal));
                            // No check runs in this branch, so the model field here keeps the
                            // normal filler.
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, modeloECFOriginal, ((verificarIntegridadeCRC == true) ? CARACTERE_VALIDO : CARACTERE_NAO_ASCII)));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, usadoValidacaoECFAtualizacao));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Hora, 6, usadoValidacaoECFAtualizacao));

                            linhasArquivoFiscal.Add(linhaArquivoFiscal);
                        }
                        else
                        {
                            // The ECF record's own hash is only checked if the document check
                            // passed.
                            if (verificarIntegridadeCRC == true)
                            {
                                verificarIntegridadeCRC = (ecfDemaisRegistros.HashCodePAFECF == GerarHashCodePAFECF(ecfDemaisRegistros));
                            }

                            var tabelaCodigoModelo00 = TabelaNacionalCodigosECF.ObterDadosTabelaNacionalECFs(ecfDemaisRegistros.CodigoNacional);
                            // Looked up again because ecfDemaisRegistros can be a different ECF
                            // from the one in the current pass.
                            var descricaoModeloECF00 = (tabelaCodigoModelo00 == null ? ecfDemaisRegistros.Modelo : tabelaCodigoModelo00.DescricaoModeloTabela);

                            if (verificarIntegridadeCRC == false)
                            {
                                descricaoModeloECF00 = descricaoModeloECF00.Replace(' ', CARACTERE_NAO_ASCII);
                            }

                            linhaArquivoFiscal = new LinhaArquivoFiscal();
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "E3"));
                            // Serial, MF indicator, type and manufacturer come from the looked-up
                            // ECF record, not from the ECF of the current pass.
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, ecfDemaisRegistros.NumeroSerie));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, (ecfDemaisRegistros.IndicadorMFAdicional ?? String.Empty).Trim()));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 7, ecfDemaisRegistros.Tipo));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, ecfDemaisRegistros.NomeFabricante));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, descricaoModeloECF00, ((verificarIntegridadeCRC == true) ? CARACTERE_VALIDO : CARACTERE_NAO_ASCII)));
                            // The date and time come from the first document of the day or from
                            // the stored setting, whichever branch filled the value.
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, usadoValidacaoECFAtualizacao));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Hora, 6, usadoValidacaoECFAtualizacao));

                            linhasArquivoFiscal.Add(linhaArquivoFiscal);
                        }
                    }

                    //---REGISTRO B2 
                    foreach (var manutencao in manutencoes.OrderBy(m => m.DataHora).ThenBy(m => m.Bico.AutomacaoPonto.ToInt32()).ThenBy(m => m.Bico.Id))
                    {
                        // Maintenance is visited by date and time, then pump point number, then
                        // nozzle Id. The list is not filtered by ECF, so every file repeats the
                        // same B2 lines. Each record resets the flag and is judged by its own hash
                        // only.
                        verificarIntegridadeCRC = true;
                        if (verificarIntegridadeCRC == true)
                        {
                            verificarIntegridadeCRC = (manutencao.HashCodePAFECF == GerarHashCodePAFECF(manutencao));
                        }

                        string motivoManutencaoAux = manutencao.Motivo;
                        if (verificarIntegridadeCRC == false)
                        {
                            motivoManutencaoAux = motivoManutencaoAux.Replace(' ', CARACTERE_NAO_ASCII);
                        }

                        linhaArquivoFiscal = new LinhaArquivoFiscal();
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "B2"));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, empresa.CNPJ));
                        // The pump point text is converted to an integer before going into a
                        // three-position alphanumeric field. The nozzle Id follows in another
                        // three positions.
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, manutencao.Bico.AutomacaoPonto.ToInt32()));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, manutencao.Bico.Id));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, manutencao.DataHora));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Hora, 6, manutencao.DataHora));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 50, motivoManutencaoAux, ((verificarIntegridadeCRC == true) ? CARACTERE_VALIDO : CARACTERE_NAO_ASCII)));
                        // The company CNPJ and the technician CPF in these fields come from the
                        // maintenance record, not from the company read at the start.
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, manutencao.CNPJ_Empresa));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 11, manutencao.CPF_Tecnico));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 15, manutencao.NumeroLacreRemovido));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 15, manutencao.NumeroLacreAplicado));
                        // Totalizer readings before and after the maintenance, each in a
                        // 15-position numeric field.
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 15, manutencao.EncerranteAnterior));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 15, manutencao.EncerrantePosterior));

                        linhasArquivoFiscal.Add(linhaArquivoFiscal);
                    }

                    //---REGISTRO C2
                    var abastecimentosGenericos = new List<AbastecimentoGenerico>();
                    // C2 covers every automation fuelling in the period, whether or not it was
                    // sold.
                    listaAbastecimentosAutomacao.ForEach(aa => abastecimentosGenericos.Add(new AbastecimentoGenerico(aa)));

                    // ECFs are loaded once per Id and put back on the sale item, so each C2 line
                    // gets the full ECF record without querying the same ECF again.
                    var cachePorECF = new Dictionary<int, Data.ECF>();
                    // Ordered by pump number, then nozzle number, then initial totalizer reading,
                    // so each nozzle's fuellings appear in reading order.
                    foreach (var abastecimento in abastecimentosGenericos.OrderBy(a => a.NumeroBomba).ThenBy(a => a.NumeroBico).ThenBy(a => a.EncerranteInicial))
                    {
                        // Both stay null when nothing matches, and the C2 line is still written
                        // for the unsold fuelling.
                        ItemVenda itemVenda = null;
                        var itemVendaManual = (ItemVendaLancamentoManual)null;

                        if (abastecimento.AbastecimentoAutomacao != null)
                        {
                            if (listaItemVendaComAbastecimentoAutomacao.IsNullOrEmpty() == false)
                            {
                                // The first item linked to the fuelling is used. Both a sale item
                                // and a manual item may be found; both go to the C2 line.
                                itemVenda = listaItemVendaComAbastecimentoAutomacao.FirstOrDefault(i => (i.AbastecimentoAutomacao.Id == abastecimento.AbastecimentoAutomacao.Id));
                            }

                            if (listaItemVendaLancamentoManualComAbastecimentoAutomacao.IsNullOrEmpty() == false)
                            {
                                // Manual items are matched through their Abastecimento reference
                                // against the automation fuelling Id.
                                itemVendaManual = listaItemVendaLancamentoManualComAbastecimentoAutomacao.FirstOrDefault(i => (i.Abastecimento.Id == abastecimento.AbastecimentoAutomacao.Id));
                            }
                        }

                        // The ECF is only reloaded for finished fuellings whose sale has a saved
                        // ECF.
                        if ((abastecimento.Situacao == SituacoesAbastecimentoAutomacao.Finalizado) && (itemVenda != null) && (itemVenda.Venda != null) && (itemVenda.Venda.ECF != null) && (itemVenda.Venda.ECF.Id > 0))
                        {
                            // Three finished fuellings sold on the ECF with Id 4 trigger one load.
                            // The second and third reuse the cached record.
                            if (cachePorECF.ContainsKey(itemVenda.Venda.ECF.Id) == false)
                            {
                                cachePorECF.Add(itemVenda.Venda.ECF.Id, DAO.RecuperarUnico<Data.ECF>(itemVenda.Venda.ECF.Id));
                            }

                            // The sale's ECF reference is replaced in memory by the loaded record,
                            // so every sale of that ECF shares one instance.
                            itemVenda.Venda.ECF = cachePorECF[itemVenda.Venda.ECF.Id];
                        }

                        // Finished or not, every fuelling becomes one C2 line. The reloaded ECF
                        // reaches the helper only through the sale item.
                        linhaArquivoFiscal = gerarLinhaRegistroC2TabelaAbastecimentoAutomacao(abastecimento, itemVenda, empresa.CNPJ, itemVendaManual);
                        linhasArquivoFiscal.Add(linhaArquivoFiscal);
                    }

                    // S2 lines are held here, apart from the file list, until every tab has been
                    // processed.
                    var linhasRegistroS01Comparacao = new List<LinhaArquivoFiscal>();
                    var linhasRegistroS01Itens = new List<LinhaArquivoFiscal>();

                    //---REGISTROS S2 e S3
                    if (fichasPreConta.IsNullOrEmpty() == false)
                    {
                        // Open tabs are ordered by the CPU start time of their pre-bill.
                        foreach (var fichaPreConta in fichasPreConta.OrderBy(f => f.PreConta.DataHoraInicioOperacaoCPU))
                        {
                            verificarIntegridadeCRC = !(fichaPreConta.PreConta.HashCodePAFECF == GerarHashCodePAFECF(fichaPreConta.PreConta));

                            //---Novo REGISTRO S2 de FICHA DE CONSUMO
                            linhaArquivoFiscal = new LinhaArquivoFiscal();
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "S2"));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, empresa.CNPJ));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, fichaPreConta.PreConta.DataHoraInicioOperacaoCPU));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Hora, 6, fichaPreConta.PreConta.DataHoraInicioOperacaoCPU));

                            if (verificarIntegridadeCRC == true)
                            {
                                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 13, fichaPreConta.Id.ToString().PadLeft(13, CARACTERE_NAO_ASCII), CARACTERE_NAO_ASCII));
                            }
                            else
                            {
                                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, fichaPreConta.Id));
                            }

                            // The net total is written in cents: 45.90 becomes 4590.
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, Math.Round(fichaPreConta.PreConta.ValorTotalLiquido * 100, 0)));

                            int contadorOrdemOperacao = 0;
                            string numeroSeriePreConta = string.Empty;

                            // Without a linked conference report, the operation counter is written
                            // as zero and the serial number as empty.
                            if ((fichaPreConta.PreConta.RelatorioConferenciaPreConta != null) && (fichaPreConta.PreConta.RelatorioConferenciaPreConta.Id > 0))
                            {
                                contadorOrdemOperacao = fichaPreConta.PreConta.RelatorioConferenciaPreConta.ContadorOrdemOperacao;
                                // The serial comes from the ECF of the conference report, which
                                // can differ from the ECF of the current pass.
                                numeroSeriePreConta = fichaPreConta.PreConta.RelatorioConferenciaPreConta.ECF.NumeroSerie;
                            }

                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, contadorOrdemOperacao));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 20, numeroSeriePreConta));

                            // Turns true on the first active item, and that decides whether the S2
                            // line is kept.
                            bool algumItemPreContaAberto = false;

                            // Only active items of the pre-bill give S3 lines, ordered by item
                            // number.
                            foreach (var itemPreConta in fichaPreConta.PreConta.Itens.OrderBy(i => i.NumeroItem))
                            {
                                if (itemPreConta.Situacao == SituacoesItemVenda.Ativo)
                                {
                                    verificarIntegridadeCRC = !(itemPreConta.HashCodePAFECF == GerarHashCodePAFECF(itemPreConta));

                                    //---Novo REGISTRO S3
                                    var linhaArquivoFiscal2 = new LinhaArquivoFiscal();
                                    linhaArquivoFiscal2.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "S3"));
                                    linhaArquivoFiscal2.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, empresa.CNPJ));
                                    linhaArquivoFiscal2.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, fichaPreConta.PreConta.DataHoraInicioOperacaoCPU));
                                    linhaArquivoFiscal2.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Hora, 6, fichaPreConta.PreConta.DataHoraInicioOperacaoCPU));

                                    if (verificarIntegridadeCRC == true)
                                    {
                                        linhaArquivoFiscal2.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 13, fichaPreConta.Id.ToString().PadLeft(13, CARACTERE_NAO_ASCII), CARACTERE_NAO_ASCII));
                                    }
                                    else
                                    {
                                        linhaArquivoFiscal2.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, fichaPreConta.Id));
                                    }

                                    linhaArquivoFiscal2.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 14, itemPreConta.CodigoFiscal));
                                    linhaArquivoFiscal2.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 100, itemPreConta.DescricaoItem));
                                    // Quantity in thousandths, rounded to a whole number: 1.5
                                    // units are written as 1500.
                                    linhaArquivoFiscal2.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 7, Math.Round(itemPreConta.Quantidade * 1000, 0)));
                                    linhaArquivoFiscal2.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, itemPreConta.SiglaUnidadeMedida));

                                    // Fuel totals use three decimals and other items two. The
                                    // truncated unit price is then written in thousandths.
                                    int numeroCasasDecimaisValorTotalItens = ((itemPreConta.Combustivel != null) && (itemPreConta.Combustivel.Id > 0)) ? 3 : 2;
                                    var precoVendaUnitarioTruncado = PDV.CalcularPrecoUnitarioUsandoTruncamentoValores(itemPreConta.ValorTotal, itemPreConta.Quantidade, numeroCasasDecimaisValorTotalItens);

                                    // The truncated unit price is written in thousandths: 4.999
                                    // becomes 4999.
                                    linhaArquivoFiscal2.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, Math.Round(precoVendaUnitarioTruncado * 1000, 0)));
                                    linhaArquivoFiscal2.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, 3));
                                    linhaArquivoFiscal2.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, 3));

                                    // S3 lines are added only for active items, so a tab with no
                                    // active items leaves neither an S2 nor an S3 line.
                                    linhasRegistroS01Itens.Add(linhaArquivoFiscal2);

                                    algumItemPreContaAberto = true;
                                }
                            }

                            // An S2 line is only kept when its tab has at least one active item.
                            if (algumItemPreContaAberto == true)
                            {
                                // Tabs are processed in start-time order, so both the S2 block and
                                // the S3 block keep that order.
                                linhasRegistroS01Comparacao.Add(linhaArquivoFiscal);
                            }
                        }

                        // All S2 lines go into the file before all S3 lines, not one tab after
                        // another.
                        if (linhasRegistroS01Comparacao.Count > 0)
                        {
                            // Nothing is added when no tab had an active item.
                            linhasArquivoFiscal.AddRange(linhasRegistroS01Comparacao);
                            linhasArquivoFiscal.AddRange(linhasRegistroS01Itens);
                        }
                    }
                }

                //---Verifica a integridade do ECF
                bool ecfIntegro = (ecf.HashCodePAFECF == GerarHashCodePAFECF(ecf));
                // The ECF hash is computed once per pass. It is the starting flag of R01 to R03,
                // the ECF coupon R04 and R05 lines, R06, and the payment R07 lines, so a failed
                // ECF marks all of them.
                verificarIntegridadeCRC = ecfIntegro;

                //---REGISTRO R01        
                var descricaoModeloECFRZ = descricaoModeloECF;

                if (verificarIntegridadeCRC == true)
                {
                    // R01 is also marked when the company record fails its check.
                    verificarIntegridadeCRC = (empresa.HashCodePAFECF == GerarHashCodePAFECF(empresa));
                }

                if (verificarIntegridadeCRC == false)
                {
                    // The model text is the one field of R01 that shows a failed ECF or company
                    // check.
                    descricaoModeloECFRZ = descricaoModeloECF.Replace(' ', CARACTERE_NAO_ASCII);
                }

                linhaArquivoFiscal = new LinhaArquivoFiscal();
                // R01 comes right after the S records, or right after U1 when the A2 to S3 block
                // was skipped.
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, "R01"));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, ecf.NumeroSerie));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, (ecf.IndicadorMFAdicional ?? String.Empty).Trim()));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 7, ecf.Tipo));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, ecf.NomeFabricante));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, descricaoModeloECFRZ, ((verificarIntegridadeCRC == true) ? CARACTERE_VALIDO : CARACTERE_NAO_ASCII)));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 10, ecf.VersaoFirmware));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, ecf.DataHoraGravacaoFirmware));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Hora, 6, ecf.DataHoraGravacaoFirmware));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 3, ecf.NumeroECF));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, empresa.CNPJ));
                // Only letters and digits of the state registration are kept, so dots, dashes and
                // slashes are dropped.
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 14, empresa.InscricaoEstadual.ObterApenasLetrasENumeros()));
                // The software house data, application name, version and the hash of the
                // authenticated file list come from the running application, not from the ECF.
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, Sistema.InformacoesAplicativo.CNPJ_SoftwareHouse_PAFECF));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 14, Sistema.InformacoesAplicativo.IE_SoftwareHouse_PAFECF.ObterApenasLetrasENumeros()));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, Sistema.InformacoesAplicativo.IM_SoftwareHouse_PAFECF.ObterApenasLetrasENumeros()));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 40, Sistema.InformacoesAplicativo.NomeFantasiaSoftwareHouse_PAFECF));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 40, Util.ApplicationName));
                // The application version is formatted with the number of digits set in
                // CacheDados.
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 10, Sistema.Versao.ToString(CacheDados.NumeroDigitosVersaoApresentados)));
                // Dashes are removed from the file-list hash so it fits the 32-character field; a
                // null hash is written as empty.
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 32, (Sistema.CodigoMD5ListaArquivosAutenticados == null ? String.Empty : Sistema.CodigoMD5ListaArquivosAutenticados.Replace("-", ""))));
                // Start and end of the file period. With a reduction passed, both are its movement
                // date.
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, dataInicial));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, dataFinal));
                // Only letters and digits of the requirements version are kept.
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, CacheDados.VersaoEspecificacaoRequisitosPAFECF.ObterApenasLetrasENumeros()));

                linhasArquivoFiscal.Add(linhaArquivoFiscal);

                //---REGISTROS R02 e R03
                var linhasArquivoFiscalJutandas = new List<LinhaArquivoFiscal>();
                // R02 lines are added to the file as they are made, while R03 lines are collected
                // apart, so every R02 comes before every R03.
                foreach (var reducaoZ in reducoesZ)
                {
                    // Each reduction starts again from the ECF result, so one failed reduction
                    // does not mark the next one.
                    verificarIntegridadeCRC = ecfIntegro;
                    // A reduction that fails marks its R02 line and every R03 line under it.
                    bool reducaoZIntegra = (reducaoZ.HashCodePAFECF == GerarHashCodePAFECF(reducaoZ));

                    var descricaoModeloECFJunta = descricaoModeloECF;

                    if (verificarIntegridadeCRC == true)
                    {
                        verificarIntegridadeCRC = reducaoZIntegra;
                    }

                    if (verificarIntegridadeCRC == false)
                    {
                        descricaoModeloECFJunta = descricaoModeloECF.Replace(' ', CARACTERE_NAO_ASCII);
                    }

                    var linhaArquivoFiscalAux = new LinhaArquivoFiscal();
                    linhaArquivoFiscalAux.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, "R02"));
                    linhaArquivoFiscalAux.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, ecf.NumeroSerie));
                    linhaArquivoFiscalAux.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, (ecf.IndicadorMFAdicional ?? String.Empty).Trim()));
                    linhaArquivoFiscalAux.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, descricaoModeloECFJunta, ((verificarIntegridadeCRC == true) ? CARACTERE_VALIDO : CARACTERE_NAO_ASCII)));
                    linhaArquivoFiscalAux.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, reducaoZ.NumeroUsuarioECF));
                    linhaArquivoFiscalAux.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 6, reducaoZ.ContadorReducaoZ));
                    linhaArquivoFiscalAux.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, reducaoZ.ContadorOrdemOperacao));
                    linhaArquivoFiscalAux.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 6, reducaoZ.ContadorReinicioOperacao));
                    linhaArquivoFiscalAux.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, reducaoZ.DataMovimento));
                    linhaArquivoFiscalAux.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, reducaoZ.DataHoraEmissao));
                    linhaArquivoFiscalAux.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Hora, 6, reducaoZ.DataHoraEmissao));
                    // The gross total is written in cents, rounded to whole units.
                    linhaArquivoFiscalAux.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, Math.Round(reducaoZ.TotalVendaBruta * 100, 0)));
                    // The last field of every R02 line is a fixed "S".
                    linhaArquivoFiscalAux.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "S"));

                    linhasArquivoFiscal.Add(linhaArquivoFiscalAux);

                    //---REGISTRO R03
                    foreach (var totalizadorParcial in reducaoZ.TotalizadoresParciais.OrderBy(t => t.CodigoFisco))
                    {
                        // Totalizers of a reduction come in fiscal code order. Each starts from
                        // the ECF result, then the reduction result, then its own hash, so a
                        // failed totalizer marks only its own R03 line.
                        verificarIntegridadeCRC = ecfIntegro;
                        var descricaoModeloECFTotalizador = descricaoModeloECF;

                        if (verificarIntegridadeCRC == true)
                        {
                            verificarIntegridadeCRC = reducaoZIntegra;
                        }

                        if (verificarIntegridadeCRC == true)
                        {
                            verificarIntegridadeCRC = (totalizadorParcial.HashCodePAFECF == GerarHashCodePAFECF(totalizadorParcial));
                        }

                        if (verificarIntegridadeCRC == false)
                        {
                            descricaoModeloECFTotalizador = descricaoModeloECF.Replace(' ', CARACTERE_NAO_ASCII);
                        }

                        var linhaArquivoFiscal41 = new LinhaArquivoFiscal();
                        linhaArquivoFiscal41.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, "R03"));
                        linhaArquivoFiscal41.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, ecf.NumeroSerie));
                        linhaArquivoFiscal41.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, (ecf.IndicadorMFAdicional ?? String.Empty).Trim()));
                        linhaArquivoFiscal41.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, descricaoModeloECFTotalizador, ((verificarIntegridadeCRC == true) ? CARACTERE_VALIDO : CARACTERE_NAO_ASCII)));
                        linhaArquivoFiscal41.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, reducaoZ.NumeroUsuarioECF));
                        linhaArquivoFiscal41.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 6, reducaoZ.ContadorReducaoZ));
                        linhaArquivoFiscal41.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 7, totalizadorParcial.CodigoFisco));
                        // Cents, with two decimals kept after rounding: 150.75 becomes 15075.
                        linhaArquivoFiscal41.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, Math.Round(totalizadorParcial.ValorTotalizador * 100, 2)));

                        linhasArquivoFiscalJutandas.Add(linhaArquivoFiscal41);
                    }
                }

                //---REGISTROS R03
                linhasArquivoFiscal.AddRange(linhasArquivoFiscalJutandas);

                //---REGISTROS R04 e R05 (cupons fiscais)
                var linhasRegistrosR04 = new List<LinhaArquivoFiscal>();
                // Both lists fill in the order of the merged sales list, so R04 and R05 lines
                // follow the ECF user number and CCF order set earlier.
                var linhasRegistrosR05 = new List<LinhaArquivoFiscal>();

                // Only ECF coupons get R04 and R05 here; non-fiscal receipts and electronic
                // invoices in the same list are skipped.
                foreach (var venda in vendasFiscalESATECF)
                {
                    if ((venda.TipoVenda != TiposVenda.RecebimentoNaoFiscal) && (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.ECF))
                    {
                        var descricaoModeloECFVenda = descricaoModeloECF;
                        verificarIntegridadeCRC = ecfIntegro;
                        // Computed once per sale and reused as the starting point of each of its
                        // R05 lines.
                        bool vendaIntegra = (venda.HashCodePAFECF == GerarHashCodePAFECF(venda));

                        if (verificarIntegridadeCRC == true)
                        {
                            verificarIntegridadeCRC = vendaIntegra;
                        }

                        // The customer's hash is only checked when a registered or walk-in
                        // customer with a saved Id is linked.
                        if ((verificarIntegridadeCRC == true) && (venda.Cliente != null) && (venda.Cliente.Id > 0))
                        {
                            // The customer check runs only while the flag is still true, so a sale
                            // that already failed is not checked further.
                            verificarIntegridadeCRC = (venda.Cliente.HashCodePAFECF == GerarHashCodePAFECF(venda.Cliente));
                        }

                        if ((verificarIntegridadeCRC == true) && (venda.ClienteAvulso != null) && (venda.ClienteAvulso.Id > 0))
                        {
                            verificarIntegridadeCRC = (venda.ClienteAvulso.HashCodePAFECF == GerarHashCodePAFECF(venda.ClienteAvulso));
                        }

                        if (verificarIntegridadeCRC == false)
                        {
                            descricaoModeloECFVenda = descricaoModeloECF.Replace(' ', CARACTERE_NAO_ASCII);
                        }

                        linhaArquivoFiscal = new LinhaArquivoFiscal();
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, "R04"));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, ecf.NumeroSerie));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, (ecf.IndicadorMFAdicional ?? String.Empty).Trim()));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, descricaoModeloECFVenda, ((verificarIntegridadeCRC == true) ? CARACTERE_VALIDO : CARACTERE_NAO_ASCII)));
                        // The ECF user number comes from the ECF record of this pass, not from the
                        // sale.
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, ecf.NumeroUsuario));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, venda.NumeroCCF));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, venda.NumeroCOO));
                        // The date field takes only the date part of the ECF start time.
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, venda.DataHoraInicioOperacaoECF));

                        // A cancelled coupon writes zero for the subtotal and the total, but the
                        // subtotal discount is still written.
                        if (venda.Situacao == SituacoesVenda.Cancelada)
                        {
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, 0));
                        }
                        else
                        {
                            // The subtotal before discount is the net total plus the discount:
                            // 95.00 net with 5.00 off gives 100.00, written as 10000.
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, Math.Round((venda.ValorTotalLiquido + venda.ValorDescontoSubtotal) * 100, 2)));
                        }

                        // A cancelled coupon with 5.00 of subtotal discount writes 0 for the
                        // subtotal, 500 here, and 0 for the total.
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, Math.Round(venda.ValorDescontoSubtotal * 100, 2)));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "V"));
                        // A zero amount between two fixed "V" characters follows the discount on
                        // every ECF R04 line.
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, 0));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "V"));

                        if (venda.Situacao == SituacoesVenda.Cancelada)
                        {
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, 0));
                        }
                        else
                        {
                            // Net total in cents: 95.00 becomes 9500.
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, Math.Round(venda.ValorTotalLiquido * 100, 2)));
                        }

                        //---Indicador de cancelado?
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, ((venda.Situacao == SituacoesVenda.Cancelada) || (venda.Situacao == SituacoesVenda.Estornada)) ? "S" : "N"));
                        // A zero amount and a fixed "D" close the amount fields before the
                        // customer data.
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, 0));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "D"));

                        string nomeCliente = string.Empty;
                        string cpfCnpjCliente = string.Empty;

                        // A registered customer wins over a walk-in one. With neither, the name
                        // and document are empty.
                        if ((venda.Cliente != null) && (venda.Cliente.Id > 0))
                        {
                            nomeCliente = venda.Cliente.Nome;
                            cpfCnpjCliente = venda.Cliente.NumeroCPFCNPJ;
                        }
                        else if ((venda.ClienteAvulso != null) && (venda.ClienteAvulso.Id > 0))
                        {
                            nomeCliente = venda.ClienteAvulso.Nome;
                            cpfCnpjCliente = venda.ClienteAvulso.NumeroCPFCNPJ;
                        }

                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 40, nomeCliente));
                        // Only letters and digits of the CPF or CNPJ are kept, so punctuation
                        // typed with the document is dropped. With no customer the field stays
                        // empty.
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, cpfCnpjCliente.ObterApenasLetrasENumeros()));

                        // R04 lines are held apart, so the file can list all R04 lines before all
                        // R05 lines.
                        linhasRegistrosR04.Add(linhaArquivoFiscal);

                        //---REGISTRO R05
                        foreach (var itemVenda in venda.Itens.OrderBy(i => i.NumeroItem))
                        {
                            // Each item is marked if the ECF, the sale, the item, or its product,
                            // service, fuel or fuel type fails.
                            verificarIntegridadeCRC = ecfIntegro;
                            // Each item starts again from the ECF result, so one failed item does
                            // not mark the next item of the same sale.
                            var descricaoModeloECFItem = descricaoModeloECF;

                            if (verificarIntegridadeCRC == true)
                            {
                                verificarIntegridadeCRC = vendaIntegra;
                            }

                            if (verificarIntegridadeCRC == true)
                            {
                                verificarIntegridadeCRC = (itemVenda.HashCodePAFECF == GerarHashCodePAFECF(itemVenda));
                            }

                            if ((verificarIntegridadeCRC == true) && (itemVenda.Produto != null) && (itemVenda.Produto.Id > 0))
                            {
                                verificarIntegridadeCRC = (itemVenda.Produto.HashCodePAFECF == GerarHashCodePAFECF(itemVenda.Produto));
                            }

                            if ((verificarIntegridadeCRC == true) && (itemVenda.Servico != null) && (itemVenda.Servico.Id > 0))
                            {
                                verificarIntegridadeCRC = (itemVenda.Servico.HashCodePAFECF == GerarHashCodePAFECF(itemVenda.Servico));
                            }

                            if ((verificarIntegridadeCRC == true) && (itemVenda.Combustivel != null) && (itemVenda.Combustivel.Id > 0))
                            {
                                verificarIntegridadeCRC = (itemVenda.Combustivel.HashCodePAFECF == GerarHashCodePAFECF(itemVenda.Combustivel));

                                if ((verificarIntegridadeCRC == true) && (itemVenda.Combustivel.Tipo != null) && (itemVenda.Combustivel.Tipo.Id > 0))
                                {
                                    verificarIntegridadeCRC = (itemVenda.Combustivel.Tipo.HashCodePAFECF == GerarHashCodePAFECF(itemVenda.Combustivel.Tipo));
                                }
                            }

                            if (verificarIntegridadeCRC == false)
                            {
                                descricaoModeloECFItem = descricaoModeloECF.Replace(' ', CARACTERE_NAO_ASCII);
                            }

                            linhaArquivoFiscal = new LinhaArquivoFiscal();
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, "R05"));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, ecf.NumeroSerie));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, (ecf.IndicadorMFAdicional ?? String.Empty).Trim()));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, descricaoModeloECFItem, ((verificarIntegridadeCRC == true) ? CARACTERE_VALIDO : CARACTERE_NAO_ASCII)));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, ecf.NumeroUsuario));
                            // In R05 the COO comes before the CCF, the opposite order from R04.
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, venda.NumeroCOO));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, venda.NumeroCCF));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 3, itemVenda.NumeroItem));

                            string descricaoItem = string.Empty;
                            string codigoFiscalItem = string.Empty;

                            if ((itemVenda.Produto != null) && (itemVenda.Produto.Id > 0))
                            {
                                descricaoItem = itemVenda.Produto.Descricao;
                                // The fiscal code helper receives the entity type together with
                                // the product, service or fuel record.
                                codigoFiscalItem = Venda.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Produto, itemVenda.Produto);
                            }
                            else if ((itemVenda.Servico != null) && (itemVenda.Servico.Id > 0))
                            {
                                descricaoItem = itemVenda.Servico.Descricao;
                                codigoFiscalItem = Venda.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Servico, itemVenda.Servico);
                            }
                            else if ((itemVenda.Combustivel != null) && (itemVenda.Combustivel.Id > 0))
                            {
                                descricaoItem = itemVenda.Combustivel.Descricao;
                                // Fuel items take their fiscal code through the nozzle entity
                                // type.
                                codigoFiscalItem = Venda.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Bico, itemVenda.Combustivel);
                            }

                            // An item with no saved product, service or fuel writes an empty code
                            // and an empty description.
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 14, codigoFiscalItem));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 100, descricaoItem));
                            // Quantity and unit price are written in thousandths: 2.5 litres
                            // becomes 2500.
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 7, Math.Round(itemVenda.Quantidade * 1000, 3)));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, itemVenda.SiglaUnidadeMedida));
                            // Unit price in thousandths: 5.899 becomes 5899.
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, Math.Round(itemVenda.PrecoUnitario * 1000, 3)));

                            double totalDescontoItem;
                            double totalAcrescimoItem;
                            double totalItem;
                            // Discount, surcharge and total of the item come from the shared
                            // helper, so R05 matches the J2 lines of NFC-e.
                            obterValoresItemParaArquivoPAFECF(itemVenda, out totalDescontoItem, out totalAcrescimoItem, out totalItem);

                            // Discount and surcharge are rounded to whole cents, while the total
                            // keeps two decimals after the shift. A total of 12.34 becomes 1234.
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, Math.Round(totalDescontoItem * 100, 0)));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, Math.Round(totalAcrescimoItem * 100, 0)));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, Math.Round(totalItem * 100, 2)));
                            // The tax code is built from the item's tax type, its ECF rate index
                            // and its percentage.
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 7, obterCodigoTributacaoFisco(itemVenda.TipoTributacao, itemVenda.IndiceAliquotaECF, itemVenda.PercentualImposto)));
                            // Only the item's own cancelled state writes "S". Active items of a
                            // cancelled coupon still write "N" here.
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, (itemVenda.Situacao == SituacoesItemVenda.Cancelado) ? "S" : "N"));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 7, 0));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, 0));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, 0));
                            // The remaining fields are fixed: zeros, two "T" characters and two
                            // digits 3.
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "T"));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "T"));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, 3));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, 3));

                            linhasRegistrosR05.Add(linhaArquivoFiscal);
                        }
                    }
                }

                //---REGISTROS R04 e R05 (vendas com lançamento manual)
                var linhasRegistrosR04Manuais = new List<LinhaArquivoFiscal>();
                // These lists stay empty with ER0204PAFECF on, which leaves the manual R04 and R05
                // blocks out of the file.
                var linhasRegistrosR05Manuais = new List<LinhaArquivoFiscal>();

                // Manual sales only become R04 and R05 lines when the flag is off; with it on they
                // are written as J1 and J2 lines below. Manual R04 and R05 lines have no ECF
                // serial, user or COO, and the model field stays empty unless the check fails.
                if (ER0204PAFECF == false)
                {
                    // These are the period's manual sales, read without an ECF filter, so every
                    // ECF's file repeats them.
                    foreach (var vendaLancamentoManual in listaVendasLancamentosManual)
                    {
                        // Empty unless the check fails. It then holds the model of the ECF of this
                        // pass, with spaces replaced.
                        var descricaoModeloECFVendaManual = String.Empty;
                        verificarIntegridadeCRC = true;
                        // The flag starts true here, not from the ECF result, so the ECF hash does
                        // not mark manual lines.
                        bool vendaManualIntegra = (vendaLancamentoManual.HashCodePAFECF == GerarHashCodePAFECF(vendaLancamentoManual));

                        if (verificarIntegridadeCRC == true)
                        {
                            verificarIntegridadeCRC = vendaManualIntegra;
                        }

                        if (verificarIntegridadeCRC == false)
                        {
                            descricaoModeloECFVendaManual = descricaoModeloECF.Replace(' ', CARACTERE_NAO_ASCII);
                        }

                        linhaArquivoFiscal = new LinhaArquivoFiscal();
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, "R04"));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, String.Empty));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, String.Empty));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, descricaoModeloECFVendaManual, ((verificarIntegridadeCRC == true) ? CARACTERE_VALIDO : CARACTERE_NAO_ASCII)));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, String.Empty));
                        // The manual sale number takes the CCF position, and the COO field is left
                        // empty.
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, vendaLancamentoManual.Numero));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, String.Empty));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, vendaLancamentoManual.DataEmissao));
                        // Subtotal and total are both the sale total: 80.00 gives 8000 in each.
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, Math.Round(vendaLancamentoManual.ValorTotal * 100, 2)));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, 0));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "V"));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, 0));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "V"));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, Math.Round(vendaLancamentoManual.ValorTotal * 100, 2)));
                        // Manual sales are written as not cancelled.
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "N"));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, 0));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "D"));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 40, String.Empty));
                        // The buyer's document comes from the manual sale, with only letters and
                        // digits kept.
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, vendaLancamentoManual.CPF_CNPJ.ObterApenasLetrasENumeros()));

                        linhasRegistrosR04Manuais.Add(linhaArquivoFiscal);

                        foreach (var itemVendaManual in vendaLancamentoManual.Itens.OrderBy(i => i.NumeroItem))
                        {
                            var descricaoModeloECFItemManual = String.Empty;
                            verificarIntegridadeCRC = true;

                            if (verificarIntegridadeCRC == true)
                            {
                                verificarIntegridadeCRC = vendaManualIntegra;
                            }

                            if (verificarIntegridadeCRC == true)
                            {
                                verificarIntegridadeCRC = (itemVendaManual.HashCodePAFECF == GerarHashCodePAFECF(itemVendaManual));
                            }

                            if ((verificarIntegridadeCRC == true) && (itemVendaManual.Produto != null) && (itemVendaManual.Produto.Id > 0))
                            {
                                verificarIntegridadeCRC = (itemVendaManual.Produto.HashCodePAFECF == GerarHashCodePAFECF(itemVendaManual.Produto));
                            }

                            if ((verificarIntegridadeCRC == true) && (itemVendaManual.Servico != null) && (itemVendaManual.Servico.Id > 0))
                            {
                                verificarIntegridadeCRC = (itemVendaManual.Servico.HashCodePAFECF == GerarHashCodePAFECF(itemVendaManual.Servico));
                            }

                            if ((verificarIntegridadeCRC == true) && (itemVendaManual.Combustivel != null) && (itemVendaManual.Combustivel.Id > 0))
                            {
                                verificarIntegridadeCRC = (itemVendaManual.Combustivel.HashCodePAFECF == GerarHashCodePAFECF(itemVendaManual.Combustivel));

                                if ((verificarIntegridadeCRC == true) && (itemVendaManual.Combustivel.Tipo != null) && (itemVendaManual.Combustivel.Tipo.Id > 0))
                                {
                                    verificarIntegridadeCRC = (itemVendaManual.Combustivel.Tipo.HashCodePAFECF == GerarHashCodePAFECF(itemVendaManual.Combustivel.Tipo));
                                }
                            }

                            if (verificarIntegridadeCRC == false)
                            {
                                descricaoModeloECFItemManual = descricaoModeloECF.Replace(' ', CARACTERE_NAO_ASCII);
                            }

                            linhaArquivoFiscal = new LinhaArquivoFiscal();
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, "R05"));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, String.Empty));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, String.Empty));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, descricaoModeloECFItemManual, ((verificarIntegridadeCRC == true) ? CARACTERE_VALIDO : CARACTERE_NAO_ASCII)));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, String.Empty));
                            // Zero takes the COO position and the manual number takes the CCF
                            // position, in the same order as the ECF R05 lines.
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, 0));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, vendaLancamentoManual.Numero));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 3, itemVendaManual.NumeroItem));

                            string descricaoItem = string.Empty;
                            string codigoFiscalItem = string.Empty;
                            string siglaUnidadeMedidaItem = string.Empty;

                            if ((itemVendaManual.Produto != null) && (itemVendaManual.Produto.Id > 0))
                            {
                                descricaoItem = itemVendaManual.Produto.Descricao;
                                codigoFiscalItem = Venda.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Produto, itemVendaManual.Produto);
                                // Each branch also supplies the unit, taken from the product, the
                                // service or the fuel type.
                                siglaUnidadeMedidaItem = itemVendaManual.Produto.SiglaUnidadeMedida;
                            }
                            else if ((itemVendaManual.Servico != null) && (itemVendaManual.Servico.Id > 0))
                            {
                                descricaoItem = itemVendaManual.Servico.Descricao;
                                codigoFiscalItem = Venda.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Servico, itemVendaManual.Servico);
                                siglaUnidadeMedidaItem = itemVendaManual.Servico.SiglaUnidadeMedida;
                            }
                            else if ((itemVendaManual.Combustivel != null) && (itemVendaManual.Combustivel.Id > 0))
                            {
                                descricaoItem = itemVendaManual.Combustivel.Descricao;
                                codigoFiscalItem = Venda.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Bico, itemVendaManual.Combustivel);
                                siglaUnidadeMedidaItem = itemVendaManual.Combustivel.Tipo.SiglaUnidadeMedida;
                            }

                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 14, codigoFiscalItem));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 100, descricaoItem));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 7, Math.Round(itemVendaManual.Quantidade * 1000, 3)));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, siglaUnidadeMedidaItem));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, Math.Round(itemVendaManual.PrecoUnitario * 1000, 3)));
                            // No discount or surcharge is written for manual items, and the total
                            // is the stored item total.
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, 0));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, 0));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, Math.Round(itemVendaManual.ValorTotal * 100, 2)));
                            // The ECF rate index is passed as 0 for manual items.
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 7, obterCodigoTributacaoFisco(itemVendaManual.TipoTributacao, 0, itemVendaManual.PercentualImposto)));
                            // Manual items are written as not cancelled.
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "N"));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 7, 0));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, 0));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, 0));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "T"));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "T"));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, 3));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, 3));

                            linhasRegistrosR05Manuais.Add(linhaArquivoFiscal);
                        }
                    }
                }

                // Order in the file: manual R04, then ECF R04, then manual R05, then ECF R05.
                linhasArquivoFiscal.AddRange(linhasRegistrosR04Manuais);

                // ECF R04 lines follow the manual R04 lines.
                linhasArquivoFiscal.AddRange(linhasRegistrosR04);

                linhasArquivoFiscal.AddRange(linhasRegistrosR05Manuais);

                linhasArquivoFiscal.AddRange(linhasRegistrosR05);

                //---REGISTRO R06
                foreach (var documento in listaDocumentosECF)
                {
                    // Each document starts from the ECF result and is then judged by its own hash.
                    var descricaoModeloECFDocumento = descricaoModeloECF;
                    verificarIntegridadeCRC = ecfIntegro;

                    if (verificarIntegridadeCRC == true)
                    {
                        verificarIntegridadeCRC = (documento.HashCodePAFECF == GerarHashCodePAFECF(documento));
                    }

                    if (verificarIntegridadeCRC == false)
                    {
                        descricaoModeloECFDocumento = descricaoModeloECF.Replace(' ', CARACTERE_NAO_ASCII);
                    }

                    string tipoDocumento = String.Empty;
                    // Only management reports, credit or debit receipts and non-fiscal receipts
                    // give R06 lines. Any other type is skipped after its check.
                    switch (documento.Tipo)
                    {
                        case TiposDocumentoECF.RelatorioGerencial:
                            tipoDocumento = "RG";
                            break;

                        case TiposDocumentoECF.ComprovanteCreditoDebito:
                            tipoDocumento = "CC";
                            break;

                        case TiposDocumentoECF.ComprovanteNaoFiscal:
                            tipoDocumento = "CN";
                            break;

                        default:
                            continue;
                    }

                    linhaArquivoFiscal = new LinhaArquivoFiscal();
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, "R06"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, ecf.NumeroSerie));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, (ecf.IndicadorMFAdicional ?? String.Empty).Trim()));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, descricaoModeloECFDocumento, ((verificarIntegridadeCRC == true) ? CARACTERE_VALIDO : CARACTERE_NAO_ASCII)));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, ecf.NumeroUsuario));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, documento.ContadorOrdemOperacao));
                    // The non-fiscal operation counter is written for every document type.
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 6, documento.ContadorOperacaoNaoFiscal));
                    // Each counter is only filled for its own document type; otherwise zero is
                    // written.
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 6, ((documento.Tipo == TiposDocumentoECF.RelatorioGerencial) ? documento.ContadorRelatorioGerencial : 0)));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, ((documento.Tipo == TiposDocumentoECF.ComprovanteCreditoDebito) ? documento.ContadorComprovanteCreditoDebito : 0)));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, tipoDocumento));
                    // Closing date and time of the document, written as two fields.
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Data, 8, documento.DataHoraEncerramentoDocumento));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Hora, 6, documento.DataHoraEncerramentoDocumento));

                    linhasArquivoFiscal.Add(linhaArquivoFiscal);
                }

                //---REGISTRO R07

                //---Lançamentos manuais que são consideradas formas de pagamento DINHEIRO
                foreach (var vendaLancamentoManual in listaVendasLancamentosManual)
                {
                    // Every manual sale of the period gives one cash R07 line here, with either
                    // flag state and with no hash check. Its model field uses the normal filler.
                    linhaArquivoFiscal = new LinhaArquivoFiscal();
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, "R07"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, String.Empty));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, String.Empty));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, String.Empty, CARACTERE_VALIDO));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, String.Empty));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, 0));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, vendaLancamentoManual.Numero));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 6, 0));
                    // Fixed method text "Dinheiro", then the sale total in cents: 80.00 gives
                    // 8000.
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 15, "Dinheiro"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, Math.Round(vendaLancamentoManual.ValorTotal * 100, 2)));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "N"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, 0));

                    linhasArquivoFiscal.Add(linhaArquivoFiscal);
                }

                //---Formas de pagamento dos documentos
                foreach (var pagamento in listaPagamentos)
                {
                    // Receipts, settlements and non-fiscal receipt sales without their own
                    // specific non-fiscal receipt are left out of R07, and so are container return
                    // sales.
                    if ((pagamento.Receita != null) && (pagamento.Receita.Id > 0) && (pagamento.Receita.EmitiuComprovanteRecebimentoNaoFiscalEspecifico == false))
                    {
                        continue;
                    }

                    if ((pagamento.Quitacao != null) && (pagamento.Quitacao.Id > 0) && (pagamento.Quitacao.EmitiuComprovanteRecebimentoNaoFiscalEspecifico == false))
                    {
                        continue;
                    }

                    if ((pagamento.Venda != null) && (pagamento.Venda.TipoVenda == TiposVenda.RecebimentoNaoFiscal) && (pagamento.Venda.EmitiuComprovanteRecebimentoNaoFiscalEspecifico == false))
                    {
                        continue;
                    }

                    if ((pagamento.Venda != null) && (pagamento.Venda.TipoVenda == TiposVenda.DevolucaoVasilhame))
                    {
                        continue;
                    }

                    // Payments of every kind start from the ECF result, including electronic
                    // invoice payments.
                    verificarIntegridadeCRC = ecfIntegro;

                    if (verificarIntegridadeCRC == true)
                    {
                        verificarIntegridadeCRC = (pagamento.HashCodePAFECF == GerarHashCodePAFECF(pagamento));
                    }

                    if (verificarIntegridadeCRC == true)
                    {
                        // The sale, receipt and settlement hashes are compared only when the
                        // record is linked with a saved Id and the flag is still true.
                        if ((pagamento.Venda != null) && (pagamento.Venda.Id > 0))
                        {
                            verificarIntegridadeCRC = (pagamento.Venda.HashCodePAFECF == GerarHashCodePAFECF(pagamento.Venda));
                        }
                    }

                    if (verificarIntegridadeCRC == true)
                    {
                        if ((pagamento.Receita != null) && (pagamento.Receita.Id > 0))
                        {
                            verificarIntegridadeCRC = (pagamento.Receita.HashCodePAFECF == GerarHashCodePAFECF(pagamento.Receita));
                        }
                    }

                    if (verificarIntegridadeCRC == true)
                    {
                        if ((pagamento.Quitacao != null) && (pagamento.Quitacao.Id > 0))
                        {
                            verificarIntegridadeCRC = (pagamento.Quitacao.HashCodePAFECF == GerarHashCodePAFECF(pagamento.Quitacao));
                        }
                    }

                    // For payments that are neither ECF coupon nor non-fiscal receipt payments,
                    // the model text stays empty unless a check fails.
                    string siglaAuxiliar = String.Empty;
                    string numeroSerieECFAuxiliar = String.Empty;
                    string indicadorMFAuxiliar = String.Empty;
                    short numeroUsuarioECFAuxiliar = 0;
                    int cooAuxiliar = 0;
                    // Stays zero for payments with no saved sale, such as receipt and settlement
                    // payments.
                    long numeroDocumentoNaoFiscalAuxiliarPAFECF = 0;

                    if ((pagamento.Venda != null) && (pagamento.Venda.Id > 0))
                    {

                        // ECF coupons and non-fiscal receipts carry the ECF serial, user, COO and
                        // CCF. Other sales only carry the number of their fiscal document.
                        if ((pagamento.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.ECF) || (pagamento.Venda.TipoVenda == TiposVenda.RecebimentoNaoFiscal))
                        {
                            numeroSerieECFAuxiliar = ecf.NumeroSerie;
                            indicadorMFAuxiliar = (ecf.IndicadorMFAdicional ?? String.Empty).Trim();

                            siglaAuxiliar = descricaoModeloECF;
                            numeroUsuarioECFAuxiliar = ecf.NumeroUsuario;
                            // The COO comes from the payment itself, while the next field takes
                            // the sale's CCF.
                            cooAuxiliar = pagamento.NumeroCOODocumentoECF;
                            numeroDocumentoNaoFiscalAuxiliarPAFECF = pagamento.Venda.NumeroCCF;
                        }
                        else
                        {
                            // For NF-e and NFC-e sales this is the identification number of their
                            // fiscal document.
                            numeroDocumentoNaoFiscalAuxiliarPAFECF = pagamento.Venda.DocumentoFiscal.NumeroIdentificacaoDocumento;
                        }
                    }

                    if (verificarIntegridadeCRC == false)
                    {
                        // A failure writes the model of the ECF of this pass with spaces replaced,
                        // even for payments whose model field would otherwise stay empty.
                        siglaAuxiliar = descricaoModeloECF.Replace(' ', CARACTERE_NAO_ASCII);
                    }

                    linhaArquivoFiscal = new LinhaArquivoFiscal();
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 3, "R07"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, numeroSerieECFAuxiliar));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, indicadorMFAuxiliar));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, siglaAuxiliar, ((verificarIntegridadeCRC == true) ? CARACTERE_VALIDO : CARACTERE_NAO_ASCII)));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, numeroUsuarioECFAuxiliar));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, cooAuxiliar));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 9, numeroDocumentoNaoFiscalAuxiliarPAFECF));

                    // The non-fiscal receipt number comes from the receipt, the settlement or the
                    // non-fiscal receipt sale, in that order of priority.
                    int numeroCCFVendaORecebimento = 0;
                    // A payment linked to a receipt writes the receipt's CONF number. A plain
                    // coupon payment writes 0.
                    if ((pagamento.Receita != null) && (pagamento.Receita.Id > 0))
                    {
                        numeroCCFVendaORecebimento = pagamento.Receita.NumeroCONF;
                    }
                    else if ((pagamento.Quitacao != null) && (pagamento.Quitacao.Id > 0))
                    {
                        numeroCCFVendaORecebimento = pagamento.Quitacao.NumeroCONF;
                    }
                    else if ((pagamento.Venda != null) && (pagamento.Venda.Id > 0) && (pagamento.Venda.TipoVenda == TiposVenda.RecebimentoNaoFiscal) && (pagamento.Venda.EmitiuComprovanteRecebimentoNaoFiscalEspecifico == true))
                    {
                        numeroCCFVendaORecebimento = pagamento.Venda.NumeroCONF;
                    }

                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 6, numeroCCFVendaORecebimento));

                    // Card payments show a credit or debit label. Any card type other than credit
                    // is written as debit.
                    if ((pagamento.DetalhePgtoCartao != null) && (pagamento.DetalhePgtoCartao.Id > 0))
                    {
                        string formaPagamentoAux = "Cartão Débito";
                        if (pagamento.DetalhePgtoCartao.TipoPagamentoTEF == TiposPagamentoTEF.CartaoCredito)
                        {
                            formaPagamentoAux = "Cartão Crédito";
                        }

                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 15, formaPagamentoAux));

                    }
                    else
                    {
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 15, pagamento.FormaPagamento.DescricaoECF));
                    }                    
                    
                    // Payment amount in cents: 35.50 becomes 3550.
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, Math.Round((pagamento.Valor * 100), 2)));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 1, "N"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 13, 0));

                    linhasArquivoFiscal.Add(linhaArquivoFiscal);
                }

                //---Habilitado ER0204PAFECF (REGISTROS J1 e J2)
                if (ER0204PAFECF == true)
                {
                    // J lines are built per source and written in blocks once all three sources
                    // are done.
                    var linhasRegistrosJ1Manuais = new List<LinhaArquivoFiscal>();
                    var linhasRegistrosJ2Manuais = new List<LinhaArquivoFiscal>();

                    //---Ordena pelo número sequencial
                    listaVendasLancamentosManual = listaVendasLancamentosManual.OrderBy(v => v.DataEmissao).ThenBy(v => v.Serie).ThenBy(v => v.Numero).ToList();
                    // The manual list was re-sorted just above by issue date, series and number.
                    // The reassignment affects only this pass, since the list is read again for
                    // each ECF.
                    foreach (var vendaLancamentoManual in listaVendasLancamentosManual)
                    {
                        double totalAcrescimoItem = 0;
                        double totalDescontoItem = 0;
                        // A manual sale is written as one J1 line with no discount or surcharge,
                        // its full total, and never as cancelled.
                        double totalItem = vendaLancamentoManual.ValorTotal;
                        bool canceladoItem = false;

                        string nomeConsumidor = string.Empty;
                        // A null buyer document becomes empty, and the consumer name stays empty
                        // for manual sales.
                        string cpf = vendaLancamentoManual.CPF_CNPJ ?? string.Empty;

                        totalDescontoItem = 0;

                        // A manual sale has no access key, so an empty string is passed along with
                        // the manual invoice document type.
                        var linhaArquivoFiscalReg = gerarLinhaRegistroJ1(empresa.CNPJ, vendaLancamentoManual.DataEmissao, totalAcrescimoItem, totalDescontoItem, false, 0, false, totalItem, canceladoItem, 0, true, nomeConsumidor, cpf, vendaLancamentoManual.Numero, vendaLancamentoManual.Serie, String.Empty, TiposDocumentosFiscaisAlternativosPAFECF.NotaFiscalManual);
                        linhasRegistrosJ1Manuais.Add(linhaArquivoFiscalReg);

                        foreach (var itemVenda in vendaLancamentoManual.Itens.OrderBy(i => i.NumeroItem))
                        {
                            totalAcrescimoItem = 0;
                            totalDescontoItem = 0;
                            // Each item is written with its stored total and with no discount or
                            // surcharge.
                            totalItem = itemVenda.ValorTotal;

                            // The stored item number is passed, cast to short, and the ECF rate
                            // index is passed as -1.
                            var linhaArquivoFiscal2J2 = gerarLinhaRegistroJ2(empresa.CNPJ, vendaLancamentoManual.DataEmissao, (short)itemVenda.NumeroItem, itemVenda.CodigoFiscal, itemVenda.Descricao, itemVenda.Quantidade, itemVenda.SiglaUnidadeMedida, itemVenda.PrecoUnitario, totalDescontoItem, totalAcrescimoItem, totalItem, obterCodigoTributacaoFisco(itemVenda.TipoTributacao, -1, itemVenda.PercentualImposto), 3, 3, vendaLancamentoManual.Numero, vendaLancamentoManual.Serie, String.Empty, TiposDocumentosFiscaisAlternativosPAFECF.NotaFiscalManual);
                            linhasRegistrosJ2Manuais.Add(linhaArquivoFiscal2J2);
                        }
                    }

                    var linhasRegistrosJ1NFe = new List<LinhaArquivoFiscal>();
                    var linhasRegistrosJ2NFe = new List<LinhaArquivoFiscal>();

                    //---NFes
                    foreach (var venda in vendasFiscalESATECF.Where(v => ((v.TipoDocumentoFiscal == TiposDocumentoFiscal.NFe) && (v.TipoVenda != TiposVenda.DevolucaoVasilhame))).ToList().OrderBy(v => v.Caixa.DataMovimento).ThenBy(v => (v.DocumentoFiscal as Data.NFe).Serie).ThenBy(v => v.NumeroDocumentoFiscal).ToList())
                    {
                        // NF-e sales come in cash movement date, series and number order.
                        // Container returns are left out here, but not in the NFC-e selection
                        // below.
                        var nfe = venda.DocumentoFiscal as Data.NFe;

                        double totalAcrescimoItem = 0;
                        double totalDescontoItem = 0;
                        double totalItem = 0;
                        // An NF-e is marked cancelled when its invoice is cancelled. The amounts
                        // are written in cents and stay zero when the sale is cancelled.
                        bool canceladoItem = (nfe.NotaFiscal.Situacao == SituacoesNotaFiscal.Cancelada);
                        // A missing consumer name or document becomes empty.
                        string nomeConsumidor = venda.NomeConsumidor ?? String.Empty;
                        string cpfCnpjConsumidorVendaNFeNFCe = venda.CPF_CNPJ_Consumidor ?? String.Empty;

                        // The subtotal discount is written in cents even for a cancelled sale.
                        totalDescontoItem = Math.Round((venda.ValorDescontoSubtotal * 100), 2);

                        if (venda.Situacao != SituacoesVenda.Cancelada)
                        {
                            // For a sale that is not cancelled, totalAcrescimoItem receives the
                            // subtotal before discount and totalItem the net total, both in cents.
                            // 95.00 net with 5.00 off gives 10000 and 9500. A cancelled sale keeps
                            // both at zero.
                            totalAcrescimoItem = Math.Round(((venda.ValorTotalLiquido + venda.ValorDescontoSubtotal) * 100), 2);
                            totalItem = Math.Round((venda.ValorTotalLiquido * 100), 2);
                        }

                        // The J1 date is the CPU closing time of the NF-e, and its access key is
                        // passed into the line.
                        var linhaArquivoFiscalRegJ1 = gerarLinhaRegistroJ1(empresa.CNPJ, nfe.DataHoraCPUEncerramento, totalAcrescimoItem, totalDescontoItem, false, 0, false, totalItem, canceladoItem, 0, true, nomeConsumidor, cpfCnpjConsumidorVendaNFeNFCe, nfe.Numero, nfe.Serie, nfe.ChaveAcesso, TiposDocumentosFiscaisAlternativosPAFECF.NFe);
                        linhasRegistrosJ1NFe.Add(linhaArquivoFiscalRegJ1);

                        // Counts active items only, starting at 1 for the first active one.
                        short numeroItemNota = 0;
                        foreach (var itemVenda in venda.Itens.OrderBy(i => i.NumeroItem))
                        {
                            if (itemVenda.Situacao == SituacoesItemVenda.Ativo)
                            {
                                // Item numbers are counted again over active items only, so
                                // cancelled items leave no gaps.
                                numeroItemNota++;
                                int numeroCasasDecimaisValorUnitarioItens = ((itemVenda.Combustivel != null) && (itemVenda.Combustivel.Id > 0)) ? 3 : 2;
                                // The unit price is the total divided by the quantity, rounded to
                                // three decimals for fuel and two otherwise.
                                double precoUnitario = Math.Round((itemVenda.ValorTotal / itemVenda.Quantidade), numeroCasasDecimaisValorUnitarioItens);

                                totalAcrescimoItem = 0;
                                totalDescontoItem = 0;
                                // A fuel item totalling 100.00 for 33.333 litres gets a unit price
                                // of 3.000. Its discount and surcharge are passed as zero.
                                totalItem = itemVenda.ValorTotal;

                                // NF-e items pass the renumbered item number and the computed unit
                                // price.
                                var linhaArquivoFiscalRegJ2 = gerarLinhaRegistroJ2(empresa.CNPJ, nfe.DataHoraCPUEncerramento, numeroItemNota, itemVenda.CodigoFiscal, itemVenda.DescricaoItem, itemVenda.Quantidade, itemVenda.SiglaUnidadeMedida, precoUnitario, totalDescontoItem, totalAcrescimoItem, totalItem, obterCodigoTributacaoFisco(itemVenda.TipoTributacao, itemVenda.IndiceAliquotaECF, itemVenda.PercentualImposto), 3, 3, nfe.Numero, nfe.Serie, nfe.ChaveAcesso, TiposDocumentosFiscaisAlternativosPAFECF.NFe);
                                linhasRegistrosJ2NFe.Add(linhaArquivoFiscalRegJ2);
                            }
                        }
                    }

                    var linhasRegistrosJ1NFCe = new List<LinhaArquivoFiscal>();
                    var linhasRegistrosJ2NFCe = new List<LinhaArquivoFiscal>();

                    //---NFCes
                    foreach (var venda in vendasFiscalESATECF.Where(v => v.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe).ToList().OrderBy(v => v.Caixa.DataMovimento).ThenBy(v => (v.DocumentoFiscal as Data.NFCe).Serie).ThenBy(v => v.NumeroDocumentoFiscal).ToList())
                    {
                        // NFC-e sales come in the same date, series and number order as the NF-e
                        // sales.
                        var nfce = venda.DocumentoFiscal as Data.NFCe;

                        double totalAcrescimoItem = 0;
                        double totalDescontoItem = 0;
                        double totalItem = 0;
                        // An NFC-e is marked cancelled when its cancellation was authorized.
                        bool canceladoItem = (nfce.SituacaoAutorizacaoCancelamento == SituacoesAutorizacaoCancelamentoNFCe.Autorizado);
                        string nomeConsumidor = venda.NomeConsumidor ?? String.Empty;
                        string cpfCnpjConsumidorVendaNFeNFCe = venda.CPF_CNPJ_Consumidor ?? String.Empty;

                        // The same amounts as for the NF-e: the discount always, and the subtotal
                        // and net total only when the sale is not cancelled.
                        totalDescontoItem = Math.Round((venda.ValorDescontoSubtotal * 100), 2);
                        if (venda.Situacao != SituacoesVenda.Cancelada)
                        {
                            totalAcrescimoItem = Math.Round(((venda.ValorTotalLiquido + venda.ValorDescontoSubtotal) * 100), 2);
                            totalItem = Math.Round((venda.ValorTotalLiquido * 100), 2);
                        }

                        var linhaArquivoFiscalRegJ1 = gerarLinhaRegistroJ1(empresa.CNPJ, nfce.DataHoraCPUEncerramento, totalAcrescimoItem, totalDescontoItem, false, 0, false, totalItem, canceladoItem, 0, true, nomeConsumidor, cpfCnpjConsumidorVendaNFeNFCe, nfce.Numero, nfce.Serie, nfce.ChaveAcesso, TiposDocumentosFiscaisAlternativosPAFECF.NFCe);
                        linhasRegistrosJ1NFCe.Add(linhaArquivoFiscalRegJ1);

                        // Active items are renumbered from 1, as for the NF-e.
                        short numeroItemCOO = 0;

                        foreach (var itemVenda in venda.Itens.OrderBy(i => i.NumeroItem))
                        {
                            if (itemVenda.Situacao == SituacoesItemVenda.Ativo)
                            {
                                numeroItemCOO++;

                                // Unlike NF-e items, NFC-e items get their discount, surcharge and
                                // total from the shared helper, not zeros and the stored total.
                                obterValoresItemParaArquivoPAFECF(itemVenda, out totalDescontoItem, out totalAcrescimoItem, out totalItem);

                                // The stored unit price is passed as is, not recomputed from the
                                // total.
                                var linhaArquivoFiscalRegJ2 = gerarLinhaRegistroJ2(empresa.CNPJ, nfce.DataHoraCPUEncerramento, numeroItemCOO, itemVenda.CodigoFiscal, itemVenda.DescricaoItem, itemVenda.Quantidade, itemVenda.SiglaUnidadeMedida, itemVenda.PrecoUnitario, totalDescontoItem, totalAcrescimoItem, totalItem, obterCodigoTributacaoFisco(itemVenda.TipoTributacao, itemVenda.IndiceAliquotaECF, itemVenda.PercentualImposto), 3, 3, nfce.Numero, nfce.Serie, nfce.ChaveAcesso, TiposDocumentosFiscaisAlternativosPAFECF.NFCe);
                                linhasRegistrosJ2NFCe.Add(linhaArquivoFiscalRegJ2);
                            }
                        }
                    }

                    // All J1 lines (manual, NF-e, NFC-e) are written before all J2 lines, in the
                    // same source order.
                    linhasArquivoFiscal.AddRange(linhasRegistrosJ1Manuais);

                    linhasArquivoFiscal.AddRange(linhasRegistrosJ1NFe);

                    linhasArquivoFiscal.AddRange(linhasRegistrosJ1NFCe);

                    linhasArquivoFiscal.AddRange(linhasRegistrosJ2Manuais);

                    linhasArquivoFiscal.AddRange(linhasRegistrosJ2NFe);

                    linhasArquivoFiscal.AddRange(linhasRegistrosJ2NFCe);
                }

                // The name is built from the ECF of this pass, so each ECF writes its own file in
                // the same folder.
                string nomeArquivo;
                if (rzGerada != null)
                {
                    // Name: the last six characters of the national code, left-padded with zeros,
                    // then the serial number padded or cut to its last 14 characters, then the
                    // date. Code 12 and serial "AB123" on the 5th of March give "000012AB123
                    // 05032024.txt" under that date.
                    nomeArquivo = string.Format("{0}{1}{2:ddMMyyyy}.txt", ecf.CodigoNacional.SubstringEx(6).PadLeft(6, '0'), (ecf.NumeroSerie.Length <= 14 ? ecf.NumeroSerie.PadRight(14) : ecf.NumeroSerie.Substring(ecf.NumeroSerie.Length - 14)), rzGerada.DataMovimento);
                }
                else
                {
                    // The period form ends with both dates joined by a dash, so period files and
                    // single-reduction files of the same ECF never share a name.
                    nomeArquivo = string.Format("{0}{1}{2:ddMMyyyy}-{3:ddMMyyyy}.txt", ecf.CodigoNacional.SubstringEx(6).PadLeft(6, '0'), (ecf.NumeroSerie.Length <= 14 ? ecf.NumeroSerie.PadRight(14) : ecf.NumeroSerie.Substring(ecf.NumeroSerie.Length - 14)), dataInicial, dataFinal);
                }

                // Every file of the run goes to the same fiscal folder.
                string caminhoArquivo = Path.Combine(Util.PastaArquivosFiscais, nomeArquivo);

                // Passed as a plain bool and left false, so whether a path is listed depends only
                // on the file existing after the write.
                var alertaSemMovimentoPAF = false;

                // One file per ECF, written before the next ECF is processed.
                gerarArquivo(linhasArquivoFiscal, caminhoArquivo, true, false, alertaSemMovimentoPAF);
                // Set even when the write leaves no file, so the "no movement" warning appears
                // only when every ECF was skipped.
                uniArquivoGerado = true;

                if ((alertaSemMovimentoPAF == false) && (File.Exists(caminhoArquivo) == true))
                {
                    caminhosArquivosGerados.Add(caminhoArquivo);
                }
            }

            // Hidden once, after the loop and before any final message.
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            //---Caso não tenha gerado NENHUM arquivo
            if ((uniArquivoGerado == false) && (rzGerada == null))
            {
                // Shown only in period mode. A reduction run that writes no file ends without a
                // message.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi encontrado movimento em nenhum ECF no período selecionado", TiposMensagem.Atencao);
            }
            //---Caso tenha gerado algum arquivo
            else if (caminhosArquivosGerados.IsNullOrEmpty() == false)
            {
                // The message is switched to plural when more than one file was written.
                var gerouMaisUm = caminhosArquivosGerados.Count > 1;

                // One file gives "O arquivo ... foi gerado" and two give "Os arquivos ... foram
                // gerados", followed by one path per line.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("O{0} arquivo{0} 'Registros do PAF-ECF' fo{1} gerado{0} em:\r\n\r\n{2}", (gerouMaisUm == false ? string.Empty : "s"), (gerouMaisUm == false ? "i" : "ram"), string.Join("\r\n", caminhosArquivosGerados)), TiposMensagem.Atencao);
            }
        }
        #endregion

        #endregion
    }
}
