using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Product stock at the start of the day, shaped like the fuel record. Reflected equality
    /// covers Id, Quantidade, DataHoraPrimeiroDocumentoECFEstabelecimento, ReplicarParaPFWin and
    /// HashCodePAFECF; Produto is not compared.
    /// </summary>
    public class EstoqueProdutoInicioDia
    {
        public virtual int Id
        {
            get;
            set;
        }

        /// <summary>
        /// Indica com qual produto está relacionado o estoque do início do dia.
        /// </summary>
        public virtual Produto Produto
        {
            get;
            set;
        }

        /// <summary>
        /// Quantidade do início do dia.
        /// </summary>
        public virtual Double Quantidade
        {
            get;
            set;
        }

        /// <summary>
        /// Indica a data e hora do primeiro documento não cancelado, de espécie ECF Estabelecimento (venda), realizado.
        /// </summary>
        public virtual DateTime DataHoraPrimeiroDocumentoECFEstabelecimento
        {
            get;
            set;
        }

        /// <summary>
        /// Indica se o item deve ser replicado diretamente para o PFWin.
        /// </summary>
        public virtual Boolean ReplicarParaPFWin
        {
            get;
            set;
        }

       /// <summary>
        /// Hash do conteúdo do registro para controle de integridade do PAF-ECF
        /// </summary>
        public virtual Int32 HashCodePAFECF
        {
            get;
            set;
        }
        public override bool Equals(object obj)
        {
            if (this == obj) return true;
            if (obj == null || obj.GetType() != this.GetType()) return false;

            // Quantidade is compared with double.Equals, so 2.3 and a computed 2.2999999999999998
            // count as different.
            foreach (var property in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] {
                typeof(string),
                typeof(DateTime), 
                typeof(TimeSpan)}.Contains(p.PropertyType)))
            {
                var valueThis = property.GetValue(this, null);
                var valueOther = property.GetValue(obj, null);

                if (valueThis != null && valueOther != null)
                {
                    if (valueThis.Equals(valueOther))
                        continue;
                    else
                        return false;
                }
                else
                {
                    if ((valueThis == null && valueOther != null) || (valueThis != null && valueOther == null))
                        return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            // The hash reads the same property set as Equals, which keeps equal records hashing
            // alike. Sorting by name fixes each value's slot in the joined text.
            var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] {
                typeof(string), 
                typeof(DateTime), 
                typeof(TimeSpan)}.Contains(p.PropertyType)).OrderBy(p => p.Name);

            var format = String.Empty;
            var parms = new Object[properties.Count()];

            var i = 0;

            foreach (var prop in properties)
            {
                format += "{" + i + "}|";
                parms[i] = prop.GetValue(this, null);

                i += 1;
            }

            return String.Format(format, parms).GetHashCode();
        }
    }
}
