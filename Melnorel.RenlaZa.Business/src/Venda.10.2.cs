/*
 * Rebuilds sale data from hand-written SQL instead of the mapped entities. Three methods pass
 * SELECT text to PDV.ComunicacaoRetaguarda.ObterDados and turn the first DataTable into new,
 * unsaved Data objects: the items and payments of an ecf_consumidor record, and the addresses of a
 * sale's cliente and conveniado. The fourth method runs a native query on Sistema.Sessao to list
 * sales history. Every column is read with "as T?" plus GetValueOrDefault, so DBNull or an
 * unexpected CLR type becomes 0 or null, and a related object is attached only when its id is
 * above zero. The methods share no state, and any can be called on its own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

using NHibernate;
using NHibernate.Criterion;

using Iesi.Collections.Generic;

using ACBrFramework;
using ACBrFramework.Sat;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.Reports;
using Melnorel.RenlaZa.SAT;
using Melnorel.RenlaZa.ImpressoraNaoFiscal;
using Melnorel.RenlaZa.ImpressoraNaoFiscal.Model;
using Melnorel.RenlaZa.ImpressoraNaoFiscal.WIN32;

using Pagto = Melnorel.RenlaZa.Data.Pagamento;

using ECFBase = Melnorel.RenlaZa.Data.ECF;

using PDV = Melnorel.PontoVenda.Sincronizacao.Comunicacao.Cliente;

using Sistema = Melnorel.RenlaZa.Util.Sistema;

namespace Melnorel.RenlaZa.Business
{
    public partial class Venda
    {
        /// <summary>
        /// Loads the items of one ecf_consumidor record. Returns null when the query throws or
        /// returns no table, and an empty set when the table has no rows. Otherwise it returns one
        /// finalized ItemVenda per row, kept in row order and numbered by ascending Id.
        /// </summary>
        public static OrderedSet<ItemVenda> RecuperarItensVendaSelectDiretoPFWin(int idEmpresa, int idEcfConsumidor)
        {
            // Both ids are formatted into the SQL text. The left joins keep an item row even when
            // it has no product, service or fuel, and tipo_comb is reached only through the fuel,
            // so its columns are null for non-fuel items.
            string sql = string.Format(@"
                select
                iv.produto_id,
                p.descricao as descrProd,
                p.und_venda as UnidMedProd,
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
                where iv.empresa_id={0} and iv.ecf_consumidor_id={1}", idEmpresa.ToString(), idEcfConsumidor.ToString());

            DataSet retorno = null;

            try
            {
                // Any exception from the call is handled below: the user gets an OK message, the
                // details are logged, and null is returned.
                retorno = PDV.ComunicacaoRetaguarda.ObterDados(sql);
            }
            catch (Exception ex)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Ocorreu um erro na pesquisa dos itens das vendas no PFWin");
                Util.GerarLog(TiposLog.RenlaZa, "Erro na pesquisa dos itens das vendas no PFWin: " + Util.GetExceptionDetails(ex));

                return null;
            }

            if (retorno == null || retorno.Tables == null || retorno.Tables.Count == 0)
                return null;

            OrderedSet<ItemVenda> items = new OrderedSet<ItemVenda>();

            foreach (DataRow row in retorno.Tables[0].Rows)
            {
                ItemVenda iv = new ItemVenda();

                // A DBNull value, or a value not boxed as int, gives null from the "as" cast and 0
                // from GetValueOrDefault, so no Produto is attached for that row.
                int prodId = (row["produto_id"] as int?).GetValueOrDefault();
                if (prodId > 0)
                {
                    iv.Produto = new Produto();
                    iv.Produto.Id = prodId;
                    iv.Produto.Descricao = row["descrProd"] as string;
                    // UnidadeVenda is nullable, so a DBNull or non-int unit stays null instead of
                    // becoming 0.
                    iv.Produto.UnidadeVenda = row["UnidMedProd"] as int?;
                }

                int servId = (row["idServ"] as int?).GetValueOrDefault();
                if (servId > 0)
                {
                    iv.Servico = new Servico();
                    iv.Servico.Id = servId;
                    iv.Servico.Descricao = row["descrServ"] as string; ;
                }

                // The fuel id may come back boxed as short or as int, so both casts are tried.
                // DBNull is not a C# null, so it reaches the int? branch and gives 0, which leaves
                // Combustivel unset.
                object combId_ = row["idComb"];
                int combId = 0;
                if (combId_ != null)
                {
                    if (combId_ is short)
                        combId = (combId_ as short?).GetValueOrDefault();
                    else
                        combId = (combId_ as int?).GetValueOrDefault();
                }

                if (combId > 0)
                {
                    iv.Combustivel = new Combustivel();
                    iv.Combustivel.Id = combId;
                    iv.Combustivel.Descricao = row["descrComb"] as string;

                    // The fuel type is read only when a fuel exists, because tipo_comb is joined
                    // through combustivel.
                    int tipoCombId = (row["tipo_combustivel_id"] as int?).GetValueOrDefault();
                    if (tipoCombId > 0)
                    {
                        iv.Combustivel.Tipo = new TipoCombustivel();
                        iv.Combustivel.Tipo.Id = tipoCombId;
                        // The type's Descricao is filled from the und_medida column, which the
                        // query aliases as UnidMedTipoComb.
                        iv.Combustivel.Tipo.Descricao = row["UnidMedTipoComb"] as string;
                    }
                }

                // Database decimals are converted to double, and missing values become 0.
                iv.Quantidade = (double)(row["qtde"] as decimal?).GetValueOrDefault();
                iv.PrecoUnitario = (double)(row["prc_unitario"] as decimal?).GetValueOrDefault();

                // The signed column is split into a type and a magnitude: -1.50 becomes Desconto
                // with 1.50, 2.00 becomes Acrescimo with 2.00, and 0 gives Nenhum.
                iv.ValorDescontoAcrescimo = (double)(row["val_desc_acres"] as decimal?).GetValueOrDefault();
                if (iv.ValorDescontoAcrescimo < 0)
                {
                    iv.TipoDescontoAcrescimo = TiposDescontoAcrescimo.Desconto;
                    iv.ValorDescontoAcrescimo *= -1;
                }
                else if (iv.ValorDescontoAcrescimo > 0)
                    iv.TipoDescontoAcrescimo = TiposDescontoAcrescimo.Acrescimo;
                else
                    iv.TipoDescontoAcrescimo = TiposDescontoAcrescimo.Nenhum;

                iv.ValorTotal = (double)(row["val_item"] as decimal?).GetValueOrDefault();

                // Every item loaded here is marked Finalizado, whatever its state in the source
                // table.
                iv.Situacao = SituacoesItemVenda.Finalizado;

                // The Id is the source item_ecf_consumidor_id, and the numbering below relies on
                // it.
                iv.Id = (row["item_ecf_consumidor_id"] as int?).GetValueOrDefault();

                items.Add(iv);
            }

            // NumeroItem is given in ascending Id order while the set keeps row order. For
            // example, rows with ids 40, 12 and 25 get item numbers 3, 1 and 2.
            short numIt = 1;
            foreach (var item in items.OrderBy(i => i.Id))
            {
                item.NumeroItem = numIt;
                numIt++;
            }

            return items;
        }

        /// <summary>
        /// Loads the payments of one ecf_consumidor record. Cheques, cartas frete, card movements
        /// and requisicoes are turned into transient Pagto objects. Returns null when the query
        /// throws, an empty set when there is no table, and otherwise the payments sorted by
        /// FormaPagamento.Classe.
        /// </summary>
        public static OrderedSet<Pagto> RecuperarPagamentosOperacaoSelectDiretoPFWin(int idEmpresa, int idEcfConsumidor, double valorVenda)
        {
            // The four payment tables are left-joined to ecf_consumidor independently, so the rows
            // are their cross product. For example, 2 cheques and 3 card movements give 6 rows,
            // and each cheque id appears three times.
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
                where ec.empresa_id={0} and ec.ecf_consumidor_id={1}", idEmpresa.ToString(), idEcfConsumidor.ToString());

            DataSet retorno = null;

            try
            {
                retorno = PDV.ComunicacaoRetaguarda.ObterDados(sql);
            }
            catch (Exception ex)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Ocorreu um erro na pesquisa de pagamentos no PFWin");
                Util.GerarLog(TiposLog.RenlaZa, "Erro na pesquisa de pagamentos no PFWin: " + Util.GetExceptionDetails(ex));

                return null;
            }

            // The list starts empty, so a null or tableless result returns an empty set rather
            // than null.
            List<Pagto> pgts = new List<Pagto>();

            if (retorno != null && retorno.Tables != null && retorno.Tables.Count > 0)
            {
                // These lists record the source ids already turned into payments. Repeated
                // cross-product rows therefore yield one Pagto per source record.
                List<int> chequesIds = new List<int>();
                List<int> cartasFreteIds = new List<int>();
                List<int> movCartoesIds = new List<int>();
                List<int> requisicoesIds = new List<int>();

                foreach (DataRow row in retorno.Tables[0].Rows)
                {
                    int chqId = (row["cheque_pre_avista_id"] as int?).GetValueOrDefault();
                    int cfId = (row["carta_frete_id"] as int?).GetValueOrDefault();
                    int mcId = (row["movimento_cartao_id"] as int?).GetValueOrDefault();
                    int reqId = (row["requisicao_id"] as int?).GetValueOrDefault();

                    // The counter restarts on every row, so Pagto.Id is the payment's position
                    // among those created from that row (1 to 4), not across the result. For
                    // example, if row 2 repeats row 1's cheque but brings a new card, the card
                    // also gets Id 1.
                    int posPagto = 0;

                    Pagto pgt;

                    if (chqId > 0 && !chequesIds.Contains(chqId))
                    {
                        posPagto++;
                        chequesIds.Add(chqId);
                        pgt = new Pagto();
                        pgt.Id = posPagto;
                        pgt.FormaPagamento = new FormaPagamento();
                        // Each FormaPagamento is built in memory with Id 0 and a fixed
                        // description, and its Classe is chosen by the source table.
                        pgt.FormaPagamento.Id = 0;
                        pgt.FormaPagamento.Descricao = "Cheque";
                        pgt.FormaPagamento.Classe = ClassesFormaPagamento.Cheque;
                        pgt.Valor = (double)(row["valorCheque"] as decimal?).GetValueOrDefault();
                        pgt.NumeroDocumento = row["num_cheque"] as string;

                        pgts.Add(pgt);
                    }

                    if (cfId > 0 && !cartasFreteIds.Contains(cfId))
                    {
                        posPagto++;
                        cartasFreteIds.Add(cfId);
                        pgt = new Pagto();
                        pgt.Id = posPagto;
                        pgt.FormaPagamento = new FormaPagamento();
                        pgt.FormaPagamento.Id = 0;
                        pgt.FormaPagamento.Descricao = "Carta Frete";
                        // A carta frete is classified as FaturaCredito.
                        pgt.FormaPagamento.Classe = ClassesFormaPagamento.FaturaCredito;
                        pgt.Valor = (double)(row["valorCartaFrete"] as decimal?).GetValueOrDefault();
                        pgt.NumeroDocumento = row["num_documento"] as string;

                        pgts.Add(pgt);
                    }

                    if (mcId > 0 && !movCartoesIds.Contains(mcId))
                    {
                        posPagto++;
                        movCartoesIds.Add(mcId);
                        pgt = new Pagto();
                        pgt.Id = posPagto;
                        pgt.FormaPagamento = new FormaPagamento();
                        pgt.FormaPagamento.Id = 0;
                        // No Classe is set for card payments, so they keep the property's default
                        // value when sorted.
                        pgt.FormaPagamento.Descricao = "Cartão";
                        pgt.Valor = (double)(row["valorCartao"] as decimal?).GetValueOrDefault();

                        int cartaoId = (row["cartao_id"] as int?).GetValueOrDefault();
                        // Card details are attached only when the joined cartao id is positive,
                        // and the detail itself has Id 0.
                        if (cartaoId > 0)
                        {
                            pgt.DetalhePgtoCartao = new DetalhePagamentoCartao() { Id = 0 };
                            pgt.DetalhePgtoCartao.Cartao = new Cartao() { Id = cartaoId, Descricao = row["descricaoCartao"] as string };
                        }

                        pgts.Add(pgt);
                    }

                    if (reqId > 0 && !requisicoesIds.Contains(reqId))
                    {
                        posPagto++;
                        requisicoesIds.Add(reqId);
                        pgt = new Pagto();
                        pgt.Id = posPagto;
                        pgt.FormaPagamento = new FormaPagamento();
                        pgt.FormaPagamento.Id = 0;
                        pgt.FormaPagamento.Descricao = "Nota Prazo";
                        pgt.FormaPagamento.Classe = ClassesFormaPagamento.NotaPrazo;
                        pgt.Valor = (double)(row["valorRequisicao"] as decimal?).GetValueOrDefault();

                        pgts.Add(pgt);
                    }
                }
            }

            // OrderBy is stable, so payments with the same Classe keep the order in which they
            // were found.
            return new OrderedSet<Pagto>(pgts.OrderBy(p => p.FormaPagamento.Classe).ToList());
        }

        /// <summary>
        /// Fills in addresses for a sale's cliente and conveniado. The same venda is returned
        /// untouched when neither has a positive Id or no table comes back, and null when the query
        /// throws. Otherwise, for each person, the address with the lowest positive tipo_endereco
        /// is added to their Enderecos and described in Endereco_Consumidor.
        /// </summary>
        public static Data.Venda RecuperarEnderecoClienteConveniadoVendaSelectDiretoPFWin(Data.Venda venda)
        {
            if ((venda.Cliente == null || venda.Cliente.Id <= 0) && (venda.Conveniado == null || venda.Conveniado.Id <= 0))
                return venda;

            // The SELECT has no filter yet. The early return guarantees at least one person with
            // an id, so the WHERE appended below is never empty.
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

            string pesquisa = string.Empty;

            if (venda.Cliente != null && venda.Cliente.Id > 0)
                pesquisa += string.Format("(empresa_pessoa_id={0} and pessoa_id={1})", Sistema.Registro.ObterIdEmpresaClientes(), venda.Cliente.Id);

            if (venda.Conveniado != null && venda.Conveniado.Id > 0)
            {
                if (!Util.IsNullOrTrimEmpty(pesquisa))
                    pesquisa += " or ";

                pesquisa += string.Format("(empresa_pessoa_id={0} and pessoa_id={1})", Sistema.Registro.ObterIdEmpresaClientes(), venda.Conveniado.Id);
            }

            sql += " where " + pesquisa;

            DataSet retorno = null;

            try
            {
                retorno = PDV.ComunicacaoRetaguarda.ObterDados(sql);
            }
            catch (Exception ex)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Ocorreu um erro na pesquisa de endereço do cliente no PFWin");
                Util.GerarLog(TiposLog.RenlaZa, "Erro na pesquisa de endereço do cliente no PFWin: " + Util.GetExceptionDetails(ex));

                return null;
            }

            if (retorno == null || retorno.Tables == null || retorno.Tables.Count == 0)
                return venda;

            // The lowest type seen so far is tracked per person, starting at int.MaxValue so that
            // the first positive type wins.
            int minTipoCliente = int.MaxValue;
            int minTipoConveniado = int.MaxValue;

            Data.Endereco cliente = null;
            Data.Endereco conveniado = null;

            foreach (DataRow row in retorno.Tables[0].Rows)
            {
                int pessoa_id = (row["pessoa_id"] as int?).GetValueOrDefault();

                Data.Endereco endereco = new Data.Endereco();
                endereco.Id = (row["endereco_id"] as int?).GetValueOrDefault();
                endereco.Logradouro = row["endereco"] as string;
                endereco.Numero = row["numero"] as string;
                endereco.Bairro = row["bairro"] as string;
                endereco.Cidade = new Data.Cidade();
                endereco.Cidade.Nome = row["cidade"] as string;
                endereco.Cidade.UF = row["uf"] as string;

                // tipo_endereco is read as a string and converted with ToInt32. Only values above
                // zero compete.
                int tipo = (row["tipo_endereco"] as string).ToInt32();

                // A row goes to the conveniado only when it did not win for the cliente. For
                // example, if both are the same pessoa with rows of type 1 then 3, type 1 goes to
                // the cliente and type 3 becomes the conveniado's.
                if (venda.Cliente != null && venda.Cliente.Id == pessoa_id && pessoa_id > 0 && tipo > 0 && tipo < minTipoCliente)
                {
                    cliente = endereco;
                    minTipoCliente = tipo;
                }
                else if (venda.Conveniado != null && venda.Conveniado.Id == pessoa_id && pessoa_id > 0 && tipo > 0 && tipo < minTipoConveniado)
                {
                    conveniado = endereco;
                    minTipoConveniado = tipo;
                }
            }

            if (cliente != null)
            {
                // When both addresses are found, the conveniado's is written last, so its
                // description is the one left in Endereco_Consumidor.
                venda.Cliente.Enderecos.Add(cliente);
                venda.Endereco_Consumidor = Pessoa.DefinirDescricaoEndereco(cliente, true);
            }

            if (conveniado != null)
            {
                venda.Conveniado.Enderecos.Add(conveniado);
                venda.Endereco_Consumidor = Pessoa.DefinirDescricaoEndereco(conveniado, true);
            }

            return venda;
        }

        /// <summary>
        /// Lists sales history for the given filters through a native SQL query on Sistema.Sessao,
        /// mapping each row by column position into new Data.Venda objects, newest first. Only
        /// filters that have a value are applied. When the date range is incomplete, only the last
        /// year is searched.
        /// </summary>
        public static List<Data.Venda> RecuperarVendasSelectDiretoHistoricoVendasCFWin(Cliente cliente, string placa, Funcionario funcionario, string numeroCOO, string numDocPgto, DateTime dataInicioMovimento, DateTime dataTerminoMovimento)
        {
            // The order of the selected columns is the index contract for row[...] below. Adding
            // or moving a column shifts every later index.
            string sql = string.Format(@"
                select
                cx.dat_movimento,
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
                e.ecf_id,
                e.num_ecf,
                cx.turno_id,
                cx.caixa_id,
                v.documento_fiscal_id,
                df.tipo_documento,
                df.numero as numeroDocumentoFiscal,
                nfe.serie as serieNFe,
                nfce.serie as serieNFCe,
                nfse.serie as serieNFSe
                from venda v
                left join documento_fiscal df on v.documento_fiscal_id = df.documento_fiscal_id
                left join nfc_e nfce on df.documento_fiscal_id = nfce.documento_fiscal_id
                left join nfs_e nfse on df.documento_fiscal_id = nfse.documento_fiscal_id
                left join nf_e nfe on df.documento_fiscal_id = nfe.documento_fiscal_id
                left join pessoa cli on v.pessoa_id = cli.pessoa_id
                left join pessoa conv on v.conveniado_id = conv.pessoa_id
                left join nf_modelo1 nf on nf.nf_modelo1_id = v.nf_modelo1_id
                left join cliente_avulso cliAv on cliAv.cliente_avulso_id = v.cliente_avulso_id
                left join caixa cx on v.caixa_id = cx.caixa_id
                left join ecf e on e.ecf_id = v.ecf_id
                ");

            // Each condition starts with " AND", and the leading one is removed before the WHERE
            // is added.
            string pesquisa = string.Empty;

            if (cliente != null && cliente.Id > 0)
                pesquisa += " AND v.pessoa_id = " + cliente.Id.ToString();

            if (!Util.IsNullOrEmpty(placa) && placa.Trim() != "-")
                pesquisa += " AND v.placa = :placa";

            // The COO filter compares against df.numero, the fiscal document number, not
            // v.num_coo.
            if (!Util.IsNullOrEmpty(numeroCOO))
                pesquisa += " AND df.numero = :numeroCOO";

            // Matches sales that have at least one item recorded for that employee.
            if (funcionario != null && funcionario.Id > 0)
                pesquisa += " AND EXISTS(SELECT FIRST 1 iv.ITEM_VENDA_ID FROM item_venda iv WHERE iv.VENDA_ID=v.VENDA_ID AND iv.FUNCIONARIO_ID=" + funcionario.Id.ToString() + ")";

            // Matches sales where any payment has a carta frete document number or a cheque number
            // equal to the value.
            if (!Util.IsNullOrTrimEmpty(numDocPgto))
                pesquisa += @" AND
                (
                EXISTS (SELECT FIRST 1 cf.carta_frete_id
                        FROM CARTA_FRETE cf
                        INNER JOIN detalhe_pgto_carta_frete dpcf ON (dpcf.detalhe_pgto_carta_frete_id = cf.detalhe_pgto_carta_frete_id)
                        INNER JOIN pagamento pg ON (pg.pagamento_id = dpcf.pagamento_id)
                        WHERE pg.venda_id=v.venda_id and cf.num_documento=:numDocPgto)
                OR
                EXISTS (SELECT FIRST 1 chq.cheque_id
                        FROM CHEQUE chq
                        INNER JOIN detalhe_pgto_cheque dpch ON (dpch.detalhe_pgto_cheque_id = chq.detalhe_pgto_cheque_id)
                        INNER JOIN pagamento pg ON (pg.pagamento_id = dpch.pagamento_id)
                        WHERE pg.venda_id=v.venda_id and chq.numero_cheque=:numDocPgto)
                )
                ";

            // Both dates must be set for an explicit range, and both ends are inclusive. Otherwise
            // the search starts one year before the current date.
            if (dataInicioMovimento > DateTime.MinValue && dataTerminoMovimento > DateTime.MinValue)
            {
                pesquisa += " AND cx.dat_movimento >= '" + dataInicioMovimento.ToString("yyyy-MM-dd") + "'";
                pesquisa += " AND cx.dat_movimento <= '" + dataTerminoMovimento.ToString("yyyy-MM-dd") + "'";
            }
            else
            {
                pesquisa += " AND cx.dat_movimento >= dateadd(-1 year to current_date) ";
            }

            // This condition is always added, which excludes the TiposCupom.Venda value and keeps
            // pesquisa from ever being empty.
            pesquisa += string.Format(" AND v.tipo_cupom <> {0}", (short)TiposCupom.Venda);

            if (!Util.IsNullOrTrimEmpty(pesquisa))
            {
                // Substring(4) removes the four characters of the leading " AND".
                if (pesquisa.StartsWith(" AND"))
                    pesquisa = pesquisa.Substring(4, pesquisa.Length - 4);

                sql = sql.Trim() + @"
WHERE
" + pesquisa.Trim();
            }

            // Each named parameter below must be set under exactly the same condition that added
            // it to the SQL, or the query will have unset or unknown parameters.
            IQuery query = Sistema.Sessao.CreateSQLQuery(sql);

            // A plate of "-" counts as no filter. The value is bound without dashes, so "ABC-1234"
            // is matched as "ABC1234".
            if (!Util.IsNullOrEmpty(placa) && placa.Trim() != "-")
                query.SetString("placa", placa.Replace("-", ""));

            if (!Util.IsNullOrEmpty(numeroCOO))
                query.SetString("numeroCOO", numeroCOO);

            if (!Util.IsNullOrTrimEmpty(numDocPgto))
                query.SetString("numDocPgto", numDocPgto);

            // Each result row is an object[] in the column order of the SELECT.
            IList listVendas = query.List();

            List<Data.Venda> vendas = new List<Data.Venda>();

            foreach (object[] row in listVendas)
            {
                Data.Venda item = new Data.Venda();
                // The casts expect specific CLR types (int for COO, short for situacao, double for
                // the total). A column returned as another type silently gives 0.
                item.NumeroCOO = (row[1] as int?).GetValueOrDefault();
                item.SituacaoNumerica = (row[3] as short?).GetValueOrDefault();
                item.ValorTotalLiquido = (row[4] as double?).GetValueOrDefault();

                int clienteId = (row[12] as int?).GetValueOrDefault();
                if (clienteId > 0)
                {
                    item.Cliente = new Cliente() { Id = clienteId };
                    item.Cliente.Codigo = (row[5] as int?).GetValueOrDefault();
                    item.Cliente.Nome = row[6] as string;
                }

                int conveniadoId = (row[13] as int?).GetValueOrDefault();
                if (conveniadoId > 0)
                {
                    item.Conveniado = new Conveniado() { Id = conveniadoId };
                    item.Conveniado.Codigo = (row[7] as int?).GetValueOrDefault();
                    item.Conveniado.Nome = row[8] as string;
                }
                item.PlacaVeiculo = row[9] as string;
                item.MarcaVeiculo = row[10] as string;

                item.Motorista = row[21] as string;
                item.Kilometragem = (row[22] as int?).GetValueOrDefault();

                item.Id = (row[11] as int?).GetValueOrDefault();               

                DateTime horaVenda = (row[2] as DateTime?).GetValueOrDefault();
                DateTime dataMovimento = (row[0] as DateTime?).GetValueOrDefault();
                // Combines the calendar day of the caixa's movement with the time of day of
                // dat_hor_inicio_venda_cpu. For example, a sale started at 23:10:05 is dated on
                // the movement day at 23:10:05. If both are null, the result is DateTime.MinValue.
                item.DataHoraInicioOperacaoCPU = new DateTime(dataMovimento.Year, dataMovimento.Month, dataMovimento.Day, horaVenda.Hour, horaVenda.Minute, horaVenda.Second);

                int ecfId = (row[23] as int?).GetValueOrDefault();
                if (ecfId > 0)
                {
                    short numEcf = (row[24] as short?).GetValueOrDefault();
                    item.ECF = new ECFBase() { Id = ecfId, NumeroECF = numEcf };
                }

                int caixaId = (row[26] as int?).GetValueOrDefault();
                if (caixaId > 0)
                {
                    short turno = (row[25] as short?).GetValueOrDefault();
                    // The Caixa reuses the movement date read above, and its turno is read only
                    // when a caixa exists.
                    item.Caixa = new Data.Caixa() { Id = caixaId, DataMovimento = dataMovimento, Turno = turno };
                }

                int nfId = (row[14] as int?).GetValueOrDefault();
                if (nfId > 0)
                {
                    item.NotaFiscal = new NFModelo1() { Id = nfId };
                    item.NotaFiscal.NumeroNf = row[15] as string;
                    item.NotaFiscal.NumeroSerie = row[16] as string;
                    item.NotaFiscal.SituacaoNumerica = (row[17] as short?).GetValueOrDefault();
                    item.NotaFiscal.StatusPFWinNumerico = (row[18] as short?).GetValueOrDefault();
                }

                int cliAvulsoId = (row[19] as int?).GetValueOrDefault();
                if (cliAvulsoId > 0)
                {
                    item.ClienteAvulso = new ClienteAvulso() { Id = cliAvulsoId };
                    item.ClienteAvulso.Nome = row[20] as string;
                }

                int docfId = (row[27] as int?).GetValueOrDefault();
                if (docfId > 0)
                {
                    // tipo_documento is read as int. RFD maps to CFeSAT, series are taken from the
                    // joined table of the matching type, and an unlisted type leaves
                    // DocumentoFiscal unset.
                    TiposDocumentoFiscal tipoDoc = (TiposDocumentoFiscal)(row[28] as int?).GetValueOrDefault();

                    DocumentoFiscal docf = null;

                    switch (tipoDoc)
                    {
                        case TiposDocumentoFiscal.CupomFiscal:
                            docf = new CupomFiscal();
                            break;
                        case TiposDocumentoFiscal.NFCe:
                            docf = new NFCe();
                            (docf as NFCe).Serie = row[31] as string;
                            break;
                        case TiposDocumentoFiscal.NFe:
                            docf = new NFe();
                            (docf as NFe).Serie = row[30] as string;
                            break;
                        case TiposDocumentoFiscal.RFD:
                            docf = new CFeSAT();
                            break;
                        case TiposDocumentoFiscal.NFSe:
                            docf = new NFSe();
                            (docf as NFSe).Serie = row[32] as string;
                            break;
                        default:
                            docf = null;
                            break;
                    }

                    if (docf != null)
                    {
                        docf.Id = docfId;
                        // The document number is read as long, so a value boxed as int would give
                        // 0.
                        docf.NumeroIdentificacaoDocumento = (row[29] as long?).GetValueOrDefault();
                        item.DocumentoFiscal = docf;
                    }
                }

                vendas.Add(item);
            }

            // Sorts newest first by the combined date and time, and OrderByDescending keeps query
            // order among equal values.
            return vendas.OrderByDescending(v => v.DataHoraInicioOperacaoCPU).ToList();
        }

    }
}
