/*
 * Start of the configurator, program ConfigCFWin.exe (which UpdateCFWin opens for a new installation and
 * the screens name): it shows 014's ConfiguracaoBasica, the window that writes the installation's
 * settings (cfwin.ini) and the Config.ok marker UpdateCFWin waits for, and ends when it closes. The window
 * looks for the programs it configures (cfwin.exe, PDADesktop.exe, ...) in the current folder, so the
 * start runs from the program's folder, as the other programs do.
 */
using System;
using System.IO;
using System.Windows;

namespace Melnorel.RenlaZa.UI
{
    public static class ProgramaConfigCFWin
    {
        [STAThread]
        public static void Main()
        {
            Directory.SetCurrentDirectory(Util.PastaExecutavel);
            new Application().Run(new ConfiguracaoBasica());
        }
    }
}
