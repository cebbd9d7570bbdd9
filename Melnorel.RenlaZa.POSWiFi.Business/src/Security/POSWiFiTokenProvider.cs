/*
 * Issues and checks HMAC-SHA256 signed JWTs for POS users. GerarToken builds a token that carries
 * a unique id, the user name as subject and the role's description, valid for seven days.
 * ValidarToken accepts a token only if it parses and passes the handler's checks with the same
 * key, issuer and audience. Both methods derive the key from the same constant, so a token from
 * one validates in the other only while that constant stays the same.
 */
using Melnorel.RenlaZa.Data;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
namespace Melnorel.RenlaZa.POSWiFi.Business.Security
{
    public class POSWiFiTokenProvider
    {        
        /// <summary>
        /// Used for both signing and validation, so changing it makes every token issued before
        /// fail validation.
        /// </summary>
        public const string Secret = "<JWT_SIGNING_SECRET>";
        /// <summary>
        /// Written as both issuer and audience when signing, and required as both when validating.
        /// </summary>
        public const string Issuer = "http://www.tokenissuer.example";
        public TokenJWT GerarToken(string username, Enums.Role role)
        {            
            var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(Secret));
            var credentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);

            var claims = new List<Claim>();
            claims.Add(new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()));
            claims.Add(new Claim(JwtRegisteredClaimNames.Sub, username));
            claims.Add(new Claim("role", Util.GetDescription(role)));

            // Local time. The expiry is seven days later, so SegundosExpiracao on the result is 7
            // × 86400 = 604800.
            var horaGeracao = DateTime.Now;
            var horaExpiracao = horaGeracao.AddDays(7);
            // No not-before time is passed, only the expiry.
            var token = new JwtSecurityToken(Issuer, Issuer, claims, null, horaExpiracao, credentials);
            var tokenString = new JwtSecurityTokenHandler().WriteToken(token);
            return new TokenJWT(tokenString, horaGeracao, horaExpiracao);
        }
        public bool ValidarToken(string token)
        {
            var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(Secret));
            SecurityToken principal;
            var jwtTokenHandler = new JwtSecurityTokenHandler();
            var validationParameters = new TokenValidationParameters
            {
                ValidIssuer = Issuer,
                ValidAudience = Issuer,
                IssuerSigningKey = key,
                ValidateIssuerSigningKey = true,
                ValidateAudience = true
            };

            // A string that is not in JWT form returns false without writing a log line.
            if (jwtTokenHandler.CanReadToken(token))
            {
                try
                {
                    // Throws on a wrong signature, issuer or audience, and under the handler's
                    // default lifetime check also on an expired token. Every throw is logged and
                    // turned into false.
                    ClaimsPrincipal claimsPrincipal = jwtTokenHandler.ValidateToken(token, validationParameters, out principal);
                }
                catch (Exception Ex)
                {
                    CacheDados.gravaLogSmartPos("Erro de validação do Token");
                    CacheDados.gravaLogSmartPos(Ex.Message);
                    return false;
                }
                return true;
            }
            return false;
        }
    }
}
