namespace Melnorel.RenlaZa.Data.Enum
{
    public enum EnumGerenciadorTransacao
    {
        QRBeltaro = 1
    }
}
