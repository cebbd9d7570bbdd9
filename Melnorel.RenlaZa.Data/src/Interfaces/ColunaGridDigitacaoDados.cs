/*
 * Extends the search-grid column with an editable flag, for grids where the user types values into
 * cells.
 */
using System;

namespace Melnorel.RenlaZa.Data.Interfaces
{
    #region INTERFACE [ ColunaGridDigitacaoDados ]
    /// <summary>
    /// Interface que define as propriedades utilizadas para estabelecer cada,uma das colunas que será exibida em uma 
    /// tela onde os campos são editáveis, ou seja, o usuário pode digitar
    /// </summary>
    public class ColunaGridDigitacaoDados : ColunaGridSelecao
    {
        /// <summary>
        /// Se TRUE, o campo/célula poderá ser editado
        /// </summary>
        public bool Editavel { get; set; }


        /// <summary>
        /// The only constructor requires all six values and passes the first five to the base, so
        /// every field is set at creation and there is no empty form.
        /// </summary>
        public ColunaGridDigitacaoDados(String propriedade, String descricao, Double larguraMinima, Enum.TiposCampoPesquisa tipoCampo, int numeroCasasDecimais, bool editavel) :
                        base (propriedade, descricao, larguraMinima, tipoCampo, numeroCasasDecimais)
        { 
            this.Editavel= editavel;
        }
    }
    #endregion
}
