/*
 * Describes an operation nature: two descriptions, a movement type, and flags for NotaAvulsa,
 * Ativo, ProcessaDescontoAcrescimo, GeraCreditoEntrada and Devolucao. Equals and GetHashCode
 * compare by reflection the Id, descriptions, flags and TipoMovimentoNaturezaOperacaoNumerica. The
 * enum property itself is skipped because an enum is not primitive.
 */
using System;
using System.Linq;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class NaturezaOperacao
    {        
        public virtual int Id { get; set; }

        public virtual string Descricao { get; set; }

        public virtual string DescricaoImpressao { get; set; }

        public virtual TipoMovimentoNaturezaOperacao TipoMovimentoNaturezaOperacao { get; set; }

        /// <summary>
        /// Short mirror of TipoMovimentoNaturezaOperacao and the form equality and hashing see. The
        /// setter casts without a range check, so any short is stored.
        /// </summary>
        public virtual short TipoMovimentoNaturezaOperacaoNumerica
        {
            get { return (short)TipoMovimentoNaturezaOperacao; }
            set { TipoMovimentoNaturezaOperacao = (TipoMovimentoNaturezaOperacao)value; }
        }

        public virtual bool NotaAvulsa { get; set; }

        public virtual bool Ativo { get; set; }

        public virtual bool ProcessaDescontoAcrescimo { get; set; }

        /// <summary>
        /// Indica se a natureza de operação gera crédito de entrada.
        /// </summary>
        public virtual bool GeraCreditoEntrada { get; set; }

        public virtual bool Devolucao { get; set; }

        /// <summary>
        /// Needs the exact runtime type, then all nine compared values must match. Two natures that
        /// differ only in DescricaoImpressao or Ativo are not equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            if (obj == null || obj.GetType() != GetType())
                return false;
            else
            {
                var propertyInfos = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                foreach (var item in propertyInfos.Cast<System.Reflection.PropertyInfo>()
                    .Where(p => p.PropertyType.IsPrimitive ||
                    new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
                {
                    var valualeThis = item.GetValue(this, null);
                    var valueObj = item.GetValue(obj, null);
                    if (valualeThis != null && valueObj != null)
                    {
                        if (!(valualeThis.Equals(valueObj)))
                            return false;
                    }
                    else
                    {
                        if (!(valualeThis == null && valueObj == null) && ((valualeThis == null && valueObj != null) || (valualeThis != null && valueObj == null)))
                            return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Sorted by name, the slots run from Ativo through Descricao, DescricaoImpressao,
        /// Devolucao, GeraCreditoEntrada, Id, NotaAvulsa and ProcessaDescontoAcrescimo to
        /// TipoMovimentoNaturezaOperacaoNumerica. This gives text like "True|X|...", with bools as
        /// True or False and null descriptions as empty slots.
        /// </summary>
        public override int GetHashCode()
        {
            var properties = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                    .Cast<System.Reflection.PropertyInfo>()
                    .Where(p => (p.PropertyType.IsPrimitive ||
                    new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
                    .OrderBy(p => p.Name);

            var format = string.Empty;
            var values = new object[properties.Count()];

            int i = 0;
            foreach (var item in properties)
            {
                format += "{" + i.ToString() + "}|";
                values[i] = item.GetValue(this, null);
                i += 1;
            }

            return string.Format(format, values).GetHashCode();
        }
    }
}
