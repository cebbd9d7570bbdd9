/*
 * Runs hand-built SQL queries through PDV.ComunicacaoRetaguarda.ObterDados and maps the rows of
 * the returned DataSet into Data objects for a sales history screen. The history search builds a
 * WHERE clause from optional filters and returns the sales newest first. The other three methods
 * take the EmpresaId and Id that the search put on each sale and load that sale's items and
 * payments, and fill in the buyer's address. The methods share no state, and each call runs its
 * own query. The item, payment and address lookups catch query exceptions, show a message, log the
 * error and return null, while the history search lets the exception reach its caller.
 */
using System.Linq;
using Iesi.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe de negócio para o conceito de venda no caixa.
    /// </summary>
    public partial class Venda
    {
        /// <summary>
        /// Recupera a lista de vendas do modo pfWin com select direto
        /// </summary>
        public static System.Collections.Generic.List<Data.Venda> RecuperarVendasSelectDiretoHistoricoVendasPFWin(Data.Cliente cliente,
            string placa, Data.Funcionario funcionario, string numeroCOO, string numDocPgto, System.DateTime dataInicioMovimento,
            System.DateTime dataTerminoMovimento)
        {
            // Left joins keep sales that have no customer, conveniado, nf_modelo1 invoice or ECF.
            // The inner join to empresa drops any sale whose company row is missing. v.num_nf is
            // aliased numeroDocumentoFiscal so it does not clash with nf.num_nf, which keeps the
            // plain name num_nf.
            string sql = string.Format(@"
                select
                v.num_coo,
                v.serie as serieDocumentoFiscal,
                v.num_nf as numeroDocumentoFiscal,
                v.val_total,
                cli.codigo as codigoCliente,
                cli.nome as nomeCliente,
                cli.num_cpf_cnpj,
                cli.num_rg,
                cli.tipo_pessoa,
                conv.codigo as codigoConveniado,
                conv.nome as nomeConveniado,
                v.placa_id,
                v.marca,
                v.ecf_consumidor_id,
                cli.pessoa_id as clienteId,
                conv.pessoa_id as conveniadoId,
                nf.nf_modelo1_id,
                nf.num_nf,
                nf.num_serie,
                v.motorista,
                v.KM,
                v.dat_emissao,
                v.dat_movimento,
                v.pdv_id,
                v.turno_id,
                e.ecf_id,
                e.num_ecf,
                v.empresa_id as empresaId,
                emp.nom_empresa as razaoSocialEmpresa,
                emp.fantasia as nomeFantasiaEmpresa,
                v.modelo
                from ecf_consumidor v
                inner join empresa emp on (v.empresa_id = emp.empresa_id)
                left join pessoa cli on (v.empresa_pessoa_id = cli.empresa_pessoa_id AND v.pessoa_id = cli.pessoa_id)                
                left join pessoa conv on (v.empresa_pessoa_id = conv.empresa_pessoa_id AND v.conveniado_id = conv.pessoa_id)
                left join nf_modelo1 nf on (v.empresa_id = nf.empresa_id AND nf.nf_modelo1_id = v.nf_modelo1_id)
                left join ecf e on (v.empresa_id = e.empresa_id AND e.ecf_id = v.ecf_id)
                ");

            // Every filter fragment starts with " AND", and the first one is stripped before the
            // WHERE is added. Customer and employee filter only when their Id is above 0. The
            // plate filter drops dashes and trims, so "ABC-1234 " is searched as ABC1234. The COO
            // filter compares v.num_nf, cast to bigint, with the number parsed by Util.ToInt32.
            string whereClause = string.Empty;

            // Matches sales that have a carta frete whose num_documento equals the text, or a
            // cheque whose num_cheque equals it. Single quotes are doubled so the value stays
            // inside one SQL string literal.
            if (!Util.IsNullOrTrimEmpty(numDocPgto))
            {
                whereClause += string.Format(@" AND
                (
                EXISTS (SELECT FIRST 1 cf.carta_frete_id FROM CARTA_FRETE cf WHERE cf.EMPRESA_ID = v.EMPRESA_ID AND cf.ECF_CONSUMIDOR_ID = v.ECF_CONSUMIDOR_ID AND cf.num_documento='{0}')
                OR
                EXISTS (SELECT FIRST 1 chq.cheque_pre_avista_id FROM cheque_pre_avista chq WHERE chq.EMPRESA_ID = v.EMPRESA_ID AND chq.ECF_CONSUMIDOR_ID = v.ECF_CONSUMIDOR_ID AND chq.num_cheque='{0}')
                )
                ",
                numDocPgto.Replace("'", "''"));
            }

            //Cliente
            if ((cliente != null) && (cliente.Id > 0))
                whereClause += " AND v.pessoa_id=" + cliente.Id;

            //Placa
            if (!Util.IsNullOrTrimEmpty(placa) && (placa.Trim() != ""))
                whereClause += " AND v.placa_id='" + placa.Replace("-", "").Trim().Replace("'", "''") + "'";

            //Funcionario
            if ((funcionario != null) && (funcionario.Id > 0))
                whereClause += " AND v.funcionario_id=" + funcionario.Id;

            //Numero COO (se diferente de branco e nulo adiciona cláusula de WHERE)
            if (!Util.IsNullOrTrimEmpty(numeroCOO))
                whereClause += " AND cast(v.num_nf as bigint)=" + Util.ToInt32(numeroCOO);

            //Periodo
            if ((dataInicioMovimento > System.DateTime.MinValue) && (dataTerminoMovimento > System.DateTime.MinValue))
            {
                // A period is used only when both dates are later than DateTime.MinValue. Both
                // bounds are inclusive and compare only the yyyy-MM-dd part. If only one date is
                // given, the else branch applies and the search covers the last year up to the
                // current date.
                whereClause += " AND v.dat_movimento >= '" + dataInicioMovimento.ToString("yyyy-MM-dd") + "'";
                whereClause += " AND v.dat_movimento <= '" + dataTerminoMovimento.ToString("yyyy-MM-dd") + "'";
            }
            else
                whereClause += " AND v.dat_movimento >= dateadd(-1 year to current_date)";

            //Nao carrega nota fiscal de perda ou consumo proprio no pesquisar nota
            whereClause += string.Format(" AND COALESCE(nf.natureza_operacao_id, 0) <> {0}", Sistema.IDNaturezaOperacaoPerdaOuConsumoProprio);

            // whereClause is never empty at this point, because the period branch and the natureza
            // filter always add a fragment, so the WHERE is always added.
            if (!Util.IsNullOrTrimEmpty(whereClause))
            {
                // Removes the leading " AND" so the clause begins with a condition. The space left
                // at the start is removed by Trim on the next line.
                if (whereClause.StartsWith(" AND"))
                    whereClause = whereClause.Substring(4);
                sql = sql.Trim() + " WHERE " + whereClause.Trim();
            }

            // Exceptions from the query are not caught here and reach the caller.
            System.Data.DataSet ds = PDV.ComunicacaoRetaguarda.ObterDados(sql);
            // Returns null when no table comes back, but an empty list when the table has no rows.
            if ((ds != null) && (ds.Tables != null) && (ds.Tables.Count > 0))
            {
                System.Collections.Generic.List<Data.Venda> listaVendasRecuperadas = new System.Collections.Generic.List<Data.Venda>();
                foreach (System.Data.DataRow dr in ds.Tables[0].Rows)
                {
                    Data.Venda vendaRecuperada = new Data.Venda();
                    // The "as Nullable<int>" cast gives null for DBNull and for any value of
                    // another boxed type, such as a long, and GetValueOrDefault then turns that
                    // null into 0.
                    vendaRecuperada.EmpresaId = (dr["empresaId"] as System.Nullable<int>).GetValueOrDefault();
                    // The trade name (fantasia) is preferred, and the legal name (nom_empresa) is
                    // used when the trade name is empty or blank.
                    vendaRecuperada.NomeEmpresa = dr["nomeFantasiaEmpresa"] as string;
                    if (Util.IsNullOrTrimEmpty(vendaRecuperada.NomeEmpresa))
                        vendaRecuperada.NomeEmpresa = dr["razaoSocialEmpresa"] as string;
                    vendaRecuperada.NumeroCOO = Util.ToInt32(dr["num_coo"] as string);
                    // Every returned sale is marked Confirmada, whatever its state in the
                    // database.
                    vendaRecuperada.Situacao = SituacoesVenda.Confirmada;
                    vendaRecuperada.ValorTotalLiquido = (double)(dr["val_total"] as System.Nullable<decimal>).GetValueOrDefault();

                    // An ECF object is built only when ecf_id is positive. A null from the left
                    // join becomes 0 and leaves ECF unset.
                    int numeroECF = (dr["ecf_id"] as System.Nullable<int>).GetValueOrDefault();
                    if (numeroECF > 0)
                    {
                        string s_numeroECF = dr["num_ecf"] as string;
                        vendaRecuperada.ECF = new Data.ECF() { Id = numeroECF, NumeroECF = Util.ToInt16(s_numeroECF) };
                    }

                    // The customer is built only when the left join found a pessoa. Otherwise
                    // clienteId is 0 and Cliente stays unset, and the address lookup later relies
                    // on this.
                    int clienteId = (dr["clienteId"] as System.Nullable<int>).GetValueOrDefault();
                    if (clienteId > 0)
                    {
                        vendaRecuperada.Cliente = new Data.Cliente() { Id = clienteId };
                        vendaRecuperada.Cliente.Codigo = (dr["codigoCliente"] as System.Nullable<int>).GetValueOrDefault();
                        vendaRecuperada.Cliente.Nome = dr["nomeCliente"] as string;
                        vendaRecuperada.Cliente.NumeroCPFCNPJ = dr["num_cpf_cnpj"] as string;
                        vendaRecuperada.Cliente.NumeroRGIE = dr["num_rg"] as string;
                        vendaRecuperada.Cliente.TipoPessoa = dr["tipo_pessoa"] as string;
                    }

                    // Same rule as the customer. The conveniado gets only its id, code and name.
                    int conveniadoId = (dr["conveniadoId"] as System.Nullable<int>).GetValueOrDefault();
                    if (conveniadoId > 0)
                    {
                        vendaRecuperada.Conveniado = new Data.Conveniado() { Id = conveniadoId };
                        vendaRecuperada.Conveniado.Codigo = (dr["codigoConveniado"] as System.Nullable<int>).GetValueOrDefault();
                        vendaRecuperada.Conveniado.Nome = dr["nomeConveniado"] as string;
                    }

                    vendaRecuperada.PlacaVeiculo = dr["placa_id"] as string;
                    vendaRecuperada.MarcaVeiculo = dr["marca"] as string;
                    vendaRecuperada.Motorista = dr["motorista"] as string;
                    vendaRecuperada.Kilometragem = (dr["KM"] as System.Nullable<int>).GetValueOrDefault();
                    vendaRecuperada.Id = (dr["ecf_consumidor_id"] as System.Nullable<int>).GetValueOrDefault();

                    // The day comes from dat_movimento and the time from dat_emissao. A sale whose
                    // movement day is the 10th and which was issued at 00:15 on the 11th gets the
                    // 10th at 00:15. Milliseconds are dropped. If both columns are null, the
                    // result is DateTime.MinValue.
                    System.DateTime horaDataEmissaoCupom = (dr["dat_emissao"] as System.Nullable<System.DateTime>).GetValueOrDefault();
                    System.DateTime dataMovimentoCupom = (dr["dat_movimento"] as System.Nullable<System.DateTime>).GetValueOrDefault();
                    vendaRecuperada.DataHoraInicioOperacaoCPU = new System.DateTime(dataMovimentoCupom.Year, dataMovimentoCupom.Month, dataMovimentoCupom.Day,
                        horaDataEmissaoCupom.Hour, horaDataEmissaoCupom.Minute, horaDataEmissaoCupom.Second);

                    vendaRecuperada.Caixa = new Data.Caixa();
                    // turno_id and pdv_id are read as short. A value stored as any other boxed
                    // type gives null from the "as" cast, which becomes 0.
                    vendaRecuperada.Caixa.Turno = (dr["turno_id"] as System.Nullable<short>).GetValueOrDefault();
                    vendaRecuperada.Caixa.DataMovimento = dataMovimentoCupom;
                    vendaRecuperada.Caixa.PDV = new Data.PDV() { Id = (dr["pdv_id"] as System.Nullable<short>).GetValueOrDefault() };

                    // The linked nf_modelo1 invoice is attached only when the left join found one.
                    int notaFiscalId = (dr["nf_modelo1_id"] as System.Nullable<int>).GetValueOrDefault();
                    if (notaFiscalId > 0)
                    {
                        vendaRecuperada.NotaFiscal = new Data.NFModelo1() { Id = notaFiscalId };
                        vendaRecuperada.NotaFiscal.NumeroNf = dr["num_nf"] as string;
                        vendaRecuperada.NotaFiscal.NumeroSerie = dr["num_serie"] as string;
                    }

                    // Maps modelo to a document type: "2D" to CupomFiscal, "65" to NFCe, "59" to
                    // CFeSAT, "55" to NFe and "99" to NFSe. Only NFCe, NFe and NFSe get a Serie.
                    // Any other code leaves DocumentoFiscal unset.
                    string modelo = dr["modelo"] as string;
                    if (!Util.IsNullOrTrimEmpty(modelo))
                    {
                        Data.DocumentoFiscal documento = null;
                        switch (modelo)
                        {
                            case "2D":
                                documento = new Data.CupomFiscal();

                                break;
                            case "65":
                                documento = new Data.NFCe();
                                ((Data.NFCe)documento).Serie = dr["serieDocumentoFiscal"] as string;
                                break;
                            case "59":
                                documento = new Data.CFeSAT();

                                break;
                            case "55":
                                documento = new Data.NFe();
                                ((Data.NFe)documento).Serie = dr["serieDocumentoFiscal"] as string;
                                break;
                            case "99":
                                documento = new Data.NFSe();
                                ((Data.NFSe)documento).Serie = dr["serieDocumentoFiscal"] as string;
                                break;
                            default:
                                documento = null;
                                break;
                        }
                        if (documento != null)
                        {
                            // The document number comes from v.num_nf, through the
                            // numeroDocumentoFiscal alias, and not from the nf_modelo1 join.
                            documento.NumeroIdentificacaoDocumento = Util.ToInt64(dr["numeroDocumentoFiscal"] as string);
                            vendaRecuperada.DocumentoFiscal = documento;
                        }
                    }


                    listaVendasRecuperadas.Add(vendaRecuperada);
                }
                // Sorts newest first by the combined date and time. OrderByDescending is stable,
                // so sales with the same time keep the order the query returned them in.
                return listaVendasRecuperadas.OrderByDescending(v => v.DataHoraInicioOperacaoCPU).ToList();
            }
            return null;
        }

        /// <summary>
        /// Recupera os itens da venda do modo pfWin com select direto
        /// </summary>
        public static OrderedSet<Data.ItemVenda> RecuperarItensVendaSelectDiretoPFWin(int idEmpresa, int idEcfConsumidor)
        {
            // Uses PRODUTO.UND_COMERCIAL_VENDA when that column exists and und_venda otherwise.
            // The chosen name is placed into p.{0} of the query below.
            bool campoUndComercialVendaProdutoExists = SQLUtil.VerificarExistenciaCampoTabelaPFWin("PRODUTO", "UND_COMERCIAL_VENDA");
            string campoUndVenda;
            if (campoUndComercialVendaProdutoExists == true)            
                campoUndVenda = "und_comercial_venda";            
            else            
                campoUndVenda = "und_venda";            

            // Left joins let each item row carry its product, service or fuel details, along with
            // the fuel's type, whichever ones are present.
            string sql = string.Format(@"
                select
                iv.produto_id,
                p.descricao as descrProd,
                p.{0} as UnidMedProd,
                iv.servico_id as idServ,
                s.descricao as descrServ,
                iv.combustivel_id as idComb,
                c.descricao as descrComb,
                tc.tipo_combustivel_id,
                tc.und_medida as UnidMedTipoComb,
                iv.qtde,
                iv.prc_unitario,
                iv.val_desc_acres,
                iv.val_item,
                iv.item_ecf_consumidor_id
                from
                item_ecf_consumidor iv
                left join produto p on iv.produto_id = p.produto_id
                left join servico s on iv.servico_id = s.servico_id
                left join combustivel c on iv.combustivel_id = c.combustivel_id
                left join tipo_comb tc on c.tipo_combustivel_id = tc.tipo_combustivel_id
                where iv.empresa_id=" + idEmpresa.ToString()
                + " and iv.ecf_consumidor_id=" + idEcfConsumidor.ToString(), campoUndVenda);

            // A failed query shows a message, logs the details and returns null. The caller must
            // handle null here and also when no table comes back.
            System.Data.DataSet ds = null;
            try
            {
                ds = PDV.ComunicacaoRetaguarda.ObterDados(sql);
            }
            catch (System.Exception ex)
            {
                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Ocorreu um erro na pesquisa dos itens das vendas no PFWin");
                Util.GerarLog(TiposLog.Erro, "Erro na pesquisa dos itens das vendas no PFWin: " + Util.GetExceptionDetails(ex));
                return null;
            }
            if ((ds != null) && (ds.Tables != null) && (ds.Tables.Count > 0))
            {
                OrderedSet<Data.ItemVenda> listaItensVenda = new OrderedSet<Data.ItemVenda>();
                foreach (System.Data.DataRow dr in ds.Tables[0].Rows)
                {
                    Data.ItemVenda itemVenda = new Data.ItemVenda();

                    // Product, service and fuel are each filled only when their id is positive, so
                    // an item can have any mix of them.
                    int codigoProduto = (dr["produto_id"] as System.Nullable<int>).GetValueOrDefault();
                    if (codigoProduto > 0)
                    {
                        itemVenda.Produto = new Data.Produto() { Id = codigoProduto };
                        itemVenda.Produto.Descricao = dr["descrProd"] as string;
                        // UnidadeVenda is read as int?, so a value stored as text or another type
                        // becomes null.
                        itemVenda.Produto.UnidadeVenda = dr["UnidMedProd"] as System.Nullable<int>;
                    }

                    int codigoServico = (dr["idServ"] as System.Nullable<int>).GetValueOrDefault();
                    if (codigoServico > 0)
                    {
                        itemVenda.Servico = new Data.Servico() { Id = codigoServico };
                        itemVenda.Servico.Descricao = dr["descrServ"] as string;
                    }

                    // idComb can come back as short or int depending on the column type, so both
                    // are handled. DBNull is not null and goes to the int branch, where it gives
                    // null and then 0.
                    object obj_codigoCombustivel = dr["idComb"];
                    int codigoCombustivel = 0;
                    if (obj_codigoCombustivel != null)
                    {
                        if (obj_codigoCombustivel is short)
                            codigoCombustivel = (obj_codigoCombustivel as System.Nullable<short>).GetValueOrDefault();
                        else
                            codigoCombustivel = (obj_codigoCombustivel as System.Nullable<int>).GetValueOrDefault();
                    }

                    if (codigoCombustivel > 0)
                    {
                        itemVenda.Combustivel = new Data.Combustivel() { Id = codigoCombustivel };
                        itemVenda.Combustivel.Descricao = dr["descrComb"] as string;

                        int codigoTipoCombustivel = (dr["tipo_combustivel_id"] as System.Nullable<int>).GetValueOrDefault();
                        if (codigoTipoCombustivel > 0)
                        {
                            itemVenda.Combustivel.Tipo = new Data.TipoCombustivel() { Id = codigoTipoCombustivel };
                            // The fuel type's und_medida column, aliased UnidMedTipoComb, is
                            // stored in Tipo.Descricao.
                            itemVenda.Combustivel.Tipo.Descricao = dr["UnidMedTipoComb"] as string;
                        }
                    }

                    // Database decimals are turned into doubles, and nulls become 0.
                    itemVenda.Quantidade = (double)(dr["qtde"] as System.Nullable<decimal>).GetValueOrDefault();
                    itemVenda.PrecoUnitario = (double)(dr["prc_unitario"] as System.Nullable<decimal>).GetValueOrDefault();
                    itemVenda.ValorDescontoAcrescimo = (double)(dr["val_desc_acres"] as System.Nullable<decimal>).GetValueOrDefault();
                    // The sign decides the kind. A value of -1.50 becomes Desconto 1.50, a value
                    // of 2.00 becomes Acrescimo 2.00, and 0 becomes Nenhum. The stored amount is
                    // always zero or more.
                    if (itemVenda.ValorDescontoAcrescimo < 0)
                    {
                        itemVenda.TipoDescontoAcrescimo = TiposDescontoAcrescimo.Desconto;
                        itemVenda.ValorDescontoAcrescimo = itemVenda.ValorDescontoAcrescimo * -1;
                    }
                    else if (itemVenda.ValorDescontoAcrescimo > 0)
                        itemVenda.TipoDescontoAcrescimo = TiposDescontoAcrescimo.Acrescimo;
                    else
                        itemVenda.TipoDescontoAcrescimo = TiposDescontoAcrescimo.Nenhum;
                    itemVenda.ValorTotal = (double)(dr["val_item"] as System.Nullable<decimal>).GetValueOrDefault();
                    itemVenda.Situacao = SituacoesItemVenda.Normal;
                    itemVenda.Id = (dr["item_ecf_consumidor_id"] as System.Nullable<int>).GetValueOrDefault();
                    listaItensVenda.Add(itemVenda);
                }
                //Obtem os itens na ordem que foram criados
                if (listaItensVenda != null)
                {
                    // Numbers the items from 1 in ascending Id order, without changing the order
                    // of the set. Ids 40, 12 and 25 get NumeroItem 3, 1 and 2.
                    short nextNumeroItem = 1;
                    foreach (Data.ItemVenda item in listaItensVenda.OrderBy(i => i.Id))
                    {
                        item.NumeroItem = nextNumeroItem;
                        nextNumeroItem++;
                    }
                }
                return listaItensVenda;
            }
            return null;
        }

        /// <summary>
        /// Recupera os pagamentos da venda do modo pfWin com select direto
        /// </summary>
        public static OrderedSet<Data.Pagamento> RecuperarPagamentosOperacaoSelectDiretoPFWin(int idEmpresa, int idEcfConsumidor, double valorVenda)
        {
            // All four left joins hang off the same sale, so the rows multiply. Two cheques and
            // three card movements give six rows, each repeating a cheque id and a card id. The
            // lists of ids already added, below, stop those repeats from being counted twice.
            string sql = string.Format(@"
                SELECT
                ch.cheque_pre_avista_id,
                ch.val_cheque as valorCheque,
                ch.num_cheque,
                cf.carta_frete_id,
                cf.val_frete as valorCartaFrete,
                cf.num_documento,
                mc.movimento_cartao_id,
                mc.val_cartao as valorCartao,
                ca.cartao_id,
                ca.descricao as descricaoCartao,
                req.requisicao_id,
                req.val_total as valorRequisicao
                FROM ecf_consumidor ec
                left join CHEQUE_PRE_AVISTA ch on (ch.empresa_id = ec.empresa_id and ch.ecf_consumidor_id = ec.ecf_consumidor_id)
                left join carta_frete cf on (cf.empresa_id = ec.empresa_id and cf.ecf_consumidor_id = ec.ecf_consumidor_id)
                left join movimento_cartao mc on (mc.empresa_id = ec.empresa_id and mc.ecf_consumidor_id = ec.ecf_consumidor_id)
                left join cartao ca on (ca.cartao_id = mc.cartao_id)
                left join requisicao req on (req.empresa_id = ec.empresa_id and req.ecf_consumidor_id = ec.ecf_consumidor_id)
                where ec.empresa_id=" + idEmpresa.ToString() + " and ec.ecf_consumidor_id=" + idEcfConsumidor.ToString());

            // A failed query shows a message, logs the details and returns null.
            System.Data.DataSet ds = null;
            try
            {
                ds = PDV.ComunicacaoRetaguarda.ObterDados(sql);
            }
            catch (System.Exception ex)
            {
                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Ocorreu um erro na pesquisa de pagamentos no PFWin");
                Util.GerarLog(TiposLog.Erro, "Erro na pesquisa de pagamentos no PFWin: " + Util.GetExceptionDetails(ex));
                return null;
            }
            // The list is created before the table check, so when no table comes back the method
            // returns an empty set and not null.
            System.Collections.Generic.List<Data.Pagamento> listaPagamentos = new System.Collections.Generic.List<Data.Pagamento>();
            if ((ds != null) && (ds.Tables != null) && (ds.Tables.Count > 0))
            {
                // One list of ids per payment kind, kept for the whole result, so each cheque,
                // carta frete, card movement or requisição is added only once across all the rows.
                System.Collections.Generic.List<int> adicionadosCheque = new System.Collections.Generic.List<int>();
                System.Collections.Generic.List<int> adicionadosCartaFrete = new System.Collections.Generic.List<int>();
                System.Collections.Generic.List<int> adicionadosCartao = new System.Collections.Generic.List<int>();
                System.Collections.Generic.List<int> adicionadosRequisicao = new System.Collections.Generic.List<int>();

                foreach (System.Data.DataRow dr in ds.Tables[0].Rows)
                {
                    int chequeId = (dr["cheque_pre_avista_id"] as System.Nullable<int>).GetValueOrDefault();
                    int cartaFreteId = (dr["carta_frete_id"] as System.Nullable<int>).GetValueOrDefault();
                    int cartaoId = (dr["movimento_cartao_id"] as System.Nullable<int>).GetValueOrDefault();
                    int requisicaoId = (dr["requisicao_id"] as System.Nullable<int>).GetValueOrDefault();

                    // Restarts at 0 on every row, so Pagamento.Id only counts the payments added
                    // from the current row. If row one adds a cheque (1) and a card (2), and row
                    // two adds only a new card, that card also gets 1.
                    int idPagamento = 0;

                    Data.Pagamento novoPagamento;
                    if ((chequeId > 0) && (adicionadosCheque.Contains(chequeId) == false))
                    {
                        idPagamento++;
                        adicionadosCheque.Add(chequeId);
                        novoPagamento = new Data.Pagamento() { Id = idPagamento };
                        // FormaPagamento objects are built here with Id 0 and fixed descriptions.
                        // Cheque is classed Cheque, carta frete is classed Credito, and requisição
                        // is classed NotaPrazo.
                        novoPagamento.FormaPagamento = new Data.FormaPagamento() { Id = 0, Descricao = "Cheque", Classe = Data.Enum.ClassesFormaPagamento.Cheque };
                        novoPagamento.Valor = (double)(dr["valorCheque"] as System.Nullable<decimal>).GetValueOrDefault();
                        novoPagamento.NumeroDocumento = dr["num_cheque"] as string;
                        listaPagamentos.Add(novoPagamento);
                    }
                    if ((cartaFreteId > 0) && (adicionadosCartaFrete.Contains(cartaFreteId) == false))
                    {
                        idPagamento++;
                        adicionadosCartaFrete.Add(cartaFreteId);
                        novoPagamento = new Data.Pagamento() { Id = idPagamento };
                        novoPagamento.FormaPagamento = new Data.FormaPagamento() { Id = 0, Descricao = "Carta Frete", Classe = Data.Enum.ClassesFormaPagamento.Credito };
                        novoPagamento.Valor = (double)(dr["valorCartaFrete"] as System.Nullable<decimal>).GetValueOrDefault();
                        novoPagamento.NumeroDocumento = dr["num_documento"] as string;
                        listaPagamentos.Add(novoPagamento);
                    }
                    if ((cartaoId > 0) && (adicionadosCartao.Contains(cartaoId) == false))
                    {
                        idPagamento++;
                        adicionadosCartao.Add(cartaoId);
                        novoPagamento = new Data.Pagamento() { Id = idPagamento };
                        // No Classe is given to card payments here, so they keep FormaPagamento's
                        // own default Classe, and the final sort places them by that value.
                        novoPagamento.FormaPagamento = new Data.FormaPagamento() { Id = 0, Descricao = "Cartão" };
                        novoPagamento.Valor = (double)(dr["valorCartao"] as System.Nullable<decimal>).GetValueOrDefault();
                        int idCartao = (dr["cartao_id"] as System.Nullable<int>).GetValueOrDefault();
                        if (idCartao > 0)
                        {
                            // Card details are attached only when the cartao join found a card.
                            novoPagamento.DetalhePgtoCartao = new Data.DetalhePagamentoCartao() { Id = 0, Cartao = new Data.Cartao() { Id = idCartao, Descricao = dr["descricaoCartao"] as string } };
                        }
                        listaPagamentos.Add(novoPagamento);
                    }
                    if ((requisicaoId > 0) && (adicionadosRequisicao.Contains(requisicaoId) == false))
                    {
                        idPagamento++;
                        adicionadosRequisicao.Add(requisicaoId);
                        // Requisição payments get a value but no document number.
                        novoPagamento = new Data.Pagamento() { Id = idPagamento };
                        novoPagamento.FormaPagamento = new Data.FormaPagamento() { Id = 0, Descricao = "Nota Prazo", Classe = Data.Enum.ClassesFormaPagamento.NotaPrazo };
                        novoPagamento.Valor = (double)(dr["valorRequisicao"] as System.Nullable<decimal>).GetValueOrDefault();
                        listaPagamentos.Add(novoPagamento);
                    }
                }
            }

            // Sorts by FormaPagamento.Classe. OrderBy is stable, so payments of the same class
            // keep the order they were found in.
            return new Iesi.Collections.Generic.OrderedSet<Data.Pagamento>(listaPagamentos.OrderBy(p => p.FormaPagamento.Classe).ToList());
        }

        /// <summary>
        /// Recupera endereço do consumidor, buscando no banco, caso consumidor não tenha.
        /// </summary>
        public static Data.Venda RecuperarEnderecoClienteConveniadoVendaSelectDiretoPFWin(Data.Venda venda)
        {
            // Returns the sale unchanged when neither the customer nor the conveniado has a
            // positive id. venda itself is used without a null check.
            if ((venda.Cliente == null || venda.Cliente.Id <= 0)
                 &&
                 (venda.Conveniado == null || venda.Conveniado.Id <= 0))
                return venda;


            // Reads every address of the customer, the conveniado, or both. The best one per
            // person is chosen below.
            string sql = string.Format(@"
                select
                en.pessoa_id,
                en.endereco_id,
                en.endereco,
                en.numero,
                en.cidade, 
                en.bairro,
                en.uf,
                en.tipo_endereco                
                from endereco en
                ");
            string whereClause = string.Empty;
            // Both people are looked up under the company from
            // Sistema.Registro.ObterIdEmpresaClientes(). When both exist, their conditions are
            // joined with or, as in (empresa_pessoa_id=E and pessoa_id=10) or (empresa_pessoa_id=E
            // and pessoa_id=20).
            if ((venda.Cliente != null) && (venda.Cliente.Id > 0))
                whereClause += string.Format("(empresa_pessoa_id={0} and pessoa_id={1})", Sistema.Registro.ObterIdEmpresaClientes(), venda.Cliente.Id);
            if ((venda.Conveniado != null) && (venda.Conveniado.Id > 0))
            {
                if (!Util.IsNullOrTrimEmpty(whereClause))
                    whereClause += " or ";
                whereClause += string.Format("(empresa_pessoa_id={0} and pessoa_id={1})", Sistema.Registro.ObterIdEmpresaClientes(), venda.Conveniado.Id);
            }
            sql = sql + " where " + whereClause;
            System.Data.DataSet ds;
            try
            {
                ds = PDV.ComunicacaoRetaguarda.ObterDados(sql);
            }
            catch (System.Exception ex)
            {
                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Ocorreu um erro na pesquisa de endereço do cliente no PFWin");
                Util.GerarLog(TiposLog.Erro, "Erro na pesquisa de endereço do cliente no PFWin: " + Util.GetExceptionDetails(ex));
                // On a query error this returns null, while every other exit returns the same
                // venda instance.
                return null;
            }
            if ((ds != null) && (ds.Tables != null) && (ds.Tables.Count > 0))
            {
                // Keeps the address with the lowest positive tipo_endereco for each person. Both
                // counters start at int.MaxValue so the first valid row always wins. Types 3, 1
                // and 2 end with type 1. Rows with a type of 0 or less are skipped.
                int tipoEnderecoCliente = int.MaxValue;
                int tipoEnderecoConv = int.MaxValue;
                Data.Endereco enderecoRecuperadoCliente = null;
                Data.Endereco enderecoRecuperadoConveniado = null;

                foreach (System.Data.DataRow dr in ds.Tables[0].Rows)
                {
                    int idPessoaEndereco = (dr["pessoa_id"] as System.Nullable<int>).GetValueOrDefault();
                    Data.Endereco novoEndereco = new Data.Endereco();
                    novoEndereco.Id = (dr["endereco_id"] as System.Nullable<int>).GetValueOrDefault();
                    novoEndereco.Logradouro = dr["endereco"] as string;
                    novoEndereco.Numero = dr["numero"] as string;
                    novoEndereco.Bairro = dr["bairro"] as string;
                    novoEndereco.Cidade = new Data.Cidade();
                    novoEndereco.Cidade.Nome = dr["cidade"] as string;
                    novoEndereco.Cidade.UF = dr["uf"] as string;

                    int tipoEndereco = Util.ToInt32(dr["tipo_endereco"] as string);
                    // The else-if means that when the customer and the conveniado are the same
                    // pessoa, each row goes only to the customer.
                    if (venda.Cliente != null && venda.Cliente.Id == idPessoaEndereco && idPessoaEndereco > 0 && tipoEndereco > 0 && tipoEndereco < tipoEnderecoCliente)
                    {
                        enderecoRecuperadoCliente = novoEndereco;
                        tipoEnderecoCliente = tipoEndereco;
                    }
                    else if (venda.Conveniado != null && venda.Conveniado.Id == idPessoaEndereco && idPessoaEndereco > 0 && tipoEndereco > 0 && tipoEndereco < tipoEnderecoConv)
                    {
                        enderecoRecuperadoConveniado = novoEndereco;
                        tipoEnderecoConv = tipoEndereco;
                    }
                }
                if (enderecoRecuperadoCliente != null)
                {
                    // The chosen address is added to the person's Enderecos, and its description
                    // becomes Endereco_Consumidor.
                    venda.Cliente.Enderecos.Add(enderecoRecuperadoCliente);
                    venda.Endereco_Consumidor = Pessoa.DefinirDescricaoEndereco(enderecoRecuperadoCliente, true);
                }
                // Runs after the customer branch, so when both people have an address, the
                // conveniado's description overwrites the customer's in Endereco_Consumidor.
                if (enderecoRecuperadoConveniado != null)
                {
                    venda.Conveniado.Enderecos.Add(enderecoRecuperadoConveniado);
                    venda.Endereco_Consumidor = Pessoa.DefinirDescricaoEndereco(enderecoRecuperadoConveniado, true);
                }
                // venda is changed in place and returned. It is returned unchanged when no address
                // qualifies.
                return venda;
            }
            return venda;
        }
    }
}
