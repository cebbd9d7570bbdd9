namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Ids (PARAMETRO_ATRIBUTO_LOGICO) dos parâmetros de limite de crédito da pessoa, com os valores que a replicação (020) anota.
    /// </summary>
    public enum ParametroAtributoLogicoIds
    {
        LimiteDeCompraMaximo = 6,
        LimiteDeCompraMinimo = 8,
        LimiteDeCreditoPeriodoLivre = 20,
        LimiteDeCreditoPeriodoLivreMensal = 67,
        LimiteDeCreditoPeriodoLivreDiario = 71
    }
}
