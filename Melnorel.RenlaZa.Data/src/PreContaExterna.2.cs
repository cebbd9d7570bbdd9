/*
 * Wraps a PreConta received from an external integrator, along with the integrator, its document
 * number and the origin data of the call. The constructor keeps the origin only for two
 * integrators. Equals and GetHashCode both use reflection over the same filter of public instance
 * properties (primitive, string, DateTime, TimeSpan). On this type that filter leaves only
 * NumeroDocumentoIntegrador, so the PreConta, the enum integrator and Origem play no part in
 * equality or hashing.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    using Enum;
    /// <summary>
    /// POCO para dados da Pré Conta Externa observando o HashCode
    /// </summary>
    public class PreContaExterna
    {
        /// <summary>
        /// Pré Conta externa
        /// </summary>
        public PreConta PreConta { get; set; }

        /// <summary>
        /// Integrador da Pré Conta
        /// </summary>
        public IntegradoresPreConta IntegradorPreConta { get; set; }

        /// <summary>
        /// No caso de haver, número do documento do integrador
        /// </summary>
        public String NumeroDocumentoIntegrador { get; set; }

        /// <summary>
        /// Dados de origem informada na chamada de integração
        /// </summary>
        public Object Origem { get; set; }

        public PreContaExterna()
        {
        }

        /// <summary>
        /// Origem is stored only for Inforlub and CheckApp and stays null for every other
        /// integrator. For those two, the cast requires origem to be a string or null, otherwise it
        /// throws InvalidCastException.
        /// </summary>
        public PreContaExterna(PreConta preConta, IntegradoresPreConta integradorPreConta, Object origem, String numeroDocumentoIntegrador)
        {
            this.PreConta = preConta;
            this.IntegradorPreConta = integradorPreConta;
            this.NumeroDocumentoIntegrador = numeroDocumentoIntegrador;

            if (integradorPreConta == IntegradoresPreConta.Inforlub || integradorPreConta == IntegradoresPreConta.CheckApp)
            {
                this.Origem = (String)origem;
            }
        }

        #region Equals e GetHashCode
        public override bool Equals(Object obj)
        {

            if (this == obj)
            {
                return true;
            }

            // An exact runtime type match is required, so an instance of a derived type never
            // equals an instance of this type, even with matching values.
            if ((obj == null) || (obj.GetType() != this.GetType()))
            {
                return false;
            }

            foreach (PropertyInfo propertyInfo in this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive || (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType))).ToList())
            {
                Object objVal1 = propertyInfo.GetValue(this, null);
                Object objVal2 = propertyInfo.GetValue(obj, null);

                if (objVal1 != null && objVal2 != null)
                {
                    if (objVal1.Equals(objVal2))
                    {
                        continue;
                    }
                    else
                    {
                        return false;
                    }
                }
                else if ((objVal1 == null && objVal2 != null) || (objVal1 != null && objVal2 == null))
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Properties are sorted by name so the composite string has a stable layout. Only
            // NumeroDocumentoIntegrador passes the filter, so the format is "{0}|": a value of
            // "123" hashes the string "123|", and null formats as empty and hashes "|".
            IOrderedEnumerable<PropertyInfo> orderedProperties = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive || (new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType))).OrderBy(p => p.Name);

            String stringFormat = String.Empty;
            Object[] vlrProperties = new Object[orderedProperties.Count()];
            Int32 contadorTokenFormat = 0;
            foreach (PropertyInfo propertyInfo in orderedProperties)
            {
                stringFormat += "{" + contadorTokenFormat.ToString() + "}" + "|";
                vlrProperties[contadorTokenFormat] = propertyInfo.GetValue(this, null);
                contadorTokenFormat++;
            }

            return string.Format(stringFormat, vlrProperties).GetHashCode();
        }
        #endregion
    }
}
