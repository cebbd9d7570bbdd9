/*
 * Records one tank measurement query: movement date, query and read-end times, PDV number, shift,
 * how the measurement was taken and its item set. Two derived strings format the PDV number and
 * the measurement type for display. Equality by reflection covers primitive, string, DateTime and
 * TimeSpan properties. Those include TipoMedicaoNumerico and both derived strings, but not the
 * enum itself or Itens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Iesi.Collections.Generic;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class ConsultaMedicaoFisica
    {
        public ConsultaMedicaoFisica()
        {
            // Starts with an empty OrderedSet so items can be added at once and keep insertion
            // order.
            this.Itens = new OrderedSet<ItemConsultaMedicaoFisica>();
        }
        #region Getters/Setters
        public virtual Int32 Id { get; set; }
        public virtual DateTime DataMovimento { get; set; }
        public virtual DateTime DataHoraConsulta { get; set; }
        public virtual DateTime DataHoraTerminoLeitura { get; set; }
        public virtual Int32 NumeroPDV { get; set; }
        public virtual Int32 Turno { get; set; }
        public virtual Iesi.Collections.Generic.ISet<ItemConsultaMedicaoFisica> Itens { get; set; }

        public virtual TiposMedicaoTanque TipoMedicao { get; set; }
        /// <summary>
        /// Int16 mirror of TipoMedicao; casting back accepts any short, and values with no named
        /// member fall to the default branch of DescricaoTipoMedicao.
        /// </summary>
        public virtual Int16 TipoMedicaoNumerico { get => (Int16)TipoMedicao; set => TipoMedicao = (TiposMedicaoTanque)value; }

        public virtual Boolean ErroLeituraOnline { get; set; }
        public virtual Boolean MedicaoAberturaTurno { get; set; }

        public virtual String NumeroPDVTratado
        {
            get
            {
                // Zero or negative gives an empty string: 3 gives "3", and 0 gives "".
                if (NumeroPDV > 0) return NumeroPDV.ToString();
                else return String.Empty;
            }
        }

        public virtual String DescricaoTipoMedicao
        {
            get
            {
                // Both DigitacaoFechamentoCaixa and ViaMedidorFechamentoCaixa map to "Abertura";
                // anything not listed, including undefined numbers, yields an empty string.
                switch (TipoMedicao)
                {
                    case TiposMedicaoTanque.ViaMedidor:
                        return "Medidor";
                    case TiposMedicaoTanque.DigitacaoFechamentoCaixa:
                        return "Abertura";
                    case TiposMedicaoTanque.ViaMedidorFechamentoCaixa:
                        return "Abertura";
                    case TiposMedicaoTanque.ConsultaEstoqueEscritural:
                        return "Escritural";
                    default: return String.Empty;
                }
            }
        }
        #endregion

        //sobrescrevendo acessadores equals e hashcode para validação de dados duplicatas (com problema operador '=' == ainda funcionando como do referenceCode e não do GetHashCode(), ideal sobrescrever o operador '=' tb
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj == null || obj.GetType() != GetType())
            {
                return false;
            }

            var properties = GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            // Because the derived strings are public string properties they are compared too; they
            // only follow NumeroPDV and TipoMedicao, so they never change the outcome on their
            // own.
            foreach (var prop in (from p in properties.Cast<System.Reflection.PropertyInfo>()
                                  where p.PropertyType.IsPrimitive ||
                                        new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)
                                  select p))
            {
                var val1 = prop.GetValue(this, null);
                var val2 = prop.GetValue(obj, null);

                if (val1 != null && val2 != null)
                {
                    if (!val1.Equals(val2))
                    {
                        return false;
                    }
                }
                else if (val1 != null || val2 != null)
                {
                    // Only reached with exactly one null, which is a mismatch.
                    if ((val1 == null && val2 != null) || (val1 != null && val2 == null))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            var properties = GetType()
                .GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                .Cast<System.Reflection.PropertyInfo>()
                .Where(p =>
                    p.PropertyType.IsPrimitive ||
                        new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            var format = String.Empty;
            var args = new Object[properties.Count()];
            var index = 0;

            foreach (var prop in properties)
            {
                // Eleven properties pass the filter, so the format runs from {0} to {10}, ordered
                // by property name.
                format += "{" + index + "}" + "|";
                args[index] = prop.GetValue(this, null);

                index++;
            }

            // Itens is excluded, so adding measurement items never changes the hash; the other
            // values must not change while the record sits in a hashed set.
            return String.Format(format, args).GetHashCode();
        }
    }
}
