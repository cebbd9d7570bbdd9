/*
 * Holds settings for a dialed TEF manager: a name, an internal code, an executable, the folders
 * for requests, responses, confirmed transactions and pending-transaction backups, and an
 * initialized flag.
 */
namespace Melnorel.RenlaZa.Data
{
    public class GerenciadorTEFDiscado
    {
        public int CodigoInterno { get; set; }
        public string Nome { get; set; }
        public string PastaRequisicao { get; set; }
        public string PastaResposta { get; set; }
        public string Executavel { get; set; }
        public string PastaTransacoesConfirmadas { get; set; }
        public string PastaBackupTransacaoPendente { get; set; }
        public string PastaTransacoesPendentesAnteriores { get; set; }
        public bool Inicializado { get; set; }

        public GerenciadorTEFDiscado()
        {
        }
    }
}
