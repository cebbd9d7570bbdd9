namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposConteudoPerfil
    {
        Imagem = 0,
        ImagemLotes = 1,
        NumeroPorta = 2,
        PortaSerial = 3
    }
}
