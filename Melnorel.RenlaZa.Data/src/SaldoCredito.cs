/*
 * Carries one credit balance result: the credit kind, the kind of entity holding it, that entity
 * as a plain object (a Conveniado or Cliente in Venda) and the balance.
 */
namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Classe para retorno de informacoes de saldo nota prazo e saldo cheque determinante para um cliente
    /// </summary>
    public class SaldoCredito
    {
        public Enum.TiposCredito TipoCredito { get; set; }
        public Enum.TiposEntidadeCredito TipoEntidadeCredito { get; set; }
        public object EntidadeCredito { get; set; }
        public double ValorSaldo { get; set; }

        public SaldoCredito() { }
    }
}
