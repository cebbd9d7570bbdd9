/*
 * Holds three settable values from a remote promotion-participation request: result kind,
 * participation text and error message.
 */
using Melnorel.RenlaZa.Data.Enum;
using RestSharp.Extensions;

namespace Melnorel.RenlaZa.Business
{
    internal class RetornoParticipacaoVendaPromocao
    {
        public TiposRetornoPromocaoServicoRemoto TipoRetorno { get; set; }
        public string TextoParticipacaoPromocao { get; set; }
        public string MensagemErro { get; set; }
    }
}
