/*
 * Shapes a Kmv redemption request and its reply. ResgateKmv is the top-level request and nests a
 * Carrinho, which holds the Consumidor and a list of ResgateItens, each item carrying its own
 * Resgate choice. On the reply side, RetornoResgateErro carries error fields, and its Details is a
 * RetornoResgateKmv listing ProdutosKmv, a type found in the parent namespace without a using
 * directive.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Melnorel.RenlaZa.Data.Kmv_Json_Classes.Resgate
{
    public class Carrinho
    {
        [JsonProperty("consumidor")]
        public Consumidor Consumidor { get; set; }

        [JsonProperty("itens")]
        public List<ResgateItens> Itens { get; set; }
    }

    public class Consumidor
    {
        [JsonProperty("cpf")]
        public string Cpf { get; set; }

        [JsonProperty("senhaKmv")]
        public string SenhaKmv { get; set; }
    }

    /// <summary>
    /// Per-item redemption choice; Resgatar is a plain bool, so leaving it unset sends false.
    /// </summary>
    public class Resgate
    {
        [JsonProperty("resgatar")]
        public bool Resgatar { get; set; }

        [JsonProperty("nsuOrigem")]
        public string NsuOrigem { get; set; }

        [JsonProperty("respostaPromocional")]
        public string RespostaPromocional { get; set; }
    }

    public class ResgateItens
    {
        [JsonProperty("codigoInternoProdutoIpiranga")]
        public string CodigoInternoProdutoIpiranga { get; set; }

        [JsonProperty("nome")]
        public string Nome { get; set; }

        [JsonProperty("quantidade")]
        public double Quantidade { get; set; }

        [JsonProperty("valor")]
        public double Valor { get; set; }

        [JsonProperty("resgate")]
        public Resgate Resgate { get; set; }

        /// <summary>
        /// JsonIgnore keeps this id out of the request and out of anything read back, so it lives
        /// only on the in-memory object it was set on and is 0 after deserialization.
        /// </summary>
        [JsonIgnore]
        public int ItemVendaId { get; set; }
    }
    /// <summary>
    /// TipoPagamento, ValorTotal and ValorDesconto are non-nullable, so any left unset serialize as
    /// 0; DataTerminal is a string whose format is set by the caller.
    /// </summary>
    public class ResgateKmv
    {
        [JsonProperty("codigoInternoIpirangaAbadi")]
        public int CodigoInternoIpirangaAbadi { get; set; }

        [JsonProperty("codigoPedido")]
        public string CodigoPedido { get; set; }

        [JsonProperty("tipoPagamento")]
        public int TipoPagamento { get; set; }

        [JsonProperty("valorTotal")]
        public double ValorTotal { get; set; }

        [JsonProperty("vipCPF")]                                            
        public string VipCpf { get; set; }

        [JsonProperty("codigoPdv")]
        public string CodigoPdv { get; set; }

        [JsonProperty("dataTerminal")]                                            
        public string DataTerminal { get; set; }

        [JsonProperty("valorDesconto")]
        public double ValorDesconto { get; set; }

        [JsonProperty("carrinho")]
        public Carrinho Carrinho { get; set; }
    }

    public class RetornoResgateErro
    {
        [JsonProperty("namespace")]
        public string NameSpace { get; set; }

        [JsonProperty("informationLink")]
        public string InformationLink { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("correlationId")]
        public string CorrelationId { get; set; }

        [JsonProperty("debugId")]
        public string DebugId { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("details")]
        public RetornoResgateKmv Details { get; set; }
    }

    public class RetornoResgateKmv
    {
        [JsonProperty("produtos")]
        public List<ProdutosKmv> ProdutosKmv { get; set; }

        [JsonProperty("todos_produtos_resgatados")]
        public bool TodosProdutosResgatados { get; set; }
    }
}
