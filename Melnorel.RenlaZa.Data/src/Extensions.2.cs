using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NHibernate;
using NHibernate.Proxy;
using NHibernate.Transform;
using NHibernate.Criterion;
using Projections = NHibernate.Criterion.Projections;
using NHibernate.Type;
using NHibernate.Collection;
using NHibernate.Metadata;

namespace Melnorel.RenlaZa.Data
{
    public static class Extensions
    {
        /// <summary>
        /// Converts the persistent object to a DTO.
        /// </summary>
        /// <param name="persistentObject">The persistent object.</param>
        /// <param name="sessionFactory">The session factory.</param>
        public static T ConvertToDTO<T>(this T persistentObject, ISessionFactory sessionFactory) where T : class
        {
            // Metadata is looked up by the mapped class, because a proxy's own runtime type is not
            // registered with the session factory.
            Type persistentType = persistentObject.GetUnproxiedType();
            IClassMetadata classMetadata = sessionFactory.GetClassMetadata(persistentType);
            // The copy is created from the mapped type, not from a proxy class, and is cast back
            // to T at the end.
            var dto = Activator.CreateInstance(persistentType);

            //Id
            object id = classMetadata.GetIdentifier(persistentObject, EntityMode.Poco);
            // The identifier is not in PropertyTypes, so it has to be copied separately.
            classMetadata.SetIdentifier(dto, id, EntityMode.Poco);

            //Outras propriedades
            for (int index = 0; index < classMetadata.PropertyTypes.Length; index++)
            {
                IType propertyType = classMetadata.PropertyTypes[index];
                string propertyName = classMetadata.PropertyNames[index];
                PropertyInfo dtoPropertyInfo = persistentType.GetProperty(propertyName);

                if (propertyType.IsCollectionType)
                {
                    var collection = (dtoPropertyInfo.GetValue(persistentObject, null) as IPersistentCollection);
                    // Uninitialized collections are not touched, which avoids triggering a lazy
                    // load. The copy gets null instead.
                    if (collection.WasInitialized)
                    {
                        var itemParent = dtoPropertyInfo.GetValue(persistentObject, null);

                        object col = null;

                        // cria objeto generico da collection
                        foreach (var item in (ICollection)itemParent)
                        {
                            // The target collection is created on the first item and typed from
                            // that item's mapped type. An empty source collection leaves the
                            // copy's property unassigned.
                            if (col == null)
                            {
                                if (itemParent is Iesi.Collections.ISet)
                                    dtoPropertyInfo.SetValue(dto, Activator.CreateInstance(typeof(Iesi.Collections.Generic.HashedSet<>).MakeGenericType(new[] { item.GetUnproxiedType() })), null);

                                if (itemParent is IList)
                                    dtoPropertyInfo.SetValue(dto, Activator.CreateInstance(typeof(List<>).MakeGenericType(new[] { item.GetUnproxiedType() })), null);

                                col = dtoPropertyInfo.GetValue(dto, null);
                            }

                            if (col is Iesi.Collections.ISet)
                                (col as Iesi.Collections.ISet).Add(ConvertToDTO(item, sessionFactory));
                            else if (col is IList)
                                (col as IList).Add(ConvertToDTO(item, sessionFactory));
                        }
                    }
                    else
                    {
                        dtoPropertyInfo.SetValue(dto, null, null);  //Ignora campos coleções não inicializadas
                    }
                }
                else if (propertyType.IsEntityType)
                {
                    var valor = dtoPropertyInfo.GetValue(persistentObject, null);
                    if (valor != null)
                    {
                        // Uninitialized references become an instance holding only the identifier,
                        // again avoiding a load.
                        if (valor is INHibernateProxy)
                        {
                            var entityInfo = sessionFactory.GetClassMetadata(dtoPropertyInfo.PropertyType);
                            dtoPropertyInfo.SetValue(dto, CreatePlaceholder(valor, dtoPropertyInfo.PropertyType, entityInfo), null);
                        }
                        else
                        {
                            // Initialized references are copied recursively. A reference cycle
                            // between initialized entities would recurse without end.
                            dtoPropertyInfo.SetValue(dto, ConvertToDTO(valor, sessionFactory), null);
                        }
                    }
                }
                else
                {
                    dtoPropertyInfo.SetValue(dto, dtoPropertyInfo.GetValue(persistentObject, null), null);
                }
            }

            return (T)dto;
        }

        public static T Unproxy<T>(this T persistentObject)
        {
            // When lazy loading is on and unproxying is not forced, the object is returned as is,
            // possibly still a proxy.
            if (CacheDados.LazyLoad && !CacheDados.ForcarUnproxy)
                return persistentObject;

            if (persistentObject is INHibernateProxy)
                return (T)(persistentObject as INHibernateProxy).HibernateLazyInitializer.GetImplementation();

            return persistentObject;
        }

        public static Type GetUnproxiedType<T>(this T persistentObject)
        {
            // PersistentClass gives the mapped type without initializing the proxy.
            if (persistentObject is INHibernateProxy)
                return (persistentObject as INHibernateProxy).HibernateLazyInitializer.PersistentClass;

            return persistentObject.GetType();
        }


        private static string[] hierarquiaObjetos = new string[] {  "PedidoVenda",
                                                                    "ItemVenda",
                                                                    "Produto",
                                                                    "ProdutoFornecedor",
                                                                    "OC",
                                                                    "ItemRecebimento" };

        /// <summary>
        /// maxDepth counts the remaining levels. Each nested step subtracts one, and anything below
        /// zero becomes an identifier-only placeholder.
        /// </summary>
        public static T UnproxyObjectTree<T>(this T persistentObject, ISessionFactory sessionFactory, int maxDepth)
        {
            return UnproxyObjectTree(persistentObject, sessionFactory, maxDepth, null);
        }

        private static T UnproxyObjectTree<T>(this T persistentObject, ISessionFactory sessionFactory, int maxDepth, Type parentType)
        {
            if (CacheDados.LazyLoad && !CacheDados.ForcarUnproxy)
                return persistentObject;

            if (persistentObject == null)
                return default(T);

            Type persistentType = persistentObject.GetUnproxiedType();
            IClassMetadata classMetadata = sessionFactory.GetClassMetadata(persistentType);

            // At this depth the object is replaced by a new instance holding only the identifier.
            // Collections and references below it are not followed.
            if (maxDepth < 0)
                return CreatePlaceholder(persistentObject, persistentType, classMetadata);

            T t = persistentObject.Unproxy();

            for (int index = 0; index < classMetadata.PropertyTypes.Length; index++)
            {
                IType propertyType = classMetadata.PropertyTypes[index];
                string propertyName = classMetadata.PropertyNames[index];
                PropertyInfo propertyInfo = persistentType.GetProperty(propertyName);

                if (propertyType.IsCollectionType)
                {
                    // The loop only walks collection members so they get unproxied in place. The
                    // collection itself is not reassigned.
                    var collection = propertyInfo.GetValue(t, null) as ICollection;

                    if (collection != null)
                    {
                        foreach (object member in collection)
                        {
                            //	Se o pai deste pai é ele mesmo saia, ou seja, se esta voltando pra página principal.
                            if (parentType != null && member != null && member.GetUnproxiedType().Equals(parentType))
                                break;

                            // Passes the mapped type, not a proxy class, as parentType for the
                            // children.
                            if (member != null)
                                member.UnproxyObjectTree(sessionFactory, maxDepth - 1, persistentType);
                        }
                    }
                }
                else if (propertyType.IsEntityType)
                {
                    object entity = propertyInfo.GetValue(t, null);
                    if (entity != null)
                    {
                        //	Serve pra não dar loop infinito pra sempre no PedidoVendaItem.
                        //	Este item precisa do seu pai (Pedido de venda), este pedido de venda precisa de seus
                        //	itens de pedido de venda, ou seja! loop infinito, então a unica forma de resolver isso seria pegando o pai
                        //	exemplo : retorna de um item de venda que tem o pai pedido de venda, para o pedido de venda pede os itens da venda sem
                        //	retornar da hierarquia do itemvenda.
                        if (parentType == null || !entity.GetUnproxiedType().Equals(parentType))
                        {
                            object obj = entity.UnproxyObjectTree(sessionFactory, maxDepth - 1, persistentType);
                            // SetValue can throw ArgumentException when the returned object's type
                            // does not fit the property. In that case the property keeps its
                            // previous value.
                            try
                            {
                                propertyInfo.SetValue(t, obj, null);
                            }
                            catch (ArgumentException)
                            {
                                //	Ignore erros de instância diferente na hierarquia
                            }
                        }
                    }
                }
            }

            return t;
        }

        private static T CreatePlaceholder<T>(T persistentObject, Type persistentType, IClassMetadata classMetadata)
        {
            // Requires a public parameterless constructor on the mapped type.
            var placeholder = Activator.CreateInstance(persistentType);
            if (classMetadata.HasIdentifierProperty)
            {
                object identifier = classMetadata.GetIdentifier(persistentObject, EntityMode.Poco);
                classMetadata.SetIdentifier(placeholder, identifier, EntityMode.Poco);
            }
            return (T)placeholder;
        }

        /// <summary>
        /// Recebe um objeto de busca e cria um SELECT com APENAS as variáveis desejadas
        /// </summary>
        public static ICriteria SetAliasedProjection(this ICriteria criteria, params string[] list)
        {
            // Each entry is "property" or "property alias", split on spaces. Example:
            // "Cliente.Nome nome" projects Cliente.Nome as "nome". Only the first two
            // space-separated words are used.
            return criteria.SetProjection(list.Select(s => s.Contains(' ') ? SetAlias(s.Split(' ')[0], s.Split(' ')[1]) : SetAlias(s)).ToArray());
        }

        /// <summary>
        /// Recebe uma nome de propriedade e retorna o ajuste necessário para que seu nome não se repita em uma busca com Join Fetch
        /// </summary>
        public static IProjection SetAlias(string property)
        {
            var alias = property;

            // Example: "this.Descricao" keeps the full path for the property but is aliased
            // "Descricao", which matches the bean property name for AliasToBeanResultTransformer.
            if (property.StartsWith("this."))
                alias = property.Remove(0, 5);

            return SetAlias(property, alias);
        }

        /// <summary>
        /// Recebe uma nome de propriedade e retorna o ajuste necessário para que seu nome não se repita em uma busca com Join Fetch
        /// </summary>
        public static IProjection SetAlias(string property, string alias)
        {
            return Projections.Alias(Projections.Property(property), alias);
        }

        public static ICriteria CreateCriteriaResultTransformer<T>(ISession session, string[] aliases) where T : class
        {
            List<IProjection> projList = new List<IProjection>();
            foreach (string alias in aliases)
            {
                projList.Add(SetAlias(alias));
            }

            // Each alias must match a writable property of T, or the transformer cannot fill the
            // result.
            return session.CreateCriteria<T>().SetProjection(projList.ToArray()).SetResultTransformer(new AliasToBeanResultTransformer(typeof(T)));
        }
        public static T GetObjectInSpecifiedPosition<T>(this IEnumerable collection, int positionIndex) where T : class
        {
            if (collection == null)
                return default(T);
            IEnumerator enumerator = collection.GetEnumerator();

            bool positionFound = false;

            // Advances positionIndex+1 times, so index 0 yields the first item. Running out of
            // items returns null.
            for (int i = 0; i <= positionIndex; i++)
            {
                if (!enumerator.MoveNext())
                {
                    positionFound = true;
                    break;
                }
            }
            return positionFound ? null : (T)enumerator.Current;
        }
    }
}
