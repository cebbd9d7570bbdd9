/*
 * The older spellings alias 3 or 4, values 1, 2, 5 and 6 are unnamed, and ToString of 3 or 4 may
 * return any of the names sharing that value.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum NivelIdentificacaoConsumidor
    {
        CPF_CNPJ = 0,
        CPF_CNPJ_Nome = CpfComNomeAvulso,
        CPF_CNPJ_Nome_Endereco = CpfCnpjNomeEnderecoCompleto,
        CpfCnpjNomeEnderecoCompleto = 3,
        CpfComNomeAvulso = 4,
        CPFouCNPJ_Nome = CpfComNomeAvulso,
        CPFouCNPJ_NomeRazao_Endereco = CpfCnpjNomeEnderecoCompleto,
        DadosConsumidorQueExigemDestinatario = 7,
        SemIdentificacao = 8
    }
}
