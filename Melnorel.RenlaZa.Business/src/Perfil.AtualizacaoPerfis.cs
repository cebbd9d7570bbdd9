/*
 * Perfil: atualização dos perfis no login (parte 014).
 */
namespace Melnorel.RenlaZa.Business
{
    public partial class Perfil
    {
        /// <summary>
        /// Atualiza os perfis (principal, de rede e de empresa) que compõem o perfil do sistema,
        /// recarregando da base de dados o conteúdo mantido em memória.
        /// </summary>
        public static void AtualizarPerfis()
        {
            RecarregarConteudoPerfisMemoria();
        }
    }
}
