/*
 * Reads and writes public properties by dotted path ("Cliente.Endereco.Cidade") through reflection.
 * GetValue gives null as soon as a step is null. SetValue creates the missing objects on the way
 * (parameterless constructor). When a step is a collection, SetValue adds one new element to it
 * and keeps writing into that element for the rest of the same row, until ResetCollectionsCache
 * is called; FullAliasToBeanResultTransformer calls it at the start of each row, so each row gives
 * one element per collection path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// One instance carries the row cache in elementosColecoes, so rows written through the same
    /// instance share collection elements until ResetCollectionsCache clears them.
    /// </summary>
    public class PropertyReflector
    {
        private readonly Type tipoRaiz;
        /// <summary>
        /// Keys are the dotted prefix that ends at a collection step, such as "Itens" or
        /// "Cliente.Telefones". Each value is the element added to that collection during the
        /// current row.
        /// </summary>
        private readonly Dictionary<string, object> elementosColecoes = new Dictionary<string, object>();

        public PropertyReflector()
        {
        }

        public PropertyReflector(Type tipoRaiz)
        {
            this.tipoRaiz = tipoRaiz;
        }

        /// <summary>
        /// After the clear, the next SetValue through a collection path adds a fresh element.
        /// Without it, later rows would keep overwriting the element from the first row.
        /// </summary>
        public void ResetCollectionsCache()
        {
            elementosColecoes.Clear();
        }

        /// <summary>
        /// A misspelled name throws ArgumentException from obterPropriedade. A step that lands on a
        /// collection is not entered, so the next name is looked up on the collection's own type.
        /// </summary>
        public object GetValue(object objeto, string caminho)
        {
            object atual = objeto;
            foreach (string nome in caminho.Split('.'))
            {
                // The check comes before the lookup, so a null objeto gives null for any path. A
                // null value at the last step is returned as it is.
                if (atual == null)
                    return null;
                PropertyInfo propriedade = obterPropriedade(atual.GetType(), nome);
                atual = propriedade.GetValue(atual, null);
            }
            return atual;
        }

        /// <summary>
        /// For "Itens.Quantidade" with value 2, step "Itens" is a collection, so it is created if
        /// null, a new element is added and cached under "Itens", and Quantidade is set to 2 on it.
        /// A later "Itens.Preco" in the same row writes to that same element.
        /// </summary>
        public void SetValue(object objeto, string caminho, object valor)
        {
            string[] nomes = caminho.Split('.');
            object atual = objeto;
            string caminhoAtual = string.Empty;

            // The loop stops before the last name, so only intermediate objects are created or
            // entered.
            for (int i = 0; i < nomes.Length - 1; i++)
            {
                PropertyInfo propriedade = obterPropriedade(atual.GetType(), nomes[i]);
                // The full prefix is the cache key, so "A.Itens" and "B.Itens" get separate
                // elements.
                caminhoAtual = caminhoAtual.Length == 0 ? nomes[i] : caminhoAtual + "." + nomes[i];
                object proximo = propriedade.GetValue(atual, null);

                Type tipoElemento = obterTipoElementoColecao(propriedade.PropertyType);
                if (tipoElemento != null)
                {
                    if (proximo == null)
                    {
                        proximo = criarColecao(propriedade.PropertyType, tipoElemento);
                        propriedade.SetValue(atual, proximo, null);
                    }
                    object elemento;
                    if (!elementosColecoes.TryGetValue(caminhoAtual, out elemento))
                    {
                        // Passing true allows a non-public parameterless constructor. An element
                        // type without any parameterless constructor throws here.
                        elemento = Activator.CreateInstance(tipoElemento, true);
                        // Add is looked up with the exact element type as its parameter.
                        proximo.GetType().GetMethod("Add", new[] { tipoElemento }).Invoke(proximo, new[] { elemento });
                        elementosColecoes.Add(caminhoAtual, elemento);
                    }
                    atual = elemento;
                }
                else
                {
                    if (proximo == null)
                    {
                        proximo = Activator.CreateInstance(propriedade.PropertyType, true);
                        propriedade.SetValue(atual, proximo, null);
                    }
                    atual = proximo;
                }
            }

            PropertyInfo destino = obterPropriedade(atual.GetType(), nomes[nomes.Length - 1]);
            destino.SetValue(atual, converter(valor, destino.PropertyType), null);
        }

        private static PropertyInfo obterPropriedade(Type tipo, string nome)
        {
            PropertyInfo propriedade = tipo.GetProperty(nome, BindingFlags.Public | BindingFlags.Instance);
            if (propriedade == null)
                throw new ArgumentException(string.Format("A propriedade '{0}' não existe em '{1}'.", nome, tipo.FullName));
            return propriedade;
        }

        private static Type obterTipoElementoColecao(Type tipo)
        {
            // String is excluded even though it is IEnumerable. A non-generic collection returns
            // null and is walked like a plain object, and only the first generic argument is used.
            if (tipo == typeof(string) || !typeof(IEnumerable).IsAssignableFrom(tipo) || !tipo.IsGenericType)
                return null;
            return tipo.GetGenericArguments()[0];
        }

        private static object criarColecao(Type tipoPropriedade, Type tipoElemento)
        {
            // A concrete property type is created as declared. An Iesi ISet<T> interface gets a
            // HashedSet<T>, and any other interface or abstract type gets a List<T>.
            if (!tipoPropriedade.IsInterface && !tipoPropriedade.IsAbstract)
                return Activator.CreateInstance(tipoPropriedade);
            if (tipoPropriedade.GetGenericTypeDefinition() == typeof(Iesi.Collections.Generic.ISet<>))
                return Activator.CreateInstance(typeof(Iesi.Collections.Generic.HashedSet<>).MakeGenericType(tipoElemento));
            return Activator.CreateInstance(typeof(List<>).MakeGenericType(tipoElemento));
        }

        private static object converter(object valor, Type tipoDestino)
        {
            // A DBNull coming from a data reader is written as null.
            if (valor == null || valor is DBNull)
                return null;
            // For an int? property, the conversion targets int, so a long 5 becomes int 5.
            Type tipo = Nullable.GetUnderlyingType(tipoDestino) ?? tipoDestino;
            if (tipo.IsInstanceOfType(valor))
                return valor;
            // ToObject takes an integral value, so a short 2 becomes the enum value 2 even when no
            // member is defined for 2.
            if (tipo.IsEnum)
                return System.Enum.ToObject(tipo, valor);
            // ChangeType throws when the value cannot be converted to the target type. String
            // input is parsed with the current culture.
            return Convert.ChangeType(valor, tipo);
        }
    }
}
