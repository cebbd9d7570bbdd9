/*
 * Holds a production order's number, state and print column count, plus a set of ItemPreConta
 * lines, and compares orders by value. Equals and GetHashCode both look only at public properties
 * of primitive, string, DateTime or TimeSpan type, so they use Id, Numero, SituacaoNumerica and
 * NumeroColunasImpressao and ignore Itens and Tarefa.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Iesi.Collections.Generic;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class OrdemProducao
    {
        #region Propriedades
        public virtual int Id { get; set; }
        public virtual Iesi.Collections.Generic.ISet<ItemPreConta> Itens { get; set; }
        public virtual int Numero { get; set; }
        public virtual Tarefa Tarefa { get; set; }
        public virtual SituacaoOrdemProducao Situacao { get; set; }
        /// <summary>
        /// Integer mirror of Situacao: reading casts the enum to Int16 and writing casts back, so
        /// both always show the same state, and an out-of-range number is stored without any check.
        /// </summary>
        public virtual Int16 SituacaoNumerica
        {
            get
            {
                return (Int16)Situacao;
            }
            set
            {
                Situacao = (SituacaoOrdemProducao)value;
            }
        }
        public virtual int NumeroColunasImpressao { get; set; } 
        #endregion

        #region Construtor
        public OrdemProducao()
        {
            // Starts with an empty insertion-ordered set so items can be added right after
            // construction; the setter can still replace it or set it to null.
            Itens = new OrderedSet<ItemPreConta>();
        } 
        #endregion

        #region Sobrecarga Métodos
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            if (obj == null || obj.GetType() != GetType()) return false;

            // The enum-typed Situacao fails the IsPrimitive filter, but its Int16 mirror passes
            // it, so the order's state still takes part in the comparison.
            var dados = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(String), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType));

            foreach (var prop in dados )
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

        /// <summary>
        /// Uses the same properties as Equals, sorted by name so each value has a fixed position:
        /// Id 5, Numero 12, NumeroColunasImpressao 40 and SituacaoNumerica 1 format as
        /// "5|12|40|1|". Changing any of them changes the hash.
        /// </summary>
        public override int GetHashCode()
        {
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
