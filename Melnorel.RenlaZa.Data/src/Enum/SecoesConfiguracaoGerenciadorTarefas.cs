/*
 * Sections of the task manager settings file; the two copies of the reader name the same four
 * sections differently.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SecoesConfiguracaoGerenciadorTarefas
    {
        Nenhuma = 0,
        BancosDados = 1,
        ConexoesBD = BancosDados,
        RoteamentoFilaEnvioComandosSAT = 3,
        RoteamentoFilaImpressao = RoteamentoFilasImpressao,
        RoteamentoFilaSAT = RoteamentoFilaEnvioComandosSAT,
        RoteamentoFilasImpressao = 6,
        Senhas = SenhasBancosDados,
        SenhasBancosDados = 8
    }
}
