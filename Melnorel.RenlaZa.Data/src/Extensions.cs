/*
 * Prepares NHibernate-loaded entities for transfer and builds projection queries. ConvertToDTO
 * deep-copies an entity through its class metadata: it copies loaded collections and loaded
 * references recursively and turns proxied references into id-only placeholders. UnproxyObjectTree
 * instead swaps proxies for their implementations in place, up to a depth limit, and uses
 * CreatePlaceholder beyond it. Unproxy and UnproxyObjectTree return their input untouched while
 * CacheDados.LazyLoad is on and ForcarUnproxy is off. The query helpers turn "property alias"
 * strings into aliased projections, and GetObjectInSpecifiedPosition indexes into a non-generic
 * sequence.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Iesi.Collections;
using Iesi.Collections.Generic;
using NHibernate;
using NHibernate.Metadata;
using NHibernate.Proxy;
using NHibernate.Type;
using NHibernate.Transform;
using NHibernate.Criterion;
using NHibernate.Collection;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Métodos da extensão
    /// </summary>
    public static class Extensions
    {
        private static string[] hierarquiaObjetos;

        #region ConverterParaDTO
        /// <summary>
        /// Converte um objeto carregado do NHibernate para que seja possível enviar por Rede
        /// Bypassa os proxy do NHibernate
        /// </summary>
        /// <param name="persistentObject">Objeto o qual que se deseja enviar</param>
        /// <param name="sessionFactory">Sessão o qual este objeto foi carregado</param>
        /// <typeparam name="T">Tipo do objeto</typeparam>
        public static T ConvertToDTO<T>(this T persistentObject, ISessionFactory sessionFactory) where T : class
        {
            // The metadata lookup and the copy need the mapped class rather than a proxy subclass,
            // hence the unproxied type.
            Type type = GetUnproxiedType(persistentObject);
            IClassMetadata meta = sessionFactory.GetClassMetadata(type);
            object copy = Activator.CreateInstance(type);

            //Copia o identificador.
            object id = meta.GetIdentifier(persistentObject, EntityMode.Poco);
            // The identifier is not part of PropertyTypes or PropertyNames, which the loop below
            // walks, so it is copied separately through the metadata.
            meta.SetIdentifier(copy, id, EntityMode.Poco);

            for (int i = 0; i < meta.PropertyTypes.Length; i++)
            {
                IType attribType = meta.PropertyTypes[i];
                string attribName = meta.PropertyNames[i];
                // Metadata names and types are parallel arrays. Each mapped name is matched to a
                // CLR property on the real type.
                PropertyInfo attribute = type.GetProperty(attribName);

                if (attribType.IsCollectionType)
                {
                    object value = attribute.GetValue(persistentObject, null);
                    // Only an already loaded collection is copied. An unloaded one becomes null on
                    // the copy, so no collection load is triggered here.
                    if ((value as IPersistentCollection).WasInitialized)
                    {
                        object collection = attribute.GetValue(persistentObject, null);
                        object newCollection = null;
                        foreach (object reference in (collection as ICollection))
                        {
                            // The target collection is created from the first element's mapped
                            // type. An initialized but empty collection therefore leaves the
                            // copy's property as its constructor set it.
                            if (newCollection == null)
                            {
                                // Sets become HashedSet and lists become List, each parameterized
                                // by the first element's mapped type.
                                if (collection is ISet)
                                    attribute.SetValue(copy, Activator.CreateInstance(typeof(HashedSet<>).MakeGenericType(new Type[] { reference.GetUnproxiedType() })), null);
                                if (collection is IList)
                                    attribute.SetValue(copy, Activator.CreateInstance(typeof(List<>).MakeGenericType(new Type[] { reference.GetUnproxiedType() })), null);

                                newCollection = attribute.GetValue(copy, null);
                            }
                            // Every element is itself converted recursively, so nested entities
                            // are also copied without proxies.
                            if (newCollection is ISet)
                                (newCollection as ISet).Add(reference.ConvertToDTO(sessionFactory));
                            else if (newCollection is IList)
                                (newCollection as IList).Add(reference.ConvertToDTO(sessionFactory));
                        }
                    }
                    else
                        attribute.SetValue(copy, null, null);
                }
                else if (attribType.IsEntityType)
                {
                    object o = attribute.GetValue(persistentObject, null);
                    if (o != null)
                    {
                        // A proxied reference is not loaded. It is replaced with a new instance of
                        // the property type that carries only the identifier.
                        if (o is INHibernateProxy)
                        {
                            // lida com proxies
                            IClassMetadata propMeta = sessionFactory.GetClassMetadata(attribute.PropertyType);
                            attribute.SetValue(copy, CreatePlaceholder(o, attribute.PropertyType, propMeta), null);
                        }
                        else
                        {
                            // já inicialilzado
                            attribute.SetValue(copy, o.ConvertToDTO(sessionFactory), null);
                        }
                    }
                }
                else
                    attribute.SetValue(copy, attribute.GetValue(persistentObject, null), null);
            }

            return (T)copy;
        }
        #endregion

        #region Unproxy & Stuff
        /// <summary>
        /// Remove a referência de um objeto proxy (carregado como lazy do nhibernate).
        /// Utilize antes de enviar um objeto por Rede.
        /// </summary>
        /// <typeparam name="T">Tipo do objeto a remover proxy.</typeparam>
        /// <param name="persistentObject">Objeto a remover proxy.</param>
        /// <returns>Retorna o objeto que estava por trás do objeto proxy.</returns>
        public static T Unproxy<T>(this T persistentObject)
        {
            // Se a chamada do Nhibernate deve ser LazyLoad, desconsidera-se o fato de Forçar o Unproxy (Projeto CaixaFácil Mobile)
            if (CacheDados.LazyLoad && CacheDados.ForcarUnproxy == false)
                return persistentObject;
            INHibernateProxy proxy = persistentObject as INHibernateProxy;
            if (proxy != null)
            {
                // GetImplementation returns the underlying entity and initializes the proxy first
                // if it was not loaded yet.
                return (T)proxy.HibernateLazyInitializer.GetImplementation();
            }
            return persistentObject;
        }

        /// <summary>
        /// Obtém o verdadeiro tipo do objeto, caso ele seja um objeto de proxy do Nhibernate (lazy loading)
        /// </summary>
        /// <returns>Tipo do objeto removendo proxy</returns>
        /// <typeparam name="T">Tipo do objeto a remover proxy</typeparam>
        public static System.Type GetUnproxiedType<T>(this T persistentObject)
        {
            // PersistentClass is the mapped entity class. A non-proxy reports its own runtime
            // type, so the argument must not be null.
            INHibernateProxy proxy = persistentObject as INHibernateProxy;
            if (proxy != null)
                return proxy.HibernateLazyInitializer.PersistentClass;
            else
                return persistentObject.GetType();
        }

        /// <summary>
        /// Receive an object entity and return the same object without proxies until
        /// maxDepth is reached.
        /// </summary>
        /// <typeparam name="T">Type of object, can be an entity or a list of entities,
        /// manipulation of lists are done case Object type implements ICollection.</typeparam>
        /// <param name="persistentObject">Object to crawl through.</param>
        /// <param name="sessionFactory">Factory for query the properties type.</param>
        /// <param name="maxDepth">Maximum depth to crawl.</param>
        /// <returns>Object crawled throught.</returns>
        public static T UnproxyObjectTree<T>(this T persistentObject, ISessionFactory sessionFactory, int maxDepth)
        {
            // Starts the walk with no parent type, so nothing is skipped at the top level.
            return persistentObject.UnproxyObjectTree(sessionFactory, maxDepth, null);
        }

        /// <summary>
        /// Receive an object entity and return the same object without proxies until
        /// maxDepth is reached.
        /// </summary>
        /// <typeparam name="T">Type of object, can be an entity or a list of entities,
        /// manipulation of lists are done case Object type implements ICollection.</typeparam>
        /// <param name="persistentObject">Object to crawl through.</param>
        /// <param name="sessionFactory">Factory for query the properties type.</param>
        /// <param name="maxDepth">Maximum depth to crawl.</param>
        /// <returns>Object crawled throught.</returns>
        private static T UnproxyObjectTree<T>(this T persistentObject, ISessionFactory sessionFactory, int maxDepth, System.Type parentType)
        {

            // Se a chamada do Nhibernate deve ser LazyLoad, desconsidera-se o fato de Forçar o Unproxy (Projeto CaixaFácil Mobile)
            if (CacheDados.LazyLoad && CacheDados.ForcarUnproxy == false)
            {
                return persistentObject;
            }

            if (persistentObject == null)
            {
                return default(T);
            }

            Type type = GetUnproxiedType(persistentObject);
            IClassMetadata meta = sessionFactory.GetClassMetadata(type);

            // Past the depth limit the object is replaced by an id-only instance. With maxDepth 1,
            // the root (1) and its direct references (0) are walked, and their references (-1)
            // become placeholders.
            if (maxDepth < 0)
            {
                return CreatePlaceholder(persistentObject, type, meta);
            }

            //Removes the proxy of the object and then removes unecessary proxies in its properties.
            var copy = Unproxy(persistentObject);
            for (Int32 i = 0; i < meta.PropertyTypes.Length; i++)
            {
                IType attribType = meta.PropertyTypes[i];
                string attribName = meta.PropertyNames[i];
                PropertyInfo attribute = type.GetProperty(attribName);

                if (attribType.IsCollectionType)
                {
                    // The property is read on the unproxied object. Enumerating a lazy collection
                    // below loads it.
                    object collection = attribute.GetValue(copy, null);
                    ICollection iCollection = collection as ICollection;

                    //Test if object has a value.
                    if (iCollection != null)
                    {
                        foreach (object item in iCollection)
                        {
                            // The loop stops at the first element whose type equals the type of
                            // the object that led here. This cuts back-references such as a
                            // child's collection pointing at its parent, and later elements in
                            // that collection are not visited either.
                            if (parentType != null && item != null)
                            {
                                if (item.GetUnproxiedType().Equals(parentType))
                                {
                                    //Se o item for igual ao tipo para o parente do objeto, quebra o laço
                                    break;
                                }
                            }

                            if (item == null)
                            {
                                //Test if item is a valid object.
                                continue;
                            }
                            else
                            {
                                // The returned value is not stored, so collection items stay in
                                // place. Only the properties of each item's underlying object are
                                // rewritten by the recursive call.
                                item.UnproxyObjectTree(sessionFactory, maxDepth - 1, type);
                            }
                        }
                    }
                }
                else if (attribType.IsEntityType)
                {
                    object value = attribute.GetValue(copy, null);
                    if (value != null)
                    {
                        if (parentType != null)
                        {
                            // A reference of the parent's type is left untouched. This keeps the
                            // walk from bouncing between two entities that point at each other.
                            if (value.GetUnproxiedType().Equals(parentType))
                            {
                                //Se o valor for igual ao tipo para o parente do objeto, ignora a propriedade
                                continue;
                            }
                        }

                        // Yields either the walked, unproxied value or, past the depth limit, a
                        // placeholder that replaces the reference.
                        object trulyValue = value.UnproxyObjectTree(sessionFactory, maxDepth - 1, type);
                        try
                        {
                            attribute.SetValue(copy, trulyValue, null);
                        }
                        catch (ArgumentException)
                        {
                            //Catches the exception when trying to access a 
                            //property without setter.
                            continue;
                        }
                    }
                }
            }

            // The result is the underlying object itself, so the caller's entity graph is changed
            // in place.
            return copy;
        }

        /// <summary>
        /// Creates an new instance of this object without its attributes except the type identifier.
        /// </summary>
        /// <typeparam name="T">Type of object persistentObject.</typeparam>
        /// <param name="persistentObject">Object to create the placeholder for.
        /// It must at least have an identifier.</param>
        /// <param name="persistentType">The truly type of object persistentObject,
        /// that wasn't casted to its Hibernate Proxy super class.</param>
        /// <param name="classMetadata">The metadata associated with the object persistentObject.</param>
        /// <returns>The object created with only its persistentType and identifier.</returns>
        private static T CreatePlaceholder<T>(T persistentObject, Type persistentType, IClassMetadata classMetadata)
        {
            // Activator.CreateInstance requires a public parameterless constructor on the real
            // type.
            T placeholder = (T)Activator.CreateInstance(persistentType);
            // Classes without an identifier property get a bare default instance.
            if (classMetadata.HasIdentifierProperty)
            {
                Object entityIdentifier = classMetadata.GetIdentifier(persistentObject, EntityMode.Poco);
                classMetadata.SetIdentifier(placeholder, entityIdentifier, EntityMode.Poco);
            }
            return placeholder;
        }
        #endregion

        #region Queries do Hibernate

        /// <summary>
        /// Define as projeções da criteria com o uso dos Aliases.
        /// </summary>
        /// <param name="criteria">Objeto do tipo Criteria.</param>
        /// <param name="list">Lista de atributos que se deseja definir.</param>
        public static ICriteria SetAliasedProjection(this ICriteria criteria, params String[] list)
        {
            // Each entry is either "property" or "property alias", split at spaces. For example,
            // "Pessoa.Nome nomePessoa" projects Pessoa.Nome under the alias nomePessoa, and only
            // the first two tokens are used.
            return criteria.SetProjection(list.Select(s => s.Contains(' ') ? SetAlias(s.Split(' ')[0], s.Split(' ')[1]) : SetAlias(s)).ToArray());
        }

        /// <summary>
        /// Define o Alias de uma propriedade de um entidade do Nhibernate.
        /// </summary>
        /// <param name="property">Propriedade do qual terá o Alias atribuído.</param>
        /// Remove o this da property para não dar exceção no framework
        public static IProjection SetAlias(this String property)
        {
            String alias = property;
            // For example, "this.Placa" projects this.Placa under the alias Placa, while "Placa"
            // keeps Placa as its own alias.
            if (property.StartsWith("this."))
                alias = property.Remove(0, 5);

            return SetAlias(property, alias);
        }

        /// <summary>
        /// Define o Alias de uma propriedade de um entidade do Nhibernate.
        /// </summary>
        /// <param name="property">Propriedade do qual terá o Alias atribuído.</param>
        /// <param name="alias">Alias da propriedade definida.</param>
        public static IProjection SetAlias(this String property, String alias)
        {
            // Wraps the property projection in an alias, which is the name that result
            // transformers match against.
            return Projections.Alias(Projections.Property(property), alias);
        }

        /// <summary>
        /// Define o Alias de uma projeção já montada, com a mesma regra do alias das propriedades:
        /// "this.Id" vira "Id".
        /// </summary>
        /// <param name="projection">Projeção do qual terá o Alias atribuído.</param>
        /// <param name="alias">Alias da projeção.</param>
        public static IProjection SetAlias(this IProjection projection, String alias)
        {
            if (alias.StartsWith("this."))
                alias = alias.Remove(0, 5);

            return Projections.Alias(projection, alias);
        }

        /// <summary>
        /// Cria uma criteria para consultar em uma classe do Nhibernate definindo os atributos a serem retornados
        /// e os tranforma por AliasToBeanResultTransformer para uma instância de uma classe já existente.
        /// </summary>
        /// <returns>Objeto criado.</returns>
        /// <param name="session">Session da consulta se é possível realizar o LINQ.</param>
        /// <param name="aliases">Lista de Aliases que se deseja retornar na consulta.</param>
        /// <typeparam name="T">Classe de retorno da criteria.</typeparam>
        public static ICriteria CreateCriteriaResultTransformer<T>(ISession session, String[] aliases) where T : class
        {
            List<IProjection> projections = new List<IProjection>();
            foreach (string s in aliases)
                projections.Add(SetAlias(s));

            // AliasToBeanResultTransformer fills a new T per row by matching each alias to a
            // property of T, so every alias passed in must name a settable property on T.
            return session.CreateCriteria<T>().SetProjection(projections.ToArray()).SetResultTransformer(new AliasToBeanResultTransformer(typeof(T)));
        }
        #endregion
        /// <summary>
        /// Retorna um objeto estaticamente tipado baseado na posição de um objeto não estaticamente tipado.
        /// </summary>
        /// <returns>The object in specified position.</returns>
        /// <param name="collection">Coleção de objetos de onde será retornado um objeto.</param>
        /// <param name="positionIndex">Posição do objeto a ser retornado da coleção.</param>
        /// <typeparam name="T">Tipo do elemento da coleção..</typeparam>
        public static T GetObjectInSpecifiedPosition<T>(this IEnumerable collection, int positionIndex) where T : class
        {
            // A null collection gives null instead of throwing.
            if (collection == null)
                return default(T);
            IEnumerator enumerator = collection.GetEnumerator();

            // If index is not found, returns null.
            Boolean notFound = false;
            // MoveNext runs positionIndex + 1 times. Index 2 advances three times and lands on the
            // third element, while a shorter sequence sets notFound and null is returned.
            for (int i = 0; i <= positionIndex; i++)
            {
                if (!enumerator.MoveNext())
                {
                    notFound = true;
                    break;
                }
            }

            if (notFound)
                return default(T);

            // The cast throws if the element found is not a T.
            return (T)enumerator.Current;
        }

        /// <summary>
        /// Same as above for a typed sequence, so that T is inferred from the collection.
        /// </summary>
        public static T GetObjectInSpecifiedPosition<T>(this IEnumerable<T> collection, int positionIndex) where T : class
        {
            return GetObjectInSpecifiedPosition<T>((IEnumerable)collection, positionIndex);
        }
    }
}
