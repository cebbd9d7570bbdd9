using System.IO;
using FirebirdSql.Data.FirebirdClient;
using Melnorel.RenlaZa.DAO;

namespace Melnorel.RenlaZa.Tests
{
    /// <summary>
    /// A fresh Firebird database on this machine (db/firebird.sh starts the server), brought to the
    /// schema by db/CriarBanco as part 030's Update does it.
    /// </summary>
    public static class BancoTeste
    {
        public static ConexaoBancoDados CriarBanco(string nome)
        {
            string arquivo = "/var/lib/renlaza/" + nome + ".fdb";
            var conexao = new ConexaoBancoDados { Apelido = nome, DadosConexao = "localhost:3050;" + arquivo + ";SYSDBA", Senha = "masterkey" };
            if (File.Exists(arquivo))
            {
                FbConnection.ClearAllPools();
                FbConnection.DropDatabase(conexao.ObterStringConexaoFirebird());
            }
            RenlaZa.CriarBanco.Executar(conexao);
            return conexao;
        }
    }
}
