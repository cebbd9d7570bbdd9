/*
 * Names a phone carrier by code and name and keeps a list of its top-up products. Equality and
 * hashing compare Id, Codigo and Nome by reflection; the product list is ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Melnorel.RenlaZa.Data {
    
    public class OperadoraTelefonia {
        
        public virtual int Id {
            get; set;
        }
        
        public virtual string Codigo {
            get; set;
        }
        
        public virtual string Nome {
            get; set;
        }

        /// <summary>
        /// No constructor creates this list, so it is null until assigned.
        /// </summary>
        public virtual List<ProdutoRecargaTelefone> Produtos {
            get; set;
        }

        #region Overrides

        /// <summary>
        /// Id is one of the compared values, so an instance whose Id is still 0 differs from one
        /// with the same code and name but a set Id.
        /// </summary>
        public override bool Equals(object obj) {
            return (this == obj) || (((obj != null) &&
                        (obj.GetType().Equals(GetType()))) &&
                        (from p in GetType().GetProperties().Cast<System.Reflection.PropertyInfo>() where p.PropertyType.IsPrimitive || new[] {typeof(string), typeof(System.DateTime), typeof(System.TimeSpan)}.Contains(p.PropertyType) select p).All(p => Equals(p.GetValue(this, null), p.GetValue(obj, null))));
        }
        
        public override int GetHashCode() {
            // Sorted by name, the values are Codigo, Id and Nome: a carrier with Codigo "A1", Id 5
            // and a null Nome formats as "A1|5||".
            var props = from p in GetType().GetProperties().Cast<System.Reflection.PropertyInfo>() where p.PropertyType.IsPrimitive || new[] {typeof(string), typeof(System.DateTime), typeof(System.TimeSpan)}.Contains(p.PropertyType) orderby p.Name select p;
            string formatString = string.Empty;
            object[] obData = new object[props.Count()];
            int x = 0;
            foreach (System.Reflection.PropertyInfo prop in props) {
                formatString += "{" + x + "}|";
                obData[x] = prop.GetValue(this, null);
                x++;
            }             
            return string.Format(formatString, obData).GetHashCode();
        }
        
        #endregion
    }
}
