/*
 * Nozzle communication status over four numbers: 0 Indefinido (ComunicacaoBicoInativa, OFFLINE), 1
 * PerdaComunicacaoDetectada (ONLINE, ComunicacaoBicoRetornada, PerdaComunicacaoPendenteImpressao),
 * 2 PerdaComunicacaoImpresso (ComunicacaoBicoPendenciaRetornoComunicacao), and 3
 * RetornoComunicacaoImpresso (ComunicacaoBicoOk, ComunicacaoBicoOffline, RELATORIO_IMPRESSO).
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposStatusComunicacaoBico
    {
        Indefinido = 0,
        ComunicacaoBicoInativa = Indefinido,
        ComunicacaoBicoOffline = RetornoComunicacaoImpresso,
        ComunicacaoBicoOk = RetornoComunicacaoImpresso,
        ComunicacaoBicoPendenciaRetornoComunicacao = PerdaComunicacaoImpresso,
        ComunicacaoBicoRetornada = PerdaComunicacaoDetectada,
        OFFLINE = Indefinido,
        ONLINE = PerdaComunicacaoDetectada,
        PerdaComunicacaoDetectada = 1,
        PerdaComunicacaoImpresso = 2,
        PerdaComunicacaoPendenteImpressao = PerdaComunicacaoDetectada,
        RELATORIO_IMPRESSO = RetornoComunicacaoImpresso,
        RetornoComunicacaoImpresso = 3
    }
}
