/*
 * Static helpers for sales that all use the shared Sistema.Sessao session. Sales and their items
 * are read with native SQL, and each result row is mapped by column position into lightweight
 * entities that carry only ids and a few display fields. Single records and closing dates are
 * loaded through NHibernate criteria. Special and term prices are worked out per customer, and
 * remaining stock is split into value-limited coupons. Sales are compared with pre-accounts and
 * built from them.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Iesi.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
    public partial class Venda
    {
        /// <summary>
        /// Método que recupera as vendas via select direto do caixa passado de paramento. Se a lista de ids dos documentos for diferente de nula, significa queo resultado deve estar restringido apenas à documentos fiscais presentes nesta lista.
        /// Nota:O caixa pode ser igual à 0 caso a busca não deva ser restrita por caixa. 
        /// </summary>
        public static List<Data.Venda> RecuperarVendasSelectDireto(int idCaixa, List<int> idsDocumentosFiscais)
        {
            // The SQL is put together by placeholders. {0} is "left" when no document ids are
            // given, which keeps sales that have no fiscal document, and "inner" when ids are
            // given, which drops those sales before the IN filter applies. {1} adds the
            // cash-register filter only when idCaixa is above zero. {2} adds " and
            // df.documento_fiscal_id in (...)" from the comma-joined ids.
            string hql = string.Format(@"
                select
                v.num_coo,
                v.dat_hor_inicio_venda_cpu,
                v.situacao situacaoVenda,
                v.val_total_liquido,
                cli.codigo as codigoCliente,
                cli.nome as nomeCliente,
                conv.codigo as codigoConveniado,
                conv.nome as nomeConveniado,
                v.placa,
                v.marca,
                v.venda_id,
                cli.pessoa_id as clienteId,
                conv.pessoa_id as conveniadoId,
                nf.nf_modelo1_id,
                nf.num_nf,
                nf.num_serie,
                nf.situacao as situacaoNF,
                nf.status_pfwin,
                cliAv.cliente_avulso_id,
                cliAv.nome as nomeCliAv,
                v.Motorista,
                v.KM,
                df.documento_fiscal_id,
                df.tipo_documento,
                df.numero,
                v.tipo_cupom
                from venda v
                {0} join documento_fiscal df on df.documento_fiscal_id = v.documento_fiscal_id
                left join pessoa cli on v.pessoa_id = cli.pessoa_id
                left join pessoa conv on v.conveniado_id = conv.pessoa_id
                left join nf_modelo1 nf on nf.nf_modelo1_id = v.nf_modelo1_id
                left join cliente_avulso cliAv on cliAv.cliente_avulso_id = v.cliente_avulso_id
                where{1}{2}",
                Util.IsNullOrEmpty(idsDocumentosFiscais) ? "left" : "inner",
                idCaixa > 0 ? " v.caixa_id=" + idCaixa : string.Empty,
                Util.IsNullOrEmpty(idsDocumentosFiscais) ? string.Empty :
                string.Format(" and df.documento_fiscal_id in ({0})",
                string.Join(",", idsDocumentosFiscais.ToArray())));

            //Retira o "and" logo após o where quando não existe filtro por caixa.
            hql = hql.Replace("where and", "where");
            // Both filters can be absent (idCaixa 0 and no ids). Then the text ends in a bare
            // "where", which is cut off here. The Replace above covers a different case: idCaixa 0
            // with ids gives "where and df...", which becomes "where df...". With idCaixa 5 and
            // ids [1,2] the text is "where v.caixa_id=5 and df.documento_fiscal_id in (1,2)" and
            // neither fix changes it.
            if (hql.EndsWith("where")) hql = hql.Substring(0, hql.Length - "where".Length);
            // The query runs as native SQL, so each row is an object[] in the order of the select
            // list. Every index below refers to that position, so any change to the select list
            // must shift the indices with it.
            IList vendas = Sistema.Sessao.CreateSQLQuery(hql).List();

            List<Data.Venda> retorno = new List<Data.Venda>();

            foreach (object[] venda in vendas)
            {
                // Each column is read with "as T?" and GetValueOrDefault. A null column gives 0 or
                // null. So does a value the driver boxes as a different CLR type than the one
                // requested, because "as" yields null for it.
                Data.Venda _venda = new Data.Venda();
                _venda.NumeroCOO = (venda[0] as int?).GetValueOrDefault();
                _venda.DataHoraInicioOperacaoCPU = (venda[1] as DateTime?).GetValueOrDefault();
                _venda.SituacaoNumerica = (venda[2] as Int16?).GetValueOrDefault();
                _venda.ValorTotalLiquido = (venda[3] as double?).GetValueOrDefault();
                // The client, conveniado, invoice and walk-in client come from left joins. A
                // missing row gives a null id and so 0, and the related object is only created
                // when its id is above 0.
                int clienteId = (venda[11] as int?).GetValueOrDefault();
                if (clienteId > 0)
                {
                    _venda.Cliente = new Data.Cliente { Id = clienteId };
                    _venda.Cliente.Codigo = (venda[4] as int?).GetValueOrDefault();
                    _venda.Cliente.Nome = venda[5] as string;
                }
                int conveniadoId = (venda[12] as int?).GetValueOrDefault();
                if (conveniadoId > 0)
                {
                    _venda.Conveniado = new Data.Conveniado();
                    _venda.Conveniado.Id = conveniadoId;
                    _venda.Conveniado.Codigo = (venda[6] as int?).GetValueOrDefault();
                    _venda.Conveniado.Nome = venda[7] as string;
                }
                _venda.PlacaVeiculo = venda[8] as string;
                _venda.MarcaVeiculo = venda[9] as string;
                _venda.Motorista = venda[20] as string;
                _venda.Kilometragem = (venda[21] as int?).GetValueOrDefault();
                // venda_id is column 10, while Motorista and KM are columns 20 and 21. The row
                // order differs from the order in which properties are set here.
                _venda.Id = (venda[10] as int?).GetValueOrDefault();
                _venda.TipoVendaNumerico = (venda[25] as Int16?).GetValueOrDefault();

                //Propriedades Nota
                int notaSaidaId = (venda[13] as int?).GetValueOrDefault();
                // The invoice is rebuilt with only its id, number, series and the two numeric
                // status fields from columns 13 to 17.
                if (notaSaidaId > 0)
                {
                    _venda.NotaFiscal = new Data.NFModelo1 { Id = notaSaidaId };
                    _venda.NotaFiscal.NumeroNf = venda[14] as string;
                    _venda.NotaFiscal.NumeroSerie = venda[15] as string;
                    _venda.NotaFiscal.SituacaoNumerica = (venda[16] as Int16?).GetValueOrDefault();
                    _venda.NotaFiscal.StatusPFWinNumerico = (venda[17] as Int16?).GetValueOrDefault();
                }
                //Cliente Avulso
                int clienteAvulsoId = (venda[18] as int?).GetValueOrDefault();
                if (clienteAvulsoId > 0)
                {
                    _venda.ClienteAvulso = new Data.ClienteAvulso { Id = clienteAvulsoId };
                    _venda.ClienteAvulso.Nome = venda[19] as string;
                }

                //#53400.A15
                int documentoFiscalId = (venda[22] as int?).GetValueOrDefault();
                if (documentoFiscalId > 0)
                {
                    // The tipo_documento value is read as int, narrowed to short and then cast to
                    // the enum. A type not listed in the switch, or a null column that becomes 0
                    // unless 0 is a listed member, leaves DocumentoFiscal null.
                    switch ((TiposDocumentoFiscal)(short)(venda[23] as int?).GetValueOrDefault())
                    {
                        case TiposDocumentoFiscal.CupomFiscal:
                            _venda.DocumentoFiscal = new CupomFiscal { Id = documentoFiscalId };
                            break;
                        case TiposDocumentoFiscal.NFCe:
                            _venda.DocumentoFiscal = new NFCe { Id = documentoFiscalId };
                            break;
                        case TiposDocumentoFiscal.NFe:
                            _venda.DocumentoFiscal = new NFe { Id = documentoFiscalId };
                            break;
                        case TiposDocumentoFiscal.CFeSAT:
                            _venda.DocumentoFiscal = new CFeSAT { Id = documentoFiscalId };
                            break;
                        case TiposDocumentoFiscal.NFSe:
                            _venda.DocumentoFiscal = new NFSe { Id = documentoFiscalId };
                            break;
                    }
                    // This guard is needed because the switch above may match no case. The
                    // document number is read as long, so it stays 0 if the column arrives as
                    // another type.
                    if (_venda.DocumentoFiscal != null)
                        _venda.DocumentoFiscal.NumeroIdentificacaoDocumento = (venda[24] as long?).GetValueOrDefault();
                }

                //#58487.A09
                if (_venda.TipoVenda == TiposVenda.VolumeCombustivel && _venda.Situacao == SituacoesVenda.Sell)
                {
                    // A fuel-volume sale that is still in the Sell state is reported as Suspended
                    // in the returned list. Only this in-memory object is changed, and nothing is
                    // written back.
                    _venda.Situacao = SituacoesVenda.Suspended;
                }

                retorno.Add(_venda);
            }

            return retorno;
        }

        /// <summary>
        /// método que recupera uma nota fiscal através de um identificador
        /// </summary>
        public static NFModelo1 RecuperarNfModelo1PorId(int idNf)
        {
            // UniqueResult returns null when no invoice has this id.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<NFModelo1>();
            criteria.Add(Restrictions.Eq("Id", idNf));
            return criteria.UniqueResult<NFModelo1>();
        }

        /// <summary>
        /// Recupera os itens da venda para select direto.
        /// </summary>
        public static OrderedSet<ItemVenda> RecuperarItensVendaSelectDireto(int idVenda)
        {
            // The item query filters by the sale id formatted straight into the text. It has no
            // ORDER BY, so rows come in whatever order the database returns them.
            string hql = string.Format(@"
                select
                iv.numero_item,
                iv.produto_id,
                p.descricao as descrProd,
                p.und_venda as UnidMedProd,
                iv.servico_id,
                s.descricao as descrServ,
                iv.combustivel_id,
                c.descricao as descrComb,
                tc.tipo_combustivel_id,
                tc.und_medida as UnidMedTipoComb,
                iv.qtde,
                iv.prc_unitario,
                iv.tipo_desc_acres,
                iv.val_desc_acres_total,
                iv.val_total,
                iv.situacao,
                iv.item_venda_id,
                iv.val_iss_retido
                from
                item_venda iv
                left join produto p on iv.produto_id = p.produto_id
                left join servico s on iv.servico_id = s.servico_id
                left join combustivel c on iv.combustivel_id = c.combustivel_id
                left join tipo_combustivel tc on c.tipo_combustivel_id = tc.tipo_combustivel_id
                where iv.venda_id = {0}"
                , idVenda
                );

            // As with sales, each row is an object[] whose indices follow the select list above.
            IList itens = Sistema.Sessao.CreateSQLQuery(hql).List();

            // OrderedSet keeps the items in the order in which they are added, and that is the
            // order of the rows.
            OrderedSet<Data.ItemVenda> retorno = new OrderedSet<Data.ItemVenda>();

            foreach (object[] item in itens)
            {
                Data.ItemVenda itemVenda = new Data.ItemVenda();
                // numero_item is read as Int16, so it becomes 0 when the column is null or boxed
                // as another type.
                itemVenda.NumeroItem = (item[0] as Int16?).GetValueOrDefault();

                int produtoId = (item[1] as int?).GetValueOrDefault();
                if (produtoId > 0)
                {
                    itemVenda.Produto = new Data.Produto { Id = produtoId };
                    itemVenda.Produto.Descricao = item[2] as string;
                    // Unlike the other fields, the sales unit stays a nullable int and is left
                    // null when the column is null.
                    itemVenda.Produto.UnidadeVenda = item[3] as int?;
                }

                int servicoId = (item[4] as int?).GetValueOrDefault();
                if (servicoId > 0)
                {
                    itemVenda.Servico = new Data.Servico { Id = servicoId };
                    itemVenda.Servico.Descricao = item[5] as string;
                }

                int combustivelId = (item[6] as int?).GetValueOrDefault();
                if (combustivelId > 0)
                {
                    itemVenda.Combustivel = new Data.Combustivel { Id = combustivelId };
                    itemVenda.Combustivel.Descricao = item[7] as string;

                    #region #35564.A07
                    // The fuel type is only read inside the fuel branch, because tipo_combustivel
                    // is joined through combustivel. It is created only when its id is above 0.
                    int tipoCombustivelId = (item[8] as int?).GetValueOrDefault();
                    if (tipoCombustivelId > 0)
                    {
                        itemVenda.Combustivel.Tipo = new Data.TipoCombustivel { Id = tipoCombustivelId };
                        itemVenda.Combustivel.Tipo.Descricao = item[9] as string;
                    }
                    #endregion
                }

                itemVenda.Quantidade = (item[10] as double?).GetValueOrDefault();
                itemVenda.PrecoUnitario = (item[11] as double?).GetValueOrDefault();
                // A null discount/surcharge type becomes 0, which is then cast straight to the
                // enum.
                itemVenda.TipoDescontoAcrescimo = (TiposDescontoAcrescimo)(item[12] as Int16?).GetValueOrDefault();
                itemVenda.ValorDescontoAcrescimo = (item[13] as double?).GetValueOrDefault();
                itemVenda.ValorTotal = (item[14] as double?).GetValueOrDefault();
                itemVenda.SituacaoNumerica = (item[15] as Int16?).GetValueOrDefault();
                itemVenda.Id = (item[16] as int?).GetValueOrDefault();
                itemVenda.ValorISSRetido = (item[17] as double?).GetValueOrDefault();

                retorno.Add(itemVenda);
            }

            return retorno;
        }

        /// <summary>
        /// Walks the sale's payments and fills in missing closing dates in place. A payment is
        /// handled when it is a term-note requisition with an id and an unset date
        /// (DateTime.MinValue), or else when it has freight letters. Each freight letter with an id
        /// and an unset date is handled the same way.
        /// </summary>
        internal static void RecuperarDataFechamentoNotaPrazoECartaFrete(Data.Venda venda)
        {
            #region #29449.A02 - se a requisição ou carta tiverem id, recupera a data de fechamento para termos a informação para carregar a promoção que pode ou não estar vinculada à estes.
            foreach (Pagamento pagamento in venda.Pagamentos)
                if (pagamento.DetalhePgtoNotaPrazo != null && pagamento.DetalhePgtoNotaPrazo.Requisicao != null && pagamento.DetalhePgtoNotaPrazo.Requisicao.Id > 0 && pagamento.DetalhePgtoNotaPrazo.Requisicao.DataFechamento == DateTime.MinValue)
                {
                    // The projection fetches only the DataFechamento column of the requisition
                    // with this id. The result is written back onto the object already attached to
                    // the payment.
                    ICriteria criteria = Sistema.Sessao.CreateCriteria<Requisicao>()
                        .Add(Restrictions.IdEq(pagamento.DetalhePgtoNotaPrazo.Requisicao.Id));
                    criteria.SetProjection(Extensions.SetAlias("DataFechamento"));
                    pagamento.DetalhePgtoNotaPrazo.Requisicao.DataFechamento = criteria.UniqueResult<DateTime>();
                }
                else if (pagamento.DetalhePgtoCartasFrete != null && !Util.IsNullOrEmpty(pagamento.DetalhePgtoCartasFrete.CartasFrete))
                    foreach (CartaFrete cartaFrete in pagamento.DetalhePgtoCartasFrete.CartasFrete)
                        if (cartaFrete.Id > 0 && cartaFrete.DataFechamento == DateTime.MinValue)
                        {
                            // This branch is reached only when the requisition condition fails.
                            // That includes a requisition whose date is already set, so that
                            // payment's freight letters are then checked too.
                            ICriteria criteria = Sistema.Sessao.CreateCriteria<CartaFrete>()
                                .Add(Restrictions.IdEq(cartaFrete.Id));
                            criteria.SetProjection(Extensions.SetAlias("DataFechamento"));
                            cartaFrete.DataFechamento = criteria.UniqueResult<DateTime>();
                        }
            #endregion
        }

        /// <summary>
        /// Recupera a venda de uma forma optimizada.
        /// </summary>
        public static Data.Venda RecuperarVenda(int id)
        {
            //Critéria.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Venda>()
                .Add(Restrictions.IdEq(id));
            // The sale with this id is loaded through the DAO helper with the criteria and the
            // value 6. Without a matching row, the result depends on that helper.
            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.Venda>(Sistema.Sessao, criteria, 6);
        }

        /// <summary>
        /// Builds the list of special prices for a person. Each entry has PrecoEspecialUnitario
        /// filled, either straight from ValorPreco for level-1 group entries or from
        /// PDV.ValidarPrecoEspecial applied to the current base price.
        /// </summary>
        public static List<PrecoEspecial> ObterPrecosEspeciaisPorPessoa(Pessoa pessoa)
        {
            // Set only when parameter 72 is "2" and NFSe is active. It then limits the result to
            // entries that carry a service.
            bool somenteServicosComPrecoEspecialEmNFS = false;

            //#29992.A01 - Se for só nfs, a pessoa é conveniado e o sistema estiver gerando nfse, só apresenta os preços especiais que tiverem serviço na linha.
            #region #29992.A01
            if (pessoa.LerParametro(72) == "2")
            {
                // With parameter 72 at "2" and NFSe not active, no special price applies and an
                // empty list is returned at once.
                if (Sistema.NFSeAtiva)
                    somenteServicosComPrecoEspecialEmNFS = true;
                else
                    return new List<PrecoEspecial>();
            }
            #endregion

            //Se existir grupo de preço, se tem prioridade em cima do que estiver vinculado diretamente com o conveniado. Senão, sempre considera o que estiver ligado ao cliente.
            List<PrecoEspecial> registros;
            // When the person has a price group with an id, only the group's entries are read, and
            // entries linked straight to the person are ignored. Both queries project into new
            // PrecoEspecial objects holding only the listed fields.
            if (pessoa.GrupoPreco != null && pessoa.GrupoPreco.Id > 0)
                registros = DAO.Query<PrecoEspecial>(Sistema.Sessao).Where(p => p.GrupoPreco != null && p.GrupoPreco.Id == pessoa.GrupoPreco.Id).Select(p => new PrecoEspecial
                {
                    Id = p.Id,
                    Combustivel = p.Combustivel,
                    Produto = p.Produto,
                    Servico = p.Servico,
                    ProdutoNivel1 = p.ProdutoNivel1,
                    ServicoNivel1 = p.ServicoNivel1,
                    ValorPreco = p.ValorPreco
                }).ToList();
            else
                registros = DAO.Query<PrecoEspecial>(Sistema.Sessao).Where(p => p.Pessoa != null && p.Pessoa.Id == pessoa.Id).Select(p => new PrecoEspecial
                {
                    Id = p.Id,
                    Combustivel = p.Combustivel,
                    Produto = p.Produto,
                    Servico = p.Servico,
                    ProdutoNivel1 = p.ProdutoNivel1,
                    ServicoNivel1 = p.ServicoNivel1,
                    ValorPreco = p.ValorPreco
                }).ToList();

            // The result list is filled from the queried records. Entries skipped by the NFS rule
            // are left out.
            List<PrecoEspecial> precosEspeciais = new List<PrecoEspecial>();
            foreach (Data.PrecoEspecial precoEspecial in registros)
            {
                #region #29992.A01
                if (somenteServicosComPrecoEspecialEmNFS)
                {
                    #region Desconsidera o cálculo abaixo para considerar somente preço especial de serviço
                    // In NFS-only mode, an entry without a service, or with a service id of 0 or
                    // less, is skipped.
                    if (precoEspecial.Servico == null || precoEspecial.Servico.Id <= 0)
                        continue;
                    #endregion
                }
                #endregion

                #region #47664.A09
                // && binds tighter than ||, so this holds when either a level-1 product with id >
                // 0 or a level-1 service with id > 0 is set.
                if (precoEspecial.ProdutoNivel1 != null && precoEspecial.ProdutoNivel1.Id > 0 || precoEspecial.ServicoNivel1 != null && precoEspecial.ServicoNivel1.Id > 0)
                {
                    #region Burla o cálculo da diferença em porcentagem para forçar aplicar particularidade para esse preço especial
                    // For level-1 group entries the stored value is used as the unit price, and no
                    // percentage or base-price calculation is done.
                    precoEspecial.PrecoEspecialUnitario = precoEspecial.ValorPreco.GetValueOrDefault();
                    #endregion
                }
                else
#endregion
                {
                    #region Calcula preço especial se tiver combustivel ele adciona a validação
                    // Starts false and is passed by ref to ValidarPrecoEspecial. Neither it nor
                    // the out discount type is used again here.
                    bool descRedWipTypeForced = false; //#64136.A04
                    TiposDescontoAcrescimo descontoAcr;

                    //Agora enviamos o preco real do item, logo o valor unitario vai dar certo.
                    double precoBase = 0;
                    // The base price is taken from the first one present: the fuel's current
                    // at-sight price, then the service's, then the product's. It stays 0 if none
                    // is set or the fuel has no current price with an id.
                    if (precoEspecial.Combustivel != null)
                    {
                        PrecoCombustivel precoCombustivel = Combustivel.RecuperarPrecoVigente(precoEspecial.Combustivel);
                        if (precoCombustivel != null && precoCombustivel.Id > 0)
                            precoBase = precoCombustivel.PrecoVendaVista.GetValueOrDefault();
                    }
                    else if (precoEspecial.Servico != null)
                    {
                        precoBase = precoEspecial.Servico.PrecoVendaVista;
                    }
                    else if (precoEspecial.Produto != null)
                    {
                        precoBase = precoEspecial.Produto.PrecoVendaVista.GetValueOrDefault();
                    }
                    // The special unit price comes from PDV.ValidarPrecoEspecial, called with the
                    // person, the item's product, service and fuel, and the base price worked out
                    // above.
                    precoEspecial.PrecoEspecialUnitario = PDV.ValidarPrecoEspecial(pessoa,
                        precoEspecial.Produto,
                        precoEspecial.Servico,
                        precoEspecial.Combustivel, precoBase, out descontoAcr, false, ref descRedWipTypeForced);
                    #endregion
                }

                precosEspeciais.Add(precoEspecial);
            }

            return precosEspeciais;
        }

        /// <summary>
        /// Returns a product's or service's price for a person, and the product takes precedence
        /// when both are given. With neither, both prices are 0 and 0 is returned.
        /// </summary>
        public static double ObterPrecoProdutoServicoParaCliente(Pessoa pessoa, Data.Produto produto, Servico servico)
        {
            double precoVendaPrazo = 0;
            double precoVendaAVista = 0;
            if (produto != null)
            {
                precoVendaAVista = produto.PrecoVendaVista.GetValueOrDefault();
                precoVendaPrazo = produto.PrecoVendaPrazo.GetValueOrDefault();
            }
            else if (servico != null)
            {
                precoVendaAVista = servico.PrecoVendaVista;
                precoVendaPrazo = servico.PrecoVendaPrazo;
            }

            // A term price of 0 or less always falls back to the at-sight price. Otherwise the
            // term price is used only when the person has an id and a term (Prazo) with an id, the
            // profile HabilitaPrecoPrazoParaConveniado reads "s", and parameter 90 is not "s". For
            // example, with at-sight 10.00 and term 11.00 the result is 11.00 only if all of these
            // hold, and 10.00 otherwise.
            if (precoVendaPrazo <= 0)
                return precoVendaAVista;
            else if (pessoa != null && pessoa.Id > 0 && pessoa.Prazo != null && pessoa.Prazo.Id > 0 && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.HabilitaPrecoPrazoParaConveniado) == "s" && pessoa.LerParametro(90) != "s")
                return precoVendaPrazo;
            else
                return precoVendaAVista;
        }

        /// <summary>
        /// Works out the item quantity and the discount or surcharge for a total. It updates qtd,
        /// descAcresc and tipoDescAcresc through ref.
        /// </summary>
        public static void AcertarValoresVenda(TiposEntidadeItemVenda tipoEntidade, object entidade, double valorTotalLiquidoItem,
           double precoUnitarioOriginal, double precoUnitarioEspecial, ref double qtd, ref double descAcresc, ref TiposDescontoAcrescimo tipoDescAcresc)
        {
            #region #47776.A08
            //Quando não existe quantidade informada, calcula a quantidade a partir do valor total
            if (qtd <= 0)
                //Busca no PFWIN a quantidade que daria esse valor total, em milesimos ou outros valores
                qtd = PDV.CalcularQuantidadeUsandoTruncamentoValores(valorTotalLiquidoItem, precoUnitarioOriginal);
            #endregion
            //Busca no PFWIN a quantidade que vamos utilizar sempre no calculo 
            double auxPFWIN = 0;
            // The quantity is adjusted by PDV, which also returns auxPFWIN through out. auxPFWIN
            // is then subtracted from the item total at the special unit price, and the difference
            // is rounded to 2 decimals.
            qtd = PDV.AcertarQuantidadeConformeCalculoPFWin(qtd, precoUnitarioOriginal, out auxPFWIN, tipoEntidade);
            //Calcula o valor unitario sem o desconto para descobrir diferença desse valor para o orginal
            descAcresc = Math.Round(CalcularValorTotalItem(qtd, precoUnitarioEspecial, Sistema.VerificarNecessidadeArredondarValorTotalItem(tipoEntidade)) - auxPFWIN, 2);

            //Definições comuns
            if (descAcresc < 0)
            {
                // A negative difference is stored as a positive surcharge and a positive one as a
                // discount. For example, -1.50 becomes Acrescimo 1.50 and 2.00 becomes Desconto
                // 2.00. At exactly 0 the incoming tipoDescAcresc is left unchanged.
                tipoDescAcresc = TiposDescontoAcrescimo.Acrescimo;
                descAcresc = (descAcresc * (-1));
            }
            else if (descAcresc > 0)
                tipoDescAcresc = TiposDescontoAcrescimo.Desconto;
        }

        /// <summary>
        /// Returns true only when the sale and the pre-account match on special-price client,
        /// client, conveniado, walk-in client, consumer CPF/CNPJ and plate. For each relation,
        /// "present" means non-null with an id above 0, and both sides must be absent or both
        /// present.
        /// </summary>
        public static bool CompararClienteConveniadoVeiculoVendaPreConta(Data.Venda venda, Data.PreConta preConta)
        {
            #region Cliente preco especial
            if (venda.ClientePrecoEspecial == null || venda.ClientePrecoEspecial.Id <= 0)
            {
                if (preConta.ClientePrecoEspecial != null && preConta.ClientePrecoEspecial.Id > 0)
                    return false;
            }
            if (venda.ClientePrecoEspecial != null && venda.ClientePrecoEspecial.Id > 0)
            {
                if (preConta.ClientePrecoEspecial == null || preConta.ClientePrecoEspecial.Id <= 0)
                    return false;
            }
            // This check also compares ids when both objects exist but carry ids of 0 or less. A
            // sale with a client id of 0 and a pre-account with a client id of -1 therefore do not
            // match.
            if (venda.ClientePrecoEspecial != null && preConta.ClientePrecoEspecial != null &&
                venda.ClientePrecoEspecial.Id != preConta.ClientePrecoEspecial.Id)
                return false;
            #endregion

            #region Cliente
            if (venda.Cliente == null || venda.Cliente.Id <= 0)
            {
                if (preConta.Cliente != null && preConta.Cliente.Id > 0)
                    return false;
            }
            if (venda.Cliente != null && venda.Cliente.Id > 0)
            {
                if (preConta.Cliente == null || preConta.Cliente.Id <= 0)
                    return false;
            }
            if (venda.Cliente != null && preConta.Cliente != null &&
                venda.Cliente.Id != preConta.Cliente.Id)
                return false;
            #endregion

            #region Conveniado
            if (venda.Conveniado == null || venda.Conveniado.Id <= 0)
            {
                if (preConta.Conveniado != null && preConta.Conveniado.Id > 0)
                    return false;
            }
            if (venda.Conveniado != null && venda.Conveniado.Id > 0)
            {
                if (preConta.Conveniado == null || preConta.Conveniado.Id <= 0)
                    return false;
            }
            if (venda.Conveniado != null && preConta.Conveniado != null &&
                venda.Conveniado.Id != preConta.Conveniado.Id)
                return false;
            #endregion

            #region Cliente Avulso
            if (venda.ClienteAvulso == null || venda.ClienteAvulso.Id <= 0)
            {
                if (preConta.ClienteAvulso != null && preConta.ClienteAvulso.Id > 0)
                    return false;
            }
            if (venda.ClienteAvulso != null && venda.ClienteAvulso.Id > 0)
            {
                if (preConta.ClienteAvulso == null || preConta.ClienteAvulso.Id <= 0)
                    return false;
            }
            if (venda.ClienteAvulso != null && preConta.ClienteAvulso != null &&
                venda.ClienteAvulso.Id != preConta.ClienteAvulso.Id)
                return false;
            #endregion

            #region CPF
            // The document is compared as plain strings, so null and "" count as different.
            if (venda.CPF_CNPJ_Consumidor != preConta.CPF_CNPJ_Consumidor)
                return false;
            #endregion

            #region Placa
            // Null plates count as empty, and hyphens and outer spaces are ignored, so "ABC-1234"
            // matches "ABC1234 ". The comparison is still case-sensitive.
            if ((venda.PlacaVeiculo ?? string.Empty).Replace("-", "").Trim() !=
                (preConta.PlacaVeiculo ?? string.Empty).Replace("-", "").Trim())
                return false;
            #endregion

            return true;
        }

        //#49659.A02
        public static List<List<ItemVendaResumido>> DividirCupomSaldoRemanescenteProdutos(List<EstoqueProdutoLocalResumoTurno> itemsSaldoRemanescentePositivo)
        {
            // The coupon limit is read from a profile. A value of 0 or less, or one that converts
            // to that, is treated as no limit.
            double valorMaximoTotalCupom = Util.ToDouble(Melnorel.RenlaZa.Data.LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.LimiteValorCupomSaldoRemanescenteTurnoEcf));
            // With double.MaxValue as the limit, every item fits, so everything goes into one
            // coupon.
            if (valorMaximoTotalCupom <= 0)
                valorMaximoTotalCupom = double.MaxValue;

            List<List<ItemVendaResumido>> cuponsSaldoRemanescente = new List<List<ItemVendaResumido>>();
            List<ItemVendaResumido> itemsNovoCupom = new List<ItemVendaResumido>();
            double valorTotalCupomAtual = 0;

            foreach (EstoqueProdutoLocalResumoTurno estoqueProdutoLocalResumoTurno in itemsSaldoRemanescentePositivo)
            {
                double precoVenda = estoqueProdutoLocalResumoTurno.Produto.PrecoVendaVista.GetValueOrDefault();

                if (precoVenda > 0)
                {

                    double qtdVezesVlrProd = Math.Round((double)estoqueProdutoLocalResumoTurno.QtdSaldoRemanescente * precoVenda, 2);

                    // Greedy split in input order. A new coupon is opened for the first priced
                    // item and whenever adding the item's rounded value would exceed the limit.
                    // With a limit of 100 and items worth 60, 50 and 30, the result is [60] and
                    // then [50, 30]. An item worth more than the limit still gets a coupon of its
                    // own.
                    if (cuponsSaldoRemanescente.Count == 0 || Math.Round(valorTotalCupomAtual + qtdVezesVlrProd, 2) > valorMaximoTotalCupom)
                    {
                        itemsNovoCupom = new List<ItemVendaResumido>();
                        cuponsSaldoRemanescente.Add(itemsNovoCupom);
                        valorTotalCupomAtual = 0;
                    }

                    // Each item is wrapped as a resumed sale item with the remaining quantity, the
                    // product and its at-sight price. Products with a price of 0 or less were
                    // skipped above.
                    ItemVendaResumido itemVenda = new ItemVendaResumido(new ItemVenda { Quantidade = (double)estoqueProdutoLocalResumoTurno.QtdSaldoRemanescente, Produto = estoqueProdutoLocalResumoTurno.Produto, PrecoUnitario = precoVenda });
                    itemsNovoCupom.Add(itemVenda);
                    valorTotalCupomAtual = Math.Round(valorTotalCupomAtual + qtdVezesVlrProd, 2);
                }
            }

            // When no product had a price, the user gets a warning and an empty list is returned.
            if (Util.IsNullOrEmpty(cuponsSaldoRemanescente))
                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível tratar os saldos remanescentes dos itens, pois não foram encontrados os respectivos preços de venda.", TiposMensagem.AppWarning);

            return cuponsSaldoRemanescente;
        }

        //#50366.A43
        internal static double ObterValorVendaCombustiveis(Data.Venda venda)
        {
            double totalCombustiveis = 0;
            // Only active items with a fuel id above 0 count, and the running total is rounded to
            // 2 decimals after each addition.
            foreach (ItemVenda iv in venda.Itens)
                if (iv.Situacao == SituacoesItemVenda.Ativo &&
                    iv.Combustivel != null && iv.Combustivel.Id > 0)
                    totalCombustiveis = Math.Round(totalCombustiveis + iv.ValorTotal, 2);
            return totalCombustiveis;
        }

        public static Data.Venda RecuperarVendaFromPreConta(FichaPreConta ficha)
        {
            // The pre-account is converted into a sale by Util.ConverterTipoObjeto, and the last
            // cash register is set on the result.
            Data.Venda venda = Util.ConverterTipoObjeto<Data.Venda>(ficha.PreConta);
            venda.Caixa = Sistema.UltimoCaixa;
            foreach (ItemPreConta item in ficha.PreConta.Itens)
            {
                venda.Itens.Add(Util.ConverterTipoObjeto<Data.ItemVenda>(item));
                // Each converted item is linked back to the new sale right after being added, so
                // Last() is the item just added.
                venda.Itens.Last().Venda = venda;
            }

            // A client that came over as another type from the conversion is replaced by the
            // Cliente loaded by its id.
            if (venda.Cliente != null && venda.Cliente.Id > 0 &&
                !(venda.Cliente is Data.Cliente)) venda.Cliente = Cliente.RecuperarPorId(venda.Cliente.Id);

            return venda;
        }
    }
}
