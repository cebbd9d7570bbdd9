/*
 * Token JWT dado ao parceiro SmartPOS e sua validade em segundos.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.POSWiFi.Business.SmartPOS
{
    /// <summary>
    /// Serialized to the partner as the JSON fields token and expiresIn.
    /// </summary>
    public class AutenticacaoParceiroResponse
    {
        [JsonProperty("token")]
        public string Token { get; set; }
        [JsonProperty("expiresIn")]
        public int SegundosExpiracao { get; set; }

        /// <summary>
        /// Stores both values exactly as given, with no check on the token or on the number of
        /// seconds.
        /// </summary>
        public AutenticacaoParceiroResponse(string token, int segundosExpiracao)
        {
            Token = token;
            SegundosExpiracao = segundosExpiracao;
        }
    }
}
