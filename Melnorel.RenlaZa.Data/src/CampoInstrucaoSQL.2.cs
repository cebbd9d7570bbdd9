namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Describes one column for building an SQL statement. The shorter constructors default each
    /// omitted flag to false.
    /// </summary>
    public class CampoInstrucaoSQL
    {
        /// <summary>
        /// Construtor padrao da classe
        /// </summary>

        /// <param name="NomeCampo">Nome do campo</param>
        /// <param name="ValorCampo">Valor do campo</param>
        /// <param name="EntreAspas">Indica se ao montar instrucao SQL sera necessario colocar entre aspas</param>
        /// <param name="PermitirConteudoNulo">Caso o valor do campo seja nulo (null), indica que o campo na instrucao final conterá a sequencia NULL</param>
        public CampoInstrucaoSQL(string NomeCampo, object ValorCampo, bool EntreAspas, bool IncluirHora, bool Expressao, bool PermitirConteudoNulo)
        {
            this.NomeCampo = NomeCampo;
            this.ValorCampo = ValorCampo;
            this.EntreAspas = EntreAspas;
            this.IncluirHora = IncluirHora;
            this.Expressao = Expressao;
            this.PermitirConteudoNulo = PermitirConteudoNulo;
        }

        public CampoInstrucaoSQL(string NomeCampo, object ValorCampo)
            : this(NomeCampo, ValorCampo, false, false, false)
        { }

        public CampoInstrucaoSQL(string NomeCampo, object ValorCampo, bool EntreAspas)
            : this(NomeCampo, ValorCampo, EntreAspas, false, false)
        { }

        public CampoInstrucaoSQL(string NomeCampo, object ValorCampo, bool EntreAspas, bool IncluirHora)
            : this(NomeCampo, ValorCampo, EntreAspas, IncluirHora, false)
        { }

        /// <summary>
        /// Chains to the full constructor with PermitirConteudoNulo false, so a null value is not
        /// written as NULL unless requested.
        /// </summary>
        public CampoInstrucaoSQL(string NomeCampo, object ValorCampo, bool EntreAspas, bool IncluirHora, bool Expressao)
            : this(NomeCampo, ValorCampo, EntreAspas, IncluirHora, Expressao, false)
        { }

        public string NomeCampo { get; set; }
        public object ValorCampo { get; set; }
        public bool EntreAspas { get; set; }
        public bool IncluirHora { get; set; }
        public bool Expressao { get; set; }
        public bool PermitirConteudoNulo { get; set; }
    }
}
