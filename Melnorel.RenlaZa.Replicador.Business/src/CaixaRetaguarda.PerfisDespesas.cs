/*
 * Applies one replicated back-office row at a time to the local database through a shared
 * NHibernate session. Most methods follow one pattern: look up the local record by the key string,
 * turn an update of a missing record into an insert, delete (or cancel) on exclusion, and
 * otherwise copy the row's columns into the entity before Save or Update. Each call ends with a
 * Flush, so its changes reach the database before the next row is handled. Freight vouchers go
 * further: they may pull in a missing statement, and they record the customers whose credit
 * position needs recalculating in a list shared with the replicator.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NHibernate;
using NHibernate.Linq;
using NHibernate.Criterion;
using FirebirdSql.Data.FirebirdClient;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Business;
using System.Collections.Concurrent;

namespace Melnorel.RenlaZa.Replicador.Business{
    public partial class CaixaRetaguarda {
        /// <summary>
        /// The key string is parsed to an int and matched against the PerfilId property. If a row
        /// with that PerfilId exists, its Valor is replaced; if not, a new one is created.
        /// </summary>
        private void processarPerfilEmpresa(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo) {

            ICriteria c = Sessao.CreateCriteria<PerfilEmpresa>();
            c.Add(NHibernate.Criterion.Restrictions.Eq("this.PerfilId", Util.ToInt32(id)));
            PerfilEmpresa reg = c.UniqueResult<PerfilEmpresa>();
            bool registroExiste = reg != null;

            // An update that finds no local record is handled as an insert. Otherwise the change
            // would be lost whenever the earlier insert never reached this database.
            if (!registroExiste && tipo == TiposOperacaoReplicacao.Alteracao)
                tipo = TiposOperacaoReplicacao.Inclusao;

            if (tipo == TiposOperacaoReplicacao.Exclusao) {
                // Deleting a record that is not here is a no-op, so repeated or out-of-order
                // exclusions are harmless.
                if (!registroExiste) return;
                // Before a DIVISAO_HORA row is removed, the mirrored logical parameter for
                // terminal 0 is set to "N", so the parameter does not keep a value from a profile
                // that no longer exists.
                if (reg.PerfilId == (int)PerfisEmpresa.DIVISAO_HORA)
                    atualizarValorParametroCFWin_APartirReplicacaoPFWin(PerfisLogicos.PERMITIR_MANUTENCAO_ASSIST_E_EMPREGOS_EMPRESA, 0, "N");
                Sessao.Delete(reg);
            }
            else {
                if (reg == null)
                    reg = new PerfilEmpresa();
                // The id is taken again from the row's PERFIL_EMPRESA_ID column, so the saved
                // record carries the source key even when it is new.
                reg.PerfilId = Replicador.Field<int>(dadosPF, "PERFIL_EMPRESA_ID");
                reg.Valor = Replicador.Field<string>(dadosPF, "VALOR");
                // On insert or update, the DIVISAO_HORA value is copied as it stands into the
                // logical parameter for terminal 0.
                if (reg.PerfilId == (int)PerfisEmpresa.DIVISAO_HORA)
                    atualizarValorParametroCFWin_APartirReplicacaoPFWin(PerfisLogicos.PERMITIR_MANUTENCAO_ASSIST_E_EMPREGOS_EMPRESA, 0, reg.Valor);
                // Save is used for new objects and Update for the one loaded above. The
                // registroExiste flag decides which, because reg is never null at this point.
                if (!registroExiste) Sessao.Save(reg); else Sessao.Update(reg);
            }
            // Flushing here writes the delete, insert or update at once, so a failure shows up
            // inside this call and later lookups in the same session see the result.
            Sessao.Flush();
        }

        /// <summary>
        /// Writes a value into a logical parameter through Perfil.AtualizarValorPerfil, using the
        /// replicator's connection id. It first makes sure a PerfilLogico with the parameter's
        /// numeric id exists in this session.
        /// </summary>
        private void atualizarValorParametroCFWin_APartirReplicacaoPFWin(PerfisLogicos parametro, int numeroTerminal, string valor) {
            PerfilLogico perfil = Sessao.CreateCriteria<PerfilLogico>().Add(Restrictions.IdEq((int)parametro)).UniqueResult<PerfilLogico>();
            //
            //PERMITIR_MANUTENCAO_ASSIST_E_EMPREGOS_EMPRESA
            //
            //o valor desta variável, quando replicado do PFWin, provocava a seguinte mensagem no primeiro movimento feito na cfWin
            //o sistema não consegue recuperar a alteracao feita em determinado perfil do CFWin para so perfil que nao existe
            //esse parametro so existe na empresa de posto, e hoje a maioira dos clientes tem factoring, e sao os unicos q usam replicador
            //mas como nao e essencial, vamos de gambiarra e arrumar assim
            //bugreport87145
            if (perfil == null || perfil.Id <= 0) {
                perfil = new PerfilGenerico();
                perfil.Id = (int)parametro;
                perfil.Descricao = "Provisório";
                perfil.Ativo = false;
                perfil.TipoDado = "B";
                perfil.OrdemDentroGrupo = 1;
                Sessao.Save(perfil);
            }

            // numeroTerminal 0 is what both callers in this class pass.
            Perfil.AtualizarValorPerfil(Replicador.IdConexaoBancoDadosExecutandoReplicacao, parametro, numeroTerminal, valor);
            //processamento realizado em outra sessao, portanto nao precisa do update na base da sessao dentro do replicador
        }

        /// <summary>
        /// Follows the same lookup, upgrade-to-insert, delete-or-save pattern as
        /// processarPerfilEmpresa, keyed by PerfilId and taking its value from PERFIL_REDE_ID. It
        /// has no side effect on logical parameters.
        /// </summary>
        private void processarPerfilRede(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo) {

            ICriteria c = Sessao.CreateCriteria<PerfilRede>();
            c.Add(NHibernate.Criterion.Restrictions.Eq("this.PerfilId", Util.ToInt32(id)));
            PerfilRede reg = c.UniqueResult<PerfilRede>();
            bool registroExiste = reg != null;

            if (!registroExiste && tipo == TiposOperacaoReplicacao.Alteracao)
                tipo = TiposOperacaoReplicacao.Inclusao;

            if (tipo == TiposOperacaoReplicacao.Exclusao) {
                if (!registroExiste) return;
                Sessao.Delete(reg);
            }
            else {
                if (reg == null)
                    reg = new PerfilRede();
                reg.PerfilId = Replicador.Field<int>(dadosPF, "PERFIL_REDE_ID");
                reg.Valor = Replicador.Field<string>(dadosPF, "VALOR");
                if (!registroExiste) Sessao.Save(reg); else Sessao.Update(reg);
            }
            Sessao.Flush();
        }

        /// <summary>
        /// Looks up the revenue type by identifier and copies the description, operational-result
        /// flag, accounting flag, cash-posting flag and subtype from the row.
        /// </summary>
        private void processarTipoReceita(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo) {

            ICriteria c = Sessao.CreateCriteria<TipoReceita>();
            c.Add(Restrictions.IdEq(Util.ToInt32(id)));
            TipoReceita reg = c.UniqueResult<TipoReceita>();
            bool registroExiste = reg != null;

            if (!registroExiste && tipo == TiposOperacaoReplicacao.Alteracao)
                tipo = TiposOperacaoReplicacao.Inclusao;

            if (tipo == TiposOperacaoReplicacao.Exclusao) {
                if (!registroExiste) return;
                Sessao.Delete(reg);
            }
            else {
                if (reg == null)
                    reg = new TipoReceita();
                // The entity's Id is overwritten from RECEITA_ID. The key string is used only for
                // the lookup, so the two are expected to agree.
                reg.Id = Replicador.Field<int>(dadosPF, "RECEITA_ID");
                reg.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");
                reg.GerarResultadoOperacional = Replicador.Field<string>(dadosPF, "GERAR_RESULTADO_OPERACIONAL");
                String s = Replicador.Field<String>(dadosPF, "SN_INTEGRACAO_CONTABIL");
                // Only "S" in either case gives true. Null, empty or any other text gives false.
                reg.IntegracaoContabil = s != null && s.ToUpper() == "S";
                // The nullable comparison is true only when the column holds exactly 1. A null
                // column or any other number gives false.
                reg.PermitirLancamentoNoCaixa = Replicador.Field<Int16?>(dadosPF, "PERMITIR_LANCAMENTO_CAIXA") == 1;
                // The column's runtime type is not fixed, so it is read as object and narrowed by
                // inspecting its type name. Example: a boxed Int32 of 2 takes the second branch
                // and becomes Int16 2. A string "2" falls to Util.ToInt16. A null column leaves
                // valorSubTipo at 0.
                Object subTipo = Replicador.Field<object>(dadosPF, "SUB_TIPO_RECEITA");
                Int16 valorSubTipo = 0;
                if (subTipo != null) {
                    if (subTipo.GetType().ToString().Contains("Int16"))
                        valorSubTipo = (subTipo as Int16?).GetValueOrDefault();
                    else if (subTipo.GetType().ToString().Contains("Int32"))
                        valorSubTipo = (Int16)(subTipo as Int32?).GetValueOrDefault();
                    else
                        valorSubTipo = Util.ToInt16(subTipo.ToString());
                }
                // The cast to SubtipoReceita does not check that the number is a defined member,
                // so an unknown code is stored as its raw value.
                SubtipoReceita novoSubTipo = (SubtipoReceita)valorSubTipo;
                reg.Subtipo = novoSubTipo;
                if (!registroExiste) Sessao.Save(reg); else Sessao.Update(reg);
            }
            Sessao.Flush();
        }

        /// <summary>
        /// Mirrors a third-level expense category: its text parameters, its accounting and
        /// cash-posting flags, and its link to the second-level parent.
        /// </summary>
        private void processarDespesaNivel3(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo) {

            ICriteria c = Sessao.CreateCriteria<DespesaNivel3>();
            c.Add(Restrictions.IdEq(Util.ToInt32(id)));
            DespesaNivel3 reg = c.UniqueResult<DespesaNivel3>();
            bool registroExiste = reg != null;

            if (!registroExiste && tipo == TiposOperacaoReplicacao.Alteracao)
                tipo = TiposOperacaoReplicacao.Inclusao;

            if (tipo == TiposOperacaoReplicacao.Exclusao) {
                if (!registroExiste) return;
                Sessao.Delete(reg);
            }
            else {
                if (reg == null)
                    reg = new DespesaNivel3();
                reg.Id = Replicador.Field<int>(dadosPF, "DESPESA_NIVEL3_ID");
                reg.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");
                reg.EmissaoPag = Replicador.Field<string>(dadosPF, "PRM_EMISSAO_PAG");
                reg.FluxoCaixa = Replicador.Field<string>(dadosPF, "PRM_FLUXO_CAIXA");
                reg.DespesaUnica = Replicador.Field<string>(dadosPF, "PRM_DESPESA_UNICA");
                reg.CompraCombustivel = Replicador.Field<string>(dadosPF, "PRM_COMPRA_COMBUSTIVEL");
                String s = Replicador.Field<String>(dadosPF, "SN_INTEGRACAO_CONTABIL");
                reg.IntegracaoContabil = s != null && s.ToUpper() == "S";
                reg.PermitirLancamentoNoCaixa = Replicador.Field<Int16?>(dadosPF, "PERMITIR_LANCAMENTO_CAIXA") == 1;
                // DESPESA_NIVEL2_ID is read as a non-nullable Int32. The parent link is replaced
                // by a stub holding only the id, and only when it is missing or points elsewhere.
                // An unchanged parent keeps its loaded instance.
                Int32 nivel2 = Replicador.Field<Int32>(dadosPF, "DESPESA_NIVEL2_ID");
                if (reg.DespesaNivel2 == null || reg.DespesaNivel2.Id != nivel2)
                    reg.DespesaNivel2 = new DespesaNivel2 { Id = nivel2 };
                if (!registroExiste) Sessao.Save(reg); else Sessao.Update(reg);
            }
            Sessao.Flush();
        }

        /// <summary>
        /// Second-level expense category. It copies the description and re-links the first-level
        /// parent by id in the same way the third level links to it.
        /// </summary>
        private void processarDespesaNivel2(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo) {

            ICriteria c = Sessao.CreateCriteria<DespesaNivel2>();
            c.Add(Restrictions.IdEq(Util.ToInt32(id)));
            DespesaNivel2 reg = c.UniqueResult<DespesaNivel2>();
            bool registroExiste = reg != null;

            if (!registroExiste && tipo == TiposOperacaoReplicacao.Alteracao)
                tipo = TiposOperacaoReplicacao.Inclusao;

            if (tipo == TiposOperacaoReplicacao.Exclusao) {
                if (!registroExiste) return;
                Sessao.Delete(reg);
            }
            else {
                if (reg == null)
                    reg = new DespesaNivel2();
                reg.Id = Replicador.Field<int>(dadosPF, "DESPESA_NIVEL2_ID");
                reg.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");
                Int32 nivel1 = Replicador.Field<Int32>(dadosPF, "DESPESA_NIVEL1_ID");
                if (reg.DespesaNivel1 == null || reg.DespesaNivel1.Id != nivel1)
                    reg.DespesaNivel1 = new DespesaNivel1 { Id = nivel1 };
                if (!registroExiste) Sessao.Save(reg); else Sessao.Update(reg);
            }
            Sessao.Flush();
        }

        /// <summary>
        /// Top-level expense category. It has no parent link and copies only the description and
        /// the operational-result flag.
        /// </summary>
        private void processarDespesaNivel1(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo) {

            ICriteria c = Sessao.CreateCriteria<DespesaNivel1>();
            c.Add(Restrictions.IdEq(Util.ToInt32(id)));
            DespesaNivel1 reg = c.UniqueResult<DespesaNivel1>();
            bool registroExiste = reg != null;

            if (!registroExiste && tipo == TiposOperacaoReplicacao.Alteracao)
                tipo = TiposOperacaoReplicacao.Inclusao;

            if (tipo == TiposOperacaoReplicacao.Exclusao) {
                if (!registroExiste) return;
                Sessao.Delete(reg);
            }
            else {
                if (reg == null)
                    reg = new DespesaNivel1();
                reg.Id = Replicador.Field<int>(dadosPF, "DESPESA_NIVEL1_ID");
                reg.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");
                reg.GerarResultadoOperacional = Replicador.Field<string>(dadosPF, "GERAR_RESULTADO_OPERACIONAL");
                if (!registroExiste) Sessao.Save(reg); else Sessao.Update(reg);
            }
            Sessao.Flush();
        }

        /// <summary>
        /// Inserts a pump's closing meter reading and never updates or deletes one. The row carries
        /// no operation type and the method takes no key string.
        /// </summary>
        private void processarMovimentoEncerrantes(DataRow dadosPF) {
            int bicoId = Replicador.Field<Int16?>(dadosPF, "BICO_ID").GetValueOrDefault();
            // A null or non-positive BICO_ID (the column is read as Int16?) means there is no
            // pump, so nothing is written.
            if (bicoId <= 0) return;
            ICriteria c = Sessao.CreateCriteria<EncerranteTurno>();
            c.Add(Restrictions.Eq("Bico.Id", bicoId));
            //verifica pois pode ter sido replicado antes
            c.SetMaxResults(1);
            // The lookup filters only by pump id and takes at most one match. Once any reading
            // exists for this pump, the method returns without touching it.
            EncerranteTurno reg = c.UniqueResult<EncerranteTurno>();
            bool registroExiste = reg != null;
            if (registroExiste) return;
            if (reg == null)
                reg = new EncerranteTurno();
            reg.Bico = new Bico { Id = bicoId };
            // Related entities are linked through stubs holding only their id. Every null numeric
            // or date column becomes 0 or DateTime's default through GetValueOrDefault, and
            // decimal litres are converted to Double.
            reg.Combustivel = new Combustivel { Id = (Int32)Replicador.Field<Int16?>(dadosPF, "COMBUSTIVEL_ID").GetValueOrDefault() };
            reg.DataMovimento = Replicador.Field<DateTime?>(dadosPF, "DAT_MOVIMENTO").GetValueOrDefault();
            reg.EncerranteFinal = (Double)Replicador.Field<Decimal?>(dadosPF, "ENC_FECHAMENTO_LTS").GetValueOrDefault();
            reg.Turno = Replicador.Field<Int16?>(dadosPF, "TURNO_ID").GetValueOrDefault();
            reg.Tanque = new Tanque { Id = (Int32)Replicador.Field<Int16?>(dadosPF, "TANQUE_ID").GetValueOrDefault() };
            reg.Afericao = (Double)Replicador.Field<Decimal?>(dadosPF, "QTD_AFERICAO").GetValueOrDefault();
            Sessao.Save(reg);
            Sessao.Flush();
        }

        /// <summary>
        /// Mirrors a cash-mode type: description, a used flag (true only for "S" in either case)
        /// and its financial nature.
        /// </summary>
        private void processarTipoModalidadeCaixa(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo) {

            ICriteria c = Sessao.CreateCriteria<TipoModalidadeCaixa>();
            c.Add(Restrictions.IdEq(Util.ToInt32(id)));
            TipoModalidadeCaixa reg = c.UniqueResult<TipoModalidadeCaixa>();
            bool registroExiste = reg != null;

            if (!registroExiste && tipo == TiposOperacaoReplicacao.Alteracao)
                tipo = TiposOperacaoReplicacao.Inclusao;

            if (tipo == TiposOperacaoReplicacao.Exclusao) {
                if (!registroExiste) return;
                Sessao.Delete(reg);
            }
            else {
                if (reg == null)
                    reg = new TipoModalidadeCaixa();
                reg.Id = Replicador.Field<int>(dadosPF, "TIPO_MODALIDADE_CAIXA_ID");
                reg.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");
                string s = Replicador.Field<string>(dadosPF, "SN_UTILIZADO");
                reg.Utilizado = s != null && s.ToUpper() == "S";
                String retirada = Replicador.Field<string>(dadosPF, "PRM_OPERACAO");
                // PRM_OPERACAO "D" in either case maps to CREDITO. Any other value, including
                // null, maps to DEBITO.
                reg.NaturezaFinanceira = (retirada != null && retirada.ToUpper() == "D") ? NaturezasFinanceiras.Credito : NaturezasFinanceiras.Debito;
                if (!registroExiste) Sessao.Save(reg); else Sessao.Update(reg);
            }
            Sessao.Flush();
        }

        /// <summary>
        /// Withdrawal types use a 16-bit RETIRADA_TIPO_ID. Only the full and short descriptions are
        /// copied.
        /// </summary>
        private void processarTipoRetirada(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo) {

            ICriteria c = Sessao.CreateCriteria<TipoRetirada>();
            c.Add(Restrictions.IdEq(Util.ToInt32(id)));
            TipoRetirada reg = c.UniqueResult<TipoRetirada>();
            bool registroExiste = reg != null;

            if (!registroExiste && tipo == TiposOperacaoReplicacao.Alteracao)
                tipo = TiposOperacaoReplicacao.Inclusao;

            if (tipo == TiposOperacaoReplicacao.Exclusao) {
                if (!registroExiste) return;
                Sessao.Delete(reg);
            }
            else {
                if (reg == null)
                    reg = new TipoRetirada();
                reg.Id = Replicador.Field<Int16>(dadosPF, "RETIRADA_TIPO_ID");
                reg.Descricao = Replicador.Field<string>(dadosPF, "DESCRICAO");
                reg.DescricaoAbreviada = Replicador.Field<string>(dadosPF, "DESCRICAO_ABREVIADA");
                if (!registroExiste) Sessao.Save(reg); else Sessao.Update(reg);
            }
            Sessao.Flush();
        }

        /// <summary>
        /// Mirrors a freight voucher, keyed by company and back-office id. It links the voucher's
        /// statement and customer, cancels it instead of deleting it, and queues affected customers
        /// for credit recalculation.
        /// </summary>
        private void processarCartaFrete(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo) {

            ICriteria c = Sessao.CreateCriteria<CartaFrete>();
            // The key has the form "empresa|cartaFrete", e.g. "3|15", which gives EmpresaId 3 and
            // PFWinId 15. A key without a pipe fails when the second part is read.
            string[] empresaIdCartaFreteId = id.Split('|');
            c.Add(Restrictions.Eq("EmpresaId", Util.ToInt32(empresaIdCartaFreteId[0])));
            c.Add(Restrictions.Eq("PFWinId", Util.ToInt32(empresaIdCartaFreteId[1])));
            CartaFrete reg = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<CartaFrete>(Sessao, c, 3);
            bool registroExiste = reg != null;

            //18/10/2017: acerto manual na base de um cliente
            //inconsistencia no codigo que deixou uma carta frete saida 172 no extrato de id pfwin 15590
            // cartas frete de saida replicadas com cliente e valor zerados na tabela do pf
            //casos desconhecidos, ja que esta alimentada apenas para visualizar a carta frete e imprimir
            //a razao do problema é que a alimentação desse campo no extrato estava presa a replicação do campo RECEITA_ID q agora já nao existe mais na E_Extrato.
            //basta sempre replicar o clienteId sempre q exitsir na carta frete, no select q alimenta a replicacao.
            if (registroExiste == false && dadosPF != null) {
                // When the back-office id does not match, a second lookup runs on the local id
                // (CFWIN_ID) plus PDV, movement date and company. This only happens when the local
                // id, PDV and company are all positive and a row was supplied.
                if (Replicador.Field<Int32?>(dadosPF, "CFWIN_ID").GetValueOrDefault() > 0 &&
                    Replicador.Field<Int16?>(dadosPF, "PDV_ID").GetValueOrDefault() > 0 &&
                    Replicador.Field<Int32?>(dadosPF, "EMPRESA_ID").GetValueOrDefault() > 0) {
                    c = Sessao.CreateCriteria<CartaFrete>();
                    c.Add(Restrictions.IdEq(Replicador.Field<Int32?>(dadosPF, "CFWIN_ID").GetValueOrDefault()));
                    c.Add(Restrictions.Eq("NumeroPDV", (Int32)Replicador.Field<Int16?>(dadosPF, "PDV_ID").GetValueOrDefault()));
                    c.Add(Restrictions.Eq("DataMovimento", Replicador.Field<DateTime?>(dadosPF, "DAT_MOVIMENTO").GetValueOrDefault()));
                    c.Add(Restrictions.Eq("EmpresaId", Replicador.Field<Int32?>(dadosPF, "EMPRESA_ID").GetValueOrDefault()));
                    reg = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<CartaFrete>(Sessao, c, 3);
                    registroExiste = reg != null;
                }
            }
            // The current customer id, or 0, is captured before any change, so a customer who is
            // removed or replaced can still be queued below.
            int pessoaOld = reg != null && reg.Cliente != null ? reg.Cliente.Id : 0;

            if (!registroExiste && tipo == TiposOperacaoReplicacao.Alteracao)
                tipo = TiposOperacaoReplicacao.Inclusao;

            if (tipo == TiposOperacaoReplicacao.Exclusao) {
                if (!registroExiste)
                    return;
                // Exclusion never removes the voucher. It marks it CANCELADA and keeps its
                // customer, so that customer is still queued for recalculation.
                reg.Situacao = SituacoesNotaPrazo.Cancelada;
                Sessao.Update(reg);
            }
            else {
                bool salvarExtratoCliente = false;
                if (reg == null)
                    reg = new CartaFrete();

                // A positive EXTRATO_ID links the voucher to the local statement with that
                // back-office id and company. A null or zero value clears any link.
                int extratoId = Replicador.Field<Int32?>(dadosPF, "EXTRATO_ID").GetValueOrDefault();
                if (extratoId > 0) {
                    Int32 empresaExtratoId = Replicador.Field<Int32?>(dadosPF, "EMPRESA_EXTRATO_ID").GetValueOrDefault();
                    if (reg.Extrato == null || reg.Extrato.PFWinId != extratoId ||
                        reg.Extrato.EmpresaId != empresaExtratoId) {
                        c = Sessao.CreateCriteria<Extrato>();
                        c.Add(Restrictions.Eq("EmpresaId", empresaExtratoId));
                        c.Add(Restrictions.Eq("PFWinId", extratoId));
                        Extrato extrato = c.UniqueResult<Extrato>();
                        // A statement missing locally is replicated on its own with the key
                        // "empresa|extrato", and then the same criteria are run again. If it is
                        // still absent, the exception aborts this voucher before anything is
                        // saved.
                        if (extrato == null) {
                            //replica o extrato inexistente
                            replicarItemAvulsoDeRetaguardaParaCaixa(ItensReplicaveisForaDoEscopoPadrao.EXTRATO.ToString(), String.Format("{0}|{1}", empresaExtratoId, extratoId));
                            //segunda tentativa
                            extrato = c.UniqueResult<Extrato>();
                            if (extrato == null)
                                throw new Exception("Não foi encontrado no PFWin o Extrato com ID = " + extratoId.ToString() + " (EMPRESA " + empresaExtratoId.ToString() + ")");
                        }
                        // Only the local statement id is carried over, through a stub, and not the
                        // queried instance.
                        reg.Extrato = new Extrato { Id = extrato.Id };
                        salvarExtratoCliente = true;
                    }
                }
                else {
                    // A voucher with no statement in the source row loses any statement it was
                    // linked to.
                    if (reg.Extrato != null) {
                        reg.Extrato = null;
                        salvarExtratoCliente = true;
                    }
                }

                // The customer is handled like the statement: a positive PESSOA_ID links a stub
                // with that id, and null or zero removes the customer.
                int pessoaId = Replicador.Field<Int32?>(dadosPF, "PESSOA_ID").GetValueOrDefault();
                if (pessoaId > 0) {
                    if (reg.Cliente == null || reg.Cliente.Id != pessoaId) {
                        reg.Cliente = new Cliente { Id = pessoaId };
                        salvarExtratoCliente = true;
                    }
                }
                else {
                    if (reg.Cliente != null) {
                        reg.Cliente = null;
                        salvarExtratoCliente = true;
                    }
                }
                reg.DataFechamento = Replicador.Field<DateTime?>(dadosPF, "DAT_FECHAMENTO").GetValueOrDefault();
                reg.EmpresaId = Replicador.Field<int>(dadosPF, "EMPRESA_ID");
                reg.PFWinId = Replicador.Field<int>(dadosPF, "CARTA_FRETE_ID");
                // A positive RECIBO_PAGAMENTO_ID marks the voucher QUITADA. A null or zero value
                // marks it EM_ABERTO, even if it was settled before.
                reg.Situacao = Replicador.Field<Int32?>(dadosPF, "RECIBO_PAGAMENTO_ID").GetValueOrDefault() > 0 ? SituacoesNotaPrazo.Quitado : SituacoesNotaPrazo.EmAberto;
                reg.Valor = (Double)Replicador.Field<Decimal?>(dadosPF, "VAL_FRETE").GetValueOrDefault();
                reg.NumeroDocumento = Replicador.Field<string>(dadosPF, "NUM_DOCUMENTO");
                reg.DataMovimento = Replicador.Field<DateTime?>(dadosPF, "DAT_MOVIMENTO").GetValueOrDefault();
                reg.Turno = Replicador.Field<Int16>(dadosPF, "TURNO_ID");
                reg.NumeroPDV = (Int32)Replicador.Field<Int16?>(dadosPF, "PDV_ID").GetValueOrDefault();
                reg.Placa = Replicador.Field<string>(dadosPF, "PLACA_ID");
                reg.Marca = Replicador.Field<string>(dadosPF, "MARCA");
                reg.KM = Replicador.Field<Int32?>(dadosPF, "KM").GetValueOrDefault();
                reg.Motorista = Replicador.Field<string>(dadosPF, "MOTORISTA");
                reg.PesoChegada = (Double)Replicador.Field<Decimal?>(dadosPF, "PESO_CHEGADA").GetValueOrDefault();
                reg.DataInclusao = Replicador.Field<DateTime?>(dadosPF, "DAT_INCLUSAO").GetValueOrDefault();
                reg.TipoTexto = Replicador.Field<String>(dadosPF, "TIPO_CARTA_FRETE");
                if (!registroExiste) Sessao.Save(reg); else Sessao.Update(reg);
            }
            // The flush happens before the customer queue is updated, so a failed write throws and
            // no customer is queued for it.
            Sessao.Flush();
            //bugreport88232
            //recalcular posicao de credito dos clientes na API do motor
            if (!Replicador.ProcessandoReplicacaoInicial) {
                if (reg.Cliente != null && Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(reg.Cliente.Id) == false)
                    Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(reg.Cliente.Id);
                //se vier NOVO cliente de novo e exclui o anterior
                if (pessoaOld > 0 && (reg.Cliente == null || pessoaOld != reg.Cliente.Id)) {
                    //se clientes existentes na lista, ignora
                    if (Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(pessoaOld) == false)
                        Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(pessoaOld);
                }
            }
        }
    }
}
