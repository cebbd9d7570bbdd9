using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Representa um item que faz parte do corpo da nota fiscal.
    /// </summary>
    public class ItemPreVendaTEF
    {
        #region Propriedades

        /// <summary>
        /// Obtém ou define o ID deste item, equivalente a chave primária desta entidade no banco de dados.
        /// </summary>
        public virtual int Id
        {
            get;
            set;
        }

        /// <summary>
        /// Obtém ou define o número deste item.
        /// </summary>
        public virtual short NumeroItem
        {
            get;
            set;
        }

        /// <summary>
        /// Obtém ou define o cabeçalho da nota fiscal.
        /// </summary>
        public virtual PreVendaTEF PreVendaTEF
        {
            get;
            set;
        }

        /// <summary>
        /// Obtém ou define a abastecida automática.
        /// </summary>
        public virtual AbastecimentoAutomacao AbastecimentoAutomacao
        {
            get;
            set;
        }

        /// <summary>
        /// Obtém ou define o bico que abasteceu no caso do modelo de nota fiscal com lançamentos de cupons originados pelas abastecidas automáticas.
        /// </summary>
        public virtual Bico Bico
        {
            get;
            set;
        }

        /// <summary>
        /// Obtém ou define o combustível.
        /// </summary>
        public virtual Combustivel Combustivel
        {
            get;
            set;
        }

        /// <summary>
        /// Obtém ou define o produto.
        /// </summary>
        public virtual Produto Produto
        {
            get;
            set;
        }

        /// <summary>
        /// Obtém ou define o serviço.
        /// </summary>
        public virtual Servico Servico
        {
            get;
            set;
        }

        /// <summary>
        /// Obtém ou define a quantidade.
        /// </summary>
        public virtual double Quantidade
        {
            get;
            set;
        }

        /// <summary>
        /// Obtém ou define o preço unitário.
        /// </summary>
        public virtual double PrecoUnitario
        {
            get;
            set;
        }

        /// <summary>
        /// Obtém ou define o valor total.
        /// </summary>
        public virtual double ValorTotal
        {
            get;
            set;
        }
        #endregion Propriedades

        #region Métodos

        /// <summary>
        /// Determina se um objeto é igual a instância atual
        /// </summary>
        /// <param name="obj">O objeto a ser comparado com a instância atual</param>
        /// <returns></returns>
        public override bool Equals(Object obj)
        {
            #region Verifica se a instância, o outro objeto, e seus tipos são idênticos

            if (this == obj)
            {
                return true;
            }
            // Types must match exactly, so an instance of a subclass, such as a runtime-generated
            // proxy of this entity, never equals a plain instance even when the values are the
            // same.
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }

            #endregion Verifica se a instância, o outro objeto, e seus tipos são idênticos

            #region Verifica se cada propriedade dos objetos é igual (prevalece o valor primitivo, se o objeto não for primitivo utiliza o método Equals do próprio objeto)

            // Only public primitive, string, DateTime and TimeSpan properties are compared here:
            // Id, NumeroItem, Quantidade, PrecoUnitario and ValorTotal. PreVendaTEF, Bico,
            // Combustivel, Produto, Servico and AbastecimentoAutomacao are ignored. Id is compared
            // too, so an item with a positive Id never equals a copy whose Id is 0.
            foreach (PropertyInfo propInfo in (from p in this.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).Cast<PropertyInfo>()
                                               where p.PropertyType.IsPrimitive || (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                                               select p))
            {
                #region Trata os possíveis valores null dos objetos a serem comparados

                object valor1 = propInfo.GetValue(this, null);
                object valor2 = propInfo.GetValue(obj, null);

                // Only string properties can yield null here. Value types always arrive boxed and
                // non-null.
                if (valor1 != null && valor2 != null)
                {
                    // Doubles are compared exactly, so a total of 0.1 + 0.2 and a total of 0.3
                    // make two items unequal.
                    if (!valor1.Equals(valor2))
                        return false;
                }
                else if (valor1 == null && valor2 != null || valor1 != null && valor2 == null)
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

            // Sorting by name gives a fixed order for the format string, because GetProperties
            // does not guarantee one.
            var propriedades = from p in this.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).Cast<PropertyInfo>()
                               where p.PropertyType.IsPrimitive || (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))
                               orderby p.Name
                               select p;

            string mascara = string.Empty;

            object[] valores = new object[propriedades.Count()];

            int i = 0;

            foreach (PropertyInfo p in propriedades)
            {
                // Builds one placeholder per property. For the five properties here that is
                // "{0}|{1}|{2}|{3}|{4}|".
                mascara += "{" + i + "}|";

                valores[i] = p.GetValue(this, null);

                i++;
            }

            // Take Id 7, NumeroItem 1, PrecoUnitario 4.5, Quantidade 10 and ValorTotal 45. The
            // hashed text is "7|1|4.5|10|45|", with the decimal separator of the current culture.
            // Changing any of these values changes the hash, so an item must not be edited while
            // it is in a hashed set.
            return string.Format(mascara, valores).GetHashCode();

            #endregion Ordena e acessa as propriedades, e gera um código hash
        }

        #endregion Métodos
    }
}
