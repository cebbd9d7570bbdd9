/*
 * Ticket product record holding a code, description, branch and type, with value equality worked
 * out by reflection. Every declared property is an int or a string, so Equals and GetHashCode
 * cover all five of them.
 */
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class ProdutoTicketCar
    {
        public virtual int Id { get; set; }
        public virtual int CodigoTicket { get; set; }
        //Descrição do produto.
        public virtual string Descricao { get; set; }
        //Ramo do produto.
        public virtual int Ramo { get; set; }
        //Tipo do produto.
        public virtual int Tipo { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) { return true; }
            if (obj == null || obj.GetType() != GetType()) { return false; }
            foreach (var propertyInfo in GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                var valueOfThisObject = propertyInfo.GetValue(this, null);
                var valueToCompareTo = propertyInfo.GetValue(obj, null);

                // Descricao is the only property here that can be null; when both sides hold null,
                // the check below passes and the loop continues.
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
            // Sorted by name, the order is CodigoTicket, Descricao, Id, Ramo, Tipo. So
            // CodigoTicket 10, Descricao "Cafe", Id 3, Ramo 1 and Tipo 2 hash the text
            // "10|Cafe|3|1|2|".
            var properties = GetType().GetProperties().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name);
            var stringFormatCode = string.Empty;
            var values = new object[properties.Count()];
            var i = 0;

            foreach (var pi in properties)
            {
                stringFormatCode += "{" + i + "}|";
                values[i] = pi.GetValue(this, null);
                i++;
            }

            // A null Descricao leaves an empty slot, as in "10||3|1|2|". Objects that are equal
            // yield the same text and so the same hash, which keeps the two methods consistent for
            // sets and dictionaries.
            return string.Format(stringFormatCode, values).GetHashCode();
        }
    }
}
