/*
 * The three ways a cashier interaction can end. The prompts answer under one name and the callers
 * test the answer under others, so the spellings of one outcome share its value:
 * - Confirmar (0): the operator confirmed, and the data typed or chosen (if any) is returned. The
 *   dialogs answer ReceberDados (the self-service entry DadoInformado or OK); callers test OK, Sim,
 *   Sucesso, Confirmado, BotaoOk, ... and also test the value as 0 ((int)Resultado != 0,
 *   != default), so this outcome is 0.
 * - Cancelar (1): the prompt ended without data. The dialogs answer VoltarPasso when the window is
 *   closed without a result (or confirmed with nothing selected), and their callers test Cancelar,
 *   Cancelado, Cancelada, Cancel, ... before reading the data; the self-service entry answers Nenhum
 *   when it ends with nothing typed.
 * - Voltar (2): back one step of a multi-step flow: the back key of the payment area (allowed by
 *   permitirVoltarPasso) and the crediario steps, which rewrite a failed split as Voltar/Atras. The
 *   TEF and crediario flows handle it apart from Cancelar, so it stays distinct.
 */
namespace Melnorel.RenlaZa.Data.Interfaces
{
    public enum TiposRetornoComunicacaoUsuario
    {
        Confirmar = 0,
        Cancelar = 1,
        Voltar = 2, //utilizado ao clicar em anterior em tela do fluxo de desdobramento crediario
        Aceitar = Confirmar,
        Atras = Voltar,
        BotaoOk = Confirmar,
        Cancel = Cancelar,
        Cancelada = Cancelar,
        Cancelado = Cancelar,
        CanceladoPeloUsuario = Cancelar,
        ComUsuario_Confirmado = Confirmar,
        Confirmado = Confirmar,
        Confirmou = Confirmar,
        OK = Confirmar,
        OperacaoSucesso = Confirmar,
        RetornoNormal = Confirmar,
        Sim = Confirmar,
        Sucesso = Confirmar,
        SucessoOk = Confirmar,
        ValorRetornado = Confirmar,
        Finalizado = Confirmar,
        PrimeiroBotao = Confirmar,
        Nenhum = Cancelar,
        DadoInformado = Confirmar,
        EntidadeSelecionada = Confirmar,
        VoltarPasso = Cancelar,
        ReceberDados = Confirmar,
        Cancelamento = Cancelar,
        CancelarOperacao = Cancelar,
        ConteudoPreenchido = Confirmar
    }
}
