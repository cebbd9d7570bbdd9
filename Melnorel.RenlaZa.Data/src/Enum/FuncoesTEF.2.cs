using System;

namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Tipos de Funções TEF tipicamente suportadas
    /// </summary>
    public enum FuncoesTEF
    {
        /// <summary>
        /// ADM Opção 0 - Acessar a rotina
        /// </summary>
        AbrirMenuTransacoesFinanceiras = 0x00,
        /// <summary>
        /// ADM Opção 1 - Acessar a rotina
        /// </summary>
        AbrirMenuOperacoesAdministrativas = 0x01,
        /// <summary>
        /// Cancelar uma venda direto
        /// </summary>
        CancelamentoTransacaoDireto = 0x02,
        /// <summary>
        /// ADM Opção 9 - Acessar a rotina
        /// </summary>
        CorrespondenteBancario = 0x03
    }
}
