/*
 * Holds a tax-file participant's code, name, CNPJ or CPF, address and municipality code, and uses
 * default reference equality.
 */
namespace Melnorel.RenlaZa.Data
{
    public class ParticipanteSped
    {
        #region Propriedades
        public virtual string Codigo { get; set; }
        public virtual string Nome { get; set; }
        public virtual string Cnpj_Cpf { get; set; }
        public virtual string Endereco { get; set; }
        public virtual string CodigoMunicipio { get; set; } 
        #endregion
    }
}
