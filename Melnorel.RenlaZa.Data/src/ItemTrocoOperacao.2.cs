using System;
using System.Linq;
using System.Reflection;
using Iesi.Collections.Generic;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Representa o item de uma troco de uma operação.
    /// </summary>
    [Serializable]
    public class ItemTrocoOperacao
    {
        #region Construtores

        /// <summary>
        /// Starts with an empty set that keeps insertion order, so ChequesEmitidos is not null on a
        /// new instance. The setter can still replace it, including with null.
        /// </summary>
        public ItemTrocoOperacao()
        {
            this.ChequesEmitidos = new OrderedSet<ChequeEmitido>();
        }

        #endregion Construtores

        #region Propriedades

        /// <summary>
        /// Obtém ou define o ID do item de troco.
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Obtém ou define a venda a qual o troco do item pertence.
        /// </summary>
        public virtual Venda Venda { get; set; }

        /// <summary>
        /// Obtém ou define o extrato do PDV da reconferência a qual o troco do item pertence.
        /// </summary>
        public virtual Receita Receita { get; set; }

        /// <summary>
        /// Obtém ou define o extrato do PDV da quitação a qual o troco do item pertence.
        /// </summary>
        public virtual Quitacao Quitacao { get; set; }

        /// <summary>
        /// Obtém ou define a troca FPs a qual o troco do item pertence.
        /// </summary>
        public virtual TrocaFormasPagamento TrocaFormasPgto { get; set; }

        /// <summary>
        /// Obtém ou define o adiantamento de VALE a qual o troco do item pertence.
        /// </summary>
        public virtual HaverAdiantamento AdiantamentoVale { get; set; }

        /// <summary>
        /// Obtém os cheques emitidos.
        /// </summary>
        public virtual ISet<ChequeEmitido> ChequesEmitidos { get; set; }

        /// <summary>
        /// Obtém ou define o número do comprovante CASH.
        /// </summary>
        public virtual int NumeroComprovante { get; set; }

        /// <summary>
        /// Obtém ou define a forma do troco do item.
        /// </summary>
        public virtual Enum.FormasTroco FormaTroco { get; set; }

        /// <summary>
        /// Obtém ou define a forma do troco do item do tipo short.
        /// </summary>
        public virtual short FormaTrocoNumerica
        {
            // The enum is stored through this short. The cast does not check the value, so an
            // undefined number read from storage becomes an undefined FormaTroco without any
            // error.
            get { return (short)FormaTroco; }
            set { FormaTroco = (Enum.FormasTroco)value; }
        }

        /// <summary>
        /// Obtém ou define o valor do troco.
        /// </summary>
        public virtual double Valor { get; set; }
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

            // The compared properties are FormaTrocoNumerica, Id, NumeroComprovante and Valor.
            // FormaTroco is an enum, not a primitive, so it counts only through
            // FormaTrocoNumerica. Venda, Receita, Quitacao, TrocaFormasPgto, AdiantamentoVale and
            // the cheques are ignored.
            foreach (PropertyInfo propInfo in (from p in this.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).Cast<PropertyInfo>()
                                               where p.PropertyType.IsPrimitive || (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                                               select p))
            {
                #region Trata os possíveis valores null dos objetos a serem comparados

                object valor1 = propInfo.GetValue(this, null);
                object valor2 = propInfo.GetValue(obj, null);

                if (valor1 != null && valor2 != null)
                {
                    // Valor is compared exactly as a double, with no tolerance for rounding.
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

            // In name order the hashed text is FormaTrocoNumerica|Id|NumeroComprovante|Valor. For
            // example, form 2, Id 4, receipt 130 and value 12.5 give "2|4|130|12.5|".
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

            // Editing any compared property changes the hash, so an item must not be edited while
            // it is in a hashed set.
            return string.Format(mascara, valores).GetHashCode();

            #endregion Ordena e acessa as propriedades, e gera um código hash
        }

        #endregion Métodos
    }
}
