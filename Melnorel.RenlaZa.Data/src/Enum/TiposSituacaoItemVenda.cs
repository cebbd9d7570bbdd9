namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposSituacaoItemVenda
    {
        Registrado = 1 // ITEM_VENDA.SITUACAO of a valid item (SituacoesItemVenda.Ativo)
    }
}
