/*
 * Output chosen for a fiscal-memory reading. The screen lists "Gerar Arquivo" with Id 1 and
 * "Imprimir" with Id 2 and casts the chosen Id to this enum, so Arquivo is 1 and Impressora is 2.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposRetornoOpcaoArquivo
    {
        Arquivo = 1,
        Impressora = 2
    }
}
