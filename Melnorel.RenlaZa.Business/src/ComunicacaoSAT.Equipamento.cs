/*
 * ComunicacaoSAT: membros que as telas (parte 014) usam — teste de comunicação com o SAT do
 * roteamento, consulta do equipamento pelo código de ativação, consulta periódica do status
 * operacional, associação da assinatura AC (código de vinculação que o certificado de licença traz)
 * e impressão de um extrato já gerado.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.SAT;
using System;

namespace Melnorel.RenlaZa.Business
{
    public static partial class ComunicacaoSAT
    {
        static DateTime dataUltimaConsultaStatusOperacional = DateTime.MinValue;
        static string codigoAtivacaoConsultado;

        /// <summary>
        /// Consulta o status operacional do SAT do fabricante informado com o código de ativação
        /// informado; verdadeiro quando o SAT responde com sucesso (código 10000).
        /// </summary>
        public static bool TestarComunicacaoSAT(FabricanteSAT fabricanteSAT, string codigoAtivacao, out string mensagemErro)
        {
            mensagemErro = string.Empty;
            try
            {
                DefinirFabricanteSAT(fabricanteSAT);
                RetornoSAT retorno = ObterDadosEquipamentoSAT(codigoAtivacao);
                if (retorno != null && Util.ToInt32(retorno.CodigoRetorno) == 10000)
                    return true;

                mensagemErro = retorno != null ? retorno.DescricaoRetorno : string.Empty;
                return false;
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Apenas_Comunicacao_SAT, "Falha no teste de comunicação com o SAT: " + Util.GetExceptionDetails(ex));
                mensagemErro = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Dados do equipamento (status operacional) lidos com o código de ativação informado, que fica
        /// guardado para a associação da assinatura feita em seguida.
        /// </summary>
        public static RetornoSAT ObterDadosEquipamentoSAT(string codigoAtivacao)
        {
            codigoAtivacaoConsultado = codigoAtivacao;
            return RealizarOperacaoSAT(OperacaoSAT.ConsultarStatusOperacional, codigoAtivacao ?? string.Empty);
        }

        /// <summary>
        /// Consulta o status operacional do SAT uma vez ao dia (ou sempre, quando forçada) e registra o
        /// resultado no log da comunicação com o SAT.
        /// </summary>
        public static void VerificarNecessidadeConsultarStatusOperacional(bool forcarConsulta)
        {
            if (!forcarConsulta && dataUltimaConsultaStatusOperacional.Date == DateTime.Today)
                return;
            if (DadosEquipamentoSAT == null)
                return;

            RetornoSAT retorno = RealizarOperacaoSAT(OperacaoSAT.ConsultarStatusOperacional, DadosEquipamentoSAT.CodigoAtivacao ?? string.Empty);
            if (retorno != null && retorno.SucessoOperacao)
                dataUltimaConsultaStatusOperacional = DateTime.Now;
            Util.GerarLog(TiposLog.Apenas_Comunicacao_SAT, "Consulta do status operacional do SAT: " + (retorno?.DescricaoRetorno ?? "sem retorno"), TiposLogComunicacao.Saida);
        }

        /// <summary>
        /// Associa ao SAT consultado a assinatura AC: o código de vinculação que o certificado de licença
        /// (Registro) traz, com o CNPJ da software house seguido do CNPJ do estabelecimento. Sem o código no
        /// certificado nada é associado e licencaSemCodigoVinculacaoACSAT vem verdadeiro. O repositório não
        /// traz data limite para a troca da assinatura, então dataLimiteAssinaturaACSAT vem sempre falso.
        /// Devolve falso quando o SAT recusa a associação.
        /// </summary>
        public static bool BotaoDefinirCodigoVinculacaoACSAT(out bool dataLimiteAssinaturaACSAT, out bool licencaSemCodigoVinculacaoACSAT)
        {
            dataLimiteAssinaturaACSAT = false;
            string codigoVinculacao = Sistema.Registro != null ? Sistema.Registro.CodigoVinculacaoACSAT_Melnorel : null;
            licencaSemCodigoVinculacaoACSAT = Util.IsNullOrTrimEmpty(codigoVinculacao);
            if (licencaSemCodigoVinculacaoACSAT)
                return true;

            string codigoAtivacao = codigoAtivacaoConsultado ?? DadosEquipamentoSAT?.CodigoAtivacao ?? string.Empty;
            TarefaSAT tarefa = new TarefaSAT()
            {
                OperacaoSAT = OperacaoSAT.AssociarAssinatura,
                CNPJValue = (Sistema.InformacoesAplicativo?.CNPJ_SoftwareHouse_Melnorel ?? string.Empty).ObterApenasNumeros() + (Sistema.CNPJEmpresa ?? string.Empty).ObterApenasNumeros(),
                AssinaturaCNPJs = codigoVinculacao
            };
            RetornoSAT retorno = executarNoEquipamento(OperacaoSAT.AssociarAssinatura, tarefa, codigoAtivacao);
            if (retorno == null || !retorno.SucessoOperacao)
            {
                Util.GerarLog(TiposLog.Apenas_Comunicacao_SAT, "Associação da assinatura AC recusada: " + (retorno?.DescricaoRetorno ?? "sem retorno"), TiposLogComunicacao.Saida);
                return false;
            }

            if (DadosEquipamentoSAT != null)
            {
                DadosEquipamentoSAT.CodigoVinculacaoACSAT = codigoVinculacao;
                DAO.Salvar(DadosEquipamentoSAT);
            }
            return true;
        }

        /// <summary>
        /// Imprime na impressora não fiscal o texto de um extrato do CF-e-SAT já gerado.
        /// </summary>
        public static bool ImprimirExtratoCFeSAT(string textoExtrato)
        {
            string msgErro;
            bool impresso = ComunicacaoImpressoraNaoFiscal.ImprimirRelatorioGerencial("EXTRATO CF-e-SAT", textoExtrato, out msgErro);
            if (!impresso && !Util.IsNullOrTrimEmpty(msgErro))
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msgErro, TiposMensagem.Alerta);
            return impresso;
        }
    }
}
