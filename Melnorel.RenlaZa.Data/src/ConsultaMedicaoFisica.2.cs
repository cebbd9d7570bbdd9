/*
 * Records one measurement query for a movement date, shift and PDV. It holds when the query was
 * made and when reading finished, how the measurement was taken, error and opening flags, and a
 * set of ItemConsultaMedicaoFisica. The constructor fills Itens with an empty ordered set, and two
 * computed properties turn NumeroPDV and TipoMedicao into display text. Equality and hash use
 * reflection over the primitive, string and DateTime properties. They include TipoMedicaoNumerico
 * and both display strings, but leave out Itens and the TipoMedicao enum itself.
 */
using Iesi.Collections.Generic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class ConsultaMedicaoFisica
    {
        public ConsultaMedicaoFisica()
        {
            // Starts Itens empty rather than null. Assignment through the setter can still replace
            // it.
            this.Itens = new OrderedSet<ItemConsultaMedicaoFisica>();
        }

        public virtual int Id { get; set; }
        public virtual DateTime DataMovimento { get; set; }
        public virtual DateTime DataHoraConsulta { get; set; }
        public virtual DateTime DataHoraTerminoLeitura { get; set; }
        public virtual int NumeroPDV { get; set; }
        public virtual int Turno { get; set; }
        public virtual Iesi.Collections.Generic.ISet<ItemConsultaMedicaoFisica> Itens { get; set; }
        public virtual TiposMedicaoTanque TipoMedicao { get; set; }

        /// <summary>
        /// The cast is unchecked in both directions, so any short is accepted even when it has no
        /// matching TiposMedicaoTanque member.
        /// </summary>
        public virtual short TipoMedicaoNumerico
        {
            get { return (short)this.TipoMedicao; }
            set { this.TipoMedicao = (TiposMedicaoTanque)value; }
        }

        public virtual bool ErroLeituraOnline { get; set; }

        public virtual bool MedicaoAberturaTurno { get; set; }

        #region Propriedades Calculadas
        /// <summary>
        /// Propriedade calculada que traz o numero do PDV
        /// </summary>
        public virtual string NumeroPDVTratado
        {
            get
            {
                // Zero or negative PDV numbers show as empty text: 0 gives "", and 12 gives "12".
                if (NumeroPDV <= 0)
                    return String.Empty;
                return this.NumeroPDV.ToString();
            }
        }

        /// <summary>
        /// Propriedade calculada que retorna a descricao da medição.
        /// </summary>
        public virtual string DescricaoTipoMedicao
        {
            get
            {
                // DigitacaoFechamentoCaixa and ViaMedidorFechamentoCaixa both show as "Abertura",
                // so this text cannot tell them apart. Any value without a case, including numbers
                // set through TipoMedicaoNumerico, gives an empty string.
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
                    default:
                        return String.Empty;
                }
            }
        }
        #endregion

        #region Equals e GetHashCode
        /// <summary>
        /// Implementação do método Equals
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (Object.ReferenceEquals(this, obj))
            {
                return true;
            }

            // Runtime types must match exactly, so a derived-type instance never equals an
            // instance of this type.
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }

            // Compares Id, the three DateTime values, NumeroPDV, Turno, TipoMedicaoNumerico, both
            // flags and the two display strings. Itens and the enum property are skipped.
            foreach (var property in GetType().GetProperties().Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
                new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object ownValue = property.GetValue(this, null);
                object otherValue = property.GetValue(obj, null);

                if (ownValue != null && otherValue != null)
                {
                    // DateTime values compare by ticks, so DataHoraConsulta and
                    // DataHoraTerminoLeitura must match to the tick.
                    if (!ownValue.Equals(otherValue))
                        return false;

                    continue;
                }

                // Only the two display strings could be null here, and their getters never return
                // null.
                if ((ownValue == null && otherValue != null) || (ownValue != null && otherValue == null))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Implementação do método GetHashCode()
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // The display strings are hashed alongside the values they come from. This adds no new
            // information but keeps the property set identical to the one Equals uses.
            var properties = GetType().GetProperties().Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive ||
                new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            String format = String.Empty;

            var args = new object[properties.Count()];
            int i = 0;
            foreach (var property in properties)
            {
                format += "{" + i + "}|";
                args[i] = property.GetValue(this, null);
                i++;
            }

            // The three dates become text through the current culture, so the hash is stable only
            // while the culture stays the same.
            return String.Format(format, args).GetHashCode();
        }

        #endregion


    }
}
