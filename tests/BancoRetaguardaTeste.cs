/*
 * Creates a Firebird database at the given path and returns its connection string. Any existing
 * file is dropped first. The schema comes from the embedded SQL resource, which is parsed into
 * statements and run as one batch.
 */
using System.IO;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Isql;

namespace Melnorel.RenlaZa.Tests
{
    /// <summary>
    /// A fresh back-office (PFWin) database on this machine with the stand-in schema of
    /// stubs/RetaguardaPFWin/retaguarda.sql, loaded as db/CriarBanco loads its scripts.
    /// </summary>
    public static class BancoRetaguardaTeste
    {
        public static string CriarBanco(string arquivo)
        {
            string conexao = new FbConnectionStringBuilder { DataSource = "localhost", Port = 3050, Database = arquivo, UserID = "SYSDBA", Password = "masterkey" }.ToString();
            FbConnection.ClearAllPools();
            if (File.Exists(arquivo))
                FbConnection.DropDatabase(conexao);
            // This overload passes page size 4096, forced writes on and overwrite on.
            FbConnection.CreateDatabase(conexao, 4096, true, true);
            using (var leitor = new StreamReader(typeof(BancoRetaguardaTeste).Assembly.GetManifestResourceStream("RetaguardaPFWin.retaguarda.sql")))
            using (var fb = new FbConnection(conexao))
            {
                fb.Open();
                // Parse splits the script into single statements, and the batch execution runs
                // them in order on the open connection.
                FbScript script = new FbScript(leitor.ReadToEnd());
                script.Parse();
                var execucao = new FbBatchExecution(fb);
                execucao.AppendSqlStatements(script);
                execucao.Execute();
            }
            return conexao;
        }
    }
}
