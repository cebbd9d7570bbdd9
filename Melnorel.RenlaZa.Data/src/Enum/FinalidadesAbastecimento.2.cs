using System;

namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Referência a finalidade de um abastecimento gerado
    /// </summary>
    public enum FinalidadesAbastecimento
    {
        /// <summary>
        /// Finalidade normal, não relacionado com nenhum outro tipo de operação
        /// </summary>
        Comum = 0,
        /// <summary>
        /// Utilizado para armazenar o saldo remanescente do abastecimento, quando utilizados os PAF-ECFs ou PAF-Pow.
        /// </summary>
        SaldoRemanescentePAFECF_ProcessoEmAndamento = 1, //Será preenchido quendo do processo de troca de um bico
        /// <summary>
        /// Utilizado para armazenar o saldo remanescente do abastecimento, quando utilizados os PAF-ECFs ou PAF-Pow.
        /// </summary>
        SaldoRemanescentePAFECF_ProcessoConcluido = 2, //Será preenchido após o tratamento do saldo remanescente do processo de troca de um bico
        /// <summary>
        /// Quando utilizados os PAF-ECFs, o abastecimento é gerado com esta finalidade com a finalidade informar que este valor
        /// del abastecimento foi informado manualmente
        /// </summary>
        AbastecimentoInformadoManualmente = 3
    }
}
