/*
 * Holds the opening quantity of a product or fuel for a reference day, together with the price in
 * force and the time the row was last updated. Equality and hashing use Id, DataReferencia,
 * Quantidade, PrecoVigenteMomento and DataHoraAtualizacao. Which Produto or Combustivel the row
 * belongs to is not compared.
 */
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class EstoqueInicialDiario
    {
        public virtual int Id { get; set; }

        public virtual DateTime DataReferencia { get; set; }

        public virtual Produto Produto { get; set; }

        public virtual Combustivel Combustivel { get; set; }

        public virtual double Quantidade { get; set; }

        public virtual double PrecoVigenteMomento { get; set; }

        public virtual DateTime DataHoraAtualizacao { get; set; }

        //Implementação dos métodos Equals() e GetHashCode() para realizar uma comparação entre instâncias do objeto baseada nos valores do objeto
        public override bool Equals(object obj)
        {
            if (this == obj) return true;
            if (obj == null || obj.GetType() != GetType()) return false;

            var props = GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);

            // Produto and Combustivel are class types and are skipped, so rows for different items
            // with equal Id and values compare equal.
            foreach (var prop in props.Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
                                                                                          (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)))
            {
                object valOriginal = prop.GetValue(this, null);
                object valOutroObj = prop.GetValue(obj, null);

                if (valOriginal != null && valOutroObj != null)
                {
                    if (!valOriginal.Equals(valOutroObj))
                        return false;
                }
                else if (!(valOriginal == null && valOutroObj == null) || (valOriginal != null && valOutroObj == null)) return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // DateTime values enter the hashed text through the current culture's default format,
            // which stops at whole seconds. Two update times that differ only in milliseconds are
            // unequal but still hash alike.
            var props = GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                        .Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
                                                                      (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType))
                        .OrderBy(x => x.Name);

            string format = string.Empty;
            object[] args = new object[props.Count()];

            int i = 0;

            foreach (System.Reflection.PropertyInfo p in props)
            {
                format += "{" + i.ToString() + "}|";
                args[i] = p.GetValue(this, null);
                i++;
            }

            int hashCode = string.Format(format, args).GetHashCode();

            return hashCode;
        }
    }
}
