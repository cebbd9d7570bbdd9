/*
 * Pairs a state code with the activation date of this NFC-e technical note for that state. The
 * date is plain text and must be parsed by whoever reads it.
 */
namespace Melnorel.RenlaZa.Data
{
    public class ValorParametroDataAtivacaoNFCeNT2018005
    {
        /// <summary>
        /// Campo relacionado a relação de UFs que estão relacionados a mudanças na tag infAdFisco para a identificação de aproximação por contingência na NFCe
        /// </summary>
        public string UF { get; set; }

        /// <summary>
        /// Campo utilizado para armazenar a data da ativação do uso da data para determinada UF
        /// </summary>
        public string DataAtivacao { get; set; }
    }
}
