/*
 * Lists the ways a person can be identified. Desconhecido is 0, and each value from Placa through
 * Veiculo is a distinct single bit, from 1 up to 67108864, so these can be combined with | and
 * tested with &. HasFlag(Desconhecido) is always true because its value is 0. Identificacao_POS
 * has the same value as Veiculo, and Identificacao_Codigo the same as Codigo, so each pair
 * compares equal. The enum has no [Flags] attribute, so ToString on a combined value prints a
 * number rather than the member names.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum ModosIdentificacaoPessoa
    {
        Desconhecido = 0,
        Placa = 1,
        NumeroFrota = 2,
        Codigo = 4,
        CodigoBarras = 8,
        CartaoMagneticoRFID = 16,        
        Senha = 32,
        Nome = 64,
        PesquisaGeral = 128,
        PesquisaTelaClienteAvulso = 256,
        CadastroTelaClienteAvulso = 512,
        InformacaoDadosClienteAvulso = 1024,
        CPF_CNPJ = 2048,
        LeituraBiometrica = 4096,
        IdentificadoNoAbastecimentoRecebidoAutomacao = 8192,
        CNPJ = 16384,
        CPF = 32768,
        CartaoCodigoBarras = 65536,
        CartaoMagnetico = 131072,
        CodigoCliente = 262144,
        CodigoProprietario = 524288,
        EscolhaNoGrid = 1048576,
        FormaPagametnoNoGrid = 2097152,
        Nenhum = 4194304,
        Oculto = 8388608,
        PorCodigo = 16777216,
        SenhaCorreta = 33554432,
        Veiculo = 67108864,
        Identificacao_Codigo = Codigo,
        Identificacao_POS = 67108864,
        CardMagnetico = 67108865,
        CodigoPessoa = 67108866,
        PreferenciaisNoGrid = 67108867,
        TitularAtivo = 67108868
    }
}
