using System;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    public static partial class NFCe
    {
        /// <summary>
        /// Consulta a situação da nota no MID-e e grava o resultado na nota (como a consulta pelo InvoiCy faz).
        /// Acionada por uma tela de consulta, aguarda o tratamento de contingências terminar antes.
        /// </summary>
        public static Data.NFCe AtualizarSituacaoNotaAtravesConsultaMIDe(Data.NFCe nota, bool atualizacaoAtravesTelaUltimosLancamentos, out bool erroConsultaMIDe, out string msgErro)
        {
            if (atualizacaoAtravesTelaUltimosLancamentos)
                aguardarInterrupcaoTratamentoContingencias();

            string codigoSituacao, protocoloSefaz, descricaoMotivo, xml;
            DateTime dataHoraAutenticacao;
            Util.GerarLog(TiposLog.NFCe, string.Format("Consultando nota {0} série {1} (chave de acesso {2}) no MID-e", nota.Numero, nota.Serie, nota.ChaveAcesso), TiposLogComunicacao.Entrada);
            erroConsultaMIDe = !ComunicacaoMID.ConsultarSituacaoNFCe(nota, out codigoSituacao, out protocoloSefaz, out descricaoMotivo, out dataHoraAutenticacao, out msgErro, out xml);
            Util.GerarLog(TiposLog.NFCe, string.Format("cStat:{0},Msg:{1}", codigoSituacao, msgErro ?? descricaoMotivo ?? "Nenhuma"), TiposLogComunicacao.Saida);
            if (erroConsultaMIDe)
                return nota;

            return atualizarSituacaoNota(nota, codigoSituacao, descricaoMotivo, nota.ChaveAcesso, protocoloSefaz, DateTime.MinValue,
                                         MotivosAtualizacaoSituacaoNota.AtualizacaoSituacaoNotaAtravesConsultaInvoiCy, true);
        }
    }
}
