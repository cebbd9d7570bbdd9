/*
 * Holds a person's special price for a fuel, product, service, or a product or service group. From
 * whichever reference is set, it derives the display price, the description and the item code.
 * Each derived getter checks the references in a fixed order and uses the first one that is
 * non-null with an Id greater than zero, but the order differs between getters. Equals and
 * GetHashCode use reflection over the public instance properties whose type is primitive, string,
 * DateTime or TimeSpan. That set includes the computed string getters, so comparing or hashing an
 * instance runs them, including the CacheDados lookup inside CodigoItem.
 */
using System;
using Melnorel.RenlaZa.Data.Enum;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data {
    /// <summary>
    /// Classe de PrecoEspecial (Combustivel, Produto ou Servico) de uma determinada Pessoa
    /// </summary>
    public class PrecoEspecial {
        //Propriedades ------------------------------
        public virtual int Id { get; set; }
        public virtual int TipoPrecoEspecial { get; set; }
        /// <summary>
        /// As a Nullable&lt;double&gt; this is not a primitive type, so Equals and GetHashCode
        /// ignore it; two instances that differ only here compare equal.
        /// </summary>
        public virtual double? ValorPreco { get; set; }

        /// <summary>
        /// Reference properties like these are skipped by Equals and GetHashCode; they count only
        /// through Descricao, CodigoItem and the formatted price, which read them.
        /// </summary>
        public virtual Pessoa Pessoa { get; set; }
        public virtual GrupoPreco GrupoPreco { get; set; }
        public virtual Combustivel Combustivel { get; set; }
        public virtual Produto Produto { get; set; }
        public virtual Servico Servico { get; set; }
        public virtual ServicoNivel1 ServicoNivel1 { get; set; }
        public virtual ProdutoNivel1 ProdutoNivel1 { get; set; }


        //Propriedades nao mapeadas ---------------------

        /// <summary>
        /// Preco unitario especial, de acordo com o produto referenciado
        /// </summary>
        public virtual double PrecoEspecialUnitario {
            // A plain double is primitive, so this value takes part in Equals and GetHashCode and
            // is compared exactly, with no tolerance.
            get; set;
        }


        /// <summary>
        /// Preco unitario especial formatado para exibicao
        /// </summary>
        public virtual string PrecoEspecialUnitarioFormatado
        {
            get {
                if ((this.Combustivel != null && this.Combustivel.Id > 0)) {
                    // Fuel prices keep three decimals, e.g. 5.1234 gives "5.123"; the decimal
                    // separator follows the current culture.
                    return this.PrecoEspecialUnitario.ToString("0.000");
                } else if ((this.ProdutoNivel1 != null && this.ProdutoNivel1.Id > 0) || (this.ServicoNivel1 != null && this.ServicoNivel1.Id > 0)) {
                    // Group prices use default formatting plus a percent sign, e.g. 10 gives
                    // "10%"; this test comes after the fuel test, so a fuel reference wins when
                    // both are set.
                    return this.PrecoEspecialUnitario.ToString() + "%";
                } else {
                    // Every other case, including no reference set at all, uses two decimals, e.g.
                    // 12.5 gives "12.50".
                    return this.PrecoEspecialUnitario.ToString("0.00");
                }
            }
        }

        /// <summary>
        /// Descrica do produto atrelado ao preco especial
        /// </summary>
        public virtual string Descricao
        {
            get {
                // The order is fuel, product, product group, service, service group; the first
                // reference with a positive Id supplies the text, so a reference with Id 0 counts
                // as absent.
                if (this.Combustivel != null && this.Combustivel.Id > 0) {
                    return this.Combustivel.Descricao;
                } else if (this.Produto != null && this.Produto.Id > 0) {
                    return this.Produto.Descricao;
                } else if (this.ProdutoNivel1 != null && this.ProdutoNivel1.Id > 0) {
                    return this.ProdutoNivel1.Descricao;
                } else if (this.Servico != null && this.Servico.Id > 0) {
                    return this.Servico.Descricao;
                } else if (this.ServicoNivel1 != null && this.ServicoNivel1.Id > 0) {
                    return this.ServicoNivel1.Descricao;
                }
                // Reached when no reference has a positive Id, which covers an instance whose
                // references are all null.
                return string.Empty;
            }
        }

        /// <summary>
        /// CODIGO-ITEM do produto atrelado ao preco especial
        /// </summary>
        public virtual string CodigoItem {
            get {
                // Unlike Descricao, a direct service is checked before the product group here;
                // fuel is looked up under the AbastecimentoManual entity type.
                if (this.Combustivel != null && this.Combustivel.Id > 0) {
                    return CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.AbastecimentoManual, this.Combustivel);
                } else if (this.Produto != null && this.Produto.Id > 0) {
                    return CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Produto, this.Produto);
                } else if (this.Servico != null && this.Servico.Id > 0) {
                    return CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Servico, this.Servico);
                } else if (this.ProdutoNivel1 != null && this.ProdutoNivel1.Id > 0) {
                    // Groups get no lookup; the code is built from the Id, e.g. ProdutoNivel1 Id 7
                    // gives "G7" and ServicoNivel1 Id 7 gives "GS7".
                    return "G" + this.ProdutoNivel1.Id.ToString();
                } else if (this.ServicoNivel1 != null && this.ServicoNivel1.Id > 0) {
                    return "GS" + this.ServicoNivel1.Id.ToString();
                }
                return string.Empty;
            }
        }

        public override bool Equals(object obj) {
            if (this == obj)
                return true;
            // The types must match exactly, so an instance of a derived type never equals a base
            // instance.
            if (obj == null || obj.GetType() != this.GetType()) {
                return false;
            }
            foreach (PropertyInfo prop in this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))) {
                object value1 = prop.GetValue(this, null);
                object value2 = prop.GetValue(obj, null);

                // Two nulls count as equal; a null against a value does not.
                if (value1 != null && value2 != null) {
                    if (!value1.Equals(value2)) {
                        return false;
                    }
                } else if((value1 == null && value2 != null) || (value1 != null && value2 == null)) {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode() {
            // Sorting by name fixes the value order, and the filter is the same as in Equals, so
            // instances that Equals accepts give the same text and hash.
            var props = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            int j = 0;
            object[] obj = new object[props.Count()];
            string str = string.Empty;
            foreach (var prop in props) {
                // Builds "{0}|{1}|..." with one slot per property; string.Format renders null as
                // empty, e.g. values 5 and null give "5||".
                str = str + "{" + j.ToString() + "}|";
                obj[j] = prop.GetValue(this, null);
                j++;
            }
            return string.Format(str, obj).GetHashCode();
        }
    }
}
