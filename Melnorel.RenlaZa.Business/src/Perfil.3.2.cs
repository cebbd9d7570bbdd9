/*
 * Builds the NHibernate criteria that read profiles, their stored values and their group
 * hierarchy, and reads and writes those values per terminal. The three private criteria builders
 * each select a flat list of columns: the entity's own columns, then left-outer-joined columns for
 * the group and up to three ancestor groups. Values are read and written per terminal, with PDA or
 * PDV rows picked by CacheDados.ExecutandoAplicativoPDA, and store-wide rows have neither link.
 * Every write ends by pushing the new value into LeituraPerfis' in-memory copy. A full reload
 * refills that copy first and only then runs compatibilizarPerfis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using NHibernate;
using Melnorel.RenlaZa.Data;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using Melnorel.RenlaZa.Data.Enum;
using Iesi.Collections;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// 26/01/2012 - criada classe para acessar informações sobre perfis
    /// </summary>
    public partial class Perfil
    {
        #region "Standard"

        #region "Métodos Privados"
        
        /// <summary>
        /// 15/08/2012 - Verificar a consistência do valor do generator que 
        /// gera os códigos de perfis, caso esteja incorreto corrige
        /// </summary>
        private static void acertarGeneratorValorPerfil()
        {
            // Highest id already stored in the ValorPerfil table, which the generator must not
            // fall behind.
            int maiorIdTabelaValorPerfil = DAO.ObterMaiorIdExistenteTabela<ValorPerfil>();
            // GEN_ID with an increment of 0 reads the Firebird generator's current value without
            // advancing it, and RDB$DATABASE is the one-row system table used as the FROM target.
            long? generatorValorPerfil = Sistema.Sessao.CreateSQLQuery("SELECT GEN_ID(GEN_PERFIL_VALOR_ID,0) FROM RDB$DATABASE").UniqueResult<long?>();

            // A null generator result counts as 0. For example, a generator at 120 with a highest
            // id of 150 triggers the restart, while 150 against 150 leaves the generator alone.
            if ((generatorValorPerfil ?? 0) < maiorIdTabelaValorPerfil)
            {
                // Moves the generator up to the highest existing id. The id is an int formatted
                // into the SQL, so no user text reaches the statement.
                DAO.ExecutarSQL(String.Format("ALTER SEQUENCE GEN_PERFIL_VALOR_ID RESTART WITH {0}", maiorIdTabelaValorPerfil));
            }
        }

        /// <summary>
        /// 26/01/2012 - criada para retornar o Criteria de pesquisa de Perfis Lógicos
        /// </summary>
        /// <returns></returns>
        private static ICriteria obterCriteriaPesquisaPerfilLogico()
        {
            // Columns taken straight from the PerfilLogico row. Unlike the valued-profile search,
            // this list has no SomenteLeitura column.
            List<IProjection> listaProjection = new List<IProjection>();
            listaProjection.Add(Extensions.SetAlias("this.Id"));
            listaProjection.Add(Extensions.SetAlias("this.DescricaoResumida"));
            listaProjection.Add(Extensions.SetAlias("this.Descricao"));
            listaProjection.Add(Extensions.SetAlias("this.ExplicacaoFinalidade"));
            listaProjection.Add(Extensions.SetAlias("this.TipoDado"));
            listaProjection.Add(Extensions.SetAlias("this.OrdemDentroGrupo"));
            listaProjection.Add(Extensions.SetAlias("this.ValorPadrao"));
            listaProjection.Add(Extensions.SetAlias("this.DadosAdicionais"));
            listaProjection.Add(Extensions.SetAlias("this.ValorMinimo"));
            listaProjection.Add(Extensions.SetAlias("this.ValorMaximo"));
            listaProjection.Add(Extensions.SetAlias("this.LimiteCaracteres"));
            listaProjection.Add(Extensions.SetAlias("this.Condicional"));
            listaProjection.Add(Extensions.SetAlias("this.CondicionalApenasGeral"));
            listaProjection.Add(Extensions.SetAlias("this.Ativo"));
            listaProjection.Add(Extensions.SetAlias("this.TipoConteudoPerfilNumerico"));
            listaProjection.Add(Extensions.SetAlias("this.NumeroLinhas"));
            listaProjection.Add(Extensions.SetAlias("this.VisibilidadePorTipoTerminalNumerico"));
            listaProjection.Add(Extensions.SetAlias("this.TipoArquivoImagemNumerico"));

            // Each join below is a left outer join, so a profile with no group, or with a shorter
            // chain of ancestors, is still returned, with nulls in the missing levels' columns.
            ICriteria pesquisaPerfilLogico = Sistema.Sessao.CreateCriteria<PerfilLogico>();
            // The group's own columns use the alias name directly, so the single-argument SetAlias
            // is enough here.
            pesquisaPerfilLogico.CreateAlias("this.GrupoPerfil", "GrupoPerfil", JoinType.LeftOuterJoin);
            listaProjection.Add(Extensions.SetAlias("GrupoPerfil.Id"));
            listaProjection.Add(Extensions.SetAlias("GrupoPerfil.Descricao"));
            listaProjection.Add(Extensions.SetAlias("GrupoPerfil.Ordem"));
            listaProjection.Add(Extensions.SetAlias("GrupoPerfil.Hint"));

            // For ancestor levels the join alias (GrupoPerfilPai1, 2, 3) differs from the property
            // path, so each projection also passes the full nested path as its second argument.
            pesquisaPerfilLogico.CreateAlias("this.GrupoPerfil.GrupoPerfilPai", "GrupoPerfilPai1", JoinType.LeftOuterJoin);
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai1.Id", "GrupoPerfil.GrupoPerfilPai.Id"));
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai1.Descricao", "GrupoPerfil.GrupoPerfilPai.Descricao"));
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai1.Ordem", "GrupoPerfil.GrupoPerfilPai.Ordem"));
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai1.Hint", "GrupoPerfil.GrupoPerfilPai.Hint"));

            // Second ancestor level. Each level joins through the path of the previous one, so
            // these CreateAlias calls must keep this order.
            pesquisaPerfilLogico.CreateAlias("this.GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai", "GrupoPerfilPai2", JoinType.LeftOuterJoin);
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai2.Id", "GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.Id"));
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai2.Descricao", "GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.Descricao"));
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai2.Ordem", "GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.Ordem"));
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai2.Hint", "GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.Hint"));

            // Third and last ancestor level. The hierarchy is read at most four groups deep (the
            // group plus three ancestors), and anything above that is not selected.
            pesquisaPerfilLogico.CreateAlias("this.GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.GrupoPerfilPai", "GrupoPerfilPai3", JoinType.LeftOuterJoin);
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai3.Id", "GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.GrupoPerfilPai.Id"));
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai3.Descricao", "GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.GrupoPerfilPai.Descricao"));
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai3.Ordem", "GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.GrupoPerfilPai.Ordem"));
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai3.Hint", "GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.GrupoPerfilPai.Hint"));

            // The projection list is only applied here, after all aliases exist, so every column
            // added above ends up in one SELECT.
            pesquisaPerfilLogico.SetProjection(listaProjection.ToArray());

            return pesquisaPerfilLogico;
        }

        /// <summary>
        /// 26/01/2012 - criada para retornar o Criteria de pesquisa de Perfis com Valores
        /// </summary>
        /// <param name="tipoPerfil"></param>
        /// <returns></returns>
        private static ICriteria obterCriteriaPesquisaPerfilComValores(TipoPerfil tipoPerfil)
        {
            #region "Projections"

            // Same base columns as the logical-profile search, plus SomenteLeitura.
            List<IProjection> listaProjection = new List<IProjection>();
            listaProjection.Add(Extensions.SetAlias("this.Id"));
            listaProjection.Add(Extensions.SetAlias("this.DescricaoResumida"));
            listaProjection.Add(Extensions.SetAlias("this.Descricao"));
            listaProjection.Add(Extensions.SetAlias("this.ExplicacaoFinalidade"));
            listaProjection.Add(Extensions.SetAlias("this.TipoDado"));
            listaProjection.Add(Extensions.SetAlias("this.OrdemDentroGrupo"));
            listaProjection.Add(Extensions.SetAlias("this.ValorPadrao"));
            listaProjection.Add(Extensions.SetAlias("this.DadosAdicionais"));
            listaProjection.Add(Extensions.SetAlias("this.ValorMinimo"));
            listaProjection.Add(Extensions.SetAlias("this.ValorMaximo"));
            listaProjection.Add(Extensions.SetAlias("this.LimiteCaracteres"));
            listaProjection.Add(Extensions.SetAlias("this.Condicional"));
            listaProjection.Add(Extensions.SetAlias("this.CondicionalApenasGeral"));
            listaProjection.Add(Extensions.SetAlias("this.Ativo"));
            listaProjection.Add(Extensions.SetAlias("this.TipoConteudoPerfilNumerico"));
            listaProjection.Add(Extensions.SetAlias("this.NumeroLinhas"));
            listaProjection.Add(Extensions.SetAlias("this.VisibilidadePorTipoTerminalNumerico"));
            listaProjection.Add(Extensions.SetAlias("this.SomenteLeitura"));
            listaProjection.Add(Extensions.SetAlias("this.TipoArquivoImagemNumerico"));

            // tipoPerfil must be Generico, Combustivel or Bico. No other value assigns the
            // criteria, and the CreateAlias call that follows the switch needs it.
            ICriteria pesquisaPerfil = null;
            switch (tipoPerfil)
            {
                case TipoPerfil.Generico:
                    pesquisaPerfil = Sistema.Sessao.CreateCriteria<PerfilGenerico>();
                    break;
                case TipoPerfil.Combustivel:
                    pesquisaPerfil = Sistema.Sessao.CreateCriteria<PerfilCombustivel>();
                    break;
                case TipoPerfil.Bico:
                    pesquisaPerfil = Sistema.Sessao.CreateCriteria<PerfilBico>();
                    break;
            }

            // A left join to the value collection yields one row per stored value, and a profile
            // with no values still appears once with null value columns.
            pesquisaPerfil.CreateAlias("this.Valores", "Valores", JoinType.LeftOuterJoin);
            listaProjection.Add(Extensions.SetAlias("Valores.Id"));
            listaProjection.Add(Extensions.SetAlias("Valores.Valor"));
            
            // The extra value columns depend on what each kind of value is linked to: a
            // Combustivel id, a Bico with its Cobertura, or a PDV/PDA terminal.
            switch (tipoPerfil)
            {
                case TipoPerfil.Combustivel:
                    // Only the linked id is projected, so no alias is created for this path.
                    listaProjection.Add(Extensions.SetAlias("Valores.Combustivel.Id"));
                    break;
                case TipoPerfil.Bico:
                    // Bico values need explicit joins because columns from the Bico and from its
                    // Cobertura are selected.
                    pesquisaPerfil.CreateAlias("Valores.Bico", "Bico", JoinType.LeftOuterJoin);
                    listaProjection.Add(Extensions.SetAlias("Bico.Id", "Valores.Bico.Id"));

                    // Joins through the Bico alias path created just above, so it must come after
                    // it.
                    pesquisaPerfil.CreateAlias("Valores.Bico.Cobertura", "Cobertura", JoinType.LeftOuterJoin);
                    listaProjection.Add(Extensions.SetAlias("Cobertura.Id", "Valores.Bico.Cobertura.Id"));
                    break;
                case TipoPerfil.Generico:
                    // Both terminal links are selected. A store-wide value has both null.
                    listaProjection.Add(Extensions.SetAlias("Valores.PDV.Id"));
                    listaProjection.Add(Extensions.SetAlias("Valores.PDA.Id"));
                    break;
            }

            // The group hierarchy section matches the logical-profile search, with the same
            // aliases and nested paths, so both results carry the same group columns.
            pesquisaPerfil.CreateAlias("this.GrupoPerfil", "GrupoPerfil", JoinType.LeftOuterJoin);
            listaProjection.Add(Extensions.SetAlias("GrupoPerfil.Id"));
            listaProjection.Add(Extensions.SetAlias("GrupoPerfil.Descricao"));
            listaProjection.Add(Extensions.SetAlias("GrupoPerfil.Ordem"));
            listaProjection.Add(Extensions.SetAlias("GrupoPerfil.Hint"));

            pesquisaPerfil.CreateAlias("this.GrupoPerfil.GrupoPerfilPai", "GrupoPerfilPai1", JoinType.LeftOuterJoin);
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai1.Id", "GrupoPerfil.GrupoPerfilPai.Id"));
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai1.Descricao", "GrupoPerfil.GrupoPerfilPai.Descricao"));
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai1.Ordem", "GrupoPerfil.GrupoPerfilPai.Ordem"));
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai1.Hint", "GrupoPerfil.GrupoPerfilPai.Hint"));

            pesquisaPerfil.CreateAlias("this.GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai", "GrupoPerfilPai2", JoinType.LeftOuterJoin);
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai2.Id", "GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.Id"));
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai2.Descricao", "GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.Descricao"));
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai2.Ordem", "GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.Ordem"));
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai2.Hint", "GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.Hint"));

            pesquisaPerfil.CreateAlias("this.GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.GrupoPerfilPai", "GrupoPerfilPai3", JoinType.LeftOuterJoin);
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai3.Id", "GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.GrupoPerfilPai.Id"));
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai3.Descricao", "GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.GrupoPerfilPai.Descricao"));
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai3.Ordem", "GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.GrupoPerfilPai.Ordem"));
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai3.Hint", "GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.GrupoPerfilPai.Hint"));

            // Applied last, after the type-specific columns were added, so the column order is:
            // base columns, value columns, type-specific columns, then the group levels.
            pesquisaPerfil.SetProjection(listaProjection.ToArray());

            #endregion

            return pesquisaPerfil;
        }

        /// <summary>
        /// 26/01/2012 - criada para retornar o Criteria de pesquisa de Grupo de Perfis
        /// </summary>
        /// <returns></returns>
        private static ICriteria obterCriteriaPesquisaGrupoPerfil()
        {
            // The group's own columns, including VisibilidadePorTipoTerminalNumerico, which the
            // profile searches do not read at group level.
            List<IProjection> listaProjection = new List<IProjection>();
            listaProjection.Add(Extensions.SetAlias("this.Id"));
            listaProjection.Add(Extensions.SetAlias("this.Descricao"));
            listaProjection.Add(Extensions.SetAlias("this.Ordem"));
            listaProjection.Add(Extensions.SetAlias("this.Hint"));
            listaProjection.Add(Extensions.SetAlias("this.VisibilidadePorTipoTerminalNumerico"));

            // Starts from GrupoPerfil itself, so the three ancestor levels here are one step
            // shorter in path than in the profile searches.
            ICriteria pesquisaGrupoPerfil = Sistema.Sessao.CreateCriteria<GrupoPerfil>();
            // Left outer join, so top-level groups come back with null parent columns.
            pesquisaGrupoPerfil.CreateAlias("this.GrupoPerfilPai", "GrupoPerfilPai1", JoinType.LeftOuterJoin);
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai1.Id", "GrupoPerfilPai.Id"));
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai1.Descricao", "GrupoPerfilPai.Descricao"));
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai1.Ordem", "GrupoPerfilPai.Ordem"));
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai1.Hint", "GrupoPerfilPai.Hint"));

            pesquisaGrupoPerfil.CreateAlias("this.GrupoPerfilPai.GrupoPerfilPai", "GrupoPerfilPai2", JoinType.LeftOuterJoin);
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai2.Id", "GrupoPerfilPai.GrupoPerfilPai.Id"));
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai2.Descricao", "GrupoPerfilPai.GrupoPerfilPai.Descricao"));
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai2.Ordem", "GrupoPerfilPai.GrupoPerfilPai.Ordem"));
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai2.Hint", "GrupoPerfilPai.GrupoPerfilPai.Hint"));

            pesquisaGrupoPerfil.CreateAlias("this.GrupoPerfilPai.GrupoPerfilPai.GrupoPerfilPai", "GrupoPerfilPai3", JoinType.LeftOuterJoin);
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai3.Id", "GrupoPerfilPai.GrupoPerfilPai.GrupoPerfilPai.Id"));
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai3.Descricao", "GrupoPerfilPai.GrupoPerfilPai.GrupoPerfilPai.Descricao"));
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai3.Ordem", "GrupoPerfilPai.GrupoPerfilPai.GrupoPerfilPai.Ordem"));
            listaProjection.Add(Extensions.SetAlias("GrupoPerfilPai3.Hint", "GrupoPerfilPai.GrupoPerfilPai.GrupoPerfilPai.Hint"));

            // One flat row per group, with up to three ancestor levels inline.
            pesquisaGrupoPerfil.SetProjection(listaProjection.ToArray());

            return pesquisaGrupoPerfil;
        }

        #endregion

        #region "Métodos Públicos"

        /// <summary>
        /// 26/01/2012 - criada para verificar se existem perfis configurados para uma mesma porta serial
        /// </summary>
        /// <param name="perfis"></param>
        /// <returns></returns>
        public static List<InconsistenciaPerfil> VerificarConflitoConteudoPerfis(List<PerfilValidacao> perfis)
        {
            // Maps each serial port number to the first profile seen using it, so later profiles
            // on the same port can be reported against it.
            Dictionary<int, PerfilValidacao> portasSerial = new Dictionary<int, PerfilValidacao>();
            // Keyed by reason, so each reason gives at most one InconsistenciaPerfil, however many
            // conflicts are found.
            Dictionary<MotivosInconsistenciaPerfis, InconsistenciaPerfil> inconsistencias = new Dictionary<MotivosInconsistenciaPerfis, InconsistenciaPerfil>();

            foreach (var p in perfis)
            {
                // Only profiles whose content type is NumeroPorta are checked. Every other type
                // falls through the switch unchanged.
                TiposConteudoPerfil tipoConteudo = p.Perfil.TipoConteudoPerfil;
                switch (tipoConteudo)
                {
                    case TiposConteudoPerfil.NumeroPorta:
                        // A null value becomes empty, then it is upper-cased, trimmed and has
                        // "COM" removed. For example " com3 " becomes "COM3", then "3", which
                        // converts to 3.
                        int porta = Util.ToInt32((p.ValorInformado ?? String.Empty).ToUpper().Trim().Replace("COM", String.Empty));
                        // Ports that convert to 0 or less are ignored and never recorded or
                        // compared.
                        if (porta > 0)
                        {
                            // A port already in the map means the current profile clashes with the
                            // one stored there.
                            if (portasSerial.ContainsKey(porta))
                            {
                                // The inconsistency is created on the first clash only: a header
                                // message plus the profile that first claimed the port.
                                if (!inconsistencias.ContainsKey(MotivosInconsistenciaPerfis.PortaSerialRepetida))
                                {
                                    var nova = new InconsistenciaPerfil();
                                    nova.Mensagem = String.Format("Os perfis abaixo foram configurados para utilizar a mesma porta serial.{0}" +
                                                                  "Por favor, altere as configurações para que não haja conflito no acesso às portas.{0}{0}", "\r\n");

                                    // The first owner is taken from the map, so it is listed once
                                    // even when a third profile repeats the port, because later
                                    // clashes skip this block.
                                    nova.PerfisConflitantes.Add(portasSerial[porta]);
                                    nova.Mensagem = adicionarDescricaoPerfilMensagem(nova.Mensagem, portasSerial[porta].Perfil);

                                    inconsistencias.Add(MotivosInconsistenciaPerfis.PortaSerialRepetida, nova);
                                }
                                // Clashes on different ports go into this same entry. For example,
                                // A and B on port 1 plus C and D on port 2 give one inconsistency
                                // listing A, B, C, D.
                                inconsistencias[MotivosInconsistenciaPerfis.PortaSerialRepetida].PerfisConflitantes.Add(p);
                                inconsistencias[MotivosInconsistenciaPerfis.PortaSerialRepetida].Mensagem = adicionarDescricaoPerfilMensagem(inconsistencias[MotivosInconsistenciaPerfis.PortaSerialRepetida].Mensagem, p.Perfil);
                            }
                            else
                            {
                                // The first profile for a port is only recorded. It is reported
                                // later, if at all, when a second profile uses the port.
                                portasSerial.Add(porta, p);
                            }
                        }
                        break;
                }
            }

            // Empty when no clash was found, otherwise holds the single PortaSerialRepetida entry.
            return inconsistencias.Values.ToList();
        }

        /// <summary>
        /// Appends one "code - short description" line, ending in CRLF, to the message and returns
        /// the longer string.
        /// </summary>
        private static string adicionarDescricaoPerfilMensagem(string msg, PerfilLogico perfil)
        {
            // CodigoApresentacaoTela is read from the profile, not its Id.
            msg += String.Format("{0} - {1}{2}", perfil.CodigoApresentacaoTela, perfil.DescricaoResumida, "\r\n");
            return msg;
        }

        /// <summary>
        /// Reads the company-level value through the shared Sistema.Sessao.
        /// </summary>
        public static string RecuperarConteudoPerfilEmpresa(int idPerfil)
        {
            // Forwards to the overload that takes an explicit session.
            return RecuperarConteudoPerfilEmpresa(idPerfil, Sistema.Sessao);
        }

        /// <summary>
        /// Lets the caller choose which session runs the query.
        /// </summary>
        public static string RecuperarConteudoPerfilEmpresa(int idPerfil, ISession sessao)
        {
            // SetMaxResults(1) keeps UniqueResult from throwing when several rows share the
            // PerfilId. With no ordering, which row comes back is up to the database, and no match
            // gives null.
            string valorPerfil = sessao.CreateCriteria<PerfilEmpresa>()
                                    .SetProjection(Extensions.SetAlias("this.Valor"))
                                    .Add(Restrictions.Eq("PerfilId", idPerfil))
                                    .SetMaxResults(1)
                                    .UniqueResult<string>();
            // May be null, and the caller must handle that.
            return valorPerfil;
        }

        /// <summary>
        /// 20/09/2013 - criada para sobrecarregar método AtualizarValorPerfil
        /// </summary>
        public static void AtualizarValorPerfil(PerfisLogicos perfilLogico, int numeroTerminal, string valor)
        {
            // A connection id of 0 is passed on to LeituraPerfis when the in-memory value is
            // updated.
            AtualizarValorPerfil(0, perfilLogico, numeroTerminal, valor);
        }

        /// <summary>
        /// 10/10/2012 - ajustado para centralizar chamada do método salvar, conforme
        /// momento da function 
        /// 13/09/2013 - ajustado para se existir, buscar pelo IdConexaoBancoDados
        /// </summary>
        public static void AtualizarValorPerfil(int idConexaoBancoDados, PerfisLogicos perfilLogico, int numeroTerminal, string valor)
        {
            // Found row to change, or a new row built below when none exists.
            ValorPerfil valorPerfil = null;

            // A positive terminal number selects the value stored for that terminal. Zero or a
            // negative number selects the store-wide value, which has no PDV or PDA link.
            if (numeroTerminal > 0)
            {
                // Looks up the PDA or the PDV row depending on the running application, the same
                // rule used when a new row is created below.
                valorPerfil = RecuperarValorPerfil(perfilLogico, numeroTerminal);
            }
            else
            {
                // The store-wide row is matched by the generic profile id with both terminal links
                // null.
                valorPerfil = DAO.Query<ValorPerfil>(Sistema.Sessao).FirstOrDefault(p => p.PerfilGenerico != null && p.PerfilGenerico.Id == (int)perfilLogico && p.PDV == null && p.PDA == null);
            }

            // No stored value yet, so a new row is built. The terminal and profile are set as
            // objects carrying only the Id, so the row is linked to them by key.
            if (valorPerfil == null)
            {
                // Only one terminal link is set, matching the running application. A non-positive
                // terminal number leaves both null, which marks the row as store-wide.
                valorPerfil = new ValorPerfil();
                // Must match the flag RecuperarValorPerfil checks, or a later lookup would not
                // find the row created here.
                if (CacheDados.ExecutandoAplicativoPDA)
                {
                    valorPerfil.PDA = (numeroTerminal > 0 ? new PDA { Id = numeroTerminal } : null);
                    valorPerfil.PDV = null;
                }
                else
                {
                    valorPerfil.PDV = (numeroTerminal > 0 ? new PDV { Id = numeroTerminal } : null);
                    valorPerfil.PDA = null;
                }
                
                // Links the value to the generic profile whose Id is the PerfisLogicos number.
                valorPerfil.PerfilGenerico = new PerfilGenerico { Id = (int)perfilLogico };
            }

            //Atribui o novo valor ao objeto
            valorPerfil.Valor = valor;
            //Grava o novo valor do campo
            if (CacheDados.ProcessandoReplicacaoDados)
            {
                // During replication the row goes straight to the session through SaveOrUpdate
                // instead of through DAO.Salvar.
                Sistema.Sessao.SaveOrUpdate(valorPerfil);
            }
            else
            {
                // Normal save path, used whenever no replication is in progress.
                DAO.Salvar(valorPerfil);
            }
            // Runs after the save, so if the save throws, the in-memory value keeps its old
            // content.
            LeituraPerfis.AtualizarValorPerfilCarregadoMemoria(perfilLogico, idConexaoBancoDados, valor);
        }

        /// <summary>
        /// 09/08/2012 - ajustado para trabalhar com id do perfil logico como
        /// índice
        /// </summary>
        public static ValorPerfil RecuperarValorPerfil(PerfisLogicos perfilLogico, int idTerminal)
        {
            // Null when no row matches the profile and terminal.
            ValorPerfil v = null; 
            // In the PDA application the terminal number is matched against the PDA link,
            // otherwise against the PDV link.
            if (CacheDados.ExecutandoAplicativoPDA)
            {
                v = DAO.Query<ValorPerfil>(Sistema.Sessao).FirstOrDefault(p => p.PerfilGenerico != null && p.PerfilGenerico.Id == (int)perfilLogico && p.PDA != null && p.PDA.Id == idTerminal);
            }
            else
            {
                // Returns the first PDV-linked value for this profile and terminal, or null when
                // none exists.
                v = DAO.Query<ValorPerfil>(Sistema.Sessao).FirstOrDefault(p => p.PerfilGenerico != null && p.PerfilGenerico.Id == (int)perfilLogico && p.PDV != null && p.PDV.Id == idTerminal);
            }
            return v;
        }

        /// <summary>
        /// 24/04/2012 - criada para recuperar os valores do perfil
        /// </summary>
        public static ValorPerfil RecuperarValorPerfilPDV(PerfisLogicos perfilLogico, int idTerminalPDV)
        {
            // Always matches the PDV link, whichever application is running, unlike
            // RecuperarValorPerfil.
            ValorPerfil v = DAO.Query<ValorPerfil>(Sistema.Sessao).FirstOrDefault(p => p.PerfilGenerico != null && p.PerfilGenerico.Id == (int)perfilLogico && p.PDV != null && p.PDV.Id == idTerminalPDV);
            return v;
        }

        /// <summary>
        /// 12/12/2012 - criada para recuperar os valores do perfil
        /// </summary>
        public static ValorPerfil RecuperarValorPerfilCobertura(PerfisLogicos perfilLogico)
        {
            // Forwards with the shared Sistema.Sessao.
            return RecuperarValorPerfilCobertura(perfilLogico, Sistema.Sessao);
        }

        /// <summary>
        /// 08/04/2014 - Criada para diminuir o processamento de troca de sessão do FluentNHibernate
        /// </summary>
        public static ValorPerfil RecuperarValorPerfilCobertura(PerfisLogicos perfilLogico, ISession sessao)
        {
            // Matches only the generic profile id, with no terminal filter. It returns the first
            // value row found, which may be store-wide or tied to any terminal, or null.
            ValorPerfil v = DAO.Query<ValorPerfil>(sessao).FirstOrDefault(p => p.PerfilGenerico != null 
                                                                            && p.PerfilGenerico.Id == (int)perfilLogico);
            return v;
        }

        /// <summary>
        /// 23/01/2012 - criada para verificar se existe conteúdo para o perfil
        /// </summary>
        /// <param name="idPerfil"></param>
        /// <returns></returns>
        public static int RecuperarConteudoPerfilRede(int idPerfil)
        {            
            // Same single-row read as RecuperarConteudoPerfilEmpresa, but on PerfilRede and always
            // through Sistema.Sessao.
            string valorPerfil = Sistema.Sessao.CreateCriteria<PerfilRede>()
                                    .SetProjection(Extensions.SetAlias("this.Valor"))
                                    .Add(Restrictions.Eq("PerfilId", idPerfil))
                                    .SetMaxResults(1)
                                    .UniqueResult<string>();

            //Inicia o valor com zero
            if (Util.IsNullOrTrimEmpty(valorPerfil))
            {
                // No row, or a blank value, gives 0 instead of a conversion of empty text.
                return 0;
            }

            // Any other text is converted by Util.ToInt32.
            return Util.ToInt32(valorPerfil);
        }

        /// <summary>
        /// Reloads using the terminal number held by Sistema.NumeroTerminal.
        /// </summary>
        public static void RecarregarConteudoPerfisMemoria()
        {
            // Goes through the short overload, so the connection id ends up as 0.
            RecarregarConteudoPerfisMemoria(Sistema.NumeroTerminal);
        }

        /// <summary>
        /// 19/06/2014 - Criação da sobrecarga que apenas recebe o numero do terminal,
        /// para recarregar a lista de perfis do terminal especificado
        /// </summary>
        /// <param name="numeroTerminal"></param>
        public static void RecarregarConteudoPerfisMemoria(short numeroTerminal)
        {
            // A connection id of 0 is passed on to LeituraPerfis.CarregarPerfis.
            RecarregarConteudoPerfisMemoria(numeroTerminal, 0);
        }

        /// <summary>
        /// 13/09/2013 - ajustado para se existir, buscar pelo IdConexaoBancoDados
        /// </summary>
        public static void RecarregarConteudoPerfisMemoria(short numeroTerminal, int idConexaoBancoDados)
        {
            //Carrega a coleção de perfis
            LeituraPerfis.CarregarPerfis(ObterListaPerfilGenerico(numeroTerminal), 
                                                  ObterListaPerfilCombustivel(), 
                                                  ObterListaPerfilBico(),
                                                  idConexaoBancoDados);
            //Compatibiliza perfis novos ou modificados
            compatibilizarPerfis();
        }

        /// <summary>
        /// Adds the profile to listaPerfisParaCompatibilizar only when its case below holds. Any
        /// profile id not listed is ignored.
        /// </summary>
        private static void adicionarEmListaPerfisParaCompatibilizar(PerfilLogico perfil, bool perfilExisteBD)
        {
            // The profile Id is cast to PerfisLogicos, so ids and enum values must stay in step.
            switch ((PerfisLogicos)perfil.Id)
            {
                // Added whenever ModuloGOP is not "1", whether or not the profile exists in the
                // database.
                case PerfisLogicos.ValorPerfilAtivarGOP:
                    if (Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.ModuloGOP) != "1") listaPerfisParaCompatibilizar.Add(perfil);
                    break;
                // Added only when the profile is not yet in the database.
                case PerfisLogicos.VoucherEmpresaComExigenciaPlacaMotorista:
                    if (!perfilExisteBD) listaPerfisParaCompatibilizar.Add(perfil);
                    break;
                // Added only when the profile exists in the database and LojaConfigurada is not
                // "1".
                case PerfisLogicos.TerminalConfigurado:
                    if (perfilExisteBD && Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.LojaConfigurada) != "1") listaPerfisParaCompatibilizar.Add(perfil);
                    break;
            }
        }

        #endregion

        #endregion
    }
}
