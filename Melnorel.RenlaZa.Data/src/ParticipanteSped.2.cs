namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Classe que representa os dados dos clientes ou fornecedores que serão informados no movimento SPED
    /// </summary>
    public class ParticipanteSped
    {
        /// <summary>
        /// Código do cliente / fornecedor
        /// </summary>
        public virtual string Codigo { get; set; }

        /// <summary>
        /// Nome / Razão social do cliente / fornecedor
        /// </summary>
        public virtual string Nome { get; set; }

        /// <summary>
        /// CPF / CNPJ do cliente / fornecedor
        /// </summary>
        public virtual string Cnpj_Cpf { get; set; }

        /// <summary>
        /// Endereco do cliente / fornecedor
        /// </summary>
        public virtual string Endereco { get; set; }

        /// <summary>
        /// Código do municipio do cliente / fornecedor
        /// </summary>
        public virtual string CodigoMunicipio { get; set; }


    }
}
