/*
 * ComunicacaoSAT members the POS WiFi / SmartPOS receipts (part 005) call: SAT start-up check,
 * the print model of the CF-e-SAT statement and the QR Code of the CF-e (layout of the SEFAZ-SP
 * CF-e-SAT statement: chave|data e hora|valor|CPF/CNPJ do consumidor|assinatura do QR Code).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.SAT;

namespace Melnorel.RenlaZa.Business
{
    public static partial class ComunicacaoSAT
    {
        /// <summary>
        /// Define o fabricante do SAT (perfil FabricanteSAT) e o equipamento do PDV, e consulta o status
        /// operacional do SAT com o código de ativação do equipamento; sucesso quando o SAT responde.
        /// </summary>
        public static ResultadoMetodo Inicializar()
        {
            try
            {
                // The till's SAT without the task queue: the maker the profile names and the device the
                // replication brought for this till (activation code stored encrypted, as CaixaRetaguarda writes it).
                DefinirFabricanteSAT((FabricanteSAT)Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.FabricanteSAT)));
                ResultadoMetodo fabricante = Melnorel.RenlaZa.SAT.SAT.DefinirFabricanteSAT(FabricanteSAT);
                if (!fabricante.Sucesso)
                    return fabricante;
                int pdv = (int)Sistema.NumeroTerminal;
                DadosEquipamentoSAT = Sistema.Sessao.QueryOver<Data.SAT>().Where(s => s.PDV == pdv).Take(1).SingleOrDefault();
                if (DadosEquipamentoSAT != null)
                    DadosEquipamentoSAT.CodigoAtivacao = Sistema.Criptografia.Descriptografar(Constantes.ChaveCriptografiaDados, DadosEquipamentoSAT.CodigoAtivacaoCriptografado);
                RetornoSAT retorno = RealizarOperacaoSAT(OperacaoSAT.ConsultarStatusOperacional, DadosEquipamentoSAT?.CodigoAtivacao);
                if (retorno != null && retorno.SucessoOperacao)
                    return new ResultadoMetodo(true);

                return new ResultadoMetodo(false, "O SAT não respondeu à consulta do status operacional.");
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.SAT, "Erro ao inicializar o SAT: " + Util.GetExceptionDetails(ex));
                return new ResultadoMetodo(false, ex.Message);
            }
        }

        public static ModelosImpressaoExtratoCFeSAT ObterModeloImpressaoExtratoCFeSAT()
        {
            return ModeloImpressaoExtratoCFeSATSelecionado;
        }

        public static ModelosImpressaoExtratoCFeSAT? SelecionarModeloImpressaoExtrato(Data.Venda venda, bool reimpressao)
        {
            return ModeloImpressaoExtratoCFeSATSelecionado != ModelosImpressaoExtratoCFeSAT.Nenhum ? ModeloImpressaoExtratoCFeSATSelecionado : ModeloImpressaoExtratoCFeSATPadrao;
        }

        /// <summary>
        /// Conteúdo do QR Code do CF-e lido do XML: chave de acesso, data e hora de emissão
        /// (AAAAMMDDhhmmss), valor total, CPF/CNPJ do destinatário e assinatura do QR Code, separados por "|".
        /// </summary>
        public static string ObterQRCodeCFeSAT(string xmlCFeSAT)
        {
            if (Util.IsNullOrTrimEmpty(xmlCFeSAT))
                return string.Empty;

            XElement infCFe = XDocument.Parse(xmlCFeSAT).Descendants().FirstOrDefault(e => e.Name.LocalName == "infCFe");
            if (infCFe == null)
                return string.Empty;

            Func<string, string> valor = nome => infCFe.Descendants().FirstOrDefault(e => e.Name.LocalName == nome)?.Value ?? string.Empty;
            string chave = ((string)infCFe.Attribute("Id") ?? string.Empty).Replace("CFe", "");
            XElement dest = infCFe.Descendants().FirstOrDefault(e => e.Name.LocalName == "dest");
            string documentoDestinatario = dest == null ? string.Empty : (dest.Elements().FirstOrDefault(e => e.Name.LocalName == "CPF" || e.Name.LocalName == "CNPJ")?.Value ?? string.Empty);

            return string.Join("|", chave, valor("dEmi") + valor("hEmi"), valor("vCFe"), documentoDestinatario, valor("assinaturaQRCODE"));
        }

        /// <summary>
        /// Texto do extrato que indica a consulta do CF-e pelo QR Code, quebrado na largura informada.
        /// </summary>
        public static List<string> ObterTextoAplicativoQrCode(int numeroColunas)
        {
            return Util.DividirTextoEmLinhas("Consulte o QR Code pelo aplicativo \"De olho na nota\", disponível na AppStore (Apple) e PlayStore (Android)", numeroColunas);
        }
    }
}
