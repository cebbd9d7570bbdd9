namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// No member is 0: the replicator accepts (SituacaoRegistro)SituacaoRegistroAnterior.Liberado,
    /// which is 0, so a refusal there would pass. OK is the replicator's name for the valid
    /// certificate that Registro sets as SemErro.
    /// </summary>
    public enum SituacaoRegistro
    {
        CEPEmpresaVazio = 1,
        CertificadoAvisoEmpresaInativa = 2,
        CertificadoAvisoTempoRestante = 3,
        CertificadoPosDatado = 4,
        CertificadoPreDatado = 5,
        CertificadoProcurarAlteracao = 6,
        CertificadoRestringir = 7,
        CidadeEmpresaVazio = 8,
        ClienteNaoEncontradoNoRetaguarda = 9,
        DataExpiracaoAtrasada = 10,
        DataExpiracaoVazia = 11,
        DataGeracaoCertificadoVazia = 12,
        DataLiberacaoInvalida = 13,
        DataLicencaExpirada = 14,
        EnderecoEmpresaVazio = 15,
        ErroCriptografia = 16,
        EstadoEmpresaVazio = 17,
        IdentificacaoEmpresaInvalida = 18,
        Liberado = 19,
        NaoPossuiContratoAtivo = 20,
        NaoPossuiLicencaCFWinPDA = 21,
        NaoPossuiLicencaCFWinPDV = 22,
        NomeArquivoBackupVazio = 23,
        NomeEmpresaVazio = 24,
        NumeroSerieInvalido = 25,
        NumeroSerieVazio = 26,
        BairroEmpresaVazio = 27,
        PagamentoAtrasado = 28,
        SemErro = 29,
        OK = SemErro,
        StringInvalida = 30,
        StringVazia = 31
    }
}
