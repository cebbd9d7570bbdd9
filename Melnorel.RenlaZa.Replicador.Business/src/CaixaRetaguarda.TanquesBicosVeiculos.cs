/*
 * Applies one replicated head-office row at a time to the local database through the shared
 * NHibernate session Sessao. Each handler gets the row, its key string and the operation type,
 * then follows one pattern: look the record up by key, skip a Delete when nothing is found,
 * otherwise reuse or create the entity, copy the columns, Save or Update, and Flush. Related
 * entities are attached as key-only stubs, except a person value's logical parameter, which is
 * loaded and fetched from head office when missing. Person limit values queue the person in
 * Replicador's shared recalculation list after the flush.
 */
using FirebirdSql.Data.FirebirdClient;
using Iesi.Collections.Generic;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Loader.Criteria;
using System;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Web;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class CaixaRetaguarda
    {
        /// <summary>
        /// Handles agreement-member rows; unlike most handlers here, writes go through
        /// DAO.ExecutarComandoComTratamentoHashCodesPAFECF with a ComandoBD instead of calling
        /// Sessao.Save, Update or Delete directly.
        /// </summary>
        private void processarConveniado(DataRow dadosPF, string @id, TiposOperacaoReplicacao tipo)
        {
            ICriteria c = Sessao.CreateCriteria(typeof(Conveniado));
            c.Add(Restrictions.IdEq(@id));
            // UniqueResult returns null when no row has this key; that result decides both whether
            // a Delete does anything and whether an upsert becomes a Save or an Update.
            Conveniado objAlterar = c.UniqueResult<Conveniado>();
            bool existeObjeto = (objAlterar != null);
            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                // A Delete for a key that is not stored locally is a no-op, so replaying the same
                // Delete changes nothing.
                if (existeObjeto)//Se não existir nenhum objeto pra deletar, não precisa fazer nada
                {
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(objAlterar, TipoComandoBD.Excluir));
                }
            }
            else
            {
                // Reusing the loaded entity keeps it attached to the session, so the later Update
                // changes that same instance; only a missing record gets a fresh object.
                objAlterar = objAlterar ?? new Conveniado();
                // The agreement owner is attached as a Pessoa stub holding just the id; nothing
                // here checks that this person exists locally.
                objAlterar.Conveniador = new Pessoa() { Id = Replicador.Field<int>(dadosPF, "CONVENIADOR_PESSOA_ID") };
                objAlterar.Matricula = Replicador.Field<string>(dadosPF, "MATRICULA");
                if (!existeObjeto)
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(objAlterar, TipoComandoBD.Salvar));
                else
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(objAlterar, TipoComandoBD.Atualizar));
            }
            // Flush sends the pending insert, update or delete to the database now, so a database
            // error is raised while this row is still the one being processed.
            Sessao.Flush();
        }

        /// <summary>
        /// Logical parameter definitions; processarValorParametroPessoa depends on these rows being
        /// present locally and fetches one on demand when it is not.
        /// </summary>
        private void processarParametroAtributoLogico(DataRow dadosPF, string @id, TiposOperacaoReplicacao tipo)
        {
            ICriteria c = Sessao.CreateCriteria(typeof(ParametroAtributoLogico));
            c.Add(Restrictions.IdEq(@id));
            ParametroAtributoLogico objAlterar = c.UniqueResult<ParametroAtributoLogico>();
            bool existeObjeto = (objAlterar != null);
            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (existeObjeto)//Se não existir nenhum objeto pra deletar, não precisa fazer nada
                {
                    Sessao.Delete(objAlterar);
                }
            }
            else
            {
                objAlterar = objAlterar ?? new ParametroAtributoLogico();
                // The id is copied from PRM_ATR_LOGICO_ID, so a new local record carries the
                // head-office key instead of the default of a fresh object.
                objAlterar.Id = Replicador.Field<int>(dadosPF, "PRM_ATR_LOGICO_ID");
                objAlterar.Descricao = Replicador.Field<string>(dadosPF, "NOM_PRM");
                // TIPO_ENTIDADE arrives as text and is turned into an integer by Util.ToInt32,
                // while the other numeric columns are read directly as short.
                objAlterar.TipoEntidade = Util.ToInt32(Replicador.Field<string>(dadosPF, "TIPO_ENTIDADE"));
                objAlterar.TipoClassePessoa = Replicador.Field<short>(dadosPF, "TIPO_CLASSE_PESSOA");
                objAlterar.TipoDado = Replicador.Field<string>(dadosPF, "TIPO_DADO");
                objAlterar.ValorPadrao = Replicador.Field<string>(dadosPF, "VALOR_PADRAO");
                objAlterar.Ordem = Replicador.Field<short>(dadosPF, "ORDEM");

                if (!existeObjeto)
                    Sessao.Save(objAlterar);
                else
                    Sessao.Update(objAlterar);
            }
            Sessao.Flush();
        }

        /// <summary>
        /// Person parameter values have a two-part key, so the lookup splits it and matches both
        /// associations instead of using IdEq.
        /// </summary>
        private void processarValorParametroPessoa(DataRow dadosPF, string @id, TiposOperacaoReplicacao tipo)
        {
            ICriteria c = Sessao.CreateCriteria(typeof(ValorParametroPessoa));
            // The key is "personId|parameterId"; for "1234|20" the criteria matches Pessoa 1234
            // and parameter 20. A key without a '|' makes idQuebrado[1] throw
            // IndexOutOfRangeException before any query runs.
            string[] idQuebrado = (@id).Split(new char[] { '|' });
            // Restrictions.Eq with an entity compares by its identifier, so a Pessoa stub holding
            // only the id is enough for the match.
            c.Add(Restrictions.Eq("Pessoa", new Pessoa() { Id = Util.ToInt32(idQuebrado[0]) }));
            c.Add(Restrictions.Eq("ParametroAtributoLogico", new ParametroAtributoLogico() { Id = Util.ToInt32(idQuebrado[1]) }));

            ValorParametroPessoa objAlterar = c.UniqueResult<ValorParametroPessoa>();
            bool existeObjeto = (objAlterar != null);

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                // Returning here also skips the Flush and the credit-limit check below, since
                // nothing was changed.
                if (!existeObjeto)
                    return; //Se não existir nenhum objeto pra deletar, não precisa fazer nada
                Sessao.Delete(objAlterar);
            }
            else
            {
                objAlterar = objAlterar ?? new ValorParametroPessoa();

                objAlterar.Pessoa = new Pessoa() { Id = Replicador.Field<int>(dadosPF, "PESSOA_ID") };
                objAlterar.Valor = Replicador.Field<string>(dadosPF, "VALOR");
                // The parameter is loaded rather than attached as a stub because its Id drives the
                // credit-limit check after the flush.
                int prmAtrLogicoId = Replicador.Field<int>(dadosPF, "PRM_ATR_LOGICO_ID");

                //Seleciona o parametro logico
                c = Sessao.CreateCriteria(typeof(ParametroAtributoLogico));
                // c is reassigned to a new criteria here, so the retry below re-runs this
                // parameter query, not the value lookup.
                c.Add(Restrictions.IdEq(prmAtrLogicoId));
                ParametroAtributoLogico plaTemp = c.UniqueResult<ParametroAtributoLogico>();
                if (plaTemp == null)
                {
                    // When the parameter has not reached the checkout yet, it is pulled from head
                    // office on demand and the same query runs again; if it is still absent, the
                    // whole row fails with an exception naming the missing id.
                    replicarItemAvulsoDeRetaguardaParaCaixa("PRM_ATR_LOGICO", prmAtrLogicoId.ToString());
                    plaTemp = c.UniqueResult<ParametroAtributoLogico>();
                    if (plaTemp == null)
                        throw new Exception("Não foi encontrado no PFWin o Parâmetro Lógico com ID = " + prmAtrLogicoId.ToString());
                }

                // Assigning the loaded entity, not a stub, means the comparison below reads the
                // parameter as stored locally.
                objAlterar.ParametroAtributoLogico = plaTemp;

                if (!existeObjeto)
                    Sessao.Save(objAlterar);
                else
                    Sessao.Update(objAlterar);
            }
            Sessao.Flush();
            // The queueing below runs only outside initial replication and only after the flush,
            // so a person is queued once the new value has been written.
            if (!Replicador.ProcessandoReplicacaoInicial)
            {
                // objAlterar is still set after a Delete, so removing one of these limit values
                // also queues the person.
                if (objAlterar != null && objAlterar.ParametroAtributoLogico != null)
                {
                    //Muda controle de posição se for:
                    //LimiteDeCompraMaximo = 6,
                    //LimiteDeCompraMinimo = 8,
                    //LimiteDeCreditoPeriodoLivre = 20,
                    //LimiteDeCreditoPeriodoLivreMensal = 67
                    //LimiteDeCreditoPeriodoLivreDiario = 71,
                    if (objAlterar.ParametroAtributoLogico.Id == (int)ParametroAtributoLogicoIds.LimiteDeCompraMaximo ||
                        objAlterar.ParametroAtributoLogico.Id == (int)ParametroAtributoLogicoIds.LimiteDeCompraMinimo ||
                        objAlterar.ParametroAtributoLogico.Id == (int)ParametroAtributoLogicoIds.LimiteDeCreditoPeriodoLivre ||
                        objAlterar.ParametroAtributoLogico.Id == (int)ParametroAtributoLogicoIds.LimiteDeCreditoPeriodoLivreMensal ||
                        objAlterar.ParametroAtributoLogico.Id == (int)ParametroAtributoLogicoIds.LimiteDeCreditoPeriodoLivreDiario)
                    {
                        // The Contains check keeps each person id in the shared list once, however
                        // many of their limit values are replicated before the list is processed.
                        if (!Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(objAlterar.Pessoa.Id))
                            Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(objAlterar.Pessoa.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Tank types keyed by TIPO_TANQUE_ID; the capacity is held as decimal in the row and as
        /// double on the entity.
        /// </summary>
        private void processarTipoTanque(DataRow dadosPF, string @id, TiposOperacaoReplicacao tipo)
        {
            ICriteria c = Sessao.CreateCriteria(typeof(TipoTanque));
            c.Add(Restrictions.IdEq(@id));
            TipoTanque objAlterar = c.UniqueResult<TipoTanque>();
            bool existeObjeto = (objAlterar != null);
            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (existeObjeto)//Se não existir nenhum objeto pra deletar, não precisa fazer nada
                {
                    Sessao.Delete(objAlterar);
                }
            }
            else
            {
                objAlterar = objAlterar ?? new TipoTanque();
                // The id is taken from the row's TIPO_TANQUE_ID column as a short, so new local
                // records carry the head-office key.
                objAlterar.Id = Replicador.Field<short>(dadosPF, "TIPO_TANQUE_ID");
                objAlterar.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");
                objAlterar.Capacidade = (double)Replicador.Field<decimal>(dadosPF, "CAPACIDADE");

                if (!existeObjeto)
                    Sessao.Save(objAlterar);
                else
                    Sessao.Update(objAlterar);
            }
            Sessao.Flush();
        }

        private void processarLeituraTipoTanque(DataRow dadosPF, string @id, TiposOperacaoReplicacao tipo)
        {
        }

        /// <summary>
        /// Tanks reference a tank type, optionally a fuel and a product, plus an installation and a
        /// deactivation period given as date and turn.
        /// </summary>
        private void processarTanque(DataRow dadosPF, string @id, TiposOperacaoReplicacao tipo)
        {
            ICriteria c = Sessao.CreateCriteria(typeof(Tanque));
            c.Add(Restrictions.IdEq(@id));
            Tanque objAlterar = c.UniqueResult<Tanque>();
            bool existeObjeto = (objAlterar != null);

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (existeObjeto)//Se não existir nenhum objeto pra deletar, não precisa fazer nada                   
                    Sessao.Delete(objAlterar);
            }
            else
            {
                objAlterar = objAlterar ?? new Tanque();
                objAlterar.Id = Replicador.Field<short>(dadosPF, "TANQUE_ID");
                // The tank type is a stub built from the id alone; the type itself is neither
                // loaded nor fetched here.
                objAlterar.Tipo = new TipoTanque() { Id = Replicador.Field<short>(dadosPF, "TIPO_TANQUE_ID") };
                // The column is first read as short? only to test for null; when present it is
                // read again as short for the Combustivel stub, otherwise the fuel is cleared.
                // PRODUTO_ID on the next line works the same way with int.
                objAlterar.Combustivel = Replicador.Field<short?>(dadosPF, "COMBUSTIVEL_ID").HasValue ? new Combustivel() { Id = Replicador.Field<short>(dadosPF, "COMBUSTIVEL_ID") } : null;
                objAlterar.Produto = Replicador.Field<int?>(dadosPF, "PRODUTO_ID").HasValue ? new Produto() { Id = Replicador.Field<int>(dadosPF, "PRODUTO_ID") } : null;
                // GetValueOrDefault turns a missing date into DateTime.MinValue and a missing turn
                // into 0, so these four fields always receive a value; the exclusion pair follows
                // the same rule.
                objAlterar.DataInstalacao = Replicador.Field<DateTime?>(dadosPF, "DAT_MOVIMENTO_VIG").GetValueOrDefault();
                objAlterar.TurnoInstalacao = Replicador.Field<short?>(dadosPF, "TURNO_ID_VIG").GetValueOrDefault();
                objAlterar.DataDesativacao = Replicador.Field<DateTime?>(dadosPF, "DAT_MOVIMENTO_EXCL").GetValueOrDefault();
                objAlterar.TurnoDesativacao = Replicador.Field<short?>(dadosPF, "TURNO_ID_EXCL").GetValueOrDefault();
                // Only a stored 1 counts as a specific reading; null, 0 or any other value gives
                // false.
                objAlterar.LeituraEspecifica = Replicador.Field<short?>(dadosPF, "SN_LEITURA_ESPECIFICA").GetValueOrDefault() == 1;
                // LASTRO stays nullable: null maps to null, otherwise the decimal is converted to
                // double.
                objAlterar.Lastro = Replicador.Field<decimal?>(dadosPF, "LASTRO") == null ? null : (double?)Replicador.Field<decimal?>(dadosPF, "LASTRO");
                objAlterar.CodigoAutomacao = Replicador.Field<string>(dadosPF, "COD_AUTOMACAO");

                if (!existeObjeto)
                {
                    Sessao.Save(objAlterar);
                }
                else
                {
                    Sessao.Update(objAlterar);
                }
            }

            Sessao.Flush();
        }

        private void processarLeituraTanque(DataRow dadosPF, string @id, TiposOperacaoReplicacao tipo)
        {
        }

        /// <summary>
        /// Coverages carry only an id and a description, both copied from the row.
        /// </summary>
        private void processarCobertura(DataRow dadosPF, string @id, TiposOperacaoReplicacao tipo)
        {
            ICriteria c = Sessao.CreateCriteria(typeof(Cobertura));
            c.Add(Restrictions.IdEq(@id));
            Cobertura objAlterar = c.UniqueResult<Cobertura>();
            bool existeObjeto = (objAlterar != null);
            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (existeObjeto)//Se não existir nenhum objeto pra deletar, não precisa fazer nada
                {
                    Sessao.Delete(objAlterar);
                }
            }
            else
            {
                objAlterar = objAlterar ?? new Cobertura();

                objAlterar.Id = Replicador.Field<short>(dadosPF, "COBERTURA_ID");
                objAlterar.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");

                if (!existeObjeto)
                    Sessao.Save(objAlterar);
                else
                    Sessao.Update(objAlterar);
            }
            Sessao.Flush();
        }

        /// <summary>
        /// Nozzles are the most detailed record here; like agreement members they are written
        /// through DAO.ExecutarComandoComTratamentoHashCodesPAFECF, and they are loaded through
        /// DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree instead of a plain UniqueResult.
        /// </summary>
        private void processarBico(DataRow dadosPF, string @id, TiposOperacaoReplicacao tipo)
        {
            ICriteria c = Sessao.CreateCriteria(typeof(Bico));
            c.Add(Restrictions.IdEq(@id));
            Bico objAlterar = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Bico>(Sessao, c, 2);
            bool existeObjeto = (objAlterar != null);
            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (existeObjeto)//Se não existir nenhum objeto pra deletar, não precisa fazer nada
                {
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(objAlterar, TipoComandoBD.Excluir));
                }
            }
            else
            {
                objAlterar = objAlterar ?? new Bico();

                objAlterar.Id = Replicador.Field<short>(dadosPF, "BICO_ID");
                objAlterar.Tanque = new Tanque() { Id = Replicador.Field<short>(dadosPF, "TANQUE_ID") };
                // The S/N flags compare against exactly "S"; null, "N" or a lowercase "s" all give
                // false. SN_MUDANCA_PRECO below works the same way.
                objAlterar.BicoFora = Replicador.Field<string>(dadosPF, "SN_BICO_FORA") == "S";
                objAlterar.AutomacaoPonto = Replicador.Field<string>(dadosPF, "ATM_PONTO");

                int bombaId;
                DateTime dataMovimento;

                // A null BOMBA_ID becomes 0, and 0 or a negative value removes the pump link.
                bombaId = Replicador.Field<short?>(dadosPF, "BOMBA_ID") ?? 0;
                if (bombaId > 0)
                {
                    // The existing pump reference is kept when the id is unchanged and replaced by
                    // a stub only when it differs: with Bomba 3 stored, a row with 3 leaves it
                    // alone, while a row with 5 sets a stub with Id 5.
                    if(objAlterar.Bomba == null || objAlterar.Bomba.Id != bombaId)
                          objAlterar.Bomba = new Bomba() { Id = bombaId };
                }
                else
                {
                    objAlterar.Bomba = null;
                }

                // DateTime.MinValue marks a missing exclusion date and leads to clearing both
                // deactivation fields, so a nozzle whose exclusion date is removed at head office
                // is reactivated here too.
                dataMovimento = Replicador.Field<DateTime?>(dadosPF, "DAT_MOVIMENTO_EXCL") ?? DateTime.MinValue;
                if (dataMovimento != DateTime.MinValue)
                {
                    objAlterar.DataMovimentoDesativacao = dataMovimento;

                    short turnoMovimento = Replicador.Field<short?>(dadosPF, "TURNO_ID_EXCL") ?? 0;
                    // A deactivation always gets a turn: with a date present and TURNO_ID_EXCL
                    // null or 0, the turn is stored as 1.
                    if (turnoMovimento == 0)
                        turnoMovimento = 1;
                    objAlterar.TurnoDesativacao = turnoMovimento;
                }
                else
                {
                    objAlterar.DataMovimentoDesativacao = null;
                    objAlterar.TurnoDesativacao = null;
                }
                // A present COBERTURA_ID is widened from short to int for the Cobertura stub; null
                // clears the coverage.
                objAlterar.Cobertura = Replicador.Field<short?>(dadosPF, "COBERTURA_ID") != null ? new Cobertura() { Id = Convert.ToInt32(Replicador.Field<short>(dadosPF, "COBERTURA_ID")) } : null;
                objAlterar.MudancaPreco = Replicador.Field<string>(dadosPF, "SN_MUDANCA_PRECO") == "S";
                objAlterar.CasasConversaoLitros = Replicador.Field<int?>(dadosPF, "CASAS_CONVERSAO_LTS");
                // Unlike the nullable automation fields around it, a missing fill position is
                // stored as 0 rather than null.
                objAlterar.AutomacaoPosicaoAbastecimento = Replicador.Field<short?>(dadosPF, "ATM_POSICAO_ABASTECIMENTO") == null ? 0 : Convert.ToInt32(Replicador.Field<short>(dadosPF, "ATM_POSICAO_ABASTECIMENTO"));
                objAlterar.AutomacaoCodigoLeitor = Replicador.Field<string>(dadosPF, "ATM_COD_LEITOR");
                // Both opening totalizer readings keep null as null; present values are converted
                // from decimal to double.
                objAlterar.EncerranteAberturaLitros = Replicador.Field<decimal?>(dadosPF, "ENC_ABERTURA_LTS") == null ? null : (double?)Replicador.Field<decimal?>(dadosPF, "ENC_ABERTURA_LTS");
                objAlterar.EncerranteAberturaValor = Replicador.Field<decimal?>(dadosPF, "ENC_ABERTURA_VAL") == null ? null : (double?)Replicador.Field<decimal?>(dadosPF, "ENC_ABERTURA_VAL");
                objAlterar.PrecisaoEncerrante = Replicador.Field<string>(dadosPF, "PRECISAO_ENC");
                objAlterar.AutomacaoPulsos = (double)Replicador.Field<decimal>(dadosPF, "ATM_PULSOS");
                // ATM_BICO is widened from short to int? so that null passes through unchanged.
                objAlterar.AutomacaoBico = Replicador.Field<short?>(dadosPF, "ATM_BICO") == null ? null : (int?)Replicador.Field<short?>(dadosPF, "ATM_BICO");
                objAlterar.AutomacaoBomba = Replicador.Field<string>(dadosPF, "ATM_BOMBA");

                if (!existeObjeto)
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(objAlterar, TipoComandoBD.Salvar));
                else
                    DAO.ExecutarComandoComTratamentoHashCodesPAFECF(Sessao, new ComandoBD(objAlterar, TipoComandoBD.Atualizar));
            }
            Sessao.Flush();
        }

        /// <summary>
        /// Vehicles are looked up by the key string and stored with PLACA_ID and an owning Pessoa
        /// stub.
        /// </summary>
        private void processarVeiculo(DataRow dadosPF, string @id, TiposOperacaoReplicacao tipo)
        {
            ICriteria c = Sessao.CreateCriteria(typeof(Veiculo));
            c.Add(Restrictions.IdEq(@id));
            Veiculo objAlterar = c.UniqueResult<Veiculo>();
            bool existeObjeto = (objAlterar != null);
            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (existeObjeto)//Se não existir nenhum objeto pra deletar, não precisa fazer nada
                {
                    Sessao.Delete(objAlterar);
                }
            }
            else
            {
                objAlterar = objAlterar ?? new Veiculo();

                objAlterar.Placa = Replicador.Field<string>(dadosPF, "PLACA_ID");
                objAlterar.Pessoa = new Pessoa() { Id = Replicador.Field<int>(dadosPF, "PESSOA_ID") };
                objAlterar.UF = Replicador.Field<string>(dadosPF, "UF");
                objAlterar.Marca = Replicador.Field<string>(dadosPF, "MARCA");
                objAlterar.Ano = Replicador.Field<short?>(dadosPF, "ANO") == null ? null : (int?)Replicador.Field<short?>(dadosPF, "ANO");
                objAlterar.NumeroFrota = Replicador.Field<string>(dadosPF, "NUM_FROTA");
                // ULTIMO_KM is read as object and accepts two forms: a decimal is cast to int,
                // which truncates toward zero, so 12345.9 becomes 12345; any other value is
                // unboxed as int?.
                var valor = Replicador.Field<object>(dadosPF, "ULTIMO_KM");
                if (valor == null)
                    objAlterar.UltimaKilometragem = null;
                else
                {
                    if (valor is decimal)
                        objAlterar.UltimaKilometragem = (int)((decimal)valor);
                    else
                        objAlterar.UltimaKilometragem = (int?)valor;
                }

                objAlterar.MensagemOperador = Replicador.Field<string>(dadosPF, "MENSAGEM_OPERADOR");
                // Both audit dates are copied as nullable, so a missing date clears the local one.
                objAlterar.DataIncluido = (DateTime?)Replicador.Field<DateTime?>(dadosPF, "DAT_INCLUIDO");
                objAlterar.DataAlterado = (DateTime?)Replicador.Field<DateTime?>(dadosPF, "DAT_ALTERADO");

                if (!existeObjeto)
                    Sessao.Save(objAlterar);
                else
                    Sessao.Update(objAlterar);
            }
            Sessao.Flush();
        }

        private void processarVeiculoTipoCombustivel(DataRow dadosPF, string @id, TiposOperacaoReplicacao tipo)
        {
            ICriteria c = Sessao.CreateCriteria(typeof(VeiculoTipoCombustivel));
            // The key is "plate|fuelTypeId"; for "XYZ0000|3" the lookup matches that plate and
            // fuel type 3, with the Veiculo and TipoCombustivel stubs compared by identifier.
            string[] idQuebrado = (@id).Split(new char[] { '|' });
            c.Add(Restrictions.Eq("Veiculo", new Veiculo() { Placa = idQuebrado[0] }));
            c.Add(Restrictions.Eq("TipoCombustivel", new TipoCombustivel() { Id = Util.ToInt32(idQuebrado[1]) }));

            VeiculoTipoCombustivel objAlterar = c.UniqueResult<VeiculoTipoCombustivel>();
            bool existeObjeto = (objAlterar != null);


            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (existeObjeto)
                {
                    if (existeObjeto)//Se não existir nenhum objeto pra deletar, não precisa fazer nada
                    {
                        Sessao.Delete(objAlterar);
                    }
                }
            }
            else
            {
                objAlterar = objAlterar ?? new VeiculoTipoCombustivel();

                // All references on the saved object are stubs built from the row's columns, not
                // from the split key.
                objAlterar.TipoCombustivel = new TipoCombustivel() { Id = Replicador.Field<int>(dadosPF, "TIPO_COMBUSTIVEL_ID") };
                objAlterar.Capacidade = Replicador.Field<int?>(dadosPF, "CAPACIDADE");
                // COMB_PADRAO counts as the default fuel only when it is exactly "S".
                objAlterar.CombustivelPadrao = Replicador.Field<string>(dadosPF, "COMB_PADRAO") == "S";
                objAlterar.Veiculo = new Veiculo() { Placa = Replicador.Field<string>(dadosPF, "PLACA_ID") };

                if (!existeObjeto)
                    Sessao.Save(objAlterar);
                else
                    Sessao.Update(objAlterar);
            }
            Sessao.Flush();
        }

        /// <summary>
        /// Vehicle parameter values use the same key handling as processarValorParametroPessoa, but
        /// they attach the parameter as a stub without loading or fetching it and never queue a
        /// credit recalculation.
        /// </summary>
        private void processarValorParametroVeiculo(DataRow dadosPF, string @id, TiposOperacaoReplicacao tipo)
        {            
            ICriteria c = Sessao.CreateCriteria(typeof(ValorParametroVeiculo));
            // The key format is "plate|parameterId"; a missing '|' throws IndexOutOfRangeException
            // on idQuebrado[1].
            string[] idQuebrado = (@id).Split(new char[] { '|' });
            c.Add(Restrictions.Eq("Veiculo", new Veiculo() { Placa = idQuebrado[0] }));
            c.Add(Restrictions.Eq("ParametroAtributoLogico", new ParametroAtributoLogico() { Id = Util.ToInt32(idQuebrado[1]) }));

            ValorParametroVeiculo objAlterar = c.UniqueResult<ValorParametroVeiculo>();
            bool existeObjeto = (objAlterar != null);

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (!existeObjeto)
                    return; //Se não existir nenhum objeto pra deletar, não precisa fazer nada

                Sessao.Delete(objAlterar);
            }
            else
            {
                objAlterar = objAlterar ?? new ValorParametroVeiculo();

                objAlterar.Veiculo = new Veiculo() { Placa = Replicador.Field<string>(dadosPF, "PLACA_ID") };
                objAlterar.ParametroAtributoLogico = new ParametroAtributoLogico() { Id = Replicador.Field<int>(dadosPF, "PRM_ATR_LOGICO_ID") };

                objAlterar.Valor = Replicador.Field<string>(dadosPF, "VALOR");

                if (!existeObjeto)
                    Sessao.Save(objAlterar);
                else
                    Sessao.Update(objAlterar);
            }
            Sessao.Flush();
        }




        #region Codigo de Barras

        /// <summary>
        /// Barcodes may belong to a person, a vehicle, both or neither, and are keyed by
        /// CODBARRA_ID.
        /// </summary>
        private void processarCodigoBarra(DataRow dadosPF, string @id, TiposOperacaoReplicacao tipo)
        {
            ICriteria c = Sessao.CreateCriteria(typeof(CodigoBarra));
            c.Add(Restrictions.IdEq(@id));
            CodigoBarra objAlterar = c.UniqueResult<CodigoBarra>();
            bool existeObjeto = (objAlterar != null);

            if (tipo == TiposOperacaoReplicacao.Delete)
            {
                if (!existeObjeto)
                    return; //Se não existir nenhum objeto pra deletar, não precisa fazer nada

                Sessao.Delete(objAlterar);
            }
            else
            {
                objAlterar = objAlterar ?? new CodigoBarra();
                objAlterar.Id = Replicador.Field<int>(dadosPF, "CODBARRA_ID");
                // A null PESSOA_ID or PLACA_ID leaves that link null rather than creating an empty
                // stub.
                objAlterar.Pessoa = Replicador.Field<int?>(dadosPF, "PESSOA_ID").HasValue ? new Pessoa() { Id = Replicador.Field<int>(dadosPF, "PESSOA_ID") } : null;
                objAlterar.Veiculo = Replicador.Field<string>(dadosPF, "PLACA_ID") != null ? new Veiculo() { Placa = Replicador.Field<string>(dadosPF, "PLACA_ID") } : null;
                // A null COD_BARRA is stored as an empty string, so Codigo is never null after
                // replication.
                objAlterar.Codigo = Replicador.Field<string>(dadosPF, "COD_BARRA") ?? string.Empty;

                if (!existeObjeto)
                    Sessao.Save(objAlterar);
                else
                    Sessao.Update(objAlterar);
            }
            Sessao.Flush();
        }

        #endregion
    }
}
