/*
 * Reference data for a state: a numeric code that serves as key, a two-letter abbreviation and a
 * name.
 */
namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// There is no Equals or GetHashCode override here, unlike the other data classes, so two
    /// Estado instances are equal only when they are the same reference.
    /// </summary>
    public class Estado
    {
        /// <summary>
        /// Codigo do Estado é a sua chave primária no SGBD
        /// </summary>
        public virtual int Codigo { get; set; }

        /// <summary>
        /// Sigla do estado como UE, EX, MG, SP
        /// Acre = AC, Alagoas = AL, Amapá AP, Amazonas = AM, Bahia = BA, Ceará = CE, Distrito Federal = DF, Espírito Santo = ES, Goiás = GO,
        /// Maranhão = MA, Mato Grosso = MT, Mato Grosso do Sul = MS, Minas Gerais = MG, Pará = PA, Paraíba = PB, Paraná = PR, Pernambuco = PE,
        /// Piauí = PI, Rio de Janeiro = RJ, Rio Grande do Norte = RN, Rio Grande do Sul = RS, Rondônia = RO, Roraima = RR, Santa Catarina = SC,
        /// São Paulo = SP, Sergipe = SE, Tocantins = TO
        /// </summary>
        public virtual string Sigla { get; set; }

        /// <summary>
        /// Nome do Estado como Exterior, Acre, Alagoas, Amapá, Amazonas, Bahia, Ceará, Distrito Federal, Espírito Santo, Goiás,
        /// Maranhão, Mato Grosso, Mato Grosso do Sul, Minas Gerais, Pará, Paraíba, Paraná, Pernambuco, Piauí, Rio de Janeiro, Rio Grande do Norte, Rio Grande do Sul,
        /// Rondônia, Roraima, Santa Catarina, São Paulo, Sergipe, Tocantins
        /// </summary>
        public virtual string Nome { get; set; }
    }
}
