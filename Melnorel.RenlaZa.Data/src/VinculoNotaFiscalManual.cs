/*
 * Pairs an invoice number with its series, with no equality logic.
 */
#region Imports


#endregion

namespace Melnorel.RenlaZa.Data {
	public class VinculoNotaFiscalManual {
		public long Numero { get; set; }
		public string Serie { get; set; }
	}
}
