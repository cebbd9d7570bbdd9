/*
 * Groups the cash-withdrawal (Sangria) records of one collection with its issuing Caixa, time,
 * count and total, and exposes a formatted id plus date and time strings for display. Equality and
 * hashing read every public primitive, string or DateTime property, including the three computed
 * strings, and skip CaixaEmissao and ListaSangrias.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class ColetaSangria
    {
        /// <summary>
        /// Identificação da coleta de sangria
        /// </summary>
        public virtual int Id { get; set; }
        /// <summary>
        /// Data da Emissão da coleta.
        /// </summary>
        public virtual DateTime DataHoraEmissaoCPU { get; set; }
        /// <summary>
        /// Caixa Emitido.
        /// </summary>
        public virtual Caixa CaixaEmissao { get; set; }
        public virtual Iesi.Collections.Generic.ISet<Sangria> ListaSangrias { get; set; }
        /// <summary>
        /// Informaca para nao precisar calcular todas as vezes dentro da coleta uma sangria, campo GRANDETOTAL.
        /// </summary>
        public virtual int QuantidadeSangrias { get; set; }
        public virtual Double ValorTotal { get; set; }
        /// <summary>
        /// Starts every new instance with an empty OrderedSet, so ListaSangrias is not null unless
        /// replaced and keeps insertion order.
        /// </summary>
        public ColetaSangria()
        {
            ListaSangrias = new Iesi.Collections.Generic.OrderedSet<Sangria>();
        }
        /// <summary>
        /// Pads Id to six digits: 42 gives "000042", while 1234567 stays "1234567" because the
        /// format only pads and never cuts.
        /// </summary>
        public virtual string IdFormatado
        {
            get
            {
                return Id.ToString("000000");
            }
        }
        /// <summary>
        /// This and HoraEmissao use the current culture's short date and time patterns, so their
        /// text, and the hash built from them, vary with the culture.
        /// </summary>
        public virtual string DataEmissao
        {
            get
            {
                return DataHoraEmissaoCPU.ToShortDateString();                
            }
        }
        public virtual string HoraEmissao
        {
            get
            {
                return DataHoraEmissaoCPU.ToShortTimeString();
            }
        }

        /// <summary>
        /// Compares by exact type and the selected property values. IdFormatado, DataEmissao and
        /// HoraEmissao derive from Id and DataHoraEmissaoCPU, so they add no condition beyond those
        /// two. Two collections with the same values but different withdrawals in ListaSangrias are
        /// equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;
            if ((obj == null) || (obj.GetType() != GetType())) return false;

            System.Reflection.PropertyInfo[] props = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (PropertyInfo p in props.Cast<PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive) || (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)))
            {
                object value1 = p.GetValue(this, null);
                object value2 = p.GetValue(obj, null);
                if (value1 != null && value2 != null)
                {
                    if (value1.Equals(value2) == false)
                    {
                        return false;
                    }
                }
                else if ((value1 == null && value2 != null) || (value1 != null && value2 == null))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Hashes a name-ordered "{0}|{1}|..." text of the same properties, so the result changes
        /// whenever Id, the emission time, the count or the total is set.
        /// </summary>
        public override int GetHashCode()
        {
            IEnumerable<PropertyInfo> props = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>().Where(p =>
                                                (p.PropertyType.IsPrimitive) ||
                                                (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType))
                                                .OrderBy(p => p.Name);

            string mask = string.Empty;
            object[] maskObjects = new object[props.Count()];
            int j = 0;
            foreach (PropertyInfo p in props)
            {
                mask += "{" + j.ToString() + "}|";
                maskObjects[j] = p.GetValue(this, null);
                j++;
            }

            return string.Format(mask, maskObjects).GetHashCode();
        }

    }
}
