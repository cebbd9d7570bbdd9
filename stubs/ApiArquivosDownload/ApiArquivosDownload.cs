/*
 * Stand-in for the update API (arquivos para download) that PFAtualizadorServico asks for new
 * versions of PFAtualizadorCaixa. It zips a folder given at start (the new version's files), works
 * out the zip's MD5 and serves, on localhost:
 *   GET api/arquivos/{cnpj}/0/atualizadorcaixa       the file list (RetornoAPIArquivosDownload)
 *   GET arquivos/{nome}.zip                           the zip
 *   GET api/arquivos/confirmacao/{cnpj}/{arquivoid}   the download confirmation, recorded
 * Point "URL API Homolog"/"URL API Prod" in AtualizadorCaixa\Config.cfg at http://localhost:PORTA/api/arquivos/.
 *   mono ApiArquivosDownload.exe http://localhost:8095/ PASTA_NOVA_VERSAO VERSAO CNPJ
 */
using Beltaro.PostoFacil.ClassesAPIArquivosDownload;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Beltaro.PostoFacil.Stubs
{
  public class ApiArquivosDownload : IDisposable
  {
    private readonly HttpListener listener = new HttpListener();
    private readonly byte[] zip;
    private readonly string cnpj;

    public ArquivoAPI Arquivo { get; }
    public List<string> Confirmacoes { get; } = new List<string>();

    public ApiArquivosDownload(string prefixo, string pastaNovaVersao, string versao, string cnpj)
    {
      string arquivoZip = Path.GetTempFileName();
      File.Delete(arquivoZip);
      ZipFile.CreateFromDirectory(pastaNovaVersao, arquivoZip);
      zip = File.ReadAllBytes(arquivoZip);
      File.Delete(arquivoZip);
      this.cnpj = cnpj;
      Arquivo = new ArquivoAPI
      {
        arquivoid = 1,
        nomearquivo = "PFAtualizadorCaixa.zip",
        versao = versao,
        url = prefixo + "arquivos/PFAtualizadorCaixa.zip",
        hash = string.Concat(MD5.Create().ComputeHash(zip).Select(b => b.ToString("x2"))),
        datacadastro = DateTime.Now,
        categoria = "atualizadorcaixa"
      };
      listener.Prefixes.Add(prefixo);
      listener.Start();
      listener.BeginGetContext(Atender, null);
    }

    public static void Main(string[] args)
    {
      using (var api = new ApiArquivosDownload(args[0], args[1], args[2], args[3]))
      {
        Console.WriteLine($"Servindo {api.Arquivo.nomearquivo} versão {api.Arquivo.versao} MD5 {api.Arquivo.hash} em {args[0]}");
        System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
      }
    }

    private void Atender(IAsyncResult resultado)
    {
      HttpListenerContext contexto;
      try
      {
        contexto = listener.EndGetContext(resultado);
        listener.BeginGetContext(Atender, null);
      }
      catch (Exception)
      {
        return;
      }
      string[] partes = contexto.Request.Url.AbsolutePath.Trim('/').Split('/');
      byte[] resposta = null;
      if (partes.Length == 5 && partes[0] == "api" && partes[4] == "atualizadorcaixa")
        resposta = Json(new RetornoAPIArquivosDownload
        {
          erro = 0,
          mensagem = "OK",
          data = DateTime.Now,
          conteudo = new ConteudoAPI
          {
            arquivos = new List<ArquivoAPI> { Arquivo },
            clientes = new List<ClienteAPI> { new ClienteAPI { cnpj = cnpj, arquivosId = new List<int> { Arquivo.arquivoid } } }
          }
        });
      else if (partes.Length == 2 && partes[0] == "arquivos" && partes[1] == Arquivo.nomearquivo)
        resposta = zip;
      else if (partes.Length == 5 && partes[2] == "confirmacao")
      {
        bool conhecido = partes[3] == cnpj && partes[4] == Arquivo.arquivoid.ToString();
        if (conhecido) lock (Confirmacoes) Confirmacoes.Add($"{partes[3]}/{partes[4]}");
        resposta = Json(new RetornoAPIArquivosDownload { erro = conhecido ? 0 : 1, mensagem = conhecido ? "Download confirmado" : "Arquivo ou cliente desconhecido", data = DateTime.Now });
      }
      if (resposta == null) contexto.Response.StatusCode = 404;
      else contexto.Response.OutputStream.Write(resposta, 0, resposta.Length);
      contexto.Response.Close();
    }

    private static byte[] Json(RetornoAPIArquivosDownload retorno)
    {
      return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(retorno));
    }

    public void Dispose()
    {
      listener.Close();
    }
  }
}
