/*
 * Holds a regulator fuel code with its description and a flag for the ICMS destination block; it
 * does not override Equals, so instances compare by reference.
 */
namespace Melnorel.RenlaZa.Data
{
    public class CodigoANP
    {
        public virtual int Id { get; set; }
        /// <summary>
        /// Código da ANP do combustível.
        /// </summary>
        public virtual string Codigo { get; set; }
        /// <summary>
        /// Descrição do código de ANP.
        /// </summary>
        public virtual string Descricao { get; set; }
        /// <summary>
        /// Indica se o código deve gerar o bloco de ICMS de destino.
        /// </summary>
        public virtual bool GeraBlocoICMSDest { get; set; }
    }
}
