/*
 * Declares everything the checkout logic needs from the cashier's screen without naming a window:
 * message boxes, typed-data prompts, option menus, selection, search and data-entry grids, and
 * dedicated screens for cash, tanks, nozzles, cheques and loyalty campaigns.
 * DefinirMetodosMensagemTela is the only member that receives the delegates for the main message
 * area, menus and peripheral waits, and several of those delegates share names with members
 * declared further down. Interactive members mostly return RetornoComunicacaoUsuario, simple
 * questions return bool, and the three-button box returns an int. Many members form overload
 * ladders, where each overload repeats the previous parameters and appends more.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Input;
using System.Windows.Media;

namespace Melnorel.RenlaZa.Data.Interfaces
{
    /// <summary>
    /// The rest of the program calls implementations of this interface instead of building windows.
    /// On this framework an interface member has no default body, so a new member here must be
    /// added to every implementing class.
    /// </summary>
    public interface IComunicacaoUsuario
    {
        /// <summary>
        /// All eleven delegates arrive in one call, so replacing one means passing the whole set
        /// again. Several match members below by name (LimparMensagemTela,
        /// PrepararTelaCancelamentoTEF, ApresentarImagemTela, ApresentarLogotiposWalletsQRBeltaro), so
        /// a signature change on one side has a twin to check.
        /// </summary>
        void DefinirMetodosMensagemTela(
            DelegateMetodoApresentarMensagemTela metodoApresentarMensagemTela,
            DelegateMetodoLimparMensagemTela metodoLimparMensagemTela,
            DelegateMetodoAguardarQualquerTeclaTEF metodoAguardarQualquerTeclaSiTef,
            DelegateMetodoApresentarMenuOpcoes metodoApresentarMenuOpcoes,
            DelegateMetodoAguardarDigitacaoDadoNumerico metodoAguardarDigitacaoDadoNumerico,
            DelegateMetodoAguardarDigitacaoDadoAlfanumerico metodoAguardarDigitacaoDadoAlfanumerico,
            DelegateMetodoApresentarOpcaoCancelarEsperaRespostaPeriferico metodoApresentarOpcaoCancelarEsperaRespostaPeriferico,
            DelegateMetodoPrepararTelaCancelamentoTEF metodoPrepararTelaCancelamentoTEF,
            DelegateMetodoApresentarMensagemSituacaoFilasImpressoes metodoApresentarMensagemSituacaoFilasImpressao,
            DelegateMetodoApresentarImagemTela metodoApresentarImagemTela,
            DelegateMetodoApresentarLogotiposWalletsQRBeltaro metodoApresentarLogotiposWalletsQRBeltaro);

        //retorna o usuario que foi liberado
        Usuario SolicitarLiberacaoAtravesSenha(string NomeFuncao, PapeisUsuario PapelMinimoRequerido);
        /// <summary>
        /// The extra ISession lets a caller that already holds an NHibernate session hand it over.
        /// The overload above takes none, which leaves the choice of session to the implementation.
        /// </summary>
        Usuario SolicitarLiberacaoAtravesSenha(string NomeFuncao, PapeisUsuario PapelMinimoRequerido, ISession sessao);

        /// <summary>
        /// Apresenta a mensagem na tela, definindo o Sim e Não como opções de resposta
        /// </summary>
        bool ApresentarMensagemSimNao(String texto, TiposMensagem icone);

        /// <summary>
        /// Apresenta a mensagem na tela com um tempo de contagem regressiva a ser controlado e validado na classe chamadora, definindo o Sim e Não como opções de resposta
        /// </summary>
        bool ApresentarMensagemSimNao(String texto, TiposMensagem icone, bool aguardarTempoContagemRegressiva, double minutosEsperaNecessarios);

        /// <summary>
        /// Apresenta a mensagem na tela com a opção de definir o foco do botão Sim, definindo o Sim e Não como opções de resposta
        /// </summary>
        bool ApresentarMensagemSimNao(String texto, TiposMensagem icone, bool focoBotaoSim);

        /// <summary>
        /// Apresenta a mensagem na tela com a opção de definir o foco do botão Sim, além de definir o título, definindo o Sim e Não como opções de resposta
        /// </summary>
        bool ApresentarMensagemSimNao(string titulo, String texto, TiposMensagem icone, bool focoBotaoSim);
     
        /// <summary>
        /// Sits between the titled overload above and the countdown overload below. It adds
        /// mensagemDetalheTextoAlinhado as text separate from texto, and the next overload appends
        /// aguardarTempoContagemRegressiva and minutosEsperaNecessarios to exactly these
        /// parameters.
        /// </summary>
        bool ApresentarMensagemSimNao(string titulo, String texto, TiposMensagem icone, bool focoBotaoSim, string mensagemDetalheTextoAlinhado);

        /// <summary>
        /// Apresenta a mensagem na tela com a opção de definir o foco do botão Sim, além de definir o título, definindo o Sim e Não como opções de resposta
        /// Além dos valores da mensagem simples, possui opção de controlar a contagem regressiva, assim a janela fica amarrada em um tempo de exposição na tela.
        /// </summary>
        bool ApresentarMensagemSimNao(string titulo, String texto, TiposMensagem icon, bool focoBotaoSim, string mensagemDetalheTextoAlinhado, bool aguardarTempoContagemRegressiva, double minutosEsperaNecessarios);

        /// <summary>
        /// Apresenta a mensagem na tela, definindo o Ok e Cancelar como opções de resposta
        /// </summary>
        bool ApresentarMensagemOKCancelar(String texto, TiposMensagem icone);

        /// <summary>
        /// Apresenta a mensagem na tela, definindo o Ok e Cancelar como opções de resposta, além de definir o título da janela
        /// </summary>
        bool ApresentarMensagemOKCancelar(String texto, TiposMensagem icone, string titulo);

        /// <summary>
        /// Apresenta a mensagem na tela, definindo apenas o Ok como opção de resposta
        /// </summary>
        void ApresentarMensagemOK(String texto, TiposMensagem icone);

        /// <summary>
        /// Apresenta a mensagem na tela, definindo apenas o Ok como opção de resposta e sem nenhum ícone
        /// </summary>
        void ApresentarMensagemOK(String texto);

        /// <summary>
        /// Apresenta a mensagem na tela, definindo apenas o Ok como opção de resposta, além de definir o título da janela
        /// <param name="titulo"></param>
        /// <param name="icon"></param>
        /// <param name="texto"></param>
        /// </summary>
        void ApresentarMensagemOK(String texto, TiposMensagem icon, string titulo);

        /// <summary>
        /// Apresenta a mensagem na tela, definindo apenas o Ok como opção de resposta, além de definir o título da janela e a fonte da mensagem
        /// <param name="titulo"></param>
        /// <param name="icon"></param>
        /// <param name="texto"></param>
        /// </summary>
        void ApresentarMensagemOK(String texto, TiposMensagem icon, string titulo, System.Windows.Media.FontFamily fonte);
    
        /// <summary>
        /// Widest OK-only overload: the titled one with a font, plus mensagemDetalheTextoAlinhado.
        /// The font type is written as System.Windows.Media.FontFamily because System.Drawing, also
        /// imported, has a FontFamily too, and the bare name would be ambiguous.
        /// </summary>
        void ApresentarMensagemOK(string texto, TiposMensagem icon, string titulo, System.Windows.Media.FontFamily fonte, string mensagemDetalheTextoAlinhado);

        /// <summary>
        /// Unlike the other single-message calls, this one answers with bool. urlMaisInfo is a
        /// plain String, so nothing in the contract checks that it is well formed.
        /// </summary>
        bool ApresentarMensagemComConfirmacaoLeitura(string titulo, String texto, String urlMaisInfo);

        /// <summary>
        /// Returns nothing, so whether the link given by urlCliqueAqui and
        /// textoComplementarCliqueAqui was followed cannot come back through a return value.
        /// </summary>
        void ApresentarMensagemComLink(string titulo, String texto, TiposMensagem tipoMensagem, String urlCliqueAqui, String textoComplementarCliqueAqui);

        /// <summary>
        /// Passes the answer back through ref resultado rather than a return value. C# requires the
        /// caller's variable to be assigned before the call, so whatever it holds going in is also
        /// visible to the implementation.
        /// </summary>
        void PerguntarModoConsulta(string texto, ref bool resultado);

        /// <summary>
        /// Apresenta a mensagem na tela, definindo apenas o Ok como opção de resposta, além de definir que somente será possível interagir pressionando o Esc.
        /// <param name="texto">mensagem</param>
        /// </summary>
        void ApresentarMensagemOKApenasESC(String texto);

        /// <summary>
        /// Apresenta a mensagem na tela, definindo apenas o Ok como opção de resposta, além de definir o ícone da mensagem, além de definir que somente será possível interagir pressionando o Esc.
        /// <param name="texto">mensagem</param>
        /// <param name="icone">mensagem ilustrada</param>
        /// </summary>
        void ApresentarMensagemOKApenasESC(String texto, TiposMensagem icone);

        /// <summary>
        /// Apresenta a mensagem na tela, definindo apenas o Ok como opção de resposta, além de definir o ícone da mensagem, além de definir que somente será possível interagir pressionando o Esc.
        /// <param name="icon">mensagem ilustrada</param>
        /// <param name="titulo">título da janela</param>
        /// <param name="texto">mensagem</param>
        /// </summary>
        void ApresentarMensagemOKApenasESC(string texto, TiposMensagem icon, string titulo);

        /// <summary>
        /// Apresenta a mensagem na tela, definindo 3 botões personalizados de acordo com o número da opção
        /// </summary>
        /// <param name="titulo"> Título da janela</param>
        /// <param name="texto">Mensagem</param>
        /// <param name="icone">Tipo da mensagem</param>
        /// <param name="focoBotaoSim">Indica se o foco será no primeiro botão</param>
        /// <param name="caracteristicasBotoes"> </param>
        int ApresentarMensagemTresBotoesPersonalizados(
            string titulo,
            String texto,
            TiposMensagem icone,
            bool focoBotaoSim,
            List<CaracteristicasBotao> caracteristicasBotoes);

        /// <summary>
        /// Returns void, so the caller learns only that control came back, not which key was
        /// pressed.
        /// </summary>
        void AguardarQualquerTeclaParaContinuar(String mensagem);

        /// <summary>
        /// apresenta o relatorio em um tela para o cliente corporativo
        /// </summary>
        void ApresentarRelatorioNotasPrazoQuitadas(Quitacao quitacao);

        /// <summary>
        /// exibe uma mensagem na área de mensagens principal da tela (área amarela)
        /// </summary>
        void ExibirMensagemTela(string texto, TiposMensagemTela tipoMensagem, bool limparOutraMsg);

        /// <summary>
        /// Takes a System.Drawing Bitmap rather than a WPF image type, which is why System.Drawing
        /// is imported alongside System.Windows.Media. It is the counterpart by name of the
        /// DelegateMetodoApresentarImagemTela parameter.
        /// </summary>
        void ApresentarImagemTela(Bitmap imagem);

        /// <summary>
        /// Receives the logos as a list of link strings, not images, in contrast to
        /// ApresentarImagemTela. The type allows an empty list.
        /// </summary>
        void ApresentarLogotiposWalletsQRBeltaro(List<string> linksLogotipos);

        /// <summary>
        /// Takes no arguments, so it cannot single out one TiposMensagemTela kind the way
        /// ExibirMensagemTela's tipoMensagem does.
        /// </summary>
        void LimparMensagemTela();

        /// <summary>
        /// Escreve status da Fila de Impressão no RenlaZa.exe
        /// </summary>
        void ExibirMensagemReferenteFilaImpressoes(string texto);

        /// <summary>
        /// apresentarJanela and permitirVoltarPasso recur with the same names in
        /// ApresentarListaBotoes and in both data-entry families below, so a multi-step flow can
        /// pass them the same way through every prompt.
        /// </summary>
        RetornoComunicacaoUsuario ApresentarListaOpcoes(string titulo, List<ItemListaOpcoes> opcoes, bool apresentarJanela, bool permitirVoltarPasso);

        /// <summary>
        /// Same as the overload above plus instrucao. ApresentarListaBotoes below has exactly this
        /// parameter list, so switching a menu to buttons only changes the method name at the call
        /// site.
        /// </summary>
        RetornoComunicacaoUsuario ApresentarListaOpcoes(
            String titulo,
            List<ItemListaOpcoes> opcoes,
            bool apresentarJanela,
            bool permitirVoltarPasso,
            string instrucao);

        /// <summary>
        /// Metodo novamente criado para que a exibição de menus normais não seja atrapalhada
        /// Foi apenas utilizado em venda combustível de frota nas situações de alteração e cancelamento de venda, mas pode ser aproveitado em outras situações.
        /// A exibição de menus com botões exige que seja definido um tamanho mínimo da janela, pois a exibição como botões estica as opções, então se não definir uma largura mínima e o texto for muito grande, ficará esticando a janela.
        /// </summary>
        RetornoComunicacaoUsuario ApresentarListaBotoes(
            String titulo,
            List<ItemListaOpcoes> opcoes,
            bool apresentarJanela,
            bool permitirVoltarPasso,
            string instrucao);


        /// <summary>
        /// Takes only a title and options, with no apresentarJanela, permitirVoltarPasso or
        /// instrucao. A caller that needs a back step must use one of the list members above.
        /// </summary>
        RetornoComunicacaoUsuario ApresentarMenuComDescricaoDetalhada(String titulo, List<ItemListaOpcoes> opcoes);

        /// <summary>
        /// The four bounds are nullable, so any of them can be left out with null, while
        /// numeroCasasDecimais must always be given. valorSugerido is typed object, so a suggestion
        /// of any type compiles. manterZeroEsquerda matters for codes: read as a number, the digits
        /// 007 become 7 and the two leading zeros are lost.
        /// </summary>
        RetornoComunicacaoUsuario SolicitarEntradaDadoNumerico(
            String titulo,
            String instrucao,
            bool monetario,
            int numeroCasasDecimais,
            double? valorMinimo,
            double? valorMaximo,
            int? numeroMinimoDigitos,
            int? numeroMaximoDigitos,
            bool apresentarJanela,
            bool permitirVoltarPasso,
            object valorSugerido,
            bool manterZeroEsquerda);

        /// <summary>
        /// First of eight overloads; each later one repeats every parameter before it and appends
        /// more. The additions come in this order: numeroMaximoLinhas, digitacaoSenha,
        /// isCodigoBarrasPagamentoConta with aviso, mostrarTextoInstrucaoDentroTextBox, then the
        /// letter-case options.
        /// </summary>
        RetornoComunicacaoUsuario SolicitarEntradaDadoAlfanumerico(
            String titulo,
            String instrucao,
            int? numeroMinimoDigitos,
            int? numeroMaximoDigitos,
            bool apresentarJanela,
            bool permitirVoltarPasso,
            String conteudoSugerido);

        /// <summary>
        /// numeroMaximoLinhas is a plain int, so a caller that moves to this overload must pass a
        /// line count explicitly.
        /// </summary>
        RetornoComunicacaoUsuario SolicitarEntradaDadoAlfanumerico(
            String titulo,
            String instrucao,
            int? numeroMinimoDigitos,
            int? numeroMaximoDigitos,
            bool apresentarJanela,
            bool permitirVoltarPasso,
            String conteudoSugerido,
            int numeroMaximoLinhas);

        /// <summary>
        /// Adds digitacaoSenha. SolicitarDigitacaoSenha below is a separate, shorter member for
        /// password entry with its own digit limit.
        /// </summary>
        RetornoComunicacaoUsuario SolicitarEntradaDadoAlfanumerico(
            String titulo,
            String instrucao,
            int? numeroMinimoDigitos,
            int? numeroMaximoDigitos,
            bool apresentarJanela,
            bool permitirVoltarPasso,
            String conteudoSugerido,
            int numeroMaximoLinhas,
            bool digitacaoSenha);

        /// <summary>
        /// isCodigoBarrasPagamentoConta and aviso arrive together, so a caller that wants only a
        /// warning text still passes the bool.
        /// </summary>
        RetornoComunicacaoUsuario SolicitarEntradaDadoAlfanumerico(
            String titulo,
            String instrucao,
            int? numeroMinimoDigitos,
            int? numeroMaximoDigitos,
            bool apresentarJanela,
            bool permitirVoltarPasso,
            String conteudoSugerido,
            int numeroMaximoLinhas,
            bool digitacaoSenha,
            bool isCodigoBarrasPagamentoConta,
            string aviso);

        /// <summary>
        /// Adds mostrarTextoInstrucaoDentroTextBox, which every longer overload keeps in the
        /// twelfth position.
        /// </summary>
        RetornoComunicacaoUsuario SolicitarEntradaDadoAlfanumerico(
            String titulo,
            String instrucao,
            int? numeroMinimoDigitos,
            int? numeroMaximoDigitos,
            bool apresentarJanela,
            bool permitirVoltarPasso,
            String conteudoSugerido,
            int numeroMaximoLinhas,
            bool digitacaoSenha,
            bool isCodigoBarrasPagamentoConta,
            string aviso,
            bool mostrarTextoInstrucaoDentroTextBox);

        /// <summary>
        /// This overload and the next share their first twelve parameters and differ only in the
        /// type of the last one, bool or TipoLetra, so the argument's type picks which one is
        /// called.
        /// </summary>
        RetornoComunicacaoUsuario SolicitarEntradaDadoAlfanumerico(
            String titulo,
            String instrucao,
            int? numeroMinimoDigitos,
            int? numeroMaximoDigitos,
            bool apresentarJanela,
            bool permitirVoltarPasso,
            String conteudoSugerido,
            int numeroMaximoLinhas,
            bool digitacaoSenha,
            bool isCodigoBarrasPagamentoConta,
            string aviso,
            bool mostrarTextoInstrucaoDentroTextBox,
            bool permitirApenasLetrasMinusculas);

        RetornoComunicacaoUsuario SolicitarEntradaDadoAlfanumerico(
            String titulo,
            String instrucao,
            int? numeroMinimoDigitos,
            int? numeroMaximoDigitos,
            bool apresentarJanela,
            bool permitirVoltarPasso,
            String conteudoSugerido,
            int numeroMaximoLinhas,
            bool digitacaoSenha,
            bool isCodigoBarrasPagamentoConta,
            string aviso,
            bool mostrarTextoInstrucaoDentroTextBox,
            TipoLetra tipoLetra);

        /// <summary>
        /// The only overload that takes both letter-case options together, as its final two
        /// parameters.
        /// </summary>
        RetornoComunicacaoUsuario SolicitarEntradaDadoAlfanumerico(
            String titulo,
            String instrucao,
            int? numeroMinimoDigitos,
            int? numeroMaximoDigitos,
            bool apresentarJanela,
            bool permitirVoltarPasso,
            String conteudoSugerido,
            int numeroMaximoLinhas,
            bool digitacaoSenha,
            bool isCodigoBarrasPagamentoConta,
            string aviso,
            bool mostrarTextoInstrucaoDentroTextBox,
            bool permitirApenasLetrasMinusculas,
            TipoLetra tipoLetra);

        /// <summary>
        /// limiteDigitos is a required int, unlike the nullable digit bounds of the general
        /// prompts.
        /// </summary>
        RetornoComunicacaoUsuario SolicitarDigitacaoSenha(string titulo, string instrucao, bool senhaAlfaNumerica, int limiteDigitos);

        /// <summary>
        /// Adds permitirLeituraRFID, the only parameter in this contract that mentions an RFID
        /// read.
        /// </summary>
        RetornoComunicacaoUsuario SolicitarDigitacaoSenha(string titulo, string instrucao, bool senhaAlfaNumerica, int limiteDigitos, bool permitirLeituraRFID);

        RetornoComunicacaoUsuario SolicitarMedicaoFisicaTanques();

        /// <summary>
        /// The bool medicaoFisicaMensalPAFECF is the only difference from the parameterless
        /// overload above.
        /// </summary>
        RetornoComunicacaoUsuario SolicitarMedicaoFisicaTanques(bool medicaoFisicaMensalPAFECF);

        /// <summary>
        /// fechandoCaixa and tratarSaldoRemanescente are independent flags, so all four
        /// combinations can be requested. The EstoqueProdutoLocal records come in as a typed List.
        /// </summary>
        RetornoComunicacaoUsuario ApresentarTelaTransferenciasLocalEstoque(bool fechandoCaixa, bool tratarSaldoRemanescente, List<EstoqueProdutoLocal> estoquesReferentesCoberturaAtual);

        /// <summary>
        /// listaObjetos is the non-generic IList, so rows of any type fit, and nothing at compile
        /// time ties the row type to the colunas list.
        /// </summary>
        RetornoComunicacaoUsuario ApresentarGridSelecao(string titulo, List<ColunaGridSelecao> colunas, IList listaObjetos, string textoInstrucao);

        /// <summary>
        /// This overload, the BotoesMensagem one and the bool one share four parameters and differ
        /// by the type of the fifth. A literal null as the fifth argument can bind only here,
        /// because an enum and a bool cannot be null.
        /// </summary>
        RetornoComunicacaoUsuario ApresentarGridSelecao(string titulo, List<ColunaGridSelecao> colunas, IList listaObjetos, string textoInstrucao, string resourceRowStyle);

        /// <summary>
        /// indiceColunaPesquisa is a non-nullable int beside permitirPesquisa, so a value must be
        /// passed even when searching is off.
        /// </summary>
        RetornoComunicacaoUsuario ApresentarGridSelecao(string titulo, List<ColunaGridSelecao> colunas, IList listaObjetos, string textoInstrucao, bool permitirPesquisa, int indiceColunaPesquisa, string resourceRowStyle);

        RetornoComunicacaoUsuario ApresentarGridSelecao(string titulo, List<ColunaGridSelecao> colunas, IList listaObjetos, string textoInstrucao, BotoesMensagem botoes);

        /// <summary>
        /// Among the ApresentarGridSelecao overloads, only this one can ask for several rows
        /// through permitirMultiplaSelecao.
        /// </summary>
        RetornoComunicacaoUsuario ApresentarGridSelecao(string titulo, List<ColunaGridSelecao> colunas, IList listaObjetos, string textoInstrucao, bool permitirMultiplaSelecao);

        RetornoComunicacaoUsuario ApresentarGridSelecao(string titulo, List<ColunaGridSelecao> colunas, IList listaObjetos, string textoInstrucao, BotoesMensagem botoes, string resourceRowStyle);

        /// <summary>
        /// Uses the same columns and untyped IList rows as ApresentarGridSelecao. This base form
        /// takes no buttons, selection flag or extra-button delegate.
        /// </summary>
        RetornoComunicacaoUsuario ApresentarGridInformativo(string titulo, List<ColunaGridSelecao> colunas, IList listaObjetos, string textoInstrucao);

        /// <summary>
        /// botoes defaults to BotoesMensagem.ApenasOK. C# compiles an optional value into each
        /// calling assembly, so changing the default reaches callers only when they are rebuilt.
        /// </summary>
        RetornoComunicacaoUsuario ApresentarGridInformativo(
             string titulo,
             List<ColunaGridSelecao> colunas,
             IList listaObjetos,
             string textoInstrucao,
             bool permitirSelecao,
             DelegateMetodoBotao3TelaListagem metodoBotao3,
             BotoesMensagem botoes = BotoesMensagem.ApenasOK);

        RetornoComunicacaoUsuario ApresentarGridInformativo(string titulo, List<ColunaGridSelecao> colunas, IList listaObjetos, string textoInstrucao, BotoesMensagem botoes);

        /// <summary>
        /// Same inputs as the optional-parameter overload except permitirSelecao. Here botoes comes
        /// before metodoBotao3 and is required.
        /// </summary>
        RetornoComunicacaoUsuario ApresentarGridInformativo(
            string titulo, 
            List<ColunaGridSelecao> colunas, 
            IList listaObjetos, 
            string textoInstrucao, 
            BotoesMensagem botoes, DelegateMetodoBotao3TelaListagem metodoBotao3);

        /// <summary>
        /// Widest form: it adds textoBotao3 and teclaAtalhoBotao3, a WPF System.Windows.Input Key,
        /// and botoes is required.
        /// </summary>
        RetornoComunicacaoUsuario ApresentarGridInformativo(
            string titulo,
            List<ColunaGridSelecao> colunas,
            IList listaObjetos,
            string textoInstrucao,
            bool permitirSelecao,
            DelegateMetodoBotao3TelaListagem metodoBotao3,
            BotoesMensagem botoes,
            string textoBotao3,
            Key teclaAtalhoBotao3);

        /// <summary>
        /// The shortest search grid takes seven parameters. This one appends
        /// exibeInformacoesCliente, and the widest appends estiloLinha after that. opcoesPesquisa
        /// is a List of strings.
        /// </summary>
        RetornoComunicacaoUsuario ApresentarGridPesquisa(
            string titulo,
            List<ColunaGridSelecao> colunas,
            IList listaObjetos,
            string textoInstrucao,
            int indiceColunaPesquisa,
            bool multiplaSelecao,
            List<string> opcoesPesquisa,
            bool exibeInformacoesCliente);

        RetornoComunicacaoUsuario ApresentarGridPesquisa(
           string titulo,
           List<ColunaGridSelecao> colunas,
           IList listaObjetos,
           string textoInstrucao,
           int indiceColunaPesquisa,
           bool multiplaSelecao,
           List<string> opcoesPesquisa);


        RetornoComunicacaoUsuario ApresentarGridPesquisa(
            string titulo,
            List<ColunaGridSelecao> colunas,
            IList listaObjetos,
            string textoInstrucao,
            int indiceColunaPesquisa,
            bool multiplaSelecao,
            List<string> opcoesPesquisa,
            bool exibeInformacoesCliente,
            string estiloLinha);

        /// <summary>
        /// ValorTotalCheques is a double passed apart from ChequesEsperados, so the signature
        /// itself does not tie it to the cheques' sum.
        /// </summary>
        RetornoComunicacaoUsuario SolicitarDadosCheques(TiposPagamentoCheque TipoPagamentoCheque, List<Cheque> ChequesEsperados, double ValorTotalCheques, CondicaoPagamento condicaoPgtoCheque);

        RetornoComunicacaoUsuario SolicitarDadosCartaFrete(double valorTotal);

        /// <summary>
        /// quitacaoNotasAPrazo and quitacaoChequesTerceiros are separate bools, so both, either or
        /// neither can be set. documentosQuitacao is a non-generic IList like the grid rows.
        /// </summary>
        RetornoComunicacaoUsuario SolicitarItensQuitacao(string Titulo, List<ColunaGridSelecao> colunasGrid, IList documentosQuitacao, string TextoInstrucao, bool quitacaoNotasAPrazo, bool quitacaoChequesTerceiros, double valorTotalEsperado, string mensagemConfirmacaoCancelamento);

        /// <summary>
        /// Adds exibirCliente, clienteSelecionado and
        /// tratarCamposDataDepositoENomeFavorecidoCheque. The widest overload below appends only
        /// mostrarBotaoPesquisa.
        /// </summary>
        RetornoComunicacaoUsuario SolicitarItensQuitacao(
            string Titulo,
            List<ColunaGridSelecao> colunasGrid,
            IList documentosQuitacao,
            string TextoInstrucao,
            bool quitacaoNotasAPrazo,
            bool quitacaoChequesTerceiros,
            double valorTotalEsperado,
            string mensagemConfirmacaoCancelamento,
            bool exibirCliente,
            Cliente clienteSelecionado,
            bool tratarCamposDataDepositoENomeFavorecidoCheque);

        RetornoComunicacaoUsuario SolicitarItensQuitacao(
            String Titulo,
            List<ColunaGridSelecao> colunasGrid, IList documentosQuitacao, String TextoInstrucao, bool quitacaoNotasAPrazo, bool quitacaoChequesTerceiros, double valorTotalEsperado, String mensagemConfirmacaoCancelamento, bool exibirCliente, Cliente clienteSelecionado, bool tratarCamposDataDepositoENomeFavorecidoCheque, bool mostrarBotaoPesquisa);

        RetornoComunicacaoUsuario SolicitarDadosDescontoAcrescimo(Venda venda);

        RetornoComunicacaoUsuario SolicitarInformeTroco(TiposOperacaoGeradoraTroco tipoOperacaoGeradoraTroco, List<Pagamento> pagamentosOperacao, Double valorTroco);

        RetornoComunicacaoUsuario SolicitarConferenciaCaixa(Caixa caixa, List<TipoModalidadeCaixa> tiposModalidadesCaixa);

        /// <summary>
        /// titulo comes last here, unlike most members, which put it first.
        /// </summary>
        RetornoComunicacaoUsuario SolicitarEncerrantesTurno(
            List<EncerranteTurno> encerrantesTurno,
            MotivosSolicitacaoEncerrantes motivoSolicitacaoEncerrantes,
            string titulo);

        RetornoComunicacaoUsuario SolicitarIdentificacaoFuncionario(string nomeFuncaoFuncionario);

        RetornoComunicacaoUsuario SolicitarIdentificacaoFuncionario(string nomeFuncaoFuncionario, bool pedirSenha);

        RetornoComunicacaoUsuario SolicitarIdentificacaoFuncionario(string nomeFuncaoFuncionario, bool pedirSenha, List<int> idsParametrosDesejados);

        /// <summary>
        /// Each identification overload appends one parameter to the previous one: pedirSenha, then
        /// idsParametrosDesejados as a List of int, then instrucao.
        /// </summary>
        RetornoComunicacaoUsuario SolicitarIdentificacaoFuncionario(string nomeFuncaoFuncionario, bool pedirSenha, List<int> idsParametrosDesejados, String instrucao);

        RetornoComunicacaoUsuario SolicitarIdentificacaoCliente(string titulo, string instrucao);

        /// <summary>
        /// Each end of the range gets its own field name and digit limit, so the two ends can
        /// differ in length.
        /// </summary>
        RetornoComunicacaoUsuario SolicitarPeriodoNumerico(string titulo, string instrucao, string nomeCampoDadoInicial, string nomeCampoDadoFinal, int qtdMaxDigitoTextInicial, int qtdMaxDigitoTextFinal);

        RetornoComunicacaoUsuario SolicitarPeriodoData(string titulo, string instrucao);

        /// <summary>
        /// Every suggestion is nullable, so either end can be given without a suggested date or
        /// turno.
        /// </summary>
        RetornoComunicacaoUsuario SolicitarPeriodoDataTurno(
            string titulo,
            string instrucao,
            DateTime? dataInicialSugerida,
            int? turnoInicialSugerido,
            DateTime? dataFinalSugerida,
            int? turnoFinalSugerido);

        /// <summary>
        /// The signature requires chequesEmitidosPFWIN alongside pesquisarEmChequesPFWIN, so a list
        /// argument, even null, is passed whatever the flag is.
        /// </summary>
        RetornoComunicacaoUsuario SolicitarDadosChequeTroco(double valorTotal, bool pesquisarEmChequesPFWIN, List<DocumentoQuitacaoPostoFacil> chequesEmitidosPFWIN);

        RetornoComunicacaoUsuario ApresentarTelaManutencaoBico(Bico bico, double encerranteAberturaTurno, double encerranteFechamentoTurno);

        /// <summary>
        /// Adds the readings before and after an occurrence and two bools. The widest overload
        /// below adds usuarioAutorizador, a Usuario like the one SolicitarLiberacaoAtravesSenha
        /// returns.
        /// </summary>
        RetornoComunicacaoUsuario ApresentarTelaManutencaoBico(
            Bico bico,
            double encerranteAberturaTurno,
            double encerranteFechamentoTurno,
            double encerranteAnteriorOcorrencia,
            double encerrantePosteriorOcorrencia,
            bool bloquearEncerrantesInclusao,
            bool registroDescontinuidadeNecessarioDevidoDivergenciaDetectadaEncerrantes);

        RetornoComunicacaoUsuario ApresentarTelaManutencaoBico(
           Bico bico,
           double encerranteAberturaTurno,
           double encerranteFechamentoTurno,
           double encerranteAnteriorOcorrencia,
           double encerrantePosteriorOcorrencia,
           bool bloquearEncerrantesInclusao,
           bool registroDescontinuidadeNecessarioDevidoDivergenciaDetectadaEncerrantes,
           Usuario usuarioAutorizador);

        /// <summary>
        /// ValorHaveres and ValorNotas are decimal, while the other amounts in this contract are
        /// double. C# has no implicit conversion between the two types, so callers holding double
        /// values need an explicit cast.
        /// </summary>
        RetornoComunicacaoUsuario SolicitarInformacoesQuitacao(decimal ValorHaveres, decimal ValorNotas, bool permitirEdicaoValorAPagar);

        /// <summary>
        /// binCartao is an int, so any leading zero of the value is not kept. valorPago is a
        /// double.
        /// </summary>
        RetornoComunicacaoUsuario SolicitarIdentificacaoCartaoUtilizado(string mensagemCancelamento, bool apresentarMensagemConfirmacaoCancelamento, int binCartao, double valorPago, bool pagamentoCartaoPOS);

        RetornoComunicacaoUsuario ApresentarTelaTrocaCliente(Venda venda);

        /// <summary>
        /// agrupamentoItensVenda is a list of lists of ItemVendaResumido. The overload below also
        /// takes the EncerranteTurno list.
        /// </summary>
        RetornoComunicacaoUsuario ApresentarTelaAcompanhamentoEmissaoCuponsSaldoRemanescente(
            List<GrupoItensSaldoRemanescente> grupoItensSaldoRemanescentePorCaixa,
            Caixa caixa,
            ModosOperacaoTelaEmissaoCuponsSaldoRemanescente modoOperacaoTela,
            List<List<ItemVendaResumido>> agrupamentoItensVenda);

        RetornoComunicacaoUsuario ApresentarTelaAcompanhamentoEmissaoCuponsSaldoRemanescente(
            List<GrupoItensSaldoRemanescente> grupoItensSaldoRemanescentePorCaixa,
            Caixa caixa,
            ModosOperacaoTelaEmissaoCuponsSaldoRemanescente modoOperacaoTela,
            List<List<ItemVendaResumido>> agrupamentoItensVenda,
            List<EncerranteTurno> encerrantesTurno);

        /// <summary>
        /// minutosEsperaNecessarios is a double, so parts of a minute can be expressed: 0.5 is 30
        /// seconds and 1.25 is 75 seconds.
        /// </summary>
        RetornoComunicacaoUsuario ApresentarMensagemTimer(String titulo, string texto, double minutosEsperaNecessarios, bool aguardarTerminoContagemRegressiva, BotoesMensagem botoesMensagem, TiposMensagem tipoMensagem);

        /// <summary>
        /// Same timing and message type as ApresentarMensagemTimer, but with no BotoesMensagem and
        /// no wait flag.
        /// </summary>
        RetornoComunicacaoUsuario ApresentarMensagemTimerSemInteracao(String titulo, string texto, double minutosEsperaNecessarios, TiposMensagem tipoMensagem);

        /// <summary>
        /// Here the wait is an int number of minutes, unlike the double used by the timer messages,
        /// so a fraction of a minute cannot be passed.
        /// </summary>
        RetornoComunicacaoUsuario ApresentarMensagemBloqueioHorarioVerao(int minutosEsperaNecessarios);

        RetornoComunicacaoUsuario ApresentarTelaDigitacaoValoresFechamentoCaixa(Caixa caixa, Funcionario funcionario, double valorNotaPrazo, double valorCartaFrete);

        RetornoComunicacaoUsuario ApresentarTelaLancamentoNFEmitidaManualmente(bool prepararTelaParaVendaCombustivelSemAutomacao, bool reservarAbastecimentosParaVenda, Bico bicoRetornandoComunicacao, double encerranteMomentoPerdaComunicacao);

        /// <summary>
        /// Uses ColunaGridDigitacaoDados columns rather than ColunaGridSelecao. objetos is a
        /// non-generic IList, as in the other grids.
        /// </summary>
        RetornoComunicacaoUsuario ApresentarTelaGridDigitacaoDados(string titulo, string textoInstrucao, List<ColunaGridDigitacaoDados> colunasGrid, IList objetos);

        /// <summary>
        /// Counterpart by name of the metodoPrepararTelaCancelamentoTEF delegate given to
        /// DefinirMetodosMensagemTela.
        /// </summary>
        void PrepararTelaCancelamentoTEF();

        /// <summary>
        /// Returns the answer as a bool. Its name matches the
        /// metodoApresentarOpcaoCancelarEsperaRespostaPeriferico delegate.
        /// </summary>
        bool VerificarOpcaoCancelarEsperaRespostaPeriferico();

        void ExibirStatusProcessamento(String mensagem);

        /// <summary>
        /// Only this overload has permitirCancelamento. The member is void, so a cancellation
        /// cannot come back through this call.
        /// </summary>
        void ExibirStatusProcessamento(String mensagem, bool permitirCancelamento);

        /// <summary>
        /// The only member named for hiding what ExibirStatusProcessamento shows. It takes no
        /// arguments, so it does not tell the two Exibir overloads apart.
        /// </summary>
        void OcultarStatusProcessamento();

        /// <summary>
        /// Takes the row as object, matching the untyped IList rows the grids receive.
        /// </summary>
        void ForcarRetornoGrid(object objetoRetorno);

        /// <summary>
        /// Named as a pair with DesfazerEscurecerJanela, and both take the same
        /// forcarAtualizacaoTela flag.
        /// </summary>
        void EscurecerJanela(bool forcarAtualizacaoTela);

        void DesfazerEscurecerJanela(bool forcarAtualizacaoTela);

        /// <summary>
        /// parcelas and periodicidade are plain ints. The Voltar value of
        /// TiposRetornoComunicacaoUsuario is documented for this crediario flow.
        /// </summary>
        RetornoComunicacaoUsuario SolicitarDesdobramentoParcelasCrediario(double valorPgto, int parcelas, int periodicidade);

        RetornoComunicacaoUsuario SolicitarAlteracaoItensPreContaExterna(PreContaExterna preContaExterna);

        RetornoComunicacaoUsuario SolicitarIdentificacaoClienteConveniadoVeiculo(string titulo, bool tratarSelecaoClientePreferencial);

        /// <summary>
        /// Card brands and networks come in as IList of T, so both arrays and lists fit.
        /// </summary>
        RetornoComunicacaoUsuario SolicitarDadosCartaoPOS(IList<BandeiraCartao> listaBandeiraCartao, IList<RedeAdministradoraCartao> listaRede);

        /// <summary>
        /// Returns a single CampanhasItem from the sequence. The parameter is typed IEnumerable, so
        /// any sequence fits. CampanhasItem is written fully qualified because its namespace is not
        /// imported.
        /// </summary>
        Melnorel.RenlaZa.Data.APIs.CRMBonus.CampanhasItem ApresentarCampanhasCRMBonus(IEnumerable<Melnorel.RenlaZa.Data.APIs.CRMBonus.CampanhasItem> observableCollection, double totalCampanhaEspecialAtiva);

        /// <summary>
        /// numeroTelefone defaults to null and permiteAlterarTelefone to true, so a call passing
        /// only the Venda gets both values. The defaults are compiled into the callers.
        /// </summary>
        bool ApresentarValidacaoPinCRMBonus(Venda venda, string numeroTelefone = null, bool permiteAlterarTelefone = true);
    }
}
