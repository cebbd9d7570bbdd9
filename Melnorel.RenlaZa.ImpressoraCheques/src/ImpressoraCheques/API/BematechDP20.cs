/*
 * Declares the P/Invoke entry points of the native BEMADP32.dll that the public BematechDP20 class
 * wraps. All parameters are marshalled as plain strings or ints, and every function returns an int
 * status that the wrapper treats as success only when it equals 1.
 */
using System.Runtime.InteropServices;

namespace Melnorel.RenlaZa.ImpressoraCheques.API
{
	internal class BematechDP20
	{
		// inicializa a porta. Deve ser chamada no icio das funções de impressão
		[DllImport("BEMADP32.dll", EntryPoint="Bematech_DP_IniciaPorta")]
		internal static extern int Bematech_DP_IniciaPorta(string Porta);
		
		// fecha a porta. Deve ser chamada no final das funções de impressão
		[DllImport("BEMADP32.dll", EntryPoint="Bematech_DP_FechaPorta")]
		internal static extern int Bematech_DP_FechaPorta();

		// Imprime em cheque.
		// - NumBanco: número do banco
		// - Valor: Valor a ser impresso. Sempre com 2 decimais (0,00)
		// - Favorecido: Nome do Favorecido (cedente)
		// - Cidade: Nome da cidade do Favorecido (cedente)
		// - Data: Data de emissão do cheque
		// - Msg: Mensagem a ser impressa
		[DllImport("BEMADP32.dll", EntryPoint="Bematech_DP_ImprimeCheque")]
		internal static extern int Bematech_DP_ImprimeCheque(string NumBanco, string Valor, string Favorecido, string Cidade, string Data, string Msg);

		// Imprime em cheque, mas também pode ser usado em ponto-de-venda, conférencia, etc
		[DllImport("BEMADP32.dll", EntryPoint="Bematech_DP_ImprimeTexto")]
		internal static extern int Bematech_DP_ImprimeTexto(string BufTrans, int AvancaLinha);

		/// <summary>
		/// Locks or releases the document in the printer; the wrapper passes 1 to lock and 0 to
		/// release.
		/// </summary>
		[DllImport("BEMADP32.dll", EntryPoint="Bematech_DP_TravaDocumento")]
		internal static extern int Bematech_DP_TravaDocumento(int Trava);
		
		
	}
}
