/*
 * Promotion settings: type and calculation base, percentage, validity days, print texts, minimum
 * fill quantities by vehicle class and the set of promotion items. The two enums are mirrored by
 * int properties that expose them as numbers. Equals and GetHashCode read only primitive, string,
 * DateTime and TimeSpan properties by reflection, so these mirrors are what bring the enum values
 * into the comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iesi.Collections.Generic;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class Promocao
    {
        public virtual int Id { get; set; }
        public virtual TiposValePromocao TipoPromocao { get; set; }
        /// <summary>
        /// The getter narrows the enum to Int16 before widening to int, so the round trip through
        /// this property holds only for enum values within the Int16 range.
        /// </summary>
        public virtual int TipoPromocaoNumerico { get { return (Int16)TipoPromocao; } set { this.TipoPromocao = (TiposValePromocao)value; } }
        public virtual bool Ativo { get; set; }
        public virtual string TituloValeImpresso { get; set; }
        public virtual int DiasValidade { get; set; }
        public virtual TiposBaseCalculoValePromocao TipoBaseCalculo { get; set; }
        /// <summary>
        /// Same pattern as TipoPromocaoNumerico: setting the number replaces TipoBaseCalculo, and
        /// the cast accepts any int even when no enum member has that value.
        /// </summary>
        public virtual int TipoBaseCalculoNumerico { get { return (Int16)TipoBaseCalculo; } set { this.TipoBaseCalculo = (TiposBaseCalculoValePromocao)value; } }
        public virtual double PercentualCalculo { get; set; }
        public virtual string DescricaoPontuacao { get; set; }
        public virtual string MensagemImpressao1 { get; set; }
        public virtual string MensagemImpressao2 { get; set; }
        public virtual string FormatoImpressaoPontos { get; set; }
        //Indica que o cupom fiscal deve imprimir a quantidade de conbustível 
        //em perímetro total independente da quantidade de produtos vendidos 
        //na operação de venda.
        public virtual bool ImprimirQtdTotalCombustivelCupomFiscal { get; set; }
        public virtual Iesi.Collections.Generic.ISet<ItemPromocao> ItensPromocao { get; set; }
        public virtual bool EmitirViasDistintas { get; set; }
        public virtual double QtdMinimaAbastecimentoVeiculosLeves { get; set; }
        public virtual double QtdMinimaAbastecimentoVeiculosPesados { get; set; }
        public virtual bool ApenasClientesCadastrados { get; set; }
        public Promocao()
        {
            // Starts with an empty insertion-ordered set, so ItensPromocao is not null on a newly
            // built Promocao; the set plays no part in Equals or GetHashCode.
            this.ItensPromocao = new OrderedSet<ItemPromocao>();
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) { return true; }
            if (obj == null || obj.GetType() != GetType()) { return false; }

            // TipoPromocao and TipoBaseCalculo are enums, which are not primitive types, so they
            // are compared only through their numeric mirrors.
            foreach (var propertyInfo in GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var valueOfThisObject = propertyInfo.GetValue(this, null);
                var valueToCompareTo = propertyInfo.GetValue(obj, null);

                if (valueOfThisObject != null && valueToCompareTo != null)
                {
                    if (valueOfThisObject.Equals(valueToCompareTo)) { continue; }
                    return false;
                }

                if ((valueOfThisObject == null && valueToCompareTo != null) || (valueOfThisObject != null && valueToCompareTo == null))
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            var properties = GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            var stringFormatCode = string.Empty;
            var values = new object[properties.Count()];
            var i = 0;

            foreach (var pi in properties)
            {
                stringFormatCode += "{" + i + "}|";
                values[i] = pi.GetValue(this, null);
                i++;
            }

            return string.Format(stringFormatCode, values).GetHashCode();
        }
    }
}
