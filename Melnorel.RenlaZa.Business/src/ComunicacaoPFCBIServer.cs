using Melnorel.RenlaZa.Data;
using System.Runtime.Remoting;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Expõe métodos para o projeto Melnorel.RenlaZa.IntegracaoPFCBI.Server, evitando assim do mesmo ter que referenciar diretamente os projetos Melnorel.RenlaZa.Business e Melnorel.RenlaZa.Data.
    /// </summary>
    public class ComunicacaoPFCBIServer
    {
    }
}
