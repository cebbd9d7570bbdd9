/*
 * Holds a FichaPreConta record with its barcode, situation, linked PreConta and the number of the
 * terminal working on it, and turns the situation into display text. Equals and GetHashCode both
 * use reflection over the public instance properties whose type is primitive, string, DateTime or
 * TimeSpan. The PreConta reference therefore never takes part, while computed values such as
 * SituacaoNumerica and DescricaoSituacao do. Both methods read the same property set, so two
 * instances that Equals accepts yield the same hash.
 */
using System;
using Iesi.Collections.Generic;
using WBData = Melnorel.RenlaZa.Data.Enum;
using System.Reflection;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class FichaPreConta
    {
        #region Propriedades
        public virtual int Id { get; set; }

        public virtual string CodigoBarras { get; set; }

        public virtual WBData.SituacoesFichaPreConta Situacao { get; set; }
        /// <summary>
        /// Int16 view of Situacao. The setter casts any short into the enum without checking that
        /// it is a defined member, and an undefined value falls to the default text of
        /// DescricaoSituacao. Enum-typed properties are not IsPrimitive, so Equals and GetHashCode
        /// see the situation only through this property.
        /// </summary>
        public virtual Int16 SituacaoNumerica
        {
            get { return (Int16)Situacao; }
            set { Situacao = (WBData.SituacoesFichaPreConta)value; }
        }

        public virtual PreConta PreConta { get; set; }

        public virtual int NumeroTerminalEditando { get; set; }

        public virtual bool Ativa { get; set; }

        public virtual string MotivoInativacao { get; set; }

        public virtual bool ReservadaParaSaldoRemanescente { get; set; }

        public virtual string DescricaoSituacao
        {
            get
            {
                switch (Situacao)
                {
                    case WBData.SituacoesFichaPreConta.Livre:
                        return "Livre";
                    case WBData.SituacoesFichaPreConta.ConsumoAberto:
                        return "Consumo Aberto";
                    case WBData.SituacoesFichaPreConta.EmEdicaoNoPDA:
                        // The terminal number is appended only when it is positive:
                        // NumeroTerminalEditando 3 gives "Em edição no PDA 3", while 0 or less
                        // leaves the text ending in the space.
                        return "Em edição no PDA " + 
                            (NumeroTerminalEditando <= 0 ? string.Empty : NumeroTerminalEditando.ToString());
                    case WBData.SituacoesFichaPreConta.EmProcessoBaixaNoPDV:
                        return "Em baixa no PDV " + 
                            (NumeroTerminalEditando <= 0 ? string.Empty : NumeroTerminalEditando.ToString());
                    default:
                        return "Situação desconhecida";
                }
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

            // Only properties of the listed types are compared, in whatever order reflection
            // returns them; PreConta is skipped because its type is a class other than string.
            foreach (var pri in this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
            {
                object valueLeft = pri.GetValue(this, null);
                object valueRigth = pri.GetValue(obj, null);

                // Two nulls count as a match and fall through to the next property; exactly one
                // null makes the instances unequal.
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
            // Sorting by name fixes the placeholder order, so the same values always build the
            // same string whatever order reflection lists the properties in.
            var props = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
                .Where(p => p.PropertyType.IsPrimitive || new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                .OrderBy(p => p.Name);

            string formatString = string.Empty;
            object[] formatValues = new object[props.Count()];
            int i = 0;

            foreach (var propertyInfo in props)
            {
                // With properties A = 5 and B = "x", the loop builds "{0}|{1}|" and formatting
                // yields "5|x|", whose string hash is returned.
                formatString += "{" + i + "}|";
                formatValues[i] = propertyInfo.GetValue(this, null);
                i++;
            }

            // A null value formats as an empty string, so null and an empty string in the same
            // property give the same hash.
            return string.Format(formatString, formatValues).GetHashCode();
        }
        #endregion
    }
}
