/*
 * Pairs a UF with a NumeroCredenciamentoPAFECFNaSefaz string; with no Equals override, instances
 * compare by reference.
 */
using Iesi.Collections.Generic;

namespace Melnorel.RenlaZa.Data
{
    public class ControleNumeroCredenciamentoPAFECF
    {
        #region Atributos

        public string UF {
            get;
            set;
        }

        public string NumeroCredenciamentoPAFECFNaSefaz{
            get;
            set;
        }

        #endregion

        #region Métodos

        #endregion

    }
}
