/*
 * Runs part 030's database update scripts against a newly created Firebird database and checks the
 * result in the Firebird system tables. executarScripts reaches Update's private script runner and
 * static version field through reflection, and it returns the count that the tests compare to 0 or
 * 3. The full test runs the steps in the same order Update does: the pre-structure scripts, then
 * NHibernate's SchemaUpdate built from the domain mappings, then the post-structure scripts. It
 * then runs both script passes a second time on the finished database. The other test skips the
 * structure and counts the failures.
 */
using System;
using System.IO;
using System.Reflection;
using FirebirdSql.Data.FirebirdClient;
using FluentNHibernate.Cfg;
using FluentNHibernate.Cfg.Db;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Mapping.Conventions;
using NHibernate.Tool.hbm2ddl;
using Xunit;

namespace Melnorel.RenlaZa.Tests.Atualizacao
{
    /// <summary>
    /// The database step of part 030's update run (Update.atualizarBancoDados): prescript, SchemaUpdate,
    /// then procedures, triggers and postscript, on a database as Update.inicializarConexao opens it.
    /// Update.Executar and atualizarBancoDados show WPF windows (ComunicacaoUsuario, AguardarProgresso),
    /// which Mono cannot load, so the scripts are run through Update's own executarScripts (private).
    /// </summary>
    public class UpdateTests
    {
        private static int executarScripts(FbConnection conexao, bool antesDeAtualizarEstruturaBanco)
        {
            // The version Update.Executar reads from Melnorel.RenlaZa.Data.dll before the scripts run.
            typeof(Melnorel.RenlaZa.Update).GetField("versaoSistema", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, typeof(Venda).Assembly.GetName().Version);
            // GetMethod looks the method up by its name only, so renaming it makes this null, and
            // adding an overload makes it throw AmbiguousMatchException.
            MethodInfo metodo = typeof(Melnorel.RenlaZa.Update).GetMethod("executarScripts", BindingFlags.NonPublic | BindingFlags.Static);
            // Invoke wraps any exception from executarScripts in a TargetInvocationException, so a
            // failing script shows up in xUnit under that wrapper.
            return (int)metodo.Invoke(null, new object[] { conexao, antesDeAtualizarEstruturaBanco });
        }

        /// <summary>
        /// Each call starts from a database with no tables, so the tests do not depend on an
        /// earlier run.
        /// </summary>
        private static Melnorel.RenlaZa.Business.ConexaoBancoDados criarBancoVazio(string nome)
        {
            string arquivo = "/var/lib/renlaza/" + nome + ".fdb";
            var conexao = new Melnorel.RenlaZa.Business.ConexaoBancoDados { Apelido = nome, DadosConexao = "localhost:3050;" + arquivo + ";SYSDBA", Senha = "masterkey" };
            // Pools are cleared before the drop because pooled connections keep the file attached,
            // and Firebird will not drop a database that has attachments.
            FbConnection.ClearAllPools();
            if (File.Exists(arquivo))
                FbConnection.DropDatabase(conexao.ObterStringConexaoFirebird());
            FbConnection.CreateDatabase(conexao.ObterStringConexaoFirebird());
            return conexao;
        }

        private static bool existe(FbConnection conexao, string sql, string nome)
        {
            using (var comando = new FbCommand(sql, conexao))
            {
                comando.Parameters.AddWithValue("@nome", nome);
                return Convert.ToInt32(comando.ExecuteScalar()) > 0;
            }
        }

        [Fact]
        public void AtualizacaoDeBancoVazioCriaEstruturaProceduresETriggers()
        {
            var conexao = criarBancoVazio("update030");
            using (var conexaoFb = new FbConnection(conexao.ObterStringConexaoFirebird()))
            {
                conexaoFb.Open();

                // The pre-structure pass runs on a database that has no tables yet, and it must
                // report 0.
                Assert.Equal(0, executarScripts(conexaoFb, true));

                // The configuration as Update.inicializarConexao builds it.
                var schemaUpdate = new SchemaUpdate(Fluently.Configure()
                    .Database(new FirebirdConfiguration()
                        .QuerySubstitutions("true 1, false 0, True 1, False 0")
                        .ConnectionString(conexao.ObterStringConexaoFirebird()))
                    .Mappings(x => x.FluentMappings.AddFromAssemblyOf<Venda>().Conventions.AddFromAssemblyOf<ForeignKey>())
                    .BuildConfiguration());
                // The empty lambda throws away the generated DDL text, and true applies it to the
                // database. SchemaUpdate keeps its errors in Exceptions instead of throwing them,
                // which is why the next line checks that list.
                schemaUpdate.Execute(x => { }, true);
                Assert.Empty(schemaUpdate.Exceptions);

                // This pass now runs against the tables SchemaUpdate created.
                Assert.Equal(0, executarScripts(conexaoFb, false));

                const string tabela = "SELECT COUNT(*) FROM RDB$RELATIONS WHERE RDB$RELATION_NAME = @nome";
                const string generator = "SELECT COUNT(*) FROM RDB$GENERATORS WHERE RDB$GENERATOR_NAME = @nome";
                const string procedure = "SELECT COUNT(*) FROM RDB$PROCEDURES WHERE RDB$PROCEDURE_NAME = @nome";
                const string trigger = "SELECT COUNT(*) FROM RDB$TRIGGERS WHERE RDB$TRIGGER_NAME = @nome";
                // One or two objects are checked from each stage: tables and a generator from
                // SchemaUpdate, then procedures and triggers from their scripts.
                Assert.True(existe(conexaoFb, tabela, "VENDA"));
                Assert.True(existe(conexaoFb, tabela, "GERADOR_NF"));
                Assert.True(existe(conexaoFb, generator, "GEN_VENDA_ID"));
                Assert.True(existe(conexaoFb, procedure, "SP_CALCULA_DAT_FECHAMENTO"));
                Assert.True(existe(conexaoFb, procedure, "SP_OBTEM_PROX_NUM_DOC"));
                Assert.True(existe(conexaoFb, trigger, "REQUISICAO_BI"));
                Assert.True(existe(conexaoFb, trigger, "ULT_ENCERRANTE_BICO_BI"));
                // The postscript records the database's version (InformacoesGeraisSistema.VersaoBancoDados).
                using (var comando = new FbCommand("SELECT VALOR FROM INFO_SISTEMA WHERE INFO_SISTEMA_ID = 46", conexaoFb))
                    Assert.Equal(typeof(Venda).Assembly.GetName().Version.ToString(4), comando.ExecuteScalar());

                // Every run of the installer applies the scripts again to the updated database.
                Assert.Equal(0, executarScripts(conexaoFb, true));
                // A second run of both passes must also return 0, so every script has to tolerate
                // objects it already created.
                Assert.Equal(0, executarScripts(conexaoFb, false));
            }
        }

        [Fact]
        public void ScriptsPosEstruturaSemAsTabelasContamUmErroPorScript()
        {
            // Without the tables, procedures.sql, triggers.sql and postscript.sql each fail once;
            // nothing is thrown.
            var conexao = criarBancoVazio("update030_erro");
            using (var conexaoFb = new FbConnection(conexao.ObterStringConexaoFirebird()))
            {
                conexaoFb.Open();
                // The expected 3 is one failure each for procedures, triggers and postscript.
                Assert.Equal(3, executarScripts(conexaoFb, false));
            }
        }
    }
}
