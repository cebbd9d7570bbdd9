using System;
using System.Runtime.InteropServices;


namespace Melnorel.RenlaZa.ImpressoraNaoFiscal.API
{

    /// <summary>
    /// These are P/Invoke declarations for mp2032.dll. Every call returns the driver's Int32 status
    /// code, and callers must interpret it. The DLL must be loadable from the process search path
    /// at the first call.
    /// </summary>
    class BEMATECH
    {

        /// <summary>
        /// Função utilizada para configurar a taxa de transmissão do protocolo serial da impressora.
        /// </summary>
        /// <param name="taxa">taxa final que o protocolo deve operar, os valores devem 300, 600, 1200, 2400, 4800, 9600, 19200, 38400, 57600 e 115200</param>
        [DllImport("mp2032.dll")]
        internal extern static Int32 ConfiguraTaxaSerial(Int32 taxa);


        /// <summary>
        /// Função utilizada para inicializar a comunicação com a impressora
        /// </summary>
        /// <param name="porta">
        /// Se for interface USB ou Serial comandar porta = 1 para COM1, 2 para COM2, etc. Ou nome da porta: "COM1", "LPT1", "USB".
        /// Se for TCP/IP  informar endereço IP, endereço IP e número da porta de comunicação, ou endereço IP separado por dois-pontos “:” e número da porta de comunicação, ou IP:Porta.
        /// OBS.: Nas interfaces Ethernet, Wi-Fi, Bluetooth e USB a porta utilizada é a 9100.
        /// Exemplos: “10.90.69.160”, ou “10.90.69.160:9200” , ou “10.90.69.160 9200”, ou “Loja2-9100”, ou “USB”.
        /// </param>
        [DllImport("mp2032.dll")]
        internal extern static Int32 IniciaPorta(String porta);


        /// <summary>
        /// Função que fecha a porta de comunicação utilizada na inicialização da impressora.
        /// </summary>
        [DllImport("mp2032.dll")]
        internal extern static Int32 FechaPorta();


        /// <summary>
        /// Função utilizada para imprimir o texto com a formatação passada como parâmetro.
        /// </summary>
        /// <param name="texto">Texto a ser impresso</param>
        /// <param name="tipoLetra">Tipo da letra do texto impresso. 0-Normal. 1-Condensado.</param>
        /// <param name="italico">Define se a impressão será em itálico. 0-Não-Impresso. 1-Sim-Impresso.</param>
        /// <param name="sublinhado">Define se o texto será impresso com sublinhado. 0-Não-Impresso. 1-Sim-Impresso.</param>
        /// <param name="expandido">Define se o texto será impresso em modo expandido. 0-Não-Impresso. 1-Sim-Impresso</param>
        /// <param name="enfatizado">Define se o texto será impresso em modo enfatizado (negrito). 0-Não-Impresso. 1-Sim-Impresso.</param>
        [DllImport("mp2032.dll")]
        internal extern static Int32 FormataTX(String texto, Int32 tipoLetra, Int32 italico, Int32 sublinhado, Int32 expandido, Int32 enfatizado);


        /// <summary>
        /// Função utilizada para mandar impressão de texto.
        /// </summary>
        /// <param name="texto">Texto a ser impresso.</param>
        [DllImport("mp2032.dll")]
        internal extern static Int32 BematechTX(String texto);


        /// <summary>
        /// Função utilizada para enviar comandos específicos da linguagem de programação da BEMA
        /// </summary>
        /// <param name="comando">Parâmetro do comando a ser enviado</param>
        /// <param name="tamanho">Tamanho do texto enviado</param>
        [DllImport("mp2032.dll")]
        internal extern static Int32 ComandoTX(String comando, Int32 tamanho);


        /// <summary>
        /// Função utilizada para configurar o modelo da impressora
        /// </summary>
        /// <param name="modelo">
        /// 'TP04' (Código: 1) para MP-4200 TH, 
        /// 'TP0215' (Código: 2) para MP-2100 TH, 
        /// 'TP0300' (Código: 3) para MP-20, 
        /// 'TP28' (Código: 4) para P-160, 
        /// 'TP07' (Código: 5) para MP-55, 
        /// 'TP100' (Código:6) para MP-100TH, 
        /// 'TP100T2' (Código:7) para MP-100TH com Guilhotina, 
        /// 'TP0160' (Código:8) para MP-20MI ou MP-4000 TH,
        /// 'TP1000' (Código:9) MP-1000 TH,
        /// 'TP30' (Código: 10) para MSTR-500,
        /// 'TP21' (Código: 11) para MP-150
        /// 'TP085' (Código: 12) para MP-20 CI</param>
        [DllImport("mp2032.dll")]
        internal extern static Int32 ConfiguraModeloImpressora(Int32 modelo);


        /// <summary>
        /// This sets the paper width in the unit the driver expects. The value is passed to the
        /// driver without being checked.
        /// </summary>
        [DllImport("mp2032.dll")]
        internal extern static Int32 AjustaLarguraPapel(Int32 largura);


        /// <summary>
        /// Função utilizada aciona a guilhotina da impressora
        /// </summary>
        /// <param name="tipoCorte">0-Parcial. 1-Total.</param>
        [DllImport("mp2032.dll")]
        internal extern static Int32 AcionaGuilhotina(Int32 tipoCorte);


        /// <summary>
        /// Função utilizada para imprimir código de barras bidimensional QRCODE, que pode conter os mais diversos caracteres
        /// </summary>
        /// <param name="nivelCorrecaoErros">letra indicando o nível de correção de erros. “M” médio. “Q” quartil. “L” baixo. “H” alto.</param>
        /// <param name="tamanhoModulo">tamanho do módulo do código. Parâmetros de 1 a 16 (16 gera o maior código possível). Recomenda-se 6.</param>
        /// <param name="tipo">tipo reservado, não utilizar. Deixar como 0.</param>
        /// <param name="versao">versão do código. Parâmetros de 1 a 40. Informa-se 0 (Zero) que a impressora calcula a versão mais adequada para o texto.</param>
        /// <param name="formato">formato do código.
        /// 0 - O código de barras será escrito em formato padrão QR-CODE, para ser lido por leitores de código de barras QR-Code.
        /// 1 - O código de barras será escrito em formato estedido, podendo ser lido com aplicativos customizados para Smartphones.</param>
        /// <param name="dados">Código que será impresso são caracteres alfanuméricos e são Case Sensitive.</param>
        [DllImport("mp2032.dll")]
        internal extern static Int32 ImprimeCodigoQRCODE(Int32 nivelCorrecaoErros, Int32 tamanhoModulo, Int32 tipo, Int32 versao, Int32 formato, String dados);


        /// <summary>
        /// Função utilizada para imprimir código de barras do tipo CODE128.
        /// </summary>
        /// <param name="codigo">Código que será impresso está definido na tabela CODE128.</param>
        [DllImport("mp2032.dll")]
        internal extern static Int32 ImprimeCodigoBarrasCODE128(String codigo);


        /// <summary>
        /// Função utilizada para ler o status de funcionamento da impressora.
        /// </summary>
        [DllImport("mp2032.dll")]
        internal extern static Int32 Le_Status();


        /// <summary>
        /// This reads the drawer state as a raw driver code, with no mapping done here.
        /// </summary>
        [DllImport("mp2032.dll")]
        internal extern static Int32 Le_Status_Gaveta();


        /// <summary>
        /// Função utilizada para configurar os parâmetros dos códigos de barras.
        /// </summary>
        /// <param name="altura">Altura do código de barras. Parâmetros de 1 a 255 (Recomenda-se 50).</param>
        /// <param name="largura">Largura do código de barras Parâmetros de 1 a 5 (Recomenda-se 2).</param>
        /// <param name="posicaoCaracteres">Posição dos caracteres. Impressão: 0 - Sem impressão dos números de barras. 1 - Acima do código de barras. 2- Abaixo do código de barras. 3- Acima e Abaixo do código de barras.</param>
        /// <param name="fonte">Tipo do caractere. 0-Fonte A. 1-Fonte B.</param>
        /// <param name="margem">Margem do código de barras. Parâmetros de 0 a 255.</param>
        [DllImport("mp2032.dll")]
        internal extern static Int32 ConfiguraCodigoBarras(Int32 altura, Int32 largura, Int32 posicaoCaracteres, Int32 fonte, Int32 margem);


        /// <summary>
        /// Função utilizada para setar a utilização da espera de impressão.
        /// </summary>
        /// <param name="opcao">0-Desabilita a espera de impressão. 1-Habilita a espera de impressão.</param>
        [DllImport("mp2032.dll")]
        internal extern static Int32 HabilitaEsperaImpressao(Int32 opcao);


        /// <summary>
        /// Função utilizada para setar se após o envio da impressão para retornar o valor de sucesso/erro esperará a impressora finalizar a impressão ou não.
        /// </summary>
        /// <param name="opcao">-1. Define que impressora deverá esperar sempre.
        /// -2. Habilita à impressora a esperar (Somente para mensagens longas).
        /// -3. Desabilita à impressora a esperar (Padrão é desabilitado se o parâmetro da porta for TCP/IP).</param>
        [DllImport("mp2032.dll")]
        internal extern static Int32 EsperaImpressao(Int32 opcao);


        /// <summary>
        /// This takes a bitmap file path for the printer's non-volatile logo memory. The path is
        /// passed as a string without any check that the file exists.
        /// </summary>
        [DllImport("mp2032.dll")]
        internal extern static Int32 Define1NVBitmap(String filename);


        /// <summary>
        /// This prints a bitmap stored earlier in non-volatile memory. The index selects the stored
        /// image and the mode is passed through to the driver as given.
        /// </summary>
        [DllImport("mp2032.dll")]
        internal extern static Int32 PrintNVBitmap(Int32 indice, Int32 modo);

    }

}
