/*
 * The settings of the postal-code lookup service (name, user, password, email and base URL),
 * kept in the single API_CEP row that ApiCep in the business layer reads and refreshes from the
 * remote parameter.
 */
using System;

namespace Melnorel.RenlaZa.Data
{
    public class ApiCep
    {
        public virtual int Id
        {
            get;
            set;
        }

        public virtual String Nome
        {
            get;
            set;
        }

        public virtual String Usuario
        {
            get;
            set;
        }

        public virtual String Senha
        {
            get;
            set;
        }

        public virtual String Email
        {
            get;
            set;
        }

        public virtual String Url
        {
            get;
            set;
        }
    }
}
