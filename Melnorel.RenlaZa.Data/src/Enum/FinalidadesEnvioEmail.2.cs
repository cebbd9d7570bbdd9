using System;

namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Enumerador que indica a finalidade do envio de email
    /// </summary>
    public enum FinalidadesEnvioEmail
    {
        /// <summary>
        /// Aviso Gerencial de uma Aferição realizada
        /// </summary>
        AvisoGerencialAfericao = 1,

        /// <summary>
        /// Aviso Gerencial de uma Sangria realizada
        /// </summary>
        AvisoGerencialSangria = 2,

        /// <summary>
        /// Aviso Gerencial de um Cancelamento de Venda realizado
        /// </summary>
        AvisoGerencialCancelamentoVenda = 3,

        /// <summary>
        /// Aviso Gerencial de um Fechamento de Caixa realizado
        /// </summary>
        AvisoGerencialFechamentoCaixa = 4,

        /// <summary>
        /// Envio do comprovante de uma venda para o cliente
        /// </summary>
        EnvioComprovanteVendaParaCliente = 5,

        /// <summary>
        /// Envio do aviso de cancelamento de uma venda para o cliente
        /// </summary>
        EnvioAvisoCancelamentoVendaParaCliente = 6,

        /// <summary>
        /// Aviso Gerencial de uma Venda a Prazo realizada
        /// </summary>
        AvisoGerencialVendaPrazo = 7,

        /// <summary>
        /// Aviso Gerencial de um Cancelamento de Venda a Prazo realizado
        /// </summary>
        AvisoGerencialCancelamentoVendaPrazo = 8,

        /// <summary>
        /// Aviso Gerencial de uma Medição Física realizada
        /// </summary>
        AvisoGerencialMedicaoFisica = 9,

    }

    
}
