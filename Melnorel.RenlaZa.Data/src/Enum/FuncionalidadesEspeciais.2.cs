/*
 * Lists special behaviours tied to fiscal, pump and document events, from management reports on
 * nozzle communication to NF registration screens and NFC-e content rules. Values run contiguously
 * from 0x00 to 0x19, that is 0 to 25, one per member. They are plain numbers, not bit flags,
 * because the first member is 0 and 0x03 equals 0x01 | 0x02. Each value is written explicitly, so
 * reordering the lines changes nothing, but changing a number changes which behaviour a stored
 * value denotes. A new member would take 0x1A to keep the sequence unbroken.
 */
using System;

namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Indica funcionalidades executada na SIL em um determinado evento, que conforme a configuração da UF, 
    /// pode precisar ser emitido o Relatório Gerencial indicando esta funcionalidade especial
    /// </summary>
    public enum FuncionalidadesEspeciais
    {
        /// <summary>
        /// Imprimir relatório gerencial informando a realização de uma aferição de bico - data type: NUMERIC(18,0)
        /// </summary>
        ImprimirRelatorioGerencialAfericao = 0x00,
        /// <summary>
        /// Imprimir relatório gerencial informando a alteração de encerrante - data type: NUMERIC(18,0)
        /// </summary>
        ImprimirRelatorioDescontinuidadeEncerrante = 0x01,
        /// <summary>
        /// Imprimir relatório gerencial informando a perda de comunicação - data type: NUMERIC(18,0)
        /// </summary>
        ImprimirRelatorioPerdaComunicacaoBico = 0x02,
        /// <summary>
        /// Imprimir relatório Gerencial informando o retorno da comunicação – data type: NUMERIC(18,0)
        /// </summary>
        ImprimirRelatorioRetornoComunicacaoBico = 0x03,
        /// <summary>
        /// Imprimir relatório Gerencial informando que existem bicos sem comunicação antes da realização de uma redução Z.
        /// </summary>
        ImprimirRelatorioBicosSemComunicacaoJuntoReducaoZ = 0x04,
        /// <summary>
        /// Bloqueia o Bico durante a perda de comunicação, caso seja detectada alguma descontinuidade de encerrante.
        /// </summary>
        BloquearBicoDescontinuidadeEncerrante = 0x05,

        /// <summary>
        /// Imprimir informações detalhadas para o funcionamento do Relatório de Controle de Encerrantes 
        /// </summary>
        ImprimirInformacoesDetalhadasRelatorioControleEncerrantes = 0x06,

        /// <summary>
        /// Exibe mensagem informando o usuário sobre o precisa autorizar novamente a replicação em cada PDV
        /// </summary>
        ExigirAutorizacaoParaReplicarDadosCombustiveis = 0x07,

        /// <summary>
        /// Registra as NFs manuais em tela especifica diferente daquela disponível na caixa de vendas. 
        /// </summary>
        RegistrarNFsEmitidasManualmenteEmTelaDiferente = 0x08,

        /// <summary>
        /// Registra as NFs manuais em tela especifica na mesma tela do cupom fiscal. 
        /// </summary>
        RegistrarNFsEmitidasManualmenteNaMesmaTelaCupomFiscal = 0x09,

        /// <summary>
        /// Imprimir mensagem complementar fixa conforme determinação da Nota Legal. Conforme o convênio SP161/2011, esta
        /// mensagem fixa será composta por dados cadastrais estabelecidos pelos novos leiautes NFC-e e SAT-CF-e. A partir de 
        /// maio de 2016, o código exigido é o 01048.
        /// </summary>
        ImprimirMensagemComplementarNotaLegal = 0x0A, //01 - Registro do Consumidor + 48 itens
 
        /// <summary>
        /// 0x0B is 11, directly after ImprimirMensagemComplementarNotaLegal at 0x0A.
        /// </summary>
        GerarArquivoDFAtoCotepe3505 = 0x0B,
   
        /// <summary>
        /// 0x0C is 12. No other member shares it.
        /// </summary>
        ValidarMD5ListaArquivosAutenticados = 0x0C,

        /// <summary>
        /// Incluir no arquivo XML da dados adicionais de abastecimentos. 
        /// </summary>
        IncluirDadosAbastecimentosNosDadosAdicionais_NFCe_e_NFe = 0x0D,

        /// <summary>
        /// Não impedir calculo de abastecimento - Em vez de abortar o relatório de sistema, o calculo continua e o relatorio
        /// é emitido porém os valores dos encerrantes não finalizados ficam em branco e as vendas incompletas não são computadas.
        /// O calculo do abastecimento tem o objetivo primordial de preencher o valor do preco médio do combustível na nf-e
        /// </summary>        
        PermitirCalculoEncerrantesAbastecimentosSemAutomacaoBombas = 0x0E,

        /// <summary>
        /// Omitir registros P2 e E2 em arquivos gerados a partir da 2a redução
        /// </summary>   
        OmitirRegistrosP2E2EmArquivosGeradosJuntoSegundaRZEmDiante = 0x0F,

        /// <summary>
        /// Listar vendas de combustível canceladas nos registros da Leitura da memória sequencial - Arquivo 4329
        /// </summary>
        MostrarStatusAbastecimentoVendaCanceladaNoArquivoRegistrosPAFECF = 0x10,

        /// <summary>
        /// Imprimir referencia abastecimento venda cancelada no cupom fiscal PAF-ECF (totalizador para o posto e valores ímpares
        ///  para o cliente, metade do valor a pagar, por exemplo para um cupom de 20 reais, imprimir 10 reais para o cliente 
        /// porém totalizar tal qual o cupom).
        /// </summary>
        ImprimirReferenciaAbastecimentoVendaCanceladaCupomFiscalPAFECF = 0x11,

        /// <summary>
        /// Sefaz autorizando NFCe de abastecimento sem os campos do grupo encerrantes inicial e final
        /// </summary>
        SefazAutorizandoNFCeAbastecimentoSemEncerrantesInicialEFinal = 0x12,

        /// <summary>
        /// 0x13 is 19. From here to 0x19, each member is one higher than the last.
        /// </summary>
        GerarArquivosMensaisMFeMFDJuntoPrimeiraRZMes = 0x13,

        /// <summary>
        /// 0x14 is 20.
        /// </summary>
        ImprimirOrdemProducaoEOrdemEntregaEmImpressoraNaoFiscal = 0x14,

        /// <summary>
        /// 0x15 is 21. The ten in the name is part of the identifier only; nothing in this enum
        /// holds that count.
        /// </summary>
        BloquearSistemaQuandoExistiremDezXMLsReducaoZComEnvioPendente = 0x15,

        /// <summary>
        /// 0x16 is 22.
        /// </summary>
        MostrarMensagemMenuFiscalInacessivelNestaTela = 0x16,

        /// <summary>
        /// 0x17 is 23.
        /// </summary>
        CriarAbastecimentosFaltantesNaSequenciaDoEncerrante = 0x17,

        /// <summary>
        /// 0x18 is 24.
        /// </summary>
        ImpedirEmissaoNFCeInterestadual_CFOP5667 = 0x18,

        /// <summary>
        /// 0x19 is 25, the highest value.
        /// SefazAutorizandoNFCeAbastecimentoSemEncerrantesInicialEFinal at 0x12 is a separate
        /// member with its own value, so a comparison against one never matches the other.
        /// </summary>
        SefazAutorizandoNFCeAbastecimentoSemTagsGrupoEncerrante = 0x19

    }
}
