/*
 * Access data of the PostosHub API for one environment. URL, Usuario and Senha encrypt on write and
 * decrypt on read, the same way as Token.Conteudo, so only the encrypted, hex-encoded copies are
 * stored. The environment is an enum mirrored as an int for storage.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;

namespace Melnorel.RenlaZa.Data
{
    public class ApiPostosHub
    {
        public virtual int Id { get; set; }

        public virtual String URL
        {
            get { return Util.Descriptografar(Constantes.ChaveCriptografiaDados, Util.HEXtoASCII(this.URLCriptografado)); }
            set { this.URLCriptografado = Util.ASCIItoHEX(Util.Criptografar(Constantes.ChaveCriptografiaDados, value)); }
        }
        public virtual String URLCriptografado { get; set; }

        public virtual String Usuario
        {
            get { return Util.Descriptografar(Constantes.ChaveCriptografiaDados, Util.HEXtoASCII(this.UsuarioCriptografado)); }
            set { this.UsuarioCriptografado = Util.ASCIItoHEX(Util.Criptografar(Constantes.ChaveCriptografiaDados, value)); }
        }
        public virtual String UsuarioCriptografado { get; set; }

        public virtual String Senha
        {
            get { return Util.Descriptografar(Constantes.ChaveCriptografiaDados, Util.HEXtoASCII(this.SenhaCriptografado)); }
            set { this.SenhaCriptografado = Util.ASCIItoHEX(Util.Criptografar(Constantes.ChaveCriptografiaDados, value)); }
        }
        public virtual String SenhaCriptografado { get; set; }

        public virtual TiposAmbiente Ambiente { get; set; }
        public virtual int AmbienteNumerico
        {
            get { return (int)this.Ambiente; }
            set { this.Ambiente = (TiposAmbiente)value; }
        }
    }
}
