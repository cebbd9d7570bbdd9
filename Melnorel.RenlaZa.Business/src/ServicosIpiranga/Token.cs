namespace Melnorel.RenlaZa.Business.ServicosIpiranga
{
    using System;

    /// <summary>
    /// Token OAuth devolvido (em JSON) pelo serviço de autenticação Ipiranga. GeneratedAt e
    /// ExpiresAt não vêm no JSON: ComunicacaoIpiranga os preenche ao receber o token.
    /// </summary>
    public class Token
    {
        public string Access_Token { get; set; }
        public int Expires_In { get; set; }
        public DateTime GeneratedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
    }
}
