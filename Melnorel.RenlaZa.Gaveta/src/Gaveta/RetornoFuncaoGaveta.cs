namespace Melnorel.RenlaZa.Gaveta
{
    /// <summary>
    /// Outcome of a drawer call; Resultado stays null unless set after construction.
    /// </summary>
    public class RetornoFuncaoGaveta
    {
        /// <summary>
        /// Guardar o resultado da função invocada no objeto de gaveta
        /// </summary>
        public object Resultado { get; set; }

        /// <summary>
        /// Retorna se a operação teve sucesso ou falha
        /// </summary>
        public bool Sucesso { get; set; }

        /// <summary>
        /// Essa propriedade retorna uma mensagem de erro se a chamada da função retorna com sucesso false
        /// </summary>
        public string MensagemErro { get; set; }

        /// <summary>
        /// Leaves MensagemErro null, as both drawer operations here do.
        /// </summary>
        public RetornoFuncaoGaveta(bool sucesso)
        {
            Sucesso = sucesso;
        }
        public RetornoFuncaoGaveta(bool sucesso, string mensagemErro)
        {
            Sucesso = sucesso;
            MensagemErro = mensagemErro;
        }
    }
}
