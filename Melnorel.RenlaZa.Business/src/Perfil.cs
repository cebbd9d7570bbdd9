/*
 * Reads setting groups and settings through NHibernate criteria and writes setting values back
 * through the shared `Sistema.Sessao`. Read methods trim each loaded setting's `Valores` to the
 * entries that apply here. For generic settings that means this terminal or no terminal. For
 * nozzle settings it means this station cover or no cover. Whether the app runs as PDA
 * (`Data.CacheDados.ExecutandoAplicativoPDA`), combined with the setting's
 * `VisibilidadePorTipoTerminal`, decides whether any values are shown at all. `GravarPerfil` is
 * the write entry point: it clamps the value, then routes it to a per-terminal, system-wide,
 * per-fuel or per-nozzle writer. Each writer runs one transaction that either updates the matching
 * value or saves a new one and adds it to the in-memory set.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using FirebirdSql.Data.FirebirdClient;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;

using Melnorel.RenlaZa.Data;
using Enum = Melnorel.RenlaZa.Data.Enum;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
    public partial class Perfil
    {
        #region Métodos

        /// <summary>
        /// Returns every setting group ordered by `Ordem`, with `GrupoPerfilPai` fetched eagerly so
        /// callers can walk up the parent chain after the query.
        /// </summary>
        public static List<GrupoPerfil> ObterListaGrupoPerfil()
        {
            ICriteria criteria = obterCriteriaPesquisaGrupoPerfil().SetResultTransformer(
                    new FullAliasToBeanResultTransformer(typeof(GrupoPerfil)))
                    .SetFetchMode("GrupoPerfilPai", FetchMode.Eager)
                    .AddOrder(Order.Asc("Ordem"));
            IList<GrupoPerfil> listaGrupoPerfil = criteria.List<GrupoPerfil>();
            // The session call comes after `List` has materialized the results, so the returned
            // groups are already loaded.
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
            return listaGrupoPerfil.ToList<GrupoPerfil>();
        }

        public static List<PerfilLogico> ObterListaPerfilLogico()
        {
            // Passing null means no group restriction, so every logical setting is returned.
            return ObterListaPerfilLogico(null);
        }

        public static List<PerfilLogico> ObterListaPerfilLogico(GrupoPerfil grupoPerfil)
        {
            ICriteria criteria = obterCriteriaPesquisaPerfilLogico().SetResultTransformer(
                    new FullAliasToBeanResultTransformer(typeof(PerfilLogico)));
            // The restriction compares the `GrupoPerfil` property against the given entity.
            if (grupoPerfil != null)
                criteria.Add(NHibernate.Criterion.Restrictions.Eq("GrupoPerfil", grupoPerfil));
            // `Valores` and `Grupo` are fetched eagerly and results are ordered by their position
            // inside the group.
            criteria.SetFetchMode("Valores", FetchMode.Eager).SetFetchMode("Grupo", FetchMode.Eager).AddOrder(Order.Asc("OrdemDentroGrupo"));
            IList<PerfilLogico> listaPerfilLogico = criteria.List<PerfilLogico>();
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
            return listaPerfilLogico.ToList<PerfilLogico>();
        }

        /// <summary>
        /// Loads generic settings with their values. Filtering by terminal happens only when
        /// `idTerminal` is positive and the list is non-empty; otherwise values come back exactly
        /// as loaded.
        /// </summary>
        public static List<PerfilGenerico> ObterListaPerfilGenerico(int idTerminal)
        {
            ICriteria criteria = obterCriteriaPesquisaPerfilComValores(Enum.TipoPerfil.Generico)
                    .SetResultTransformer(
                    new FullAliasToBeanResultTransformer(typeof(PerfilGenerico)));
            criteria.SetFetchMode("Valores", FetchMode.Eager).AddOrder(Order.Asc("OrdemDentroGrupo"));
            IList<PerfilGenerico> listaPerfilGenerico = criteria.List<PerfilGenerico>();
            // An `idTerminal` of 0 or less skips the per-terminal filtering, so every stored value
            // stays attached.
            if (!Util.IsNullOrEmpty(listaPerfilGenerico) && idTerminal > 0)
            {
                foreach (PerfilGenerico perfil in listaPerfilGenerico)
                    perfil.Valores = extrairApenasValoresTerminalSolicitado(perfil, idTerminal);
            }
            return listaPerfilGenerico.ToList<PerfilGenerico>();
        }

        public static PerfilGenerico ObterPerfilGenerico(Enum.PerfisLogicos perfil, int idTerminal)
        {
            ICriteria criteria = obterCriteriaPesquisaPerfilComValores(Enum.TipoPerfil.Generico);
            // Matches the setting whose Id equals the integer value of the `PerfisLogicos` member.
            criteria.Add(NHibernate.Criterion.Restrictions.Eq("this.Id", (int)perfil));
            criteria.SetResultTransformer(
                    new FullAliasToBeanResultTransformer(typeof(PerfilGenerico)));
            // `UniqueResult` yields null when no row matches, and NHibernate throws when more than
            // one does.
            PerfilGenerico returnValue = criteria.UniqueResult<PerfilGenerico>();
            // Unlike the list method, this filters even when `idTerminal` is 0. Then only values
            // tied to no terminal survive, because a value with PDV Id 4 is linked and 4 != 0.
            if (returnValue != null)
                returnValue.Valores = extrairApenasValoresTerminalSolicitado(returnValue, idTerminal);
            return returnValue;
        }

        /// <summary>
        /// Builds a new ordered set holding only values that apply to `idTerminal`. The loaded set
        /// is not changed; callers assign the result back to `Valores`.
        /// </summary>
        private static Iesi.Collections.Generic.OrderedSet<ValorPerfil> extrairApenasValoresTerminalSolicitado(PerfilGenerico pg, int idTerminal)
        {
            // Visibility gate: when running as PDA with `ApenasTerminal`, or not as PDA with
            // `ApenasCentral`, the setting gets an empty value set.
            if ((Data.CacheDados.ExecutandoAplicativoPDA && pg.VisibilidadePorTipoTerminal == Enum.TiposFuncionamentoPerfilTerminal.ApenasTerminal)
                || (!Data.CacheDados.ExecutandoAplicativoPDA && pg.VisibilidadePorTipoTerminal == Enum.TiposFuncionamentoPerfilTerminal.ApenasCentral))
                return new Iesi.Collections.Generic.OrderedSet<ValorPerfil>();
            // Keeps values with Id > 0 that are linked to no terminal (PDA and PDV both null or Id
            // 0), plus values whose PDA, or PDV when not running as PDA, has Id `idTerminal`.
            // Example with `idTerminal` 3 off PDA: PDV 3 is kept, PDV 5 is dropped, and an
            // unlinked value is kept.
            if (Data.CacheDados.ExecutandoAplicativoPDA)
                return new Iesi.Collections.Generic.OrderedSet<ValorPerfil>(pg.Valores.Where(v => v != null && v.Id > 0 && (!((v.PDA != null && v.PDA.Id != 0) || (v.PDV != null && v.PDV.Id != 0)) || (v.PDA != null && v.PDA.Id == idTerminal))).ToList<ValorPerfil>());
            else
                return new Iesi.Collections.Generic.OrderedSet<ValorPerfil>(pg.Valores.Where(v => v != null && v.Id > 0 && (!((v.PDA != null && v.PDA.Id != 0) || (v.PDV != null && v.PDV.Id != 0)) || (v.PDV != null && v.PDV.Id == idTerminal))).ToList<ValorPerfil>());
        }

        /// <summary>
        /// Applies the same visibility gate as the generic filter, then drops values lacking a fuel
        /// with positive Id.
        /// </summary>
        private static Iesi.Collections.Generic.OrderedSet<ValorPerfilCombustivel> extrairValoresValidos(PerfilCombustivel pc)
        {
            if ((Data.CacheDados.ExecutandoAplicativoPDA && pc.VisibilidadePorTipoTerminal == Enum.TiposFuncionamentoPerfilTerminal.ApenasTerminal)
                || (!Data.CacheDados.ExecutandoAplicativoPDA && pc.VisibilidadePorTipoTerminal == Enum.TiposFuncionamentoPerfilTerminal.ApenasCentral))
                return new Iesi.Collections.Generic.OrderedSet<ValorPerfilCombustivel>();
            return new Iesi.Collections.Generic.OrderedSet<ValorPerfilCombustivel>(pc.Valores.Where(v => v != null && v.Combustivel != null && v.Combustivel.Id > 0).ToList<ValorPerfilCombustivel>());
        }

        /// <summary>
        /// Applies the same visibility gate, then keeps values whose nozzle has positive Id.
        /// </summary>
        private static Iesi.Collections.Generic.OrderedSet<ValorPerfilBico> extrairValoresValidos(PerfilBico pb)
        {
            if ((Data.CacheDados.ExecutandoAplicativoPDA && pb.VisibilidadePorTipoTerminal == Enum.TiposFuncionamentoPerfilTerminal.ApenasTerminal)
                || (!Data.CacheDados.ExecutandoAplicativoPDA && pb.VisibilidadePorTipoTerminal == Enum.TiposFuncionamentoPerfilTerminal.ApenasCentral))
                return new Iesi.Collections.Generic.OrderedSet<ValorPerfilBico>();
            // A nozzle with no cover (null or Id <= 0) is always kept. Otherwise its cover Id must
            // equal `Sistema.NumeroCobertura`: with cover number 1, a nozzle on cover 1 stays and
            // one on cover 2 is dropped.
            return new Iesi.Collections.Generic.OrderedSet<ValorPerfilBico>(pb.Valores.Where(v => v != null && v.Bico != null && v.Bico.Id > 0 && (!(v.Bico.Cobertura != null && v.Bico.Cobertura.Id > 0) || v.Bico.Cobertura.Id == Sistema.NumeroCobertura)).ToList<ValorPerfilBico>());
        }

        public static List<PerfilCombustivel> ObterListaPerfilCombustivel()
        {
            ICriteria criteria = obterCriteriaPesquisaPerfilComValores(Enum.TipoPerfil.Combustivel)
                .SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(PerfilCombustivel)));
            // `Valores` is fetched eagerly so `extrairValoresValidos` can read it without further
            // lazy loads.
            criteria.SetFetchMode("Valores", FetchMode.Eager).AddOrder(Order.Asc("OrdemDentroGrupo"));
            IList<PerfilCombustivel> listaPerfilCombustivel = criteria.List<PerfilCombustivel>();
            // Every fuel setting is filtered; there is no terminal argument here.
            if (!Util.IsNullOrEmpty(listaPerfilCombustivel))
            {
                foreach (PerfilCombustivel pc in listaPerfilCombustivel)
                    pc.Valores = extrairValoresValidos(pc);
            }
            return listaPerfilCombustivel.ToList<PerfilCombustivel>();
        }

        /// <summary>
        /// Same flow as the fuel list, but the nozzle filter also depends on
        /// `Sistema.NumeroCobertura`.
        /// </summary>
        public static List<PerfilBico> ObterListaPerfilBico()
        {
            ICriteria criteria = obterCriteriaPesquisaPerfilComValores(Enum.TipoPerfil.Bico)
                    .SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(PerfilBico)));
            criteria.SetFetchMode("Valores", FetchMode.Eager).AddOrder(Order.Asc("OrdemDentroGrupo"));
            IList<PerfilBico> listaPerfilBico = criteria.List<PerfilBico>();
            if (!Util.IsNullOrEmpty(listaPerfilBico))
            {
                foreach (PerfilBico pb in listaPerfilBico)
                    pb.Valores = extrairValoresValidos(pb);
            }
            return listaPerfilBico.ToList<PerfilBico>();
        }

        /// <summary>
        /// Entry point for saving one setting value. `idTerminal` is read only for terminal-bound
        /// generic settings, and `objetoPai` only for fuel and nozzle settings.
        /// </summary>
        public static void GravarPerfil(Enum.TipoPerfil tipoPerfil, PerfilLogico perfilLogico,
            String valor, int? idTerminal, Object objetoPai)
        {
            // Clamping happens before dispatch, so every writer stores the adjusted value. A
            // `tipoPerfil` matching no case stores nothing.
            valor = Data.LeituraPerfis.VerificarLimitesValorPerfil(perfilLogico, valor);
            switch (tipoPerfil)
            {
                case Enum.TipoPerfil.Generico:
                    // A terminal-bound setting needs `idTerminal`; `.Value` on a null `int?`
                    // throws `InvalidOperationException` before any transaction starts.
                    if (verificarSePerfilEhVinculadoATerminal(perfilLogico))
                        GravarPerfilGenericoTerminal((PerfilGenerico)perfilLogico, valor, idTerminal.Value);
                    else
                        gravarPerfilGenericoSistema((PerfilGenerico)perfilLogico, valor);
                    break;
               
                case Enum.TipoPerfil.Combustivel:
                    // `objetoPai` must be a `Combustivel` here and a `Bico` below, or the cast
                    // throws `InvalidCastException`.
                    gravarPerfilCombustivel((PerfilCombustivel)perfilLogico, valor,
                        (Data.Combustivel)objetoPai);
                    break;
                case Enum.TipoPerfil.Bico:
                    gravarPerfilBico((PerfilBico)perfilLogico, valor, (Data.Bico)objetoPai);
                    break;
            }
        }

        /// <summary>
        /// Decides terminal binding from the presentation code when present, otherwise from the
        /// root of the group hierarchy.
        /// </summary>
        private static bool verificarSePerfilEhVinculadoATerminal(PerfilLogico perfil)
        {
            if (!Util.IsNullOrTrimEmpty(perfil.CodigoApresentacaoTela))
            {
                // Parses the text before the first '.', so "2.4" gives 2 and returns true, while
                // "1.3" returns false.
                return Util.ToInt32(perfil.CodigoApresentacaoTela.Split('.')[0]) == 2;
            }
            else
            {
                GrupoPerfil tempGrupoPerfil = perfil.GrupoPerfil;
                // A setting with no group, or a group with Id <= 0, counts as not terminal-bound.
                if (tempGrupoPerfil == null || tempGrupoPerfil.Id <= 0) return false;
                // Climbs parents until one is missing or has Id <= 0; the group reached there is
                // treated as the root.
                while (tempGrupoPerfil.GrupoPerfilPai != null && tempGrupoPerfil.GrupoPerfilPai.Id > 0)
                {
                    tempGrupoPerfil = tempGrupoPerfil.GrupoPerfilPai;
                }
                // The setting is terminal-bound only when that root group has Id 2.
                return tempGrupoPerfil.Id == 2;
            }
        }

        /// <summary>
        /// Upserts the value for one fuel inside its own transaction on the shared session.
        /// </summary>
        private static void gravarPerfilCombustivel(PerfilCombustivel perfilCombustivel,
            String valor, Data.Combustivel combustivel)
        {
            ISession sessao = Sistema.Sessao;
            DAO.LimparSessaoAcessoBancoDados(sessao);
            ITransaction transacao = sessao.BeginTransaction();
            try
            {
                ValorPerfilCombustivel valorPerfilCombustivelTemp = null;
                // Finds an existing value by fuel Id, so at most the first match is updated.
                if (perfilCombustivel.Valores != null)
                    valorPerfilCombustivelTemp = perfilCombustivel.Valores.Where(p => combustivel.Id.Equals(p.Combustivel.Id)).FirstOrDefault();
                if (valorPerfilCombustivelTemp == null)
                {
                    // A null set is created first so the new value can be added to it before
                    // `Save`.
                    perfilCombustivel.Valores = perfilCombustivel.Valores ?? new Iesi.Collections.Generic.HashedSet<ValorPerfilCombustivel>();
                    valorPerfilCombustivelTemp = new ValorPerfilCombustivel
                    {
                        PerfilCombustivel = perfilCombustivel,
                        Valor = valor ?? string.Empty,
                        Combustivel = combustivel
                    };
                    perfilCombustivel.Valores.Add(valorPerfilCombustivelTemp);
                    sessao.Save(valorPerfilCombustivelTemp);
                }
                else
                {
                    valorPerfilCombustivelTemp.Valor = valor ?? string.Empty;
                    // The value is pointed back at the given setting before `Update`.
                    valorPerfilCombustivelTemp.PerfilCombustivel = perfilCombustivel;
                    sessao.Update(valorPerfilCombustivelTemp);
                }
                transacao.Commit();
            }
            catch (Exception err)
            {
                // Errors are written to the console, the transaction is rolled back, and the error
                // is rethrown to the caller.
                Console.WriteLine(Util.GetExceptionDetails(err));
                transacao.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Same upsert as the fuel writer, keyed by nozzle Id instead of fuel Id.
        /// </summary>
        private static void gravarPerfilBico(PerfilBico perfilBico, String valor, Data.Bico bico)
        {
            ISession sessao = Sistema.Sessao;
            DAO.LimparSessaoAcessoBancoDados(sessao);
            ITransaction transacao = sessao.BeginTransaction();
            try
            {
                ValorPerfilBico valorPerfilBicoTemp = null;
                if (perfilBico.Valores != null)
                    valorPerfilBicoTemp = perfilBico.Valores.Where(p => bico.Id.Equals(p.Bico.Id)).FirstOrDefault();
                if (valorPerfilBicoTemp == null)
                {
                    perfilBico.Valores = perfilBico.Valores ?? new Iesi.Collections.Generic.HashedSet<ValorPerfilBico>();
                    valorPerfilBicoTemp = new ValorPerfilBico
                    {
                        PerfilBico = perfilBico,
                        Valor = valor ?? string.Empty,
                        Bico = bico
                    };
                    perfilBico.Valores.Add(valorPerfilBicoTemp);
                    sessao.Save(valorPerfilBicoTemp);
                }
                else
                {
                    valorPerfilBicoTemp.Valor = valor ?? string.Empty;
                    valorPerfilBicoTemp.PerfilBico = perfilBico;
                    sessao.Update(valorPerfilBicoTemp);
                }
                transacao.Commit();
            }
            catch (Exception err)
            {
                Console.WriteLine(Util.GetExceptionDetails(err));
                transacao.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Upserts the value for one terminal. Running as PDA keys the value by its PDA Id;
        /// otherwise it is keyed by its PDV Id, and the other link is cleared.
        /// </summary>
        public static void GravarPerfilGenericoTerminal(PerfilGenerico perfil, String valor, int idTerminal)
        {
            ISession sessao = Sistema.Sessao;
            DAO.LimparSessaoAcessoBancoDados(sessao);
            ITransaction transacao = sessao.BeginTransaction();
            try
            {
                ValorPerfil valorPerfilTemp = null;
                if (perfil.Valores != null)
                {
                    if (Data.CacheDados.ExecutandoAplicativoPDA)
                    {
                        // With no value yet for this terminal, a new one is created; a new value
                        // references a fresh `PerfilGenerico` carrying only the setting's Id.
                        if (!perfil.Valores.Any(p => valorPertenceAoTerminal(p, idTerminal, true)))
                        {
                            perfil.Valores = perfil.Valores ?? new Iesi.Collections.Generic.HashedSet<ValorPerfil>();
                            valorPerfilTemp = new ValorPerfil()
                            {
                                PerfilGenerico = new PerfilGenerico
                                {
                                    Id = perfil.Id
                                },
                                Valor = valor ?? string.Empty,
                                PDA = (idTerminal != 0) ? new PDA { Id = idTerminal } : null,
                                PDV = null
                            };
                            perfil.Valores.Add(valorPerfilTemp);
                            sessao.Save(valorPerfilTemp);
                        }
                        else
                        {
                            // Picks the first value linked to this terminal and clears the
                            // opposite link, so the row belongs to one terminal kind only.
                            valorPerfilTemp = perfil.Valores.First(p => valorPertenceAoTerminal(p, idTerminal, true));
                            valorPerfilTemp.PDV = null;
                            if (idTerminal == 0)
                                valorPerfilTemp.PDA = null;
                            valorPerfilTemp.Valor = valor ?? string.Empty;
                            valorPerfilTemp.PerfilGenerico = perfil;
                            sessao.Update(valorPerfilTemp);
                        }
                    }
                    else
                    {
                        // The non-PDA path mirrors the PDA one but matches on PDV Id.
                        if (!perfil.Valores.Any(p => valorPertenceAoTerminal(p, idTerminal, false)))
                        {
                            perfil.Valores = perfil.Valores ?? new Iesi.Collections.Generic.HashedSet<ValorPerfil>();
                            valorPerfilTemp = new ValorPerfil()
                            {
                                PerfilGenerico = new PerfilGenerico
                                {
                                    Id = perfil.Id
                                },
                                Valor = valor ?? string.Empty,
                                PDA = null,
                                PDV = (idTerminal != 0) ? new Data.PDV { Id = idTerminal } : null
                            };
                            perfil.Valores.Add(valorPerfilTemp);
                            sessao.Save(valorPerfilTemp);
                        }
                        else
                        {
                            valorPerfilTemp = perfil.Valores.First(p => valorPertenceAoTerminal(p, idTerminal, false));
                            valorPerfilTemp.PDA = null;
                            if (idTerminal == 0)
                                valorPerfilTemp.PDV = null;
                            valorPerfilTemp.Valor = valor ?? string.Empty;
                            valorPerfilTemp.PerfilGenerico = perfil;
                            sessao.Update(valorPerfilTemp);
                        }
                    }
                }
                else
                {
                    // When `Valores` was null, the new value's link is chosen from the PDA flag in
                    // the same way as in the branches above.
                    perfil.Valores = perfil.Valores ?? new Iesi.Collections.Generic.HashedSet<ValorPerfil>();
                    valorPerfilTemp = new ValorPerfil()
                    {
                        PerfilGenerico = new PerfilGenerico
                        {
                            Id = perfil.Id
                        },
                        Valor = valor ?? string.Empty,
                        PDA = Data.CacheDados.ExecutandoAplicativoPDA ? ((idTerminal != 0) ? new PDA { Id = idTerminal } : null) : null,
                        PDV = !(Data.CacheDados.ExecutandoAplicativoPDA) ? ((idTerminal != 0) ? new Data.PDV { Id = idTerminal } : null) : null
                    };
                    perfil.Valores.Add(valorPerfilTemp);
                    sessao.Save(valorPerfilTemp);
                }
                transacao.Commit();
            }
            catch (Exception err)
            {
                Console.WriteLine(Util.GetExceptionDetails(err));
                transacao.Rollback();
                throw;
            }
        }

        private static bool valorPertenceAoTerminal(ValorPerfil v, int idTerminal, bool pda)
        {
            if (idTerminal == 0)
                return (v.PDA == null || v.PDA.Id == 0) && (v.PDV == null || v.PDV.Id == 0);
            return pda ? (v.PDA != null && v.PDA.Id == idTerminal) : (v.PDV != null && v.PDV.Id == idTerminal);
        }

        /// <summary>
        /// Stores one value shared by all terminals, with both terminal links null. It reuses the
        /// first stored value when one exists.
        /// </summary>
        private static void gravarPerfilGenericoSistema(PerfilGenerico perfil, String valor)
        {
            ISession sessao = Sistema.Sessao;
            DAO.LimparSessaoAcessoBancoDados(sessao);
            ITransaction transacao = sessao.BeginTransaction();
            try
            {
                // For `ImagemLotes` settings, `tratarGravacaoImagem` decides the stored text. On
                // false, the previously stored first value is kept (or "" if none). On true, only
                // the part after the last backslash is stored, e.g. "pasta\logo.png" becomes
                // "logo.png".
                if (perfil.TipoConteudoPerfil == Enum.TiposConteudoPerfil.ImagemLotes)
                {
                    if (!tratarGravacaoImagem(sessao, perfil, valor))
                        valor = perfil.Valores.FirstOrDefault() != null ? perfil.Valores.FirstOrDefault().Valor : "";
                    else
                        valor = valor.Split('\\').Last();
                }
                ValorPerfil valorPerfilTemp = null;
                // An empty or null set leads to a new system-wide value.
                if (Util.IsNullOrEmpty(perfil.Valores))
                {
                    perfil.Valores = perfil.Valores ?? new Iesi.Collections.Generic.HashedSet<ValorPerfil>();
                    valorPerfilTemp = new ValorPerfil
                    {
                        PerfilGenerico = new PerfilGenerico
                        {
                            Id = perfil.Id
                        },
                        Valor = valor ?? string.Empty,
                        PDV = null,
                        PDA = null
                    };
                    perfil.Valores.Add(valorPerfilTemp);
                    sessao.Save(valorPerfilTemp);
                }
                else
                {
                    // Otherwise the element at position 0 is overwritten, and any other values in
                    // the set are left untouched.
                    valorPerfilTemp = perfil.Valores.GetObjectInSpecifiedPosition<ValorPerfil>(0);
                    valorPerfilTemp.Valor = valor ?? string.Empty;
                    valorPerfilTemp.PerfilGenerico = perfil;
                    // Both terminal links are cleared, so a value that had been tied to a terminal
                    // becomes system-wide.
                    valorPerfilTemp.PDV = null;
                    valorPerfilTemp.PDA = null;
                    sessao.Update(valorPerfilTemp);
                }
                transacao.Commit();
            }
            catch (Exception err)
            {
                // Failures are logged to the console, rolled back and rethrown, the same as the
                // other writers.
                Console.WriteLine(Util.GetExceptionDetails(err));
                transacao.Rollback();
                throw;
            }
        }


        private static void gravarPerfilGenericoTerminal(PerfilGenerico perfil, String valor, int idTerminal)
        {

            ISession sessao = Sistema.Sessao;
            DAO.LimparSessaoAcessoBancoDados(sessao);
            ITransaction transaction = sessao.BeginTransaction();

            try
            {
                ValorPerfil valorPerfil = null;
                // A new value row is created when no value of this terminal exists yet; values of
                // other terminals or system-wide values never match, so they are never overwritten
                // here.
                if (perfil.Valores == null || (CacheDados.ExecutandoAplicativoPDA && perfil.Valores.Any(delegate (ValorPerfil p) { return p.PDA != null && idTerminal.Equals(p.PDA.Id); }) == false)
                                        || (!CacheDados.ExecutandoAplicativoPDA && perfil.Valores.Any(delegate (ValorPerfil p) { return p.PDV != null && idTerminal.Equals(p.PDV.Id); }) == false))
                {
                    perfil.Valores = perfil.Valores ?? new Iesi.Collections.Generic.HashedSet<ValorPerfil>();
                    valorPerfil = new ValorPerfil()
                    {
                        PerfilGenerico = new PerfilGenerico() { Id = perfil.Id },
                        Valor = valor ?? String.Empty
                    };
                    if (CacheDados.ExecutandoAplicativoPDA)
                    {
                        // With idTerminal 0 the value carries no terminal and so takes the
                        // system-wide form.
                        valorPerfil.PDA = idTerminal != 0 ? new PDA() { Id = idTerminal } : null;
                        valorPerfil.PDV = null;
                    }
                    else
                    {
                        valorPerfil.PDA = null;
                        valorPerfil.PDV = idTerminal != 0 ? new Data.PDV() { Id = idTerminal } : null;
                    }
                    perfil.Valores.Add(valorPerfil);
                    sessao.Save(valorPerfil);
                }
                else
                {
                    if (CacheDados.ExecutandoAplicativoPDA)
                    {
                        // First is safe here because the condition above guarantees a matching
                        // value for this terminal type.
                        valorPerfil = perfil.Valores.First(delegate (ValorPerfil p) { return p.PDA != null && idTerminal.Equals(p.PDA.Id); });
                        valorPerfil.PDV = null;
                    }
                    else
                    {
                        valorPerfil = perfil.Valores.First(delegate (ValorPerfil p) { return p.PDV != null && idTerminal.Equals(p.PDV.Id); });
                        valorPerfil.PDA = null;
                    }
                    valorPerfil.Valor = valor ?? String.Empty;
                    valorPerfil.PerfilGenerico = perfil;
                    sessao.Update(valorPerfil);
                }

                transaction.Commit();

            }
            catch (Exception ex)
            {
                System.Console.WriteLine(Util.GetExceptionDetails(ex));
                transaction.Rollback();
            }
        }

        #endregion
    }
}
