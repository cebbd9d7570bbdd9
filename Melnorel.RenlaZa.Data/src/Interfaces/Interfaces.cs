/*
 * Defines the callback signatures through which payment and peripheral logic asks the screen to
 * prompt the operator and to show messages, images, logos and menus. It also defines the contract
 * for running SQL against the back-office database. Prompting callbacks hand the operator's answer
 * back through their RetornoComunicacaoUsuario return value, while display callbacks return
 * nothing. Database calls take SQL text and return a DataSet, a table id or nothing.
 * ExecutarComandosComplexos alone reports its outcome through a bool and an error message.
 */
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;

namespace Melnorel.RenlaZa.Data.Interfaces
{
    // Tipos Enumerados para serem utilizados em quando o componente
    // de modelo estiver sendo utilizado
    #region Enumerados

    // Tipos usados para alinhamento de texto numa tela
    public enum AlinhamentoTexto
    {
        /// <summary>
        /// Implicit values 0 to 3, so Esquerda is what an unset alignment reads as.
        /// </summary>
        Esquerda,
        Direita,
        Centralizado,
        Justificado
    }

    #endregion Enumerados

    #region Delegates

    /// <summary>
    /// Both digit limits are int?, so a caller can pass null for a bound it does not need. The
    /// typed text and the outcome reach the caller only through the returned
    /// RetornoComunicacaoUsuario.
    /// </summary>
    public delegate RetornoComunicacaoUsuario DelegateMetodoAguardarDigitacaoDadoAlfanumerico(string instrucao, int? numeroMinimoDigitos, int? numeroMaximoDigitos, bool permitirVoltarPasso, string conteudoSugerido);

    /// <summary>
    /// Value limits are double? and digit limits are int?, each nullable on its own. monetario,
    /// numeroCasasDecimais and manterZeroEsquerda are plain values every caller must supply.
    /// </summary>
    public delegate RetornoComunicacaoUsuario DelegateMetodoAguardarDigitacaoDadoNumerico(string instrucao, bool monetario, int numeroCasasDecimais, double? valorMinimo, double? valorMaximo, int? numeroMinimoDigitos, int? numeroMaximoDigitos, bool permitirVoltarPasso, bool manterZeroEsquerda, double? valorSugerido);

    /// <summary>
    /// Returns void, so nothing about which key was pressed reaches the caller.
    /// </summary>
    public delegate void DelegateMetodoAguardarQualquerTeclaTEF(string mensagem);

    /// <summary>
    /// Takes a System.Drawing Bitmap, which is IDisposable. The signature does not say whether the
    /// caller or the implementation disposes it.
    /// </summary>
    public delegate void DelegateMetodoApresentarImagemTela(Bitmap imagem);

    public delegate void DelegateMetodoApresentarLogotiposWalletsQRBeltaro(List<string> linksLogotipos);

    public delegate void DelegateMetodoApresentarMensagemSituacaoFilasImpressoes(string mensagem);

    public delegate void DelegateMetodoApresentarMensagemTela(string mensagem, TiposMensagemTela tipoMensagem, bool limparOutraMsg);

    /// <summary>
    /// The options arrive as a List&lt;ItemListaOpcoes&gt;, and the operator's choice comes back
    /// only through the returned RetornoComunicacaoUsuario.
    /// </summary>
    public delegate RetornoComunicacaoUsuario DelegateMetodoApresentarMenuOpcoes(string titulo, List<ItemListaOpcoes> listaOpcoes, bool permitirVoltarPasso);

    /// <summary>
    /// Takes no arguments, and its bool result is the only way the implementation answers the
    /// caller.
    /// </summary>
    public delegate bool DelegateMetodoApresentarOpcaoCancelarEsperaRespostaPeriferico();

    /// <summary>
    /// Loosely typed: arguments travel as params object[] and the result as object. Caller and
    /// implementation must agree on argument order and types, and a mismatch surfaces only at run
    /// time as a cast error.
    /// </summary>
    public delegate object DelegateMetodoBotao3TelaListagem(params object[] parametros);

    public delegate void DelegateMetodoLimparMensagemTela();

    public delegate void DelegateMetodoPrepararTelaCancelamentoTEF();

    #endregion Delegates

    #region Interfaces Componentes

    /// <summary>
    /// Interface que faz a comunicação com o retaguarda através de serviços
    /// </summary>
    public interface IComunicacaoRetaguarda
    {
        /// <summary>
        /// Separador que deve ser utilizado para separar diferentes comando passados em uma chamada ao método ExecutarComando desta interface
        /// </summary>
        string SeparadorComandos { get; }

        /// <summary>
        /// Realiza o teste da conexão obtida pelo retaguarda.
        /// Lança exceção caso não consiga estabelecer uma conexão.
        /// </summary>
        string Testar(bool abrirNovaConexaoBD);

        /// <summary>
        /// Takes three lists of failed-task ids, grouped by failure kind, and returns three more
        /// lists through out parameters alongside the DataSet. One call thus yields both the items
        /// and the updated failure lists. Every implementation must assign all three out parameters
        /// before returning normally.
        /// </summary>
        DataSet ObterItensReplicacao(string query, string filtroEmpresa, int qtdMaximaItensReplicacaoProcessamento, int idUltimoItemProcessado, List<int> listaIdsTarefasComFalhasAProcessar, List<int> listaIdsTarefasComFalhasDeadlockTarefaDesconhecida, List<int> listaIdsTarefasComFalhasDeadlockTarefaConhecida, out List<int> idsNovosItensFalhaDeadlock, out List<int> idsItensFalhasDeadlockReferentesTarefasInexistentes, out List<ReplicacaoFalha> dadosTarefasDeadlockResolvido);

        /// <summary>
        /// Método popular que carrega os dados de uma query de SELECT de diversas tabelas para utilizar localmente.
        /// </summary>
        /// <param name="script">Query de SELECT que será utilizada.</param>
        /// <returns>Retorna os dados solicitados no SELECT, caso tenha mais de uma linha no retorno.</returns>
        DataSet ObterDados(string script);

        /// <summary>
        /// Método popular que carrega os dados de uma query de SELECT de diversas tabelas para utilizar localmente.
        /// </summary>
        /// <param name="script">Query de SELECT que será utilizada.</param>
        /// <param name="commit">Indica se deve fazer rollback ou commit na transação de deadlock que ocorrerá caso hajam falhas.</param>
        /// <returns>Retorna os dados solicitados no SELECT, caso tenha mais de uma linha no retorno.</returns>
        DataSet ObterDados(string script, bool commit);

        /// <summary>
        /// The second argument is a string here but a bool in the overload above. A call such as
        /// ObterDados(script, null) therefore binds to this overload, because null cannot convert
        /// to bool.
        /// </summary>
        DataSet ObterDados(string script, string queriesParaExecucaoComTesteDeadlock);

        /// <summary>
        /// Executa o comando informado utilizando o método ExecuteNonQuery
        /// </summary>
        /// <param name="comando">Texto do comando a ser executado. Caso tenha mais de 1 comando para ser executado, separar os mesmos usando caractere ';'</param>
        void ExecutarComando(string comando);

        /// <summary>
        /// Executa uma lista de comandos com transação, para isso, cada linha da lista de comando é separada com a propriedade 'SeparadorComandos'.
        /// </summary>
        /// <param name="comandos">Lista de comandos a serem executados com transação.</param>
        void ExecutarComandosTransacionados(List<string> comandos);

        /// <summary>
        /// Executa uma lista de comandos que possui campos com dados do tipo BLOB, exemplo: imagens.
        /// </summary>
        /// <param name="comando">Texto do comando a ser executado na sintaxe do Firebird. Caso tenha mais de 1 comando para ser executado, separar os mesmos usando caractere ';'.</param>
        /// <param name="parametros">Lista de objetos a serem inseridos na expressão SQL já com os parâmetros substituídos.</param>
        /// <param name="usuarioSYSDBA">Indica se deve utilizar o usuário SYSDBA para realizar a operação.</param>
        void ExecutarComandoComParametros(string comando, List<object> parametros, bool usuarioSYSDBA);

        /// <summary>
        /// Faz a finalização do component que utiliza a comunicação com o Retaguarda
        /// </summary>
        void Finalizar();

        /// <summary>
        /// Obtém o ID do próximo registro de tabela, toma-se esta precaução pois o banco Firebird não controla a sequência dos geradores de forma automática.
        /// </summary>
        /// <param name="nomeTabela">Nome da tabela que se refere o gerador de sequência.</param>
        /// <returns>Id da próxima tabela com relação ao gerador informado</returns>
        int ObterProximoIdTabela(string nomeTabela);

        /// <summary>
        /// Obtém o ID do próximo registro de tabela, toma-se esta precaução pois o banco Firebird não controla a sequência dos geradores de forma automática.
        /// </summary>
        /// <param name="nomeTabela">Nome da tabela que se refere o gerador de sequência.</param>
        /// <param name="quantidade">Incrementa a sequência informada em 'nomeTabela' de acordo com a quantidade passada neste parâmetro.</param>
        /// <returns>Id da próxima tabela com relação ao gerador informado com o valor alterado se baseando no parametro quantidade</returns>
        int ObterProximoIdTabela(string nomeTabela, int quantidade);

        /// <summary>
        /// Reports its outcome through the bool result and msgErro, and the implementation must
        /// assign msgErro on every normal return. Callers need to check the result.
        /// </summary>
        bool ExecutarComandosComplexos(string comandos, out string msgErro);

        /// <summary>
        /// Takes a single command string with no parameter list. ExecutarComandoComParametros
        /// covers the parameterized case and has its own usuarioSYSDBA flag.
        /// </summary>
        void ExecutarComandoComUsuarioSYSDBA(string comando);
    }
    #endregion Interfaces Componentes
}
