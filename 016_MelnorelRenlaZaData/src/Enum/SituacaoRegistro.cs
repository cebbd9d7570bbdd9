namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacaoRegistro
    {
        BairroEmpresaVazio = 0,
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
        OK = 27,
        PagamentoAtrasado = 28,
        SemErro = 29,
        StringInvalida = 30,
        StringVazia = 31
    }
}
