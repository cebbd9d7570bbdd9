/*
 * Serializable pairing of a profile identifier with the FuncionalidadesEspeciais values to
 * disable; the constructor starts that list empty, so callers can add to it without a null check.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Data
{
	[Serializable]
	public class PerfilRequisitosPAFECF
	{
		/// <summary>
		/// Identificador do perfil de comportamento
		/// </summary>
		public string IdentificacaoPerfil { get; set; }

		/// <summary>
		/// Lista das funcionalidades que serão desativadas
		/// </summary>
		public List<FuncionalidadesEspeciais> FuncionalidadesInativas { get; set; }

		public PerfilRequisitosPAFECF()
		{
			FuncionalidadesInativas = new List<FuncionalidadesEspeciais>();
		}
	}
}
