/*
 * Stand-in for the pump-automation server PFCBI as the till reads it over HTTP (001 Abastecimento:
 * the link test entering the till and the nozzle states; Combustivel.ObterMedicaoTanquesPFCBI: the
 * tank gauge readings), at http://<profile 724>/:
 *   GET /estados_bicos.xml, /medicoes_tanques.xml (any <name>.xml)   200 text/xml with the file of
 *       that name in its folder, as the automation last wrote it; 404 for a file it does not hold
 * Its data is the folder given (default $RENLAZA_PFCBI, else /var/lib/renlaza/pfcbi), read at each request.
 *   mono PFCBI.exe [prefixo] [pasta]     (default http://localhost:8114/)
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace ServicoPFCBI
{
    public class ServidorPFCBI
    {
        readonly HttpListener listener = new HttpListener();
        readonly string pasta;

        public ServidorPFCBI(string prefixo, string pasta = null)
        {
            listener.Prefixes.Add(prefixo);
            this.pasta = pasta ?? Environment.GetEnvironmentVariable("RENLAZA_PFCBI") ?? "/var/lib/renlaza/pfcbi";
        }

        public void Iniciar()
        {
            listener.Start();
            new Thread(atender) { IsBackground = true }.Start();
        }

        public void Parar()
        {
            listener.Stop();
            listener.Close();
        }

        void atender()
        {
            while (listener.IsListening)
            {
                HttpListenerContext contexto;
                try { contexto = listener.GetContext(); }
                catch { return; }
                string nome = Path.GetFileName(contexto.Request.Url.AbsolutePath);
                string arquivo = Path.Combine(pasta, nome);
                byte[] bytes;
                if (contexto.Request.HttpMethod == "GET" && nome.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) && File.Exists(arquivo))
                {
                    bytes = File.ReadAllBytes(arquivo);
                    contexto.Response.StatusCode = 200;
                    contexto.Response.ContentType = "text/xml";
                }
                else
                {
                    bytes = Encoding.UTF8.GetBytes("Arquivo não encontrado: " + nome);
                    contexto.Response.StatusCode = 404;
                    contexto.Response.ContentType = "text/plain; charset=utf-8";
                }
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefixo = args.Length > 0 ? args[0] : "http://localhost:8114/";
            new ServidorPFCBI(prefixo, args.Length > 1 ? args[1] : null).Iniciar();
            Console.WriteLine("PFCBI (stand-in) em " + prefixo);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
