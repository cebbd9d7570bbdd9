/*
 * Access data of one external API (by type and environment): two URLs, user and password. The API
 * type and the environment are enums mirrored as ints for storage.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;

namespace Melnorel.RenlaZa.Data
{
    public class ApiDadosAcesso
    {
        public virtual int Id { get; set; }
        public virtual String Url1 { get; set; }
        public virtual String Url2 { get; set; }
        public virtual String Usuario { get; set; }
        public virtual String Senha { get; set; }

        public virtual TiposApi Tipo { get; set; }
        public virtual int TipoNumerico
        {
            get { return (int)this.Tipo; }
            set { this.Tipo = (TiposApi)value; }
        }

        public virtual TiposAmbiente Ambiente { get; set; }
        public virtual int AmbienteNumerico
        {
            get { return (int)this.Ambiente; }
            set { this.Ambiente = (TiposAmbiente)value; }
        }
    }
}
