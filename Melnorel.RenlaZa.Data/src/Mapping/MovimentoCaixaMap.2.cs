/*
 * Maps MovimentoCaixa onto MOVIMENTO_CAIXA as the root of a single-table class hierarchy, where an
 * integer discriminator column picks the class each row loads as. The key strategy follows
 * CacheDados.UFAdotaPAFECF at construction time. Many-to-one links tie each row to Funcionario,
 * ContaCorrente, Caixa, ModalidadeCaixa and ECF.
 */
#region using
using FluentNHibernate.Mapping;
#endregion using

namespace Melnorel.RenlaZa.Data.Mapping
{
    /// <summary>
    /// Entidade MOVIMENTO_CAIXA, Mapeado na tabela: MOVIMENTO_CAIXA
    /// </summary>
    public class MovimentoCaixaMap : ClassMap<MovimentoCaixa>
    {
        public MovimentoCaixaMap()
        {
            Table("MOVIMENTO_CAIXA");

            // If the flag is true the caller assigns Id; if it is false the GEN_MOVIMENTO_CAIXA_ID
            // sequence fills it. The flag is read once, when the map is built.
            if (CacheDados.UFAdotaPAFECF)
            {
                Id(x => x.Id, "MOVIMENTO_CAIXA_ID").UnsavedValue(0).GeneratedBy.Assigned();
            }
            else
            {
                Id(x => x.Id, "MOVIMENTO_CAIXA_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_MOVIMENTO_CAIXA_ID");
            }

            Map(x => x.DataMovimentoECF, "DAT_MOVIMENTO_ECF");
            Map(x => x.NumeroCOO, "NUM_COO");
            Map(x => x.NumeroCONF, "NUM_CONF");
            Map(x => x.DataHoraCPU, "DAT_HORA_CPU");
            // Not.Nullable marks VALOR as NOT NULL for schema export and for the null check
            // NHibernate runs before insert or update.
            Map(x => x.Valor, "VALOR").Not.Nullable();
            Map(x => x.Observacao, "OBSERVACAO").Length(100);
            Map(x => x.NumeroPDVOrigem, "PDV_ID_ORIGEM");

            References(x => x.Funcionario, "FUNCIONARIO_ID").ForeignKey("FK_MOVCAIXA_FUNCIONARIO");
            References(x => x.ContaCorrente, "CONTA_CORRENTE_ID").ForeignKey("FK_MOVCAIXA_CONTA_CORRENTE");
            References(x => x.Caixa, "CAIXA_ID").ForeignKey("FK_MOVCAIXA_CAIXA");
            References(x => x.ModalidadeCaixa, "MODALIDADE_CAIXA_ID").ForeignKey("FK_MOVCAIXA_MODCAIXA");
            References(x => x.ECF, "ECF_ID").ForeignKey("FK_MOVCAIXA_ECF");

            // Rows of the base class carry 0 in TIPO_MOVIMENTO_CAIXA. AlwaysSelectWithValue adds
            // the known discriminator values to every query on this hierarchy, so rows with a
            // value no mapped class claims are filtered out instead of failing to load.
            DiscriminateSubClassesOnColumn<int>("TIPO_MOVIMENTO_CAIXA", 0).AlwaysSelectWithValue();
        }
    }
}
