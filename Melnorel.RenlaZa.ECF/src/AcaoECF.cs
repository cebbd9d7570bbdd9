/*
 * Abstract base for actions run on an IECF; subclasses override the empty Executar, may fill
 * Resultado, and alone set TipoRetornoComando.
 */
using System;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.ECF {
	public abstract class AcaoECF {
		public object Resultado { get; set;}

		public Exception Erro{ get; set; }

		public TipoRetornoComandoECF TipoRetornoComando { get; protected set; }

		public bool TentativaUnicaExecucao { get; set; }

		internal virtual void Executar( IECF ecf){
		}
	}
}
