/*
 * Holds constants shared by the loyalty flow: program settings, the single-letter processing
 * status codes written to the accrual and redemption records and their items, and the
 * single-letter business-type codes.
 */
namespace Melnorel.RenlaZa.Business.ServicosIpiranga.ServicoKmv.Utils
{
    public class DadosProgramaKmv
    {
        public const string NomeFantasiaPrograma = "Km de vantagens";

        /// <summary>
        /// The same number is read as a company parameter when the QR code sign-up request is
        /// built.
        /// </summary>
        public const int ParametroCodigoAbadi = 286;

        // Tipos de acordo com a coluna 'TIPO' de kmv no banco de dados
        public const int IdTipoAcumulo = 1;
        /// <summary>
        /// These values are passed as tipoKmv to ControleKmv.ObterProdutoKmv and matched against
        /// each entry's Tipo.
        /// </summary>
        public const int IdTipoResgate = 2;
    }

    /// <summary>
    /// Classe que possui as dos status do processamento do kmv acumulo
    /// </summary>
    public class StatusProcessamento
    {
        /// <summary>
        /// Aguardando processamento
        /// </summary>
        public const string AgProcessamento = "A";

        /// <summary>
        /// Processado
        /// </summary>
        public const string Processado = "P";

        /// <summary>
        /// Processado com erros
        /// </summary>
        public const string ProcessadoErro = "R";

        /// <summary>
        /// Cancelado
        /// </summary>
        public const string Cancelado = "C";

        /// <summary>
        /// Pendente de cancelamento
        /// </summary>
        public const string PendenteCancelamento = "Q";
    }

    /// <summary>
    /// Classe que possui as descrições dos tipos de negócio
    /// </summary>
    public class TipoNegocio
    {
        /// <summary>
        /// Loja
        /// </summary>
        public const string Loja = "L";

        /// <summary>
        /// Pista
        /// </summary>
        public const string Pista = "P";

        /// <summary>
        /// JetOil
        /// </summary>
        public const string JetOil = "J";
    }
}
