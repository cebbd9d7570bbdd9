/*
 * Data shapes for a service reply: erro and mensagem carry the status, and conteudo holds the
 * downloadable files and the customers who receive them.
 */
using System;
using System.Collections.Generic;

namespace Beltaro.PostoFacil.ClassesAPIArquivosDownload
{
  public class ArquivoAPI
  {
    public int arquivoid { get; set; }
    public string nomearquivo { get; set; }
    public string versao { get; set; }
    public string url { get; set; }
    public string hash { get; set; }
    public string informacoesadicionais { get; set; }
    public DateTime datacadastro { get; set; }
    public string categoria { get; set; }
    public string uf { get; set; }
  }

  public class ClienteAPI
  {
    public string cnpj { get; set; }
    /// <summary>
    /// Each id is expected to match the arquivoid of an ArquivoAPI in the same conteudo's arquivos
    /// list.
    /// </summary>
    public IList<int> arquivosId { get; set; }
  }

  public class ConteudoAPI
  {
    public IList<ArquivoAPI> arquivos { get; set; }
    public IList<ClienteAPI> clientes { get; set; }
  }

  public class RetornoAPIArquivosDownload
  {
    public int erro { get; set; }
    public string mensagem { get; set; }
    public ConteudoAPI conteudo { get; set; }
    public DateTime data { get; set; }
  }

}
