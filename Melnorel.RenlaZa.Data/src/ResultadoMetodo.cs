/*
 * Carries the outcome of an operation as a success flag, an optional message and an optional
 * result object. The overloaded constructors fill progressively more of these.
 */
namespace Melnorel.RenlaZa.Data
{
    public class ResultadoMetodo
    {

        #region Properties
        public bool Sucesso { get; set; }
        public string Mensagem { get; set; }
        public object Resultado { get; set; }

        #endregion Properties

        /// <summary>
        /// Failure is the default when no flag is given. Resultado stays null here and in the next
        /// two constructors.
        /// </summary>
        public ResultadoMetodo()
        {
            this.Sucesso = false;
            this.Mensagem = null;
        }
        public ResultadoMetodo(bool sucesso)
        {
            this.Sucesso = sucesso;
            this.Mensagem = null;
        }
        public ResultadoMetodo(bool sucesso, string mensagem)
        {
            this.Sucesso = sucesso;
            this.Mensagem = mensagem;
        }

        public ResultadoMetodo(bool sucesso, string mensagem, object resultado)
        {
            this.Sucesso = sucesso;
            this.Mensagem = mensagem;
            this.Resultado = resultado;
        }
    }
}
