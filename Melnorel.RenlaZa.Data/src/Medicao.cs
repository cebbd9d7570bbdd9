/*
 * Holds a physical tank reading and works out, from the linked tank's treated capacity, how much
 * room is left and how full the tank is, as a number and as text. MedicaoTanque is a separate
 * plain holder of current and complementary volume. Equality and hashing compare values through
 * reflection and look only at public properties whose type is primitive, String, DateTime or
 * TimeSpan. So navigation objects and nullable fields such as Quantidade or DataInclusao never
 * take part directly, while the computed VolumeComplementar, Percentual and PercentualTexto do.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class MedicaoFisica
    {
        public virtual int Id { get; set; }
        public virtual int PFWinId { get; set; }
        public virtual Tanque Tanque { get; set; }
        public virtual Combustivel Combustivel { get; set; }
        public virtual DateTime DataMovimento { get; set; }
        public virtual int IdTurno { get; set; }
        public virtual Double? Quantidade { get; set; }
        public virtual Double? Densidade { get; set; }
        public virtual Double? LeituraCM { get; set; }
        public virtual Nullable<DateTime> DataInclusao { get; set; }
        public virtual Caixa Caixa { get; set; }
        public virtual SituacoesReplicacaoParaPFWin SituacaoReplicacaoParaPFWin { get; set; }
        /// <summary>
        /// Exposes the enum as Int16 for storage; the casts do not check that the number is a
        /// defined member of SituacoesReplicacaoParaPFWin.
        /// </summary>
        public virtual Int16 SituacaoReplicacaoParaPFWinNumerica
        {
            get { return (Int16)SituacaoReplicacaoParaPFWin; }
            set { SituacaoReplicacaoParaPFWin = (SituacoesReplicacaoParaPFWin)value; }
        }

        /// <summary>
        /// Indica se a medição pode ter o volume editado. Campo utilizado na forma de operação de lançar volume.
        /// </summary>
        public virtual Boolean PodeEditarVolume { get; set; }

        /// <summary>
        /// Indica se foi lida através de um medidor eletrônico.
        /// </summary>
        public virtual Boolean LidaAtravesMedidorEletronico { get; set; }

        /// <summary>
        /// Free space is treated capacity minus quantity, with a null quantity counted as 0 and a
        /// negative result clamped to 0; without a tank or tank type it is 0. Example: capacity
        /// 15000 and quantity 6000 give 9000, while quantity 16000 gives 0.
        /// </summary>
        public virtual Double VolumeComplementar
        {
            get
            {
                if (Tanque != null && Tanque.Tipo != null)
                {
                    double retorno = Tanque.Tipo.CapacidadeTratada - Quantidade.GetValueOrDefault();
                    if (retorno < 0) { retorno = 0; }
                    return retorno;
                }
                return 0;
            }
        }
        
        /// <summary>
        /// Informa o percentual cheio (volume atual).
        /// </summary>
        public virtual Double Percentual
        {
            get
            {
                // A zero complement covers both a full or overfilled tank and a reading with no
                // tank or type, so both report 100.
                if (VolumeComplementar <= 0)
                {
                    return 100;
                }
                else if (Quantidade != null)
                {
                    // Here the complement equals capacity minus quantity, so the divisor is the
                    // capacity; 6000 of 15000 gives 6000*100/15000 = 40.0, rounded to one decimal
                    // with Math.Round's default midpoint-to-even rule.
                    double divisor = VolumeComplementar + (double)Quantidade;

                    return Math.Round(((double)Quantidade * 100) / divisor, 1);
                }

                // Reached only when there is free space but no quantity.
                return 0;
            }
        }

        /// <summary>
        /// Informa o percentual cheio em formato texto (ex. 45%).
        /// </summary>
        public virtual String PercentualTexto
        {
            get
            {
                // Double.ToString uses the current culture, so 45.5 may appear as "45,5%".
                return Percentual.ToString() + "%";
            }
        }

        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }

            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }

            // Nullable types and enums are not primitive, so Quantidade, Densidade, LeituraCM,
            // DataInclusao and the enum property are skipped; the Int16 mirror of the enum is
            // compared instead.
            var properties = from p in this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>()
                             where p.PropertyType.IsPrimitive || (new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)
                             select p;

            foreach (PropertyInfo property in properties)
            {
                var val1 = property.GetValue(this, null);

                var val2 = property.GetValue(obj, null);

                if (val1 != null && val2 != null)
                {
                    if (!object.Equals(val1, val2))
                    {
                        return false;
                    }
                }
                else if ((val1 == null && val2 != null) || (val1 != null && val2 == null))
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            // Sorting by name fixes the order, so equal objects build the same text; Id 3 and
            // IdTurno 1, which sort next to each other, contribute "3|1|", and a null string
            // formats as empty.
            var properties = from p in this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Cast<PropertyInfo>()
                             where p.PropertyType.IsPrimitive || (new Type[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)
                             orderby p.Name ascending
                             select p;
            var mask = string.Empty;
            var values = new object[properties.Count()];
            int index = 0;
            foreach (PropertyInfo property in properties)
            {
                mask += "{" + index + "}|";
                values[index] = property.GetValue(this, null);
                index++;
            }
            // Doubles and dates are formatted with the current culture, so the text, and thus the
            // hash, depends on the culture in effect.
            return string.Format(mask, values).GetHashCode();
        }
    }

    /// <summary>
    /// No Equals or GetHashCode override here, so instances compare by reference.
    /// </summary>
    public class MedicaoTanque
    {
        public virtual int Id { get; set; }
        public virtual String CodigoAutomacaoTanque { get; set; }
        public virtual Double VolumeAtual { get; set; }
        public virtual Double VolumeComplementar { get; set; }
        public virtual Tanque Tanque { get; set; }
    }
}
