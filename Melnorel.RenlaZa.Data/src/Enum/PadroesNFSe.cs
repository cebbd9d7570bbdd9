namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Zero means no specific standard is selected. The values are stored codes, so new standards
    /// must be appended with the next number.
    /// </summary>
    public enum PadroesNFSe
    {
        /// <summary>
        /// Nenhum padrão desejado especificamente.
        /// </summary>
        Desconhecido = 0,
        /// <summary>
        /// Padrão DSFNET
        /// </summary>
        DSFNET = 1, 
        /// <summary>
        /// Padrão SimplISS
        /// </summary>
        SimplISS = 2,
        /// <summary>
        /// Padrão TIPLAN
        /// </summary>
        TIPLAN = 3,
        /// <summary>
        /// Padrão ISSWEB - Fiorilli
        /// </summary>
        ISSWEB_Fiorilli = 4,
        CampinasLocalWeb,
        CampinasSoftplan,
        GovDigital,
        MogiGuacu,
        NaoDefinido = Desconhecido
    }
}
