/*
 * Profile content kinds; ImagemLotes equals Imagem (0), and PortaSerial equals NumeroPorta (2).
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposConteudoPerfil
    {
        Imagem = 0,
        ImagemLotes = Imagem,
        NumeroPorta = 2,
        PortaSerial = NumeroPorta
    }
}
