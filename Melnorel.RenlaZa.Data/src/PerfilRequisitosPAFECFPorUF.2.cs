namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Classe que representa os dados de um Perfil referente aos Requisitos do PAFECF e a que estado ele representa
    /// </summary>
    public class PerfilRequisitosPAFECFPorUF
    {
        /// <summary>
        /// Estado
        /// </summary>
        public string UF { get; set; }

        /// <summary>
        /// Identificador do Perfil
        /// </summary>
        public string IdentificacaoPerfil { get; set; }

        /// <summary>
        /// Construtor
        /// </summary>
        /// <param name="uf"></param>
        /// <param name="identificacaoPerfil"></param>
        public PerfilRequisitosPAFECFPorUF(string uf, string identificacaoPerfil)
        {
            // Sets both values at once; the parameterless constructor leaves UF and
            // IdentificacaoPerfil null.
            UF = uf;
            IdentificacaoPerfil = identificacaoPerfil;
        }

        /// <summary>
        /// Construtor
        /// </summary>
        public PerfilRequisitosPAFECFPorUF()
        {
        }
    }
}
