/*
 * The SQL statement SQLUtil.ObterComandoSQL builds: UPDATE, DELETE, UPDATE OR INSERT, and INSERT
 * for the rest. The other spellings the callers pass share the value of the statement they mean.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposComandoSQL
    {
        Alteracao = UPDATE,
        Alterar = UPDATE,
        Atualizar = UPDATE,
        AtualizarOuInserir = UPDATE_OR_INSERT,
        Cadastrar = INSERT,
        DELETE = 5,
        Inclusao = INSERT,
        Insercao = INSERT,
        Inserir = INSERT,
        INSERT = 9,
        UPDATE = 10,
        UPDATE_OR_INSERT = 11,
        UPDATE_SE_EXISTIR = UPDATE_OR_INSERT
    }
}
