/*
 * Shapes a Kmv accrual request and its reply, in the same form as the redemption classes of the
 * Resgate namespace: AcumuloKmv nests the Acumulo (origin NSU and accrual type) and an
 * AcumuloCarrinho with the consumer and the items. The reply keys are snake_case, as in
 * ProdutosKmv; RetornoAcumuloErro carries the error fields and the reply in Details.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Data.Kmv_Json_Classes.Acumulo
{
    public class AcumuloKmv
    {
        [JsonProperty("codigoInternoIpirangaAbadi")]
        public int CodigoInternoIpirangaAbadi { get; set; }

        [JsonProperty("codigoPedido")]
        public string CodigoPedido { get; set; }

        [JsonProperty("vipCPF")]
        public string VipCPF { get; set; }

        [JsonProperty("codigoPdv")]
        public string CodigoPdv { get; set; }

        [JsonProperty("dataTerminal")]
        public string DataTerminal { get; set; }

        [JsonProperty("acumulo")]
        public Acumulo Acumulo { get; set; }

        [JsonProperty("carrinho")]
        public AcumuloCarrinho Carrinho { get; set; }
    }

    public class Acumulo
    {
        [JsonProperty("nsuOrigem")]
        public string NsuOrigem { get; set; }

        [JsonProperty("tipoAcumulo")]
        public int tipoAcumulo { get; set; }
    }

    public class AcumuloCarrinho
    {
        [JsonProperty("consumidor")]
        public AcumuloConsumidor Consumidor { get; set; }

        [JsonProperty("itens")]
        public List<AcumuloItens> Itens { get; set; }
    }

    public class AcumuloConsumidor
    {
        [JsonProperty("cpf")]
        public string Cpf { get; set; }

        [JsonProperty("numeroTelefone")]
        public string NumeroTelefone { get; set; }
    }

    public class AcumuloItens
    {
        [JsonProperty("codigoInternoProdutoIpiranga")]
        public string CodigoInternoProdutoIpiranga { get; set; }

        [JsonProperty("nome")]
        public string Nome { get; set; }

        [JsonProperty("quantidade")]
        public double Quantidade { get; set; }

        [JsonProperty("valor")]
        public double Valor { get; set; }
    }

    public class RetornoAcumuloKmv
    {
        [JsonProperty("msg_kmv")]
        public string MsgKmv { get; set; }

        [JsonProperty("nsu_origem")]
        public string NsuOrigem { get; set; }

        [JsonProperty("saldo_km")]
        public double? SaldoKm { get; set; }

        [JsonProperty("saldo_reais")]
        public double? SaldoReais { get; set; }

        [JsonProperty("valor_acumulado")]
        public double? ValorAcumulado { get; set; }

        [JsonProperty("codigo_erro")]
        public string CodigoErro { get; set; }
    }

    public class RetornoAcumuloErro
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("details")]
        public RetornoAcumuloKmv Details { get; set; }
    }
}
