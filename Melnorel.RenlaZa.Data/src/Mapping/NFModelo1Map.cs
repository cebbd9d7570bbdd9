/*
 * Maps NFModelo1 to its own table, NF_MODELO1, as a standalone class rather than a subclass. It
 * has scalar columns, named composite indexes and many-to-one links to Cliente and Boleto.
 */
using System;
using System.Linq;
using FluentNHibernate.Mapping;
using Melnorel.RenlaZa.Data.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class NFModelo1Map : ClassMap<NFModelo1>
    {
        public NFModelo1Map()
        {
            this.Table("NF_MODELO1");

            // With UnsavedValue(0), an entity whose Id is 0 counts as new, so saving it inserts a
            // row and takes its key from sequence GEN_NF_MODELO1_ID; a nonzero Id is treated as
            // already persisted.
            this.Id(x => x.Id, "NF_MODELO1_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_NF_MODELO1_ID");
            this.Map(x => x.DataVencimento, "DAT_VENCIMENTO");
            this.Map(x => x.Valor, "VALOR");
            // PFWIN_ID and EMPRESA_ID share NF_MODELO1_IDX1, while NUM_NF, NUM_SERIE and MODELO
            // share NF_MODELO1_IDX2.
            this.Map(x => x.PFWinId, "PFWIN_ID").Index("NF_MODELO1_IDX1");
            this.Map(x => x.EmpresaId, "EMPRESA_ID").Index("NF_MODELO1_IDX1");
            this.Map(x => x.NumeroNf, "NUM_NF").Length(9).Index("NF_MODELO1_IDX2");
            this.Map(x => x.NumeroSerie, "NUM_SERIE").Length(3).Index("NF_MODELO1_IDX2");
            this.Map(x => x.Modelo, "MODELO").Length(2).Index("NF_MODELO1_IDX2");
            this.Map(x => x.ChaveAcessoNFe, "CHAVE_ACESSO_NFE").Length(60);
            this.Map(x => x.NumeroReciboLoteNFe, "NUM_RECIBO_LOTE_NFE").Length(25);
            this.Map(x => x.CodigoNumericoNFe, "COD_NUMERICO_NFE");
            this.Map(x => x.DataEmissao, "DAT_EMISSAO");
            this.Map(x => x.CFOP, "CFOP");
            this.Map(x => x.NotaAvulsa, "NOTA_AVULSA");
            this.Map(x => x.StatusPFWinNumerico, "STATUS_PFWIN");
            this.Map(x => x.MsgRetornoNfPFWin, "MSG_RETORNO_PFWIN");

            // The CLIENTE_ID foreign key and the SITUACAO column share IDX_NF_CLIENTE_SITUACAO, so
            // filtering on both can use one index.
            this.References(x => x.Cliente, "CLIENTE_ID").ForeignKey("FK_NF_MODELO1_CLIENTE").Index("IDX_NF_CLIENTE_SITUACAO");
            this.Map(x => x.SituacaoNumerica, "SITUACAO").Index("IDX_NF_CLIENTE_SITUACAO");

            this.Map(x => x.CPF_CNPJ_Destinatario, "CPF_CNPJ_DESTINATARIO").Length(14);

            this.Map(x => x.NumeroPDV, "PDV_ID");

            this.References(x => x.Boleto, "BOLETO_ID").ForeignKey("FK_NF_MODELO1_BOLETO");
        }
    }
}
