/*
 * Links a PreConta to an external integrator and that integrator's document number, and keeps an
 * origin value for two integrator kinds only. The four-argument constructor fills the properties,
 * but it stores Origem just for DominioCredito and DominioMensalidade. Equals and GetHashCode look
 * only at public instance properties of primitive, string, DateTime or TimeSpan type, and here
 * only NumeroDocumentoIntegrador qualifies.
 */
namespace Melnorel.RenlaZa.Data
{
    using Melnorel.RenlaZa.Data.Enum;
    using System.Linq;

    public class PreContaExterna
    {
        #region Propriedades

        public PreConta PreConta { get; set; }

        public IntegradoresPreConta IntegradorPreConta { get; set; }

        public string NumeroDocumentoIntegrador { get; set; }

        /// <summary>
        /// Guardar descrição da venda para trabalhar com lançamentos de crédito de cliente
        /// ou o identificador da mensalidade do posto em caso de venda para posto Rede.
        /// </summary>
        public object Origem { get; set; }
        #endregion

        #region Construtores
        /// <summary>
        /// Leaves every property at its default, so Origem is null until it is set.
        /// </summary>
        public PreContaExterna() { }

        public PreContaExterna(PreConta preConta, IntegradoresPreConta integradorPreConta, object origem, string numeroDocumentoIntegrador)
        {
            this.PreConta = preConta;
            this.IntegradorPreConta = integradorPreConta;
            this.NumeroDocumentoIntegrador = numeroDocumentoIntegrador;

            // For any other integrator, Origem stays null whatever was passed in.
            switch (integradorPreConta)
            {
                case IntegradoresPreConta.DominioCredito:
                case IntegradoresPreConta.DominioMensalidade:
                    // The cast throws InvalidCastException when origem is a non-null value that is
                    // not a string, while a null origem passes through as null.
                    this.Origem = (string)origem;
                    break;
            }
        }
        #endregion

        #region Equalls e HashCode
        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            // Instances of different runtime types are never equal, even when they hold the same
            // values.
            if (obj == null || obj.GetType() != this.GetType())
                return false;

            var properties = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            // PreConta, Origem and the enum-typed IntegradorPreConta all fail this filter, so two
            // instances are equal exactly when their NumeroDocumentoIntegrador values match.
            foreach (var property in properties.Cast<System.Reflection.PropertyInfo>().Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType)))
            {
                object val1 = property.GetValue(this, null);
                object val2 = property.GetValue(obj, null);

                // Two nulls count as equal, and exactly one null makes the instances differ.
                if (val1 != null && val2 != null)
                {
                    if (!val1.Equals(val2))
                        return false;
                }
                else if ((val1 == null && val2 != null) || (val1 != null && val2 == null))
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Uses the same filter as Equals, sorted by name so the slot order is fixed. A
            // document number "123" hashes the string "123|", and a null value formats as empty
            // text, which gives "|".
            var properties = this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Cast<System.Reflection.PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(System.DateTime), typeof(System.TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            string formatString = string.Empty;
            object[] parameters = new object[properties.Count()];
            int i = 0;
            foreach (var property in properties)
            {
                formatString += "{" + i + "}|";
                parameters[i] = property.GetValue(this, null);
                i++;
            }

            int hashCode = string.Format(formatString, parameters).GetHashCode();

            return hashCode;
        }
        #endregion
    }
}
