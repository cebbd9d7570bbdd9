namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SecoesConfiguracaoGerenciadorTarefas
    {
        Nenhuma = 0,
        BancosDados = 1,
        ConexoesBD = 2,
        RoteamentoFilaEnvioComandosSAT = 3,
        RoteamentoFilaImpressao = 4,
        RoteamentoFilaSAT = 5,
        RoteamentoFilasImpressao = 6,
        Senhas = 7,
        SenhasBancosDados = 8
    }
}
