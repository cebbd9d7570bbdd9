/*
 * Defines the request that posts a sales receipt with its product lines to the hub, plus the token
 * request and reply used to log in to that hub. EnviarCupomVendaRequest owns a list of its own
 * nested Item type, and the Portuguese property names are mapped to the hub's keys through
 * JsonProperty.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Data.HubPosts_Json_Classes
{
    public class EnviarCupomVendaRequest
    {
        /// <summary>
        /// Starting Items as an empty list lets lines be added without a null check, and an
        /// unfilled receipt serializes its produtos key as an empty array rather than null.
        /// </summary>
        public EnviarCupomVendaRequest()
        {
            Items = new List<Item>();
        }

        [JsonProperty("acrescimo")]
        public double Acrescimo { get; set; }

        [JsonProperty("tipoIdentificacao")]
        public string TipoIdentificacao { get; set; }

        [JsonProperty("imagem")]
        public string Imagem { get; set; }

        [JsonProperty("identificacao")]
        public string Identificacao { get; set; }

        [JsonProperty("idTransacao")]
        public int IdTransacao { get; set; }

        [JsonProperty("total")]
        public double Total { get; set; }

        [JsonProperty("desconto")]
        public double Desconto { get; set; }

        [JsonProperty("produtos")]
        public List<Item> Items { get; set; }

        /// <summary>
        /// Nested, so outside code names it EnviarCupomVendaRequest.Item; inside the request,
        /// List&lt;Item&gt; resolves to this type.
        /// </summary>
        public class Item
        {
            [JsonProperty("codigo_anp")] 
            public string CodigoAnp { get; set; }

            [JsonProperty("acrescimo")]
            public double Acrescimo { get; set; }

            [JsonProperty("preco_unit")] 
            public double PrecoUnit { get; set; }

            [JsonProperty("preco_liquido")] 
            public double PrecoLiquido { get; set; }

            [JsonProperty("quantidade")]
            public double Quantidade { get; set; }

            [JsonProperty("preco")]
            public double Preco { get; set; }

            [JsonProperty("descricao")]
            public string Descricao { get; set; }

            [JsonProperty("desconto")]
            public double Desconto { get; set; }
        }
    }

    public class TokenRequest
    {
        /// <summary>
        /// The key contains a hyphen, which no C# identifier can hold, so the attribute is what
        /// produces it.
        /// </summary>
        [JsonProperty("Store-CNPJ")]
        public string Store_Cnpj { get; set; }
        [JsonProperty("username")]
        public string Usuario { get; set; }
        [JsonProperty("password")]
        public string Senha { get; set; }
    }

    /// <summary>
    /// Holds the token fields beside detail, status, title and type, so either reply shape
    /// deserializes into it; Status is an int and stays 0 when the key is absent.
    /// </summary>
    public class TokenResponse
    {
        [JsonProperty("expiresIn")]
        public string ExpiracaoToken { get; set; }

        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("detail")]
        public string Detalhes { get; set; }

        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("title")]
        public string Titulo { get; set; }

        [JsonProperty("type")]
        public string Tipo { get; set; }
    }
}
