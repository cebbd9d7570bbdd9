namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposTarefa
    {
        Nenhum = 0,
        ComandoSAT = 1,
        ComandosSAT = 2,
        Impressao = 3,
        ImpressaoDocumento = 4,
        ImpressaoFila = 5,
        MonitoramentoSAT = 6,
        TarefaImpressao = 7,
        TarefaSAT = 8
    }
}
