/*
 * Maps EncerranteTurno rows: the movement date and turn, links to Bico, Combustivel, Tanque and
 * Caixa, the final counter value, and the aferição and consumption quantities.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class EncerranteTurnoMap : ClassMap<EncerranteTurno>
    {
        public EncerranteTurnoMap()
        {
            Table("ENCERRANTE_TURNO");
            Id(x => x.Id, "ENCERRANTE_TURNO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_ENCERRANTE_TURNO_ID");
            
            this.Map(x => x.DataMovimento, "DAT_MOVIMENTO");
            this.Map(x => x.Turno, "TURNO");
            // Cascade.None on all four references means saving a turn never saves or updates the
            // linked Bico, Combustivel, Tanque or Caixa, so those must already be persisted.
            this.References(x => x.Bico, "BICO_ID").ForeignKey("FK_ENCERRANTE_TURNO_BICO").Cascade.None();
            this.References(x => x.Combustivel, "COMBUSTIVEL_ID").ForeignKey("FK_ENCERRANTE_TURNO_COMB").Cascade.None();
            this.References(x => x.Tanque, "TANQUE_ID").ForeignKey("FK_ENCERRANTE_TURNO_TANQ").Cascade.None();
            this.References(x => x.Caixa, "CAIXA_ID").ForeignKey("FK_ENCERRANTE_TURNO_CAIXA").Cascade.None();

            this.Map(x => x.EncerranteFinal, "ENCERRANTE_FINAL");
            this.Map(x => x.Afericao, "QTD_AFERICAO");
            this.Map(x => x.Consumo, "QTD_CONSUMO");
            this.Map(x => x.TipoPreco, "TIPO_PRECO");
            // This is kept as a plain column, not a reference, so no foreign key or entity loading
            // ties it to another table.
            this.Map(x => x.IdUltimoAbastecimentoRecebidoAutomacao, "ULT_ABAST_RECEBIDO_ID");
        }
    }
}
