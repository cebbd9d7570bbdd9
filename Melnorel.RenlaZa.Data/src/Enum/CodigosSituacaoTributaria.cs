/*
 * The product's CT code as the back office stores it: 2 is tax substitution (the CFOP rule in
 * QueuePublisher tests CT 2 where Fiscal tests this member).
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum CodigosSituacaoTributaria
    {
        SubstituicaoTributaria = 2
    }
}
