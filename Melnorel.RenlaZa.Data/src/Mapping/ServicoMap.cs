/*
 * Maps Servico onto SERVICO with a caller-assigned key, a required 30-character description and
 * active flag, nullable price, commission and tax fields, and many-to-one links to ServicoNivel1
 * and ListaServicos.
 */
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class ServicoMap : FluentNHibernate.Mapping.ClassMap<Servico>
	{
		public ServicoMap()
		{
			this.Table("SERVICO");
			this.Id(x => x.Id, "SERVICO_ID").UnsavedValue(0).GeneratedBy.Assigned();
			this.Map(x => x.Descricao, "DESCRICAO").Length(30).Not.Nullable();
			this.Map(x => x.ValorComissao, "VAL_COMISSAO");
			this.Map(x => x.PercentualComissao, "PER_COMISSAO");
			this.Map(x => x.PrecoVendaVista, "PRC_VEN_VISTA");
			this.Map(x => x.PrecoVendaPrazo, "PRC_VEN_PRAZO");
			// Properties here ending in Numerico or Numerica are written as the raw number they
			// hold.
			this.Map(x => x.TipoTributacaoNumerico, "TIPO_TRIBUTACAO");
			this.Map(x => x.PercentualISSQN, "PER_ISSQN");
			this.Map(x => x.PrecoVendaPromocao, "PRC_VEN_PROMOCAO");
			this.Map(x => x.Ativo, "SN_ATIVO").Not.Nullable();
			// The two ticket codes go to separate columns, and only COD_TICKETCAR is limited to 5
			// characters.
			this.Map(x => x.CodigoTicketTefDedicado, "COD_TICKET_TEF");
			this.Map(x => x.CodigoTicketTefDiscado, "COD_TICKETCAR").Length(5);
			this.Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");
			this.Map(x => x.CSTPisCofinsNumerica, "CST_PIS_COFINS");
			this.Map(x => x.CodigoNBS, "CODIGO_NBS").Length(9);
			this.Map(x => x.CNAE, "CODIGO_CNAE").Length(10);
			this.Map(x => x.NaturezaOperacaoISSQNNumerico, "NATUREZA_OPERACAO_ISSQN");
			// Both references are nullable foreign keys, and ForeignKey only names the constraint
			// in generated schema.
			this.References(x => x.ServicoNivel1, "SERVICO_NIVEL1_ID").ForeignKey("FK_SERVICO_SERVICO_NIVEL1");
			this.References(x => x.ListaServicos, "LISTA_SERVICOS_ID").ForeignKey("FK_SERVICO_LISTA_SERVICOS");
		}
	}
}
