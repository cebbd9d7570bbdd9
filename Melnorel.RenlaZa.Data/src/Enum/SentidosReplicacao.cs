/*
 * The direction of a replication task, stored as a number in REPLICACAO_FALHA.SENTIDO. Each
 * direction is written under several names (a failure is recorded under one and looked up under
 * another), so they share its value: till to back office 1, back office to till 2 (the number the
 * deadlock failures of the back-office queue are read with in ReplicacaoFalha). CFparaPF and
 * Caixa_Retaguarda name the back-office-to-till failures there, PFparaCF and ParaPaf are logged
 * as "C->R", ParaRenlaZa moves the till-origin marker.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SentidosReplicacao
    {
        CaixaParaRetaguarda = 1,
        Caixa_Retaguarda = RetaguardaParaCaixa,
        CFparaPF = RetaguardaParaCaixa,
        CFToPF = CaixaParaRetaguarda,
        DeCaixaParaRetaguarda = CaixaParaRetaguarda,
        Origem_para_Destino = RetaguardaParaCaixa,
        ParaCaixa = RetaguardaParaCaixa,
        ParaPaf = CaixaParaRetaguarda,
        ParaRenlaZa = CaixaParaRetaguarda,
        PFparaCF = CaixaParaRetaguarda,
        Retaguarda_Caixa = RetaguardaParaCaixa,
        RetaguardaParaCaixa = 2
    }
}
