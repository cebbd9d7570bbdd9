/*
 * Holds a state record made of an integer Codigo, a Sigla and a Nome, with no behaviour.
 */
using System;

namespace Melnorel.RenlaZa.Data
{
    public class Estado
    {
        public virtual Int32 Codigo
        {
            get;
            set;
        }

        public virtual String Sigla
        {
            get;
            set;
        }

        public virtual String Nome
        {
            get;
            set;
        }
    }
}
