using System;

namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Código da Situação Tributária do PIS e COFIN Tabela Emitida pela Receita Federal
    /// http://www.receita.fazenda.gov.br/publico/tributacaoempresa/pisnaoc/TabelaSituacaoTributaria.xls
    /// </summary>
    public enum CSTPisCofins
    {
        /// <summary>
        /// Nenhuma
        /// </summary>
        Nenhuma = 0,

        /// <summary>
        /// Operação Tributável com Alíquota Básica
        /// </summary>
        OperacaoTributavelComAliquotaBasica = 1,
        
        /// <summary>
        /// Operação Tributavel com Alíquota Diferenciada
        /// </summary>
        OperacaoTributavelComAliquotaDiferenciada = 2,

        /// <summary>
        /// Operação Tributavel Monofásica - Revenda a Alíquota Zero
        /// </summary>
        OperacaoTributavelMonofasicaRevendaAliquotaZero = 4, 
        
        /// <summary>
        /// Operação Tributavel por Substituição Tributária
        /// </summary>
        OperacaoTributavelPorSubstituicaoTributaria = 5,

        /// <summary>
        /// Operação Tributavel a Alíquota Zero
        /// </summary>
        OperacaoTributavelAliquotaZero = 6,

        /// <summary>
        /// Operação Isenta da Contribuição
        /// </summary>
        OperacaoIsentaDaContribuicao = 7,

        /// <summary>
        /// Operação sem Incidência da Contribuição
        /// </summary>
        OperacaoSemIncidenciaDaContribuicao = 8, 

        /// <summary>
        /// Outras Operações de Saída
        /// </summary>
        OutrasOperacoesSaida = 49,

        /// <summary>
        /// Outras Operações
        /// </summary>
        OutrasOperacoes = 99,
    }
}
