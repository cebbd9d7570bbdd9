namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Argumentos da pesquisa acionada pelo campo de pesquisa
    /// </summary>
    public class PesquisaEventArgs
    {
        /// <summary>
        /// Objeto selecionado na pesquisa
        /// </summary>
        public object ObjetoSelecionado { get; set; }
    }
}
