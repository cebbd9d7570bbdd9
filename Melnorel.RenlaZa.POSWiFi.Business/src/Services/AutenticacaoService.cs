/*
 * Signs in partners and cashiers and checks their tokens. Partners are matched against the partner
 * list in the SmartPOS integration parameter and get a Partner-role JWT, which is not stored here.
 * Cashiers are checked by Usuario.ValidarUsuarioSenha and get a User-role JWT that is saved as a
 * Token row; LogoutUsuario can later revoke that row. ValidarToken first has POSWiFiTokenProvider
 * check the JWT, then finds the stored row through ObterTokenUsuario and rejects it if it is
 * revoked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.POSWiFi.Business.Security;
using Melnorel.RenlaZa.POSWiFi.Business.SmartPOS;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.POSWiFi.Business.Services
{
    public class AutenticacaoService
    {
        private readonly POSWiFiTokenProvider _posWiFiTokenProvider;

        public AutenticacaoService(POSWiFiTokenProvider posWiFiTokenProvider)
        {
            _posWiFiTokenProvider = posWiFiTokenProvider;
        }

        /// <summary>
        /// Requires an exact, case-sensitive match on both user and password; null means rejected.
        /// On success it returns the token and its lifetime in seconds.
        /// </summary>
        public AutenticacaoParceiroResponse AutenticarParceiroSmartPOS(string usuario, string senha)
        {
            if (ControladorSmartPOS.ValorParametroIntegracaoSmartPOS.Parceiros.Any(p => p.Usuario == usuario && p.Senha == senha) == false)
                return null;
            
            var jwt = _posWiFiTokenProvider.GerarToken(usuario, Enums.Role.Partner);

            return new AutenticacaoParceiroResponse(jwt.Token, jwt.SegundosExpiracao);
        }

        /// <summary>
        /// Returns null on bad credentials or when either field is missing; only the missing-field
        /// case sets mensagem here. On success the JWT is saved before the response is built, so
        /// ValidarToken can find it later.
        /// </summary>
        public object LoginUsuario(LoginUserRequest loginUserRequest, out String mensagem)
        {
            mensagem = "";
            LoginUserResponse retorno = new LoginUserResponse();

            var usuarioNaoPodeLogar = false;
            Melnorel.RenlaZa.Data.Usuario usuario = null;

            if (loginUserRequest.Username != null && loginUserRequest.Password != null)
            {
                usuario = Melnorel.RenlaZa.Business.Usuario.ValidarUsuarioSenha(loginUserRequest.Username, loginUserRequest.Password, Sistema.Sessao, out usuarioNaoPodeLogar);
            }
            else
                mensagem = "Usuário e/ou senha não informados.";

            if (usuario == null)
                return null;

            var jwt = _posWiFiTokenProvider.GerarToken(loginUserRequest.Username, Enums.Role.User);

            var token = new Melnorel.RenlaZa.Data.Token()
            {
                Conteudo = jwt.Token,
                DataExpiracao = jwt.DataHoraExpiracao,
                TipoToken = TipoToken.SmartPosUsuario
            };

            DAO.Salvar(token);

            retorno.Permissions = new Permissions();
            retorno.Token = jwt.Token;
            // Any role other than Comum gets both permissions; Comum users keep the false defaults
            // of a new Permissions.
            if (usuario.PapelUsuario != PapeisUsuario.Comum)
            {
                retorno.Permissions.SaleCancel = true;
                retorno.Permissions.ChangeSettings = true; //Alterar Configurações na tela do AppDesktop
            }

            return retorno;
        }

        /// <summary>
        /// Marks the stored token revoked so ValidarToken rejects it afterwards; returns true even
        /// when no stored token matches.
        /// </summary>
        public bool LogoutUsuario(String tokenUsuario)
        {
            Token token = ObterTokenUsuario(tokenUsuario);

            if (token != null)
            {
                token.Revogado = true;
                DAO.Salvar(token);
            }

            return true;
        }

        /// <summary>
        /// The JWT check runs first, and only a JWT that passes is looked up in the database. A
        /// missing row, including when the database is unreachable, and a revoked row both give
        /// false.
        /// </summary>
        public bool ValidarToken(string token)
        {
            var validarToken = _posWiFiTokenProvider.ValidarToken(token);

            if (!validarToken)
                return false;

            var tokenUsuario = ObterTokenUsuario(token);

            if (tokenUsuario == null)
            {
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/AutenticationService/ValidarToken - Não retornou um token válido do banco de dados.");
                return false;
            }
            else
            {
                if(tokenUsuario.Revogado == true)
                {
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/AutenticationService/ValidarToken - Problema ao Validar Token");
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Returns null when the database connection check fails or the lookup throws; the error is
        /// logged in the latter case.
        /// </summary>
        public Token ObterTokenUsuario(string tokenJWT)
        {
            if (!Sistema.ValidaConexaoBancoDados())
                return null;

            try
            {
                // Tokens are matched by their encrypted, hex-encoded form against
                // ConteudoCriptografado, so the lookup finds a row only if encrypting the same JWT
                // with Constantes.ChaveCriptografiaDados reproduces the stored value.
                // TipoTokenNumerico narrows the search to a single token type.
                string conteudoCriptografado = Util.ASCIItoHEX(Util.Criptografar(Constantes.ChaveCriptografiaDados, tokenJWT));
                var token = Sistema.Sessao.QueryOver<Token>().Where(t => t.TipoTokenNumerico == 1
                                        && t.ConteudoCriptografado == conteudoCriptografado).List().FirstOrDefault();
                return token;
            }
            catch (Exception ex)
            {
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/AutenticationService/ObterTokenUsuario - Não foi possível obter Token Usuário");
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": " + "SmartPOS/AutenticationService/ObterTokenUsuario - Exception: " + ex.Message);
                return null;
            }
        }

    }
}
