/*
 * Numbers six operations 0 to 5, and AutorizacaoUso (0) is the default.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum OperacaoMIDe
    {
        AutorizacaoUso = 0,
        CancelarUltimoCFe = 1,
        ConsultarNumeroSessao = 2,
        ConsultarStatusOperacional = 3,
        EnviarDados = 4,
        RecepcaoEvento = 5
    }
}
