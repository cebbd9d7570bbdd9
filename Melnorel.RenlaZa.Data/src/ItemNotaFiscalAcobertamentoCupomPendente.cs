/*
 * One fuel line of a cover invoice for a pending receipt, linking the automation fill, Combustivel
 * and Bico with item number, quantity, unit price and a stored total. The fiscal code and
 * description are derived from Combustivel. Equality and hashing reflect over the primitive,
 * String, DateTime and TimeSpan properties, so they include these two derived strings but none of
 * the entity references.
 */
namespace Melnorel.RenlaZa.Data {
    using System;
    using System.Linq;
    public class ItemNotaFiscalAcobertamentoCupomPendente {
        public virtual int Id { get; set; }
        public virtual NotaFiscalAcobertamentoCupomPendente NotaFiscalAcobertamentoCupomPendente { get; set; }
        public virtual AbastecimentoAutomacao AbastecimentoAutomacao { get; set; }
        public virtual Combustivel Combustivel { get; set; }
        public virtual Bico Bico { get; set; }
        public virtual int NumeroItem { get; set; }
        public virtual double Quantidade { get; set; }
        public virtual double PrecoUnitario { get; set; }
        /// <summary>
        /// Stored rather than recomputed from Quantidade and PrecoUnitario, so Equals compares it
        /// exactly as held.
        /// </summary>
        public virtual double ValorTotal { get; set; }

        #region Calculados
        public virtual String CodigoFiscal {
            get {
                // The fiscal code is always looked up as an automation fill item, whether or not
                // AbastecimentoAutomacao is set. A missing Combustivel, or one with Id zero or
                // less, gives an empty code.
                if (this.Combustivel != null && this.Combustivel.Id > 0)
                    return CacheDados.ObterCodigoFiscalItem(Melnorel.RenlaZa.Data.Enum.TiposEntidadeItemVenda.AbastecimentoAutomacao, this.Combustivel);
                else
                    return String.Empty;
            }
        }

        public virtual String Descricao {
            get {
                if (this.Combustivel != null && this.Combustivel.Id > 0)
                    return this.Combustivel.Descricao;
                else
                    return String.Empty;
            }
        }
        #endregion

        #region Sobrescritas & Derivados
        public override bool Equals(object obj) {
            if (ReferenceEquals(obj, this))
                return true;

            if (obj == null || obj.GetType() != this.GetType())
                return false;

            var properties = GetType().GetProperties()
                                      .Cast<System.Reflection.PropertyInfo>()
                                      .Where(p => p.PropertyType.IsPrimitive ||
                                      new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var property in properties) {
                var v1 = property.GetValue(this, null);
                var v2 = property.GetValue(obj, null);

                if (v1 != null && v2 != null) {
                    // Values are compared exactly, so ValorTotal 110.0 against 110.00000001 makes
                    // two lines unequal even when quantity and price match.
                    if (!v1.Equals(v2)) {
                        return false;
                    }
                } 
                else if (v1 == null && v2 != null || v1 != null && v2 == null) {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode() {
            // pegando apenas as propriedades que usaremos para hash
            var properties = GetType().GetProperties()
                                          .Cast<System.Reflection.PropertyInfo>()
                                          .Where(p => p.PropertyType.IsPrimitive ||
                                          new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                                          .OrderBy(p => p.Name); // garantir ordem do hash

            // montando string fixa com placeholders e valores
            String fixedString = String.Empty;
            object[] propertyValues = new object[properties.Count()];
            for (int i = 0; i < properties.Count(); i++) {
                // placeholder
                fixedString += "{" + i + "}|";

                // obtendo valor da propriedade
                propertyValues[i] = properties.ElementAt(i).GetValue(this, null);
            }

            // With names sorted, the placeholders follow CodigoFiscal, Descricao, Id, NumeroItem,
            // PrecoUnitario, Quantidade and ValorTotal. A line with no Combustivel, Id 7,
            // NumeroItem 1, PrecoUnitario 5.5, Quantidade 20 and ValorTotal 110 formats as
            // "||7|1|5.5|20|110|", with the decimal separator taken from the current culture.
            return String.Format(fixedString, propertyValues).GetHashCode();
        }
        #endregion
    }
}
