/*
 * Loads profile groups and profiles through NHibernate criteria, trims each profile's stored
 * values to those that apply to the running terminal kind, terminal and coverage, and saves one
 * new value for a profile. The read methods build on criteria factories of this partial class, add
 * joined fetches and ordering, and then filter in memory. GravarPerfil clamps the value and then
 * hands it to one of four savers chosen by profile type. Each saver calls
 * DAO.LimparSessaoAcessoBancoDados on Sistema.Sessao, opens a transaction, adds or updates a
 * single value row, commits, and on any exception logs it, rolls back and rethrows. Image-typed
 * generic profiles also store the image file's bytes in an Imagem row.
 */
#define SAT
#define ECFLEGADO
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Iesi.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Cfg;
using NHibernate.Mapping;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.Transform;

namespace Melnorel.RenlaZa.Business
{
    public partial class Perfil
    {
        /// <summary>
        /// Groups come back as GrupoPerfil beans with the parent group fetched in the same query,
        /// ordered by Ordem.
        /// </summary>
        public static List<GrupoPerfil> ObterListaGrupoPerfil()
        {

            IList<GrupoPerfil> result = obterCriteriaPesquisaGrupoPerfil().SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(GrupoPerfil)))
                .SetFetchMode("GrupoPerfilPai", FetchMode.Join)
                .AddOrder(Order.Asc("Ordem"))
                .List<GrupoPerfil>();

            // DAO.LimparSessaoAcessoBancoDados is called only after List has run, so the query has
            // already been executed when the shared session is handed over.
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
            return result.ToList();
        }

        public static List<PerfilLogico> ObterListaPerfilLogico()
        {
            // Passing null means no group restriction, so every logical profile is returned.
            return ObterListaPerfilLogico(null);
        }

        public static List<PerfilLogico> ObterListaPerfilLogico(GrupoPerfil grupoPerfil)
        {

            ICriteria criteria = obterCriteriaPesquisaPerfilLogico()
                .SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(PerfilLogico)));

            // The group filter is only added for a non-null group; otherwise the ordering and
            // fetches below apply to all profiles.
            if (grupoPerfil != null)
            {
                criteria.Add(Restrictions.Eq("GrupoPerfil", grupoPerfil));
            }

            // Values and group are joined into the same query, and profiles are ordered by their
            // position inside the group.
            criteria.SetFetchMode("Valores", FetchMode.Join)
                .SetFetchMode("Grupo", FetchMode.Join)
                .AddOrder(Order.Asc("OrdemDentroGrupo"));

            IList<PerfilLogico> result = criteria.List<PerfilLogico>();

            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
            return result.ToList();
        }

        /// <summary>
        /// Generic profiles are returned with their values already filtered for the requested
        /// terminal. Unlike the group and logical lists, this method does not call
        /// DAO.LimparSessaoAcessoBancoDados.
        /// </summary>
        public static List<PerfilGenerico> ObterListaPerfilGenerico(int idTerminal)
        {

            ICriteria criteria = obterCriteriaPesquisaPerfilComValores(TipoPerfil.Generico)
                .SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(PerfilGenerico)));

            criteria.SetFetchMode("Valores", FetchMode.Join)
                .AddOrder(Order.Asc("OrdemDentroGrupo"));

            IList<PerfilGenerico> result = criteria.List<PerfilGenerico>();

            // With idTerminal of zero or less, the values are returned exactly as loaded, with no
            // terminal filtering.
            if (!Util.IsNullOrEmpty(result) && idTerminal > 0)
            {
                foreach (PerfilGenerico pg in result)
                {
                    pg.Valores = extrairApenasValoresTerminalSolicitado(pg, idTerminal);
                }
            }

            return result.ToList();
        }

        /// <summary>
        /// Returns an empty set when the profile's visibility names the other terminal kind than
        /// the one running. Otherwise it keeps values with Id &gt; 0 that are either global (no PDA
        /// and no PDV, or both with Id 0) or bound to idTerminal on the side that matches the
        /// running app. Example running as PDV with idTerminal 3: a value with PDV 3 is kept, PDV 4
        /// is dropped, PDA 3 is dropped, and one with neither is kept.
        /// </summary>
        private static OrderedSet<ValorPerfil> extrairApenasValoresTerminalSolicitado(PerfilGenerico pg, int idTerminal)
        {

            if ((CacheDados.ExecutandoAplicativoPDA && pg.VisibilidadePorTipoTerminal == TiposFuncionamentoPerfilTerminal.noPDV)
            || (!CacheDados.ExecutandoAplicativoPDA && pg.VisibilidadePorTipoTerminal == TiposFuncionamentoPerfilTerminal.noPDA))
            {
                return new OrderedSet<ValorPerfil>();
            }
            if (CacheDados.ExecutandoAplicativoPDA)
            {
                // On a PDA, only the PDA reference is matched against idTerminal, and PDV-bound
                // values are never kept.
                return new OrderedSet<ValorPerfil>(pg.Valores.Where(delegate (ValorPerfil v) { return v != null && v.Id > 0 && (((v.PDA == null || v.PDA.Id == 0) && (v.PDV == null || v.PDV.Id == 0)) || (v.PDA != null && v.PDA.Id == idTerminal)); }).ToList());
            }
            else
            {
                return new OrderedSet<ValorPerfil>(pg.Valores.Where(delegate (ValorPerfil v) { return v != null && v.Id > 0 && (((v.PDA == null || v.PDA.Id == 0) && (v.PDV == null || v.PDV.Id == 0)) || (v.PDV != null && v.PDV.Id == idTerminal)); }).ToList());
            }
        }

        /// <summary>
        /// Uses the same visibility rule, then keeps only values whose fuel is set with Id &gt; 0.
        /// There is no terminal filter here.
        /// </summary>
        private static OrderedSet<ValorPerfilCombustivel> extrairValoresValidos(PerfilCombustivel pc)
        {
            if ((CacheDados.ExecutandoAplicativoPDA && pc.VisibilidadePorTipoTerminal == TiposFuncionamentoPerfilTerminal.noPDV)
            || (!CacheDados.ExecutandoAplicativoPDA && pc.VisibilidadePorTipoTerminal == TiposFuncionamentoPerfilTerminal.noPDA))
            {
                return new OrderedSet<ValorPerfilCombustivel>();
            }

            return new OrderedSet<ValorPerfilCombustivel>(pc.Valores.Where(delegate (ValorPerfilCombustivel v) { return v != null && v.Combustivel != null && v.Combustivel.Id > 0; }).ToList());
        }

        /// <summary>
        /// After the visibility check, a nozzle value is kept if its nozzle has Id &gt; 0 and
        /// either has no coverage (null or Id &lt;= 0) or one equal to Sistema.NumeroCobertura.
        /// Example with NumeroCobertura 2: coverage 2 or none is kept, coverage 1 is dropped.
        /// </summary>
        private static OrderedSet<ValorPerfilBico> extrairValoresValidos(PerfilBico pb)
        {
            if ((CacheDados.ExecutandoAplicativoPDA && pb.VisibilidadePorTipoTerminal == TiposFuncionamentoPerfilTerminal.noPDV)
            || (!CacheDados.ExecutandoAplicativoPDA && pb.VisibilidadePorTipoTerminal == TiposFuncionamentoPerfilTerminal.noPDA))
            {
                return new OrderedSet<ValorPerfilBico>();
            }

            return new OrderedSet<ValorPerfilBico>(pb.Valores.Where(delegate (ValorPerfilBico v) { return v != null && v.Bico != null && v.Bico.Id > 0 && (v.Bico.Cobertura == null || v.Bico.Cobertura.Id <= 0 || v.Bico.Cobertura.Id == Sistema.NumeroCobertura); }).ToList());
        }

        /// <summary>
        /// Fuel profiles get their Valores replaced by the filtered set from extrairValoresValidos
        /// before they are returned.
        /// </summary>
        public static List<PerfilCombustivel> ObterListaPerfilCombustivel()
        {

            ICriteria criteria = obterCriteriaPesquisaPerfilComValores(TipoPerfil.Combustivel)
                .SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(PerfilCombustivel)));

            criteria.SetFetchMode("Valores", FetchMode.Join)
                .AddOrder(Order.Asc("OrdemDentroGrupo"));

            IList<PerfilCombustivel> result = criteria.List<PerfilCombustivel>();

            if (!Util.IsNullOrEmpty(result))
            {
                foreach (PerfilCombustivel pc in result)
                {
                    pc.Valores = extrairValoresValidos(pc);
                }
            }

            return result.ToList();
        }

        /// <summary>
        /// Nozzle profiles are filtered the same way, with extrairValoresValidos applying the
        /// coverage rule.
        /// </summary>
        public static List<PerfilBico> ObterListaPerfilBico()
        {

            ICriteria criteria = obterCriteriaPesquisaPerfilComValores(TipoPerfil.Bico)
                .SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(PerfilBico)));

            criteria.SetFetchMode("Valores", FetchMode.Join)
                .AddOrder(Order.Asc("OrdemDentroGrupo"));

            IList<PerfilBico> result = criteria.List<PerfilBico>();

            if (!Util.IsNullOrEmpty(result))
            {
                foreach (PerfilBico pb in result)
                {
                    pb.Valores = extrairValoresValidos(pb);
                }
            }

            return result.ToList();
        }

        /// <summary>
        /// The value is first passed through LeituraPerfis.VerificarLimitesValorPerfil, and the
        /// result is what gets stored. perfilLogico must be the subclass that matches tipoPerfil,
        /// and objetoPai must be a Combustivel or Bico for those types, or the casts throw. A
        /// TipoPerfil outside the three cases saves nothing.
        /// </summary>
        public static void GravarPerfil(TipoPerfil tipoPerfil, PerfilLogico perfilLogico, String valor, Nullable<int> idTerminal, object objetoPai)
        {

            valor = LeituraPerfis.VerificarLimitesValorPerfil(perfilLogico, valor);

            switch (tipoPerfil)
            {
                case TipoPerfil.Generico:
                    if (verificarSePerfilEhVinculadoATerminal(perfilLogico))
                    {
                        // idTerminal.Value throws InvalidOperationException when a terminal-bound
                        // generic profile is saved with a null idTerminal.
                        gravarPerfilGenericoTerminal((PerfilGenerico)perfilLogico, valor, idTerminal.Value);
                    }
                    else
                    {
                        gravarPerfilGenericoSistema((PerfilGenerico)perfilLogico, valor);
                    }
                    break;
                case TipoPerfil.Combustivel:
                    gravarPerfilCombustivel((PerfilCombustivel)perfilLogico, valor, (Combustivel)objetoPai);
                    break;
                case TipoPerfil.Bico:
                    gravarPerfilBico((PerfilBico)perfilLogico, valor, (Bico)objetoPai);
                    break;
            }
        }

        /// <summary>
        /// The presentation code wins when present: "2.5" gives true and "3.2" gives false. Only a
        /// blank code falls back to the group tree.
        /// </summary>
        private static bool verificarSePerfilEhVinculadoATerminal(PerfilLogico perfil)
        {
            if (!Util.IsNullOrTrimEmpty(perfil.CodigoApresentacaoTela))
            {
                // A code without a '.' is read whole, so "2" gives true.
                return Util.ToInt32(perfil.CodigoApresentacaoTela.Split('.')[0]) == 2;
            }
            // The walk climbs parents until one is null or has Id <= 0, so the root group is
            // checked. Example: group 7 under 4 under 2 ends at 2 and gives true.
            GrupoPerfil grupo = perfil.GrupoPerfil;
            if (grupo != null && grupo.Id > 0)
            {
                while (grupo.GrupoPerfilPai != null && grupo.GrupoPerfilPai.Id > 0)
                {
                    grupo = grupo.GrupoPerfilPai;
                }
                if (grupo.Id == 2)
                {
                    return true;
                }
            }
            return false;
        }

        private static void gravarPerfilCombustivel(PerfilCombustivel perfilCombustivel, String valor, Combustivel combustivel)
        {
            ISession sessao = Sistema.Sessao;
            DAO.LimparSessaoAcessoBancoDados(sessao);
            // The transaction begins after the session is passed to
            // DAO.LimparSessaoAcessoBancoDados, so the commit covers only this save.
            ITransaction transaction = sessao.BeginTransaction();

            try
            {
                ValorPerfilCombustivel valorPerfil = null;
                if (perfilCombustivel.Valores != null)
                {
                    // The existing value is matched by fuel Id, so each profile holds at most one
                    // value per fuel as far as this method maintains it.
                    valorPerfil = perfilCombustivel.Valores.Where(delegate (ValorPerfilCombustivel p)
                        { return combustivel.Id.Equals(p.Combustivel.Id); }
                        ).FirstOrDefault();
                }

                if (valorPerfil == null)
                {
                    // A null collection is replaced before the add, so the in-memory profile also
                    // reflects the new value after the save.
                    perfilCombustivel.Valores = perfilCombustivel.Valores ?? new HashedSet<ValorPerfilCombustivel>();
                    valorPerfil = new ValorPerfilCombustivel()
                    {
                        PerfilCombustivel = perfilCombustivel,
                        Valor = valor ?? String.Empty,
                        Combustivel = combustivel
                    };
                    perfilCombustivel.Valores.Add(valorPerfil);
                    sessao.Save(valorPerfil);
                }
                else
                {
                    // On update, the back-reference is set to the profile passed in before Update
                    // is called.
                    valorPerfil.Valor = valor ?? String.Empty;
                    valorPerfil.PerfilCombustivel = perfilCombustivel;
                    sessao.Update(valorPerfil);
                }

                transaction.Commit();
            }
            catch (Exception ex)
            {
                // Failures are written to the console, rolled back and rethrown, so callers are
                // told that the save failed.
                System.Console.WriteLine(Util.GetExceptionDetails(ex));
                transaction.Rollback();
                throw;
            }
        }

        private static void gravarPerfilBico(PerfilBico perfilBico, String valor, Bico bico)
        {
            ISession sessao = Sistema.Sessao;
            DAO.LimparSessaoAcessoBancoDados(sessao);
            // Mirrors the fuel saver, keyed by nozzle Id instead of fuel Id.
            ITransaction transaction = sessao.BeginTransaction();

            try
            {
                ValorPerfilBico valorPerfil = null;
                if (perfilBico.Valores != null)
                {
                    valorPerfil = perfilBico.Valores.Where(delegate (ValorPerfilBico p)
                        { return bico.Id.Equals(p.Bico.Id); }
                        ).FirstOrDefault();
                }

                if (valorPerfil == null)
                {
                    perfilBico.Valores = perfilBico.Valores ?? new HashedSet<ValorPerfilBico>();
                    valorPerfil = new ValorPerfilBico()
                    {
                        PerfilBico = perfilBico,
                        Valor = valor ?? String.Empty,
                        Bico = bico
                    };
                    perfilBico.Valores.Add(valorPerfil);
                    sessao.Save(valorPerfil);
                }
                else
                {
                    valorPerfil.Valor = valor ?? String.Empty;
                    valorPerfil.PerfilBico = perfilBico;
                    sessao.Update(valorPerfil);
                }

                transaction.Commit();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(Util.GetExceptionDetails(ex));
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Saves the value bound to one terminal, on the PDA side when running as PDA and the PDV
        /// side otherwise. A new row is created when no value for this terminal exists on that
        /// side.
        /// </summary>
        private static void gravarPerfilGenericoTerminal(PerfilGenerico perfil, String valor, int idTerminal)
        {

            ISession sessao = Sistema.Sessao;
            DAO.LimparSessaoAcessoBancoDados(sessao);
            ITransaction transaction = sessao.BeginTransaction();

            try
            {
                ValorPerfil valorPerfil = null;
                // The existence test looks only at the running terminal kind, so a PDV row with
                // the same Id does not count as a match when running on a PDA.
                if (perfil.Valores == null || (CacheDados.ExecutandoAplicativoPDA && perfil.Valores.Any(delegate (ValorPerfil p) { return p.PDA != null && idTerminal.Equals(p.PDA.Id); }) == false)
                                        || (!CacheDados.ExecutandoAplicativoPDA && perfil.Valores.Any(delegate (ValorPerfil p) { return p.PDV != null && idTerminal.Equals(p.PDV.Id); }) == false))
                {
                    perfil.Valores = perfil.Valores ?? new HashedSet<ValorPerfil>();
                    valorPerfil = new ValorPerfil()
                    {
                        PerfilGenerico = new PerfilGenerico() { Id = perfil.Id },
                        Valor = valor ?? String.Empty
                    };
                    if (CacheDados.ExecutandoAplicativoPDA)
                    {
                        // An idTerminal of 0 leaves both references null, so the new row has the
                        // global shape that the list filter keeps for every terminal.
                        valorPerfil.PDA = idTerminal != 0 ? new PDA() { Id = idTerminal } : null;
                        valorPerfil.PDV = null;
                    }
                    else
                    {
                        valorPerfil.PDA = null;
                        valorPerfil.PDV = idTerminal != 0 ? new PDV() { Id = idTerminal } : null;
                    }
                    perfil.Valores.Add(valorPerfil);
                    sessao.Save(valorPerfil);
                }
                else
                {
                    if (CacheDados.ExecutandoAplicativoPDA)
                    {
                        // First cannot fail here because the Any check above found a match. The
                        // other side's reference is cleared so the row stays bound to one terminal
                        // kind.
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
                throw;
            }
        }

        /// <summary>
        /// Saves the system-wide value of a generic profile, with no PDV and no PDA. Only the first
        /// stored value is ever written.
        /// </summary>
        private static void gravarPerfilGenericoSistema(PerfilGenerico perfil, String valor)
        {

            ISession sessao = Sistema.Sessao;
            DAO.LimparSessaoAcessoBancoDados(sessao);
            ITransaction transaction = sessao.BeginTransaction();

            try
            {
                //Aqui trata o caso do tipo de conteúdo de imagem do perfil genérico
                if (perfil.TipoConteudoPerfil == TiposConteudoPerfil.Imagem)
                {
                    // For image profiles, valor is a file path. If tratarGravacaoImagem rejects
                    // it, the previously stored value (or "") is saved again instead of the path.
                    if (!tratarGravacaoImagem(sessao, perfil, valor))
                    {
                        valor = perfil.Valores.FirstOrDefault() != null ? perfil.Valores.FirstOrDefault().Valor : "";
                    }
                    else
                    {
                        // On success, only the text after the last backslash is stored. Example:
                        // "pasta\logo.png" becomes "logo.png".
                        valor = valor.Split('\\').Last();
                    }
                }

                ValorPerfil valorPerfil = null;
                if (Util.IsNullOrEmpty(perfil.Valores))
                {
                    perfil.Valores = perfil.Valores ?? new HashedSet<ValorPerfil>();
                    valorPerfil = new ValorPerfil()
                    {
                        PerfilGenerico = new PerfilGenerico() { Id = perfil.Id },
                        Valor = valor ?? String.Empty,
                        PDV = null,
                        PDA = null
                    };
                    perfil.Valores.Add(valorPerfil);
                    sessao.Save(valorPerfil);
                }
                else
                {
                    // The update reuses the value at position 0, and any further rows are left
                    // unchanged.
                    valorPerfil = perfil.Valores.GetObjectInSpecifiedPosition<ValorPerfil>(0);
                    valorPerfil.Valor = valor ?? String.Empty;
                    valorPerfil.PerfilGenerico = perfil;
                    valorPerfil.PDV = null;
                    valorPerfil.PDA = null;
                    sessao.Update(valorPerfil);
                }

                transaction.Commit();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(Util.GetExceptionDetails(ex));
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Runs inside the caller's transaction and session. For an existing file, it reads the
        /// ideal size from DadosAdicionais as "width|height" ("200|100" gives 200 and 100, "200"
        /// gives 200 and 0, empty gives 0 and 0), checks the dimensions, and upserts the bytes. A
        /// blank path deletes the stored image. A non-blank path to a missing file changes nothing
        /// and returns true. Each failure adds a message to MensagensValidacaoParametros and
        /// returns false.
        /// </summary>
        private static bool tratarGravacaoImagem(ISession sessao, PerfilGenerico perfil, String caminhoImagem)
        {
            bool foiValidado = true;
            if (File.Exists(caminhoImagem))
            {
                String[] dimensaoIdeal = perfil.DadosAdicionais.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                if (dimensaoIdeal.Length == 0)
                {
                    dimensaoIdeal = new String[] { "0", "0" };
                }

                if (Util.ValidarDimensoesImagem(caminhoImagem, Util.ToInt32(dimensaoIdeal[0]), dimensaoIdeal.Length > 1 ? Util.ToInt32(dimensaoIdeal[1]) : 0))
                {
                    byte[] imgBinarizada = Util.ImagemParaBinario(caminhoImagem);

                    if (imgBinarizada != null && imgBinarizada.Length > 0)
                    {
                        // The lookup and the assigned Id both use the TipoArquivoImagem value, so
                        // each image type has one row and a second save overwrites it through
                        // SaveOrUpdate.
                        Imagem img = DAO.RecuperarUnico<Imagem>((int)perfil.TipoArquivoImagem) ?? new Imagem();
                        img.Id = (int)perfil.TipoArquivoImagem;
                        img.Descricao = Util.GetDescription(perfil.TipoArquivoImagem);
                        img.Arquivo = imgBinarizada;

                        sessao.SaveOrUpdate(img);
                    }
                    else
                    {
                        foiValidado = false;
                        MensagensValidacaoParametros.Add(String.Format("{0} - {1}\r\nMotivo: Ocorreu um erro durante a gravação.", ObterCodigoUnicoPerfil(perfil), perfil.Descricao));
                    }
                }
                else
                {
                    foiValidado = false;
                    MensagensValidacaoParametros.Add(String.Format("{0} - {1}\r\nMotivo: Dimensões do arquivo selecionado excedem os limites.", ObterCodigoUnicoPerfil(perfil), perfil.Descricao));
                }
            }
            else if (Util.IsNullOrTrimEmpty(caminhoImagem))
            {
                // The stored image for this type is deleted only if one exists, and true is still
                // returned, so the caller saves the blank value.
                Imagem img = DAO.RecuperarUnico<Imagem>((int)perfil.TipoArquivoImagem);
                if (img != null)
                {
                    sessao.Delete(img);
                }
            }
            return foiValidado;
        }
    }
}
