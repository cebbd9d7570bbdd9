/*
 * Maps per-bank cheque print layouts to CHEQUE_MODELO_IMPRESSAO, with Ids assigned by the caller.
 * Each printable field has a Y and an X position. The two Extenso lines also store a width in
 * their _W columns, which the Extenso1Tamanho and Extenso2Tamanho properties read and write.
 */
using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class LayoutImpressaoChequeMap : ClassMap<LayoutImpressaoCheque>
    {
        public LayoutImpressaoChequeMap()
        {
            Table("CHEQUE_MODELO_IMPRESSAO");
            Id(x => x.Id, "CHEQUE_MODELO_IMPRESSAO_ID").UnsavedValue("0").GeneratedBy.Assigned();
            Map(x => x.Descricao, "DESCRICAO").Length(40);
            Map(x => x.FormularioContinuo, "SN_FORMULARIO_CONTINUO");
            Map(x => x.NumeroLinhas, "NUM_LINHAS");
            Map(x => x.ValorY, "VALOR_Y");
            Map(x => x.ValorX, "VALOR_X");
            Map(x => x.Extenso1Y, "EXTENSO1_Y");
            Map(x => x.Extenso1X, "EXTENSO1_X");
            Map(x => x.Extenso1Tamanho, "EXTENSO1_W");
            Map(x => x.Extenso2Y, "EXTENSO2_Y");
            Map(x => x.Extenso2X, "EXTENSO2_X");
            Map(x => x.Extenso2Tamanho, "EXTENSO2_W");
            Map(x => x.NominalY, "NOMINAL_Y");
            Map(x => x.NominalX, "NOMINAL_X");
            Map(x => x.CidadeY, "CIDADE_Y");
            Map(x => x.CidadeX, "CIDADE_X");
            Map(x => x.DiaY, "DIA_Y");
            Map(x => x.DiaX, "DIA_X");
            Map(x => x.MesY, "MES_Y");
            Map(x => x.MesX, "MES_X");
            Map(x => x.AnoY, "ANO_Y");
            Map(x => x.AnoX, "ANO_X");
            Map(x => x.ObservacaoY, "OBSERVACAO_Y");
            Map(x => x.ObservacaoX, "OBSERVACAO_X");
            // Default only adds CURRENT_TIMESTAMP to generated DDL. NHibernate still writes
            // DataInclusao on every insert, so the database default never fills this column for
            // rows saved through this map.
            Map(x => x.DataInclusao, "DAT_INCLUSAO").Default("CURRENT_TIMESTAMP");
            References(x => x.Banco, "BANCO_ID").ForeignKey("FK_CHEQUE_MODELO_IMPR_BANCO");
        }
    }
}
