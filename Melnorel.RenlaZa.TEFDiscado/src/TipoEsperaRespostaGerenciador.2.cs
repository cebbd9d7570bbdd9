/*
 * Declares an assembly-internal enum with two values.
 */
namespace Melnorel.RenlaZa.TEFDiscado
{
	internal enum TipoEsperaRespostaGerenciador
	{
		/// <summary>
		/// Implicitly 0, so it is the default value of this enum.
		/// </summary>
		AguardandoRetornoStatus,
		AguardandoRetornoTransacao
	}
}
