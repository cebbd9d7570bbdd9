/*
 * A file attached to an EnvioEmail: its bytes, file name and kind. The kind is an enum mirrored as
 * a short for storage.
 */
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class AnexoEmail
    {
        public virtual int Id { get; set; }
        public virtual EnvioEmail Email { get; set; }
        public virtual byte[] Arquivo { get; set; }
        public virtual string NomeArquivo { get; set; }
        public virtual TiposAnexosEmail TipoAnexo { get; set; }
        public virtual short TipoAnexoNumerico
        {
            get { return (short)TipoAnexo; }
            set { TipoAnexo = (TiposAnexosEmail)value; }
        }
    }
}
