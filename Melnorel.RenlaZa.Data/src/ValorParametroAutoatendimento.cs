/*
 * Holds one self-service POS parameter value for an Empresa and maps its ParametroAtributoLogico
 * to the ParametrosLogicosPAA enum. Equals and GetHashCode are not overridden, so instances
 * compare by reference.
 */
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Classe que representa os valores dos parametros do pdv autoatendimento
    /// </summary>
    public class ValorParametroAutoatendimento
    {
        #region Propriedades

        /// <summary>
        /// Id
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Valor
        /// </summary>
        public virtual string Valor { get; set; }

        /// <summary>
        /// Parâmetro Logico
        /// </summary>
        public virtual ParametroAtributoLogico ParametroAtributoLogico { get; set; }

        /// <summary>
        /// Empresa
        /// </summary>
        public virtual Empresa Empresa { get; set; }


        /// <summary>
        /// With no ParametroAtributoLogico this returns PadraoSistema; otherwise it casts the Id
        /// straight to the enum, so an Id with no matching enum member still comes back as that
        /// number.
        /// </summary>
        public virtual ParametrosLogicosPAA ParametroLogicoPAA
        {
            get
            {
                if (ParametroAtributoLogico == null)
                    return ParametrosLogicosPAA.PadraoSistema;
                else
                    return (ParametrosLogicosPAA)ParametroAtributoLogico.Id;
            }
        }

        #endregion
    }
}
