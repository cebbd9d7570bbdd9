/*
 * Stand-in for the Seicon card manager service (ConnectCard) that the till reaches over TCP
 * (001 TEF.RealizarTransacaoSeicon / enviarRequisicaoSeicon, at the address and port of profiles
 * 831 and 832). One request a connection, code page 1252, each way a four-digit length and then
 * the text. The request is the fixed-width record of 016 TransacaoSeicon.ToString: type (S1 balance,
 * S2 sale; the till sends no other), card number (20), "00", value (12, decimal comma), instalments (2),
 * password (10), PDV (10), operator (20), store CNPJ (20), note (100), operation (10), query number
 * (20), authorisation to cancel (10). The reply is the 254-character record TransacaoSeicon
 * .ExtrairDadosRespostaSeicon reads: type, authorisation (20), status (50, "OK" when approved),
 * card number (20), value (12), PDV (10), operator (20), balance (12, decimal comma) at 134, password request ("T"/"F") at 146, store CNPJ (20), note (67), query number
 * echoed (20) at 234.
 * Its data is the folder named by RENLAZA_SEICON (default /var/lib/renlaza/seicon): cartoes.cfg,
 * one card a line (number=password;balance, an empty password asks for none), whose balances the
 * sales rewrite, and transacoes.cfg, where each approved sale is written (authorisation=card;value).
 *   mono Seicon.exe [porta]     (default 8116, on 127.0.0.1)
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Seicon
{
    public class ServidorSeicon
    {
        static readonly Encoding codificacao = Encoding.GetEncoding(1252);
        static readonly CultureInfo virgula = new CultureInfo("pt-BR");
        readonly TcpListener listener;
        readonly string pasta;

        public ServidorSeicon(int porta, string pasta = null)
        {
            listener = new TcpListener(IPAddress.Loopback, porta);
            this.pasta = pasta ?? Environment.GetEnvironmentVariable("RENLAZA_SEICON") ?? "/var/lib/renlaza/seicon";
        }

        public void Iniciar()
        {
            listener.Start();
            new Thread(atender) { IsBackground = true }.Start();
        }

        public void Parar() => listener.Stop();

        void atender()
        {
            while (true)
            {
                TcpClient cliente;
                try { cliente = listener.AcceptTcpClient(); }
                catch { return; }
                using (cliente)
                using (NetworkStream dados = cliente.GetStream())
                {
                    try
                    {
                        byte[] tamanho = ler(dados, 4);
                        // A connection closed with nothing sent is the till's link test.
                        if (tamanho == null)
                            continue;
                        byte[] texto = ler(dados, int.Parse(codificacao.GetString(tamanho))) ?? throw new IOException("Pedido incompleto");
                        string pedido = codificacao.GetString(texto);
                        string resposta;
                        lock (this)
                            resposta = responder(pedido);
                        byte[] bytes = codificacao.GetBytes(resposta.Length.ToString("0000") + resposta);
                        dados.Write(bytes, 0, bytes.Length);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("Seicon: " + ex.Message);
                    }
                }
            }
        }

        static byte[] ler(NetworkStream dados, int tamanho)
        {
            byte[] buffer = new byte[tamanho];
            for (int lido = 0, n; lido < tamanho; lido += n)
                if ((n = dados.Read(buffer, lido, tamanho - lido)) <= 0)
                {
                    if (lido == 0)
                        return null;
                    throw new IOException("Pedido incompleto");
                }
            return buffer;
        }

        string responder(string pedido)
        {
            string tipo = pedido.Substring(0, 2), cartao = pedido.Substring(2, 20).TrimStart('0');
            double valor = double.Parse(pedido.Substring(24, 12), virgula);
            string senha = pedido.Substring(38, 10).Trim();

            var cartoes = lerArquivo("cartoes.cfg");
            var transacoes = lerArquivo("transacoes.cfg");
            string autorizacao = string.Empty, status;
            double saldo = 0;
            bool pedirSenha = false;

            if (!cartoes.TryGetValue(cartao, out string dadosCartao))
                status = "CARTAO NAO CADASTRADO";
            else
            {
                string senhaCartao = dadosCartao.Split(';')[0];
                saldo = double.Parse(dadosCartao.Split(';')[1], CultureInfo.InvariantCulture);
                if (senhaCartao.Length > 0 && senha.Length == 0)
                {
                    status = "INFORME A SENHA";
                    pedirSenha = true;
                }
                else if (senhaCartao != senha)
                    status = "SENHA INVALIDA";
                else if (tipo == "S1")
                    status = "OK";
                else if (tipo == "S2")
                {
                    if (valor <= 0 || valor > saldo)
                        status = "SALDO INSUFICIENTE";
                    else
                    {
                        saldo -= valor;
                        autorizacao = (transacoes.Count + 1).ToString();
                        transacoes[autorizacao] = string.Format(CultureInfo.InvariantCulture, "{0};{1:0.00}", cartao, valor);
                        status = "OK";
                    }
                }
                else
                    status = "OPERACAO INVALIDA";

                if (status == "OK" && tipo != "S1")
                {
                    cartoes[cartao] = senhaCartao + ";" + saldo.ToString("0.00", CultureInfo.InvariantCulture);
                    gravarArquivo("cartoes.cfg", cartoes);
                    gravarArquivo("transacoes.cfg", transacoes);
                }
            }

            var resposta = new StringBuilder();
            resposta.Append(tipo);
            resposta.Append(autorizacao.PadLeft(20, '0'));
            resposta.Append(status.PadRight(50));
            resposta.Append(pedido.Substring(2, 20));
            resposta.Append(valor.ToString("0.00", virgula).PadLeft(12, '0'));
            resposta.Append(pedido.Substring(48, 10));
            resposta.Append(pedido.Substring(58, 20));
            resposta.Append(saldo.ToString("0.00", virgula).PadLeft(12, '0'));
            resposta.Append(pedirSenha ? "T" : "F");
            resposta.Append(pedido.Substring(78, 20));
            resposta.Append(pedido.Substring(98, 67));
            resposta.Append(pedido.Substring(208, 20));
            return resposta.ToString();
        }

        Dictionary<string, string> lerArquivo(string arquivo)
        {
            string caminho = Path.Combine(pasta, arquivo);
            return !File.Exists(caminho) ? new Dictionary<string, string>()
                : File.ReadAllLines(caminho).Where(l => l.Contains("=")).ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim().TrimStart('0'), l => l.Substring(l.IndexOf('=') + 1).Trim());
        }

        void gravarArquivo(string arquivo, Dictionary<string, string> linhas)
            => File.WriteAllLines(Path.Combine(pasta, arquivo), linhas.Select(l => l.Key + "=" + l.Value));
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            int porta = args.Length > 0 ? int.Parse(args[0]) : 8116;
            new ServidorSeicon(porta).Iniciar();
            Console.WriteLine("Seicon (stand-in) em 127.0.0.1:" + porta);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
