/*
 * Carries the outcome of an operation: a success flag, an optional message and an optional result
 * object of any type.
 */
namespace Melnorel.RenlaZa.Data
{
    public class ResultadoMetodo
    {
        public bool Sucesso { get; set; }
        public string Mensagem { get; set; }
        public object Resultado { get; set; }

        /// <summary>
        /// Starts as a failure with no message; Resultado stays null in this and the next two
        /// constructors.
        /// </summary>
        public ResultadoMetodo()
        {
            Sucesso = false;
            Mensagem = null;
        }

        public ResultadoMetodo(bool sucesso)
        {
            Sucesso = sucesso;
            Mensagem = null;
        }

        public ResultadoMetodo(bool sucesso, string mensagem)
        {
            Sucesso = sucesso;
            Mensagem = mensagem;
        }

        public ResultadoMetodo(bool sucesso, string mensagem, object resultado)
        {
            Sucesso = sucesso;
            Mensagem = mensagem;
            Resultado = resultado;
        }
    }
}
