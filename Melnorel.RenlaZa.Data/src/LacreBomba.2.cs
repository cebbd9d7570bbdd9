using System;
using System.Reflection;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Representa o lacre de bomba.
    /// </summary>
    [Serializable]
    public class LacreBomba
    {
        #region Propriedades

        /// <summary>
        /// Obtém ou define o ID do lacre de bomba.
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Obtém ou define a bomba a qual o lacre pertence.
        /// </summary>
        public virtual Bomba Bomba { get; set; }

        /// <summary>
        /// Obtém ou define o número do lacre.
        /// </summary>
        public virtual string Numero { get; set; }

        /// <summary>
        /// Obtém ou define a data que o lacre foi apicado.
        /// </summary>
        public virtual DateTime DataAplicacao { get; set; }

        /// <summary>
        /// Obtém ou define o turno em que o lacre foi aplicado.
        /// </summary>
        public virtual int TurnoAplicacao { get; set; }
        #endregion Propriedades

        #region Métodos

        /// <summary>
        /// Determina se um objeto é igual a instância atual
        /// </summary>
        /// <param name="obj">O objeto a ser comparado com a instância atual</param>
        /// <returns></returns>
        public override Boolean Equals(Object obj)
        {
            #region Verifica se a instância, o outro objeto, e seus tipos são idênticos

            if (this == obj)
            {
                return true;
            }
            // Types must match exactly, so an instance of a subclass never equals a base instance.
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }

            #endregion Verifica se a instância, o outro objeto, e seus tipos são idênticos

            #region Verifica se cada propriedade dos objetos é igual (prevalece o valor primitivo, se o objeto não for primitivo utiliza o método Equals do próprio objeto)

            // The compared properties are Id, Numero, DataAplicacao and TurnoAplicacao. Bomba is
            // ignored, so two seals with the same values on different pumps are equal.
            foreach (PropertyInfo propInfo in (from p in this.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).Cast<PropertyInfo>()
                                               where p.PropertyType.IsPrimitive || (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                                               select p))
            {
                #region Trata os possíveis valores null dos objetos a serem comparados

                object valor1 = propInfo.GetValue(this, null);
                object valor2 = propInfo.GetValue(obj, null);

                // Only Numero can be null here. A null number and an empty number are unequal.
                if (valor1 != null && valor2 != null)
                {
                    // DateTime.Equals compares ticks only, so two dates one millisecond apart are
                    // unequal, and the Kind is ignored.
                    if (!valor1.Equals(valor2))
                        return false;
                }
                else if ((valor1 == null && valor2 != null) || (valor1 != null && valor2 == null))
                {
                    return false;
                }

                #endregion Trata os possíveis valores null dos objetos a serem comparados
            }

            #endregion Verifica se cada propriedade dos objetos é igual (prevalece o valor primitivo, se o objeto não for primitivo utiliza o método Equals do próprio objeto)

            #region Resultado

            //Se chegou até aqui, são iguais
            return true;

            #endregion Resultado
        }

        /// <summary>
        /// Retorna um código hash para esta instância
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            #region Ordena e acessa as propriedades, e gera um código hash

            // The sorted order is DataAplicacao, Id, Numero, TurnoAplicacao. The date is formatted
            // in the current culture, usually to whole seconds, so dates that differ only in
            // milliseconds share a hash. A null Numero formats as empty text.
            var propriedades = from p in this.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).Cast<PropertyInfo>()
                               where p.PropertyType.IsPrimitive || (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                               orderby p.Name
                               select p;

            string mascara = string.Empty;

            object[] valores = new object[propriedades.Count()];

            int i = 0;

            foreach (PropertyInfo p in propriedades)
            {
                mascara += "{" + i + "}|";

                valores[i] = p.GetValue(this, null);

                i++;
            }

            return string.Format(mascara, valores).GetHashCode();

            #endregion Ordena e acessa as propriedades, e gera um código hash
        }

        #endregion Métodos
    }
}
