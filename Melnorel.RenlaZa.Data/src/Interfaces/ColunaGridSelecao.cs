/*
 * Describes one column of a search grid: the property it shows, its caption, minimum width, field
 * type and decimal places. Values can be set through the full constructor or assigned afterwards.
 */
using System;

namespace Melnorel.RenlaZa.Data.Interfaces
{
    #region INTERFACE [ ColunaGridSelecao ]
    /// <summary>
    /// Interface que define as propriedades utilizadas para estabelecer cada uma das colunas que será exibida em uma 
    /// tela de pesquisa de dados
    /// </summary>
    public class ColunaGridSelecao
    {
        public String Propriedade { get; set; }
        public String Descricao { get; set; }
        /// <summary>
        /// Lower bound for the column width. The empty constructor leaves it at 0.
        /// </summary>
        public Double LarguraMinima { get; set; }
        public Enum.TiposCampoPesquisa TipoCampo { get; set; }
        public int NumeroCasasDecimais { get; set; }

        /// <summary>
        /// Leaves both strings null, width and decimals at 0, and TipoCampo at the enum's zero
        /// value, so callers must fill the properties afterwards.
        /// </summary>
        public ColunaGridSelecao()
        { }

        /// <summary>
        /// Column without decimal places (and, when the type is not given, with TipoCampo left at Nenhum, as the empty
        /// constructor leaves it).
        /// </summary>
        public ColunaGridSelecao(String propriedade, String descricao, Double larguraMinima, Enum.TiposCampoPesquisa tipoCampo = Enum.TiposCampoPesquisa.Nenhum)
            : this(propriedade, descricao, larguraMinima, tipoCampo, 0)
        { }

        public ColunaGridSelecao(String propriedade, String descricao, Double larguraMinima, Enum.TiposCampoPesquisa tipoCampo, int numeroCasasDecimais)
        {
            this.Propriedade = propriedade;
            this.Descricao = descricao;
            this.LarguraMinima = larguraMinima;
            this.TipoCampo = tipoCampo;
            this.NumeroCasasDecimais = numeroCasasDecimais;
        }
    }
    #endregion
}
