/*
 * Carries the user and password posted to the Unico loyalty service to obtain an access token.
 */
namespace Melnorel.RenlaZa.Data.Unico_Classes
{
    public class ObtencaoToken
    {
        public string nomeUsuario { get; set; }
        public string senhaUsuario { get; set; }
    }
}
