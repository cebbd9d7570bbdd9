using System;

namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Tipos de Pessoas
    /// </summary>
    public enum ClassesPessoa
    {
        /// <summary>
        /// Nenhum tipo de pessoa
        /// </summary>
        Nenhum = 0,
        /// <summary>
        /// Cliente
        /// </summary>
        Cliente = 1,
        /// <summary>
        /// Fornecedor
        /// </summary>
        Fornecedor = 2,
        /// <summary>
        /// Funcionário
        /// </summary>
        Funcionario = 3,
        /// <summary>
        /// Conveniado
        /// </summary>
        Conveniado = 4,
        /// <summary>
        /// Transportador
        /// </summary>
        Transportador = 5
    }
}
