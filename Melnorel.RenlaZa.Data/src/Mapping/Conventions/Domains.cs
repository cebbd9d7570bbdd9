/*
 * Database column-size constants, grouped by area. Being const, they are copied into referencing
 * assemblies, so a change needs those rebuilt.
 */
namespace Melnorel.RenlaZa.Data.Mapping.Conventions
{
    public static class Domains
    {
        // URL
        public const int URL = 2048;

        // API
        public const int API_USUARIO = 255;
        public const int API_SENHA = 255;
        public const int TOKEN_CONTEUDO = 5000;
        public const int API_KEY = 255;
        public const int API_SECRET = 255;
        /// <summary>
        /// Seven characters fit OPTIONS, the longest common HTTP method name; DELETE needs six.
        /// </summary>
        public const int API_METODO_HTTP = 7;

        // CRMBONUS
        public const int CRMBONUS_IDENTIFICADOR = 255;
        public const int CRMBONUS_VENDA_ID = 255;
        public const int CRMBONUS_CAMPANHA_ID = 20;

        // GERAIS
        public const int BASE64 = 255;
    }
}
