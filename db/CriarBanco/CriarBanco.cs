/*
 * Creates a Firebird database when it is missing and brings it to the schema the way part 030's
 * Update does (030 shows WPF windows, so it cannot run here): the embedded prescript.sql, then
 * FluentNHibernate SchemaUpdate over the maps of part 016 with their conventions, then
 * procedures.sql, triggers.sql and postscript.sql (which records the version of the data assembly as
 * the database's version). Running it again leaves the schema as it is.
 *   mono CriarBanco.exe "localhost:3050;/var/lib/renlaza/renlaza.fdb;SYSDBA" masterkey
 */
using System;
using System.IO;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Isql;
using FluentNHibernate.Cfg;
using FluentNHibernate.Cfg.Db;
using Melnorel.RenlaZa.DAO;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Mapping.Conventions;
using NHibernate.Tool.hbm2ddl;

namespace Melnorel.RenlaZa
{
    public static class CriarBanco
    {
        public static int Main(string[] args)
        {
            try
            {
                Executar(new ConexaoBancoDados { DadosConexao = args[0], Senha = args[1] });
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(Util.GetExceptionDetails(ex));
                return 1;
            }
        }

        public static void Executar(ConexaoBancoDados conexao)
        {
            string stringConexao = conexao.ObterStringConexaoFirebird();
            try
            {
                using (var teste = new FbConnection(stringConexao))
                    teste.Open();
            }
            catch (FbException)
            {
                FbConnection.CreateDatabase(stringConexao);
            }

            using (var conexaoFb = new FbConnection(stringConexao))
            {
                conexaoFb.Open();
                executarScript(conexaoFb, "prescript");

                var schemaUpdate = new SchemaUpdate(Fluently.Configure()
                    .Database(new FirebirdConfiguration()
                        .QuerySubstitutions("true 1, false 0, True 1, False 0")
                        .ConnectionString(stringConexao))
                    .Mappings(x => x.FluentMappings.AddFromAssemblyOf<Venda>().Conventions.AddFromAssemblyOf<ForeignKey>())
                    .BuildConfiguration());
                schemaUpdate.Execute(false, true);
                if (schemaUpdate.Exceptions.Count > 0)
                    throw new AggregateException(schemaUpdate.Exceptions);

                executarScript(conexaoFb, "procedures");
                executarScript(conexaoFb, "triggers");
                executarScript(conexaoFb, "postscript");
            }
        }

        private static void executarScript(FbConnection conexao, string nome)
        {
            using (var reader = new StreamReader(typeof(CriarBanco).Assembly.GetManifestResourceStream("Melnorel.RenlaZa.Scripts." + nome + ".sql")))
            {
                // The placeholders Update.preencherNumeroVersaoBD fills in the postscript.
                FbScript fbScript = new FbScript(reader.ReadToEnd()
                    .Replace("{VersaoBD}", typeof(Venda).Assembly.GetName().Version.ToString(4))
                    .Replace("{IdInfoVersaoBD}", ((int)Data.Enum.InformacoesGeraisSistema.VersaoBancoDados).ToString()));
                fbScript.Parse();
                FbBatchExecution fbBatchExecution = new FbBatchExecution(conexao);
                fbBatchExecution.AppendSqlStatements(fbScript);
                fbBatchExecution.Execute();
            }
        }
    }
}
