/*
 * Forwards a batch of point-of-sale messages to the data lake as one HTTP POST per store for each
 * kind of record, and per store and reference date for sales and daily stock. Send first makes
 * sure a bearer token is held and not past its expiry, fetching a new one through getToken
 * otherwise. getToken also records that expiry, so token and dataHoraVigenciaToken are state
 * carried between calls. Record kinds are always sent in a fixed order: stores, products,
 * customers, salespeople, sales, then daily stock. When simulation applies, each group is only
 * logged and never posted.
 */
namespace Melnorel.RenlaZa.PDVQueueConsumer
{
    using Melnorel.RenlaZa.Data;
    using Melnorel.RenlaZa.Data.DataLake_Json_Classes;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Classe esponsável por gerenciar o envio dos dados para o Data Lake.
    /// </summary>
    public class DataLake
    {
        #region Propriedades

        /// <summary>
        /// Nome login configurado no Lake
        /// </summary>
        public string usuario { get; set; }

        /// <summary>
        /// Senha configurada no Lake
        /// </summary>
        public string senha { get; set; }

        /// <summary>
        /// Url Base para envio dos dados referentes ao cadastro de clientes no Lake
        /// </summary>
        public string urlClientes { get; set; }

        /// <summary>
        /// Url Base para envio dos dados referentes ao cadastro de produtos no Lake
        /// </summary>
        public string urlProdutos { get; set; }

        /// <summary>
        /// Url Base para envio do inventario diário no Lake
        /// </summary>
        public string urlInventario { get; set; }

        /// <summary>
        /// Url Base para envio dos dados referentes as vendas no Lake
        /// </summary>
        public string urlVendas { get; set; }

        /// <summary>
        /// Url Base para envio dos dados referentes ao cadastro de funcionarios(vendedores) no Lake
        /// </summary>
        public string urlVendedores { get; set; }

        /// <summary>
        /// Url Base para envio dos dados referentes ao cadastro de empresas(lojas) no Lake
        /// </summary>
        public string urlLojas { get; set; }

        /// <summary>
        /// Url Base para captura do token usado na autenticação do Lake
        /// </summary>
        public string urlToken { get; set; }

        /// <summary>
        /// Token usado para acessar as urls do Data Lake.
        /// </summary>
        public string token { get; set; }

        /// <summary>
        /// Tempo de expiração do token
        /// </summary>
        public int tempoExpiracaoToken { get; set; }

        /// <summary>
        /// Data e hora que o token expira.
        /// </summary>
        public DateTime dataHoraVigenciaToken { get; set; }

        #endregion Propriedades

        #region Funções

        /// <summary>
        /// Método responsável por enviar os dados para o Data Lake
        /// </summary>
        /// <param name="queue">Objeto contendo os dados para envio.</param>
        public void Send(List<MensagemDataLake> queue)
        {
            // A null or empty batch returns before any token request, so no login happens without
            // data.
            if (Util.IsNullOrEmpty(queue)) return;

            if (Parametros.GerarLogsAdicionais && CacheDados.LogarDataLake)
                Util.GerarLog(TiposLog.DataLake, $"Preparando dados para o envio : [{Util.ToJson(queue)}]");

            // The token is checked and renewed only here, once per batch, and every post below
            // reuses that value for the whole batch.
            if (Util.IsNullOrTrimEmpty(token) || dataHoraVigenciaToken <= DateTime.Now)
            {
                // getToken sets dataHoraVigenciaToken itself, so only the returned token has to be
                // stored here.
                token = getToken(urlToken, usuario, senha);
            }

            // Messages carrying a store record are grouped by CNPJ: three messages for one store
            // and one for another give two posts. The trailing Select returns each group
            // unchanged.
            var empresas = queue.Where(x => x.Empresa != null)
                                          .GroupBy(x => new { x.CNPJEmpresa })
                                          .Select(grupoDados => grupoDados);

            if (!Util.IsNullOrEmpty(empresas))
            {
                foreach (var grupoDados in empresas)
                {
                    // The projection is lazy, so the store records are only enumerated when logged
                    // or handed to the post.
                    IEnumerable dados = grupoDados.Select(e => e.Empresa);

                    // The simulation check runs for every group, so in simulation all groups are
                    // logged and none is posted.
                    if (simularEnvioDadosHomologacao())
                    {
                        if (Parametros.GerarLogsAdicionais && CacheDados.LogarDataLake)
                            Util.GerarLog(TiposLog.DataLake, $"Simulando envio dos dados: {Util.ToJson(dados)}");

                        continue;
                    }

                    var headers = new Dictionary<string, string>();
                    // Informações no parâmetro 'datalake-store' são obrigatórios
                    headers.Add("datalake-storeBrand", grupoDados.First().NomeEmpresaOuRede);
                    headers.Add("datalake-storeCnpj", grupoDados.Key.CNPJEmpresa);
                    headers.Add("Authorization", $"Bearer {token}");
                    // Posts run one after another in this loop, and the product section is reached
                    // only after every store group has been handled.
                    HttpRequest.Post(urlLojas, CacheDados.LogarDataLake, dados, TiposLog.DataLake, null, headers);
                }
            }

            // Products are grouped by CNPJ like stores, but their post carries only the brand
            // header, not the CNPJ itself.
            var produtos = queue.Where(x => x.Produto != null)
                                          .GroupBy(x => new { x.CNPJEmpresa })
                                          .Select(grupoDados => grupoDados);

            if (!Util.IsNullOrEmpty(produtos))
            {
                foreach (var grupoDados in produtos)
                {
                    IEnumerable dados = grupoDados.Select(e => e.Produto);

                    if (simularEnvioDadosHomologacao())
                    {
                        if (Parametros.GerarLogsAdicionais && CacheDados.LogarDataLake)
                            Util.GerarLog(TiposLog.DataLake, $"Simulando envio dos dados: {Util.ToJson(dados)}");

                        continue;
                    }

                    var headers = new Dictionary<string, string>();
                    // Products, customers, salespeople and daily stock send this header as
                    // "false"; the store and sales posts leave it out.
                    headers.Add("datalake-full", "false");
                    // Informações no parâmetro 'datalake-store' são obrigatórios
                    headers.Add("datalake-storeBrand", grupoDados.First().NomeEmpresaOuRede);
                    headers.Add("Authorization", $"Bearer {token}");
                    HttpRequest.Post(urlProdutos, CacheDados.LogarDataLake, dados, TiposLog.DataLake, null, headers);
                }
            }

            // Customers follow the same per-CNPJ grouping and brand-only headers as products.
            var clientes = queue.Where(x => x.Cliente != null)
                                          .GroupBy(x => new { x.CNPJEmpresa })
                                          .Select(grupoDados => grupoDados);

            if (!Util.IsNullOrEmpty(clientes))
            {
                foreach (var grupoDados in clientes)
                {
                    IEnumerable dados = grupoDados.Select(e => e.Cliente);

                    if (simularEnvioDadosHomologacao())
                    {
                        if (Parametros.GerarLogsAdicionais && CacheDados.LogarDataLake)
                            Util.GerarLog(TiposLog.DataLake, $"Simulando envio dos dados: {Util.ToJson(dados)}");

                        continue;
                    }

                    var headers = new Dictionary<string, string>();
                    headers.Add("datalake-full", "false");
                    // Informações no parâmetro 'datalake-store' são obrigatórios
                    headers.Add("datalake-storeBrand", grupoDados.First().NomeEmpresaOuRede);
                    headers.Add("Authorization", $"Bearer {token}");
                    HttpRequest.Post(urlClientes, CacheDados.LogarDataLake, dados, TiposLog.DataLake, null, headers);
                }
            }

            // Salespeople use the same grouping and headers as products and customers, posted to
            // urlVendedores.
            var funcionarios = queue.Where(x => x.Funcionario != null)
                                          .GroupBy(x => new { x.CNPJEmpresa })
                                          .Select(grupoDados => grupoDados);

            if (!Util.IsNullOrEmpty(funcionarios))
            {
                foreach (var grupoDados in funcionarios)
                {
                    IEnumerable dados = grupoDados.Select(e => e.Funcionario);

                    if (simularEnvioDadosHomologacao())
                    {
                        if (Parametros.GerarLogsAdicionais && CacheDados.LogarDataLake)
                            Util.GerarLog(TiposLog.DataLake, $"Simulando envio dos dados: {Util.ToJson(dados)}");

                        continue;
                    }

                    var headers = new Dictionary<string, string>();
                    headers.Add("datalake-full", "false");
                    // Informações no parâmetro 'datalake-store' são obrigatórios
                    headers.Add("datalake-storeBrand", grupoDados.First().NomeEmpresaOuRede);
                    headers.Add("Authorization", $"Bearer {token}");
                    HttpRequest.Post(urlVendedores, CacheDados.LogarDataLake, dados, TiposLog.DataLake, null, headers);
                }
            }

            // Sales are keyed on CNPJ and the full DataHoraReferencia value, not only its date:
            // messages at 10:00 and 15:00 of the same day form two groups, and both are posted
            // with the same date header.
            var vendas = queue.Where(x => x.ListaDadosItensVenda != null)
                                          .GroupBy(x => new { x.CNPJEmpresa, x.DataHoraReferencia })
                                          .Select(grupoDados => grupoDados);

            if (!Util.IsNullOrEmpty(vendas))
            {
                foreach (var grupoDados in vendas)
                {
                    // SelectMany flattens the item lists of every message in the group into one
                    // body: messages with 3 and 2 items give a single post of 5 items.
                    IEnumerable dadosVenda = grupoDados.SelectMany(e => e.ListaDadosItensVenda);

                    if (simularEnvioDadosHomologacao())
                    {
                        if (Parametros.GerarLogsAdicionais && CacheDados.LogarDataLake)
                            Util.GerarLog(TiposLog.DataLake, $"Simulando envio dos dados: {Util.ToJson(dadosVenda)}");

                        continue;
                    }

                    var headers = new Dictionary<string, string>();
                    // Informações no parâmetro 'datalake-store' são obrigatórios
                    headers.Add("datalake-datetime", grupoDados.Key.DataHoraReferencia.ToString("yyyy-MM-dd"));
                    headers.Add("datalake-storeCnpj", grupoDados.Key.CNPJEmpresa);
                    headers.Add("Authorization", $"Bearer {token}");
                    HttpRequest.Post(urlVendas, CacheDados.LogarDataLake, dadosVenda, TiposLog.DataLake, null, headers);
                }
            }

            // Daily stock uses the same store-and-date key as sales, but each message adds one
            // EstoqueInicialDiario object instead of a flattened list.
            var inventarios = queue.Where(x => x.EstoqueInicialDiario != null)
                                          .GroupBy(x => new { x.CNPJEmpresa, x.DataHoraReferencia })
                                          .Select(grupoDados => grupoDados);

            if (!Util.IsNullOrEmpty(inventarios))
            {
                foreach (var grupoDados in inventarios)
                {
                    IEnumerable dados = grupoDados.Select(e => e.EstoqueInicialDiario);

                    if (simularEnvioDadosHomologacao())
                    {
                        if (Parametros.GerarLogsAdicionais && CacheDados.LogarDataLake)
                            Util.GerarLog(TiposLog.DataLake, $"Simulando envio dos dados: {Util.ToJson(dados)}");

                        continue;
                    }

                    var headers = new Dictionary<string, string>();
                    // Unlike sales, the stock post adds the datalake-full header next to the date
                    // and CNPJ headers.
                    headers.Add("datalake-full", "false");
                    // Informações no parâmetro 'datalake-store' são obrigatórios
                    headers.Add("datalake-datetime", grupoDados.Key.DataHoraReferencia.ToString("yyyy-MM-dd"));
                    headers.Add("datalake-storeCnpj", grupoDados.Key.CNPJEmpresa);
                    headers.Add("Authorization", $"Bearer {token}");
                    HttpRequest.Post(urlInventario, CacheDados.LogarDataLake, dados, TiposLog.DataLake, null, headers);
                }
            }
        }

        /// <summary>
        /// Método responsável por capturar o token usado para autenticar ao acesso ao DataLake
        /// </summary>
        /// <param name="url">Url do autenticador.</param>
        /// <param name="userName">Usuário definido para autenticação.</param>
        /// <param name="passWord">Senha definida para autenticação.</param>
        private string getToken(string url, string userName, string passWord)
        {
            token = string.Empty;

            if (CacheDados.LogarDataLake)
                Util.GerarLog(TiposLog.DataLake, $"Preparando processo para capturar Token");

            // The anonymous object is passed as the login body, with fields named username and
            // password.
            var signin = new { username = userName, password = passWord };

            var headers = new Dictionary<string, string>();
            dynamic jsonReturned = HttpRequest.Post<object>(url, signin, TiposLog.DataLake, CacheDados.LogarDataLake, null, headers);

            // The token is read through dynamic binding, so the member name token is resolved only
            // at run time against whatever Post returned.
            string tokenRetornado = jsonReturned.token;

            // Expiry is set two minutes before the configured lifetime so the token is renewed
            // before it lapses: with tempoExpiracaoToken at 60, Send asks again after 58 minutes;
            // a value of 2 or less puts the expiry at or before now, so every batch fetches a new
            // token.
            dataHoraVigenciaToken = DateTime.Now.AddMinutes(tempoExpiracaoToken - 2);

            if (CacheDados.LogarDataLake)
                Util.GerarLog(TiposLog.DataLake, $"Token retornado. Expirará {dataHoraVigenciaToken} ");

            return tokenRetornado;
        }

        /// <summary>
        /// Método que valida se o tipo 'simularEnvioDadosHomologacao' está habilitado
        /// </summary>
        /// <returns>Retorna Verdadeiro se o tipo estiver habilitado, caso contrario Falso</returns>
        private bool simularEnvioDadosHomologacao()
        {
            bool retorno = false;
            // Simulation applies only when the consumer runs in test mode and
            // EnviarDadosHomologacao is off; test mode with that flag on posts for real, and
            // outside test mode the flag has no effect.
            if (QueueConsumer.ModoTeste && !Parametros.EnviarDadosHomologacao)
            {
                retorno = true;
            }
            return retorno;
        }

        #endregion Funções
    }
}
