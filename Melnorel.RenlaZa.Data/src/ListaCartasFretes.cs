/*
 * Adds nothing to BindingList of CartaFrete, so bound controls get its ListChanged notifications
 * when items change.
 */
namespace Melnorel.RenlaZa.Data
{
    public class ListaCartasFretes : System.ComponentModel.BindingList<CartaFrete>
    {
        // Observação: Intencionalmente vazio... Instrumento para criação de lista da classe genérica. Usar do seguinte modo...
        // ListaCartasFretes variavel = new ListaCartasFretes() { itens de CartaFrete };
    }
}
