/*
 * Maps PontuacaoProgramaFidelidade to PONTUACAO_FIDELIDADE: card number, program, status and send
 * status, a many-to-one Venda, and an inverse set of ItensPontuacao.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class PontuacaoProgramaFidelidadeMap : ClassMap<PontuacaoProgramaFidelidade>
    {
        public PontuacaoProgramaFidelidadeMap()
        {
            Table("PONTUACAO_FIDELIDADE");

            Id(x => x.Id, "PONTUACAO_FIDELIDADE_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_PONTUACAO_FIDELIDADE_ID");

            Map(x => x.NumeroCartao, "NUM_CARTAO").Length(20);
            // Three columns share the index name IDX_PROG_FID_STATUS, so schema export builds one
            // composite index over program, status and send status.
            Map(x => x.ProgramaFidelidadeNumerico, "PROG_FIDELIDADE").Index("IDX_PROG_FID_STATUS");
            Map(x => x.SituacaoNumerico, "SITUACAO").Index("IDX_PROG_FID_STATUS");
            Map(x => x.SituacaoEnvioNumerico, "SITUACAO_ENVIO").Index("IDX_PROG_FID_STATUS");

            References(x => x.Venda, "VENDA_ID").ForeignKey("FK_PONT_FIDELIDADE_VENDA");

            // The items own the key column and are not cascaded, so they are saved separately once
            // the score row has its Id.
            HasMany(x => x.ItensPontuacao)
                .KeyColumn("PONTUACAO_FIDELIDADE_ID")
                .Inverse()
                .AsSet()
                .Cascade.None();
        }
    }
}
