/*
 * Carries an object together with a TipoComandoBD and a flag that forces the table range hash
 * update. It holds no logic of its own and keeps reference equality.
 */
namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// Classe que serve como base para ações de manipulação do banco de dados dentro da aplicação. Por motivo da falta do recurso de backup, caso alguma coisa dê errado, é preciso
    /// que os dados sejam revertidos para o seu estado anteriror.
    /// </summary>
    public class ComandoBD
    {
        public object Objeto { get; set; }
        public TipoComandoBD TipoComando { get; set; }

        /// <summary>
        /// Atribui se a atualização da faixa da tabela deve ser forçada ou não, de acordo com o caso. É setado manualmente algumas vezes na aplicação
        /// </summary>
        public bool ForcarAtualizacaoHashCodeFaixaTabela { get; set; }

        #region Construtores
        /// <summary>
        /// Leaves Objeto null and the flag false until the properties are set.
        /// </summary>
        public ComandoBD()
        {

        }
        /// <summary>
        /// Does not set ForcarAtualizacaoHashCodeFaixaTabela, which stays false unless assigned
        /// afterwards.
        /// </summary>
        public ComandoBD(object objeto, TipoComandoBD tipoComando)
        {
            Objeto = objeto;
            TipoComando = tipoComando;
        }
        #endregion
    }
}
