/*
 * Holds one queued replication task: an operation, a table, a primary-key text and the time it was
 * added. All five properties qualify for the reflection-based Equals and GetHashCode, so two tasks
 * are equal only when every field matches.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
    public class TarefaReplicacao
    {
        public virtual int Id { get; set; }

        public virtual string Operacao { get; set; }

        public virtual string Tabela { get; set; }

        public virtual string ChavePrimaria { get; set; }

        /// <summary>
        /// Equals compares DateTime values by their full value. The hash text uses the default
        /// format, which drops fractions of a second, so two tasks differing only by milliseconds
        /// hash alike but are not equal.
        /// </summary>
        public virtual DateTime DataHoraInclusao { get; set; }

		public override bool Equals(object obj)
		{
			if (this == obj)
				return true;
			if ((obj == null) || (obj.GetType() != GetType()))
				return false;
			PropertyInfo[] properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
			foreach (PropertyInfo p in (from p in properties.Cast<PropertyInfo>()
										where p.PropertyType.IsPrimitive || (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)
										select p))
			{
				object val1 = p.GetValue(this, null);
				object val2 = p.GetValue(obj, null);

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
			var fields = from p in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
						 where p.PropertyType.IsPrimitive || (new Type[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }).Contains(p.PropertyType)
						 orderby p.Name
						 select p;

			string identifierPattern = string.Empty;

			object[] objs = new object[fields.Count()];

			int indexProp = 0;
			foreach (var prop in fields)
			{
				// Names sort as ChavePrimaria, DataHoraInclusao, Id, Operacao, Tabela, so the
				// pattern is "{0}|{1}|{2}|{3}|{4}|". Nulls format as empty text.
				identifierPattern += "{" + indexProp + "}" + "|";
				objs[indexProp] = prop.GetValue(this, null);

				indexProp++;
			}

			return string.Format(identifierPattern, objs).GetHashCode();
		}

	}
}
