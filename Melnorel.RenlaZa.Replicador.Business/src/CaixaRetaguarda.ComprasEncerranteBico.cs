/*
 * Applies one replicated back-office record per call to the shared NHibernate Sessao: each
 * processar method receives the source row, the record's key as text and whether to insert, edit
 * or delete. Most methods follow one pattern: load the local entity by key, delete it on Excluir
 * if it exists, otherwise reuse or create the entity, copy the row's columns onto it, save or
 * update it, and flush at once so each record is written before the next call. The start-of-day
 * stock and first-fiscal-document methods never replace a stored value with a later one from the
 * same day. The pump-meter method adds rules for lines created locally, for the open cashier and
 * for chaining each reading to the turns before and after it.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.Criterion;
using System;
using System.Data;
using System.Linq;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class CaixaRetaguarda
    {
        #region PAF-ECF

        /// <summary>
        /// Mirrors one purchase item. The lookup uses the id text, but the saved Id is taken from
        /// ITEM_COMPRA_ID, so both must carry the same key for an edit to hit the existing row.
        /// Null numeric columns become 0, and zero or missing product and fuel keys clear those
        /// references.
        /// </summary>
        private void processarItemCompra(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            var criterio = this.Sessao.CreateCriteria<Data.ItemCompra>();
            criterio.Add(Restrictions.IdEq(Util.ToInt32(id)));
            var itemBD = criterio.UniqueResult<Data.ItemCompra>();
            var existeNoBD = itemBD != null;

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!existeNoBD)
                    return;

                this.Sessao.Delete(itemBD);
            }
            else //EDITAR OR INSERIR
            {
                // An Excluir with no matching row returns before the flush; any other operation
                // with no match becomes an insert.
                itemBD = itemBD ?? new Data.ItemCompra();

                itemBD.Id = Replicador.Field<int>(dadosPF, "ITEM_COMPRA_ID");
                // The purchase is referenced by a new object that carries only its Id, so no
                // purchase is loaded here.
                itemBD.Compra = new Data.Compra { Id = Replicador.Field<int>(dadosPF, "COMPRA_ID") };
                var produtoId = Replicador.Field<int?>(dadosPF, "PRODUTO_ID") ?? 0;
                if (produtoId > 0)
                    itemBD.Produto = new Data.Produto { Id = produtoId };
                else
                    itemBD.Produto = null;
                int combustivelId = 0;
                // COMBUSTIVEL_ID may arrive boxed as a short or as an int, and a boxed short
                // cannot be unboxed as int, so the boxed type is checked first and read with the
                // matching type. A null value leaves combustivelId at 0, which clears the fuel
                // reference below.
                var compustivelIdAux = Replicador.Field<object>(dadosPF, "COMBUSTIVEL_ID");
                if (compustivelIdAux != null)
                {
                    if (compustivelIdAux is System.Int16)
                        combustivelId = Replicador.Field<short?>(dadosPF, "COMBUSTIVEL_ID") ?? 0;
                    else
                        combustivelId = Replicador.Field<int?>(dadosPF, "COMBUSTIVEL_ID") ?? 0;
                }
                if (combustivelId > 0)
                    itemBD.Combustivel = new Data.Combustivel { Id = combustivelId };
                else
                    itemBD.Combustivel = null;
                // Source values are decimals and are stored as doubles; a null column becomes 0
                // rather than leaving the old value.
                itemBD.PrecoRetencao = (double)(Replicador.Field<decimal?>(dadosPF, "PRC_RETENCAO") ?? 0m);
                itemBD.PrecoUnitario = (double)(Replicador.Field<decimal?>(dadosPF, "PRC_UNITARIO") ?? 0);
                itemBD.Quantidade = (double)(Replicador.Field<decimal?>(dadosPF, "QTDE") ?? 0m);
                itemBD.QuantidadeTotalUnidades = (double)(Replicador.Field<decimal?>(dadosPF, "QTDE_CAIXA") ?? 0);
                itemBD.ValorICMS = (double)(Replicador.Field<decimal?>(dadosPF, "VAL_ICMS") ?? 0m);
                itemBD.ValorICMSSubstituicaoTributaria = (double)(Replicador.Field<decimal?>(dadosPF, "VAL_ICMS_ST") ?? 0);
                itemBD.ValorTotal = (double)(Replicador.Field<decimal?>(dadosPF, "VAL_TOTAL") ?? 0m);
                itemBD.ValorICMSSubstituto = (double)(Replicador.Field<decimal?>(dadosPF, "VAL_ICMS_SUBSTITUTO") ?? 0m);

                // existeNoBD was taken before the entity was reused, so it picks Save for a new
                // row and Update for one loaded by the lookup.
                if (!existeNoBD)
                    this.Sessao.Save(itemBD);
                else
                    this.Sessao.Update(itemBD);
            }

            // Flushing after every record makes each replicated change reach the database before
            // the next record is processed.
            this.Sessao.Flush();
        }

        /// <summary>
        /// Mirrors a purchase header with its movement date and turn; a deleted purchase is removed
        /// only if it exists locally.
        /// </summary>
        private void processarCompra(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            var criterio = this.Sessao.CreateCriteria<Data.Compra>();
            criterio.Add(Restrictions.IdEq(Util.ToInt32(id)));
            var compraBD = criterio.UniqueResult<Data.Compra>();
            var existeNoBD = compraBD != null;

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!existeNoBD)
                    return;

                this.Sessao.Delete(compraBD);
            }
            else //EDITAR OR INSERIR
            {
                compraBD = compraBD ?? new Data.Compra();

                compraBD.Id = Replicador.Field<int>(dadosPF, "COMPRA_ID");
                // A null movement date is stored as DateTime.MinValue rather than left null.
                compraBD.DataMovimento = Replicador.Field<DateTime?>(dadosPF, "DAT_MOVIMENTO") ?? DateTime.MinValue;
                compraBD.TurnoMovimento = Replicador.Field<short?>(dadosPF, "TURNO_ID") ?? 0;
				// A turn below 1 is stored as 1, so a null TURNO_ID (read as 0) or a negative turn
				// becomes turn 1.
				if (compraBD.TurnoMovimento < 1)
					compraBD.TurnoMovimento = 1;
				if (!existeNoBD)
                    this.Sessao.Save(compraBD);
                else
                    this.Sessao.Update(compraBD);
            }

            this.Sessao.Flush();
        }

        /// <summary>
        /// Keeps the first fiscal document of the day and the fiscal device data in the single
        /// InformacoesSistema entry with Id 2, packed into one text value. Deletes and calls
        /// without a row are ignored, so the entry is only ever created or replaced.
        /// </summary>
        private void processarPrimeiroDocumentoECFDia(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            if (tipo == TiposOperacaoReplicacao.Excluir || dadosPF == null)
                return;

            var criterio = this.Sessao.CreateCriteria<Data.InformacoesSistema>();
            criterio.Add(Restrictions.IdEq(2));
            var infoBD = criterio.UniqueResult<Data.InformacoesSistema>();
            var existeNoBD = infoBD != null;

            //2021-08-03, verifica se data/hora recebida > data/hora atual na base da retaguarda
            var numeroSerieECF = Replicador.Field<string>(dadosPF, "NUMERO_SERIE_ECF");
            var mfAdicional = Replicador.Field<string>(dadosPF, "MF_ADICIONAL");
            var tipoECF = Replicador.Field<string>(dadosPF, "TIPO_ECF");
            var marcaECF = Replicador.Field<string>(dadosPF, "MARCA_ECF");
            var modeloECF = Replicador.Field<string>(dadosPF, "MODELO_ECF");
            var dhPrimeiroDocECF = Replicador.Field<DateTime?>(dadosPF, "DH_EMISSAO_PRIMEIRO_DOC_DIA") ?? DateTime.MinValue;
            // The first '|'-separated field of the stored value is parsed as the stored
            // first-document time; if it does not parse, TryParseExact yields DateTime.MinValue
            // and the incoming data always overwrites.
            if (existeNoBD)
            {
                var dadosPrimeiroDocBD = infoBD.Valor.Split('|');
                DateTime.TryParseExact(dadosPrimeiroDocBD[0], "dd/MM/yyyy HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out DateTime dhPrimeiroDocECF_BD);
                // Skips when the stored day is later than the incoming day, or the same day at an
                // equal or earlier time. With a stored time of 08:00 on day D: incoming D 07:30
                // replaces it, D 09:00 is ignored, D+1 06:00 replaces it and D-1 anything is
                // ignored.
                if (dhPrimeiroDocECF_BD > DateTime.MinValue && (dhPrimeiroDocECF_BD.Date > dhPrimeiroDocECF.Date || (dhPrimeiroDocECF_BD.Date == dhPrimeiroDocECF.Date && dhPrimeiroDocECF_BD <= dhPrimeiroDocECF)))
                    return;
            }

            infoBD = infoBD ?? new Data.InformacoesSistema();
            infoBD.Id = 2;
            // The stored text is built by MontarStringControleDadosReferenciaEstoqueInicialDia;
            // its first field is what the comparison above reads back.
            infoBD.Valor = RenlaZa.Business.EstoqueInicioDia.MontarStringControleDadosReferenciaEstoqueInicialDia(dhPrimeiroDocECF, numeroSerieECF, mfAdicional, tipoECF, marcaECF, modeloECF);

            if (!existeNoBD)
                this.Sessao.Save(infoBD);
            else
                this.Sessao.Update(infoBD);

            this.Sessao.Flush();
        }

        /// <summary>
        /// Mirrors start-of-day stock for either a product or a fuel, chosen from the '|'-separated
        /// id: the second field is the product key and the third the fuel key, so the id needs at
        /// least three fields. A positive product key wins; if neither key is positive nothing is
        /// written and only the flush runs.
        /// </summary>
        private void processarEstoqueInicialDia(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            var dadosIDs = id.Split('|');
            if (Util.ToInt32(dadosIDs[1]) > 0) //GRAVAR DADOS DO PRODUTO
            {
                var produtoId = Util.ToInt32(dadosIDs[1]);
                // Lookup is by product rather than by the record's own key, taking at most one
                // row, so each product keeps one start-of-day line.
                var criterio = this.Sessao.CreateCriteria<Data.EstoqueProdutoInicioDia>();
                criterio.Add(Restrictions.Eq("Produto.Id", produtoId));
                criterio.SetMaxResults(1);
                var itemBD = criterio.UniqueResult<Data.EstoqueProdutoInicioDia>();
                var existeNoBD = itemBD != null;

                if (tipo == TiposOperacaoReplicacao.Excluir)
                {
                    if (!existeNoBD)
                        return;

                    // Writes here go through DAO.ExecutarComandoComTratamentoHashCodesPAFECF
                    // instead of the session's Delete, Save and Update used elsewhere in this
                    // file.
                    RenlaZa.Business.DAO.ExecutarComandoComTratamentoHashCodesPAFECF(this.Sessao, new ComandoBD(itemBD, TipoComandoBD.Excluir));
                }
                else //EDITAR OR INSERIR
                {
                    var dhEstoqueRetaguarda = Replicador.Field<DateTime?>(dadosPF, "DH_PRIMEIRO_DOC_ECF") ?? DateTime.MinValue;
                    // Same guard as the first-document entry: an existing line is kept when its
                    // first-document day is later, or the same day with an equal or earlier time,
                    // so within a day the earliest reference time wins. A null DH_PRIMEIRO_DOC_ECF
                    // becomes MinValue and never replaces an existing line.
                    if (existeNoBD && (itemBD.DataHoraPrimeiroDocumentoECFEstabelecimento.Date > dhEstoqueRetaguarda.Date || (itemBD.DataHoraPrimeiroDocumentoECFEstabelecimento.Date == dhEstoqueRetaguarda.Date && itemBD.DataHoraPrimeiroDocumentoECFEstabelecimento <= dhEstoqueRetaguarda)))
                        return;

                    itemBD = itemBD ?? new Data.EstoqueProdutoInicioDia();
                    itemBD.Produto = new Data.Produto { Id = produtoId };
                    itemBD.Quantidade = Replicador.Field<double?>(dadosPF, "QUANTIDADE") ?? 0;
                    itemBD.DataHoraPrimeiroDocumentoECFEstabelecimento = dhEstoqueRetaguarda;
                    // Every line written from replication has ReplicarParaPFWin set to false.
                    itemBD.ReplicarParaPFWin = false;

                    if (!existeNoBD)
                        RenlaZa.Business.DAO.ExecutarComandoComTratamentoHashCodesPAFECF(this.Sessao, new ComandoBD(itemBD, TipoComandoBD.Salvar));
                    else
                        RenlaZa.Business.DAO.ExecutarComandoComTratamentoHashCodesPAFECF(this.Sessao, new ComandoBD(itemBD, TipoComandoBD.Atualizar));
                }
            }
            else if (Util.ToInt32(dadosIDs[2]) > 0) //GRAVAR DADOS DO COMBUSTIVEL
            {
                // Fuel branch, reached only when the product key is zero or less; it follows the
                // product branch step for step, with the lookup keyed by fuel.
                var combustivelId = Util.ToInt32(dadosIDs[2]);
                var criterio = this.Sessao.CreateCriteria<Data.EstoqueCombustivelInicioDia>();
                criterio.Add(Restrictions.Eq("Combustivel.Id", combustivelId));
                criterio.SetMaxResults(1);
                var itemBD = criterio.UniqueResult<Data.EstoqueCombustivelInicioDia>();
                var existeNoBD = itemBD != null;

                if (tipo == TiposOperacaoReplicacao.Excluir)
                {
                    if (!existeNoBD)
                        return;

                    RenlaZa.Business.DAO.ExecutarComandoComTratamentoHashCodesPAFECF(this.Sessao, new ComandoBD(itemBD, TipoComandoBD.Excluir));
                }
                else //EDITAR OR INSERIR
                {
                    var dhEstoqueRetaguarda = Replicador.Field<DateTime?>(dadosPF, "DH_PRIMEIRO_DOC_ECF") ?? DateTime.MinValue;
                    // Same rule as the product branch: a same-day reference time that is equal or
                    // later does not replace the stored line.
                    if (existeNoBD && (itemBD.DataHoraPrimeiroDocumentoECFEstabelecimento.Date > dhEstoqueRetaguarda.Date || (itemBD.DataHoraPrimeiroDocumentoECFEstabelecimento.Date == dhEstoqueRetaguarda.Date && itemBD.DataHoraPrimeiroDocumentoECFEstabelecimento <= dhEstoqueRetaguarda)))
                        return;

                    itemBD = itemBD ?? new Data.EstoqueCombustivelInicioDia();
                    itemBD.Combustivel = new Data.Combustivel { Id = combustivelId };
                    itemBD.Quantidade = Replicador.Field<double?>(dadosPF, "QUANTIDADE") ?? 0;
                    itemBD.DataHoraPrimeiroDocumentoECFEstabelecimento = dhEstoqueRetaguarda;
                    itemBD.ReplicarParaPFWin = false;

                    if (!existeNoBD)
                        RenlaZa.Business.DAO.ExecutarComandoComTratamentoHashCodesPAFECF(this.Sessao, new ComandoBD(itemBD, TipoComandoBD.Salvar));
                    else
                        RenlaZa.Business.DAO.ExecutarComandoComTratamentoHashCodesPAFECF(this.Sessao, new ComandoBD(itemBD, TipoComandoBD.Atualizar));
                }
            }

            this.Sessao.Flush();
        }

        /// <summary>
        /// Mirrors a card machine. The lookup passes the id text unconverted, while the saved Id
        /// comes from MAQUINA_CARTAO_ID.
        /// </summary>
        private void processarMaquinaCartao(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            var criterio = this.Sessao.CreateCriteria<Data.MaquinaCartao>();
            criterio.Add(Restrictions.IdEq(id));
            var maquinaCartaoBD = criterio.UniqueResult<Data.MaquinaCartao>();
            var existeNoBD = maquinaCartaoBD != null;

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!existeNoBD)
                    return;

                this.Sessao.Delete(maquinaCartaoBD);
            }
            else //EDITAR OR INSERIR
            {
                maquinaCartaoBD = maquinaCartaoBD ?? new Data.MaquinaCartao();

                maquinaCartaoBD.Id = Replicador.Field<int>(dadosPF, "MAQUINA_CARTAO_ID");
                maquinaCartaoBD.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");
                // PDV_ID, GERENCIADOR_TEF_ID and SN_ATIVO are read as non-nullable types, unlike
                // the nullable reads used for optional columns.
                maquinaCartaoBD.PDV = Replicador.Field<int>(dadosPF, "PDV_ID");
                maquinaCartaoBD.GerenciadorTEFId = Replicador.Field<int>(dadosPF, "GERENCIADOR_TEF_ID");
                maquinaCartaoBD.NumeroTerminal = Replicador.Field<string>(dadosPF, "NUMERO_TERMINAL");
                // Only an SN_ATIVO of exactly 1 counts as active; any other value stores the
                // machine as inactive.
                maquinaCartaoBD.Ativo = Replicador.Field<short>(dadosPF, "SN_ATIVO") == 1;
                maquinaCartaoBD.SerialPOS = Replicador.Field<string>(dadosPF, "NUMERO_SERIE");
                maquinaCartaoBD.CodigoEstabelecimento = Replicador.Field<string>(dadosPF, "CODIGO_ESTABELECIMENTO");
                // The card network reference is set only for a positive key; a zero or null key
                // leaves whatever reference the entity already had.
                var idRedeAdministradora = Replicador.Field<int?>(dadosPF, "REDE_ADMINISTRADORA_CARTAO_ID") ?? 0;
                if (idRedeAdministradora > 0)
                    maquinaCartaoBD.RedeAdministradoraCartao = new Data.RedeAdministradoraCartao { Id = idRedeAdministradora };

                if (!existeNoBD)
                    this.Sessao.Save(maquinaCartaoBD);
                else
                    this.Sessao.Update(maquinaCartaoBD);
            }

            this.Sessao.Flush();
        }

        /// <summary>
        /// Mirrors a pump meter reading per nozzle, date and turn. Locally created lines only get
        /// their link to the source row, unchanged readings are skipped, new lines record whether
        /// the matching cashier is open, a missing previous-turn closing reading is filled in, and
        /// the next turn's line is updated to point at this one's closing reading.
        /// </summary>
        private void processarEncerranteBico(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            NHibernate.ICriteria criterio; //Sub. PagerBack #23854, muda forma de recuperar dados do PF 
            // With a source row the line is found by date, turn and nozzle; without one, as in
            // deletes that carry only the key, it is found by PFWinId. UniqueResult throws if more
            // than one line matches.
            if (dadosPF != null)
            {
                criterio = this.Sessao.CreateCriteria<Data.MovimentoCombustivelPorBico>()
                .Add(Restrictions.Eq("DataMovimento", Replicador.Field<DateTime>(dadosPF, "DAT_MOVIMENTO")))
                .Add(Restrictions.Eq("TurnoMovimento", Replicador.Field<short>(dadosPF, "TURNO_ID")))
                .Add(Restrictions.Eq("Bico.Id", (int)Replicador.Field<short>(dadosPF, "BICO_ID")));
            }
            else
            {
                criterio = this.Sessao.CreateCriteria<Data.MovimentoCombustivelPorBico>()
                .Add(Restrictions.Eq("PFWinId", Util.ToInt32(id)));
            }

            var movBico = criterio.UniqueResult<Data.MovimentoCombustivelPorBico>();
            var existeNoBD = movBico != null;

            //Sub. PagerBack #23854, se a linha em MOVIMENTO_COMBUST_BICO que está sendo replicada foi gerada por tipo de criação Rebicar Inicial ou Encerrar Turno 
            //(sem replicação entre PFWin e RenlaZa), atualiza somente informação de MOVIMENTO_ENCERRANTES.MOVIMENTO_ENC_COMBUSTIVEL_ID  e sai
            if (existeNoBD && (movBico.TipoCriacaoLinha == TiposCriacaoLinhaMovimentoBico.RebicarInicial || movBico.TipoCriacaoLinha == TiposCriacaoLinhaMovimentoBico.EncerramentoTurno))
            {
                // Lines created by RebicarInicial or EncerramentoTurno are never deleted or
                // overwritten here: the only change is filling PFWinId once, and nothing is done
                // if it is already set or there is no source row.
                if (movBico.PFWinId > 0 || dadosPF == null)
                    return;
                movBico.PFWinId = Replicador.Field<int>(dadosPF, "MOVIMENTO_ENC_ID");
                this.Sessao.SaveOrUpdate(movBico);
                this.Sessao.Flush();
                return;
            }

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!existeNoBD)
                    return;

                this.Sessao.Delete(movBico);
            }
            else //EDITAR OR INSERIR
            {
                // Null readings become 0. The maintenance variation is previous minus new meter,
                // rounded to three decimals, only when either is positive: 1500.25 and 1000 give
                // 500.25, while both null give 0.
                var encFechamento = (double)(Replicador.Field<decimal?>(dadosPF, "ENC_FECHAMENTO_LTS") ?? 0m);
                var totalAfericoes = (double)(Replicador.Field<decimal?>(dadosPF, "QTD_AFERICAO") ?? 0m);
                var qtdVariacaoPorManutencao = 0D;
                var encAnterior = (double)(Replicador.Field<decimal?>(dadosPF, "ENC_ANTERIOR_LTS") ?? 0m);
                var encNovo = (double)(Replicador.Field<decimal?>(dadosPF, "ENC_NOVO_LTS") ?? 0m);
                if (encAnterior > 0 || encNovo > 0)
                    qtdVariacaoPorManutencao = Math.Round(encAnterior - encNovo, 3);

                //Regras para salvar informações de encerrante (MOVIMENTO_COMBUST_BICO)
                //Sempre inserir quando a linha de MOVIMENTO_COMBUST_BICO não existe
                //Quando já existe, depende dos dados atuais na linha existente
                //Não gravar se os dados forem iguais
                //Atualizar apenas informação referente a replicação de MOVIMENTO_ENC de/para o PF caso de ECF com PDVs por caixa (Id <= 0 e Fechamento de Caixa está rodando)
                //Atualizar informação referente a replicação e se houve alteração nos encerrantes e regras da linha
                if (existeNoBD
                    && movBico.EncerranteFinal == encFechamento
                    && movBico.TotalAfericoes == totalAfericoes
                    && movBico.QuantidadeVariacaoPorManutencao == qtdVariacaoPorManutencao
                    && movBico.EncerranteFinalTurnoAnterior > 0)
                {
                    // An unchanged line only has its missing PFWinId filled; nothing is saved when
                    // it is already linked.
                    if (movBico.PFWinId > 0)
                        return;
                    movBico.PFWinId = Replicador.Field<int>(dadosPF, "MOVIMENTO_ENC_ID");
                    this.Sessao.SaveOrUpdate(movBico);
                }
                else
                {
                    // A new entity is marked as created by replication; rows loaded from the
                    // lookup keep their original creation type.
                    if (movBico == null || movBico.Id <= 0)
                    {
                        movBico = new Data.MovimentoCombustivelPorBico();
                        movBico.TipoCriacaoLinha = TiposCriacaoLinhaMovimentoBico.Replicacao;
                    }
                    movBico.PFWinId = Replicador.Field<int>(dadosPF, "MOVIMENTO_ENC_ID");
                    movBico.Bico = new Data.Bico { Id = Replicador.Field<short>(dadosPF, "BICO_ID") };
                    movBico.DataMovimento = Replicador.Field<DateTime>(dadosPF, "DAT_MOVIMENTO");
                    movBico.TurnoMovimento = Replicador.Field<short>(dadosPF, "TURNO_ID");
                    movBico.EncerranteFinal = encFechamento;
                    movBico.TotalAfericoes = totalAfericoes;
                    movBico.QuantidadeVariacaoPorManutencao = qtdVariacaoPorManutencao;
                    // Extra steps for a new line only: load the full nozzle to read its coverage,
                    // then check the cashier responsible for closing meter readings.
                    if (!existeNoBD)
                    {
                        // The current system coverage is saved so it can be restored after the
                        // cashier lookup.
                        var COBERTURA_ANTERIOR = RenlaZa.Business.Sistema.Cobertura;

                        //Sub. PagerBack #23854, inclui coberturas para pegar os próprios registros e não aplicar as coberturas anteriores
                        movBico.Bico = this.Sessao.QueryOver<Data.Bico>().Where(b=> b.Id == movBico.Bico.Id).SingleOrDefault();

                        // The nozzle's own coverage is registered while the cashier is looked up,
                        // so the lookup runs under that coverage; the previous one is put back
                        // right after, before anything else reads it.
                        RenlaZa.Business.Sistema.RegistrarCobertura(movBico.Bico.Cobertura);
                        var caixaAberto = RenlaZa.Business.PDV.RecuperarUltimoCaixaPDVResponsavelFechamentoEncerrantes(true, true);

                        RenlaZa.Business.Sistema.RegistrarCobertura(COBERTURA_ANTERIOR);

                        //verificar se o caixa está aberto para identificar quando uma linha em MOVIMENTO_COMBUST_BICO com dados de data e turno foi criada pela replicação
                        movBico.CaixaAberto = caixaAberto != null && caixaAberto.Id > 0 && caixaAberto.Status == TiposStatusCaixa.Aberto &&
                            caixaAberto.DataMovimento == movBico.DataMovimento && caixaAberto.Turno == movBico.TurnoMovimento;

                        Util.GerarLog(TiposLog.EncerranteBico,
                            $"Incluindo linha na MOV_COMBUST_BICO para bico {movBico.Bico.Id}, data {movBico.DataMovimento:dd/MM/yyyy} e turno {movBico.TurnoMovimento}: Caixa Aberto: {(movBico.CaixaAberto ? "SIM": "NÃO")}{(caixaAberto != null ? " (CAIXA_ID=" + caixaAberto.Id + ")" : string.Empty)}"
                            );
                    }
                    // A closing reading for the previous turn that is zero or less is first filled
                    // by PreencherMovimentoBico_DadosTurnoAnterior, which receives the line by ref
                    // and is given Sistema.Sessao rather than this.Sessao.
                    if (movBico.EncerranteFinalTurnoAnterior <= 0)
                    {
                        bool foiNoDatalogicDC;
                        RenlaZa.Business.EstoqueTanqueCombustivel.PreencherMovimentoBico_DadosTurnoAnterior(ref movBico, RenlaZa.Business.Sistema.Sessao, out foiNoDatalogicDC);
                        Util.GerarLog(TiposLog.EncerranteBico,
                            $"Gravando encerrante do bico {movBico.Bico.Id}, data {movBico.DataMovimento:dd/MM/yyyy}, turno {movBico.TurnoMovimento}, encerrante atual {movBico.EncerranteFinal}, preencheu encerrante final do turno anterior com: {movBico.EncerranteFinalTurnoAnterior}"
                            );
                        //2021-10-14, se o encerrante_final_turno_anterior veio zerado, verifica se o turno anterior poderia ser de um outro dia (e não haver o registro em MOVIMENTO_COMBUST_BICO deste dia no PFWin, mesmo tendo o RenlaZa no mesmo dia)
                        if (movBico.EncerranteFinalTurnoAnterior <= 0 || !foiNoDatalogicDC)
                        {
                            // Takes the newest earlier closing reading of the same nozzle no more
                            // than two days back. For day D turn 2 the candidates are D turn 1 and
                            // any turn on D-1 or D-2, newest date and turn first.
                            var sql = $@"
                                    SELECT FIRST 1 ENC_FECHAMENTO_LTS
                                    FROM MOVIMENTO_ENC
                                    WHERE EMPRESA_ID = {Replicador.RegistroConexaoAtual.IdEmpresa} AND
                                    BICO_ID = {movBico.Bico.Id} AND
                                    (DAT_MOVIMENTO < '{movBico.DataMovimento:yyyy-MM-dd}' OR (DAT_MOVIMENTO = '{movBico.DataMovimento:yyyy-MM-dd}' AND TURNO_ID < {movBico.TurnoMovimento})) AND
                                    DAT_MOVIMENTO >= '{movBico.DataMovimento.AddDays(-2):yyyy-MM-dd}'
                                    ORDER BY DAT_MOVIMENTO DESC, TURNO_ID DESC";
                            var encFinalTurnoAnterior = Replicador.ComunicacaoRetaguarda.ObterDados(sql);
                            if (Util.VerificarExistenciaConteudoDataSet(encFinalTurnoAnterior))
                            {
                                var encFechamentoBase = (double)(Replicador.Field<decimal?>(encFinalTurnoAnterior.Tables[0].Rows[0], "ENC_FECHAMENTO_LTS") ?? 0m);
                                // Only a positive closing reading replaces the current value; zero
                                // or null leaves it as it was.
                                if (encFechamentoBase > 0)
                                    movBico.EncerranteFinalTurnoAnterior = encFechamentoBase;
                                Util.GerarLog(TiposLog.EncerranteBico,
                                    $"Consultou encerrante final do turno anterior no PFWin e encontrou: {movBico.EncerranteFinalTurnoAnterior}"
                                    );
                            }
                            else
                            {
                                Util.GerarLog(TiposLog.EncerranteBico,
                                    $"Consultou encerrante final do turno anterior no PFWin e NÃO encontrou"
                                    );
                            }
                        }
                    }
                    // The line is saved before the following turn is looked up, and that turn's
                    // line then takes this closing reading as its previous-turn reading, so the
                    // two stay consistent when a reading is corrected.
                    movBico.DataHoraUltimaAtualizacao = DateTime.Now;
                    this.Sessao.SaveOrUpdate(movBico);
                    var encerranteImediatamentePosterior = RenlaZa.Business.EstoqueTanqueCombustivel.RecuperarMovimentoBicoTurnoImediatamentePosterior(movBico, this.Sessao);
                    if (encerranteImediatamentePosterior != null && encerranteImediatamentePosterior.Id > 0)
                    {
                        encerranteImediatamentePosterior.EncerranteFinalTurnoAnterior = movBico.EncerranteFinal;
                        encerranteImediatamentePosterior.DataHoraUltimaAtualizacao = DateTime.Now;
                        this.Sessao.SaveOrUpdate(encerranteImediatamentePosterior);
                    }
                }
            }

            // Deletes, edits and the following-turn update are all sent to the database here;
            // early returns skip this flush.
            this.Sessao.Flush();
        }

        /// <summary>
        /// Mirrors a service list entry. SaveOrUpdate lets NHibernate choose between insert and
        /// update, so existeNoBD is used only for the delete check.
        /// </summary>
        private void processarListaServicos(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            var criterio = this.Sessao.CreateCriteria<Data.ListaServicos>().Add(Restrictions.IdEq(Util.ToInt32(id)));
            var listaServicosBD = criterio.UniqueResult<Data.ListaServicos>();
            var existeNoBD = listaServicosBD != null;

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!existeNoBD)
                    return;

                this.Sessao.Delete(listaServicosBD);
            }
            else //EDITAR OR INSERIR
            {
                listaServicosBD = listaServicosBD ?? new Data.ListaServicos();

                listaServicosBD.Id = Replicador.Field<int>(dadosPF, "LISTA_SERVICOS_ID");
                listaServicosBD.Codigo = Replicador.Field<string>(dadosPF, "CODIGO");
                listaServicosBD.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");

                this.Sessao.SaveOrUpdate(listaServicosBD);
            }

            this.Sessao.Flush();
        }

        /// <summary>
        /// Mirrors a cheque print layout: row and column positions and widths for each printed
        /// field, plus an optional bank.
        /// </summary>
        private void processarChequeModeloImpressao(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            var criterio = this.Sessao.CreateCriteria<Data.LayoutImpressaoCheque>().Add(Restrictions.IdEq(Util.ToInt32(id)));
            var layoutChequeBD = criterio.UniqueResult<Data.LayoutImpressaoCheque>();
            var existeNoBD = layoutChequeBD != null;

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!existeNoBD)
                    return;

                this.Sessao.Delete(layoutChequeBD);
            }
            else //EDITAR OR INSERIR
            {
                layoutChequeBD = layoutChequeBD ?? new Data.LayoutImpressaoCheque();

                layoutChequeBD.Id = Replicador.Field<int>(dadosPF, "CHEQUE_MODELO_IMPRESSAO_ID");
                layoutChequeBD.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");
                var formContinuoTexto = Replicador.Field<string>(dadosPF, "SN_FORMULARIO_CONTINUO");
                // Continuous form is true only when the text, trimmed and upper-cased, is "S";
                // null or any other text stores false.
                layoutChequeBD.FormularioContinuo = formContinuoTexto != null && formContinuoTexto.ToUpper().Trim() == "S";
                layoutChequeBD.NumeroLinhas = Replicador.Field<short>(dadosPF, "NUM_LINHAS");
                layoutChequeBD.ValorY = Replicador.Field<short>(dadosPF, "VALOR_Y");
                layoutChequeBD.ValorX = Replicador.Field<short>(dadosPF, "VALOR_X");
                layoutChequeBD.Extenso1Y = Replicador.Field<short>(dadosPF, "EXTENSO1_Y");
                layoutChequeBD.Extenso1X = Replicador.Field<short>(dadosPF, "EXTENSO1_X");
                layoutChequeBD.Extenso1Tamanho = Replicador.Field<short>(dadosPF, "EXTENSO1_W");
                layoutChequeBD.Extenso2Y = Replicador.Field<short>(dadosPF, "EXTENSO2_Y");
                layoutChequeBD.Extenso2X = Replicador.Field<short>(dadosPF, "EXTENSO2_X");
                layoutChequeBD.Extenso2Tamanho = Replicador.Field<short>(dadosPF, "EXTENSO2_W");
                layoutChequeBD.NominalY = Replicador.Field<short>(dadosPF, "NOMINAL_Y");
                layoutChequeBD.NominalX = Replicador.Field<short>(dadosPF, "NOMINAL_X");
                layoutChequeBD.CidadeY = Replicador.Field<short>(dadosPF, "CIDADE_Y");
                layoutChequeBD.CidadeX = Replicador.Field<short>(dadosPF, "CIDADE_X");
                layoutChequeBD.DiaY = Replicador.Field<short>(dadosPF, "DIA_Y");
                layoutChequeBD.DiaX = Replicador.Field<short>(dadosPF, "DIA_X");
                layoutChequeBD.MesY = Replicador.Field<short>(dadosPF, "MES_Y");
                layoutChequeBD.MesX = Replicador.Field<short>(dadosPF, "MES_X");
                layoutChequeBD.AnoY = Replicador.Field<short>(dadosPF, "ANO_Y");
                layoutChequeBD.AnoX = Replicador.Field<short>(dadosPF, "ANO_X");
                layoutChequeBD.ObservacaoY = Replicador.Field<short>(dadosPF, "OBSERVACAO_Y");
                layoutChequeBD.ObservacaoX = Replicador.Field<short>(dadosPF, "OBSERVACAO_X");
                layoutChequeBD.DataInclusao = Replicador.Field<DateTime?>(dadosPF, "DAT_INCLUSAO") ?? DateTime.MinValue;
                int idBanco = 0;
                // BANCO_ID may arrive as a boxed int or short; any other type, or null, leaves
                // idBanco at 0, which clears the bank reference.
                var idBancoAux = Replicador.Field<object>(dadosPF, "BANCO_ID");
                if (idBancoAux != null)
                {
                    if (idBancoAux is Nullable<int>)
                        idBanco = (idBancoAux as int?) ?? 0;
                    else if (idBancoAux is Nullable<System.Int16>)
                        idBanco = (idBancoAux as System.Int16?) ?? 0;
                }
                if (idBanco > 0)
                    layoutChequeBD.Banco = new Data.Banco { Id = idBanco };
                else
                    layoutChequeBD.Banco = null;

                this.Sessao.SaveOrUpdate(layoutChequeBD);
            }

            this.Sessao.Flush();
        }

        /// <summary>
        /// Mirrors a kitchen print queue with its type and active flag.
        /// </summary>
        private void processarFilaProducao(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            var criterio = this.Sessao.CreateCriteria<Data.FilaImpressao>().Add(Restrictions.IdEq(Util.ToInt32(id)));
            var filaProducaoBD = criterio.UniqueResult<Data.FilaImpressao>();
            var existeNaoBD = filaProducaoBD != null;

            if (tipo == TiposOperacaoReplicacao.Excluir)
            {
                if (!existeNaoBD)
                    return;

                this.Sessao.Delete(filaProducaoBD);
            }
            else //EDITAR OR INSERIR
            {
                filaProducaoBD = filaProducaoBD ?? new Data.FilaImpressao();

                filaProducaoBD.Id = Replicador.Field<int>(dadosPF, "FILA_PRODUCAO_ID");
                filaProducaoBD.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");
                var tipoFilaAux = Replicador.Field<object>(dadosPF, "TIPO_FILA_PRODUCAO_ID");
                // A null queue type defaults to Cupom; otherwise the short or int value is cast to
                // TiposFilaImpressao unchecked, so an unknown number is stored as is.
                if (tipoFilaAux == null)
                    filaProducaoBD.TipoFila = TiposFilaImpressao.Cupom;
                else
                {
                    var tipoFila = 0;
                    if (tipoFilaAux is Nullable<System.Int16>)
                        tipoFila = (tipoFilaAux as System.Int16?) ?? 0;
                    else
                        tipoFila = (tipoFilaAux as int?) ?? 0;
                    filaProducaoBD.TipoFila = (TiposFilaImpressao)tipoFila;
                }
                // Only an explicit 0 deactivates the queue; a null SN_ATIVO counts as active.
                var ativa = Replicador.Field<Int16?>(dadosPF, "SN_ATIVO");
                if (ativa.HasValue && ativa.Value == 0)
                    filaProducaoBD.Ativa = false;
                else
                    filaProducaoBD.Ativa = true;

                this.Sessao.SaveOrUpdate(filaProducaoBD);
            }

            this.Sessao.Flush();
        }

        #endregion
    }
}
