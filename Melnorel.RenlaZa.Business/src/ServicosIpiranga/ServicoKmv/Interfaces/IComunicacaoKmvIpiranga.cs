using Melnorel.RenlaZa.Data.Kmv_Json_Classes.Acumulo;
using Melnorel.RenlaZa.Data.Kmv_Json_Classes.Cancelamento;
using Melnorel.RenlaZa.Data.Kmv_Json_Classes.Resgate;
using System.Net.Http;
using System.Threading.Tasks;

namespace Melnorel.RenlaZa.Business.ServicosIpiranga.ServicoKmv.Interfaces
{
    /// <summary>
    /// Envio das requisições do programa Km de Vantagens ao serviço da Ipiranga.
    /// </summary>
    public interface IComunicacaoKmvIpiranga
    {
        Task<HttpResponseMessage> EnviarAcumuloKmv(AcumuloKmv dadosAcumulo);
        Task<HttpResponseMessage> ExecutarResgateKmv(ResgateKmv dadosResgateKmv);
        Task<HttpResponseMessage> CancelarKmv(CancelamentoKmv dadosCancelamento);
    }
}
