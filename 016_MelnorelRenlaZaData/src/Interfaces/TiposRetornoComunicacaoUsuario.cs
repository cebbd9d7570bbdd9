/*
 * The three ways a cashier interaction can end: confirm, cancel, or go back a step.
 */
namespace Melnorel.RenlaZa.Data.Interfaces
{
    public enum TiposRetornoComunicacaoUsuario
    {
        Confirmar,
        Cancelar,
        Voltar, //utilizado ao clicar em anterior em tela do fluxo de desdobramento crediario
        Aceitar,
        Atras,
        BotaoOk,
        Cancel,
        Cancelada,
        Cancelado,
        CanceladoPeloUsuario,
        ComUsuario_Confirmado,
        Confirmado,
        Confirmou,
        OK,
        OperacaoSucesso,
        RetornoNormal,
        Sim,
        Sucesso,
        SucessoOk,
        ValorRetornado,
        Finalizado,
        PrimeiroBotao,
        Nenhum,
        DadoInformado,
        EntidadeSelecionada,
        VoltarPasso,
        ReceberDados,
        Cancelamento,
        CancelarOperacao,
        ConteudoPreenchido
    }
}
