/*
 * Pairs a special feature with the list of UF codes it applies to and a default activation type.
 */
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Data
{
    public class AtivacaoFuncionalidadeEspecial
    {
        public Enum.FuncionalidadesEspeciais Funcionalidade { get; set; }
        public List<string> UFs { get; set; }
        public Enum.TiposPadraoAtivacaoFuncionalidadesEspeciais TipoAtivacaoPadrao { get; set; }

        /// <summary>
        /// Keeps the list reference it is given, so later changes to that list show through UFs.
        /// </summary>
        public AtivacaoFuncionalidadeEspecial(Enum.FuncionalidadesEspeciais funcionalidade, List<string> ufs, Enum.TiposPadraoAtivacaoFuncionalidadesEspeciais tipoAtivacaoPadrao)
        {
            this.Funcionalidade = funcionalidade;
            this.UFs = ufs;
            this.TipoAtivacaoPadrao = tipoAtivacaoPadrao;
        }

        public AtivacaoFuncionalidadeEspecial()
        {
        }
    }
}
