namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposComandoSQL
    {
        Alteracao = 0,
        Alterar = 1,
        Atualizar = 2,
        AtualizarOuInserir = 3,
        Cadastrar = 4,
        DELETE = 5,
        Inclusao = 6,
        Insercao = 7,
        Inserir = 8,
        INSERT = 9,
        UPDATE = 10,
        UPDATE_OR_INSERT = 11,
        UPDATE_SE_EXISTIR = 12
    }
}
