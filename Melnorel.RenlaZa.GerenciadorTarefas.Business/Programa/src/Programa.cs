/*
 * Start of the queue manager, program PFGerenciadorFilas.exe (the process KillServicesAndProcess ends
 * and the SmartPOS checkout looks for), a tray program: it creates 014's TelaTrayIconGerenciadorTarefas
 * (whose icon stands in the notification area; the window itself holds nothing else), reads the
 * connections and routings as GerenciadorTarefas.LerConfiguracoes reads ..\Config\GerenciadorTarefas.ini
 * and starts 029's queue monitors (Operacao.IniciarOperacoes). The monitors' warnings and errors show as
 * balloons. An authorised Configurar suspends the monitoring (the tray says so), opens the configurator
 * once the monitors ended and starts the program again with the new settings (Operacao's shutdown flag
 * is never cleared, so the monitors start afresh only in a new process); an authorised Encerrar ends
 * the monitors (Operacao.EncerrarOperacoes) and the program once the last one ended.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.GerenciadorTarefas.Business;
using Melnorel.RenlaZa.UI;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;

namespace Melnorel.RenlaZa.GerenciadorTarefas
{
    using GerenciadorTarefas = Melnorel.RenlaZa.Business.GerenciadorTarefas;

    public static class Programa
    {
        private static Application aplicacao;
        private static TelaTrayIconGerenciadorTarefas telaTrayIcon;
        private static bool configuracaoSolicitada = false;

        [STAThread]
        public static void Main()
        {
            // Como os demais executáveis, roda a partir da pasta de instalação (..\Config, sairGT.txt).
            Directory.SetCurrentDirectory(Util.PastaExecutavel);
            CacheDados.ExecutandoAplicativoGerenciadorTarefas = true;
            aplicacao = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

            telaTrayIcon = new TelaTrayIconGerenciadorTarefas();
            telaTrayIcon.EventoSolicitarConfiguracao += () => { configuracaoSolicitada = true; Operacao.EncerrarOperacoes(); };
            telaTrayIcon.EventoSolicitacaoEncerramento += Operacao.EncerrarOperacoes;
            // The monitors raise their events on their own threads.
            Operacao.EventoAvisoMonitoramento += (descricaoFila, msg, erro) => aplicacao.Dispatcher.BeginInvoke(new Action(() => telaTrayIcon.MostrarBalaoMensagemBandejaIcones(descricaoFila + ":\r\n" + msg, erro)));
            Operacao.EventoAvisoEncerramento += () => aplicacao.Dispatcher.BeginInvoke(new Action(monitoramentoEncerrado));

            GerenciadorTarefas.LerConfiguracoes(out var conexoesBD, out var roteamentosFilasImpressao, out var roteamentoFilaSAT);
            Operacao.IniciarOperacoes(conexoesBD, roteamentosFilasImpressao, roteamentoFilaSAT);
            aplicacao.Run();
        }

        private static void monitoramentoEncerrado()
        {
            if (configuracaoSolicitada)
            {
                telaTrayIcon.AbrirTelaConfigurador();
                Process.Start(Assembly.GetEntryAssembly().Location);
            }
            telaTrayIcon.Fechar();
            aplicacao.Shutdown();
        }
    }
}
