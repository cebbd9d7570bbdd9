/*
 * Holds a voucher or points promotion: its type, whether it is active, validity days, calculation
 * base and percentage, printed texts, minimum fill amounts for light and heavy vehicles, and its
 * items. Both enums are also exposed as numeric properties, and the constructor starts the item
 * set empty. Equals and GetHashCode compare by reflection over primitive and string properties, so
 * the enums count through their numeric twins and ItensPromocao is left out.
 */
namespace Melnorel.RenlaZa.Data
{
    using Iesi.Collections.Generic;
    using Melnorel.RenlaZa.Data.Enum;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Promoções: Vale Promoção e Pontos
    /// </summary>
    public class Promocao
    {
        #region Propriedades
        public virtual int Id { get; set; }

        public virtual TiposValePromocao TipoPromocao { get; set; }

        /// <summary>
        /// The getter narrows the enum through short before widening it to int, so a value must fit
        /// in a short to read back unchanged. The setter casts any int without checking that it is
        /// a defined member.
        /// </summary>
        public virtual int TipoPromocaoNumerico
        {
            get { return (short)this.TipoPromocao; }
            set { this.TipoPromocao = (TiposValePromocao)value; }
        }

        public virtual bool Ativo { get; set; }

        public virtual string TituloValeImpresso { get; set; }

        public virtual int DiasValidade { get; set; }

        public virtual TiposBaseCalculoValePromocao TipoBaseCalculo { get; set; }

        /// <summary>
        /// Follows the same short narrowing and unchecked cast as TipoPromocaoNumerico.
        /// </summary>
        public virtual int TipoBaseCalculoNumerico
        {
            get { return (short)this.TipoBaseCalculo; }
            set { this.TipoBaseCalculo = (TiposBaseCalculoValePromocao)value; }
        }

        public virtual double PercentualCalculo { get; set; }

        public virtual string DescricaoPontuacao { get; set; }

        public virtual string MensagemImpressao1 { get; set; }

        public virtual string MensagemImpressao2 { get; set; }

        public virtual string FormatoImpressaoPontos { get; set; }

        public virtual bool ImprimirQtdTotalCombustivelCupomFiscal { get; set; }

        public virtual Iesi.Collections.Generic.ISet<ItemPromocao> ItensPromocao { get; set; }

        public virtual bool EmitirViasDistintas { get; set; }

        public virtual double QtdMinimaAbastecimentoVeiculosLeves { get; set; }

        public virtual double QtdMinimaAbastecimentoVeiculosPesados { get; set; }

        public virtual bool ApenasClientesCadastrados { get; set; }
        #endregion

        #region Construtores
        public Promocao()
        {
            // Starting with an empty set lets callers add items at once without a null check.
            this.ItensPromocao = new OrderedSet<ItemPromocao>();
        }
        #endregion

        #region Equalls e HashCode
        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            if (obj == null || obj.GetType() != this.GetType())
                return false;

            var properties = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            // Included are Id, both numeric type properties, Ativo, DiasValidade,
            // PercentualCalculo, the texts, the print and copy flags, both minimum amounts and
            // ApenasClientesCadastrados. Toggling Ativo, for instance, makes the instance unequal
            // to an earlier copy of itself.
            foreach (var property in properties.Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType)))
            {
                object val1 = property.GetValue(this, null);
                object val2 = property.GetValue(obj, null);

                // Doubles such as PercentualCalculo compare exactly, so 10.0 and 10.000000001
                // differ.
                if (val1 != null && val2 != null)
                {
                    if (!val1.Equals(val2))
                        return false;
                }
                else if ((val1 == null && val2 != null) || (val1 != null && val2 == null))
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Sorted by name, every included value fills one "{i}|" slot, and a null text leaves
            // its slot empty. A null MensagemImpressao1 and an empty one therefore hash the same
            // string, although Equals tells them apart.
            var properties = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Cast<System.Reflection.PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            string formatString = string.Empty;
            object[] parameters = new object[properties.Count()];
            int i = 0;
            foreach (var property in properties)
            {
                formatString += "{" + i + "}|";
                parameters[i] = property.GetValue(this, null);
                i++;
            }

            int hashCode = string.Format(formatString, parameters).GetHashCode();

            return hashCode;
        }
        #endregion
    }
}
