namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposPermissaoExclusaoDepositosCofre
    {
        Nenhum = 0,
        ENCARREGADO = 1,
        Gerente = 3,
        NaoExigirValidacaoPermissao = 4,
        Promotor = ENCARREGADO,
        Supervisor = 2,
        Todos = NaoExigirValidacaoPermissao
    }
}
