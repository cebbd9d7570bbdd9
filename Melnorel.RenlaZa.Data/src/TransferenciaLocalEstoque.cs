/*
 * Records one stock movement of a product into or out of a stock location. It keeps the operation
 * kind as an enum with a numeric view and derives a signed quantity from it. Equals and
 * GetHashCode compare by reflection over properties typed primitive, string, DateTime or TimeSpan,
 * which leaves out Produto and LocalEstoque.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class TransferenciaLocalEstoque
    {
        public virtual int Id { get; set; }
        public virtual int PFWinId { get; set; }
        public virtual Produto Produto { get; set; }
        public virtual LocalEstoque LocalEstoque { get; set; }
        public virtual TiposOperacaoTransferenciaLocalEstoque TipoOperacao { get; set; }
        /// <summary>
        /// Casting a short to the enum does not check the value, so a number with no named member
        /// is kept as it is.
        /// </summary>
        public virtual short TipoOperacaoNumerico { get { return (short)this.TipoOperacao; } set { this.TipoOperacao = (TiposOperacaoTransferenciaLocalEstoque)value; } }
        public virtual double Quantidade { get; set; }
        public virtual bool ColocarNaFilaReplicacao { get; set; }
        /// <summary>
        /// EntradaNaPrateleira keeps the sign and every other operation type negates it, so a
        /// Quantidade of 5 on any other type gives -5.
        /// </summary>
        public virtual double QuantidadeRelativa { get { return this.TipoOperacao == TiposOperacaoTransferenciaLocalEstoque.EntradaNaPrateleira ? this.Quantidade : (this.Quantidade * (-1)); } }
        public virtual DateTime DataMovimento { get; set; }
        public virtual int Turno { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if (obj == null || obj.GetType() != GetType())
                return false;

            // The enum TipoOperacao is not primitive and is skipped. Its short view
            // TipoOperacaoNumerico, the computed QuantidadeRelativa and ColocarNaFilaReplicacao
            // are all read and compared.
            foreach (PropertyInfo prop in this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p =>
                    p.PropertyType.IsPrimitive ||
                    new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object value1 = prop.GetValue(this, null);
                object value2 = prop.GetValue(obj, null);

                if (value1 != null && value2 != null)
                {
                    if (!value1.Equals(value2))
                        return false;
                    else
                        continue;
                }
                else if (value1 == null && value2 != null || value1 != null && value2 == null)
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            // The key order by name is ColocarNaFilaReplicacao, DataMovimento, Id, PFWinId,
            // Quantidade, QuantidadeRelativa, TipoOperacaoNumerico, Turno, with each value
            // followed by |.
            IEnumerable<PropertyInfo> props = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p =>
                     p.PropertyType.IsPrimitive ||
                     new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);

            string stringFormat = string.Empty;
            object[] stringObjects = new object[props.Count()];

            int i = 0;
            foreach (PropertyInfo prop in props)
            {
                stringFormat += "{" + i.ToString() + "}|";
                stringObjects[i] = prop.GetValue(this, null);
                i++;
            }

            int hash = string.Format(stringFormat, stringObjects).GetHashCode();
            return hash;
        }

    }
}
