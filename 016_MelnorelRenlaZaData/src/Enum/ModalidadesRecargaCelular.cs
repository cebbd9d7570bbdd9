namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Ambos (3) equals Pin | Online (1 | 2), so it covers both modes.
    /// </summary>
    public enum ModalidadesRecargaCelular       
    {
        Pin = 1,
        Online = 2,
        Ambos = 3,
        AmbasModalidades = 4,
        RecargaOnline = 5,
        TRANST = 6
    }
}
