/*
 * Tells FluentNHibernate how a returned cheque is stored in CHEQUE_DEVOLVIDO. It maps scalar
 * columns with length limits and plain id columns, plus many-to-one links to a settlement, a bank
 * and a return-reason record. The constructor only registers the mapping, and NHibernate applies
 * it when the session factory is built.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
	public class ChequeDevolvidoMap : ClassMap<ChequeDevolvido>
	{
		public ChequeDevolvidoMap()
		{
			this.Table("CHEQUE_DEVOLVIDO");
			// Sequence GEN_CHEQUE_DEVOLVIDO_ID fills Id on insert, and UnsavedValue(0) makes an Id
			// of 0 mark the cheque as new.
			this.Id(x => x.Id, "CHEQUE_DEVOLVIDO_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_CHEQUE_DEVOLVIDO_ID");
			this.Map(x => x.Agencia, "AGENCIA").Length(6);
			this.Map(x => x.ContaCorrente, "CONTA_CORRENTE").Length(10);
			this.Map(x => x.NumeroCheque, "NUM_CHEQUE").Length(8);
			this.Map(x => x.Valor, "VALOR");
			this.Map(x => x.NumeroCPFCNPJTitular, "CPF_CNPJ_TITULAR").Length(14);
			this.Map(x => x.NomeTitular, "NOM_TITULAR").Length(40);
			this.Map(x => x.MensagemOperador, "MSG_OPERADOR").Length(50);
			this.Map(x => x.Observacao, "OBSERVACAO").Length(40);
			this.Map(x => x.NumeroCPFCNPJResponsavel, "CPF_CNPJ_RESPONSAVEL").Length(14);
			this.Map(x => x.NomeResponsavel, "NOM_RESPONSAVEL").Length(40);
			this.Map(x => x.DataDeposito, "DAT_DEPOSITO");
			this.Map(x => x.SiglaEmpresa, "SIGLA_EMPRESA").Length(7);
			// Company, shift and PFWIN_ID are kept as raw ids, with no association or foreign key.
			this.Map(x => x.IdEmpresa, "EMPRESA_ID");
			this.Map(x => x.Turno, "TURNO_ID");
			this.Map(x => x.PFWinId, "PFWIN_ID");

			// Links a returned cheque to the settlement that cleared it; unset while still open.
			this.References<Quitacao>(x => x.Quitacao, "QUITACAO_ID").ForeignKey("FK_CHEQUE_DEVOLVIDO_QUITACAO");
			this.References<Banco>(x => x.Banco, "BANCO_ID").ForeignKey("FK_DETALHE_BANCO");
			// Holds the return reason code record for the bounced cheque.
			this.References<Alineas>(x => x.Alineas, "ALINEAS_ID").ForeignKey("FK_DETALHE_ALINEAS");
		}
	}
}
