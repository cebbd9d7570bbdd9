/*
 * Data-only settings for one print queue: printer type as an int code, printer address, port
 * speed, print columns, lines skipped before the guillotine cut, cut type, and flags for whether
 * the configuration was confirmed or already existed.
 */
namespace Melnorel.RenlaZa.Data
{
    public class RoteamentoFilaImpressao
    {
        public int IdFila { get; set; }
        public string DescricaoFilaTarefas { get; set; }
        public int TipoImpressora { get; set; }
        public string EnderecoImpressora { get; set; }
        public int VelocidadePortaComunicacao { get; set; }
        public int NumeroColunasImpressao { get; set; }
        public int NumeroLinhasPuladasParaCorteGuilhotina { get; set; }
        public Melnorel.RenlaZa.Data.Enum.TiposCorteGuilhotina TipoCorteGuilhotina { get; set; }
        public bool ConfiguracaoConfirmada { get; set; }
        public bool ConfiguracaoPreExistente { get; set; }
    }
}
