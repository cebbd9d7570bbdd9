/*
 * Holds five scalar values, a nullable date and three sets of related records, and compares
 * instances by value: Equals and GetHashCode reflect over the public properties of primitive,
 * string, DateTime or TimeSpan type, which here means Id, Login, Senha, Papel and
 * ExigirAlteracaoSenha.
 */
using System;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Iesi.Collections.Generic;
using Newtonsoft.Json;
using System.Reflection;
using System.Linq;

namespace Melnorel.RenlaZa.Data
{
    public class Usuario
	{
		#region Propriedades

		public virtual int Id { get; set; }
		public virtual string Login { get; set; }
		public virtual string Senha { get; set; }
		public virtual string Papel { get; set; }
		public virtual bool ExigirAlteracaoSenha { get; set; }
		/// <summary>
		/// DateTime? is not DateTime, so DataInclusao is left out of both Equals and GetHashCode.
		/// </summary>
		public virtual DateTime? DataInclusao { get; set; }

		/// <summary>
		/// Newtonsoft.Json uses the named converter for this property; its type argument names
		/// OrderedSet&lt;Grupo&gt; as the concrete class behind the ISet&lt;Grupo&gt; interface.
		/// None of the set properties is compared or hashed.
		/// </summary>
		[JsonConverter(typeof(JsonConcreteTypeConverter<OrderedSet<Grupo>>))]
		public virtual ISet<Grupo> Grupos { get; set; }

		[JsonConverter(typeof(JsonConcreteTypeConverter<OrderedSet<PermissaoAcesso>>))]
		public virtual ISet<PermissaoAcesso> Permissoes { get; set; }

		/// <summary>
		/// Restricoes carries the same converter and element type as Permissoes.
		/// </summary>
		[JsonConverter(typeof(JsonConcreteTypeConverter<OrderedSet<PermissaoAcesso>>))]
		public virtual ISet<PermissaoAcesso> Restricoes { get; set; }

		#endregion

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(this, obj)) return true;
			if (obj == null || obj.GetType() != GetType()) return false;

			PropertyInfo[] properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
				.Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).ToArray();

			foreach (PropertyInfo p in properties)
			{
				object valor1 = p.GetValue(this, null);
				object valor2 = p.GetValue(obj, null);

				if (valor1 != null && valor2 != null)
				{
					if (valor1.Equals(valor2))
						continue;

					return false;
				}

				if (valor1 == null && valor2 != null || valor1 != null && valor2 == null)
					return false;
			}

			return true;
		}

		public override int GetHashCode()
		{
			PropertyInfo[] properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Cast<PropertyInfo>()
				.Where(p => p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)).OrderBy(p => p.Name).ToArray();

			string mascara = string.Empty;
			object[] ps = new object[properties.Count()];
			int i = 0;

			foreach (PropertyInfo p in properties)
			{
				mascara += "{" + i + "}|";
				ps[i] = p.GetValue(this, null);
				i++;
			}

			// Senha is one of the formatted values, so changing it changes the hash.
			return string.Format(mascara, ps).GetHashCode();
		}
	}
}
