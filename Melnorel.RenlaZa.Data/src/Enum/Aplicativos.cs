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
        // names other files give the applications above (their description too, so that
        // GetDescription reads the same whichever name the value prints as)
        [Description("Serviço Gerenciador de Filas de Tarefas")]
        GerenciadorTarefas = GerenciadorFilasTarefas,
        POSWiFi = 7,
        [Description("PDA")]
        PontoDeAbastecimento = PDA,
        [Description("PDV")]
        PontoDeVenda = PDV,
        [Description("Serviço Replicador")]
        Replicador = ServicoReplicador
    }
}
