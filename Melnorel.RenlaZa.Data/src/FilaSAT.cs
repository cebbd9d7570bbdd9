/*
 * Holds an Id, a description, a monitoring flag and a warning message, and compares instances by
 * value through reflection. Equals checks each of the four properties, since all are int, string
 * or bool. GetHashCode formats them in name order and hashes the text.
 */
using System;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
	public class FilaSAT
	{
		public virtual int Id { get; set; }
		public virtual string Descricao { get; set; }
		public virtual bool MonitoramentoAtivo { get; set; }
		public virtual string MensagemAvisoErro { get; set; }

		#region Equals / GetHashCode
		public override bool Equals(object obj)
		{
			if (ReferenceEquals(this, obj))
				return true;

			// Runtime types must match exactly.
			if (obj == null || obj.GetType() != this.GetType())
				return false;

			var properties = this.GetType().GetProperties().Cast<System.Reflection.PropertyInfo>()
				 .Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)));

			foreach (var p in properties)
			{
				var thisValue = p.GetValue(this, null);
				var objValue = p.GetValue(obj, null);
				// Two null messages count as equal.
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
			// The sorted names are Descricao, Id, MensagemAvisoErro and MonitoramentoAtivo, so the
			// format string is "{0}|{1}|{2}|{3}|".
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

			// A null Descricao formats as empty text.
			return string.Format(formatString, arrProps).GetHashCode();
		}
		#endregion
	}
}
