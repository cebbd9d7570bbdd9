/*
 * Response of the PIN resend, reusing the shared PIN data under "data".
 */
using Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Base;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Respostas
{
    public class ReenviarPin : Resposta
    {
        [JsonProperty("data")]
        public DadosPin Dados { get; set; }

        public ReenviarPin()
        {
            Dados = new DadosPin();
        }
    }

    /// <summary>
    /// PIN data variant that hides SolicitarPin from JSON. ReenviarPin.Dados is declared as
    /// DadosPin, not as this type.
    /// </summary>
    public class ReenviarPinDados : DadosPin
    {
        [JsonIgnore]
        public new bool SolicitarPin {
            get => base.SolicitarPin;
            set => base.SolicitarPin = value;
        }
    }
}
