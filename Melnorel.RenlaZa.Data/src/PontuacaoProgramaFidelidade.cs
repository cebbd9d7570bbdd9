/*
 * Keeps the loyalty points a Venda earned under one ProgramasFidelidade programme: the card
 * number, the scored items, text lines, a points status and a send status. Both constructors make
 * sure the two collections exist, and the second one also sets the programme. Equality is by value
 * over Id, NumeroCartao and the three short mirrors of the enums. Venda, the item set and the text
 * lines are left out.
 */
using Melnorel.RenlaZa.Data.Enum;
using Iesi.Collections.Generic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Melnorel.RenlaZa.Data
{
	//------------------------------------------------------------------------
	public class PontuacaoProgramaFidelidade
	{
		//------------------------------------------------------------------------
		public virtual int Id { get; set; }
		public virtual Venda Venda { get; set; }
		public virtual ProgramasFidelidade ProgramaFidelidade { get; set; }
		/// <summary>
		/// The enums are exposed as shorts by casting both ways. Enum types are not primitive, so
		/// Equals and GetHashCode compare these mirrors rather than the enums.
		/// </summary>
		public virtual short ProgramaFidelidadeNumerico 
		{ 
			get { return (short)ProgramaFidelidade; }
			set { ProgramaFidelidade = (ProgramasFidelidade)value; }
		}
		
		public virtual string NumeroCartao { get; set; }
		public virtual Iesi.Collections.Generic.ISet<ItemPontuacaoProgramaFidelidade> ItensPontuacao { get; set; }
		public virtual SituacoesPontuacaoProgramaFidelidade Situacao { get; set; }
		public virtual short SituacaoNumerico
		{
			get { return (short)Situacao; }
			set { Situacao = (SituacoesPontuacaoProgramaFidelidade)value; }
		}
		public virtual List<string> LinhasTextoPontuacao { get; set; }
		public virtual SituacoesEnvioPontuacaoProgramaFidelidade SituacaoEnvio { get; set; }
		public virtual short SituacaoEnvioNumerico
		{
			get { return (short)SituacaoEnvio; }
			set { SituacaoEnvio = (SituacoesEnvioPontuacaoProgramaFidelidade)value; }
		}

		//------------------------------------------------------------------------
		public PontuacaoProgramaFidelidade()
		{
			// OrderedSet keeps items in insertion order and drops an item that
			// ItemPontuacaoProgramaFidelidade's own equality finds already present.
			ItensPontuacao = new OrderedSet<ItemPontuacaoProgramaFidelidade>();
			LinhasTextoPontuacao = new List<string>();
		}

		//------------------------------------------------------------------------
		public PontuacaoProgramaFidelidade(ProgramasFidelidade ePrograma):this()
		{
			ProgramaFidelidade = ePrograma;
		}

		//------------------------------------------------------------------------
		public override bool Equals(object obj)
		{
			PropertyInfo[] oPropriedades;

			if (ReferenceEquals(this, obj))
				return true;

			if ((obj == null) || (obj.GetType() != GetType()))
				return false;

			oPropriedades = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
			foreach (PropertyInfo oPropriedade in oPropriedades.Cast<PropertyInfo>().Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType))))
			{
				object oPropriedadeValorThis = oPropriedade.GetValue(this, null);
				object oPropriedadeValorObj = oPropriedade.GetValue(obj, null);

				if (oPropriedadeValorThis != null && oPropriedadeValorObj != null)
				{
					if (!oPropriedadeValorThis.Equals(oPropriedadeValorObj))
						return false;
				}
				else if ((oPropriedadeValorThis == null && oPropriedadeValorObj != null) || (oPropriedadeValorThis != null && oPropriedadeValorObj == null))
					return false;
			}

			return true;
		}

		//------------------------------------------------------------------------
		public override int GetHashCode()
		{
			// Name order is Id, NumeroCartao, ProgramaFidelidadeNumerico, SituacaoEnvioNumerico,
			// SituacaoNumerico. For Id 5, card "AB", programme 2, send status 0 and status 1, the
			// hashed string is "5|AB|2|0|1|". A null card formats as an empty string.
			var oPropriedades = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
				.Cast<PropertyInfo>()
				.Where(p => (p.PropertyType.IsPrimitive || new[] { typeof(string), typeof(DateTime), typeof(TimeSpan) }.Contains(p.PropertyType)))
				.OrderBy(p => p.Name);

			var oFormatoObjeto = string.Empty;
			var oValores = new object[oPropriedades.Count()];
			int iIndice = 0;

			foreach (var oPropriedade in oPropriedades)
			{
				oFormatoObjeto += "{" + iIndice + "}" + "|";
				oValores[iIndice] = oPropriedade.GetValue(this, null);
				iIndice++;
			}

			return string.Format(oFormatoObjeto, oValores).GetHashCode();
		}
	}
}
