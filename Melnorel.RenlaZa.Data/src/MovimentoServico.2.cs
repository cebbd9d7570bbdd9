/*
 * Gives a service movement entity value-based equality: instances are equal when each public
 * property of primitive, string, DateTime or TimeSpan type matches. The hash uses the same
 * properties, so equal instances hash alike. The associations Servico, Funcionario and Venda take
 * part in neither method.
 */
using System;
using Newtonsoft.Json;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class MovimentoServico
    {
        #region Propriedades Gerenciadas ORM

        public virtual int Id { get; set; }
        public virtual DateTime DataMovimento { get; set; }
        public virtual int Turno { get; set; }
        public virtual int PDV { get; set; }
        public virtual int TipoVenda { get; set; }
        public virtual double Quantidade { get; set; }
        public virtual double PrecoUnitario { get; set; }
        public virtual double ValorTotal { get; set; }
        public virtual double ValorComissao { get; set; }
        public virtual double PercentualComissao { get; set; }
        public virtual DateTime DataInclusao { get; set; }

        #region Associações

        public virtual Servico Servico { get; set; }
        public virtual Funcionario Funcionario { get; set; }
        public virtual Venda Venda { get; set; }

        #endregion

        #endregion


        #region Overrides

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            // Exact runtime types must match, so a derived-type instance is never equal to one of
            // this type.
            if (obj == null || (obj.GetType() != this.GetType())) return false;

            var retorno = true;

            // Eleven properties pass the filter, all value types. Their boxed values are never
            // null, so only the Equals test below decides the result.
            var properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var info in properties)
            {
                var valueThis = info.GetValue(this, null);
                var valueTo = info.GetValue(obj, null);

                if (valueThis != null && valueTo != null)
                {
                    if (!valueThis.Equals(valueTo))
                    { return false; }

                    continue;
                }

                if ((valueThis == null && valueTo != null) || (valueThis != null && valueTo == null))
                    return false;
            }

            // Reached only when every compared property matched.
            return retorno;
        }

        public override int GetHashCode()
        {
            // Sorting by name keeps the placeholder order stable between calls and between
            // instances.
            var properties = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            var stringFormat = string.Empty;
            var objetos = new object[properties.Count()];

            var i = 0;
            foreach (var propertie in properties)
            {
                // Each property adds one "{i}|" slot. Here that gives eleven slots, "{0}|" through
                // "{10}|", and the formatted text is hashed.
                stringFormat += "{" + i + "}|";

                objetos[i] = propertie.GetValue(this, null);

                i++;
            }

            return string.Format(stringFormat, objetos).GetHashCode();
        }

        #endregion

    }
}
