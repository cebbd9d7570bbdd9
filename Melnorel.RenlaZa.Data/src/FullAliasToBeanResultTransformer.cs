/*
 * Turns each NHibernate result row into an instance of a given type by alias, and merges rows
 * whose plain-alias values match into one instance, so that several joined rows yield one object.
 * TransformTuple builds or reuses an instance per row and records new ones in hashtable and
 * distinct. TransformList then returns those instances in first-seen order and clears both. It
 * must therefore run after every row of a query and before the transformer is used again.
 */
using System;
using System.Linq;
using System.Collections;
using System.Reflection;
using System.Collections.Generic;

using NHibernate;
using NHibernate.Cfg;
using NHibernate.Engine;
using NHibernate.Transform;

using NHibernate.Properties;

namespace Melnorel.RenlaZa.Data
{
    public class FullAliasToBeanResultTransformer : IResultTransformer
    {
        private readonly Type resultClass;
        private readonly IPropertyAccessor propertyAccessor;
        private readonly ConstructorInfo constructor;
        private readonly PropertyReflector propertyReflector;
        /// <summary>
        /// Keys are the plain-alias value arrays of a row; the structural comparer treats two
        /// arrays as equal when their elements are equal one by one, not only when they are the
        /// same array.
        /// </summary>
        private readonly Hashtable hashtable;
        private readonly ArrayList distinct;

        public FullAliasToBeanResultTransformer(System.Type resultClass)
        {
            Console.WriteLine(DateTime.Now);

            if (resultClass == null)
            {
                throw new ArgumentNullException("resultClass");
            }

            this.resultClass = resultClass;

            constructor = resultClass.GetConstructor(
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
                null, Type.EmptyTypes, null);

            // Value types skip this check, since they are created below without a constructor.
            if (constructor == null && resultClass.IsClass)
            {
                throw new ArgumentException(
                    "The target class of a AliasToBeanResultTransformer need a parameter-less constructor",
                    "resultClass");
            }

            propertyAccessor = new ChainedPropertyAccessor(
                new IPropertyAccessor[] { PropertyAccessorFactory.GetPropertyAccessor(null),
                                  PropertyAccessorFactory.GetPropertyAccessor("field") });

            propertyReflector = new PropertyReflector(resultClass);

            hashtable = new Hashtable(StructuralComparisons.StructuralEqualityComparer);
            distinct = new ArrayList();
        }

        public object TransformTuple(object[] tuple, string[] aliases)
        {
            propertyReflector.ResetCollectionsCache();

            List<int> Indices = new List<int>();

            object result;
            try
            {
                result = resultClass.IsClass ? constructor.Invoke(null) : NHibernate.Cfg.Environment.BytecodeProvider.ObjectsFactory.CreateInstance(resultClass, true);

                // Reading aliases[0] means an empty aliases array fails here with an index error;
                // the plain Exception thrown here is not caught by the two handlers below and
                // reaches the caller unchanged.
                if (aliases[0] == "this")
                {
                    throw new Exception("The aliases of the desired return fields must be defined.");
                }

                // Aliases without a dot are set at once. Dotted ones are only remembered by index,
                // because they must go onto the instance chosen below, which may be one built by
                // an earlier row. A failing set leaves that member unset and the loop goes on.
                for (int i = 0; i < aliases.Length; i++)
                {
                    try
                    {
                        if (aliases[i].Contains(".") == false)
                            propertyReflector.SetValue(result, aliases[i], tuple[i]);
                        else
                            Indices.Add(i);
                    }
                    catch
                    {


                    }
                }


                // Rows whose root values are equal one by one (null apart from empty text) reuse
                // the first instance; distinct keeps first-seen order.
                object[] raiz = tuple.Where((valor, i) => !Indices.Contains(i)).ToArray();

                // Example: aliases Id, Nome, Itens.Valor with rows (1, "A", 10) and (1, "A", 20)
                // give key (1, "A") for both rows. The second row drops its new instance, takes
                // the first one, and only its value 20 is applied to it. distinct then holds one
                // object.
                if (hashtable.Contains(raiz) == false)
                {
                    hashtable.Add(raiz, result);
                    distinct.Add(result);
                }
                else
                {
                    result = hashtable[raiz];
                }



                foreach (int indice in Indices)
                {

                    try
                    {
                        propertyReflector.SetValue(result, aliases[indice], tuple[indice]);
                    }
                    catch { }
                }
            }
            catch (InstantiationException e)
            {
                throw new HibernateException("Could not instantiate result class: " + resultClass.FullName, e);
            }
            catch (MethodAccessException e)
            {
                throw new HibernateException("Could not instantiate result class: " + resultClass.FullName, e);
            }

            return result;
        }

        public IList TransformList(IList list)
        {
            Console.WriteLine(DateTime.Now);

            // Only the runtime type of the incoming list is used, so that type needs a
            // parameterless constructor; the rows it holds are replaced by the merged instances.
            IList Final = (IList)Activator.CreateInstance(list.GetType());

            for (int i = 0; i < distinct.Count; i++)
            {
                Final.Add(distinct[i]);
            }

            // Clearing here ends this query's shared state, so a later query through the same
            // transformer starts with no merged instances.
            hashtable.Clear();
            distinct.Clear();

            Console.WriteLine(DateTime.Now);

            return Final;
        }
    }
}
