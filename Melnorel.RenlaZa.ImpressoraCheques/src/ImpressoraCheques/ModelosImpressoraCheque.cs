namespace Melnorel.RenlaZa.ImpressoraCheques
{
    /// <summary>
    /// Modelos de impressora de cheques suportados; o valor é o código gravado no perfil do sistema.
    /// </summary>
    public enum ModelosImpressoraCheque
    {
        BematechDP20 = 1
    }
}
