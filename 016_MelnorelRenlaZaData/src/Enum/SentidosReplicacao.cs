namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SentidosReplicacao
    {
        CaixaParaRetaguarda = 0,
        Caixa_Retaguarda = 1,
        CFparaPF = 2,
        CFToPF = 3,
        DeCaixaParaRetaguarda = 4,
        Origem_para_Destino = 5,
        ParaCaixa = 6,
        ParaPaf = 7,
        ParaRenlaZa = 8,
        PFparaCF = 9,
        Retaguarda_Caixa = 10,
        RetaguardaParaCaixa = 11
    }
}
