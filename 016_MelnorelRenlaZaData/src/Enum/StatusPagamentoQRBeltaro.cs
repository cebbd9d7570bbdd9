namespace Melnorel.RenlaZa.Data.Enum
{
    public enum StatusPagamentoQRBeltaro
    {
        Cancelado_Ou_Estornado = 0,
        Nao_Iniciado = 1,
        Transacionado = 2
    }
}
