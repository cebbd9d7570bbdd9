/*
 * Names the TEF pending-operation action, where 0 means undecided, and the applications of the
 * suite, each with a display text in its Description attribute.
 */
using System.ComponentModel;

namespace Melnorel.RenlaZa.Data.Enum
{
    public enum AcaoPendenciaTEF
    {
        Indefinido = 0,
        Confirmar = 1,
        Desfazer = 2,
        NPerguntar = 3
    }

    public enum AplicativosPostoFacil
    {
        [Description("Desconhecido")]
        Desconhecido = 0,

        [Description("PDV")]
        PDV = 1,

        [Description("PDA")]
        PDA = 2,

        [Description("Serviço Replicador")]
        ServicoReplicador = 3,

        [Description("Serviço Gerenciador de Filas de Tarefas")]
        GerenciadorFilasTarefas = 4,

        [Description("SmartPOS")]
        SmartPOS = 5,
        GerenciadorTarefas = 6,
        POSWiFi = 7,
        PontoDeAbastecimento = 8,
        PontoDeVenda = 9,
        Replicador = 10
    }
}
