/*
 * Records one response to a tank reading request: when it started, when it ended, and the readings
 * it holds as items in insertion order. Equality and hashing use only the Id and the two
 * timestamps. Two responses with equal values but different item sets therefore count as equal.
 */
using System;
using System.Linq;
using Iesi.Collections.Generic;

namespace Melnorel.RenlaZa.Data
{
    public class RespostaPedidoLeituraTanques
    {
        public virtual int Id { get; set; }
        public virtual DateTime DataHoraInicio { get; set; }
        public virtual DateTime DataHoraFim { get; set; }
        public virtual ISet<ItemRespostaPedidoLeituraTanques> Itens { get; set; }

        public RespostaPedidoLeituraTanques()
        {
            // Starts with an empty ordered set, so items can be added to a new response without a
            // null check.
            Itens = new OrderedSet<ItemRespostaPedidoLeituraTanques>();
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            // The runtime types must match exactly, so an instance of a derived type never equals
            // a base instance.
            if (obj == null || obj.GetType() != this.GetType())
                return false;

            // Comparando propriedades publicas que não são referência

            var propriedades = this.GetType().GetProperties().Cast<System.Reflection.PropertyInfo>().Where(p =>
                p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var prop in propriedades)
            {
                var meuValor = prop.GetValue(this, null);
                var outroValor = prop.GetValue(obj, null);

                if (meuValor != null && outroValor != null)
                {
                    if (!meuValor.Equals(outroValor))
                        return false;
                }
                else if (meuValor == null && outroValor != null || meuValor != null && outroValor == null)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Name order puts DataHoraFim, DataHoraInicio and Id into "{0}|{1}|{2}|". A response with
        /// Id 7 formats as its two dates in the current culture, then "7|".
        /// </summary>
        public override int GetHashCode()
        {
            // Incluindo propriedades públicas na composição do HashCode

            var propriedades = this.GetType().GetProperties().Cast<System.Reflection.PropertyInfo>().Where(p =>
                p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).
                OrderBy(p => p.Name);

            var strFormat = string.Empty;
            var args = new object[propriedades.Count()];

            var idx = 0;
            foreach (var prop in propriedades)
            {
                strFormat += "{" + idx + "}|";
                args[idx] = prop.GetValue(this, null);
                idx++;
            }

            return string.Format(strFormat, args).GetHashCode();
        }
    }
}
