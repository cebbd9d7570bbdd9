/*
 * Holds the per-product result of a Kmv redemption, and is listed in the reply types of the
 * Resgate namespace. The key saldo_km maps to SaldoKmv, and the three amounts are nullable, so a
 * key missing from the reply stays null rather than 0.
 */
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Data.Kmv_Json_Classes
{
    public class ProdutosKmv
    {
        [JsonProperty("codigo_produto")]
        public string CodigoProduto { get; set; }

        [JsonProperty("msg_kmv")]
        public string MsgKmv { get; set; }

        [JsonProperty("nsu_origem")]
        public string NsuOrigem { get; set; }

        [JsonProperty("nsu_destino")]
        public string NsuDestino { get; set; }

        [JsonProperty("saldo_km")]
        public double? SaldoKmv { get; set; }

        [JsonProperty("saldo_reais")]
        public double? SaldoReais { get; set; }

        [JsonProperty("valor_resgatado")]
        public double? ValorResgatado { get; set; }

        [JsonProperty("codigo_erro")]
        public string CodigoErro { get; set; }
    }
}
