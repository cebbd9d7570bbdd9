/*
 * Holds a print queue together with its pending task count, an error flag and a warning or error
 * message.
 */
using Melnorel.RenlaZa.Data;
namespace Melnorel.RenlaZa.Business
{
    public class SituacaoAtualFilaTarefas
    {
        public FilaImpressao FilaImpressao { get; set; }

        public int QtdTarefasPendentes { get; set; }

        public bool PossuiErro { get; set; }

        public string MensagemAvisoErro { get; set; }
    }
}
