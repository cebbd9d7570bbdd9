/*
 * Applies one replicated back-office row to the point-of-sale database through the shared
 * NHibernate session Sessao, with one method per kind of record. Each method receives the source
 * row, the record key as text and the operation type, finds the local record, then deletes it or
 * fills it from the row and inserts or updates it, and flushes the session at the end. A removal
 * with no local record returns before the flush. Opening-stock and first-document records are only
 * replaced when the incoming first-document time beats the stored one. Pump meter rows also read
 * extra data from the back-office database and adjust the following turn's record.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class CaixaRetaguarda
    {
        /// <summary>
        /// Mirrors one purchase item, keyed by the numeric id parsed from the key text. The
        /// existing record decides between Save and Update, so a new item is inserted with the id
        /// read from the row.
        /// </summary>
        private void processarItemCompra(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            var crit = Sessao.CreateCriteria<ItemCompra>();
            crit.Add(Restrictions.IdEq(Util.ToInt32(id)));
            var itemCompra = crit.UniqueResult<ItemCompra>();
            bool existePDV = itemCompra != null;

            if (tipo == TiposOperacaoReplicacao.REMOVE)
            {
                if (existePDV == false) return;
                Sessao.Delete(itemCompra);
            } else
            {
                itemCompra = itemCompra ?? new ItemCompra();

                itemCompra.Id = Replicador.Field<Int32>(dadosPF, "ITEM_COMPRA_ID");
                // The purchase is set as a reference carrying only its id; no purchase row is
                // loaded here.
                itemCompra.Compra = new Compra { Id = Replicador.Field<Int32>(dadosPF, "COMPRA_ID") };
                    
                // A missing or zero product id clears the product reference instead of pointing at
                // id 0.
                Int32 idProduto = Replicador.Field<Int32?>(dadosPF, "PRODUTO_ID").GetValueOrDefault();
                if (idProduto > 0) itemCompra.Produto = new Produto { Id = idProduto };
                else itemCompra.Produto = null;

                Int32 idCombustivel = 0;
                // The fuel column is read as object first because its value may come boxed as
                // Int16 or as Int32, and each needs its own nullable read; a null or zero value
                // leaves the fuel reference cleared.
                object valorCombustivelPF = Replicador.Field<object>(dadosPF, "COMBUSTIVEL_ID");
                if (valorCombustivelPF != null)
                {
                    if (valorCombustivelPF is Int16) idCombustivel = Replicador.Field<Int16?>(dadosPF, "COMBUSTIVEL_ID").GetValueOrDefault();
                    else idCombustivel = Replicador.Field<int?>(dadosPF, "COMBUSTIVEL_ID").GetValueOrDefault();
                }

                if (idCombustivel > 0) itemCompra.Combustivel = new Combustivel { Id = idCombustivel };
                else itemCompra.Combustivel = null;

                // The row's decimal amounts are stored as doubles, and a null amount becomes 0.
                itemCompra.PrecoRetencao = (double)Replicador.Field<decimal?>(dadosPF, "PRC_RETENCAO").GetValueOrDefault();
                itemCompra.PrecoUnitario = (double)Replicador.Field<decimal?>(dadosPF, "PRC_UNITARIO").GetValueOrDefault();
                itemCompra.Quantidade = (double)Replicador.Field<decimal?>(dadosPF, "QTDE").GetValueOrDefault();
                itemCompra.QuantidadeTotalUnidades = (double)Replicador.Field<decimal?>(dadosPF, "QTDE_CAIXA").GetValueOrDefault();
                itemCompra.ValorICMS = (double)Replicador.Field<decimal?>(dadosPF, "VAL_ICMS").GetValueOrDefault();
                itemCompra.ValorICMSSubstituicaoTributaria = (double)Replicador.Field<decimal?>(dadosPF, "VAL_ICMS_ST").GetValueOrDefault();
                itemCompra.ValorTotal = (double)Replicador.Field<decimal?>(dadosPF, "VAL_TOTAL").GetValueOrDefault();

                if (existePDV == false)
                {
                    Sessao.Save(itemCompra);
                }
                else
                {
                    Sessao.Update(itemCompra);
                }
            }

            Sessao.Flush();
        }

        /// <summary>
        /// Mirrors one purchase header by numeric id, choosing Save or Update from whether the
        /// purchase already exists locally.
        /// </summary>
        private void processarCompra(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            var crit = Sessao.CreateCriteria<Compra>();
            crit.Add(Restrictions.IdEq(Util.ToInt32(id)));
            var compra = crit.UniqueResult<Compra>();
            bool existePDV = compra != null;

            if (tipo == TiposOperacaoReplicacao.REMOVE)
            {
                if (existePDV == false) return;
                Sessao.Delete(compra);
            }
            else
            {
                compra = compra ?? new Compra();

                compra.Id = Replicador.Field<Int32>(dadosPF, "COMPRA_ID");
                compra.DataMovimento = Replicador.Field<DateTime?>(dadosPF, "DAT_MOVIMENTO").GetValueOrDefault();
                // A null or non-positive turn is stored as 1, so a missing TURNO_ID (read as 0)
                // becomes turn 1.
                compra.TurnoMovimento = Replicador.Field<Int16?>(dadosPF, "TURNO_ID").GetValueOrDefault();
                if (compra.TurnoMovimento < 1) compra.TurnoMovimento = 1;

                if (existePDV == false)
                {
                    Sessao.Save(compra);
                }
                else
                {
                    Sessao.Update(compra);
                }

            }

            Sessao.Flush();
        }

        /// <summary>
        /// Keeps the data of the day's first fiscal-printer document in the fixed
        /// system-information record with id 2; removals and calls without a row are ignored.
        /// </summary>
        private void processarPrimeiroDocumentoECFDia(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            if (tipo == TiposOperacaoReplicacao.REMOVE || dadosPF == null) return;

            var crit = Sessao.CreateCriteria<InformacoesSistema>();
            crit.Add(Restrictions.IdEq(2));
            var info = crit.UniqueResult<InformacoesSistema>();
            bool existePDV = info != null;

            string numeroSerie = Replicador.Field<string>(dadosPF, "NUMERO_SERIE_ECF");
            string MFAdicional = Replicador.Field<string>(dadosPF, "MF_ADICIONAL");
            string tipoECF = Replicador.Field<string>(dadosPF, "TIPO_ECF");
            string marcaECF = Replicador.Field<string>(dadosPF, "MARCA_ECF");
            string modeloECF = Replicador.Field<string>(dadosPF, "MODELO_ECF");
            DateTime dataHoraPrimeiroDocumentoEFCNoDia = Replicador.Field<DateTime?>(dadosPF, "DH_EMISSAO_PRIMEIRO_DOC_DIA").GetValueOrDefault();

            if (existePDV)
            {
                DateTime dataHoraPrimeiroDocumentoEFCNoDiaBd;
                // The stored value is pipe-separated and its first part holds the date and time as
                // dd/MM/yyyy HH:mm:ss; if it does not parse, the result stays DateTime.MinValue
                // and the record is overwritten.
                DateTime.TryParseExact(info.Valor.Split('|')[0], "dd/MM/yyyy HH:mm:ss", null, DateTimeStyles.None, out dataHoraPrimeiroDocumentoEFCNoDiaBd);
                // Skips when the stored day is later than the incoming one, or the same day at the
                // same or an earlier time. With 08:00 stored, an incoming 07:30 on that day
                // replaces it, 09:00 on that day is ignored, and any time on the next day replaces
                // it.
                if (dataHoraPrimeiroDocumentoEFCNoDiaBd > DateTime.MinValue &&
                    (dataHoraPrimeiroDocumentoEFCNoDiaBd.Date > dataHoraPrimeiroDocumentoEFCNoDia.Date ||
                    (dataHoraPrimeiroDocumentoEFCNoDiaBd.Date == dataHoraPrimeiroDocumentoEFCNoDia.Date && dataHoraPrimeiroDocumentoEFCNoDiaBd <= dataHoraPrimeiroDocumentoEFCNoDia))
                ) return;

            }

            info = info ?? new InformacoesSistema();

            info.Id = 2;
            // The stored text is built from the document time and the printer's serial number,
            // additional memory, type, brand and model, and the first part of the result is what
            // the check above parses again.
            info.Valor = EstoqueInicioDia.MontarStringControleDadosReferenciaEstoqueInicialDia(dataHoraPrimeiroDocumentoEFCNoDia, numeroSerie, MFAdicional,
                                tipoECF, marcaECF, modeloECF);

            if (existePDV == false)
            {
                Sessao.Save(info);
            }
            else
            {
                Sessao.Update(info);
            }

            Sessao.Flush();
        }

        /// <summary>
        /// Mirrors the opening stock of one product or one fuel. The key is pipe-separated: a
        /// positive value at position 1 is a product id, otherwise a positive value at position 2
        /// is a fuel id, and if neither is positive nothing is written. Writes go through
        /// DAO.ExecutarComandoComTratamentoHashCodesPAFECF rather than straight to the session.
        /// </summary>
        private void processarEstoqueInicialDia(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            string[] valoresColunaId = id.Split('|');

            // Registro refere-se a produto
            if (Util.ToInt32(valoresColunaId[1]) > 0)
            {
                int idProduto = Util.ToInt32(valoresColunaId[1]);

                var crit = Sessao.CreateCriteria<EstoqueProdutoInicioDia>();
                crit.Add(Restrictions.Eq("Produto.Id", idProduto));
                // Only the first match is asked for, so UniqueResult does not fail when the
                // product has more than one row.
                crit.SetMaxResults(1);
                var estoqueProdutoInicioDia = crit.UniqueResult<EstoqueProdutoInicioDia>();
                bool existePDV = estoqueProdutoInicioDia != null;

                if (tipo == TiposOperacaoReplicacao.REMOVE)
                {
                    if (existePDV == false) return;
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(estoqueProdutoInicioDia, TipoComandoBD.Excluir));
                }
                else
                {
                    // A missing DH_PRIMEIRO_DOC_ECF reads as DateTime.MinValue, which is never
                    // newer than a stored day, so such a row never replaces an existing one.
                    DateTime dataHoraPrimeiroDocumentoECF = Replicador.Field<DateTime?>(dadosPF, "DH_PRIMEIRO_DOC_ECF").GetValueOrDefault();

                    if (existePDV)
                    {
                        // Considera somente se a data/hora do estoque inicial do dia do PFWin for superior à que está gravada no banco do caixa
                        if (estoqueProdutoInicioDia.DataHoraPrimeiroDocumentoECFEstabelecimento.Date > dataHoraPrimeiroDocumentoECF.Date ||
                            (estoqueProdutoInicioDia.DataHoraPrimeiroDocumentoECFEstabelecimento.Date == dataHoraPrimeiroDocumentoECF.Date && estoqueProdutoInicioDia.DataHoraPrimeiroDocumentoECFEstabelecimento <= dataHoraPrimeiroDocumentoECF)
                        ) return;
                    }

                    estoqueProdutoInicioDia = estoqueProdutoInicioDia ?? new EstoqueProdutoInicioDia();

                    // The same record is reused and re-pointed at the product; ReplicarParaPFWin
                    // is cleared on every record written from here.
                    estoqueProdutoInicioDia.Produto = new Produto { Id = idProduto };
                    estoqueProdutoInicioDia.Quantidade = Replicador.Field<double?>(dadosPF, "QUANTIDADE").GetValueOrDefault();
                    estoqueProdutoInicioDia.DataHoraPrimeiroDocumentoECFEstabelecimento = dataHoraPrimeiroDocumentoECF;
                    estoqueProdutoInicioDia.ReplicarParaPFWin = false;

                    if (existePDV == false)
                    {
                        DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(estoqueProdutoInicioDia, TipoComandoBD.Inserir));
                    }
                    else
                    {
                        DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(estoqueProdutoInicioDia, TipoComandoBD.Atualizar));
                    }
                }
            }
            // Registro refere-se a combustível
            else if (Util.ToInt32(valoresColunaId[2]) > 0)
            {
                // Same flow as the product branch, keyed by fuel id, with the same rule for which
                // first-document time wins.
                int idCombustivel = Util.ToInt32(valoresColunaId[2]);

                var crit = Sessao.CreateCriteria<EstoqueCombustivelInicioDia>();
                crit.Add(Restrictions.Eq("Combustivel.Id", idCombustivel));
                crit.SetMaxResults(1);
                var estoqueCombustivelInicioDia = crit.UniqueResult<EstoqueCombustivelInicioDia>();
                bool existePDV = estoqueCombustivelInicioDia != null;

                if (tipo == TiposOperacaoReplicacao.REMOVE)
                {
                    if (existePDV == false) return;
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(estoqueCombustivelInicioDia, TipoComandoBD.Excluir));
                }
                else
                {
                    DateTime dataHoraPrimeiroDocumentoECF = Replicador.Field<DateTime?>(dadosPF, "DH_PRIMEIRO_DOC_ECF").GetValueOrDefault();

                    if (existePDV)
                    {
                        // Considera somente se a data/hora do estoque inicial do dia do PFWin for superior à que está gravada no banco do caixa
                        if (estoqueCombustivelInicioDia.DataHoraPrimeiroDocumentoECFEstabelecimento.Date > dataHoraPrimeiroDocumentoECF.Date ||
                            (estoqueCombustivelInicioDia.DataHoraPrimeiroDocumentoECFEstabelecimento.Date == dataHoraPrimeiroDocumentoECF.Date && estoqueCombustivelInicioDia.DataHoraPrimeiroDocumentoECFEstabelecimento <= dataHoraPrimeiroDocumentoECF)
                        ) return;
                    }

                    estoqueCombustivelInicioDia = estoqueCombustivelInicioDia ?? new EstoqueCombustivelInicioDia();

                    estoqueCombustivelInicioDia.Combustivel = new Combustivel { Id = idCombustivel };
                    estoqueCombustivelInicioDia.Quantidade = Replicador.Field <double?> (dadosPF, "QUANTIDADE").GetValueOrDefault();
                    estoqueCombustivelInicioDia.DataHoraPrimeiroDocumentoECFEstabelecimento = dataHoraPrimeiroDocumentoECF;
                    estoqueCombustivelInicioDia.ReplicarParaPFWin = false;

                    if (existePDV == false)
                    {
                        DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(estoqueCombustivelInicioDia, TipoComandoBD.Inserir));
                    }
                    else
                    {
                        DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(estoqueCombustivelInicioDia, TipoComandoBD.Atualizar));
                    }
                }
            }

            Sessao.Flush();
        }

        /// <summary>
        /// Mirrors a card machine. The lookup passes the key text unconverted, unlike the other
        /// methods, which parse it to an int first.
        /// </summary>
        private void processarMaquinaCartao(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            var crit = Sessao.CreateCriteria<MaquinaCartao>();
            crit.Add(Restrictions.IdEq(id));
            var maquinaCartao = crit.UniqueResult<MaquinaCartao>();
            bool existePDV = maquinaCartao != null;

            if (tipo == TiposOperacaoReplicacao.REMOVE)
            {
                if (existePDV == false) return;
                Sessao.Delete(maquinaCartao);
            }
            else
            {
                maquinaCartao = maquinaCartao ?? new MaquinaCartao();

                maquinaCartao.Id = Replicador.Field<Int32>(dadosPF, "MAQUINA_CARTAO_ID");
                maquinaCartao.Descricao = Replicador.Field<String>(dadosPF, "DESCRICAO");
                maquinaCartao.PDV = Replicador.Field<Int32>(dadosPF, "PDV_ID");
                maquinaCartao.GerenciadorTEFId = Replicador.Field<Int32>(dadosPF, "GERENCIADOR_TEF_ID");
                maquinaCartao.NumeroTerminal = Replicador.Field<String>(dadosPF, "NUMERO_TERMINAL");
                // Only an SN_ATIVO of exactly 1 marks the machine active.
                maquinaCartao.Ativo = Replicador.Field<Int16>(dadosPF, "SN_ATIVO") == 1;
                maquinaCartao.SerialPOS = Replicador.Field<String>(dadosPF, "NUMERO_SERIE");
                maquinaCartao.CodigoEstabelecimento = Replicador.Field<String>(dadosPF, "CODIGO_ESTABELECIMENTO");
                
                // The card network reference is set only for a positive id; otherwise an existing
                // machine keeps the reference it already had.
                var idRedeAdministradoraCartao = Replicador.Field<Int32?>(dadosPF, "REDE_ADMINISTRADORA_CARTAO_ID").GetValueOrDefault();
                if (idRedeAdministradoraCartao > 0) maquinaCartao.RedeAdministradoraCartao = new RedeAdministradoraCartao { Id = idRedeAdministradoraCartao };

                if (existePDV == false)
                {
                    Sessao.Save(maquinaCartao);
                }
                else
                {
                    Sessao.Update(maquinaCartao);
                }

            }

            Sessao.Flush();
        }

        /// <summary>
        /// Mirrors the meter readings of one pump nozzle for one day and turn. With a row, the
        /// local record is found by date, turn and nozzle; without one, as on a removal, by the
        /// back-office id stored in PFWinId. The Int16 nozzle id is widened to Int32 to match
        /// Bico.Id.
        /// </summary>
        private void processarEncerranteBico(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria crit;
            if (dadosPF != null)
            {
                crit = Sessao.CreateCriteria<MovimentoCombustivelPorBico>()
                    .Add(Restrictions.Eq("DataMovimento", Replicador.Field<DateTime>(dadosPF, "DAT_MOVIMENTO")))
                    .Add(Restrictions.Eq("TurnoMovimento", Replicador.Field<Int16>(dadosPF, "TURNO_ID")))
                    .Add(Restrictions.Eq("Bico.Id", (Int32)Replicador.Field<Int16>(dadosPF, "BICO_ID")));
            }
            else
            {
                crit = Sessao.CreateCriteria<MovimentoCombustivelPorBico>()
                    .Add(Restrictions.Eq("PFWinId", Util.ToInt32(id)));
            }
            var movBico = crit.UniqueResult<MovimentoCombustivelPorBico>();
            bool existePDV = movBico != null;

            // Records created locally by cash flow or meter closing are never overwritten or
            // deleted here; they only receive the back-office id, once, and only when a row was
            // given.
            if (existePDV && (movBico.TipoCriacaoLinha == TiposCriacaoLinhaMovimentoBico.FLUXO_CAIXA || movBico.TipoCriacaoLinha == TiposCriacaoLinhaMovimentoBico.ENCERRANTE))
            {
                if (movBico.PFWinId > 0 || dadosPF == null) return;
                movBico.PFWinId = Replicador.Field<Int32>(dadosPF, "MOVIMENTO_ENC_ID");
                Sessao.SaveOrUpdate(movBico);
            }
            else if (tipo == TiposOperacaoReplicacao.REMOVE) 
            {
                if (existePDV == false) return;
                Sessao.Delete(movBico);
            } 
            else
            {
                double encerranteFinal = (double)Replicador.Field<Decimal?>(dadosPF, "ENC_FECHAMENTO_LTS").GetValueOrDefault();
                double quantidadeAferida = (double)Replicador.Field<Decimal?>(dadosPF, "QTD_AFERICAO").GetValueOrDefault();
                double quantidadeVariacaoPorManutencao = 0;
                double encerranteAnterior = (double)Replicador.Field<Decimal?>(dadosPF, "ENC_ANTERIOR_LTS").GetValueOrDefault();
                double encerranteNovo = (double)Replicador.Field<Decimal?>(dadosPF, "ENC_NOVO_LTS").GetValueOrDefault();

                // The maintenance variation is the old meter minus the new one, rounded to three
                // decimals, and is only computed when either is positive: old 1000.5 with new 0
                // gives 1000.5, both zero gives 0.
                if  (encerranteAnterior > 0 || encerranteNovo > 0) quantidadeVariacaoPorManutencao = Math.Round(encerranteAnterior - encerranteNovo, 3);

                // When the local record already holds the same closing meter, calibration total
                // and variation and already has a previous-turn meter, only the back-office id is
                // linked and the readings are left as they are.
                if (existePDV && 
                    movBico.EncerranteFinal == encerranteFinal &&
                    movBico.TotalAfericoes == quantidadeAferida &&
                    movBico.QuantidadeVariacaoPorManutencao == quantidadeVariacaoPorManutencao &&
                    movBico.EncerranteFinalTurnoAnterior > 0
                )
                {
                    if (movBico.PFWinId > 0) return;
                    movBico.PFWinId = Replicador.Field<Int32>(dadosPF, "MOVIMENTO_ENC_ID");
                    Sessao.SaveOrUpdate(movBico);
                }
                else
                {
                    // New records are marked REPLICACA so the check above can tell them apart from
                    // locally created ones.
                    if (movBico == null || movBico.Id <= 0)
                    {
                        movBico = new MovimentoCombustivelPorBico();
                        movBico.TipoCriacaoLinha = TiposCriacaoLinhaMovimentoBico.REPLICACA;
                    }

                    movBico.PFWinId = Replicador.Field<Int32>(dadosPF, "MOVIMENTO_ENC_ID");
                    movBico.Bico = new Bico { Id = (Int32)Replicador.Field<Int16>(dadosPF, "BICO_ID") };
                    movBico.DataMovimento = Replicador.Field<DateTime>(dadosPF, "DAT_MOVIMENTO");
                    movBico.TurnoMovimento = Replicador.Field<Int16>(dadosPF, "TURNO_ID");
                    movBico.EncerranteFinal = encerranteFinal;
                    movBico.TotalAfericoes = quantidadeAferida;
                    movBico.QuantidadeVariacaoPorManutencao = quantidadeVariacaoPorManutencao;

                    // Esse trecho só efetua essas consultas ao gravar um registro de MovimentoCombustivelPorBico que não existia no PDV
                    // Ou seja, ocorre uma vez por bico, sempre na primeira vez que o turno de suprimento do bico do PFWin é persistido
                    if (existePDV == false)
                    {
                        // The system's current Cobertura is swapped for the nozzle's own while the
                        // last cash register responsible for closing meters is looked up, then put
                        // back, so the lookup runs under the nozzle's Cobertura without changing
                        // it for later work.
                        Cobertura coberturaAnterior = Sistema.Cobertura;

                        movBico.Bico = Sessao.QueryOver<Bico>().Where(b => b.Id == movBico.Bico.Id).SingleOrDefault();
                        Sistema.RegistrarCobertura(movBico.Bico.Cobertura);
                        Caixa caixaPDV = PDV.RecuperarUltimoCaixaPDVResponsavelFechamentoEncerrantes(true, true);

                        Sistema.RegistrarCobertura(coberturaAnterior);

                        // The reading is flagged as taken with the register open only when that
                        // register exists, is open and belongs to the same day and turn as the
                        // reading.
                        movBico.CaixaAberto = caixaPDV != null && caixaPDV.Id > 0 && caixaPDV.Status == TiposStatusCaixa.Aberto &&
                            caixaPDV.DataMovimento == movBico.DataMovimento &&
                            caixaPDV.Turno == movBico.TurnoMovimento
                        ;

                        Util.GerarLog(TiposLog.ReplicadorPFWIN, "Incluindo linha na MOV_COMBUST_BICO para bico " + movBico.Bico.Id + ", data " + movBico.DataMovimento.ToString("dd/MM/yyyy") + " e turno " + movBico.TurnoMovimento + ": Caixa Aberto: " + (movBico.CaixaAberto ? "SIM" : "NÃO") + (caixaPDV != null ? " (CAIXA_ID=" + caixaPDV.Id + ")" : string.Empty));
                    }

                    // The previous turn's closing meter is first filled from local data; when that
                    // gives nothing positive, or the call reports that the temporary meter stocks
                    // were not saved, the back-office database is queried instead.
                    if (movBico.EncerranteFinalTurnoAnterior <= 0)
                    {
                        bool EstoquesTemporariosEncerrantesBicosGravados;
                        EstoqueTanqueCombustivel.PreencherMovimentoBico_DadosTurnoAnterior(ref movBico, Sistema.Sessao, out EstoquesTemporariosEncerrantesBicosGravados);

                        Util.GerarLog(TiposLog.ReplicadorPFWIN, "Gravando encerrante do bico " + movBico.Bico.Id + ", data " + movBico.DataMovimento.ToString("dd/MM/yyyy") + ", turno " + movBico.TurnoMovimento + ", encerrante atual " + movBico.EncerranteFinal + ", preencheu encerrante final do turno anterior com: " + movBico.EncerranteFinalTurnoAnterior);

                        if (movBico.EncerranteFinalTurnoAnterior <= 0 || EstoquesTemporariosEncerrantesBicosGravados == false)
                        {
                            // Fetches the newest closing meter for the same company and nozzle
                            // before this day and turn, looking back at most two days. For turn 2
                            // on a day D this covers turn 1 of D and every turn of D-1 and D-2,
                            // newest first; values are concatenated into the SQL text.
                            string sqlBusca = @"
                                    SELECT FIRST 1 ENC_FECHAMENTO_LTS
                                    FROM MOVIMENTO_ENC
                                    WHERE EMPRESA_ID = " + Replicador.RegistroConexaoAtual.IdEmpresa + @" AND
                                    BICO_ID = " + movBico.Bico.Id + @" AND
                                    (DAT_MOVIMENTO < '" + movBico.DataMovimento.ToString("yyyy-MM-dd") + "' OR (DAT_MOVIMENTO = '" + movBico.DataMovimento.ToString("yyyy-MM-dd") + "' AND TURNO_ID < " + movBico.TurnoMovimento + @")) AND
                                    DAT_MOVIMENTO >= '" + movBico.DataMovimento.AddDays(-2).ToString("yyyy-MM-dd") + @"'
                                    ORDER BY DAT_MOVIMENTO DESC, TURNO_ID DESC";

                            DataSet dadosPFEncerranteTurnoAnterior = Replicador.ComunicacaoRetaguarda.ObterDados(sqlBusca);

                            if (Util.VerificarExistenciaConteudoDataSet(dadosPFEncerranteTurnoAnterior))
                            {
                                double encerranteFinalTurnoAnterior = (double)Replicador.Field<Decimal?>(dadosPFEncerranteTurnoAnterior.Tables[0].Rows[0], "ENC_FECHAMENTO_LTS").GetValueOrDefault();
                                // Only a positive value found in the back office replaces the
                                // previous-turn meter.
                                if (encerranteFinalTurnoAnterior > 0) movBico.EncerranteFinalTurnoAnterior = encerranteFinalTurnoAnterior;

                                Util.GerarLog(TiposLog.ReplicadorPFWIN, "Consultou encerrante final do turno anterior no PFWin e encontrou: " + movBico.EncerranteFinalTurnoAnterior);
                            }
                            else
                            {
                                Util.GerarLog(TiposLog.ReplicadorPFWIN, "Consultou encerrante final do turno anterior no PFWin e NÃO encontrou");
                            }
                        }
                    }
                    
                    // The record is saved before the next turn is touched, so that turn can take
                    // this turn's closing meter.
                    movBico.DataHoraUltimaAtualizacao = DateTime.Now;
                    Sessao.SaveOrUpdate(movBico);

                    // Verifica se existe algum registro de MOV_COMBUST_POR_BICO do turno imediatamente posterior
                    MovimentoCombustivelPorBico movBicoTurnoAnterior = EstoqueTanqueCombustivel.RecuperarMovimentoBicoTurnoImediatamentePosterior(movBico, Sessao);
                    if (movBicoTurnoAnterior != null && movBicoTurnoAnterior.Id > 0)
                    {
                        // Se existir, atualiza o campo ENCERRANTE_FINAL_TURNO_ANTERIOR
                        movBicoTurnoAnterior.EncerranteFinalTurnoAnterior = movBico.EncerranteFinal;
                        movBicoTurnoAnterior.DataHoraUltimaAtualizacao = DateTime.Now;
                        Sessao.SaveOrUpdate(movBicoTurnoAnterior);
                    }
                }
            }

            Sessao.Flush();
        }

        /// <summary>
        /// Mirrors a service list entry; SaveOrUpdate leaves the choice of insert or update to
        /// NHibernate, with the id taken from the row.
        /// </summary>
        private void processarListaServicos(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            var crit = Sessao.CreateCriteria<ListaServicos>();
            crit.Add(Restrictions.IdEq(Util.ToInt32(id)));
            var listaServico = crit.UniqueResult<ListaServicos>();
            bool existePDV = listaServico != null;

            if (tipo == TiposOperacaoReplicacao.REMOVE)
            {
                if (existePDV == false) return;
                Sessao.Delete(listaServico);
            }
            else
            {
                listaServico = listaServico ?? new ListaServicos();

                listaServico.Id = Replicador.Field<Int32>(dadosPF, "LISTA_SERVICOS_ID");
                listaServico.Codigo = Replicador.Field<String>(dadosPF, "CODIGO");
                listaServico.Descricao = Replicador.Field<String>(dadosPF, "DESCRICAO");

                Sessao.SaveOrUpdate(listaServico);
            }

            Sessao.Flush();
        }

        /// <summary>
        /// Mirrors a cheque print layout, with each printed field placed by Int16 coordinates read
        /// from the row.
        /// </summary>
        private void processarChequeModeloImpressao(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            var crit = Sessao.CreateCriteria<LayoutImpressaoCheque>();
            crit.Add(Restrictions.IdEq(Util.ToInt32(id)));
            var chequeModeloImpressao = crit.UniqueResult<LayoutImpressaoCheque>();
            bool existePDV = chequeModeloImpressao != null;

            if (tipo == TiposOperacaoReplicacao.REMOVE)
            {
                if (existePDV == false) return;
                Sessao.Delete(chequeModeloImpressao);
            }
            else
            {
                chequeModeloImpressao = chequeModeloImpressao ?? new LayoutImpressaoCheque();

                chequeModeloImpressao.Id = Replicador.Field<Int32>(dadosPF, "CHEQUE_MODELO_IMPRESSAO_ID");
                chequeModeloImpressao.Descricao = Replicador.Field<String>(dadosPF, "DESCRICAO");
                string formularioContinuo = Replicador.Field<String>(dadosPF, "SN_FORMULARIO_CONTINUO");
                // Continuous form is set only for the text S, compared after trimming and
                // upper-casing; null or any other text gives false.
                chequeModeloImpressao.FormularioContinuo = formularioContinuo != null && formularioContinuo.ToUpper().Trim() == "S";

                chequeModeloImpressao.NumeroLinhas = Replicador.Field<Int16>(dadosPF, "NUM_LINHAS");

                chequeModeloImpressao.ValorY = Replicador.Field<Int16>(dadosPF, "VALOR_Y");
                chequeModeloImpressao.ValorX = Replicador.Field<Int16>(dadosPF, "VALOR_X");

                chequeModeloImpressao.Extenso1Y = Replicador.Field<Int16>(dadosPF, "EXTENSO1_Y");
                chequeModeloImpressao.Extenso1X = Replicador.Field<Int16>(dadosPF, "EXTENSO1_X");
                chequeModeloImpressao.Extenso1Tamanho = Replicador.Field<Int16>(dadosPF, "EXTENSO1_W");

                chequeModeloImpressao.Extenso2Y = Replicador.Field<Int16>(dadosPF, "EXTENSO2_Y");
                chequeModeloImpressao.Extenso2X = Replicador.Field<Int16>(dadosPF, "EXTENSO2_X");
                chequeModeloImpressao.Extenso2Tamanho = Replicador.Field<Int16>(dadosPF, "EXTENSO2_W");

                chequeModeloImpressao.NominalY = Replicador.Field<Int16>(dadosPF, "NOMINAL_Y");
                chequeModeloImpressao.NominalX = Replicador.Field<Int16>(dadosPF, "NOMINAL_X");

                chequeModeloImpressao.CidadeY = Replicador.Field<Int16>(dadosPF, "CIDADE_Y");
                chequeModeloImpressao.CidadeX = Replicador.Field<Int16>(dadosPF, "CIDADE_X");

                chequeModeloImpressao.DiaY = Replicador.Field<Int16>(dadosPF, "DIA_Y");
                chequeModeloImpressao.DiaX = Replicador.Field<Int16>(dadosPF, "DIA_X");

                chequeModeloImpressao.MesY = Replicador.Field<Int16>(dadosPF, "MES_Y");
                chequeModeloImpressao.MesX = Replicador.Field<Int16>(dadosPF, "MES_X");

                chequeModeloImpressao.AnoY = Replicador.Field<Int16>(dadosPF, "ANO_Y");
                chequeModeloImpressao.AnoX = Replicador.Field<Int16>(dadosPF, "ANO_X");

                chequeModeloImpressao.ObservacaoY = Replicador.Field<Int16>(dadosPF, "OBSERVACAO_Y");
                chequeModeloImpressao.ObservacaoX = Replicador.Field<Int16>(dadosPF, "OBSERVACAO_X");

                chequeModeloImpressao.DataInclusao = Replicador.Field<DateTime?>(dadosPF, "DAT_INCLUSAO").GetValueOrDefault();

                int idBanco = 0;
                // The bank id may arrive boxed as Int32 or as Int16; any other type, null or zero
                // leaves the bank reference cleared.
                object idBancoPF = Replicador.Field<object>(dadosPF, "BANCO_ID");
                if (idBancoPF != null)
                {
                    if (idBancoPF is Int32?) idBanco = (idBancoPF as Int32?).GetValueOrDefault();
                    else if (idBancoPF is Int16?) idBanco = (idBancoPF as Int16?).GetValueOrDefault();
                }

                if (idBanco > 0) chequeModeloImpressao.Banco = new Banco { Id = idBanco };
                else chequeModeloImpressao.Banco = null;

                Sessao.SaveOrUpdate(chequeModeloImpressao);
            }

            Sessao.Flush();
        }

        /// <summary>
        /// Mirrors a production queue stored as a print queue record.
        /// </summary>
        private void processarFilaProducao(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            var crit = Sessao.CreateCriteria<FilaImpressao>();
            crit.Add(Restrictions.IdEq(Util.ToInt32(id)));
            var filaProducao = crit.UniqueResult<FilaImpressao>();
            bool existePDV = filaProducao != null;

            if (tipo == TiposOperacaoReplicacao.REMOVE)
            {
                if (existePDV == false) return;
                Sessao.Delete(filaProducao);
            }
            else
            {
                filaProducao = filaProducao ?? new FilaImpressao();

                filaProducao.Id = Replicador.Field<Int32>(dadosPF, "FILA_PRODUCAO_ID");
                filaProducao.Descricao= Replicador.Field<String>(dadosPF, "DESCRICAO");

                object tipoFilaPF = Replicador.Field<object>(dadosPF, "TIPO_FILA_PRODUCAO_ID");
                // A null queue type defaults to CUPOM; any numeric value, Int16 or Int32, is cast
                // straight to the enum without checking that it is defined.
                if (tipoFilaPF == null) filaProducao.TipoFila = TiposFilaImpressao.Cupom;
                else
                {
                    Int32 valorTipoFilaPF;
                    if (tipoFilaPF is Int16) valorTipoFilaPF = (tipoFilaPF as Int16?).GetValueOrDefault();
                    else valorTipoFilaPF = (tipoFilaPF as Int32?).GetValueOrDefault();

                    filaProducao.TipoFila = (TiposFilaImpressao)valorTipoFilaPF;
                }

                Int16? ativa = Replicador.Field<Int16?>(dadosPF, "SN_ATIVO");
                // The queue is inactive only when SN_ATIVO is exactly 0; null or any other value
                // keeps it active.
                if (ativa.HasValue && ativa.Value == 0) filaProducao.Ativa = false;
                else filaProducao.Ativa = true;

                Sessao.SaveOrUpdate(filaProducao);
            }

            Sessao.Flush();
        }
    }
}
