/*
 * Maps the bank accounts in CONTA_CORRENTE: agency and account numbers, boleto and customer fees,
 * a cheque print layout id, an active flag, and links to a Banco and a Cobertura.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class ContaCorrenteMap : ClassMap<ContaCorrente>
    {
        public ContaCorrenteMap()
        {
            Table("CONTA_CORRENTE");

            // The Assigned generator means the caller must set Id before saving, because
            // NHibernate creates no key here, while an Id of 0 still marks the entity as unsaved.
            Id(x => x.Id, "CONTA_CORRENTE_ID").UnsavedValue(0).GeneratedBy.Assigned();

            // Descricao, Tipo and Ativo are the only columns declared Not.Nullable, so a schema
            // built from this map rejects rows that lack them.
            Map(x => x.Descricao, "DESCRICAO").Length(20).Not.Nullable();

            Map(x => x.Tipo, "TIPO").Not.Nullable();

            Map(x => x.NumeroAgencia, "NUM_AGENCIA").Length(5);

            Map(x => x.NomeAgencia,"NOME_AGENCIA").Length(20);

            Map(x => x.NumeroContaCorrente, "NUM_CONTA_CORRENTE").Length(12);

            Map(x => x.ValorTarifaBoleto,"VAL_TARIFA_BOLETO");

            Map(x => x.ValorTarifaCliente, "VAL_TARIFA_CLIENTE");

            // IdLayoutImpressaoCheques is stored as a plain value, not as a reference, so no
            // foreign key is declared for it.
            Map(x => x.IdLayoutImpressaoCheques, "CHEQUE_MODELO_IMPRESSAO_ID");

            Map(x => x.Ativo, "SN_ATIVO").Not.Nullable();

            References(x => x.Banco, "BANCO_ID").ForeignKey("FK_CONTA_CORRENTE_BANCO");

            References(x => x.Cobertura, "COBERTURA_ID").ForeignKey("FK_CONTA_CORRENTE_COBERTURA");
        }
    }
}
