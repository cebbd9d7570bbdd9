/*
 * FirebirdClient 10 keeps the statements of an FbScript as parsed FbStatement objects only; the
 * replication appends its own closing statement as text, so the text is parsed here (as one
 * statement under its own terminator) and the statement added to the script.
 */
using FirebirdSql.Data.Isql;

namespace Melnorel.RenlaZa.Replicador.Business
{
    internal static class FbScriptExtensoes
    {
        public static void Add(this FbStatementCollection resultados, string instrucao)
        {
            FbScript script = new FbScript("SET TERM ^ ;\r\n" + instrucao + "^\r\n");
            script.Parse();
            resultados.Add(script.Results[script.Results.Count - 1]);
        }
    }
}
