namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Relaciona uma UF ao número de credenciamento do PAF-ECF na SEFAZ.
    /// </summary>
    public class ControleNumeroCredenciamentoPAFECF
    {
        /// <summary>Sigla da UF.</summary>
        public string UF { get; set; }

        /// <summary>Número de credenciamento do PAF-ECF na SEFAZ da UF.</summary>
        public string NumeroCredenciamentoPAFECFNaSefaz { get; set; }
    }
}
