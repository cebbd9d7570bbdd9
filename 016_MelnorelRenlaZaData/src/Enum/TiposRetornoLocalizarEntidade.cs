namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposRetornoLocalizarEntidade
    {
        AtribuirAtendente = 0,
        CancelarSelecao = 1,
        CancelarSelecaoCliente = 2,
        CancelarSelecaoFuncionario = 3,
        CancelarSelecaoVeiculo = 4,
        ClientesRestritos = 5,
        Concluido = 6,
        ConsumidorIdentificado = 7,
        CpfCnpjInformado = 8,
        CPF_CNPJ_NaoIncluido = 9,
        CpfDuplicado = 10,
        EntidadePesquisadaEhIdentificacaoFuncioncarioECaixaAceitaAtendente = 11,
        FazerPesquisaMostrandoListaOpcoes = 12,
        FechouTelaSemSelecao = 13,
        FinalizadaComSelecao = 14,
        IdentificouVendaApenasCPF = 15,
        NenhumaPessoaPesquisada = 16,
        Novo = 17,
        PesquisaCanceladaAbortarFrente = 18,
        RetornoInvalido = 19,
        RetornoNaoEncontrado = 20,
        RetornoValido = 21,
        RetornoVazio = 22
    }
}
