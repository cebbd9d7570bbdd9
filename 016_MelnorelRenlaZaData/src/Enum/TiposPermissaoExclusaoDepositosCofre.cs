namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposPermissaoExclusaoDepositosCofre
    {
        Nenhum = 0,
        ENCARREGADO = 1,
        Gerente = 2,
        NaoExigirValidacaoPermissao = 3,
        Promotor = 4,
        Supervisor = 5,
        Todos = 6
    }
}
