namespace Melnorel.RenlaZa.Data.Enum
{
    public enum NivelIdentificacaoConsumidor
    {
        CPF_CNPJ = 0,
        CPF_CNPJ_Nome = 1,
        CPF_CNPJ_Nome_Endereco = 2,
        CpfCnpjNomeEnderecoCompleto = 3,
        CpfComNomeAvulso = 4,
        CPFouCNPJ_Nome = 5,
        CPFouCNPJ_NomeRazao_Endereco = 6,
        DadosConsumidorQueExigemDestinatario = 7,
        SemIdentificacao = 8
    }
}
