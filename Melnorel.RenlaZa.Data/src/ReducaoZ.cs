/*
 * Holds one report's counters, totals and timestamps, a link to an ECF and two sets of totalizer
 * records. Equals and GetHashCode reflect over the public instance properties and keep only those
 * of primitive, string, DateTime or TimeSpan type, so the ECF link and both sets never take part.
 * Both methods use that same filter, which keeps equal instances on equal hash codes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Iesi.Collections.Generic;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Data
{
    public class ReducaoZ
    {

        #region "Propriedades"
        
        /// <summary>
        /// Id takes part in equality like any other int. Two reports that differ only in Id are
        /// unequal, and two new reports that both still have Id 0 and identical values are equal.
        /// </summary>
        public virtual int Id { get; set; }

        public virtual ECF ECF { get; set; }

        public virtual short NumeroECF { get; set; }

        public virtual short NumeroUsuarioECF { get; set; }

        public virtual string VersaoFirmwareECF { get; set; }

        public virtual DateTime DataHoraGravacaoFirmware { get; set; }

        public virtual DateTime DataHoraGravacaoUsuario { get; set; }

        public virtual double TotalGeral { get; set; }

        public virtual double TotalVendaBruta { get; set; }

        public virtual short ContadorReinicioOperacao { get; set; }

        public virtual int ContadorOrdemOperacao { get; set; }

        public virtual int ContadorCupomFiscal { get; set; }

        public virtual short ContadorReducaoZ { get; set; }

        public virtual DateTime DataMovimento { get; set; }

        public virtual DateTime DataHoraEmissao { get; set; }

        public virtual DateTime DataHoraGravacaoCPU { get; set; }

        public virtual DateTime DataHoraGravacaoECF { get; set; }

        public virtual short NumeroReducoesRestantes { get; set; }

        public virtual string DadosLeituraECF { get; set; }

        public virtual bool RZEmitidaAutomaticamentePeloECF { get; set; }

        public virtual int COOInicial { get; set; }

        public virtual int COOFinal { get; set; }

        public virtual bool ExecutouProcedimentosVinculadosAReducaoZ_PAFECF { get; set; }

        public virtual int HashCodePAFECF { get; set; }
        /// <summary>
        /// Like TotalizadoresNF below, this set is neither compared nor hashed, so adding or
        /// removing totalizers never changes equality.
        /// </summary>
        public virtual Iesi.Collections.Generic.ISet<TotalizadorParcialReducaoZ> TotalizadoresParciais { get; set; }

        public virtual Iesi.Collections.Generic.ISet<TotalizadorNFReducaoZ> TotalizadoresNF { get; set; }

        #endregion "Propriedades"

        /// <summary>
        /// Both sets start empty and keep insertion order, so a new report can take totalizers
        /// without a null check.
        /// </summary>
        public ReducaoZ()
        {
            this.TotalizadoresParciais = new OrderedSet<TotalizadorParcialReducaoZ>();
            this.TotalizadoresNF = new OrderedSet<TotalizadorNFReducaoZ>();
        }

        public override bool Equals(object obj)
        {
            bool equals;
            if (ReferenceEquals(this, obj)) equals = true;
            else if (ReferenceEquals(null, obj) || obj.GetType() != GetType()) equals = false;
            else
            {
                PropertyInfo[] fields = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

                foreach (PropertyInfo field in fields.Cast<PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))))
                {
                    Object thisFieldValue = field.GetValue(this, null);
                    Object otherFieldValue = field.GetValue(obj, null);

                    // Only the string properties can be null here, because the other admitted
                    // types are value types that arrive boxed. When both values are null the
                    // property counts as a match and the loop moves on.
                    if (thisFieldValue != null && otherFieldValue != null)
                    {
                        if (!thisFieldValue.Equals(otherFieldValue))
                        {
                            return false;
                        }
                    }
                    else if (thisFieldValue != null && otherFieldValue == null || thisFieldValue == null && otherFieldValue != null)
                    {
                        return false;
                    }

                }
                equals = true;
            }

            return equals;
        }

        public override int GetHashCode()
        {
            IEnumerable<PropertyInfo> fields = GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Cast<PropertyInfo>()
                .Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
                .OrderBy(p => p.Name);

            String formatString = String.Empty;
            Object[] fieldValues = new Object[fields.Count()];

            int i = 0;
            foreach (PropertyInfo field in fields)
            {
                // i is incremented inside the expression, so the value just read goes to index i -
                // 1. The first pass appends "{0}|", leaves i at 1 and stores the value at index 0.
                formatString += "{" + i++ + "}|";
                fieldValues[i - 1] = field.GetValue(this, null);
            }

            // Values are formatted with the current culture, so a total of 1.5 becomes "1,5" under
            // a comma-decimal culture, and the hash changes if the culture changes. A null string
            // renders as empty text, so null and "" hash alike even though Equals separates them.
            int hashCode = String.Format(formatString, fieldValues).GetHashCode();

            return hashCode;
        }
    }
}
