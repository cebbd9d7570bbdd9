/*
 * Exposes to the business layer the two byte-array keys held by the root
 * Melnorel.RenlaZa.Constantes class, plus two fixed strings.
 */
namespace Melnorel.RenlaZa.Business
{
    public class Constantes
    {
        // Chave de criptografia de dados (dados sensíveis dos conveniados)
        public static byte[] ChaveCriptografiaDados
        {
            get
            {
                return global::Melnorel.RenlaZa.Constantes.ChaveCriptografiaDados;
            }
        }

        /// <summary>
        /// Each read calls the root property again.
        /// </summary>
        public static byte[] ChaveCriptografiaRegistro
        {
            get
            {
                return global::Melnorel.RenlaZa.Constantes.ChaveCriptografiaRegistro;
            }
        }

        /// <summary>
        /// These fields are public static and not readonly, so any caller can reassign them.
        /// </summary>
        public static string ChaveBiometria = "Melnorel\\Biometria";

        public static string Servico_Ponto = "Servico_horarioponto";
    }
}
