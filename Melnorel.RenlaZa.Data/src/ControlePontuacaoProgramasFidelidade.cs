/*
 * Groups the points being gathered per loyalty programme, keyed by ProgramasFidelidade so each
 * programme has at most one PontuacaoProgramaFidelidade. It also holds a list of
 * AbastecimentoAutomacao named AbastecimentosAntigosNaoPontuados. Without an Equals override,
 * instances compare by reference.
 */
using System;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Data
{
    //-------------------------------------------------------------------------
	public class ControlePontuacaoProgramasFidelidade
	{
        //------------------------------------------------------------------------
        public virtual Dictionary<Melnorel.RenlaZa.Data.Enum.ProgramasFidelidade, PontuacaoProgramaFidelidade> DadosPontuacaoProgramasFidelidade
        { get; set; }

        //------------------------------------------------------------------------
        public virtual List<AbastecimentoAutomacao> AbastecimentosAntigosNaoPontuados 
		{ get; set; }

        //------------------------------------------------------------------------
		public ControlePontuacaoProgramasFidelidade()
		{
			// Both collections start empty rather than null, so callers can add to them at once.
			DadosPontuacaoProgramasFidelidade = new Dictionary<Melnorel.RenlaZa.Data.Enum.ProgramasFidelidade, PontuacaoProgramaFidelidade>();
            AbastecimentosAntigosNaoPontuados = new List<AbastecimentoAutomacao>();
        }
	}
    //-------------------------------------------------------------------------
}
