/*
 * Pairs a state code with the activation date of this later NFC-e technical note. The date is kept
 * as a string and must be parsed where it is used.
 */
namespace Melnorel.RenlaZa.Data
{
    public class ValorParametroDataAtivacaoNFCeNT2020006 : IParametroDataAtivacaoPorUF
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
