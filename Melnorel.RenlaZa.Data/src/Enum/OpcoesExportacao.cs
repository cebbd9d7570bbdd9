/*
 * Lists the export options 0 to 2. Each carries a Portuguese display label in a
 * System.ComponentModel Description attribute, which reflection reads in place of the member name.
 */
using System.ComponentModel;
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum OpcoesExportacao
    {
        [Description("Exportação completa")]
        ExportacaoCompleta = 0,
        [Description("Cadastro de usuários e permissões")]
        CadastroUsuariosPermissoes = 1,
        [Description("Configuração de perfis (parâmetros)")]
        ConfiguracaoPerfis = 2
    }
}
