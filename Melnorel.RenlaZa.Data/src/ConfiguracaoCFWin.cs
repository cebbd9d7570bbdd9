/*
 * Groups the lists that make up a CFWin configuration: generic, Bico and Combustivel profile
 * values, users, groups and per-operation user permissions; the constructor leaves every list
 * null.
 */
using System.Collections.Generic;
using Iesi.Collections.Generic;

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


        public ConfiguracaoCFWin() { }
    }
}
