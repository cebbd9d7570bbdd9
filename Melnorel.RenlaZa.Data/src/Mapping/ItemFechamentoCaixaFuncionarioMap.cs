/*
 * Maps one payment-type total of an employee's shift cash closing to FECH_CAIXA_FUNC_TURNO, keyed
 * from a sequence and linked to the employee and card.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ItemFechamentoCaixaFuncionarioMap : ClassMap<ItemFechamentoCaixaFuncionario>
    {
        public ItemFechamentoCaixaFuncionarioMap()
        {
            Table("FECH_CAIXA_FUNC_TURNO");

            Id(x => x.Id, "FECH_CAIXA_FUNC_TURNO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_FECH_CAIXA_FUNC_TURNO_ID");
            // The employee reference is stored in PESSOA_ID, not in a column named after the
            // property.
            References(x => x.Funcionario, "PESSOA_ID").ForeignKey("FK_FECH_CAIXA_FUNC_TURNO_FUNC");
            References(x => x.Cartao, "CARTAO_ID").ForeignKey("FK_ITEM_AFERICAO_CARTAO");
            Map(x => x.FormaPagamentoFechamentoCaixaNumerico, "FORMA_PAGA");
            Map(x => x.Valor, "VALOR");
        }
    }
}
