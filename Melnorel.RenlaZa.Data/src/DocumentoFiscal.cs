/*
 * Holds an electronic fiscal document: its identification number, the CPU time it was closed and
 * its XML text. Equality and hashing follow the same reflective rule as the other data classes,
 * and here all four properties qualify.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class DocumentoFiscal
    {
        /// <summary>
        /// usado somente para o mapeamento interno do AutoMap
        /// </summary>
        public virtual int Id { get; set; }
        public virtual long NumeroIdentificacaoDocumento { get; set; }
        public virtual DateTime DataHoraCPUEncerramento { get; set; }
        public virtual string XML { get; set; }

        //Implementação dos métodos Equals() e GetHashCode() para realizar uma comparação entre instâncias do objeto baseada nos valores do objeto
        public override bool Equals(object obj)
        {
            if (this == obj) return true;
            // Same-reference shortcut first, then an exact runtime type match is required.
            if (obj == null || obj.GetType() != GetType()) return false;

            var props = GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);

            // XML is a string, so the whole document text is compared. Two null XML values match,
            // but null against text does not.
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
            // Sorted by name, the order is DataHoraCPUEncerramento, Id,
            // NumeroIdentificacaoDocumento, XML. With Id 7, number 120 and XML null, the formatted
            // text ends in "|7|120||", because a null becomes an empty slot.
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

            // The full XML text is part of the hashed string, so the cost of each call grows with
            // the document size.
            int hashCode = string.Format(format, args).GetHashCode();

            return hashCode;
        }
    }
}
