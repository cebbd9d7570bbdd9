/*
 * Maps the company record to EMPRESA: identification, address, contacts, accountant details, tax
 * settings and two links to Cidade, one for the company and one for its accountant. Ids are
 * assigned by the caller, and most text columns carry a fixed length.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class EmpresaMap : ClassMap<Empresa>
    {
        public EmpresaMap()
        {
            this.Table("EMPRESA");
            Id(x => x.Id, "EMPRESA_ID").UnsavedValue(0).GeneratedBy.Assigned();
            this.Map(x => x.Complemento, "COMPLEMENTO").Length(30);
            this.Map(x => x.CNPJ, "NUM_CNPJ").Length(14);
            this.Map(x => x.InscricaoEstadual, "NUM_IE").Length(14);
            this.Map(x => x.Endereco, "ENDERECO").Length(70);
            this.Map(x => x.Bairro, "BAIRRO").Length(30);
            // The logo is stored as text in a large-object column through the StringClob custom
            // type. Its length sits far above the other columns, so it isn't held to their small
            // limits.
            this.Map(x => x.Logo, "LOGO").CustomType("StringClob").Length(1073741823);
            this.Map(x => x.Funcao, "FUNCAO").Length(30);

            this.Map(x => x.InscricaoMunicipal, "NUM_IM").Length(14);
            this.Map(x => x.Fantasia, "FANTASIA").Length(30);

            this.Map(x => x.EmailContador, "EMAIL_CONTADOR").Length(50);
            this.Map(x => x.CRCContador, "CRC_CONTADOR").Length(10);

            this.Map(x => x.Nome, "NOM_EMPRESA").Length(50);
            // Unlike most text columns here, CEP has no Length, so its column size comes from the
            // defaults for its property type.
            this.Map(x => x.CEP, "CEP");
            this.Map(x => x.DataIncluido, "DAT_INCLUIDO");
            this.Map(x => x.DataAlterado, "DAT_ALTERADO");
            this.Map(x => x.NomeContador, "NOME_CONTADOR").Length(40);
            this.Map(x => x.UF, "UF").Length(2);
            this.Map(x => x.Email, "EMAIL").Length(40);
            this.Map(x => x.Contato, "CONTATO").Length(40);
            this.Map(x => x.Site, "SITE").Length(40);
            this.Map(x => x.PercentualISS, "PER_ISS");
            this.Map(x => x.Bandeira, "BANDEIRA").Length(40);
            this.Map(x => x.CAE, "CAE").Length(10);
            this.Map(x => x.CNAE, "CNAE").Length(10);
            this.Map(x => x.Ativo, "SN_ATIVO");
            this.Map(x => x.TelefoneContador, "TEL_CONTADOR").Length(11);
            this.Map(x => x.CPFContador, "CPF_CONTADOR").Length(11);
            this.Map(x => x.LancBancarioMatriz, "SN_LANC_BANCARIO_MATRIZ").Length(1);
            this.Map(x => x.ModoOperacaoBD, "MODO_OPERACAO_BANCO_DADOS").Length(1);
            this.Map(x => x.TipoEmpresa, "TIPO_EMPRESA").Length(1);
            this.Map(x => x.CaixaPostal, "CX_POSTAL").Length(15);
            this.Map(x => x.TelefoneContato, "TEL_CONTATO").Length(15);
            this.Map(x => x.TelefoneComercial, "TEL_COMERCIAL").Length(15);
            this.Map(x => x.TelefoneCelular, "TEL_CELULAR").Length(15);
            this.Map(x => x.TelefoneFax, "TEL_FAX").Length(15);
            this.Map(x => x.Sigla, "SIGLA").Length(7);
            this.Map(x => x.CodigoBarras, "COD_BARRAS").Length(15);
            this.Map(x => x.NumeroEstabelecimento, "NUM_ESTABELECIMENTO");
            // Cidade and CidadeContador both reference Cidade, but through separate columns and
            // foreign keys, so the company's city and the accountant's city are set independently.
            this.References(x => x.Cidade, "CIDADE_ID").ForeignKey("FK_EMPRESA_CIDADE");

            this.Map(x => x.HashCodePAFECF, "HASH_CODE_PAF_ECF");
            this.Map(x => x.BairroContador, "BAIRRO_CONTADOR").Length(30);

            // This is mapped as a plain column. Nothing in the mapping limits which values it may
            // hold.
            this.Map(x => x.RegimeTributarioISSQNNumerico, "REGIME_TRIBUTARIO_ISSQN");

            this.References(x => x.CidadeContador, "CIDADE_CONTADOR").ForeignKey("FK_EMPRESA_CIDADE_CONTADOR");
        }
    }
}
