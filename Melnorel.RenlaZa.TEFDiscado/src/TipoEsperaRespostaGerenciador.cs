/*
 * Internal two-value enum; an unset field defaults to AguardandoRetornoStatus, value zero.
 */
namespace Melnorel.RenlaZa.TEFDiscado
{
    internal enum TipoEsperaRespostaGerenciador
    {
        AguardandoRetornoStatus,
        AguardandoRetornoTransacao
    }
}
