/*
 * Holds an index, tax type and percentage, with no behaviour.
 */
using System;


namespace Melnorel.RenlaZa.ECF {
	public class AliquotaECF {
		public Int16 IndiceECF { get; set; }

		public TipoImpostoECF TipoAliquota { get; set; }

		public Double Percentual { get; set; }

	}
}
