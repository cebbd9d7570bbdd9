/*
 * Links a fuel price to one nozzle and its tank, with an optional sale type and an integer
 * PFWinId.
 */
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Data
{
    public class PrecoCombustivelBico
    {
        public virtual int Id { get; set; }

        /// <summary>
        /// Json.NET skips this parent reference when serializing.
        /// </summary>
        [JsonIgnore]
        public virtual PrecoCombustivel PrecoCombustivel { get; set; }

        public virtual Tanque Tanque { get; set; }

        public virtual Bico Bico { get; set; }

        public virtual int? TipoVenda { get; set; }

        public virtual int PFWinId { get; set; }
    }
}
