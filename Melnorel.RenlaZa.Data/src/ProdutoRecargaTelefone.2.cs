/*
 * Catalog entry for a phone top-up product, carrying price and value-range settings plus lists of
 * allowed DDDs and states. PrecoApresentacaoTelaSelecao turns the price into display text, and
 * Equals and GetHashCode compare instances through their primitive, string, DateTime and TimeSpan
 * properties, found by reflection.
 */
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class ProdutoRecargaTelefone
    {
        public virtual int Id { get; set; }
        public virtual string Codigo { get; set; }
        public virtual string Nome { get; set; }
        public virtual OperadoraTelefonia Operadora { get; set; }
        public virtual double PrecoVenda { get; set; }
        public virtual bool PrecoVariavel { get; set; }//Produto com preo variavel.
        public virtual int DiasValidadeCreditos { get; set; }
        public virtual double ValorMinimo { get; set; }
        public virtual double ValorMaximo { get; set; }
        public virtual double ValorIncremento { get; set; }
        public virtual List<int> DDDsPermitidosParaRecargaOnline { get; set; }
        public virtual List<string> EstadosPermitidosParaRecargaPIN { get; set; }
        public virtual ModalidadesRecargaCelular Modalidade { get; set; }

        /// <summary>
        /// Read-only text for a selection screen: a variable-price product shows the fixed word
        /// instead of a number.
        /// </summary>
        public virtual string PrecoApresentacaoTelaSelecao
        {
            get
            {
                if (this.PrecoVariavel)
                {
                    return "Variável";
                }
                else
                {
                    // Formats with two decimals in the current culture, so 12.5 becomes "12.50" or
                    // "12,50" depending on the thread's culture.
                    return this.PrecoVenda.ToString("0.00");
                }
            }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) { return true; }
            if (obj == null || obj.GetType() != GetType()) { return false; }

            // The filter keeps Id, Codigo, Nome, PrecoVenda, PrecoVariavel, DiasValidadeCreditos,
            // the three Valor settings and the computed PrecoApresentacaoTelaSelecao. Operadora,
            // Modalidade and both lists are never compared.
            foreach (var propertyInfo in GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType)))
            {
                var valueOfThisObject = propertyInfo.GetValue(this, null);
                var valueToCompareTo = propertyInfo.GetValue(obj, null);

                // Boxed doubles compare with Double.Equals, so two NaN prices count as equal here,
                // while 0.1+0.2 and 0.3 do not.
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
            var properties = GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            var stringFormatCode = string.Empty;
            var values = new object[properties.Count()];
            var i = 0;

            // Ordering by name gives the same slot order for every instance, so objects that are
            // equal produce the same pipe-joined text, and a null Codigo or Nome formats as an
            // empty slot.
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
