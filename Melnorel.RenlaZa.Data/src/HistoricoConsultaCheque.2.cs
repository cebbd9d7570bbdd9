/*
 * Records one cheque consultation: movement date, shift, PDV number, consulted CPF/CNPJ, employee,
 * result messages, and the outcomes of the internal and external checks. Those outcomes are
 * reduced to a short result label. Equality and hashing compare, by reflection, only the public
 * properties of primitive, string, DateTime and TimeSpan type. Funcionario is therefore ignored,
 * while both dates, the Int16 mirror of the internal result and the computed DescricaoResultado
 * are included.
 */
using System;
using System.Reflection;
using System.Linq;
using WBData = Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class HistoricoConsultaCheque
    {
        #region Propriedades

        public virtual int Id { get; set; }

        public virtual DateTime DataMovimento { get; set; }

        public virtual int Turno { get; set; }

        public virtual Int16 NumeroPDV { get; set; }

        public virtual DateTime DataHoraConsulta { get; set; }

        public virtual String CPF_CNPJ_Consultado { get; set; }

        public virtual Funcionario Funcionario { get; set; }

        public virtual String MensagensResultado { get; set; }

        public virtual WBData.TiposResultadoConsultaCheque TipoResultadoConsultaInterna { get; set; }
        /// <summary>
        /// Int16 mirror of TipoResultadoConsultaInterna. The setter casts any short into the enum
        /// unchecked. A value outside the cases tested in DescricaoResultado yields an empty label
        /// unless one of the external flags is set.
        /// </summary>
        public virtual Int16 TipoResultadoConsultaInternaNumerico
        {
            get { return (Int16)TipoResultadoConsultaInterna; }
            set { TipoResultadoConsultaInterna = (WBData.TiposResultadoConsultaCheque)value; }
        }

        public virtual bool ConsultaServicoExternoRetornouOcorrencia { get; set; }

        public virtual bool OcorreuErroConsultaServicoExterno { get; set; }

        public virtual String DescricaoResultado
        {
            get
            {
                // Checks run in priority order: an occurrence, internal or external, wins over an
                // external error, which wins over a clean internal result. With both external
                // flags true the label is "CONSTA"; with only the error flag and NadaConsta it is
                // "ERRO"; Alerta with no flags maps to "NADA CONSTA".
                if (ConsultaServicoExternoRetornouOcorrencia ||
                    this.TipoResultadoConsultaInterna == WBData.TiposResultadoConsultaCheque.ConstaOcorrencia)
                    return "CONSTA";
                else if (this.OcorreuErroConsultaServicoExterno)
                    return "ERRO";
                else if (this.TipoResultadoConsultaInterna == WBData.TiposResultadoConsultaCheque.NadaConsta ||
                    this.TipoResultadoConsultaInterna == WBData.TiposResultadoConsultaCheque.Alerta)
                    return "NADA CONSTA";
                else
                    return string.Empty;
            }
        }
        #endregion

        #region Equals e HashCode

        /// <summary>
        /// Sobrescrita do Método <see cref="Equals(object)"/> para comparar pelas propriedades
        /// de tipos primitivos, string, DateTime e TimeSpan, 
        /// ignorando as propriedades que se referenciam a objetos.
        /// </summary>
        /// <param name="obj">Objeto que será comparado.</param>
        /// <returns>Indicador se possui todas as propriedades com o mesmo valor.</returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }

            // Compares each selected property by value in reflection order and stops at the first
            // mismatch; DateTime values match when their ticks are equal.
            foreach (var pri in this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object valueLeft = pri.GetValue(this, null);
                object valueRigth = pri.GetValue(obj, null);

                // Both null counts as equal and moves on; one null against a value returns false.
                if (valueLeft != null && valueRigth != null)
                {
                    if (valueLeft.Equals(valueRigth))
                        continue;
                    else
                        return false;
                }
                else if (valueLeft == null && valueRigth != null || valueLeft != null && valueRigth == null)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Sobrescrita do Método <see cref="GetHashCode()"/> para gerar um hash (formatado a partir de todas as propriedades com tipos normais) 
        /// que identifique unicamente cada instância da classe.
        /// </summary>
        /// <returns>Int32 que indica o hash.</returns>
        public override int GetHashCode()
        {
            // Properties are sorted by name so the built string always lists their values in the
            // same order.
            var props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            string formatString = string.Empty;
            object[] formatValues = new object[props.Count()];
            int i = 0;

            foreach (var propertyInfo in props)
            {
                // Each property adds one numbered placeholder and a pipe, so three properties give
                // "{0}|{1}|{2}|", and its current value goes into the matching slot.
                formatString += "{" + i + "}|";
                formatValues[i] = propertyInfo.GetValue(this, null);
                i++;
            }

            return string.Format(formatString, formatValues).GetHashCode();
        }
        #endregion
    }
}
