/*
 * Enums for licence check outcomes: rule type, error code, metadata key and status. Each reserves
 * 0, NaoPossui, for none, and the Description strings hold snake_case identifiers such as
 * bloqueio_total.
 */
using System.ComponentModel;

namespace Melnorel.RenlaZa.Data.Enum
{
    public enum LicenseServerTipoRegua
    {
        NaoPossui = 0,
        [Description("bloqueio_total")]
        BloqueioTotal = 1,
        [Description("mensagem")]
        Mensagem = 2,
        [Description("liberacao")]
        Liberacao = 3,
        [Description("erro_api")]
        ErroApi = 4,
        DesbloqueioConfianca = 5,
        EmAtraso = 6,
        Erro = 7,
        PontoDeAtencao = 8
    }

    public enum LicenseServerErroCodigo
    {
        NaoPossui = 0,

        [Description("bloqueio_inexistente")]
        BloqueioInexistente = 1,
        NãoForEncontradoFaturaVinculadaAoCnpj = 2
    }

    public enum LicenseServerMetaChave
    {
        NaoPossui = 0,
        [Description("link_fatura")]
        LinkFatura = 1,
        [Description("qtde_dias_desbloqueio")]
        QtdDiasBloqueio = 2,
        FimCarenciaOffline = 3
    }

    public enum LicenseServerStatusChave
    {
        NaoPossui = 0,

        Liberado = 1,

        /// <summary>
        /// Status uses only 1 and 4; 2 and 3 are unassigned.
        /// </summary>
        Bloqueado = 4,
        Ativo = 5,
        ContratoALiberar = 6,
        Encerrado = 7
    }
}
