namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Botões a serem disponibilizados em DialogBox
    /// </summary>
    public enum BotoesMensagem
    {
        /// <summary>
        /// Botão OK apenas
        /// </summary>
        ApenasOK,

        /// <summary>
        /// Botões: "Sim" e "Não"
        /// </summary>
        SimNao,

        /// <summary>
        /// Botões: "OK" e "Cancelar"
        /// </summary>
        OKCancelar,

        /// <summary>
        /// Botão OK apenas
        /// </summary>
        OKApenasESC,

        /// <summary>
        /// Botões: "Sim", "Não" e  "Cancelar"
        /// </summary>
        TresBotoesSimNao,        
        
        /// <summary>
        /// Botões: "Ok", "Cancelar" e  "Não"
        /// </summary>
        TresBotoesOkCancelar,

        /// <summary>
        /// Nenhum botão, durante processamento
        /// </summary>
        Nenhum,
        OK = ApenasOK,
        SimNaoVoltar = 8,
        VoltarEntrar = 9,
        Esperar = 10,
        OKEsc = OKApenasESC,
        Opcoes123 = 12,
        TresBotoesPersonalizados = Opcoes123
    }
}
