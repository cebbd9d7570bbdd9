namespace Melnorel.RenlaZa.Data
{
    using Enum;
    /// <summary>
    /// POCO com dados de uma ficha de pré-conta encontradas ao realizar uma busca
    /// </summary>
    public class DadosFichaEncontrada
    {
        /// <summary>
        /// Ficha da pré-conta encontrada
        /// </summary>
        public FichaPreConta Ficha { get; set; }

        /// <summary>
        /// Situação que a ficha foi encontrada
        /// </summary>
        public SituacoesFichaPreConta SituacaoFichaEncontrada { get; set; }

        /// <summary>
        /// Indica se a ficha foi encontrada por meio de recuperação ou integração externa,
        /// caso sim, é neccessário que a ficha retorne para sua situação anterior caso seja cancelada
        /// </summary>
        public bool RetornarSituacaoAnteriorFicha { get; set; }
    }
}
