/*
 * Represents a request for tank readings: when it was made, who asked, an optional tank code, its
 * state, a message and a linked response. Equals and GetHashCode compare Id, DataHoraPedido,
 * PFWinId, Mensagem and the Int16 mirrors of requester and state, and leave out the response
 * object and the tank code.
 */
using System;
using System.Linq;
using System.Reflection;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class PedidoLeituraTanques
    {
        #region Propriedades
        public virtual int Id { get; set; }
        public virtual RespostaPedidoLeituraTanques  RespostaPedidoLeituraTanques  { get; set; }
        /// <summary>
        /// DateTime.Equals compares ticks only, so the same tick value with a different
        /// DateTimeKind still matches, while a one-tick difference does not.
        /// </summary>
        public virtual DateTime DataHoraPedido { get; set; }
        public virtual SolicitantesLeituraTanques Solicitante { get; set; }
        /// <summary>
        /// Int16 mirror of Solicitante, cast both ways with no range check.
        /// </summary>
        public virtual Int16 SolicitanteNumerico
        {
            get
            {
                return (Int16)Solicitante;
            }
            set
            {
                Solicitante = (SolicitantesLeituraTanques)value;
            }
        }
        /// <summary>
        /// Nullable Int32 is not a primitive type, so Equals and the hash skip this code and
        /// requests that differ only in tank code compare equal.
        /// </summary>
        public virtual Int32? CodigoTanque { get; set; }
        public virtual SituacoesLeituraTanques Situacao { get; set; }
        public virtual Int16 SituacaoNumerica
        {
            get
            {
                return (Int16)Situacao;
            }
            set
            {
                Situacao = (SituacoesLeituraTanques)value;
            }
        }
        public virtual string Mensagem { get; set; }
        public virtual int PFWinId { get; set; }
        #endregion

        #region Sobrecarga Métodos
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            if (obj == null || obj.GetType() != GetType()) return false;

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
            // Names sort as DataHoraPedido, Id, Mensagem, PFWinId, SituacaoNumerica,
            // SolicitanteNumerico, and a null Mensagem leaves an empty slot between two
            // separators.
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
