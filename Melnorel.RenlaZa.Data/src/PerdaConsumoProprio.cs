/*
 * Records a loss or own-consumption entry tied to its sale record and responsible employee, with a
 * sale-state value and a free-text note. Value equality covers only Id, Observacao and the Int16
 * state mirror, because Venda, Funcionario and the enum itself fail the type filter.
 */
using System;
using System.Linq;
using System.Reflection;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class PerdaConsumoProprio
    {
        #region Propriedades
        public virtual int Id { get; set; }
        public virtual Venda RegistroVendaRespectivo { get; set; }
        public virtual SituacoesVenda Situacao { get; set; }
        /// <summary>
        /// Mirrors Situacao through SituacoesVenda, the same set of states that sales use, and
        /// casts both ways without a range check.
        /// </summary>
        public virtual Int16 SituacaoNumerica
        {
            get
            {
                return (Int16)Situacao;
            }
            set
            {
                Situacao = (SituacoesVenda)value;
            }
        }
        /// <summary>
        /// A null note against a filled one makes Equals false, while null and empty notes both
        /// hash as an empty slot.
        /// </summary>
        public virtual string Observacao { get; set; }
        public virtual Funcionario FuncionarioResponsavel { get; set; } 
        #endregion

        #region Sobrecarga Métodos
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            if (obj == null || obj.GetType() != GetType()) return false;

            // Two instances stay equal even when RegistroVendaRespectivo or FuncionarioResponsavel
            // point at different objects.
            var dados = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var prop in dados)
            {
                var propertyObject     = prop.GetValue(this, null);
                var propertyObjectComp = prop.GetValue(obj, null);
                
                if (propertyObject != null && propertyObjectComp != null)
                {
                    if (!propertyObject.Equals(propertyObjectComp))
                        return false;
                }
                else if ((propertyObject == null && propertyObjectComp != null) || (propertyObject != null && propertyObjectComp == null))
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Sorted as Id, Observacao, SituacaoNumerica, so Id 9, note "X" and state 2 give
            // "9|X|2|".
            var dados = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                          .Cast<PropertyInfo>()
                          .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                          .OrderBy(p => p.Name);

            string format = String.Empty;
            object[] colecaoObjetos = new Object[dados.Count()];

            int i = 0;

            foreach (var prop in dados)
            {
                format = format + "{" + i + "}|";
                colecaoObjetos[i] = prop.GetValue(this, null);
                i++;
            }
            int hashCode = String.Format(format, colecaoObjetos).GetHashCode();
            return hashCode;
        }
        #endregion
    }
}
