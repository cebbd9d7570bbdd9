namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Ambos (3) equals Pin | Online (1 | 2), so it covers both modes. The profile stores the
    /// mode less one, and the top-up code names Online also RecargaOnline and TRANST (the
    /// reversible online top-up) and Ambos AmbasModalidades.
    /// </summary>
    public enum ModalidadesRecargaCelular       
    {
        Pin = 1,
        Online = 2,
        Ambos = 3,
        AmbasModalidades = Ambos,
        RecargaOnline = Online,
        TRANST = Online
    }
}
