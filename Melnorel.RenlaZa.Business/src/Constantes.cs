/*
 * Exposes the two encryption keys by forwarding to Melnorel.RenlaZa.Constantes, and holds the
 * registry key name for biometrics and the name of the time-clock service. ChaveBiometria and
 * Servico_Ponto are public static fields, not constants, so any code can reassign them.
 */
#region uses

using Melnorel.RenlaZa.Data;

#endregion

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe que contém constantes do caixa fácil
    /// </summary>
    public class Constantes
    {
        // Constantes usadas para criptografar
        public static byte[] ChaveCriptografiaDados => Melnorel.RenlaZa.Constantes.ChaveCriptografiaDados;

        public static byte[] ChaveCriptografiaRegistro => Melnorel.RenlaZa.Constantes.ChaveCriptografiaRegistro;

        //Biometria
        /// <summary>
        /// Nome da chave de registro da biometria.
        /// </summary>
        public static string ChaveBiometria = @"Melnorel\Biometria";

        /// <summary>
        /// Nome da chave do serviço de ponto.
        /// </summary>
        public static string Servico_Ponto = "Servico_horarioponto";

    }
}
