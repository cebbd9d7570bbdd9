using System;

namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Referência as funções que foram liberadas com uma determinada senha
    /// </summary>
    public enum FuncoesLiberadasComSenha
    {
        /// <summary>
        /// Nenhuma
        /// </summary>
        Nenhuma = 0x00,
        /// <summary>
        /// Venda de combustível com veículo não cadastrado
        /// </summary>
        VendaCombustivelNaoConstaCadastroVeiculo = 0x01,
        /// <summary>
        /// Seleção de veículo que pertence à outro cliente
        /// </summary>
        SelecaoVeiculoPertencenteOutroCliente = 0x02,
        /// <summary>
        /// Aplicar desconto acima do permitido
        /// </summary>
        DescontoAcimaLimite = 0x04,
        /// <summary>
        /// Aplicar acréscimo acima do permitido
        /// </summary>
        AcrescimoAcimaLimite = 0x08,
        /// <summary>
        /// Entrada manual na digitação do abastecimento
        /// </summary>
        EntradaManualAbastecimento = 0x10,
        /// <summary>
        /// Utilização de credito no haver do cliente
        /// </summary>
        UtilizacaoCreditoCliente = 0x20,
        /// <summary>
        /// Recebimento de cheque com data posterior ao limite de data permitido por cliente
        /// </summary>
        ChequeComDataPosteriorAoLimite = 0x40,
        /// <summary>
        /// Recebimento de cheque de CPF/CNPJ com ocorrências
        /// </summary>
        ChequeCPFCNPJComOcorrencia = 0x80,
        /// <summary>
        /// Troco em cartão com valor acima do permitido
        /// </summary>
        TrocoParaCartaoAcimaLimite = 0x100,
        /// <summary>
        /// Troco em cheque com valor acima do permitido
        /// </summary>
        TrocoParaChequeAcimaLimite = 0x200
    }
}
