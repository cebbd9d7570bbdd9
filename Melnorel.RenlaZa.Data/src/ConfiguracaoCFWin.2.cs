/*
 * Bundles lists of profile values, users, groups and user-operation permissions into one plain
 * object with no logic. Lists that are never assigned stay null.
 */
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Data
{
    public class ConfiguracaoCFWin
    {
        public IList<ValorPerfil> ValoresPerfilGenerico { get; set; }
        public IList<ValorPerfilBico> ValoresPerfilBico { get; set; }
        public IList<ValorPerfilCombustivel> ValoresPerfilCombustivel { get; set; }
        public IList<Usuario> Usuarios { get; set; }
        public IList<Grupo> Grupos { get; set; }
        public IList<PermissaoUsuarioOperacao> PermissoesUsuarioOperacao { get; set; }
    }
}
