/*
 * Maps FilaEnvioVendaVeloe to FILA_ENVIO_VENDA_VELOE, a queue of Venda sends. Each entry records
 * its status, responsible terminal, attempt count, next attempt time, completion time and last
 * error text.
 */
using System;
using System.Linq;

using FluentNHibernate.Mapping;

namespace Melnorel.RenlaZa.Data.Mapping
{
    public class FilaEnvioVendaVeloeMap : ClassMap<FilaEnvioVendaVeloe>
    {
        public FilaEnvioVendaVeloeMap()
        {
            this.Table("FILA_ENVIO_VENDA_VELOE");

            this.Id(x => x.Id, "FILA_ENVIO_VENDA_VELOE_ID").UnsavedValue(0).GeneratedBy.Sequence("GEN_FILA_ENVIO_VENDA_VELOE_ID");
            this.Map(x => x.Identificacao, "IDENTIFICACAO").Length(20);
            // SITUACAO and NUM_TERMINAL_RESP share the name IDX_ENVIO_VELOE_1, so generated schema
            // builds one composite index over them, in mapping order.
            this.Map(x => x.SituacaoEnvioNumerica, "SITUACAO").Index("IDX_ENVIO_VELOE_1");
            this.Map(x => x.NumeroTerminalResponsavel, "NUM_TERMINAL_RESP").Index("IDX_ENVIO_VELOE_1");
            this.Map(x => x.QtdTentativasEnvio, "QTD_TENTATIVAS");
            this.Map(x => x.DataHoraProximaTentativaEnvio, "DH_PROXIMA_TENTATIVA");
            this.Map(x => x.DataHoraProcessamentoConcluido, "DH_PROCESSAMENTO_CONCLUIDO").Index("IDX_ENVIO_VELOE_2");
            this.Map(x => x.DescricaoErro, "DESCRICAO_ERRO").Length(500);
            this.References(x => x.Venda, "VENDA_ID").ForeignKey("FK_FILA_ENVIO_VENDA_VELOE_VENDA");
        }
    }
}
