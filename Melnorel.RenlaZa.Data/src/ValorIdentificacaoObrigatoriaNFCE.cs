/*
 * Pairs a state code with the sale amount at which identifying the recipient of an NFC-e becomes
 * mandatory. All three values are strings, so whoever reads them must parse the amount and the
 * "True"/"False" flag.
 */
namespace Melnorel.RenlaZa.Data
{
    public class ValorIdentificacaoObrigatoriaNFCE
    {   
        /// <summary>
        /// Campo relacionado a relação de UFs que estão utilizando o parâmetro da NFCE
        /// </summary>
        public string UF { get; set; }
        
        /// <summary>
        /// Campo utilizado para armazenar o valor da vend a partir do qual se torna obrigatória a identificação do destinatário na NFC-e.
        /// </summary>
        public string Valor { get; set; }

        /// <summary>
        ///  Por padrão vem (True) para a identificaçao obrigatoria e (False) para não obrigatória.
        /// </summary>
        public string IdentificacaoObrigatoria { get; set; }
    }
}
