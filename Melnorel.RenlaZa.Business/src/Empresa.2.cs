/*
 * Holds a company's identifier, legal name and registration serial number, with no behaviour.
 */
namespace Melnorel.RenlaZa.Business
{
    public class Empresa
    {
        public string NumeroSerieRegistro { get; set; }
        public string RazaoSocial { get; set; }

        public long IdEmpresa { get; set; }
    }
}
