/*
 * Stand-in for a TEF discado (dial-up card payment) manager program, the one that
 * Melnorel.RenlaZa.TEFDiscado.Funcoes (part 024) talks to through files. It watches the request
 * folder for intpos.001, takes it (deletes it), answers intpos.sts in the response folder with the
 * request's 000-000/001-000 and, for operations that carry a result (CRT and the others that are
 * not ATV/CNF/NCN), then writes the response intpos.001 with fields built from the request:
 * amount and operation id echoed, NSU from a counter, an authorisation code drawn at random,
 * date/time, a finalisation token and receipt lines (029-xxx). Authorised card transactions stay
 * pending until a CNF (confirm) or NCN (undo) names the same NSU and finalisation token; a new CRT
 * undoes a transaction still pending, as a manager does. Each step is appended to the journal
 * gerenciador.jnl in the working folder. CRT is authorised; ADM opens the manager's administrative
 * menu in its own window (this console: the menu and prompts on the output, the operator's answers
 * read from the input): 1 cancels a confirmed sale named by its NSU (025-000 = the NSU cancelled,
 * the sale's amount, a cancellation receipt), 2 reprints the last receipt; either result stays
 * pending until CNF/NCN like a sale, and a confirmed cancellation takes the sale off the confirmed
 * ones. No answer, or an unknown option or NSU, refuses the ADM (OPERACAO CANCELADA / TRANSACAO NAO
 * ENCONTRADA). Other operations are refused.
 *   mono GerenciadorTEFDiscado.exe <pasta requisição> <pasta resposta>
 * Refusal for tests: with the environment variable GERENCIADOR_TEF_RECUSAR set (not empty) every
 * CRT is refused (009-000 = 1, 030-000 = TRANSACAO NEGADA). Runs until the process is ended.
 * Answers are written to a .tmp file and renamed, so the client never reads half a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace Melnorel.RenlaZa.Stubs
{
    internal class TransacaoPendente
    {
        public string NSU;
        public string Finalizacao;
        public string Valor;
        public string NSUCancelado;
    }

    internal static class Program
    {
        private static string pastaRequisicao;
        private static string pastaResposta;
        private static int ultimoNSU = 0;
        private static readonly Random sorteio = new Random();
        private static TransacaoPendente transacaoPendente;
        // Confirmed sales by NSU (the administrative cancellation's choices) and the last receipt given.
        private static readonly Dictionary<string, TransacaoPendente> transacoesConfirmadas = new Dictionary<string, TransacaoPendente>();
        private static List<string> ultimoComprovante;

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("uso: GerenciadorTEFDiscado.exe <pasta requisição> <pasta resposta>");
                return 1;
            }
            pastaRequisicao = args[0];
            pastaResposta = args[1];
            Directory.CreateDirectory(pastaRequisicao);
            Directory.CreateDirectory(pastaResposta);
            bool recusar = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GERENCIADOR_TEF_RECUSAR"));
            string arquivoRequisicao = Path.Combine(pastaRequisicao, "intpos.001");

            while (true)
            {
                Thread.Sleep(100);
                if (!File.Exists(arquivoRequisicao))
                    continue;

                Dictionary<string, string> requisicao;
                try
                {
                    requisicao = lerCampos(arquivoRequisicao);
                    File.Delete(arquivoRequisicao);
                }
                catch (IOException)
                {
                    continue; // ainda sendo gravado
                }
                atender(requisicao, recusar);
            }
        }

        private static Dictionary<string, string> lerCampos(string arquivo)
        {
            Dictionary<string, string> campos = new Dictionary<string, string>();
            foreach (string linha in File.ReadAllLines(arquivo, Encoding.Default))
            {
                int pos = linha.IndexOf('=');
                if (pos > 0)
                    campos[linha.Substring(0, pos).Trim()] = linha.Substring(pos + 1).Trim();
            }
            return campos;
        }

        private static string campo(Dictionary<string, string> campos, string nome)
        {
            string valor;
            return campos.TryGetValue(nome, out valor) ? valor : null;
        }

        private static void atender(Dictionary<string, string> requisicao, bool recusar)
        {
            string operacao = (campo(requisicao, "000-000") ?? string.Empty).ToUpper();
            string id = campo(requisicao, "001-000");

            // Status: o gerenciador recebeu a requisição
            gravar("intpos.sts", new List<string> { "000-000 = " + operacao, "001-000 = " + id, "999-999 = 0" });

            if (operacao == "ATV")
            {
                registrar("ATV " + id);
                return;
            }
            if (operacao == "CNF" || operacao == "NCN")
            {
                string nsu = campo(requisicao, "012-000");
                bool confere = transacaoPendente != null && transacaoPendente.NSU == nsu && transacaoPendente.Finalizacao == campo(requisicao, "027-000");
                registrar(operacao + " " + id + " NSU " + nsu + (confere ? string.Empty : " sem transação pendente"));
                if (confere && operacao == "CNF")
                {
                    if (transacaoPendente.NSUCancelado != null)
                        transacoesConfirmadas.Remove(transacaoPendente.NSUCancelado);
                    else if (transacaoPendente.Valor != null)
                        transacoesConfirmadas[transacaoPendente.NSU] = transacaoPendente;
                }
                if (confere)
                    transacaoPendente = null;
                return;
            }

            // Transação com resultado: uma pendente é desfeita antes de iniciar outra
            if (transacaoPendente != null)
            {
                registrar("NCN automático NSU " + transacaoPendente.NSU);
                transacaoPendente = null;
            }

            string valor = campo(requisicao, "003-000") ?? "0";
            bool autorizada = operacao == "CRT" && !recusar && long.Parse(valor) > 0;
            string mensagemRecusa = operacao == "CRT" ? "TRANSACAO NEGADA" : "OPERACAO NAO DISPONIVEL";
            string titulo = "REDE SIMULADA - CREDITO A VISTA", nsuCancelado = null;
            List<string> reimpressao = null;
            if (operacao == "ADM")
            {
                // The manager's own window: the menu and the operator's answers.
                Console.WriteLine("OPERACOES ADMINISTRATIVAS");
                Console.WriteLine("1 - CANCELAMENTO DE VENDA");
                Console.WriteLine("2 - REIMPRESSAO DO ULTIMO COMPROVANTE");
                Console.Write("Opcao: ");
                string opcao = (Console.ReadLine() ?? string.Empty).Trim();
                mensagemRecusa = "OPERACAO CANCELADA";
                if (opcao == "1")
                {
                    Console.Write("NSU da venda: ");
                    string nsu = (Console.ReadLine() ?? string.Empty).Trim();
                    TransacaoPendente venda;
                    if (transacoesConfirmadas.TryGetValue(nsu, out venda))
                    {
                        autorizada = true;
                        valor = venda.Valor;
                        nsuCancelado = nsu;
                        titulo = "REDE SIMULADA - CANCELAMENTO DE VENDA";
                    }
                    else
                        mensagemRecusa = "TRANSACAO NAO ENCONTRADA";
                }
                else if (opcao == "2" && ultimoComprovante != null)
                {
                    autorizada = true;
                    reimpressao = new List<string> { "REIMPRESSAO" };
                    reimpressao.AddRange(ultimoComprovante);
                }
            }
            DateTime agora = DateTime.Now;
            List<string> resposta = new List<string>();
            resposta.Add("000-000 = " + operacao);
            resposta.Add("001-000 = " + id);
            if (campo(requisicao, "002-000") != null)
                resposta.Add("002-000 = " + campo(requisicao, "002-000"));
            resposta.Add("003-000 = " + valor);
            resposta.Add("004-000 = 0");
            resposta.Add("009-000 = " + (autorizada ? "0" : "1"));
            resposta.Add("010-000 = REDE SIMULADA");
            if (autorizada)
            {
                ultimoNSU++;
                TransacaoPendente transacao = new TransacaoPendente();
                transacao.NSU = ultimoNSU.ToString("000000");
                transacao.Finalizacao = agora.ToString("yyyyMMdd") + transacao.NSU;
                transacao.Valor = operacao == "CRT" ? valor : null;
                transacao.NSUCancelado = nsuCancelado;
                string autorizacao = sorteio.Next(100000, 1000000).ToString();
                string valorFormatado = (long.Parse(valor) / 100).ToString() + "," + (long.Parse(valor) % 100).ToString("00");
                List<string> comprovante = reimpressao ?? new List<string>
                {
                    titulo,
                    "DATA " + agora.ToString("dd/MM/yyyy HH:mm:ss"),
                    "VALOR R$ " + valorFormatado,
                    "NSU " + transacao.NSU + " AUT " + autorizacao
                };
                if (nsuCancelado != null)
                {
                    comprovante.Add("NSU CANCELADO " + nsuCancelado);
                    resposta.Add("025-000 = " + nsuCancelado);
                }
                else if (reimpressao == null)
                    ultimoComprovante = comprovante;

                resposta.Add("011-000 = 10");
                resposta.Add("012-000 = " + transacao.NSU);
                resposta.Add("013-000 = " + autorizacao);
                resposta.Add("022-000 = " + agora.ToString("ddMMyyyy"));
                resposta.Add("023-000 = " + agora.ToString("HHmmss"));
                resposta.Add("027-000 = " + transacao.Finalizacao);
                resposta.Add("028-000 = " + comprovante.Count);
                for (int i = 0; i < comprovante.Count; i++)
                    resposta.Add(string.Format("029-{0:000} = \"{1}\"", i + 1, comprovante[i]));
                resposta.Add("030-000 = AUTORIZADA " + autorizacao);
                resposta.Add("040-000 = CARTAO SIMULADO");
                transacaoPendente = transacao;
                registrar(operacao + " " + id + " valor " + valor + " NSU " + transacao.NSU + " autorizada");
            }
            else
            {
                resposta.Add("030-000 = " + mensagemRecusa);
                registrar(operacao + " " + id + " valor " + valor + " negada");
            }
            resposta.Add("999-999 = 0");

            Thread.Sleep(200); // tempo de processamento da rede
            gravar("intpos.001", resposta);
        }

        private static void gravar(string nome, List<string> linhas)
        {
            string temporario = Path.Combine(pastaResposta, "intpos.tmp");
            File.WriteAllLines(temporario, linhas.ToArray(), Encoding.ASCII);
            string destino = Path.Combine(pastaResposta, nome);
            if (File.Exists(destino))
                File.Delete(destino);
            File.Move(temporario, destino);
        }

        private static void registrar(string texto)
        {
            File.AppendAllText("gerenciador.jnl", DateTime.Now.ToString("HH:mm:ss") + " " + texto + Environment.NewLine);
        }
    }
}
