/*
 * Maps freight letters to CARTA_FRETE and links each one to a client, an optional statement and an
 * optional payment detail. It also declares two composite indexes by reusing index names across
 * columns.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class CartaFreteMap : ClassMap<CartaFrete>
	{
		public CartaFreteMap()
		{
			this.Table("CARTA_FRETE");
			this.Id(x => x.Id, "CARTA_FRETE_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_CARTA_FRETE_ID");
			this.Map(x => x.DataFechamento, "DAT_FECHAMENTO");
			this.Map(x => x.Valor, "VALOR");
			this.Map(x => x.EmpresaId, "EMPRESA_ID");
			this.Map(x => x.PFWinId, "PFWIN_ID");
			this.Map(x => x.DataMovimento, "DAT_MOVIMENTO").Not.Nullable();
			this.Map(x => x.Turno, "TURNO_ID").Not.Nullable();
			this.Map(x => x.NumeroPDV, "PDV_ID");
			this.Map(x => x.Placa, "PLACA").Length(7);
			this.Map(x => x.Marca, "MARCA").Length(10);
			this.Map(x => x.KM, "KM");
			this.Map(x => x.Motorista, "MOTORISTA").Length(20);
			this.Map(x => x.PesoChegada, "PESO_CHEGADA");
			// The default only goes into the generated DDL, and inserts made through this map
			// still write whatever DataInclusao holds.
			this.Map(x => x.DataInclusao, "DAT_INCLUSAO").Default("CURRENT_TIMESTAMP");

			// The comma-separated names put CLIENTE_ID into both composite indexes. One index also
			// holds NUM_DOCUMENTO and TIPO_CARTA_FRETE, and the other holds SITUACAO.
			this.References<Pessoa>(x => x.Cliente, "CLIENTE_ID").ForeignKey("FK_CARTA_FRETE_CLIENTE").Index("IDX_CLIENTE_NUM_TIPO,IDX_CF_CLIENTE_SITUACAO");
			this.Map(x => x.SituacaoNumerica, "SITUACAO").Index("IDX_CF_CLIENTE_SITUACAO");
			this.Map(x => x.NumeroDocumento, "NUM_DOCUMENTO").Length(10).Index("IDX_CLIENTE_NUM_TIPO");
			this.Map(x => x.TipoTexto, "TIPO_CARTA_FRETE").Length(1).Index("IDX_CLIENTE_NUM_TIPO");
			this.References<Extrato>(x => x.Extrato, "EXTRATO_ID").ForeignKey("FK_CARTA_FRETE_EXTRATO");
			this.References<DetalhePagamentoCartaFrete>(x => x.DetalhePagamentoCartaFrete, "DETALHE_PGTO_CARTA_FRETE_ID").ForeignKey("FK_CARTA_FRETE_DETALHE_PGTO_CHQ");
		}
	}
}
