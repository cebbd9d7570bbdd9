/*
 * Operations that need a password release, each a distinct power of two from 1 to 512, so several
 * can be combined bitwise. Discount and surcharge above the limit together give 4 | 8 = 12, and
 * all ten together give 1023.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum FuncoesLiberadasComSenha
    {
        /// <summary>
        /// Sem autorizações.
        /// </summary>
        Nenhuma = 0,

        /// <summary>
        /// "Seleção de um veículo que não consta no cadastro do cliente"
        /// </summary>
        VendaCombustivelNaoConstaCadastroVeiculo = 1,

        /// <summary>
        /// "Seleção de um veículo que pertence ao cadastro de outro cliente"
        /// </summary>
        SelecaoVeiculoPertencenteOutroCliente = 2,

        /// <summary>
        /// Alterar valor de desconto por item da venda, ou percentual de desconto em venda à vista
        /// </summary>
        DescontoAcimaLimite = 4,

        /// <summary>
        /// Alterar valor acréscimo por item da venda, ou percentual acréscimo em venda à vista
        /// </summary>
        AcrescimoAcimaLimite = 8,

        /// <summary>
        /// "Realizar uma entrada de abastecimento manualmente."
        /// </summary>
        EntradaManualAbastecimento = 16,

        /// <summary>
        /// 32, 64 and 128 cover using customer credit, cheques dated past the limit, and cheques
        /// whose CPF/CNPJ has an occurrence record.
        /// </summary>
        UtilizacaoCreditoCliente = 32,

        ChequeComDataPosteriorAoLimite = 64,

        ChequeCPFCNPJComOcorrencia = 128,

        // Para os novos parâmetros de restrição de formas de pagamento de ticket (trocos)

        TrocoParaCartaoAcimaLimite = 256,

        TrocoParaChequeAcimaLimite = 512,
        AutorizadoClienteCreditoBloqueado = 1024,
        DESCONTOACRESCIMO = 2048,
        EXCECAO = 4096,
        PERMITE_VENDA_COM_LIMITE_CREDITO_PRAZO_OU_CHEQUES_EXCEDIDO = 8192,
        VENDA_DE_ABASTECIMENTO_INFORMADO_MANUALMENTE = EntradaManualAbastecimento,
        VENDA_DE_COMBUSTIVEL_DIFERENTE_DO_QUE_O_VEICULO_ACEITA = 32768,
        VendaCarteiraOutroCliente = 65536
    }
}
