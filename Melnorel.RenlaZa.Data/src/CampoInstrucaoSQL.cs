/*
 * Describes one field of an SQL statement: a column name, a value of any type and four independent
 * flags (EntreAspas, IncluirHora, Expressao and PermitirConteudoNulo), all settable after
 * construction.
 */
namespace Melnorel.RenlaZa.Data
{
    public class CampoInstrucaoSQL
    {
        /// <summary>
        /// Stores every argument as given, with no check, so a null name or value is kept.
        /// </summary>
        public CampoInstrucaoSQL(string NomeCampo, object ValorCampo, bool EntreAspas, bool IncluirHora, bool Expressao, bool PermitirConteudoNulo) {
            this.NomeCampo = NomeCampo;
            this.ValorCampo = ValorCampo;
            this.EntreAspas = EntreAspas;
            this.IncluirHora = IncluirHora;
            this.Expressao = Expressao;
            this.PermitirConteudoNulo = PermitirConteudoNulo;
        }

        /// <summary>
        /// Each shorter overload chains to the next longer one, so any flag not passed ends up
        /// false; this two-argument form sets all four to false.
        /// </summary>
        public CampoInstrucaoSQL(string NomeCampo, object ValorCampo) : this(NomeCampo, ValorCampo, false, false, false) { }

        public CampoInstrucaoSQL(string NomeCampo, object ValorCampo, bool EntreAspas) : this(NomeCampo, ValorCampo, EntreAspas, false, false) { }

        public CampoInstrucaoSQL(string NomeCampo, object ValorCampo, bool EntreAspas, bool IncluirHora) : this(NomeCampo, ValorCampo, EntreAspas, IncluirHora, false) { }

        public CampoInstrucaoSQL(string NomeCampo, object ValorCampo, bool EntreAspas, bool IncluirHora, bool Expressao) : this(NomeCampo, ValorCampo, EntreAspas, IncluirHora, Expressao, false) { }

        public string NomeCampo { get; set; }
        public object ValorCampo { get; set; }
        public bool EntreAspas { get; set; }
        public bool IncluirHora { get; set; }
        public bool Expressao { get; set; }
        public bool PermitirConteudoNulo { get; set; }
    }
}
