using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using Melnorel.RenlaZa.Business;


namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class CaixaRetaguarda
    {
        private void processarRedeAdministradoraCartao(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria crit = Sessao.CreateCriteria(typeof(RedeAdministradoraCartao));
            crit.Add(Restrictions.IdEq(id.ToInt32()));
            RedeAdministradoraCartao redeAdmnistradoraCartao = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<RedeAdministradoraCartao>(Sessao, crit, 1);
            bool atualizacao = (redeAdmnistradoraCartao != null);

            // Caso a operação seja alteração mas o objeto não tenha sido encontrado na base remota, significa que a replicação foi parcial no momento que o dbf 
            // foi executado, logo os eventos de inclusão anteriores estão na tabela replica_pfwin. Por esta razão, em caso de inconsistencia como esta, os tipos de 
            // operação são tratados como inclusao.
            if (!atualizacao && tipo == TiposOperacaoReplicacao.Alteracao)
            {
                // Once it is treated as an inclusion, the code below creates a new object and
                // calls Save rather than Update.
                tipo = TiposOperacaoReplicacao.Inclusao;
            }

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (!atualizacao)
                {
                    // Deleting a record that is absent locally does nothing and does not flush.
                    return;
                }

                Sessao.Delete(redeAdmnistradoraCartao);
            }
            else
            {
                // When the record exists, the loaded instance is reused so that Update works on
                // the object already attached to the session.
                redeAdmnistradoraCartao = redeAdmnistradoraCartao ?? new RedeAdministradoraCartao();

                var campoIdRede = dadosPF.Field<Object>("REDE_ADMINISTRADORA_CARTAO_ID");
                // The id column may arrive as short or int. A short is unboxed and then widened,
                // because unboxing a boxed short straight to int throws InvalidCastException. Any
                // other type also throws.
                if (campoIdRede is short)
                    redeAdmnistradoraCartao.Id = (int)(short)campoIdRede;
                else
                    redeAdmnistradoraCartao.Id = (int)campoIdRede;

                redeAdmnistradoraCartao.Descricao = dadosPF.Field<string>("DESCRICAO");

                if (!atualizacao)
                {
                    Sessao.Save(redeAdmnistradoraCartao);
                }
                else
                {
                    Sessao.Update(redeAdmnistradoraCartao);
                }
            }

            // Each record is flushed right away so that later lookups in the same session,
            // including the ones for dependent records, see this change.
            Sessao.Flush();
        }

        private void processarRestricaoPessoa(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria crit = Sessao.CreateCriteria(typeof(Pessoa));
            crit.Add(Restrictions.IdEq(id.ToInt32()));
            Pessoa pessoa = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Pessoa>(Sessao, crit, 4);

            // A person who does not exist locally is ignored, and no person is created from a
            // restriction event.
            if (pessoa == null)
            {
                return;
            }
            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                // Only the Restricao flag is touched. A deletion clears it, and an inclusion or
                // change sets it. The row's other data is not read.
                pessoa.Restricao = false;
            }
            else
            {
                pessoa.Restricao = true;
            }

            Sessao.Update(pessoa);

            Sessao.Flush();
        }

        private void processarPerfilEmpresa(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria crit = Sessao.CreateCriteria(typeof(PerfilEmpresa));
            // This is matched on PerfilId, not on the primary key, so the incoming id is the
            // profile number. UniqueResult throws if more than one row has that PerfilId.
            crit.Add(Restrictions.Eq("this.PerfilId", id.ToInt32()));
            PerfilEmpresa perfilEmpresa = crit.UniqueResult<PerfilEmpresa>();
            // Here and in the other handlers, whether the record was found decides between Save
            // and Update, so this flag must reflect the final lookup.
            bool atualizacao = (perfilEmpresa != null);

            // Caso a operação seja alteração mas o objeto não tenha sido encontrado na base remota, significa que a replicação foi parcial no momento que o dbf 
            // foi executado, logo os eventos de inclusão anteriores estão na tabela replica_pfwin. Por esta razão, em caso de inconsistencia como esta, os tipos de 
            // operação são tratados como inclusao.
            if (!atualizacao && tipo == TiposOperacaoReplicacao.Alteracao)
            {
                tipo = TiposOperacaoReplicacao.Inclusao;
            }

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (!atualizacao)
                {
                    return;
                }

                // This parameter is mirrored into the local terminal parameter
                // AbrirTurnoSemFecharOAnterior for terminal 0. Deleting it resets the local value
                // to "N".
                if (perfilEmpresa.PerfilId == (int)PerfisLogicos.UtilizarRepostoSemPreenchimentoDoErrr53)
                    atualizarValorParametroCFWin_APartirReplicacaoPFWin(PerfisLogicos.AbrirTurnoSemFecharOAnterior, 0, "N");

                Sessao.Delete(perfilEmpresa);
            }
            else
            {
                perfilEmpresa = perfilEmpresa ?? new PerfilEmpresa();

                perfilEmpresa.PerfilId = dadosPF.Field<int>("PERFIL_EMPRESA_ID");
                perfilEmpresa.Valor = dadosPF.Field<string>("VALOR");

                // On insert or change the local parameter receives the same Valor that is stored
                // in PerfilEmpresa.
                if (perfilEmpresa.PerfilId == (int)PerfisLogicos.UtilizarRepostoSemPreenchimentoDoErrr53)
                    atualizarValorParametroCFWin_APartirReplicacaoPFWin(PerfisLogicos.AbrirTurnoSemFecharOAnterior, 0, perfilEmpresa.Valor);

                if (!atualizacao)
                {
                    Sessao.Save(perfilEmpresa);
                }
                else
                {
                    Sessao.Update(perfilEmpresa);
                }
            }

            Sessao.Flush();
        }

        /// <summary>
        /// Função que atualiza um valor de parâmetro do CFWin a partir da replicação de um parâmetro vindo do PFWin
        /// </summary>
        private void atualizarValorParametroCFWin_APartirReplicacaoPFWin(PerfisLogicos parametro, int numeroTerminal, string valor)
        {
            //garantir que perfil logico exista
            var perfilLogico = Sessao.CreateCriteria<PerfilLogico>().Add(Restrictions.IdEq((int)parametro)).UniqueResult<PerfilLogico>();
            // The local value update needs the logical profile row to exist. A missing row, or one
            // with Id not above zero, is replaced by an inactive placeholder of type "B" with the
            // same id.
            if (perfilLogico == null || perfilLogico.Id <= 0)
            {
                perfilLogico = new PerfilGenerico();
                perfilLogico.Id = (int)parametro;
                perfilLogico.Descricao = "Provisório";
                perfilLogico.Ativo = false;
                perfilLogico.TipoDado = "B";
                perfilLogico.OrdemDentroGrupo = 1;
                Sessao.Save(perfilLogico);
            }

            //persistir no local
            Perfil.AtualizarValorPerfil(Replicador.IdConexaoBancoDadosExecutandoReplicacao, parametro, numeroTerminal, valor);
        }

        private void processarPerfilRede(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria crit = Sessao.CreateCriteria(typeof(PerfilRede));
            crit.Add(Restrictions.Eq("this.PerfilId", id.ToInt32()));
            // PerfilRede is matched on PerfilId as well, and more than one match makes
            // UniqueResult throw.
            PerfilRede perfilRede = crit.UniqueResult<PerfilRede>();
            bool atualizacao = (perfilRede != null);

            // Caso a operação seja alteração mas o objeto não tenha sido encontrado na base remota, significa que a replicação foi parcial no momento que o dbf 
            // foi executado, logo os eventos de inclusão anteriores estão na tabela replica_pfwin. Por esta razão, em caso de inconsistencia como esta, os tipos de 
            // operação são tratados como inclusao.
            if (!atualizacao && tipo == TiposOperacaoReplicacao.Alteracao)
            {
                tipo = TiposOperacaoReplicacao.Inclusao;
            }

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (!atualizacao)
                {
                    return;
                }

                Sessao.Delete(perfilRede);
            }
            else
            {
                perfilRede = perfilRede ?? new PerfilRede();
                
                perfilRede.PerfilId = dadosPF.Field<int>("PERFIL_REDE_ID");
                perfilRede.Valor = dadosPF.Field<string>("VALOR");
               

                if (!atualizacao)
                {
                    Sessao.Save(perfilRede);
                }
                else
                {
                    Sessao.Update(perfilRede);
                }
            }

            Sessao.Flush();
        }

        private void processarTipoReceita(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria crit = Sessao.CreateCriteria(typeof(TipoReceita));
            crit.Add(Restrictions.IdEq(id.ToInt32()));
            TipoReceita tipoReceita = crit.UniqueResult<TipoReceita>();
            bool atualizacao = (tipoReceita != null);

            // Caso a operação seja alteração mas o objeto não tenha sido encontrado na base remota, significa que a replicação foi parcial no momento que o dbf 
            // foi executado, logo os eventos de inclusão anteriores estão na tabela replica_pfwin. Por esta razão, em caso de inconsistencia como esta, os tipos de 
            // operação são tratados como inclusao.
            if (!atualizacao && tipo == TiposOperacaoReplicacao.Alteracao)
            {
                tipo = TiposOperacaoReplicacao.Inclusao;
            }

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (!atualizacao)
                {
                    return;
                }

                Sessao.Delete(tipoReceita);
            }
            else
            {
                tipoReceita = tipoReceita ?? new TipoReceita();
                
                tipoReceita.Id = dadosPF.Field<int>("RECEITA_ID");
                tipoReceita.Descricao = dadosPF.Field<string>("DESCRICAO");
                tipoReceita.GerarResultadoOperacional = dadosPF.Field<string>("GERAR_RESULTADO_OPERACIONAL");
                var temp = dadosPF.Field<string>("SN_INTEGRACAO_CONTABIL");
                // Only "S", in either case, gives true. Null or any other text gives false.
                tipoReceita.IntegracaoContabil = (temp != null && temp.ToUpper() == "S" ? true : false);

                // A null flag counts as 0, and only the value 1 enables cash register postings.
                var perm = dadosPF.Field<short?>("PERMITIR_LANCAMENTO_CAIXA") ?? 0;
                tipoReceita.PermitirLancamentoNoCaixa = (perm == 1 ? true : false);
                
                object subTipo = dadosPF.Field<object>("SUB_TIPO_RECEITA");

                // The subtype column's type is not fixed. A short is used as is, an int is
                // narrowed, and anything else is parsed from its text. Null gives subtype 0.
                short subTipoShort = 0;
                if (subTipo != null)
                {
                    if (subTipo is short)
                    {
                        subTipoShort = (subTipo as short?) ?? 0;
                    }
                    else if (subTipo is int)
                    {
                        // Narrowing an int above 32767 wraps silently, because this runs in an
                        // unchecked context by default.
                        subTipoShort = (short)((subTipo as int?) ?? 0);
                    }
                    else
                    {
                        subTipoShort = subTipo.ToString().ToInt16();
                    }
                }

                // The enum cast does no range check, so a number with no named SubtipoReceita
                // member is stored as it is.
                SubtipoReceita the = (SubtipoReceita)subTipoShort;
                tipoReceita.Subtipo = the;

                if (!atualizacao)
                {
                    Sessao.Save(tipoReceita);
                }
                else
                {
                    Sessao.Update(tipoReceita);
                }
            }

            Sessao.Flush();
        }

        private void processarDespesaNivel3(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria crit = Sessao.CreateCriteria(typeof(DespesaNivel3));
            crit.Add(Restrictions.IdEq(id.ToInt32()));
            DespesaNivel3 despesaNivel3 = crit.UniqueResult<DespesaNivel3>();
            bool atualizacao = (despesaNivel3 != null);

            // Caso a operação seja alteração mas o objeto não tenha sido encontrado na base remota, significa que a replicação foi parcial no momento que o dbf 
            // foi executado, logo os eventos de inclusão anteriores estão na tabela replica_pfwin. Por esta razão, em caso de inconsistencia como esta, os tipos de 
            // operação são tratados como inclusao.
            if (!atualizacao && tipo == TiposOperacaoReplicacao.Alteracao)
            {
                tipo = TiposOperacaoReplicacao.Inclusao;
            }

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (!atualizacao)
                {
                    return;
                }

                Sessao.Delete(despesaNivel3);
            }
            else
            {
                despesaNivel3 = despesaNivel3 ?? new DespesaNivel3();
                
                despesaNivel3.Id = dadosPF.Field<int>("DESPESA_NIVEL3_ID");
                despesaNivel3.Descricao = dadosPF.Field<string>("DESCRICAO");
                despesaNivel3.EmissaoPag = dadosPF.Field<string>("PRM_EMISSAO_PAG");
                despesaNivel3.FluxoCaixa = dadosPF.Field<string>("PRM_FLUXO_CAIXA");
                despesaNivel3.DespesaUnica = dadosPF.Field<string>("PRM_DESPESA_UNICA");
                despesaNivel3.CompraCombustivel = dadosPF.Field<string>("PRM_COMPRA_COMBUSTIVEL");
                var temp = dadosPF.Field<string>("SN_INTEGRACAO_CONTABIL");
                despesaNivel3.IntegracaoContabil = (temp != null && temp.ToUpper() == "S" ? true : false);

                var perm = dadosPF.Field<short?>("PERMITIR_LANCAMENTO_CAIXA") ?? 0;
                despesaNivel3.PermitirLancamentoNoCaixa = (perm == 1 ? true : false);

                int despesaNivel2Id = dadosPF.Field<int>("DESPESA_NIVEL2_ID");
                // The parent reference is replaced only when the parent id changes. The new
                // reference carries only the Id, and DespesaNivel2 itself is not loaded or
                // validated here.
                if (despesaNivel3.DespesaNivel2 == null || despesaNivel3.DespesaNivel2.Id != despesaNivel2Id)
                {
                    despesaNivel3.DespesaNivel2 = new DespesaNivel2() { Id = despesaNivel2Id };
                }

                if (!atualizacao)
                {
                    Sessao.Save(despesaNivel3);
                }
                else
                {
                    Sessao.Update(despesaNivel3);
                }
            }

            Sessao.Flush();
        }

        private void processarDespesaNivel2(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria crit = Sessao.CreateCriteria(typeof(DespesaNivel2));
            crit.Add(Restrictions.IdEq(id.ToInt32()));
            DespesaNivel2 despesaNivel2 = crit.UniqueResult<DespesaNivel2>();
            bool atualizacao = (despesaNivel2 != null);

            // Caso a operação seja alteração mas o objeto não tenha sido encontrado na base remota, significa que a replicação foi parcial no momento que o dbf 
            // foi executado, logo os eventos de inclusão anteriores estão na tabela replica_pfwin. Por esta razão, em caso de inconsistencia como esta, os tipos de 
            // operação são tratados como inclusao.
            if (!atualizacao && tipo == TiposOperacaoReplicacao.Alteracao)
            {
                tipo = TiposOperacaoReplicacao.Inclusao;
            }

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (!atualizacao)
                {
                    return;
                }

                Sessao.Delete(despesaNivel2);
            }
            else
            {
                despesaNivel2 = despesaNivel2 ?? new DespesaNivel2();
                
                despesaNivel2.Id = dadosPF.Field<int>("DESPESA_NIVEL2_ID");
                despesaNivel2.Descricao = dadosPF.Field<string>("DESCRICAO");
                int despesaNivel1Id = dadosPF.Field<int>("DESPESA_NIVEL1_ID");
                // This uses the same rule as level 3: a stub DespesaNivel1 holding only the Id
                // replaces the parent only when the parent id differs.
                if (despesaNivel2.DespesaNivel1 == null || despesaNivel2.DespesaNivel1.Id != despesaNivel1Id)
                {
                    despesaNivel2.DespesaNivel1 = new DespesaNivel1() { Id = despesaNivel1Id };
                }

                if (!atualizacao)
                {
                    Sessao.Save(despesaNivel2);
                }
                else
                {
                    Sessao.Update(despesaNivel2);
                }
            }

            Sessao.Flush();
        }

        private void processarDespesaNivel1(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria crit = Sessao.CreateCriteria(typeof(DespesaNivel1));
            crit.Add(Restrictions.IdEq(id.ToInt32()));
            DespesaNivel1 despesaNivel1 = crit.UniqueResult<DespesaNivel1>();
            bool atualizacao = (despesaNivel1 != null);

            // Caso a operação seja alteração mas o objeto não tenha sido encontrado na base remota, significa que a replicação foi parcial no momento que o dbf 
            // foi executado, logo os eventos de inclusão anteriores estão na tabela replica_pfwin. Por esta razão, em caso de inconsistencia como esta, os tipos de 
            // operação são tratados como inclusao.
            if (!atualizacao && tipo == TiposOperacaoReplicacao.Alteracao)
            {
                tipo = TiposOperacaoReplicacao.Inclusao;
            }

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (!atualizacao)
                {
                    return;
                }

                Sessao.Delete(despesaNivel1);
            }
            else
            {
                despesaNivel1 = despesaNivel1 ?? new DespesaNivel1();
                
                despesaNivel1.Id = dadosPF.Field<int>("DESPESA_NIVEL1_ID");
                despesaNivel1.Descricao = dadosPF.Field<string>("DESCRICAO");
                despesaNivel1.GerarResultadoOperacional = dadosPF.Field<string>("GERAR_RESULTADO_OPERACIONAL");

                if (!atualizacao)
                {
                    Sessao.Save(despesaNivel1);
                }
                else
                {
                    Sessao.Update(despesaNivel1);
                }
            }

            Sessao.Flush();
        }

        private void processarMovimentoEncerrantes(DataRow dadosPF)
        {
            // A reading with a null or non-positive BICO_ID is skipped, because it cannot be tied
            // to a nozzle.
            int bicoId = dadosPF.Field<Int16?>("BICO_ID") ?? 0;
            if (bicoId <= 0)
            {
                return;
            }

            //verificar se ja existe encerrante de fechamento para o bico
            ICriteria crit = Sessao.CreateCriteria(typeof(EncerranteTurno));
            crit.Add(Restrictions.Eq("Bico.Id", bicoId));
            // Capping the result at one row keeps UniqueResult from throwing when a nozzle already
            // has several readings.
            crit.SetMaxResults(1);
            EncerranteTurno eTurno = crit.UniqueResult<EncerranteTurno>();
            // Only the first closing reading of a nozzle is stored. Later events for a nozzle that
            // already has one are ignored and never update it.
            if (eTurno != null)
            {
                return;
            }

            //gravar encerrante de fechamento
            eTurno = eTurno ?? new EncerranteTurno();

            eTurno.Bico = new Bico() { Id = bicoId };
            eTurno.Combustivel = new Combustivel() { Id = (int)(dadosPF.Field<Int16?>("COMBUSTIVEL_ID") ?? 0) };
            // A null DAT_MOVIMENTO is stored as DateTime.MinValue. Missing fuel, tank or turno
            // values become 0.
            eTurno.DataMovimento = dadosPF.Field<DateTime?>("DAT_MOVIMENTO") ?? new DateTime();
            // Litres arrive as decimal and are stored as double, so values with many decimal
            // places may lose precision.
            eTurno.EncerranteFinal = (double)(dadosPF.Field<decimal?>("ENC_FECHAMENTO_LTS") ?? 0);
            eTurno.Turno = dadosPF.Field<Int16?>("TURNO_ID") ?? 0;
            eTurno.Tanque = new Tanque() { Id = (int)(dadosPF.Field<Int16?>("TANQUE_ID") ?? 0) };
            eTurno.Afericao = (double)(dadosPF.Field<decimal?>("QTD_AFERICAO") ?? 0);

            Sessao.Save(eTurno);

            Sessao.Flush();
        }

        private void processarTipoModalidadeCaixa(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria crit = Sessao.CreateCriteria(typeof(TipoModalidadeCaixa));
            crit.Add(Restrictions.IdEq(id.ToInt32()));
            TipoModalidadeCaixa tipoModalidadeCaixa = crit.UniqueResult<TipoModalidadeCaixa>();
            bool atualizacao = (tipoModalidadeCaixa != null);

            // Caso a operação seja alteração mas o objeto não tenha sido encontrado na base remota, significa que a replicação foi parcial no momento que o dbf 
            // foi executado, logo os eventos de inclusão anteriores estão na tabela replica_pfwin. Por esta razão, em caso de inconsistencia como esta, os tipos de 
            // operação são tratados como inclusao.
            if (!atualizacao && tipo == TiposOperacaoReplicacao.Alteracao)
            {
                tipo = TiposOperacaoReplicacao.Inclusao;
            }

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (!atualizacao)
                {
                    return;
                }

                Sessao.Delete(tipoModalidadeCaixa);
            }
            else
            {
                tipoModalidadeCaixa = tipoModalidadeCaixa ?? new TipoModalidadeCaixa();
                
                tipoModalidadeCaixa.Id = dadosPF.Field<int>("TIPO_MODALIDADE_CAIXA_ID");
                tipoModalidadeCaixa.Descricao = dadosPF.Field<string>("DESCRICAO");
                string temp = dadosPF.Field<string>("SN_UTILIZADO");
                // Only "S", in either case, marks the mode as used, and null counts as not used.
                tipoModalidadeCaixa.Utilizado = (temp != null && temp.ToUpper() == "S" ? true : false);
                temp = dadosPF.Field<string>("PRM_OPERACAO");
                // Only "D", in either case, gives Debito. Null, empty or any other text gives
                // Credito.
                tipoModalidadeCaixa.NaturezaFinanceira = (temp != null && temp.ToUpper() == "D" ? NaturezasFinanceiras.Debito : NaturezasFinanceiras.Credito);

                if (!atualizacao)
                {
                    Sessao.Save(tipoModalidadeCaixa);
                }
                else
                {
                    Sessao.Update(tipoModalidadeCaixa);
                }
            }

            Sessao.Flush();
        }

        private void processarTipoRetirada(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria crit = Sessao.CreateCriteria(typeof(TipoRetirada));
            crit.Add(Restrictions.IdEq(id.ToInt32()));
            TipoRetirada tipoRetirada = crit.UniqueResult<TipoRetirada>();
            bool atualizacao = (tipoRetirada != null);

            // Caso a operação seja alteração mas o objeto não tenha sido encontrado na base remota, significa que a replicação foi parcial no momento que o dbf 
            // foi executado, logo os eventos de inclusão anteriores estão na tabela replica_pfwin. Por esta razão, em caso de inconsistencia como esta, os tipos de 
            // operação são tratados como inclusao.
            if (!atualizacao && tipo == TiposOperacaoReplicacao.Alteracao)
            {
                tipo = TiposOperacaoReplicacao.Inclusao;
            }

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (!atualizacao)
                {
                    return;
                }

                Sessao.Delete(tipoRetirada);
            }
            else
            {
                tipoRetirada = tipoRetirada ?? new TipoRetirada();
                
                // RETIRADA_TIPO_ID is read as a non-nullable short, so a null value or an
                // int-typed column throws here.
                tipoRetirada.Id = dadosPF.Field<short>("RETIRADA_TIPO_ID");
                tipoRetirada.Descricao = dadosPF.Field<string>("DESCRICAO");
                tipoRetirada.DescricaoAbreviada = dadosPF.Field<string>("DESCRICAO_ABREVIADA");

                if (!atualizacao)
                {
                    Sessao.Save(tipoRetirada);
                }
                else
                {
                    Sessao.Update(tipoRetirada);
                }
            }

            Sessao.Flush();
        }

        private void processarCartaFrete(DataRow dadosPF, string id, TiposOperacaoReplicacao tipo)
        {
            ICriteria crit = Sessao.CreateCriteria(typeof(CartaFrete));
            // The id has the form "empresa|cartaFreteId". For example, "3|1520" gives EmpresaId 3
            // and PFWinId 1520. An id without a '|' makes ids[1] throw IndexOutOfRangeException.
            var ids = id.Split('|');
            crit.Add(Restrictions.Eq("EmpresaId", ids[0].ToInt32()));
            crit.Add(Restrictions.Eq("PFWinId", ids[1].ToInt32()));
            CartaFrete cartaFrete = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<CartaFrete>(Sessao, crit, 3);
            bool atualizacao = cartaFrete != null;

            // Caso a carta de frete não seja encontrada, e a tabela DADOSDBF esteja populada com 
            // os dados necessários para identificação de um objeto único, realiza nova tentativa de localização a partir desses dados
            if (!atualizacao && dadosPF != null)
            {
                // The fallback lookup runs only when CFWIN_ID, PDV_ID and EMPRESA_ID are all
                // positive. A null DAT_MOVIMENTO becomes DateTime.MinValue in the criteria and
                // will only match a letter stored with that date.
                if (dadosPF.Field<int?>("CFWIN_ID").GetValueOrDefault() > 0 && dadosPF.Field<short?>("PDV_ID").GetValueOrDefault() > 0 && dadosPF.Field<int?>("EMPRESA_ID").GetValueOrDefault() > 0)
                {
                    crit = Sessao.CreateCriteria(typeof(CartaFrete));
                    crit.Add(Restrictions.IdEq(dadosPF.Field<int?>("CFWIN_ID").GetValueOrDefault()));
                    // NumeroPDV is compared as int, so the short column is widened before it goes
                    // into the criteria.
                    crit.Add(Restrictions.Eq("NumeroPDV", (int)dadosPF.Field<short?>("PDV_ID").GetValueOrDefault()));
                    crit.Add(Restrictions.Eq("DataMovimento", dadosPF.Field<DateTime?>("DAT_MOVIMENTO").GetValueOrDefault()));
                    crit.Add(Restrictions.Eq("EmpresaId", dadosPF.Field<int?>("EMPRESA_ID").GetValueOrDefault()));
                    cartaFrete = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<CartaFrete>(Sessao, crit, 3);
                    atualizacao = cartaFrete != null;
                }
            }

            // This is captured before the fields below overwrite Cliente, because it is the only
            // record of the customer the letter had before this change.
            int idClienteOriginalCartaFrete = (cartaFrete != null && cartaFrete.Cliente != null ? cartaFrete.Cliente.Id : 0);

            // Caso a operação seja alteração mas o objeto não tenha sido encontrado na base remota, significa que a replicação foi parcial no momento que o dbf 
            // foi executado, logo os eventos de inclusão anteriores estão na tabela replica_pfwin. Por esta razão, em caso de inconsistencia como esta, os tipos de 
            // operação são tratados como inclusao.
            if (!atualizacao && tipo == TiposOperacaoReplicacao.Alteracao)
            {
                tipo = TiposOperacaoReplicacao.Inclusao;
            }

            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                if (!atualizacao)
                {
                    return;
                }

                // A deleted letter is kept and marked Cancelada rather than removed, so it stays
                // available locally with that status.
                cartaFrete.Situacao = SituacoesNotaPrazo.Cancelada;
                Sessao.Update(cartaFrete);
            }
            else
            {
                cartaFrete = cartaFrete ?? new CartaFrete();
                var extratoId = dadosPF.Field<int?>("EXTRATO_ID").GetValueOrDefault();
                if (extratoId <= 0)
                {
                    // An EXTRATO_ID that is null or not positive detaches the letter from any
                    // extract it had.
                    if (cartaFrete.Extrato != null) cartaFrete.Extrato = null;
                }
                else
                {
                    var empresaExtrato = dadosPF.Field<int?>("EMPRESA_EXTRATO_ID").GetValueOrDefault();
                    // The extract is looked up again only when its PFWin id or its company differs
                    // from the current one, which avoids a query on every update.
                    if (cartaFrete.Extrato == null || cartaFrete.Extrato.PFWinId != extratoId || cartaFrete.Extrato.EmpresaId != empresaExtrato)
                    {
                        ICriteria criteriaExtrato = Sessao.CreateCriteria(typeof(Extrato));
                        criteriaExtrato.Add(Restrictions.Eq("EmpresaId", empresaExtrato));
                        criteriaExtrato.Add(Restrictions.Eq("PFWinId", extratoId));
                        Extrato extrato = criteriaExtrato.UniqueResult<Extrato>();

                        if (extrato == null)
                        {
                            // A missing extract is pulled in on demand with the same "empresa|id"
                            // key format, and then the same criteria is run again. If it is still
                            // absent, the exception aborts this letter.
                            replicarItemAvulsoDeRetaguardaParaCaixa("EXTRATO", String.Format("{0}|{1}", empresaExtrato, extratoId));

                            extrato = criteriaExtrato.UniqueResult<Extrato>();

                            if (extrato == null)
                                throw new Exception("Não foi encontrado no PFWin o Extrato com ID = " + extratoId.ToString() + " (EMPRESA " + empresaExtrato.ToString() + ")");
                        }

                        // Only the local Id is carried over, so the letter references the extract
                        // found above without copying its other fields.
                        cartaFrete.Extrato = new Extrato() { Id = extrato.Id };
                    }
                }

                var pessoaId = dadosPF.Field<int?>("PESSOA_ID").GetValueOrDefault();
                if (pessoaId <= 0)
                {
                    // A PESSOA_ID that is null or not positive leaves the letter without a
                    // customer. Line 684 then queues no new customer, but line 687 still queues
                    // the old one.
                    if (cartaFrete.Cliente != null) cartaFrete.Cliente = null;
                }
                else
                {
                    if (cartaFrete.Cliente == null || cartaFrete.Cliente.Id != pessoaId)
                        cartaFrete.Cliente = new Cliente() { Id = pessoaId };
                }

                cartaFrete.DataFechamento = dadosPF.Field<DateTime?>("DAT_FECHAMENTO").GetValueOrDefault();
                cartaFrete.EmpresaId = dadosPF.Field<int>("EMPRESA_ID");
                cartaFrete.PFWinId = dadosPF.Field<int>("CARTA_FRETE_ID");
                // Status is derived from the receipt. Any positive RECIBO_PAGAMENTO_ID gives
                // Baixada, and null or zero gives EmAberto. Cancelada is set only by the deletion
                // branch.
                cartaFrete.Situacao = (dadosPF.Field<int?>("RECIBO_PAGAMENTO_ID").GetValueOrDefault() > 0 ? SituacoesNotaPrazo.Baixada : SituacoesNotaPrazo.EmAberto);
                cartaFrete.Valor = (double)(dadosPF.Field<decimal?>("VAL_FRETE").GetValueOrDefault());
                cartaFrete.NumeroDocumento = dadosPF.Field<string>("NUM_DOCUMENTO");
                cartaFrete.DataMovimento = dadosPF.Field<DateTime?>("DAT_MOVIMENTO").GetValueOrDefault();
                // TURNO_ID is read as non-nullable, so a null turno throws here instead of
                // defaulting to zero.
                cartaFrete.Turno = dadosPF.Field<short>("TURNO_ID");
                cartaFrete.NumeroPDV = dadosPF.Field<short?>("PDV_ID").GetValueOrDefault();
                cartaFrete.Placa = dadosPF.Field<string>("PLACA_ID");
                cartaFrete.Marca = dadosPF.Field<string>("MARCA");
                cartaFrete.KM = dadosPF.Field<int?>("KM").GetValueOrDefault();
                cartaFrete.Motorista = dadosPF.Field<string>("MOTORISTA");
                cartaFrete.PesoChegada = (double)(dadosPF.Field<decimal?>("PESO_CHEGADA").GetValueOrDefault());
                cartaFrete.DataInclusao = dadosPF.Field<DateTime?>("DAT_INCLUSAO").GetValueOrDefault();
                cartaFrete.TipoTexto = dadosPF.Field<string>("TIPO_CARTA_FRETE");


                if (!atualizacao)
                {
                    Sessao.Save(cartaFrete);
                }
                else
                {
                    Sessao.Update(cartaFrete);
                }
            }

            // The flush comes before the queueing below, but the queue only needs ids, so the
            // order matters just for when the database sees the letter.
            Sessao.Flush();

            //será executado na conclusão para aumentar performance
            if (!Replicador.ProcessandoReplicacaoInicial)
            {
                // Credit recalculation is only queued outside the initial replication; during the
                // initial run it is left for the conclusion step, so nothing is added to the list
                // here. Each id is added at most once.
                if (cartaFrete.Cliente != null && !Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(cartaFrete.Cliente.Id))
                    Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(cartaFrete.Cliente.Id);

                // When the letter moved to another customer or lost its customer, the previous
                // customer's credit position changes too, so that id is queued as well. Example:
                // customer 10 becomes 25, and both 25 and 10 are queued.
                if (idClienteOriginalCartaFrete > 0 && (cartaFrete.Cliente == null || idClienteOriginalCartaFrete != cartaFrete.Cliente.Id) && !Replicador.ListaIdsClientesRecalcularPosicaoCredito.Contains(idClienteOriginalCartaFrete))
                    Replicador.ListaIdsClientesRecalcularPosicaoCredito.Add(idClienteOriginalCartaFrete);
            }
        }
    }
}
