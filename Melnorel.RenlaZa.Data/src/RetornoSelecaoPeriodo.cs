/*
 * Carries the choices made on a period-selection screen: interval and file options plus start and
 * end bounds.
 */
using System;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Classe Auxiliar, a qual retorna as opções 
    /// selecionadas na tela OpcoesSelecaoPeriodicidade
    /// </summary>
    public class RetornoSelecaoPeriodo
    {
        public TiposRetornoOpcaoIntervalo OpcaoIntervalo { get; set; }
        public TiposRetornoOpcaoArquivo OpcaoArquivo { get; set; }
        /// <summary>
        /// Numero, Data and Turno each come as an initial and final pair bounding the chosen range.
        /// </summary>
        public int NumeroInicial { get; set; }
        public int NumeroFinal { get; set; }
        public DateTime DataInicial { get; set; }
        public DateTime DataFinal { get; set; }
        public int TurnoInicial { get; set; }
        public int TurnoFinal { get; set; }
    }
}
