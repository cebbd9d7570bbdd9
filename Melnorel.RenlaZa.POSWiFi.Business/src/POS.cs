/*
 * Declares the terminal operations a concrete driver must supply and implements shared
 * per-terminal logging. Two dictionaries keyed by terminal number hold each terminal's open log
 * writer and the date its file was opened; one of the InicializarObjetosLog methods must register
 * a terminal before GerarLog is called for it. GerarLog opens or rolls over a daily append-mode
 * file on demand, and FecharArquivoLog closes writers while leaving null entries so the next write
 * reopens the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System.IO;

namespace Melnorel.RenlaZa.POSWiFi.Business
{
    public abstract class POS
    {
        /// <summary>
        /// A null writer means no file is open; GerarLog opens one on the next write.
        /// </summary>
        private Dictionary<int, StreamWriter> logsPorTerminal = null;

        /// <summary>
        /// Date each writer's file was opened for; it starts at DateTime.MinValue, which never
        /// equals today, and GerarLog compares it with the current date.
        /// </summary>
        private Dictionary<int, DateTime> dataUltimoArquivoLogCriadoPorTerminal = null;

        /// <summary>
        /// Indica se deve-se gerar logs adicionais de depuração para ajudar na identificação de problemas de comunicação com o POS.
        /// </summary>
        public bool GerarLogsAdicionais { get; set; }

        /// <summary>
        /// Indica se a impressão dos comprovantes deve ser feita pela POS ou pelo PDV.
        /// </summary>
        public bool ImpressaoViaPOS { get; set; }

        /// <summary>
        /// Qual o tipo de configuração da TEF do terminal está sendo utilizada?
        /// </summary>
        public TiposTEF TipoTEF { get; set; }

        #region Métodos abstratos
        public abstract bool AguardarPressionamentoTecla(int numeroTerminal, out short teclaPressionada);
        public abstract bool AguardarPressionamentoTecla(int numeroTerminal, short _timeOutSeconds, bool apresentarMensagemTempoExcedido, out short teclaPressionada);
        public abstract bool ApresentarMensagemVisor(int numeroTerminal, string mensagem, TiposMensagemVisor tipoMensagemVisor, TiposAlertaSonoro tipoAlertaSonoro);
        public abstract bool ApresentarMensagemVisor(int numeroTerminal, string mensagem, TiposMensagemVisor tipoMensagemVisor, out short teclaPressionada, TiposAlertaSonoro tipoAlertaSonoro);
        public abstract bool ApresentarMensagemVisor(int numeroTerminal, string mensagem, TiposMensagemVisor tipoMensagemVisor, out short teclaPressionada, bool apresentandoMsgErroComando, TiposAlertaSonoro tipoAlertaSonoro);
        public abstract bool ApresentarMensagemVisorSimNao(int numeroTerminal, string mensagem, TiposMensagemVisor tipoMensagemVisor, TiposAlertaSonoro tipoAlertaSonoro, out RespostaSimNao resposta);
        public abstract bool ConfirmarTransacaoTEF(int numeroTerminal, PreVendaTEF preVendaTef, bool apresentarMensagemErroInterno, out DetalhePagamentoCartao pagamentoCartao, out int qtdeTransacoesConfirmadas);
        public abstract bool DesconectarTerminal(int numeroTerminal);
        public abstract bool DispararAlertaSonoro(int numeroTerminal, TiposAlertaSonoro tipoAlerta);
        public abstract void EncerrarComunicacao();
        public abstract bool ExecutarOperacaoAdministrativa(int numeroTerminal, out TransacaoTEFDiscado dadosTransacao);
        public abstract bool ExecutarTransacaoPagamentoTEF(int numeroTerminal, PreVendaTEF preVendaTEF, out TransacaoTEFDiscado dadosTransacao, out TransacaoCliSiTef transacaoCliSiTef, out bool canceladoPeloUsuario);
        public abstract bool IniciarComunicacao(string nomeEmpresa, string nomeVersaoAplicativo, string pastaLogs, int primeiraPortaTCP, int numeroTerminais, int _timeOutSeconds);
        public abstract bool SolicitarEntradaDadoTerminal(int numeroTerminal, string mensagem, string formato, int numMinimoDigitos, int numMaximoDigitos, bool alfaNumerico, bool mascararCaracteres, out string dadoDigitado);
        public abstract bool SolicitarEntradaDadoTerminal(int numeroTerminal, string mensagem, string formato, int numMinimoDigitos, int numMaximoDigitos, bool alfaNumerico, bool mascararCaracteres, out string dadoDigitado, string valorInicial);
        public abstract bool SolicitarSelecaoOpcaoMenu(int numeroTerminal, string tituloMenu, List<string> opcoesMenu, out int indiceOpcaoSelecionada);
        public abstract bool SolicitarSelecaoOpcaoMenu(int numeroTerminal, string tituloMenu, List<string> opcoesMenu, out int indiceOpcaoSelecionada, bool apresentarMensagemOperacaoCancelada, bool apresentarMensagemTempoExcedido);
        public abstract bool VerificarStatusTerminal(int numeroTerminal, out StatusTerminal status);

        public abstract bool ImprimirDocumentoFiscal(int numeroTerminal, string texto);

        public abstract bool ImprimirComprovanteTEF(int numeroTerminal, PreVendaTEF preVendaTef);

        public abstract int ObterNIDProximoComandoTransacaoTEF();

        #endregion

        #region Métodos
        public void GerarLog(string texto, int identificacaoTerminal)
        {
            // Both lookups throw KeyNotFoundException for a terminal never registered by an
            // initialisation method.
            StreamWriter logWriter = logsPorTerminal[identificacaoTerminal];
            var dataUltimoArquivoLogCriado = dataUltimoArquivoLogCriadoPorTerminal[identificacaoTerminal];

            DateTime dataAtual = DateTime.Now;

            // When the day changes the old writer is closed so the block below opens a file named
            // with the new date; earlier lines stay in the previous day's file.
            if (logWriter != null && dataAtual.Date != dataUltimoArquivoLogCriado)
            {
                logWriter.Close();
                logWriter.Dispose();

                logWriter = null;
            }

            if (logWriter == null)
            {
                if (!Directory.Exists(Util.PastaLogs))
                    Directory.CreateDirectory(Util.PastaLogs);

                // One file per kind of terminal, terminal and day in Util.PastaLogs, e.g. PayGo
                // terminal 3 writes to POSWiFi_InteracaoPayGoWiFi_Terminal_3_ plus the ddMMyyyy date
                // plus .log, so a Sitef terminal of the same number writes to a file of its own;
                // append mode keeps earlier lines when the same file is reopened after FecharArquivoLog.
                logWriter = new StreamWriter(Path.Combine(Util.PastaLogs, "POSWiFi_" + GetType().Name + "_Terminal_" + identificacaoTerminal + "_" + dataAtual.Date.ToString("ddMMyyyy") + ".log"), true);
                logsPorTerminal[identificacaoTerminal] = logWriter;
                dataUltimoArquivoLogCriadoPorTerminal[identificacaoTerminal] = dataAtual.Date;
            }

            // Each line gets the time to the millisecond and is flushed at once, so entries reach
            // the file even if the writer is never closed.
            logWriter.WriteLine(dataAtual.ToString("HH:mm:ss.fff") + " - " + texto);
            logWriter.Flush();
        }

        public void InicializarObjetosLog(int numeroTerminais)
        {
            // Replaces both dictionaries and registers terminals 1 to numeroTerminais with no open
            // file; a count of 0 or less registers none.
            logsPorTerminal = new Dictionary<int, StreamWriter>();
            dataUltimoArquivoLogCriadoPorTerminal = new Dictionary<int, DateTime>();

            for (int numeroTerminal = 1; numeroTerminal <= numeroTerminais; numeroTerminal++)
            {
                logsPorTerminal.Add(numeroTerminal, null);
                dataUltimoArquivoLogCriadoPorTerminal.Add(numeroTerminal, DateTime.MinValue);
            }
        }

        public void InicializarObjetosLogPorTerminal(int identificacaoTerminal)
        {
            if (Util.IsNullOrEmpty(logsPorTerminal))
            {
                logsPorTerminal = new Dictionary<int, StreamWriter>();
                dataUltimoArquivoLogCriadoPorTerminal = new Dictionary<int, DateTime>();
            }

            // Registering a terminal already present does nothing, so its open writer and date are
            // kept.
            if (!logsPorTerminal.ContainsKey(identificacaoTerminal))
            {
                logsPorTerminal.Add(identificacaoTerminal, null);
                dataUltimoArquivoLogCriadoPorTerminal.Add(identificacaoTerminal, DateTime.MinValue);
            }
        }

        public void FecharArquivoLog()
        {
            if (logsPorTerminal == null || logsPorTerminal.Count == 0)
                return;

            // The entries are copied with ToList because the per-terminal overload assigns into
            // the dictionary, which on .NET Framework invalidates a live enumerator and throws
            // InvalidOperationException.
            foreach (var terminalComLog in logsPorTerminal.ToList())
            {
                FecharArquivoLog(terminalComLog.Key);
            }
        }

        public void FecharArquivoLog(int identificacaoTerminal)
        {
            // Unregistered terminals and those with no open file are skipped, so a second call
            // does nothing.
            if (logsPorTerminal == null || !logsPorTerminal.ContainsKey(identificacaoTerminal) || logsPorTerminal[identificacaoTerminal] == null)
                return;

            logsPorTerminal[identificacaoTerminal].Close();
            logsPorTerminal[identificacaoTerminal].Dispose();
            // The entry stays registered but null, so the next GerarLog for this terminal reopens
            // the day's file in append mode.
            logsPorTerminal[identificacaoTerminal] = null;
        }

        #endregion
    }
}
