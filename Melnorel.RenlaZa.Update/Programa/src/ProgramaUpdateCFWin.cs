/*
 * Start of the installation/update utility, program UpdateCFWin.exe, which the PDV and the PDA start
 * and wait for when ..\Config\cfwin.ini is missing or InstalacaoNova.ini stands beside them. It runs
 * 030's Update.Executar inside a WPF application, as that method expects (its questions are windows, it
 * ends with Application.Current.Shutdown): the Firebird installation and database steps, the
 * application information file cfwin_paf.bin, and, for a new installation, the configurator
 * (ConfigCFWin.exe), which writes cfwin.ini. Without cfwin.ini the installation is new, so the start
 * marks it (InstalacaoNova.ini) before the update runs. Arguments, all optional: the installer's path
 * (its Requisitos folder holds the installers), /RabbitMQ to only install the message broker,
 * /Automatica for an automatic update that asks nothing.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace Melnorel.RenlaZa
{
    public static class ProgramaUpdateCFWin
    {
        [STAThread]
        public static void Main(string[] args)
        {
            if (!File.Exists(Path.Combine(Util.PastaConfig, "cfwin.ini")))
                File.WriteAllText(Path.Combine(Util.PastaExecutavel, "InstalacaoNova.ini"), "Arquivo de controle interno do sistema");

            var aplicacao = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            aplicacao.Startup += (sender, e) => Update.Executar(args.FirstOrDefault(a => a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)),
                args.Contains("/RabbitMQ", StringComparer.OrdinalIgnoreCase), args.Contains("/Automatica", StringComparer.OrdinalIgnoreCase));
            aplicacao.Run();
        }
    }
}
