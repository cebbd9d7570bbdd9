/*
 * Pairs a result kind with untyped content. Conteudo is an object, so callers cast it according to
 * Resultado, and the parameterless constructor leaves it null.
 */
namespace Melnorel.RenlaZa.Data.Interfaces
{
    public class RetornoComunicacaoUsuario
    {
        public RetornoComunicacaoUsuario()
        {

        }

        public RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario tipo, object conteudo)
        {
            this.Resultado = tipo;
            this.Conteudo = conteudo;
        }

        public TiposRetornoComunicacaoUsuario Resultado { get; set; }
        public object Conteudo { get; set; }
    }
}
