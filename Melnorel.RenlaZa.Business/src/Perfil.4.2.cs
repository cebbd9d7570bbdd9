/*
 * Reconciles stored profile values and builds dotted hierarchical codes for profiles and profile
 * groups. compatibilizarPerfis works through the static pending list, changing stored values
 * either once through AtualizarValorPerfil or per PDV. It also records system information flags,
 * clears the list, and reloads the in-memory profile content only when something changed. The
 * ObterCodigoUnicoGrupo overloads join group Ordem values from the root down, and can insert an
 * entity id at a chosen level. The ObterCodigoUnicoPerfil overloads then append the profile's
 * OrdemDentroGrupo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data.FinanceiroRenlaZa;

namespace Melnorel.RenlaZa.Business
{
    public partial class Perfil
    {
        /// <summary>
        /// PortaSerialRepetida, valued 1, is the only reason defined.
        /// </summary>
        public enum MotivosInconsistenciaPerfis
        {
            PortaSerialRepetida = 1
        }

        /// <summary>
        /// Classe para descrever informações de um valor do perfil recuperado
        /// </summary>
        public class PerfilValidacao
        {
            /// <summary>
            /// Perfil recuperado
            /// </summary>
            public PerfilLogico Perfil { get; set; }

            /// <summary>
            /// Valor do perfil recuperado
            /// </summary>
            public string ValorInformado { get; set; }
        }

        /// <summary>
        /// Pairs a message with the profile values that conflict with one another.
        /// </summary>
        public class InconsistenciaPerfil
        {
            public InconsistenciaPerfil()
            {
                // The list is created here, so callers can add conflicting values without checking
                // for null.
                PerfisConflitantes = new List<PerfilValidacao>();
            }

            public List<PerfilValidacao> PerfisConflitantes { get; set; }
            public string Mensagem { get; set; }

        }

        /// <summary>
        /// Static and public, so one list is shared by every caller; nothing in this file reads or
        /// writes it.
        /// </summary>
        public static IList<string> MensagensValidacaoParametros = new List<string>();

        /// <summary>
        /// Holds the profiles still waiting for compatibilization; compatibilizarPerfis reads it
        /// and always clears it once it has run.
        /// </summary>
        private static IList<PerfilLogico> listaPerfisParaCompatibilizar = new List<PerfilLogico>();

        /// <summary>
        /// Returns at once when nothing is pending, so no reload happens in that case.
        /// </summary>
        private static void compatibilizarPerfis()
        {
            if (Util.IsNullOrEmpty(listaPerfisParaCompatibilizar))
                return;
            else
            {
                bool houveAlteracao = false;
                ValorPerfil valorPerfil = null;
                // se chegou aqui, há algum perfil lógico recentemente criado que precisa ser
                // compatibilizado com outro perfil já existente. Para cada perfil pendente, obtenho o valor
                // dele e replico para o novo perfil.
                foreach (PerfilLogico perfilPendente in listaPerfisParaCompatibilizar)
                {
                    // Swaps the group reference for the one loaded by its Id, before the
                    // terminal-link check reads it.
                    perfilPendente.GrupoPerfil = DAO.RecuperarUnico<GrupoPerfil>(perfilPendente.GrupoPerfil.Id);
                    // se não for perfil no grupo do terminal, então não é perfil vinculado por terminal.
                    if (!verificarSePerfilEhVinculadoATerminal(perfilPendente))
                    {
                        #region PERFIS GERAIS

                        // The profile Id is cast straight to PerfisLogicos, so only Ids that match
                        // a handled enum value do any work.
                        switch ((PerfisLogicos)perfilPendente.Id)
                        {
                            case PerfisLogicos.CodigoOperadora:
                                // A generic value of "s" in any letter case becomes "2"; any other
                                // value becomes "0".
                                if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CodigoOperadora).ToLower() == "s")
                                {
                                    AtualizarValorPerfil(PerfisLogicos.CodigoOperadora, 0, "2");
                                }
                                else
                                {
                                    AtualizarValorPerfil(PerfisLogicos.CodigoOperadora, 0, "0");
                                }

                                // Set whenever this case runs, even if the stored value was
                                // already the same, so a reload always follows.
                                houveAlteracao = true;
                                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.CompatibilidadePerfilCodigoOperadoraRealizado, "1");
                                break;
                            default:
                                break;
                        }

                        #endregion
                    }
                    else
                    {
                        // Every PDV is visited for each pending terminal-linked profile; Ids that
                        // no case handles just loop without effect.
                        foreach (PDV pdv in PDV.RecuperarTodos())
                        {
                            switch ((PerfisLogicos)perfilPendente.Id)
                            {
                                case PerfisLogicos.TipoServidorEmUsoPDVTEF:
                                    valorPerfil = RecuperarValorPerfilPDV(PerfisLogicos.TipoServidorEmUsoPDVTEF, pdv.Id);
                                    // Only values that convert to a positive number are rewritten:
                                    // 3 becomes "1", and values such as 1 or 2 become "0". Null or
                                    // zero values stay as they are.
                                    if (valorPerfil != null && valorPerfil.Valor != null && Util.ToInt32(valorPerfil.Valor) > 0)
                                    {
                                        if (Util.ToInt32(valorPerfil.Valor) == 3)
                                            valorPerfil.Valor = "1";
                                        else
                                            valorPerfil.Valor = "0";

                                        DAO.Salvar(valorPerfil);

                                        houveAlteracao = true;
                                    }
                                    // Registered once for each PDV, whether or not a value
                                    // changed; with no PDVs it is never registered.
                                    Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.CompatibilidadePerfilTpServidorEmUsoPDVTEF, "1");
                                    break;
                                case PerfisLogicos.UtilizaTEFPDV:
                                    // Reads the PDV's AutomacaoPDV value, not UtilizaTEFPDV, so
                                    // only PDVs with a positive automation value get the default.
                                    valorPerfil = RecuperarValorPerfilPDV(PerfisLogicos.AutomacaoPDV, pdv.Id);
                                    if (valorPerfil != null && valorPerfil.Valor != null && Util.ToInt32(valorPerfil.Valor) > 0)
                                    {
                                        valorPerfil = RecuperarValorPerfilPDV(PerfisLogicos.UtilizaTEFPDV, pdv.Id);
                                        // Only a missing value is created; an existing
                                        // UtilizaTEFPDV value is left alone.
                                        if (valorPerfil == null)
                                        {
                                            valorPerfil = new ValorPerfil();
                                            valorPerfil.PDV = pdv;
                                            valorPerfil.PDA = null;
                                            // The as cast gives null if the pending profile is not
                                            // a PerfilGenerico.
                                            valorPerfil.PerfilGenerico = perfilPendente as PerfilGenerico;
                                            valorPerfil.Valor = "1";
                                            DAO.Salvar(valorPerfil);

                                            houveAlteracao = true;
                                        }
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }

                // limpo a lista, para evitar que painéis mais tarde compatibilizem perfis
                // que não necessitam mais de compatibilização
                listaPerfisParaCompatibilizar.Clear();

                // se houve qualquer alteração, recarrego o conteúdo dos perfis na memória.
                if (houveAlteracao)
                    RecarregarConteudoPerfisMemoria();
            }
        }

        /// <summary>
        /// Retorna o codigo completo do perfil, apenas do grupo e seu idPerfil
        /// </summary>
        /// <param name="perfil">Perfil</param>
        /// <returns>código único do perfil</returns>
        public static string ObterCodigoUnicoPerfil(PerfisLogicos perfil)
        {
            // Looks the profile up by the enum's numeric value; a profile that isn't found yields
            // an empty string.
            PerfilLogico perfilLogico = DAO.RecuperarUnico<PerfilLogico>((int)perfil);

            if (perfilLogico == null)
                return string.Empty;

            return ObterCodigoUnicoPerfil(perfilLogico);
        }

        public static string ObterCodigoUnicoPerfil(PerfilLogico perfil)
        {
            return ObterCodigoUnicoPerfil(perfil, 0, 0);
        }
        /// <summary>
        /// Calcula e retorna o código unico de um perfil
        /// </summary>
        /// <param name="perfil"></param>
        /// <param name="idEntidade"></param>
        /// <param name="nivelGrupoEntidade"></param>
        /// <returns></returns>
        public static string ObterCodigoUnicoPerfil(PerfilLogico perfil, int idEntidade, int nivelGrupoEntidade)
        {
            // For example, a group code "2.4" and an OrdemDentroGrupo of 3 give "2.4.3".
            return ObterCodigoUnicoGrupo(perfil.GrupoPerfil, idEntidade, nivelGrupoEntidade) + "." + perfil.OrdemDentroGrupo.ToString();
        }

        public static string ObterCodigoUnicoGrupo(GrupoPerfil grupo)
        {
            return ObterCodigoUnicoGrupo(grupo, 0, 0);
        }

        public static string ObterCodigoUnicoGrupo(GruposPerfil grupo)
        {
            // Looks the group up by the enum's numeric value through the session; a group that
            // isn't found yields an empty string.
            GrupoPerfil gp = Sistema.Sessao.QueryOver<GrupoPerfil>()
                                .Where(x => x.Id == (int)grupo)
                                .SingleOrDefault<GrupoPerfil>();

            if (gp == null)
                return string.Empty;

            return ObterCodigoUnicoGrupo(gp, 0, 0);
        }

        public static string ObterCodigoUnicoGrupo(GrupoPerfil grupo, int idEntidade, int nivelGrupoEntidade)
        {
            string codigoUnico;

            codigoUnico = grupo.Ordem.ToString();

            // Each ancestor's Ordem is put in front. The walk stops at a null parent or a parent
            // whose Id is zero or less. A group with Ordem 4 under a root with Ordem 2 gives
            // "2.4".
            while (grupo.GrupoPerfilPai != null && grupo.GrupoPerfilPai.Id > 0)
            {
                grupo = grupo.GrupoPerfilPai;
                codigoUnico = string.Format("{0}.{1}", grupo.Ordem, codigoUnico);
            }

            // The entity id is inserted only when both the id and the level are positive;
            // overloads that pass 0, 0 skip this step.
            if (idEntidade > 0 && nivelGrupoEntidade > 0)
            {
                string[] codigos = codigoUnico.Split('.');

                // A level past the code's depth adds the id at the end: "2.4" with level 3 and id
                // 7 gives "2.4.7".
                if (nivelGrupoEntidade > codigos.Length)
                {
                    codigoUnico += string.Format(".{0}", idEntidade);
                }
                else
                {
                    int nivel = 0;
                    codigoUnico = string.Empty;

                    // Otherwise the id goes in front of the component at that level. Each piece is
                    // written with a leading dot: "2.4" with level 2 and id 7 builds ".2.7.4", and
                    // level 1 builds ".7.2.4".
                    foreach (string c in codigos)
                    {
                        nivel++;
                        if (nivel == nivelGrupoEntidade)
                        {
                            codigoUnico += string.Format(".{0}", idEntidade);
                        }
                        codigoUnico += "." + c;
                    }

                    // Removes the leading dot that the loop's first piece always adds, so ".2.7.4"
                    // becomes "2.7.4".
                    if (codigoUnico.StartsWith("."))
                    {
                        codigoUnico = codigoUnico.Remove(0, 1);
                    }
                }
            }

            return codigoUnico;
        }
    }
}
