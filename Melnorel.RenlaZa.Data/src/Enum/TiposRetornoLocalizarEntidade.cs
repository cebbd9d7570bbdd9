/*
 * Outcome of locating an entity, with no member at 0. CancelarSelecao (1) is also
 * FechouTelaSemSelecao, PesquisaCanceladaAbortarFrente and RetornoInvalido.
 * CancelarSelecaoFuncionario (3) is also AtribuirAtendente and the long identification name.
 * Concluido (6) is also FinalizadaComSelecao and RetornoValido. CPF_CNPJ_NaoIncluido (9) is also
 * ConsumidorIdentificado, CpfCnpjInformado and IdentificouVendaApenasCPF.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposRetornoLocalizarEntidade
    {
        AtribuirAtendente = CancelarSelecaoFuncionario,
        CancelarSelecao = 1,
        CancelarSelecaoCliente = 2,
        CancelarSelecaoFuncionario = 3,
        CancelarSelecaoVeiculo = 4,
        ClientesRestritos = 5,
        Concluido = 6,
        ConsumidorIdentificado = CPF_CNPJ_NaoIncluido,
        CpfCnpjInformado = CPF_CNPJ_NaoIncluido,
        CPF_CNPJ_NaoIncluido = 9,
        CpfDuplicado = 10,
        EntidadePesquisadaEhIdentificacaoFuncioncarioECaixaAceitaAtendente = CancelarSelecaoFuncionario,
        FazerPesquisaMostrandoListaOpcoes = 12,
        FechouTelaSemSelecao = CancelarSelecao,
        FinalizadaComSelecao = Concluido,
        IdentificouVendaApenasCPF = CPF_CNPJ_NaoIncluido,
        NenhumaPessoaPesquisada = 16,
        Novo = 17,
        PesquisaCanceladaAbortarFrente = CancelarSelecao,
        RetornoInvalido = CancelarSelecao,
        RetornoNaoEncontrado = 20,
        RetornoValido = Concluido,
        RetornoVazio = 22
    }
}
