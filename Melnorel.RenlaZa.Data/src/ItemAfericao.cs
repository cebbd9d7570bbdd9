/*
 * One line of a pump calibration record, naming the Bico and either a Combustivel or a Produto
 * with quantity, unit price and stored item value. Derived properties get the fiscal code and
 * total through CacheDados, and the description and unit from the referenced fuel or product.
 * Equality and hashing reflect over every public property of primitive, String, DateTime or
 * TimeSpan type. That includes the derived CodigoFiscal, DescricaoItem, SiglaUnidadeMedida and
 * ValorTotal, so comparing two items also runs those lookups.
 */
namespace Melnorel.RenlaZa.Data {
    using System;
    using System.Linq;

    public class ItemAfericao {
        public virtual int Id { get; set; }
        public virtual Afericao Afericao { get; set; }
        public virtual Bico Bico { get; set; }
        public virtual Combustivel Combustivel { get; set; }
        public virtual Produto Produto { get; set; }
        public virtual Double Quantidade { get; set; }
        public virtual Double PrecoUnitario { get; set; }
        public virtual Double ValorItem { get; set; }
        public virtual Int32 SequenciaItem { get; set; }

        public virtual AbastecimentoAutomacao AbastecimentoAutomacao { get; set; }

        #region Calculados
        public virtual String CodigoFiscal {
            // An AbastecimentoAutomacao with Id above zero selects the automation item type;
            // otherwise the manual type is used. Combustivel is passed in both cases, even when
            // the line carries a Produto.
            get { return CacheDados.ObterCodigoFiscalItem(
                                (this.AbastecimentoAutomacao != null && this.AbastecimentoAutomacao.Id > 0)
                                        ? Melnorel.RenlaZa.Data.Enum.TiposEntidadeItemVenda.AbastecimentoAutomacao
                                        : Melnorel.RenlaZa.Data.Enum.TiposEntidadeItemVenda.AbastecimentoManual, this.Combustivel); }
        }

        public virtual String DescricaoItem {
            get {
                // Fuel takes precedence over product. A reference with Id zero or less counts as
                // absent, so a Combustivel with Id 0 falls through to Produto.
                if (this.Combustivel != null && this.Combustivel.Id > 0)
                    return this.Combustivel.Descricao;
                else if (this.Produto != null && this.Produto.Id > 0)
                    return this.Produto.Descricao;
                else
                    return String.Empty;
            }
        }

        public virtual String SiglaUnidadeMedida {
            get {
                if (this.Combustivel != null && this.Combustivel.Id > 0)
                    return this.Combustivel.Tipo != null ? this.Combustivel.Tipo.SiglaUnidadeMedida : "LT";
                else
                    return String.Empty;
            }
        }

        public virtual Double ValorTotal {
            // Computed from Quantidade and PrecoUnitario on every read, apart from the stored
            // ValorItem; both values take part in Equals.
            get { return CacheDados.CalcularValorTotalItem(this.Quantidade, this.PrecoUnitario, false); }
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
            // Sorting by name fixes the order, so CodigoFiscal, DescricaoItem, Id, PrecoUnitario,
            // Quantidade, SequenciaItem, SiglaUnidadeMedida, ValorItem and ValorTotal become
            // placeholders {0} to {8}.
            for (int i = 0; i < properties.Count(); i++) {
                // placeholder
                fixedString += "{" + i + "}|";

                // obtendo valor da propriedade
                propertyValues[i] = properties.ElementAt(i).GetValue(this, null);
            }

            return String.Format(fixedString, propertyValues).GetHashCode();
        }
        #endregion
    }
}
