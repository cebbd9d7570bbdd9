using System.Collections.Generic;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Classe que representa os Requisitos do PAFECF
    /// </summary>
    public class PerfilRequisitosPAFECF
    {
        /// <summary>
        /// Identificador do Perfil
        /// </summary>
        public string IdentificacaoPerfil { get; set; }

        /// <summary>
        /// Funcionalidades Inativas
        /// </summary>
        public List<FuncionalidadesEspeciais> FuncionalidadesInativas { get; set; }

        /// <summary>
        /// Construtor
        /// </summary>
        public PerfilRequisitosPAFECF()
        {
            // The list starts empty rather than null, so callers can add to or iterate
            // FuncionalidadesInativas without a null check.
            FuncionalidadesInativas = new List<FuncionalidadesEspeciais>();
        }
    }
}
