/*
 * Holds a reason, two timestamps, a shift number, an authorizing Usuario and a set of
 * DepositoCofre entries. It compares instances by value through reflection, and only public
 * properties typed primitive, string, DateTime or TimeSpan are read, so UsuarioAutorizador and
 * Depositos never affect equality or hashing.
 */
using Iesi.Collections.Generic;
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
	public class ExclusaoDepositoCofre
	{
		public virtual int Id { get; set; }
		public virtual DateTime DataHoraExclusaoCPU { get; set; }
		public virtual string MotivoExclusao { get; set; }
		public virtual DateTime DataMovimento { get; set; }
		public virtual int Turno { get; set; }
		public virtual Usuario UsuarioAutorizador { get; set; }

		public virtual ISet<DepositoCofre> Depositos { get; set; }

		#region Constructors
		public ExclusaoDepositoCofre()
		{
			// Starts with an empty ordered set, so entries can be added at once and keep their
			// insertion order.
			this.Depositos = new OrderedSet<DepositoCofre>();
		}
		#endregion

		#region Equals / GetHashCode
		public override bool Equals(object obj)
		{
			if (ReferenceEquals(this, obj))
				return true;

			// Exact runtime type match is required, so a derived-type instance is never equal.
			if (obj == null || obj.GetType() != this.GetType())
				return false;

			// Here the filter keeps Id, DataHoraExclusaoCPU, MotivoExclusao, DataMovimento and
			// Turno.
			var properties = this.GetType().GetProperties().Cast<System.Reflection.PropertyInfo>()
				 .Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)));

			foreach (var p in properties)
			{
				var thisValue = p.GetValue(this, null);
				var objValue = p.GetValue(obj, null);
				// Null on both sides counts as equal; null on one side returns false.
				if (thisValue != null && objValue != null)
				{
					if (thisValue.Equals(objValue))
						continue;
					else
						return false;
				}
				else if ((thisValue == null && objValue != null) || (thisValue != null && objValue == null))
					return false;
			}

			return true;
		}

		public override int GetHashCode()
		{
			// Sorted names give DataHoraExclusaoCPU, DataMovimento, Id, MotivoExclusao, Turno, so
			// the format string becomes "{0}|{1}|{2}|{3}|{4}|".
			var properties = this.GetType().GetProperties().Cast<System.Reflection.PropertyInfo>()
				.Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
				.OrderBy(p => p.Name);
			string formatString = string.Empty;

			var arrProps = new object[properties.Count()];
			short i = 0;
			foreach (var p in properties)
			{
				formatString += "{" + i + "}|";
				arrProps[i] = p.GetValue(this, null);
				i += 1;
			}

			return string.Format(formatString, arrProps).GetHashCode();
		}
		#endregion
	}
}
