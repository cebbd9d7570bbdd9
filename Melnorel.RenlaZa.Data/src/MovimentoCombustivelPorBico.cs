/*
 * Holds a nozzle's figures for a date and shift, with CaixaAberto, PFWinId, a last-update
 * timestamp and the row's creation type. Equals and GetHashCode compare by reflection every public
 * primitive, string and DateTime property, so all the doubles and dates count. The Bico reference
 * and the enum TipoCriacaoLinha are skipped, and the enum's short mirror is compared instead.
 */
using System;
using System.Linq;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class MovimentoCombustivelPorBico
    {
        #region Propriedades Mapeadas
        public virtual int Id { get; set; }

        public virtual Bico Bico { get; set; }

        public virtual DateTime DataMovimento { get; set; }

        public virtual short TurnoMovimento { get; set; }

        public virtual double TotalAfericoes { get; set; }

        public virtual double QuantidadeVariacaoPorManutencao { get; set; }

        public virtual double EncerranteFinalTurnoAnterior { get; set; }

        public virtual double EncerranteFinal { get; set; }

        public virtual double QuantidadeTotalVendidaSemAutomacao { get; set; }

        public virtual bool CaixaAberto { get; set; }
        
        public virtual int PFWinId { get; set; }

        public virtual DateTime DataHoraUltimaAtualizacao { get; set; }

        public virtual TiposCriacaoLinhaMovimentoBico TipoCriacaoLinha { get; set; }

        /// <summary>
        /// Short form of TipoCriacaoLinha and the form equality sees. The setter casts unchecked,
        /// so any short is stored.
        /// </summary>
        public virtual short TipoCriacaoLinhaNumerico
        {
            get { return (short)TipoCriacaoLinha; }
            set { TipoCriacaoLinha = (TiposCriacaoLinhaMovimentoBico)value; }
        }
        #endregion

        /// <summary>
        /// Doubles are compared exactly, so EncerranteFinal values of 1000.0 and 1000.0000001 make
        /// two rows unequal. DataHoraUltimaAtualizacao is compared too, so a row before and after
        /// its timestamp changes is not equal.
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
        /// Sorted by name, CaixaAberto fills slot {0} and TurnoMovimento the last of twelve.
        /// Doubles and dates are formatted with the current culture before the joined text is
        /// hashed.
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
