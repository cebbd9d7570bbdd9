/*
 * Pairs a state code with the activation date of layout 4.00 for that state. The date is kept as
 * text, so the reader must parse it.
 */
namespace Melnorel.RenlaZa.Data
{
    public class ValorParametroDataAtivacaoLayout400
    {
        /// <summary>
        /// Campo relacionado a relação de UFs que estão relacionados a mudanças no layout 4.00
        /// </summary>
        public string UF { get; set; }

        /// <summary>
        /// Campo utilizado para armazenar a data da ativação do uso do layout 4.00 para determinada UF
        /// </summary>
        public string DataAtivacao { get; set; }
    }
}
