/*
 * Pairs the outcome of a user interaction with whatever the user typed, if anything.
 */
namespace Melnorel.RenlaZa.Data.Interfaces
{
    #region INTERFACE [ RetornoComunicacaoUsuario ]
    public class RetornoComunicacaoUsuario
    {
        /// <summary>
        /// Conteudo is untyped, so callers must cast it to the type the prompt produced, and it may
        /// be null when nothing was entered.
        /// </summary>
        public RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario tipo, object conteudo)
        {
            Resultado = tipo;
            Conteudo = conteudo;
        }

        /// <summary>
        /// Resultado da interação com o usuário
        /// </summary>
        public TiposRetornoComunicacaoUsuario Resultado { get; set; }
        /// <summary>
        /// Dado digitado pelo usuário em resposta a uma pergunta (caso exista algum)
        /// </summary>
        public object Conteudo { get; set; }
    }
    #endregion
}
