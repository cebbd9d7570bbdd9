/*
 * Pairs a state code with a profile identifier for PAF-ECF requirements.
 */
using System;

namespace Melnorel.RenlaZa.Data
{
    public class PerfilRequisitosPAFECFPorUF
    {
        #region Propriedades
        public string UF { get; set; }
        public string IdentificacaoPerfil { get; set; }
        #endregion

        #region Construtores
        /// <summary>
        /// Copies both arguments as given; the parameterless constructor leaves both properties
        /// null.
        /// </summary>
        public PerfilRequisitosPAFECFPorUF(String uf, String identificacaoPerfil)
        {
            UF = uf;
            IdentificacaoPerfil = identificacaoPerfil;
        }

        public PerfilRequisitosPAFECFPorUF()
        {

        } 
        #endregion
    }
}
