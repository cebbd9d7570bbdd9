/*
 * Outcome codes 0 to 4, with OK at zero, so an unset value reads as OK.
 */
namespace Melnorel.RenlaZa.POSWiFi.Business
{
    /// <summary>
    /// Tipos de retorno possíveis do TEF
    /// </summary>
    internal enum TiposRetornoPayGo
    {
        OK = 0,
        Cancelado = 1,
        ErroNaoImpeditivo = 2,
        ErroImpeditivo = 3,
        NaoExisteDadoSolicitado = 4
    }
}
