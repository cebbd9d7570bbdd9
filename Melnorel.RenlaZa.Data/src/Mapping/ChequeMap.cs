/*
 * Maps cheques to CHEQUE with their bank data, holder, value and situation, and optionally links
 * each one to an advance record and a payment detail. Ids come from the GEN_CHEQUE_ID sequence.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class ChequeMap : ClassMap<Cheque>
	{
		public ChequeMap()
		{
			this.Table("CHEQUE");
			this.Id(x => x.Id, "CHEQUE_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_CHEQUE_ID");
			this.Map(x => x.NumeroPDV, "PDV_ID");
			this.Map(x => x.DataMovimento, "DAT_MOVIMENTO");
			this.Map(x => x.Turno, "TURNO_ID");

			// Banco is loaded as an entity, while the branch, account and cheque number are plain
			// strings sized for their columns.
			this.References<Banco>(x => x.Banco, "BANCO_ID").ForeignKey("FK_DETALHE_CHEQUE_BANCO");
			this.Map(x => x.Agencia, "AGENCIA").Length(6);
			this.Map(x => x.ContaCorrente, "CONTA_CORRENTE").Length(10);
			this.Map(x => x.NumeroCheque, "NUMERO_CHEQUE").Length(8);
			this.Map(x => x.CMC7, "CMC7").Length(34);
			// Both CPF/CNPJ columns are 14 wide, which fits an unformatted CNPJ but not one with
			// punctuation.
			this.Map(x => x.CPF_CNPJ_Titular, "CPF_CNPJ_TITULAR").Length(14);
			this.Map(x => x.NomeTitular, "NOME_TITULAR").Length(40);
			this.Map(x => x.Observacao, "OBSERVACAO").Length(40);
			this.Map(x => x.NumeroParcela, "NUMERO_PARCELA");
			this.Map(x => x.Valor, "VALOR");
			this.Map(x => x.CPF_CNPJ_Responsavel, "CPF_CNPJ_RESPONSAVEL").Length(14);
			this.Map(x => x.DataDeposito, "DAT_DEPOSITO");
			this.Map(x => x.IdEmpresa, "EMPRESA_ID");
			// The company is kept as a plain id and abbreviation, with no referenced company
			// entity.
			this.Map(x => x.SiglaEmpresa, "SIGLA_EMPRESA").Length(7);
			this.Map(x => x.SituacaoNumerica, "SITUACAO");
			this.Map(x => x.PFWinId, "PFWIN_ID");
			// Both references below are optional links, and no cascade is set, so the related rows
			// must already be saved.
			this.References<HaverAdiantamento>(x => x.HaverAdiantamento, "HAVER_ADIANTAMENTO_ID").ForeignKey("FK_CHEQUE_HAVER_ADIANTAMENTO");
			this.References<DetalhePagamentoCheque>(x => x.DetalhePagamentoCheque, "DETALHE_PGTO_CHEQUE_ID").ForeignKey("FK_CHEQUE_DETALHE_PGTO_CHQ");
		}
	}
}
