namespace Melnorel.RenlaZa.TEFDedicado
{
    /// <summary>
    /// This is the contract between the payment flow and the screens. Input methods share one
    /// convention: 0 means a value was taken and the ref argument now holds it, and -1 means the
    /// prompt ended without one. GerenciadorTelas returns before assigning, so on -1 the ref
    /// argument keeps what the caller passed in. Two polarities need care. For SolicitaConfirmacao,
    /// 0 means yes, so reading it as a boolean inverts the answer. For OperacaoCancelada, nonzero
    /// means stop.
    /// </summary>
    interface IGerenciadorTelas
    {
        // Summary:
        //      Função que Exibe uma mensagem no display do terminal (Exibe a mensagem no Comunicação Usuario).
        void DisplayTerminal(string sMensagem);

        //
        // Summary:
        //     Função que Exibe uma mensagem de erro no display do terminal (Exibe a mensagem no Comunicação Usuario).
        //
        // Parameters:
        //   sMensagem: Mensagem a ser exibida.
        //
        void DisplayErro(string sMensagem);
        //
        // Summary:
        //     Função que Exibe uma mensagem temporária (não necessita de espera do usuário) (Exibe a mensagem no Comunicação Usuario).
        //
        // Parameters:
        //   sMensagem: Mensagem a ser exibida.
        //
        void Mensagem(string sMensagem);
        //
        // Summary:
        //     Função que Gera um som de Beep.
        //
        void Beep();
        //
        // Summary:
        //     Função que Exibe uma mensagem e espera que usuário confirme SIM ou NÃO. (Esta espera deve ser 
        //     cancelável chamando a função de OperaçãoCancelada(), se ocorrer o cancelamento deste procedimento,
        //     o retorno deve ser -1 caso o usuário não tenha sido informado)
        //
        // Parameters:
        //   sMensagem: Mensagem a ser exibida.
        //
        // Returns:
        //      Retorno: 0     If the answer is Yes
        //               1     If the answer is No
        //              -1     Operation cancelled
        int SolicitaConfirmacao(string sMensagem);
        //
        // Summary:
        //     Função que entra um número de um cartão.
        //
        // Parameters:
        //   sLabel: Label do campo digitado.
        //
        //   sNumeroCartao: Parâmetro de entrada e saída que recupera o número do cartão.
        //
        // Returns:
        //      @Retorno:   0      If OK
        //                  -1     If operation cancelled
        int EntraCartao(string sLabel, ref string sNumeroCartao);
        //
        // Summary:
        //     Função que entra a data de validade.
        //
        // Parameters:
        //   sLabel: Label do campo digitado.
        //
        //   sDataValidade: Parâmetro de entrada e saída que recupera a data de validade digitada.
        //
        // Returns:
        //      @Retorno:    0      If OK
        //                   -1     If operation cancelled
        int EntraDataValidade(string sLabel, ref string sDataValidade);
        //
        // Summary:
        //     Função que entra a data.
        //
        // Parameters:
        //   sLabel: Label do campo digitado.
        //
        //   sDataValidade: Parâmetro de entrada e saída que recupera a data digitada.
        //
        // Returns:
        //      @Retorno:    0      If OK
        //                   -1     If operation cancelled
        int EntraData(string sLabel, ref string sDataValidade);
        //
        // Summary:
        //     Função que entra o código de segurança.
        //
        // Parameters:
        //   sLabel: Label do campo digitado.
        //
        //   sEntraCodigoSeguranca: Parâmetro de entrada e saída que recupera o código de segurança digitado.
        //
        //   iTamanhoMax: Tamanho máximo que pode ser preenchido no código de segurança.
        //
        // Returns:
        //      @Retorno:   0      If OK
        //                  -1     If operation cancelled
        int EntraCodigoSeguranca(string sLabel, ref string sEntraCodigoSeguranca, int iTamanhoMax);
        //
        // Summary:
        //     Função que seleciona uma opção da lista de opções.
        //
        // Parameters:
        //   sLabel: Label do campo.
        //
        //   sOpcoes: Opções que serão exibidas.
        //
        //   iOpcaoSelecionada: Parâmetro de saída que retorna a opção selecionada.
        //
        // Returns:
        //      @Retorno:   0      If OK
        //                  -1     If operation cancelled
        int SelecionaOpcao(string sLabel, string sOpcoes, ref int iOpcaoSelecionada);
        //
        // Summary:
        //     Função que entra com o valor monetário requisitado.
        //
        // Parameters:
        //   sLabel: Label do campo.
        //
        //   dValor: Parâmetro de saída que recupera o valor digitado.
        //
        //   dValorMinimo: Valor mínimo a ser digitado.
        //
        //   dValorMaximo: Valor máximo a ser digitado.
        //
        // Returns:
        //      @Retorno:    0      If OK
        //                   -1     If operation cancelled
        int EntraValor(string sLabel, ref decimal dValor, decimal dValorMinimo, decimal dValorMaximo);
        //
        // Summary:
        //     Função que entra com o valor monetário requisitado.
        //
        // Parameters:
        //   sLabel: Label do campo.
        //
        //   dValor: Parâmetro de saída que recupera o valor digitado.
        //
        //   dValorMinimo: Valor mínimo a ser digitado.
        //
        //   dValorMaximo: Valor máximo a ser digitado.
        //
        //   iCasasDecimaisEntraValor: Número de casas decimais.
        //
        // Returns:
        //      @Retorno:    0      If OK
        //                   -1     If operation cancelled
        int EntraValorEspecial(string sLabel, ref decimal dValor, decimal dValorMinimo, decimal dValorMaximo, int iCasasDecimaisEntraValor);
        //
        // Summary:
        //     Função que entra com o dado numérico requisitado.
        //
        // Parameters:
        //   sLabel: Label campo.
        //
        //   sNumero: Parâmetro de saída que manipula o número digitado.
        //
        //   iNumeroMinimo: Valor mínimo que o dado pode ter.
        //
        //   iNumeroMaximo: Valor máximo que o dado pode ter.
        //
        //   iMinDigitos: Quantidade mínima de dígitos que o dado deve ter.
        //
        //   iMaxDigitos: Quantidade máxima de dígitos que o dado deve ter.
        //
        //   iDigitosExatos: Quantidade exata de dígitos que o dado deve ter.
        //
        // Returns:
        //      @Retorno:   0      If OK
        //                  -1     If operation cancelled
        int EntraNumero(string sLabel, ref string sNumero, long iNumeroMinimo, long iNumeroMaximo, int iMinDigitos, int iMaxDigitos, int iDigitosExatos);
        //
        // Summary:
        //     Função que verifica se a operação foi cancelada pelo usuário.
        //
        // Returns:
        //      Retorno:    0      Continuar!
        //                  !0     Interromper operação e retornar imediatamente!
        int OperacaoCancelada();
        //
        // Summary:
        //     Função que Seta se a operação foi cancelada pelo usuário.
        //
        // Parameters:
        //   bCancelada: Operação cancelada?
        //
        // Returns:
        //      Retorno:    0      Se não tiver nenhum erro.
        //                  !0     Se a operação gerar algum erro.
        int SetaOperacaoCancelada(bool bCancelada);
        //
        // Summary:
        //     Função que processa as mensagens exibidas no video.
        //
        void ProcessaMensagens();
        //
        // Summary:
        //     Função que entra com o dado alfanumérico requisitado.
        //
        // Parameters:
        //   sLabel: Label campo.
        //
        //   sString: Parâmetro de saída que recupera o dado alfanumérico.
        //
        //   sTamanhoMaximo: Tamanho máximo da string.
        //
        // Returns:
        //      @Retorno:     0      If OK
        //                    -1     Operation cancelled or internal error
        int EntraString(string sLabel, ref string sString, string sTamanhoMaximo);
        //
        // Summary:
        //     Função efetua consulta de cliente na base AVS - utilizada no Brasil para consulta de Cartões Emitidos
        //     no Brasil, esta função é chamada quando a função ColetaDadoCheckout retorna endereço não preenchido
        //     (Esta função utiliza a CpfOperacao preenchida em ColetaDadoCheckout)
        //
        // Parameters:
        //   sEndereco: A rua do endereço do cliente.
        //
        //   sNumero: O número da residência do cliente.
        //
        //   sApto: O complemento do endereço do cliente.
        //
        //   sBloco: O dentro do endereço do cliente.
        //
        //   sBairro: O bairro do cliente.
        //
        //   sCEP: O código de Endereçamento do cliente.
        //
        // Returns:
        // Retorno = 0 - Não foi possível utilizar o recurso de Checkout
        //         = 1 - Os dados foram validados com sucesso.
        int ConsultaAVS(ref string sEndereco, ref string sNumero, ref string sApto, ref string sBloco, ref string sCEP, ref string sBairro, ref string sCPF);
        //
        // Summary:
        //     Função para exibir uma 3 mensagem de terminal assim que o usuário desejar
        //
        // Parameters:
        //   sMensagemAdicional: Mensagem a ser exibida
        int MensagemAdicional(string sMensagemAdicional);
        //
        // Summary:
        //     Função que envia o cupom do último histórico para o buffer de cupom da Comunicação Usuario.
        //
        // Parameters:
        //   sParte1: Primeira parte do cupom.
        //
        //   iTamParte1: Tamanho da primeira parte do cupom.
        //
        //   sParte2: Segunda parte do cupom.
        //
        //   iTamParte2: Tamanho da segunda parte do cupom.
        //
        // Returns:
        //      @Retorno:    0      If OK
        //                   -1     If operation cancelled
        int DadosHistorico(string sParte1, int iTamParte1, string sParte2, int iTamParte2);
        //
        // Summary:
        //     Exibe a Imagem desejada no terminal POS
        //
        // Parameters:
        //   iIndiceImagem: Índice que indica qual imagem deve ser exibida no terminal POS.
        int ImagemAdicional(int iIndiceImagem);
        //
        // Summary:
        //     Função que que entra com dado digitado do código de barras (Utilizado apenas na AC CLARO)
        //
        // Parameters:
        //   sLabel: Label campo.
        //
        //   sCampo: Parâmetro que recupera o dado digitado.
        int EntraCodigoBarras(string sLabel, ref string sCampo);
        //
        // Summary:
        //     Função que que entra com dado lido da leitura do código de barras (Utilizado apenas na AC CLARO)
        //
        // Parameters:
        //   sLabel: Label campo.
        //
        //   sCampo: Parâmetro que recupera o dado digitado.
        int EntraCodigoBarrasLido(string sLabel, ref string sCampo);
        //
        // Summary:
        //     Função que Exibe uma mensagem de alerta, esta mensagem deve permanecer sendo exibida até que a próxima
        //     mensagem seja montrada com a função DisplayTerminal, Mensagem , MensagemAlerta, SolicitaConfirmacao ou 
        //     EntraDado (Exibe a mensagem no Comunicação Usuario).
        //
        // Parameters:
        //   sMensagemAlerta: Mensagem a ser exibida.
        void MensagemAlerta(string sMensagemAlerta);
        //
        // Summary:
        //     Função para visualizar o comprovante
        //
        // Parameters:
        //   sComprovante: Comprovante a ser exibido
        void PreviewComprovante(string sComprovante);
        //
        // Summary:
        //     Modos de financiamento apresentados como parte do Pacote pré e pós negociação. Porém, tal funçao
        //     não foi implementada e propriamente não existe na documentação original (nem DITEF e nem 2VIAS).
        int SelecionaPlanos(int iCodigoRede, int iCodigoTransacao, int iTipoFinanciamento, int iMaximoParcelas, decimal dValorMinimoParcela,
            int iMaxDiasPreDatado, ref int iNumeroParcelas, ref decimal dValorTransacao, ref decimal dValorParcela,
            ref decimal dValorEntrada, ref string sData);
        //
        // Summary:
        //     'SelecionaPlanosEx' functionality.
        //
        // Parameters:
        //   sSolicitacao  = opções adicionais para a execução da operação (string).
        //
        //   sRetorno      = resposta da execução da função (TAmanhoMaximo=255).
        //
        // Return value	:=0		- Configuração correta
        //					:|0		- Retorno inválido da CliSiTef
        //
        // Example of options	:(ParmsClient=1=$;2=13)			- Sending 2 parameters 
        //						:(ParmsClient=1=$)				- Sending 1 parameter
        int SelecionaPlanosEx(string sSolicitacao, ref string sRetorno);
    }

    /// <summary>
    /// These are the kinds of transaction record. The numbers are explicit so that reordering
    /// members cannot change them. Indefinido = 0 is also the default value of an unset field of
    /// this type.
    /// </summary>
    enum TipoRegistroTransacaoDTEF
    {
        Indefinido = 0,
        Credito = 1,
        Debito = 2,
        Frota = 3,
        Voucher = 4
    }
}
