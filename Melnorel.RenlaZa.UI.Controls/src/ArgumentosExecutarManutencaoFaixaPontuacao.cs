/*
 * Carries the settings for one maintenance operation on a promotion item. The promotion type and
 * the operation kind are set in the constructor. The item and the confirmation flag are left for
 * callers to read and write afterwards.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.UI
{
    public class ArgumentosExecutarManutencaoFaixaPontuacao
    {
        public ArgumentosExecutarManutencaoFaixaPontuacao(TiposValePromocao tipoPromocao, TiposOperacaoManutencaoDados tipoOperacao)
        {
            TipoOperacao = tipoOperacao;
            TipoPromocao = tipoPromocao;
        }        

        public TiposValePromocao TipoPromocao { get; set; }

        public TiposOperacaoManutencaoDados TipoOperacao { get; set; }

        public ItemPromocao ItemPromocao { get; set; }

        public bool OperacaoConfirmada { get; set; }
    }
}
