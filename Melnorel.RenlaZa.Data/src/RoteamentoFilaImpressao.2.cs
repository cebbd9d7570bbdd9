/*
 * Holds the routing settings of one print queue, from printer type, address and port speed to
 * column count and guillotine cut, plus two flags; it defines no equality, so instances compare by
 * reference.
 */
using Melnorel.RenlaZa.Data.Enum;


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

        public TiposCorteGuilhotina TipoCorteGuilhotina { get; set; }

        public bool ConfiguracaoConfirmada { get; set; }

        public bool ConfiguracaoPreExistente { get; set; }
    }
}
