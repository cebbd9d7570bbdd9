/*
 * Declares the three-member ModosOperacaoTelaTransferenciaEstoque enum, with default values 0 to
 * 2.
 */
using static Melnorel.RenlaZa.Data.CacheDados;

namespace Melnorel.RenlaZa.UI
{
	public enum ModosOperacaoTelaTransferenciaEstoque
	{
		ApenasTransferencia,
		TransferenciaESaldoRemanescente,
		TransferenciaEntreCoberturaEPrateleiraNaAberturaFechamentoCaixa
	}
}
