using Melnorel.RenlaZa.Data.Enum;
using Iesi.Collections.Generic;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Classe para armazenamento dos dados de uma pontuação de um programa de fidelidade efetuado por meio da Venda
    /// </summary>
    public class ControlePontuacaoProgramasFidelidade
    {
        /// <summary>
        /// Dicionário com os dados de cada PontuacaoProgramaFidelidade dos programas habilitados no PAF
        /// </summary>
        public virtual Dictionary<ProgramasFidelidade, PontuacaoProgramaFidelidade> DadosPontuacaoProgramasFidelidade { get; set; }

        /// <summary>
        /// Abastecimentos antigos que não foram pontuados
        /// </summary>
        public virtual List<AbastecimentoAutomacao> AbastecimentosAntigosNaoPontuados { get; set; }

        /// <summary>
        /// Both collections start empty and non-null. The dictionary holds at most one
        /// PontuacaoProgramaFidelidade per program, because the program is the key.
        /// </summary>
        public ControlePontuacaoProgramasFidelidade()
        {
            DadosPontuacaoProgramasFidelidade = new Dictionary<ProgramasFidelidade, PontuacaoProgramaFidelidade>();
            AbastecimentosAntigosNaoPontuados = new List<AbastecimentoAutomacao> { };
        }
    }
}
