/*
 * Sistema: membros que os aplicativos PDV (parte 013, CFWin) e PDA (parte 002, PDADesktop) usam na
 * inicialização.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
    public static partial class Sistema
    {
        /// <summary>
        /// Verdadeiro enquanto o instalador que VerificarAtualizacaoAutomatica gravou na pasta Atualizacao
        /// e iniciou (a atualização em segundo plano) ainda está em execução: o aplicativo não deve abrir
        /// durante a atualização.
        /// </summary>
        public static bool VerificarAtualizacaoEmAndamento()
        {
            string pasta = Path.Combine(Util.PastaExecutavel, "Atualizacao");
            if (!Directory.Exists(pasta))
                return false;

            foreach (string instalador in Directory.GetFiles(pasta, "*.exe"))
            {
                Process[] processos = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(instalador));
                if (processos.Length > 0)
                {
                    Util.GerarLog(TiposLog.Inicializacao, "Atualização em andamento (" + Path.GetFileName(instalador) + "): o aplicativo não será iniciado.");
                    return true;
                }
            }
            return false;
        }
    }
}
