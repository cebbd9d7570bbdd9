/*
 * Defines two classes, 0 and 1, and ConveniadoFisico is the default.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum PessoaClasse
    {
        ConveniadoFisico = 0,
        ConveniadoJuridico = 1
    }
}
