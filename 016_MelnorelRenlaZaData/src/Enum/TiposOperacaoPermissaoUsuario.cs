namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposOperacaoPermissaoUsuario
    {
        FormaPagamento = 0,
        Pagamento = 1
    }
}
