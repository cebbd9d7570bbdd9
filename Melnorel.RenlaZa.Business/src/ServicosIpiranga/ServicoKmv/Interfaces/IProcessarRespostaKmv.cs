using System.Net.Http;

namespace Melnorel.RenlaZa.Business.ServicosIpiranga.ServicoKmv.Interfaces
{
    /// <summary>
    /// Interpreta a resposta HTTP de uma requisição Kmv (acúmulo ou resgate) e grava o resultado no
    /// registro de acompanhamento recebido pela implementação.
    /// </summary>
    public interface IProcessarRespostaKmv
    {
        void ProcessarRespostaKmv(HttpResponseMessage response);
    }
}
