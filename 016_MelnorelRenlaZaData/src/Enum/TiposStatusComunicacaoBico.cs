namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposStatusComunicacaoBico
    {
        Indefinido = 0,
        ComunicacaoBicoInativa = 1,
        ComunicacaoBicoOffline = 2,
        ComunicacaoBicoOk = 3,
        ComunicacaoBicoPendenciaRetornoComunicacao = 4,
        ComunicacaoBicoRetornada = 5,
        OFFLINE = 6,
        ONLINE = 7,
        PerdaComunicacaoDetectada = 8,
        PerdaComunicacaoImpresso = 9,
        PerdaComunicacaoPendenteImpressao = 10,
        RELATORIO_IMPRESSO = 11,
        RetornoComunicacaoImpresso = 12
    }
}
