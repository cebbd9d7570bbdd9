/*
 * Runs automatic fiscal-receipt sales through the shared PDV state and loads sale-related data for
 * several screens. ImprimirCupomAutomatico puts a fresh sale in PDV.VendaAtual, sells each item
 * through PDV.VenderItem and records a cash or card payment. It then closes the sale and puts the
 * previous sale back, or on failure checks the fiscal printer and cancels the sale. The attendant
 * lookups read a sale's items, or PDV.DadosProximoItemVenda before a sale exists. The loaders
 * query through Sistema.Sessao and either project chosen columns into Data.Venda or Data.Pagamento
 * by alias, or run raw SQL and fill entity objects by column position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.ComunicacaoPFSOA;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Reports;
using Iesi.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;

namespace Melnorel.RenlaZa.Business
{
    public partial class Venda
    {
        #region [ Métodos Públicos ]

        #region Venda

        #region - ImprimirCupomAutomatico -

        /// <summary>
        /// Utilizado nas telas de cupons automaticos (ECF, PFSOA ou ACBr).
        /// Processa a venda e imprime o cupom se for o caso (coop PFSOA e ACBr).
        /// </summary>
        public static ResultadoMetodo ImprimirCupomAutomatico(List<ItemVendaResumido> itensVenda, TiposVenda tipoVenda, TiposOrigemVenda tipoOrigemVenda, Data.Caixa caixa, DetalhePagamentoCartao detalhePgtoCartao, bool executarDoEvents, bool retornarVendaCompleta, bool usarDadosVendaPreviamenteInformados, string mensagemLeiDeOlhoNoImposto, bool limparSessao, double valorPgto = 0)
        {
            // In development mode the gross total is summed item by item, rounding to two decimals
            // at each step, and the sale is refused before any PDV state changes if the total
            // exceeds the configured maximum. Returns and payment-method purchases are exempt. For
            // example, items of 10.25 and 5.10 accumulate as 10.25 and then 15.35.
            if (CacheDados.ModoDesenvolvimento)
            {
                double valorTotalBrutoVenda = 0;
                foreach (ItemVendaResumido itemVenda in itensVenda)
                    valorTotalBrutoVenda = Math.Round(valorTotalBrutoVenda + itemVenda.ValorTotalBruto, 2);
                if (valorTotalBrutoVenda > Sistema.ValorMaximoVendaEmModoDesenvolvimento && tipoVenda != TiposVenda.RegistroDevolucao && tipoVenda != TiposVenda.CompraFormaPagamento)
                    return new ResultadoMetodo(false, string.Format("As versões para testes do {0} não permitem vendas com valor maior que {1:c}.", Util.ModuloName, Sistema.ValorMaximoVendaEmModoDesenvolvimento));
            }
            // The current sale and next-item data are saved here and swapped for fresh objects, so
            // they can be put back after a successful sale. When
            // usarDadosVendaPreviamenteInformados is true, the sale the caller already filled in
            // PDV.VendaAtual is used as it is, and nothing is saved or restored.
            var antigaVendaAtual = (Data.Venda)null;
            var antigosDadosProximoItemVenda = (ItemVenda)null;
            if (!usarDadosVendaPreviamenteInformados)
            {
                antigaVendaAtual = PDV.VendaAtual;
                antigosDadosProximoItemVenda = PDV.DadosProximoItemVenda;
                PDV.VendaAtual = new Data.Venda();
                PDV.DadosProximoItemVenda = new ItemVenda();
            }
            // A blank message leaves whatever message the sale already carries.
            if (!Util.IsNullOrTrimEmpty(mensagemLeiDeOlhoNoImposto))
                PDV.VendaAtual.MensagemLeiDeOlhoNoImposto = mensagemLeiDeOlhoNoImposto;

            Data.Venda vendaFinalizada = null;
            // The result starts as a failure, so an empty item list skips payment and closing and
            // goes straight to the failure branch below.
            ResultadoMetodo resultado = new ResultadoMetodo(false);
            int idVendaFinalizada = 0;
            // Items are sold in list order. The first failure stops the loop, the remaining items
            // are not sold, and resultado carries that failure forward.
            foreach (ItemVendaResumido itemVenda in itensVenda)
            {
                resultado = PDV.VenderItem(itemVenda, false, tipoVenda, tipoOrigemVenda, caixa, false);
                if(executarDoEvents)
                    Util.DoEvents();

                if (!resultado.Sucesso)
                    break;
            }

            if (resultado.Sucesso)
            {
                if (detalhePgtoCartao == null)
                {
                    // For a scale-total sale with a positive amount, cash is registered for
                    // exactly valorPgto, but only when VerificarPermissaoTrocoVenda returns true.
                    // When it returns false, no payment is added here and the success from selling
                    // the items still stands.
                    if (tipoOrigemVenda == TiposOrigemVenda.TotalBalanca && valorPgto > 0)
                    {
                        bool verificarValorObrigatorio = false, proibirVenda = false;
                        List <Data.Pagamento> listaPagamentos = null;
                        double totalPagar = 0;
                        int idVendaAtual = 0;
                        // The existing payments, net total and sale id are passed only for a
                        // started sale; otherwise the check receives null, 0 and 0.
                        if (PDV.VendaAtual.Iniciada)
                        {
                            listaPagamentos = PDV.VendaAtual.Pagamentos.ToList();
                            totalPagar = PDV.VendaAtual.ValorTotalLiquido;
                            idVendaAtual = PDV.VendaAtual.Id;
                        }

                        bool existePagtoDinheiro = FormaPagamento.VerificarPermissaoTrocoVenda(ClassesFormaPagamento.Dinheiro, valorPgto, listaPagamentos, totalPagar, idVendaAtual, out verificarValorObrigatorio, out proibirVenda);

                        if(existePagtoDinheiro)
                            resultado.Sucesso = PDV.RealizarPagamento(FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.Dinheiro), null, valorPgto, false);
                    }
                    else
                    {
                        // Any other origin, or a scale-total sale with a zero or negative amount,
                        // is paid through PDV.FinalizarVendaPagamentoRapidoDinheiro, whose result
                        // decides success.
                        resultado.Sucesso = PDV.FinalizarVendaPagamentoRapidoDinheiro();
                    }
                    if (executarDoEvents)
                        Util.DoEvents();
                }
                else //pagamento com cartão
                {
                    // A card sale gets one payment for the whole remaining balance. A dedicated
                    // TEF maps to the default single-payment credit method and any other TEF type
                    // maps to debit. The payment and the card detail reference each other. The
                    // payment is only appended to Pagamentos, so resultado.Sucesso keeps the value
                    // from selling the items.
                    Data.Pagamento pagamento = new Data.Pagamento();
                    pagamento.Venda = PDV.VendaAtual;
                    pagamento.Valor = PDV.VendaAtual.SaldoAPagar;
                    if (detalhePgtoCartao.TipoTEF == TiposTEF.TEFDedicado)
                        pagamento.FormaPagamento = FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.CartaoCreditoVendaAVista); 
                    else
                        pagamento.FormaPagamento = FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.CartaoDebito);
                    pagamento.DetalhePgtoCartao = detalhePgtoCartao;
                    detalhePgtoCartao.Pagamento = pagamento;                   
                   
                    PDV.VendaAtual.Pagamentos.Add(pagamento);
                }

                if (resultado.Sucesso)
                {
                    // The id and the object are captured before the closing call, so the value
                    // returned reflects the sale as it stood when closing began.
                    idVendaFinalizada = PDV.VendaAtual.Id;
                    vendaFinalizada = PDV.VendaAtual;
                    resultado.Sucesso = PDV.FinalizarVendaCupomAutomatico(limparSessao);
                    if (executarDoEvents)
                        Util.DoEvents();
                }
            }

            if (resultado.Sucesso)
            {
                // Callers receive either the Data.Venda instance or its int id, depending on
                // retornarVendaCompleta, and must cast accordingly.
                if (retornarVendaCompleta)
                    resultado.Resultado = vendaFinalizada;
                else
                    resultado.Resultado = idVendaFinalizada;
                // The previous sale is restored only on success. On failure PDV.VendaAtual still
                // holds the new sale, so the branch below can cancel it.
                if (!usarDadosVendaPreviamenteInformados)
                {
                    PDV.VendaAtual = antigaVendaAtual;
                    PDV.DadosProximoItemVenda = antigosDadosProximoItemVenda;
                }
            }
            else
            {
                // On failure the fiscal-printer communication is asked to deal with an open
                // document.
                bool documentoAberto = ComunicacaoECF.TratarDocumentoAberto(true, out var holerit);
                if (executarDoEvents)
                    Util.DoEvents();

                // If that fails, the user is told the system will close, the shutdown event is
                // raised and the method returns at once, without cancelling the sale or restoring
                // the previous one.
                if (!documentoAberto)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O sistema será encerrado devido a um problema com o ECF", TiposMensagem.Erro);
                    PDV.DispararEventoSolicitacaoEncerramentoPDV(false);
                    return resultado;
                }
                // A started sale is cancelled and a new operation begins. The previous sale saved
                // above is not restored on this path.
                if (PDV.VendaAtual.Iniciada)
                {
                    Cancelar(PDV.VendaAtual);
                    PDV.IniciarNovaOperacao();
                }
            }

            return resultado;
        }
        #endregion - ImprimirCupomAutomatico -

        /// <summary>
        /// Obtém o atendente que deve ser considerado como o responsável pela abertura da venda.
        /// </summary>
        /// <param name="venda">Venda para verificar a origem do atendente</param>
        /// <param name="considerarAtendenteSelecionadoAntesAbrirVenda">True/False para verificar na propriedade PDV.DadosProximoItemVenda se há um atendente selecionado antes da venda ser aberta</param>
        /// <returns>Instância do atendente se este existe, null se não há atendente</returns>
        public static Data.Funcionario ObterAtendenteResponsavelAberturaVenda(Data.Venda venda, bool considerarAtendenteSelecionadoAntesAbrirVenda)
        {
            // A sale counts as open when it has started or its Situacao is nonzero. Its attendant
            // is taken from the item with the lowest NumeroItem that has an attendant with a
            // positive id. For example, item 1 with no attendant, item 2 with attendant 7 and item
            // 3 with attendant 4 give attendant 7. An open sale with no attendant on any item
            // returns null without consulting PDV.DadosProximoItemVenda.
            if (venda != null && (venda.Iniciada || venda.Situacao != 0))
            {                
                var primeiroItem = venda.Itens.OrderBy(i => i.NumeroItem).FirstOrDefault(i => i.Atendente != null && i.Atendente.Id > 0);                
                if (primeiroItem != null)
                    return primeiroItem.Atendente;
            }
            else
            {
                // The attendant chosen for the next item is used only when the sale is null, or
                // not started with Situacao 0, and the caller asks for it.
                if (considerarAtendenteSelecionadoAntesAbrirVenda)
                {
                    if (PDV.DadosProximoItemVenda != null && PDV.DadosProximoItemVenda.Atendente != null && PDV.DadosProximoItemVenda.Atendente.Id > 0)
                        return PDV.DadosProximoItemVenda.Atendente;
                }
            }

            return null;
        }
        /// <summary>
        /// Obtém o atendente que deve ser considerado como o responsável pela abertura da venda.
        /// </summary>
        /// <param name="venda">Venda para verificar a origem do atendente</param>
        /// <returns>Instância do atendente se este existe, null se não há atendente</returns>
        public static Data.Funcionario ObterAtendenteReferentePrimeiroItemVenda(Data.Venda venda)
        {
            if (venda == null || Util.IsNullOrEmpty(venda.Itens))
                return null;

            // Unlike the lookup above, this takes the first item by SituacaoNumerica and then Id,
            // whether or not it has an attendant. If that item has none, the result is null even
            // when later items have one.
            var primeiroItem = venda.Itens.OrderBy(i => i.SituacaoNumerica).ThenBy(i => i.Id).FirstOrDefault();
            if (primeiroItem != null && primeiroItem.Atendente != null && primeiroItem.Atendente.Id > 0)
                return primeiroItem.Atendente;

            return null;
        }



        #region Métodos Internos
        #region - Controle de Transferências de Vendas -

        internal static List<Data.Venda> RecuperarVendasTransferidas(short numeroPDVOrigem, DateTime dataMovimento, short turno)
        {
            // Selects sales whose origin PDV number, cash-register movement date and shift match,
            // but whose cash register belongs to a different PDV id. These are the sales that were
            // moved away from their origin PDV. The short number is cast to int to compare with
            // the PDV id.
            var criteria = Sistema.Sessao.CreateCriteria<Data.Venda>()
                                     .CreateAlias("Caixa", "Caixa", JoinType.InnerJoin)
                                     .Add(Restrictions.Eq("NumeroPDVOrigem", numeroPDVOrigem))
                                     .Add(Restrictions.Eq("Caixa.DataMovimento", dataMovimento))
                                     .Add(Restrictions.Eq("Caixa.Turno", turno))
                                     .Add(Restrictions.Not(Restrictions.Eq("Caixa.PDV.Id", (int)numeroPDVOrigem)));//carregar apenas as que de fato foram transferidas

            List<Data.Venda> vendas = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Venda>(Sistema.Sessao, criteria, 5);
            return vendas;
        }
        #endregion - Controle de Transferências de Vendas -

        public static List<Data.Venda> RecuperarVendasTelaGerenciamentoDocumentosFiscaisEmSituacaoAlerta()
        {
            // Collects sale ids with fiscal-document alerts from NF-e, NFC-e and NFS-e. Only the
            // NFC-e and NFS-e public alert lists are then refreshed, and this happens even when no
            // ids were found.
            List<int> idsVendas = new List<int>();
            idsVendas.AddRange(NotaFiscalEletronica.ObterIDsNotasEmSituacaoAlerta());
            idsVendas.AddRange(NFCe.ObterIDsNotasEmSituacaoAlerta());
            idsVendas.AddRange(NFSe.ObterIDsNotasEmSituacaoAlerta());
            NFCe.AtualizarListaPublicaIDsNotasEmSituacaoAlerta();
            NFSe.AtualizarListaPublicaIDsNotasEmSituacaoAlerta();
            // With no ids, an empty list is returned without querying.
            if (Util.IsNullOrEmpty(idsVendas))
                return new List<Data.Venda>();

            // Ids reported by more than one document type appear once, and the list is passed in
            // ascending order, so ids 9, 3 and 9 become 3 and 9.
            idsVendas = idsVendas.Distinct().ToList();
            idsVendas.Sort();
            return RecuperarVendasSelectDireto(0, idsVendas);
        }

        #region - Tela de Caixa -

        public static List<Data.Venda> RecuperarVendasCaixaTelaUltimosLancamentos(Data.Caixa caixa, bool dadosCompletos)
        {
            // Only the cash register's id is passed on, so caixa must not be null.
            return RecuperarVendasSelectDireto(caixa.Id, null);
        }

        private static ICriteria obterCriteriaPesquisaDadosPrincipais(bool recuperarClienteConveniado, bool recuperarVeiculo, bool recuperarDadosItens, bool recuperarDadosPagamentos)
        {
            // Builds a projection-only query on Data.Venda. Each column alias is the property path
            // on Data.Venda that FullAliasToBeanResultTransformer fills. Where the join alias
            // differs from that path, as with Produto and Itens.Produto, the explicit alias
            // supplies the target path.
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
            var criteria = Sistema.Sessao.CreateCriteria<Data.Venda>();
            var listaProjections = new List<IProjection>();
            listaProjections.Add("this.Id".SetAlias());
            listaProjections.Add("this.ValorTotalLiquido".SetAlias());
            listaProjections.Add("this.SituacaoNumerica".SetAlias());
            listaProjections.Add("this.Caixa.Id".SetAlias());
            listaProjections.Add("this.DataHoraInicioOperacaoCPU".SetAlias());
            listaProjections.Add("this.NumeroCOO".SetAlias());

            if (recuperarVeiculo)
                listaProjections.Add("this.PlacaVeiculo".SetAlias());

            // Left joins keep sales that have no client or member, and the aliases are created
            // only when requested, because the projections refer to them.
            if (recuperarClienteConveniado)
            {
                listaProjections.Add("Cliente.Id".SetAlias());
                listaProjections.Add("Cliente.Codigo".SetAlias());
                listaProjections.Add("Cliente.Nome".SetAlias());
                listaProjections.Add("Conveniado.Id".SetAlias());
                listaProjections.Add("Conveniado.Codigo".SetAlias());
                listaProjections.Add("Conveniado.Nome".SetAlias());

                criteria.CreateAlias("this.Cliente", "Cliente", JoinType.LeftOuterJoin);
                criteria.CreateAlias("this.Conveniado", "Conveniado", JoinType.LeftOuterJoin);
            }

            // Joining the items collection yields one row per item. When payments are joined as
            // well, each sale yields one row per item and payment pair, so three items and two
            // payments give six rows before transformation.
            if (recuperarDadosItens)
            {
                listaProjections.Add("Itens.Id".SetAlias());
                listaProjections.Add("Itens.NumeroItem".SetAlias());
                listaProjections.Add("Itens.Combustivel.Id".SetAlias());
                listaProjections.Add("Itens.Produto.Id".SetAlias());
                listaProjections.Add("Produto.Descricao".SetAlias("Itens.Produto.Descricao"));
                listaProjections.Add("Servico.Descricao".SetAlias("Itens.Servico.Descricao"));
                listaProjections.Add("Combustivel.Descricao".SetAlias("Itens.Combustivel.Descricao"));
                listaProjections.Add("TipoCombustivel.UnidadeMedida".SetAlias("Itens.Combustivel.Tipo.UnidadeMedida"));
                listaProjections.Add("Itens.Servico.Id".SetAlias());
                listaProjections.Add("Itens.Quantidade".SetAlias());
                listaProjections.Add("Itens.PrecoUnitario".SetAlias());
                listaProjections.Add("Itens.TipoDescontoAcrescimoNumerico".SetAlias());
                listaProjections.Add("Itens.ValorDescontoAcrescimo".SetAlias());
                listaProjections.Add("Itens.ValorTotal".SetAlias());
                listaProjections.Add("Itens.SituacaoNumerica".SetAlias());
                criteria.CreateAlias("this.Itens", "Itens", JoinType.LeftOuterJoin);
                criteria.CreateAlias("this.Itens.Produto", "Produto", JoinType.LeftOuterJoin);
                criteria.CreateAlias("this.Itens.Servico", "Servico", JoinType.LeftOuterJoin);
                criteria.CreateAlias("this.Itens.Combustivel", "Combustivel", JoinType.LeftOuterJoin);
                criteria.CreateAlias("this.Itens.Combustivel.Tipo", "TipoCombustivel", JoinType.LeftOuterJoin);
            }

            if (recuperarDadosPagamentos)
            {
                listaProjections.Add("Pagamentos.Id".SetAlias());
                listaProjections.Add("FormaPagamento.Id".SetAlias("Pagamentos.FormaPagamento.Id"));
                listaProjections.Add("FormaPagamento.Descricao".SetAlias("Pagamentos.FormaPagamento.Descricao"));
                listaProjections.Add("Pagamentos.Valor".SetAlias());
                criteria.CreateAlias("this.Pagamentos", "Pagamentos", JoinType.LeftOuterJoin);
                criteria.CreateAlias("this.Pagamentos.FormaPagamento", "FormaPagamento", JoinType.LeftOuterJoin);
            }

            criteria.SetProjection(listaProjections.ToArray());
            return criteria.SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Venda)));
        }

        //recupera apenas pagamentos das vendas fornecidas
        internal static List<Data.Pagamento> RecuperarPagamentos(List<int> idsVendas)
        {
            // Only the projected payment columns are loaded into new Pagamento objects. The inner
            // join on Venda limits the rows to payments whose sale id is in idsVendas.
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
            var listaProjections = new List<IProjection>();

            listaProjections.Add("Id".SetAlias());
            listaProjections.Add("FormaPagamento.Id".SetAlias());
            listaProjections.Add("FormaPagamento.Descricao".SetAlias());
            listaProjections.Add("Valor".SetAlias());
            listaProjections.Add("ValorTroco".SetAlias());
            listaProjections.Add("Venda.Id".SetAlias());

            var criteria = Sistema.Sessao.CreateCriteria<Data.Pagamento>();
            criteria.CreateAlias("FormaPagamento", "FormaPagamento", JoinType.LeftOuterJoin);
            criteria.CreateAlias("Venda", "Venda", JoinType.InnerJoin);
            criteria.Add(Restrictions.In("Venda.Id", idsVendas));
            criteria.SetProjection(listaProjections.ToArray()).SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Pagamento)));
            return criteria.List<Data.Pagamento>().ToList();
        }
        #endregion - Tela de Caixa -


        #region - Tela Pré-Venda -

        #region - CartaFrete -

        internal static Data.Requisicao RecuperarRequisicao(int idRequisicao)
        {
            // Loads the whole Requisicao by id. UniqueResult gives null when no row matches.
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
            var criteria = Sistema.Sessao.CreateCriteria<Data.Requisicao>()
                                    .Add(Restrictions.IdEq(idRequisicao));
            var itemCarregado = criteria.UniqueResult<Data.Requisicao>();
            return itemCarregado;
        }

        internal static DateTime RecuperarDataFechamentoRequisicao(int idRequisicao)
        {
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
            // Only the closing date is projected, so no entity is loaded.
            var criteria = Sistema.Sessao.CreateCriteria<Data.Requisicao>()
                .SetProjection("this.DataFechamento".SetAlias())
                .Add(Restrictions.IdEq(idRequisicao));
            var data = criteria.UniqueResult<DateTime>();
            return data;
        }

        internal static DateTime RecuperarDataFechamentoCartaFrete(int idCartaFrete)
        {
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
            // Same projection as for requisitions, applied to CartaFrete by its id.
            var criteria = Sistema.Sessao.CreateCriteria<Data.CartaFrete>()
                .SetProjection("this.DataFechamento".SetAlias())
                .Add(Restrictions.IdEq(idCartaFrete));
            var data = criteria.UniqueResult<DateTime>();
            return data;
        }
       

        #endregion - CartaFrete -

       

        #endregion - Tela Pré-Venda -


        #region - Tela Gerenciamento de Documentos Fiscais Eletrônicos -

        public static OrderedSet<NFModelo1> RecuperarNotasFiscaisVendaSelectDireto(int idVenda)
        {
            // Reads only id, number, series and status of the NF model 1 documents linked to the
            // sale.
            string query = string.Format(@"
                select
                nf.nf_modelo1_id,
                nf.num_nf,
                nf.num_serie,
                nf.situacao 
                from nf_modelo1 nf
                where nf.venda_id=" + idVenda);
            var cnx = Sistema.Sessao.CreateSQLQuery(query);
            var result = cnx.List();
            // OrderedSet keeps the rows in the order the query returned them.
            OrderedSet<NFModelo1> nfs = new OrderedSet<NFModelo1>();
            foreach (var row in result)
            {
                NFModelo1 nf = new NFModelo1();
                // Columns are read by position. An id or status that is null, or that the driver
                // returns as a different numeric type, becomes 0 through the nullable cast.
                nf.Id = (((object[])row)[0] as int?) ?? 0;
                nf.NumeroNf = (((object[])row)[1] as string);
                nf.NumeroSerie = (((object[])row)[2] as string);
                nf.SituacaoNumerica = (((object[])row)[3] as short?) ?? 0;
                nfs.Add(nf);
            }
            return nfs;
        }

        #endregion - Tela Gerenciamento de Documentos Fiscais Eletrônicos -

        #region - Tela de Relatórios Dinâmicos -

        public static List<ItemVenda> RecuperarItensVendasPorDiaCaixaSelectDireto(DateTime data, List<int> turnos, List<int> idsProdutosNivel2, List<int> idsServicosNivel1)
        {
            // Each id list becomes a SQL IN list, and an empty list becomes (0). For example,
            // shifts 1 and 3 give (1,3), and no product groups give (0).
            string turnosSql = "(" + string.Join(",", turnos.Select(t => t.ToString())) + ")";
            string nivelProdSql = "("+ string.Join(",", idsProdutosNivel2.Select(t => t.ToString())) +")";
            string nivelServSql = "("+ string.Join(",", idsServicosNivel1.Select(t => t.ToString())) +")";
            if (Util.IsNullOrEmpty(turnos))
                turnosSql = "(0)";
            if (Util.IsNullOrEmpty(idsProdutosNivel2))
                nivelProdSql = "(0)";
            if (Util.IsNullOrEmpty(idsServicosNivel1))
                nivelServSql = "(0)";
            // Rows are kept only for the given movement date, sale and item status 1 and the
            // listed shifts, and only when the product's level-2 group or the service's level-1
            // group is in its list. Left joins let an item be matched by either its product or its
            // service.
            string query = string.Format(@"
                select v.venda_id,
                iv.item_venda_id,
                p.produto_id as IDPRODUTO,
                p.descricao as DESCPROD,
                p1.produto_nivel1_id as IDPRODUTON1,
                p1.descricao as DESCPRODN1,
                p2.produto_nivel2_id as IDPRODUTON2,
                p2.descricao as DESCPRODN2,
                iv.qtde,
                s.servico_id as IDSERVICO,
                s.descricao as DESCSERVICO,
                s1.servico_nivel1_id as IDSERVICON1,
                s1.descricao DESCSERVICON1,
                c.caixa_id,
                c.turno_id
                from venda v
                left join caixa c on v.caixa_id = c.caixa_id
                left join item_venda iv on v.venda_id = iv.venda_id
                left join produto p on iv.produto_id = p.produto_id
                left join produto_nivel1 p1 on p.produto_nivel1_id = p1.produto_nivel1_id
                left join produto_nivel2 p2 on p.produto_nivel2_id = p2.produto_nivel2_id
                left join servico s on iv.servico_id = s.servico_id
                left join servico_nivel1 s1 on s.servico_nivel1_id = s1.servico_nivel1_id
                where c.dat_movimento = '" + data.ToString("yyyy/MM/dd") + "' and v.situacao = 1 and iv.situacao = 1 and c.turno_id in "+ turnosSql +" and (p.produto_nivel2_id in" +nivelProdSql+ " or s.servico_nivel1_id in"+nivelServSql+") order by DESCPROD ");
            var cnx = Sistema.Sessao.CreateSQLQuery(query);
            var result = cnx.List();
            List<ItemVenda> retorno = new List<ItemVenda>();
            foreach (var row in result)
            {
                // Each row becomes an ItemVenda with new Venda, Caixa, Produto and Servico objects
                // filled by column position: 0 sale, 1 item, 2 to 7 product and its groups, 8
                // quantity, 9 to 12 service and its group, 13 cash register and 14 shift. A
                // product or service the join did not find still gets an object, with id 0 and a
                // null description.
                ItemVenda itemVenda = new ItemVenda();
                itemVenda.Id = (((object[])row)[1] as int?) ?? 0;
                itemVenda.Venda = new Data.Venda();
                itemVenda.Venda.Id = (((object[])row)[0] as int?) ?? 0;
                itemVenda.Venda.Caixa = new Data.Caixa();
                itemVenda.Venda.Caixa.Id = (((object[])row)[13] as int?) ?? 0;
                itemVenda.Venda.Caixa.Turno = (((object[])row)[14] as short?) ?? 0;
                itemVenda.Produto = new Data.Produto();
                itemVenda.Produto.Id = (((object[])row)[2] as int?) ?? 0;
                itemVenda.Produto.Descricao = (((object[])row)[3] as string);
                itemVenda.Produto.ProdutoNivel1 = new ProdutoNivel1();
                itemVenda.Produto.ProdutoNivel1.Id = (((object[])row)[4] as int?) ?? 0;
                itemVenda.Produto.ProdutoNivel1.Descricao = (((object[])row)[5] as string);
                itemVenda.Produto.ProdutoNivel2 = new ProdutoNivel2();
                itemVenda.Produto.ProdutoNivel2.Id = (((object[])row)[6] as int?) ?? 0;
                itemVenda.Produto.ProdutoNivel2.Descricao = (((object[])row)[7] as string);
                // A quantity that is null, or not returned as a double, becomes 0.
                itemVenda.Quantidade = (((object[])row)[8] as double?) ?? 0;
                itemVenda.Servico = new Data.Servico();
                itemVenda.Servico.Id = (((object[])row)[9] as int?) ?? 0;
                itemVenda.Servico.Descricao = (((object[])row)[10] as string);
                itemVenda.Servico.ServicoNivel1 = new ServicoNivel1();
                itemVenda.Servico.ServicoNivel1.Id = (((object[])row)[11] as int?) ?? 0;
                itemVenda.Servico.ServicoNivel1.Descricao = (((object[])row)[12] as string);
                retorno.Add(itemVenda);
            }
            return retorno;
        }
        #endregion - Tela de Relatórios Dinâmicos -

        #region - Envio de E-mail -

        /// <summary>
        /// Envia e-mail de comprovante de Venda padrão
        /// </summary>
        public static Data.EnvioEmail EnviarEmailComprovanteVenda(Data.Venda venda, string textoComprovanteVenda, bool imprimiuComprovanteVenda, bool envioPosteriorSolicitadoPeloUsuario)
        {
            // Forwards to the five-argument overload with null as the last argument.
            return EnviarEmailComprovanteVenda(venda, textoComprovanteVenda, imprimiuComprovanteVenda, envioPosteriorSolicitadoPeloUsuario, null);
        }
        #endregion - Envio de E-mail -

        #endregion Métodos Internos
        #endregion Venda

        #endregion [ Métodos Públicos ]
    }
}
