/*
 * Records one licence-server check: when it ran, days offline, days until blocking, a message held
 * as UTF-8 bytes, an invoice link, and links to the API and token used. StatusChave and
 * TipoReguaCobranca are kept as numbers behind enum properties. There is no Equals override, so
 * comparison is by reference.
 */
using System;
using System.Text;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class LicenseServerConsulta
    {
        private const string linkFaturaAlternativo = "https://portal.example/Intranet";

        #region Getters / Setters

        public virtual Int32 Id { get; set; }

        public virtual DateTime DataHoraConsulta { get; set; }

        public virtual Int32 StatusChaveNumerico { get; set; }

        public virtual LicenseServerStatusChave StatusChave
        {
            get
            {
                // Converted through Util on each read; only the Int32 is stored.
                return Util.ToEnum<LicenseServerStatusChave>(StatusChaveNumerico);
            }
            set
            {
                StatusChaveNumerico = Util.GetId(value);
            }
        }

        public virtual Int32 DiasOffline { get; set; }

        public virtual Int32 TipoReguaCobrancaNumerico { get; set; }

        public virtual LicenseServerTipoRegua TipoReguaCobranca
        {
            get
            {
                return Util.ToEnum<LicenseServerTipoRegua>(TipoReguaCobrancaNumerico);
            }
            set
            {
                TipoReguaCobrancaNumerico = Util.GetId(value);
            }
        }

        public virtual Byte[] Mensagem { get; set; }

        public virtual string MensagemTexto
        {
            get
            {
                // Null bytes read as null; otherwise the bytes decode as UTF-8.
                return Mensagem == null ? null : System.Text.Encoding.UTF8.GetString(Mensagem);
            }
            set
            {
                // Null or empty input is ignored, so it cannot clear an existing message.
                if (!Util.IsNullOrEmpty(value))
                    Mensagem = System.Text.Encoding.UTF8.GetBytes(value);
            }
        }

        private string linkFatura;

        public virtual string LinkFatura
        {
            get
            {
                // Falls back to the fixed link while nothing is set; assigning null restores the
                // fallback.
                return linkFatura ?? linkFaturaAlternativo;
            }
            set
            {
                linkFatura = value;
            }
        }

        public virtual Int32 QtdDiasBloqueio { get; set; }

        public virtual ApiLicenseServer ApiLicenseServer { get; set; }

        public virtual Token Token { get; set; }

        #endregion
    }
}
