/*
 * Access data of the 99 app API for one environment. URL, Key and Secret encrypt on write and
 * decrypt on read, the same way as Token.Conteudo, so only the encrypted, hex-encoded copies are
 * stored. The environment is an enum mirrored as an int for storage.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;

namespace Melnorel.RenlaZa.Data
{
    public class Api99
    {
        public virtual int Id { get; set; }

        public virtual String URL
        {
            get { return Util.Descriptografar(Constantes.ChaveCriptografiaDados, Util.HEXtoASCII(this.URLCriptografado)); }
            set { this.URLCriptografado = Util.ASCIItoHEX(Util.Criptografar(Constantes.ChaveCriptografiaDados, value)); }
        }
        public virtual String URLCriptografado { get; set; }

        public virtual String Key
        {
            get { return Util.Descriptografar(Constantes.ChaveCriptografiaDados, Util.HEXtoASCII(this.KeyCriptografado)); }
            set { this.KeyCriptografado = Util.ASCIItoHEX(Util.Criptografar(Constantes.ChaveCriptografiaDados, value)); }
        }
        public virtual String KeyCriptografado { get; set; }

        public virtual String Secret
        {
            get { return Util.Descriptografar(Constantes.ChaveCriptografiaDados, Util.HEXtoASCII(this.SecretCriptografado)); }
            set { this.SecretCriptografado = Util.ASCIItoHEX(Util.Criptografar(Constantes.ChaveCriptografiaDados, value)); }
        }
        public virtual String SecretCriptografado { get; set; }

        public virtual TiposAmbiente Ambiente { get; set; }
        public virtual int AmbienteNumerico
        {
            get { return (int)this.Ambiente; }
            set { this.Ambiente = (TiposAmbiente)value; }
        }
    }
}
