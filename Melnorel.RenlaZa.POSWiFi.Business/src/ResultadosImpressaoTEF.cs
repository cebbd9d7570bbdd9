/*
 * Print outcome codes with explicit values 1, 2 and 4.
 */
namespace Melnorel.RenlaZa.POSWiFi.Business
{
    internal enum ResultadosImpressaoTEF
    {
        Sucesso = 1,
        ErroImpressao = 2,
        OutroErro = 4
    }
}
