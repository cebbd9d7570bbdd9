/*
 * Describes grid columns for a selection grid and a data-entry grid: the property name, caption,
 * minimum width, field type and number of decimal places. The data-entry column adds an Editavel
 * flag and passes the other five values to the base constructor.
 */
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data.Interfaces
{
    public class ColunaGridSelecao
    {
        public string Propriedade { get; set; }
        public string Descricao { get; set; }
        public double LarguraMinima { get; set; }
        public TiposCampoPesquisa TipoCampo { get; set; }
        public int NumeroCasasDecimais { get; set; }

        /// <summary>
        /// Leaves Propriedade and Descricao null, the width and decimals at 0, and TipoCampo at the
        /// enum's zero value.
        /// </summary>
        public ColunaGridSelecao()
        {

        }

        public ColunaGridSelecao(
            string propriedade, 
            string descricao, 
            double larguraMinima, 
            TiposCampoPesquisa tipoCampo, 
            int numeroCasasDecimais
        )
        {
            Propriedade = propriedade;
            Descricao = descricao;
            LarguraMinima = larguraMinima;
            TipoCampo = tipoCampo;
            NumeroCasasDecimais = numeroCasasDecimais;
        }
    }

    public class ColunaGridDigitacaoDados : ColunaGridSelecao
    {
        public bool Editavel { get; set; }

        /// <summary>
        /// This class has no parameterless constructor, so every data-entry column must be built
        /// with all six values.
        /// </summary>
        public ColunaGridDigitacaoDados(
            string propriedade, 
            string descricao, 
            double larguraMinima, 
            TiposCampoPesquisa tipoCampo, 
            int numeroCasasDecimais, 
            bool editavel
        ) : base (propriedade, descricao, larguraMinima, tipoCampo, numeroCasasDecimais)
        {
            Editavel = editavel;   
        }
    }
}
