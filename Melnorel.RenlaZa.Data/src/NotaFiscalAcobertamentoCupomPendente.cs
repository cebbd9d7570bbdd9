/*
 * Represents a cover invoice still pending for a receipt, with a set of items and a total. The
 * constructor starts Itens as an empty ordered set, so a new instance has a non-null collection
 * unless another value is assigned later. Equality and hashing look only at primitive, string and
 * DateTime properties, so the items take no part: two pending invoices with the same header values
 * are equal whatever their items.
 */
using System;
using System.Linq;
using Iesi.Collections.Generic;
namespace Melnorel.RenlaZa.Data {
    
    public class NotaFiscalAcobertamentoCupomPendente {
        
        public NotaFiscalAcobertamentoCupomPendente() {
            // OrderedSet keeps items in the order they were added and, as a set, ignores an item
            // that is already present by its Equals.
            this.Itens = new OrderedSet<ItemNotaFiscalAcobertamentoCupomPendente>();
        }
        
        public virtual int Id {
            get; set;
        }
        
        public virtual int Numero {
            get; set;
        }
        
        public virtual string Serie {
            get; set;
        }
        
        public virtual DateTime DataHoraCPU {
            get; set;
        }
        
        public virtual DateTime DataEmissao {
            get; set;
        }
        
        public virtual int Turno {
            get; set;
        }
        
        public virtual short NumeroPDV {
            get; set;
        }
        
        public virtual string CPF_CNPJ {
            get; set;
        }
        
        /// <summary>
        /// The setter lets the whole collection be replaced, including by null.
        /// </summary>
        public virtual ISet<ItemNotaFiscalAcobertamentoCupomPendente> Itens {
            get; set;
        }
        
        /// <summary>
        /// Stored separately: nothing here sums Itens into it, so it can differ from the items if
        /// it is set apart from them.
        /// </summary>
        public virtual double ValorTotal {
            get; set;
        }
        
        public virtual bool CupomImpresso {
            get; set;
        }

        #region Overrides

        public override bool Equals(object obj) {
            return (this == obj) || (((obj != null) &&
                        (obj.GetType().Equals(GetType()))) &&
                        (from p in GetType().GetProperties().Cast<System.Reflection.PropertyInfo>() where p.PropertyType.IsPrimitive || new[] {typeof(string), typeof(System.DateTime), typeof(System.TimeSpan)}.Contains(p.PropertyType) select p).All(p => Equals(p.GetValue(this, null), p.GetValue(obj, null))));
        }
        
        public override int GetHashCode() {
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
