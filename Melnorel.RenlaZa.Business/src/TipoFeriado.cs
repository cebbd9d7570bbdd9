namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Tipo do feriado (Feriado.Tipo). Nenhum código usa ainda um valor específico.
    /// </summary>
    public enum TipoFeriado
    {
    }
}
