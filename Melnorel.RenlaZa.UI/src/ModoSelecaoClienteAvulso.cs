namespace Melnorel.RenlaZa.UI
{
    /// <summary>
    /// Define o comportamento da tela de seleção de cliente avulso
    /// </summary>
    public enum ModoSelecaoClienteAvulso : int
    {
        /// <summary>
        /// Permite a inserção de nome e CPF na tela, porém não salva o dado ao cliente avulso
        /// </summary>
        ApenasInformacaoDados = 0,

        /// <summary>
        /// Permite apenas a pesquisa de cliente avulso conforme CPF inserido
        /// </summary>
        PesquisaClienteCadastrado = 1,

        /// <summary>
        /// Permite a pesquisa de cliente ou a inserção de novo cliente conforme CPF em tela
        /// </summary>
        NovoClienteCadastrado = 2,
    }
}
