/*
 * Records one payment-type amount on a cash register and adds read-only grid values: the type's
 * id, credit and debit flags, and a text brush. Equals compares Id, Valor, IdTipoModalidadeCaixa,
 * Credito and Debito by reflection. GetHashCode takes a shorter route while the shared CacheDados
 * flag is set.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Data;
using System.Linq;
using System.Windows.Media;

namespace Melnorel.RenlaZa.Data
{
    public class ModalidadeCaixa
    {
        #region Propriedades
        public virtual int Id { get; set; }

        public virtual TipoModalidadeCaixa TipoModalidadeCaixa { get; set; }

        public virtual Caixa Caixa { get; set; }

        public virtual double Valor { get; set; }        
        #endregion 

        #region Mapeamentos Para Grid
        /// <summary>
        /// Returns 0 when no type is set, so the grid always gets a number.
        /// </summary>
        public virtual int IdTipoModalidadeCaixa
        {
            get
            {
                return (this.TipoModalidadeCaixa != null ? this.TipoModalidadeCaixa.Id : 0);
            }
        }
        /// <summary>
        /// False when TipoModalidadeCaixa is null. If the nature is neither credit nor debit,
        /// Credito and Debito are both false.
        /// </summary>
        public virtual bool Credito
        {
            get
            {
                bool p_Retorno =
                    (this.TipoModalidadeCaixa != null &&
                    this.TipoModalidadeCaixa.NaturezaFinanceira == Melnorel.RenlaZa.Data.Enum.NaturezasFinanceiras.Credito);

                return p_Retorno;
            }
        }
        public virtual bool Debito
        {
            get
            {
                bool p_Retorno =
                    (this.TipoModalidadeCaixa != null &&
                    this.TipoModalidadeCaixa.NaturezaFinanceira == Melnorel.RenlaZa.Data.Enum.NaturezasFinanceiras.Debito);

                return p_Retorno;
            }
        }
        /// <summary>
        /// Blue only for credit; debit, a missing type or any other nature gets red. Brush is not a
        /// compared type, so this never affects equality.
        /// </summary>
        public virtual System.Windows.Media.Brush Forecolor
        {
            get
            {
                return (this.Credito ? Brushes.Blue : Brushes.Red);
            }
        }
        #endregion

        /// <summary>
        /// Ignores the grid flag and the Caixa reference. It needs the exact runtime type and equal
        /// Id, Valor, IdTipoModalidadeCaixa, Credito and Debito, and two null values count as
        /// equal.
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
        /// While CacheDados.ExibindoGridModalidadesCaixa is true, Id 42 hashes to 42. Without an
        /// Id, type 3 hashes the text "3". Any other case, including a false flag,
        /// falls through to hashing Credito, Debito, Id, IdTipoModalidadeCaixa and Valor, sorted by
        /// name.
        /// </summary>
        public override int GetHashCode()
        {
            if (CacheDados.ExibindoGridModalidadesCaixa)
            {
                //Caso tenha id, id já é suficiente.
                if (Id > 0)
                    return Id;
                else
                {
                    //Para outros casos usa tipomodalidadecaixa.id
                    if (this.TipoModalidadeCaixa != null && this.TipoModalidadeCaixa.Id > 0)
                        return string.Format("{0}", this.TipoModalidadeCaixa.Id).GetHashCode();
                }
            }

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
