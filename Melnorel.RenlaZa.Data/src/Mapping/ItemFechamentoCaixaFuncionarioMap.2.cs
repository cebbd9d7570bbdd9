/*
 * Maps ItemFechamentoCaixaFuncionario to FECH_CAIXA_FUNC_TURNO, with ids from a sequence. Each row
 * holds a value per payment form for a Funcionario and may reference a Cartao.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ItemFechamentoCaixaFuncionarioMap : ClassMap<ItemFechamentoCaixaFuncionario>
    {
        public ItemFechamentoCaixaFuncionarioMap()
        {
            Table("FECH_CAIXA_FUNC_TURNO");
            Id(x => x.Id).Column("FECH_CAIXA_FUNC_TURNO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_FECH_CAIXA_FUNC_TURNO_ID");
            // The Funcionario reference is stored in PESSOA_ID, not in a FUNCIONARIO_ID column.
            References<Funcionario>(x => x.Funcionario).Column("PESSOA_ID").ForeignKey("FK_FECH_CAIXA_FUNC_TURNO_FUNC");
            References<Cartao>(x => x.Cartao).Column("CARTAO_ID").ForeignKey("FK_ITEM_AFERICAO_CARTAO");
            Map(x => x.FormaPagamentoFechamentoCaixaNumerico).Column("FORMA_PAGA");
            Map(x => x.Valor).Column("VALOR");
        }
    }
}
