// Stand-in for the web server that hosts the replication web service (IIS on Windows; Debian's xsp4 4.2 does not
// start under Mono 6.8: it needs TLS types that Mono.Security no longer has). It serves one ASP.NET site folder
// (bin/ + Operacoes.asmx + web.config) on an HTTP address of this machine: an HttpListener receives each request and
// hands it to Mono's own ASP.NET runtime (System.Web.Hosting.ApplicationHost), which runs the .asmx as a web server would.
// Use: mono HospedeiroWebService.exe http://localhost:<porta>/ <pasta do site>
// The site's bin/ must hold a copy of HospedeiroWebService.exe (ASP.NET loads the host class from there).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace HospedeiroWebService
{
    public static class Programa
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("uso: HospedeiroWebService.exe http://localhost:<porta>/ <pasta do site>");
                return 1;
            }
            string pasta = Path.GetFullPath(args[1]);
            var aplicacao = (Aplicacao)ApplicationHost.CreateApplicationHost(typeof(Aplicacao), "/", pasta);
            var escuta = new HttpListener();
            escuta.Prefixes.Add(args[0]);
            escuta.Start();
            Console.WriteLine("Servindo " + pasta + " em " + args[0]);
            while (true)
            {
                HttpListenerContext contexto = escuta.GetContext();
                ThreadPool.QueueUserWorkItem(_ => atender(aplicacao, contexto));
            }
        }

        private static void atender(Aplicacao aplicacao, HttpListenerContext contexto)
        {
            try
            {
                var pedido = contexto.Request;
                var cabecalhos = new List<string>();
                foreach (string nome in pedido.Headers.AllKeys)
                    cabecalhos.Add(nome + ": " + pedido.Headers[nome]);
                var corpo = new MemoryStream();
                pedido.InputStream.CopyTo(corpo);
                string pagina = pedido.Url.AbsolutePath.TrimStart('/');
                string consulta = pedido.Url.Query.TrimStart('?');

                Resposta resposta = aplicacao.Processar(pedido.HttpMethod, pagina, consulta, cabecalhos.ToArray(), corpo.ToArray(),
                    pedido.RemoteEndPoint.Address.ToString(), pedido.LocalEndPoint.Port);

                contexto.Response.StatusCode = resposta.Status;
                foreach (string cabecalho in resposta.Cabecalhos)
                {
                    int i = cabecalho.IndexOf(':');
                    string nome = cabecalho.Substring(0, i), valor = cabecalho.Substring(i + 1).Trim();
                    // The Content-Length that ASP.NET sent is dropped; the length is set from the
                    // collected body below instead.
                    if (nome.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (nome.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        contexto.Response.ContentType = valor;
                    else
                        contexto.Response.Headers.Add(nome, valor);
                }
                contexto.Response.ContentLength64 = resposta.Corpo.Length;
                contexto.Response.OutputStream.Write(resposta.Corpo, 0, resposta.Corpo.Length);
                contexto.Response.Close();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                // A failure answers 500 with no body and writes the exception to standard error.
                try { contexto.Response.StatusCode = 500; contexto.Response.Close(); } catch { }
            }
        }
    }

    [Serializable]
    public class Resposta
    {
        public int Status = 200;
        public List<string> Cabecalhos = new List<string>();
        public byte[] Corpo;
    }

    /// <summary>
    /// Runs inside the site's ASP.NET application domain.
    /// </summary>
    public class Aplicacao : MarshalByRefObject
    {
        public override object InitializeLifetimeService()
        {
            // Null gives this remoting object an unlimited lease, so the proxy that Main holds
            // stays usable however long the server waits between requests.
            return null;
        }

        public Resposta Processar(string verbo, string pagina, string consulta, string[] cabecalhos, byte[] corpo, string enderecoRemoto, int porta)
        {
            var requisicao = new Requisicao(verbo, pagina, consulta, cabecalhos, corpo, enderecoRemoto, porta);
            HttpRuntime.ProcessRequest(requisicao);
            requisicao.Concluido.WaitOne();
            requisicao.Resposta.Corpo = requisicao.Saida.ToArray();
            return requisicao.Resposta;
        }
    }

    internal class Requisicao : SimpleWorkerRequest
    {
        private readonly string verbo;
        private readonly Dictionary<string, string> cabecalhos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly byte[] corpo;
        private readonly string enderecoRemoto;
        private readonly int porta;
        internal readonly Resposta Resposta = new Resposta();
        internal readonly MemoryStream Saida = new MemoryStream();
        internal readonly ManualResetEvent Concluido = new ManualResetEvent(false);

        public Requisicao(string verbo, string pagina, string consulta, string[] cabecalhos, byte[] corpo, string enderecoRemoto, int porta)
            : base(pagina, consulta, TextWriter.Null)
        {
            this.verbo = verbo;
            foreach (string cabecalho in cabecalhos)
            {
                int i = cabecalho.IndexOf(':');
                this.cabecalhos[cabecalho.Substring(0, i)] = cabecalho.Substring(i + 1).Trim();
            }
            this.corpo = corpo;
            this.enderecoRemoto = enderecoRemoto;
            this.porta = porta;
        }

        public override string GetHttpVerbName() { return verbo; }
        public override string GetRemoteAddress() { return enderecoRemoto; }
        public override int GetLocalPort() { return porta; }

        public override string GetKnownRequestHeader(int index)
        {
            string valor;
            return cabecalhos.TryGetValue(GetKnownRequestHeaderName(index), out valor) ? valor : null;
        }

        public override string GetUnknownRequestHeader(string name)
        {
            string valor;
            return cabecalhos.TryGetValue(name, out valor) ? valor : null;
        }

        public override string[][] GetUnknownRequestHeaders()
        {
            var lista = new List<string[]>();
            foreach (var par in cabecalhos)
                if (GetKnownRequestHeaderIndex(par.Key) < 0)
                    lista.Add(new[] { par.Key, par.Value });
            return lista.ToArray();
        }

        public override byte[] GetPreloadedEntityBody() { return corpo; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        /// <summary>
        /// The whole body is handed over as preloaded, so there is never more to read.
        /// </summary>
        public override int ReadEntityBody(byte[] buffer, int size) { return 0; }

        public override void SendStatus(int statusCode, string statusDescription) { Resposta.Status = statusCode; }
        public override void SendKnownResponseHeader(int index, string value) { Resposta.Cabecalhos.Add(GetKnownResponseHeaderName(index) + ": " + value); }
        public override void SendUnknownResponseHeader(string name, string value) { Resposta.Cabecalhos.Add(name + ": " + value); }
        public override void SendResponseFromMemory(byte[] data, int length) { Saida.Write(data, 0, length); }
        /// <summary>
        /// Flushing sends nothing. The whole response stays in Saida until EndOfRequest sets
        /// Concluido, so the client gets no output until the page ends, unlike a web server that
        /// can send partial output on a flush.
        /// </summary>
        public override void FlushResponse(bool finalFlush) { }
        public override void EndOfRequest() { Concluido.Set(); }
    }
}
