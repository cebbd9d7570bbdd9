/*
 * Loads past sales and their related data for the cashier by running native Firebird SQL through
 * the shared NHibernate session in Sistema.Sessao. Each returned row is mapped, by column
 * position, into Data entities that carry only ids and the fields needed for display. The history
 * search builds a WHERE clause from optional filters, binds only the placeholders it added, and
 * returns sales newest first. The till loader selects the sales of one till or of given fiscal
 * documents, and a sale's items are read separately by sale id. Single objects and the closing
 * dates of credit notes and freight letters go through Criteria queries on the same session.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Iesi.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
    public partial class Venda
    {

        /// <summary>
        /// Recupera as Vendas de acordo com os parametros passados para este método (HistoricoVendasCFWin)
        /// </summary>
        /// <param name="numDocPgto">aqui deve vir o numero do cheque, ou carta frete, ou algum doc que permita um pagamento</param>
        public static List<Data.Venda> RecuperarVendasSelectDiretoHistoricoVendasCFWin(Data.Cliente cliente, string placa,
            Data.Funcionario funcionario, string numeroCOO, string numDocPgto, DateTime dataInicioMovimento, DateTime dataTerminoMovimento)
        {

            // The order of this select list fixes every regd index in the loop below, for example
            // dat_movimento is 0, venda_id is 11 and Horimetro is 34, so inserting a column shifts
            // all later indexes. Every join is a left join, so a sale with no client, fiscal
            // document, note or ECF still returns, with nulls in those columns.
            var sqlSelect = string.Format(@"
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
                nfse.serie as serieNFSe,
                cx.pdv_id as pdvId,
                v.Horimetro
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

            // Each filter appends a clause that starts with " AND"; the first one is stripped when
            // the final SQL is assembled.
            string where = string.Empty;

            // A null client, or one whose id is zero or less, adds no client filter.
            if (cliente != null && cliente.Id > 0)
                where += " AND v.pessoa_id = " + cliente.Id.ToString();

            // The plate filter is used only when the plate is not blank. Hyphens are removed when
            // the value is bound, so "ABC-1234" is compared as "ABC1234".
            bool filtrarPlaca = !Util.IsNullOrTrimEmpty(placa) && placa.Trim() != "";
            if (filtrarPlaca)
                where += " AND v.placa = :placa";

            // The COO number is compared with df.numero of the linked fiscal document, not with
            // v.num_coo, and it is trimmed when bound.
            bool filtrarCOO = !Util.IsNullOrTrimEmpty(numeroCOO);
            if (filtrarCOO)
                where += " AND df.numero = :numeroCOO";

            // A sale matches the employee when at least one of its items was recorded with that
            // employee's id.
            if (funcionario != null && funcionario.Id > 0)
                where += " AND EXISTS(SELECT FIRST 1 iv.ITEM_VENDA_ID FROM item_venda iv WHERE iv.VENDA_ID=v.VENDA_ID AND iv.FUNCIONARIO_ID=" + funcionario.Id.ToString() + ")";


            #region iniciando a monstrosidade para filtrar cheques e cartas frete

            // The one number the user typed is matched against both freight-letter document
            // numbers and cheque numbers among the sale's payments. Both subqueries use the same
            // :numDocPgto placeholder, which is bound once below.
            bool filtrarDocPgto = !Util.IsNullOrTrimEmpty(numDocPgto);
            if (filtrarDocPgto)
            {
                where += @" AND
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
            }

            #endregion

            // The range applies only when both dates are set. Otherwise, even when only one date
            // is given, the search is limited to till movement dates from one year before the
            // server's current date. Both ends are inclusive and compared as yyyy-MM-dd literals.
            // Because cx is left joined, a sale with no till has a null dat_movimento and fails
            // this clause either way.
            if (dataInicioMovimento > DateTime.MinValue && dataTerminoMovimento > DateTime.MinValue)
            {
                where += " AND cx.dat_movimento >= '" + dataInicioMovimento.ToString("yyyy-MM-dd") + "'";
                where += " AND cx.dat_movimento <= '" + dataTerminoMovimento.ToString("yyyy-MM-dd") + "'";
            }
            else
                where += " AND cx.dat_movimento >= dateadd(-1 year to current_date) ";

            where += string.Format(" AND v.tipo_cupom <> {0}", (short)TiposVenda.Contingencia);

            #region Monta o SQL final

            // The date and type clauses above always add text, so this block always runs.
            // Substring(4) drops the leading " AND", turning " AND v.placa = :placa AND ..." into
            // "v.placa = :placa AND ..." after the trim.
            if (!Util.IsNullOrTrimEmpty(where))
            {
                if (where.StartsWith(" AND"))
                    where = where.Substring(4);
                sqlSelect = sqlSelect.Trim() + "\r\nWHERE\r\n" + where.Trim();
            }

            #endregion

            // The flags computed while building the WHERE clause decide which parameters are
            // bound. Binding a name the SQL does not contain, or leaving a placeholder unbound,
            // makes the query fail.
            var query = Sistema.Sessao.CreateSQLQuery(sqlSelect);

            if (filtrarPlaca)
                query.SetParameter("placa", placa.Replace("-", ""));
            if (filtrarCOO)
                query.SetParameter("numeroCOO", numeroCOO.Trim());
            if (filtrarDocPgto)
                query.SetParameter("numDocPgto", numDocPgto);

            // List returns each row as an object array in select-list order.
            var registrosDiretos = query.List();

            var result = new List<Data.Venda>();

            foreach (object[] regd in registrosDiretos)
            {
                Data.Venda vendaRecuperada = new Data.Venda();
                // The date part comes from the till's movement date and the time of day from the
                // sale's CPU start. A sale started at 23:50 is therefore kept at 23:50 on the
                // movement day, and seconds are the smallest unit kept. With no till, the date
                // falls back to the first day of DateTime.MinValue.
                var dataMovimento = (regd[0] as DateTime?).GetValueOrDefault();
                vendaRecuperada.NumeroCOO = (regd[1] as int?).GetValueOrDefault();
                var horaInicio = (regd[2] as DateTime?).GetValueOrDefault();
                vendaRecuperada.DataHoraInicioOperacaoCPU = new DateTime(dataMovimento.Year, dataMovimento.Month, dataMovimento.Day,
                    horaInicio.Hour, horaInicio.Minute, horaInicio.Second);
                // The "as" casts yield null, and GetValueOrDefault then gives zero, whenever the
                // provider's boxed type differs from the one named. Each cast must therefore match
                // the column's actual type, or the field silently reads as zero.
                vendaRecuperada.SituacaoNumerica = (regd[3] as short?).GetValueOrDefault();
                vendaRecuperada.ValorTotalLiquido = (regd[4] as double?).GetValueOrDefault();

                // A client object is created only for a positive id; its code and name come from
                // the same join.
                var clienteId = (regd[12] as int?).GetValueOrDefault();
                if (clienteId > 0)
                {
                    vendaRecuperada.Cliente = new Data.Cliente { Id = clienteId };
                    vendaRecuperada.Cliente.Codigo = (regd[5] as int?).GetValueOrDefault();
                    vendaRecuperada.Cliente.Nome = regd[6] as string;
                }

                // The conveniado is built the same way from its own join on v.conveniado_id.
                var conveniadoId = (regd[13] as int?).GetValueOrDefault();
                if (conveniadoId > 0)
                {
                    vendaRecuperada.Conveniado = new Data.Conveniado { Id = conveniadoId };
                    vendaRecuperada.Conveniado.Codigo = (regd[7] as int?).GetValueOrDefault();
                    vendaRecuperada.Conveniado.Nome = regd[8] as string;
                }

                vendaRecuperada.PlacaVeiculo = regd[9] as string;
                vendaRecuperada.MarcaVeiculo = regd[10] as string;
                vendaRecuperada.Id = (regd[11] as int?).GetValueOrDefault();

                vendaRecuperada.Motorista = regd[21] as string;
                vendaRecuperada.Kilometragem = (regd[22] as int?).GetValueOrDefault();
                vendaRecuperada.Horimetro = (regd[34] as int?).GetValueOrDefault();

                // The ECF is attached only when the sale has one, with its number read as short.
                var ecfId = (regd[23] as int?).GetValueOrDefault();
                if (ecfId > 0)
                {
                    var num = (regd[24] as short?).GetValueOrDefault();
                    vendaRecuperada.ECF = new Data.ECF { Id = ecfId, NumeroECF = num };
                }

                // The till reuses the movement date read above and takes turno_id as its Turno. A
                // PDV holding only its id is attached only when pdv_id is positive.
                var caixaId = (regd[26] as int?).GetValueOrDefault();
                if (caixaId > 0)
                {
                    var num = (regd[25] as short?).GetValueOrDefault();
                    vendaRecuperada.Caixa = new Data.Caixa { Id = caixaId, DataMovimento = dataMovimento, Turno = num };
                    var pdvId = (regd[33] as int?).GetValueOrDefault();
                    if (pdvId > 0)
                    {
                        Data.PDV pdv = new Data.PDV { Id = pdvId };
                        vendaRecuperada.Caixa.PDV = pdv;
                    }
                }

                // The note from nf_modelo1 is filled only when the sale points to one.
                var nfId = (regd[14] as int?).GetValueOrDefault();
                if (nfId > 0)
                {
                    vendaRecuperada.NotaFiscal = new NFModelo1 { Id = nfId };
                    vendaRecuperada.NotaFiscal.NumeroNf = regd[15] as string;
                    vendaRecuperada.NotaFiscal.NumeroSerie = regd[16] as string;
                    vendaRecuperada.NotaFiscal.SituacaoNumerica = (regd[17] as short?).GetValueOrDefault();
                    vendaRecuperada.NotaFiscal.StatusPFWinNumerico = (regd[18] as short?).GetValueOrDefault();
                }

                // The walk-in client keeps only its id and name.
                var cliAvulsoId = (regd[19] as int?).GetValueOrDefault();
                if (cliAvulsoId > 0)
                {
                    vendaRecuperada.ClienteAvulso = new Data.ClienteAvulso { Id = cliAvulsoId };
                    vendaRecuperada.ClienteAvulso.Nome = regd[20] as string;
                }

                // The concrete fiscal document class is chosen by tipo_documento. NFCe, NFe and
                // NFSe take their series from their own joined table, while CupomFiscal and CFeSAT
                // have no series here. Any other type leaves DocumentoFiscal unset.
                var documentoFiscalId = (regd[27] as int?).GetValueOrDefault();
                if (documentoFiscalId > 0)
                {
                    var tipoDoc = (TiposDocumentoFiscal)(regd[28] as int?).GetValueOrDefault();

                    Data.DocumentoFiscal doc = null;

                    switch (tipoDoc)
                    {
                        case TiposDocumentoFiscal.CupomFiscal:
                            doc = new CupomFiscal();
                            break;
                        case TiposDocumentoFiscal.NFCe:
                            doc = new Data.NFCe();
                            ((doc as Data.NFCe)).Serie = regd[31] as string;
                            break;
                        case TiposDocumentoFiscal.CFeSAT:
                            doc = new CFeSAT();
                            break;
                        case TiposDocumentoFiscal.NFe:
                            doc = new NFe();
                            ((doc as NFe)).Serie = regd[30] as string;
                            break;
                        case TiposDocumentoFiscal.NFSe:
                            doc = new Data.NFSe();
                            ((doc as Data.NFSe)).Serie = regd[32] as string;
                            break;
                        default:
                            doc = null;
                            break;
                    }

                    if (doc != null)
                    {
                        doc.Id = documentoFiscalId;
                        // The document number is read as long, matching the type of the df.numero
                        // column.
                        doc.NumeroIdentificacaoDocumento = (regd[29] as long?).GetValueOrDefault();
                        vendaRecuperada.DocumentoFiscal = doc;
                    }
                }

                result.Add(vendaRecuperada);
            }

            // Rows are ordered newest first by the combined movement date and start time.
            // OrderByDescending is stable, so ties keep the database order.
            return result.OrderByDescending(v => v.DataHoraInicioOperacaoCPU).ToList();
        }


        /// <summary>
        /// Loads the sales of one till, of a list of fiscal document ids, or both. A till id of
        /// zero or less adds no till condition, and a null or empty id list adds no document
        /// condition.
        /// </summary>
        public static List<Data.Venda> RecuperarVendasSelectDireto(int idCaixa, List<int> idsDocumentosFiscais)
        {

            // {0} becomes "inner" when document ids are given, so only sales with one of those
            // documents return, and "left" otherwise. {1} is the till condition and {2} the id
            // list. For example, till 7 with ids 3 and 5 gives "where v.caixa_id=7 and
            // df.documento_fiscal_id in (3,5)".
            var sqlSelect = string.Format(@"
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
                v.tipo_cupom,
                v.Horimetro,
                nf.msg_retorno_pfwin,
                nf.chave_acesso_nfe
                from venda v
                {0} join documento_fiscal df on df.documento_fiscal_id = v.documento_fiscal_id
                left join pessoa cli on v.pessoa_id = cli.pessoa_id
                left join pessoa conv on v.conveniado_id = conv.pessoa_id
                left join nf_modelo1 nf on nf.nf_modelo1_id = v.nf_modelo1_id
                left join cliente_avulso cliAv on cliAv.cliente_avulso_id = v.cliente_avulso_id
                where{1}{2}", Util.IsNullOrEmpty(idsDocumentosFiscais) ? "left" : "inner",
                              idCaixa > 0 ? " v.caixa_id=" + idCaixa.ToString() : string.Empty,
                              Util.IsNullOrEmpty(idsDocumentosFiscais) ? string.Empty : string.Format(" and df.documento_fiscal_id in ({0})", string.Join(",", idsDocumentosFiscais)));

            // With document ids but no till, the text reads "where and df.documento_fiscal_id in
            // (...)", and this replace removes the dangling "and".
            sqlSelect = sqlSelect.Replace("where and", "where");
            if (idCaixa <= 0 && Util.IsNullOrEmpty(idsDocumentosFiscais))
                sqlSelect = sqlSelect.TrimEnd().Substring(0, sqlSelect.TrimEnd().Length - "where".Length);

            var query = Sistema.Sessao.CreateSQLQuery(sqlSelect);

            var registrosDiretos = query.List();

            var result = new List<Data.Venda>();

            foreach (object[] regd in registrosDiretos)
            {
                Data.Venda vendaRecuperada = new Data.Venda();
                // Here the start time is taken as stored, without combining it with a movement
                // date as the history search does.
                vendaRecuperada.NumeroCOO = (regd[0] as int?).GetValueOrDefault();
                vendaRecuperada.DataHoraInicioOperacaoCPU = (regd[1] as DateTime?).GetValueOrDefault();
                vendaRecuperada.SituacaoNumerica = (regd[2] as short?).GetValueOrDefault();
                vendaRecuperada.ValorTotalLiquido = (regd[3] as double?).GetValueOrDefault();

                var clienteId = (regd[11] as int?).GetValueOrDefault();
                if (clienteId > 0)
                {
                    vendaRecuperada.Cliente = new Data.Cliente { Id = clienteId };
                    vendaRecuperada.Cliente.Codigo = (regd[4] as int?).GetValueOrDefault();
                    vendaRecuperada.Cliente.Nome = regd[5] as string;
                }

                var conveniadoId = (regd[12] as int?).GetValueOrDefault();
                if (conveniadoId > 0)
                {
                    vendaRecuperada.Conveniado = new Data.Conveniado { Id = conveniadoId };
                    vendaRecuperada.Conveniado.Codigo = (regd[6] as int?).GetValueOrDefault();
                    vendaRecuperada.Conveniado.Nome = regd[7] as string;
                }

                vendaRecuperada.PlacaVeiculo = regd[8] as string;
                vendaRecuperada.MarcaVeiculo = regd[9] as string;
                vendaRecuperada.Motorista = regd[20] as string;
                vendaRecuperada.Kilometragem = (regd[21] as int?).GetValueOrDefault();
                vendaRecuperada.Horimetro = (regd[26] as int?).GetValueOrDefault();
                vendaRecuperada.Id = (regd[10] as int?).GetValueOrDefault();
                // tipo_cupom is read into TipoVendaNumerico, which the contingency check below
                // relies on.
                vendaRecuperada.TipoVendaNumerico = (regd[25] as short?).GetValueOrDefault();


                var nfId = (regd[13] as int?).GetValueOrDefault();
                if (nfId > 0)
                {
                    vendaRecuperada.NotaFiscal = new NFModelo1 { Id = nfId };
                    vendaRecuperada.NotaFiscal.NumeroNf = regd[14] as string;
                    vendaRecuperada.NotaFiscal.NumeroSerie = regd[15] as string;
                    vendaRecuperada.NotaFiscal.SituacaoNumerica = (regd[16] as short?).GetValueOrDefault();
                    vendaRecuperada.NotaFiscal.StatusPFWinNumerico = (regd[17] as short?).GetValueOrDefault();
                    // This loader also returns the note's return message and access key, which the
                    // history search does not read.
                    vendaRecuperada.NotaFiscal.MsgRetornoNfPFWin = regd[27] as string;
                    vendaRecuperada.NotaFiscal.ChaveAcessoNFe = regd[28] as string;
                }

                var cliAvulsoId = (regd[18] as int?).GetValueOrDefault();
                if (cliAvulsoId > 0)
                {
                    vendaRecuperada.ClienteAvulso = new Data.ClienteAvulso { Id = cliAvulsoId };
                    vendaRecuperada.ClienteAvulso.Nome = regd[19] as string;
                }

                var documentoFiscalId = (regd[22] as int?).GetValueOrDefault();
                if (documentoFiscalId > 0)
                {
                    // tipo_documento is read as int and narrowed to Int16 before the enum cast.
                    var tipoDoc = (Int16)(regd[23] as int?).GetValueOrDefault();

                    switch ((TiposDocumentoFiscal)tipoDoc)
                    {
                        case TiposDocumentoFiscal.CupomFiscal:
                            vendaRecuperada.DocumentoFiscal = new CupomFiscal { Id = documentoFiscalId };
                            break;
                        case TiposDocumentoFiscal.NFCe:
                            vendaRecuperada.DocumentoFiscal = new Data.NFCe { Id = documentoFiscalId };
                            break;
                        case TiposDocumentoFiscal.NFe:
                            vendaRecuperada.DocumentoFiscal = new NFe { Id = documentoFiscalId };
                            break;
                        case TiposDocumentoFiscal.CFeSAT:
                            vendaRecuperada.DocumentoFiscal = new CFeSAT { Id = documentoFiscalId };
                            break;
                        case TiposDocumentoFiscal.NFSe:
                            vendaRecuperada.DocumentoFiscal = new Data.NFSe { Id = documentoFiscalId };
                            break;

                    }

                    // The number is written to whichever document subclass the switch created.
                    if (vendaRecuperada.DocumentoFiscal != null)
                        vendaRecuperada.DocumentoFiscal.NumeroIdentificacaoDocumento = (regd[24] as long?).GetValueOrDefault();
                }

                // A contingency-type sale still marked EmContingencia is returned as Aberta.
                // Contingency sales in any other situation keep it unchanged.
                if (vendaRecuperada.TipoVenda == TiposVenda.Contingencia)
                {
                    if (vendaRecuperada.Situacao == SituacoesVenda.EmContingencia)
                        vendaRecuperada.Situacao = SituacoesVenda.Aberta;
                }

                result.Add(vendaRecuperada);
            }

            return result;
        }


        /// <summary>
        /// Reads one NFModelo1 entity by Id through Criteria. UniqueResult gives null when no row
        /// matches.
        /// </summary>
        public static NFModelo1 RecuperarNfModelo1PorId(int idNf)
        {
            var criteria = Sistema.Sessao.CreateCriteria<NFModelo1>();
            criteria.Add(Restrictions.Eq("Id", idNf));

            NFModelo1 nf = criteria.UniqueResult<NFModelo1>();

            return nf;
        }

        /// <summary>
        /// Recupera no mínimo os produtos,servicos,descrições,codigos,valor total e
        /// no máximo pode carregar todos os itens com os produtos e serviços correspondentes
        /// </summary>
        public static OrderedSet<ItemVenda> RecuperarItensVendaSelectDireto(int idVenda)
        {
            // The select order fixes the indexes read below. The product, service and fuel joins
            // are each optional, and the fuel type is reached through combustivel.
            var sqlSelect = string.Format(@"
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
                where iv.venda_id = " + idVenda.ToString());

            var query = Sistema.Sessao.CreateSQLQuery(sqlSelect);

            var registrosDiretos = query.List();

            // OrderedSet keeps items in insertion order. The query has no ORDER BY, so that order
            // is whatever order the database returns.
            var result = new OrderedSet<ItemVenda>();

            foreach (object[] regd in registrosDiretos)
            {
                ItemVenda itemVendaRecuperado = new ItemVenda();
                // numero_item is read as short, so a different boxed type would give item number
                // zero.
                itemVendaRecuperado.NumeroItem = (regd[0] as short?).GetValueOrDefault();

                var produtoId = (regd[1] as int?).GetValueOrDefault();
                if (produtoId > 0)
                {
                    itemVendaRecuperado.Produto = new Data.Produto { Id = produtoId };
                    itemVendaRecuperado.Produto.Descricao = regd[2] as string;
                    // UnidadeVenda stays nullable, so a product with no sale unit keeps null
                    // instead of zero.
                    itemVendaRecuperado.Produto.UnidadeVenda = regd[3] as int?;
                }

                var servicoId = (regd[4] as int?).GetValueOrDefault();
                if (servicoId > 0)
                {
                    itemVendaRecuperado.Servico = new Data.Servico { Id = servicoId };
                    itemVendaRecuperado.Servico.Descricao = regd[5] as string;
                }

                var combustivelId = (regd[6] as int?).GetValueOrDefault();
                if (combustivelId > 0)
                {
                    itemVendaRecuperado.Combustivel = new Data.Combustivel { Id = combustivelId };
                    itemVendaRecuperado.Combustivel.Descricao = regd[7] as string;

                    var tipoCombId = (regd[8] as int?).GetValueOrDefault();
                    if (tipoCombId > 0)
                    {
                        // The fuel type gets its id, and its Descricao receives tc.und_medida, the
                        // column aliased UnidMedTipoComb.
                        itemVendaRecuperado.Combustivel.Tipo = new TipoCombustivel { Id = tipoCombId };
                        itemVendaRecuperado.Combustivel.Tipo.Descricao = regd[9] as string;
                    }
                }

                itemVendaRecuperado.Quantidade = (regd[10] as double?).GetValueOrDefault();
                itemVendaRecuperado.PrecoUnitario = (regd[11] as double?).GetValueOrDefault();

                // tipo_desc_acres is read as short and cast through Int16 to
                // TiposDescontoAcrescimo; a null column gives the enum's zero value.
                itemVendaRecuperado.TipoDescontoAcrescimo =
                (TiposDescontoAcrescimo)(Int16)((regd[12] as short?).GetValueOrDefault());

                itemVendaRecuperado.ValorDescontoAcrescimo = (regd[13] as double?).GetValueOrDefault();
                itemVendaRecuperado.ValorTotal = (regd[14] as double?).GetValueOrDefault();
                itemVendaRecuperado.SituacaoNumerica = (regd[15] as short?).GetValueOrDefault();
                itemVendaRecuperado.Id = (regd[16] as int?).GetValueOrDefault();
                // The withheld ISS value defaults to zero when the column is null.
                itemVendaRecuperado.ValorISSRetido = (regd[17] as double?).GetValueOrDefault();

                result.Add(itemVendaRecuperado);
            }

            return result;
        }

        /// <summary>
        /// Recupera a data de fechamento da nota prazo e carta frete caso a venda
        /// tenha sido fechada.
        /// </summary>
        internal static void RecuperarDataFechamentoNotaPrazoECartaFrete(Data.Venda venda)
        {
            // For each payment, a term-note requisition is checked first, and its freight letters
            // only when the requisition branch does not apply. A closing date is fetched only for
            // saved objects whose date is still DateTime.MinValue, so dates already loaded are not
            // queried again.
            foreach (var pag in venda.Pagamentos)
            {
                if (pag.DetalhePgtoNotaPrazo != null && pag.DetalhePgtoNotaPrazo.Requisicao != null
                    && pag.DetalhePgtoNotaPrazo.Requisicao.Id > 0
                    && pag.DetalhePgtoNotaPrazo.Requisicao.DataFechamento == DateTime.MinValue)
                {
                    // The projection reads only the requisition's DataFechamento by id and writes
                    // it into the object already held by the sale, without loading the whole
                    // entity.
                    var criteriaReqFPag = Sistema.Sessao.CreateCriteria<Data.Requisicao>()
                        .Add(Restrictions.IdEq(pag.DetalhePgtoNotaPrazo.Requisicao.Id));
                    criteriaReqFPag.SetProjection(Data.Extensions.SetAlias("DataFechamento"));
                    pag.DetalhePgtoNotaPrazo.Requisicao.DataFechamento = criteriaReqFPag.UniqueResult<DateTime>();
                }
                else if (pag.DetalhePgtoCartasFrete != null && !Util.IsNullOrEmpty(pag.DetalhePgtoCartasFrete.CartasFrete))
                {
                    foreach (var cf in pag.DetalhePgtoCartasFrete.CartasFrete)
                    {
                        // Each saved freight letter with no closing date is queried on its own, so
                        // a payment with several letters issues one query per letter.
                        if (cf.Id > 0 && cf.DataFechamento == DateTime.MinValue)
                        {
                            var criteriaCFretePag = Sistema.Sessao.CreateCriteria<Data.CartaFrete>()
                                .Add(Restrictions.IdEq(cf.Id));
                            criteriaCFretePag.SetProjection(Data.Extensions.SetAlias("DataFechamento"));
                            // The date read from the database replaces MinValue in the letter the
                            // sale already holds.
                            cf.DataFechamento = criteriaCFretePag.UniqueResult<DateTime>();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Recupera a venda pelo Id da mesma
        /// </summary>
        public static Data.Venda RecuperarVenda(int id)
        {
            // The criteria matches the sale by primary key. It is passed, with the session and the
            // number 6, to DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree, which returns the
            // single sale.
            ICriteria crit = Sistema.Sessao.CreateCriteria<Data.Venda>()
                .Add(Restrictions.IdEq(id));
            Data.Venda venda = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.Venda>(
                Sistema.Sessao, crit, 6);

            return venda;
        }
    }
}
