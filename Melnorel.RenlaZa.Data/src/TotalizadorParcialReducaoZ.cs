/*
 * Records one partial total of an end-of-day fiscal reduction: its type, ECF index, optional base
 * and rate, total value, tax-authority code and a hash value, linked to the owning ReducaoZ. The
 * movement date and the ECF are not stored here but read through the ReducaoZ on each access, with
 * defaults when it is null. Equality and hashing compare by reflection only the public properties
 * of primitive, string, DateTime or TimeSpan type. The ReducaoZ and ECF references and the enum
 * are skipped, while the derived DataMovimento and the numeric mirror of the type take part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Classe que representa os totalizadores da Redução Z
    /// </summary>
    public class TotalizadorParcialReducaoZ
    {
        /// <summary>
        /// Id do Totalizador
        /// </summary>
        public virtual Int32 Id
        {
            get;
            set;
        }

        /// <summary>
        /// Identifica a redução a qual pertence o totalizador
        /// </summary>
        public virtual ReducaoZ ReducaoZ
        {
            get;
            set;
        }

        /// <summary>
        /// <para>Tipo do totalizador de redução Z.</para>
        /// <para>Ex: F1 = Ф1 (Numerário - Flutuante)</para>
        /// <para>Ex: I1 = І1 (ISS isento)</para>
        /// </summary>
        public virtual TiposTotalizadorParcialReducaoZ TipoTotalizador
        {
            get;
            set;
        }

        /// <summary>
        /// Índice do ECF em relação ao totalizador. Utilizado somente para 
        /// tributos que maioritariamente estão relacionados ao Estado de instalação do
        /// ECF. Se for igual zero, o totalizador é dito como “nao-fiscal”(Art. 30 da instrução normativa 24).
        /// </summary>
        public virtual Int16 IndiceECF
        {
            get;
            set;
        }

        /// <summary>
        /// Base de cálculo (opcional)
        /// </summary>
        public virtual Double BaseCalculo
        {
            get;
            set;
        }

        /// <summary>
        /// Percentual do Tributo ou Alíquota (opcional)
        /// </summary>
        public virtual Double Percentual
        {
            get;
            set;
        }

        /// <summary>
        /// Valor total do totalizador
        /// </summary>
        public virtual Double ValorTotalizador
        {
            get;
            set;
        }

        /// <summary>
        /// Código que identifica o tipo de totalizador da fiscalização. Este código
        /// totalizador é identificado de acordo com o Ato Cotepe nº 02/2001.
        /// </summary>
        public virtual String CodigoFisco
        {
            get;
            set;
        }

        /// <summary>
        /// Hash Code do PAF-ECF
        /// </summary>
        public virtual Int32 HashCodePAFECF
        {
            get;
            set;
        }

        /// <summary>
        /// Mirror of TipoTotalizador as an Int16, which is the form Equals compares; the setter
        /// casts without checking that the value is a defined member.
        /// </summary>
        public virtual Int16 TipoTotalizadorNumerico
        {
            get
            {
                return (Int16)this.TipoTotalizador;
            }
            set
            {
                this.TipoTotalizador = (TiposTotalizadorParcialReducaoZ)value;
            }
        }

        public virtual DateTime DataMovimento
        {
            get
            {
                // With no ReducaoZ the date is DateTime.MinValue, so two totals without a
                // reduction still agree on this property.
                return (this.ReducaoZ == null ? DateTime.MinValue : this.ReducaoZ.DataMovimento);
            }
        }

        public virtual ECF ECF
        {
            get
            {
                // Null when there is no ReducaoZ; as a reference type this property plays no part
                // in Equals or GetHashCode.
                return (this.ReducaoZ == null ? null : this.ReducaoZ.ECF);
            }
        }
               
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if ((obj == null) ||
                (obj.GetType() != this.GetType()))
            {
                return false;
            }

            PropertyInfo[] props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            // Doubles such as BaseCalculo, Percentual and ValorTotalizador are matched with exact
            // Equals, so a total of 0.1 + 0.2 and one of 0.3 count as different.
            foreach (PropertyInfo prop in props.Cast<PropertyInfo>().Where(
                                p => p.PropertyType.IsPrimitive ||
                                     (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)))
            {
                object v1 = prop.GetValue(this, null);
                object v2 = prop.GetValue(obj, null);
                if (v1 != null && v2 != null)
                {
                    if (!v1.Equals(v2))
                    {
                        return false;
                    }
                }
                else if ((v1 == null && v2 != null) ||
                         (v1 != null && v2 == null))
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Sorted names give BaseCalculo, CodigoFisco, DataMovimento, HashCodePAFECF, Id,
            // IndiceECF, Percentual, TipoTotalizadorNumerico, ValorTotalizador, so the format
            // string has nine slots, "{0}|" through "{8}|".
            IEnumerable<PropertyInfo> props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                              .Cast<PropertyInfo>().Where(
                                p => p.PropertyType.IsPrimitive ||
                                     (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)).
                                     OrderBy(p => p.Name);
            string formatPipes = string.Empty;
            object[] values = new object[props.Count()];
            int i = 0;

            foreach (PropertyInfo prop in props)
            {
                formatPipes += "{" + i + "}" + "|";
                values[i] = prop.GetValue(this, null);
                i++;
            }

            // String.Format uses the current culture, so a Double of 1.5 becomes "1,5" under a
            // Portuguese culture and "1.5" under the invariant one, and the hash follows that
            // text.
            int hash = String.Format(formatPipes, values).GetHashCode();

            return hash;
        }        
    }
}
