/*
 * Carries the result of a period selection: the chosen interval and file options, plus number,
 * date and shift ranges as initial/final pairs, with no validation.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;

namespace Melnorel.RenlaZa.Data
{
    public class RetornoSelecaoPeriodo
    {
        public TiposRetornoOpcaoIntervalo OpcaoIntervalo { get; set; }
        public TiposRetornoOpcaoArquivo OpcaoArquivo { get; set; }
        public int NumeroInicial { get; set; }
        public int NumeroFinal { get; set; }
        public DateTime DataInicial { get; set; }
        public DateTime DataFinal { get; set; }
        public int TurnoInicial { get; set; }
        public int TurnoFinal { get; set; }
    }
}
