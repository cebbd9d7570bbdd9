/*
 * Carries the outcome of a nozzle price change: nozzle, fuel name, success flag, new price,
 * message and whether the price differs.
 */
using Melnorel.RenlaZa.Data;
using NHibernate;

namespace Melnorel.RenlaZa.Business
{
    public class RetornoAlteracaoPrecoBico
    {
        public int NumeroBico { get; set; }
        public string NomeCombustivel { get; set; }
        public bool Sucesso { get; set; }
        public double NovoPreco { get; set; }
        public string Mensagem { get; set; }
        public bool PrecoDiferente { get; set; }
    }
}
