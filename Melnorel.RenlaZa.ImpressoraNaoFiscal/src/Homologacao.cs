/*
 * Stands in for a real non-fiscal printer. Every command only writes debug log entries and returns
 * fixed success results, so the receipt flow can run without hardware. ImprimirTexto is the only
 * method with real logic: it normalizes the text, splits it into lines and recognizes QR code,
 * barcode, line-skip and access-key markers. When a token is a cut marker it calls
 * AcionarGuilhotina. None of the methods depend on call order, so AbrirPorta need not come before
 * the others, and no call leaves state that changes a later result.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.IO;
using System.Linq;

namespace Melnorel.RenlaZa.ImpressoraNaoFiscal
{
    /// <summary>
    /// Classe responsável por simular as ações da impressora em homologação.
    /// </summary>
    public class Homologacao : IImpressoraNaoFiscal
    {
        /// <summary>
        /// Retorno para quem chamar essa classe.
        /// </summary>
        private RetornoImpressoraNaoFiscal retorno = new RetornoImpressoraNaoFiscal() { SucessoComando = true, Codigo = 1 };

        /// <summary>
        /// Retorno dos comandos das bibliotecas do fabricante.
        /// </summary>
        private int ret = 1;

        private bool copiouArquivos = true;

        /// <summary>
        /// Porta de comunicação com a impressora.
        /// </summary>
        private string porta = "USB";

        /// <summary>
        /// Velocidade da porta de comunicação com a impressora.
        /// </summary>
        private string velocidadePorta = "115200";

        /// <summary>
        /// Número de colunas para cada linha da impressora.
        /// </summary>
        private int numeroColunasImpressao = 48;

        /// <summary>
        /// Controla se o logotipo foi definido na impressora.
        /// </summary>
        private bool definiuLogotipo = true;

        /// <summary>
        /// Abrir comunicação com a impressora não fiscal.
        /// </summary>
        /// <param name="porta">Porta de comunicação com a impressora. Exemplos: "USB", "COM1", "192.168.1.119"</param>
        /// <param name="velocidadePorta">Velocidade da porta de comunicação. Exemplos: 115200, 9600, 57600</param>
        /// <param name="numeroColunasImpressao">Número de colunas para cada linha da impressora</param>
        /// <returns>Retorna objeto com resultado da operação na impressora</returns>
        public RetornoImpressoraNaoFiscal AbrirPorta(string porta, string velocidadePorta, int numeroColunasImpressao)
        {
            //Retorno
            return new RetornoImpressoraNaoFiscal() { SucessoComando = true, Codigo = 1 };
        }

        /// <summary>
        /// Acionar gaveta de dinheiro.
        /// </summary>
        public void AcionarGaveta()
        {
            // Only logs and drives no drawer, so VerificarEstadoGaveta still reports Indeterminado
            // afterwards.
            Util.GerarLog(TiposLog.NIVEL_DEBUG, "Comando Acionar Gaveta");
        }

        /// <summary>
        /// Acionar guilhotina de corte de papel.
        /// </summary>
        /// <param name="corteTotal">Se true, corta todo o papel. Caso contrário corta apenas parcialmente.</param>
        /// <returns>Retorna objeto com resultado da operação na impressora</returns>
        public RetornoImpressoraNaoFiscal AcionarGuilhotina(bool corteTotal)
        {
            // Logs the requested cut kind, for example "Corte Total: True". ImprimirTexto also
            // reaches here when a token matches a cut marker.
            Util.GerarLog(TiposLog.NIVEL_DEBUG, "Comando Acionar Guilhotina. Corte Total: " + corteTotal);

            // Codigo is not set here, unlike AbrirPorta, which sets it to 1.
            return new RetornoImpressoraNaoFiscal() { SucessoComando = true };
        }

        /// <summary>
        /// Definir imagem de logotipo a ser impresso em toda nota não fiscal.
        /// </summary>
        /// <param name="caminhoLogotipo">Caminho da imagem de logotipo</param>
        /// <returns>Retorna se conseguiu definir o logotipo na impressora não fiscal</returns>
        public bool DefinirLogotipo(string caminhoLogotipo)
        {
            Util.GerarLog(TiposLog.NIVEL_DEBUG, "Comando Definir Logotipo");

            // Success only means the file exists; the image is never read or sent. File.Exists
            // gives false, not an exception, for a null or malformed path.
            return File.Exists(caminhoLogotipo);
        }

        /// <summary>
        /// Fechar comunicação com a impressora não fiscal.
        /// </summary>
        /// <returns>Retorna objeto com resultado da operação na impressora</returns>
        public RetornoImpressoraNaoFiscal FecharPorta()
        {
            // Returns success even if AbrirPorta was never called, because no connection state is
            // tracked.
            Util.GerarLog(TiposLog.NIVEL_DEBUG, "Comando Fechar Porta");

            //Retorno
            return new RetornoImpressoraNaoFiscal() { SucessoComando = true };
        }

        /// <summary>
        /// Imprimir texto simples.
        /// </summary>
        /// <param name="texto">Texto a ser impresso</param>
        /// <returns>Retorna objeto com resultado da operação na impressora</returns>
        public RetornoImpressoraNaoFiscal ImprimirTexto(string texto)
        {
            // A null texto throws NullReferenceException at the first Replace, after both log
            // entries are written, since concatenating null into the message does not throw.
            Util.GerarLog(TiposLog.NIVEL_DEBUG, "Comando Imprimir Texto");
            // The raw text is logged before any tag is removed, so the log shows the input exactly
            // as the caller built it.
            Util.GerarLog(TiposLog.NIVEL_DEBUG, "Solicitada a impressão do texto: '" + texto + "'");

            //Variável que irá retornar os resultados das funções
            var retorno = new RetornoImpressoraNaoFiscal();
            // This local, not the field of the same name, decides Codigo and SucessoComando at the
            // end; 1 means success.
            int ret = 1;

            //Substitui as tags de HTML
            texto = texto.Replace(Util.TagQuebraLinha, "\n");

            //Quebrar o texto por linhas
            string[] linhas = texto.Replace("\r\n", "\n").Replace("\r", "\n").Replace("</b>", "").Replace("<b>", "").Replace("</c>", "").Replace("<c>", "").Split('\n');
            // After the split, bold and compressed markers are gone and each CR, LF or CRLF starts
            // a new entry. For a line-skip pair around "3", linha becomes three newline
            // characters. A value of 0 or below keeps the bare text, and neither result is logged.
            string linha;

            //Percorre as linhas
            foreach (string txt in linhas)
            {
                //Caso o texto seja uma marca de formatação para QRCode, apenas envia o texto para função de formatação
                if (txt.StartsWith(Util.TagAtivarFormatacaoQRCode) && txt.EndsWith(Util.TagDesativarFormatacaoQRCode))
                {
                    //Remove as tags
                    linha = txt.Replace(Util.TagAtivarFormatacaoQRCode, "").Replace(Util.TagDesativarFormatacaoQRCode, "");
                    // A QR code line must both start and end with its markers; only the content
                    // between them is logged and nothing is rendered.
                    Util.GerarLog(TiposLog.NIVEL_DEBUG, linha);
                }
                //Caso o texto seja uma marca de formatação para CodeBar128, apenas envia o texto para função de formatação
                else if (txt.StartsWith(Util.TagAtivarFormatacaoCodeBar128) && txt.EndsWith(Util.TagDesativarFormatacaoCodeBar128))
                {
                    //Remove as tags
                    linha = txt.Replace(Util.TagAtivarFormatacaoCodeBar128, "").Replace(Util.TagDesativarFormatacaoCodeBar128, "");
                    // Barcode lines follow the same rule: the content is logged without its
                    // markers.
                    Util.GerarLog(TiposLog.NIVEL_DEBUG, linha);
                }
                //Caso o texto seja uma marca de formatação para salto de linhas, apenas envia o texto para função de formatação
                else if (txt.StartsWith(Util.TagAtivarSaltoLinhas) && txt.EndsWith(Util.TagDesativarSaltoLinhas))
                {
                    //Remove as tags
                    linha = txt.Replace(Util.TagAtivarSaltoLinhas, "").Replace(Util.TagDesativarSaltoLinhas, "");

                    //Converte string em número inteiro
                    int numeroLinhasPular = Util.ToInt32(linha);

                    //Caso tenha linhas a serem puladas
                    if (numeroLinhasPular > 0)
                    {
                        //Salto o número máximo de linhas
                        linha = new string('\n', numeroLinhasPular);
                    }
                }

                //Caso não precise ser formatada
                else
                {
                    // Plain lines land here, and so do lines whose marker pair is not complete on
                    // the same line; both go through token handling.
                    linha = txt;

                    //Caso seja uma formatação de chave de acesso de CFe-SAT
                    if (linha.Contains(Util.TagAtivarFormatacaoChaveAcessoSAT))
                    {
                        //Troca apenas a ativação da formatação para transformar as linhas pertinentes até o desativador
                        linha = linha.Replace(Util.TagAtivarFormatacaoChaveAcessoSAT, Util.TagAtivarFormatacaoComprimido + Util.TagAtivarFormatacaoNegrito);
                        // The closing marker is rewritten only on a line that also holds the
                        // opening one. The two styles close in the reverse of their opening order.
                        linha = linha.Replace(Util.TagDesativarFormatacaoChaveAcessoSAT, Util.TagDesativarFormatacaoNegrito + Util.TagDesativarFormatacaoComprimido);
                    }

                    //Quebra linha em tokens para computar específicas como cortar papel
                    var tokens = linha.Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                    // Splitting on the null character drops empty pieces, so marker tags that
                    // embed '\0' arrive as separate tokens.
                    foreach (string token in tokens)
                    {
                        //Caso seja token de ação de cortar papel, aciona de fato
                        string linhaCorrigida = token;
                        // Each tag is compared after its '\0' characters become spaces and are
                        // trimmed away. A cut marker triggers AcionarGuilhotina, which here only
                        // logs, and the marker itself is not logged as text.
                        if (token == Util.TagAcionarGuilhotinaCorteParcial.Replace('\0', ' ').Trim()) AcionarGuilhotina(false);
                        else if (token == Util.TagAcionarGuilhotinaCorteTotal.Replace('\0', ' ').Trim()) AcionarGuilhotina(true);

                        //Caso seja quebra de linha, imprime uma quebra de linha real
                        else if (token == Util.TagQuebraLinha.Replace('\0', ' ').Trim()) linhaCorrigida = "\n";

                        //Senão, imprime o texto de fato
                        else
                        {
                            // Each remaining token is logged on its own, so a line split by '\0'
                            // produces several log entries. A line-break token sets linhaCorrigida
                            // to a newline but is not logged.
                            Util.GerarLog(TiposLog.NIVEL_DEBUG, linhaCorrigida);
                        }
                    }
                }

                //Caso não tenha conseguido imprimir
                if (ret != 1)
                {
                    // A result other than 1 stops the loop at the failing line and leaves later
                    // lines unhandled.
                    Util.GerarLog(TiposLog.NIVEL_DEBUG, "Erro no tratamento da linha: '" + txt + "' - Ret: " + ret);
                    // Codigo still receives the failing value after the loop, so the caller gets
                    // both this text and the raw code.
                    retorno.Descricao = "Falha de comunicação com a impressora";
                    break;
                }
            }

            //Preenche retorno
            retorno.Codigo = ret;
            // Codigo carries ret as-is, and SucessoComando is true only when it equals 1.
            retorno.SucessoComando = (ret == 1);

            //Retorno
            return retorno;
        }

        /// <summary>
        /// Ler status da impressora.
        /// </summary>
        /// <returns>Retorna objeto com resultado da operação na impressora</returns>
        public RetornoImpressoraNaoFiscal LerStatus()
        {
            Util.GerarLog(TiposLog.NIVEL_DEBUG, "Comando Ler Status");

            // Status is fixed: always success with Codigo 24, whatever commands ran before.
            return new RetornoImpressoraNaoFiscal() { SucessoComando = true, Codigo = 24 };
        }

        /// <summary>
        /// Obter fabricante da impressora de acordo com o equipamento conectado na porta de comunicação.
        /// </summary>
        /// <returns>Retorna fabricante da impressora</returns>
        public FabricanteImpressoraNaoFiscal ObterFabricante()
        {
            Util.GerarLog(TiposLog.NIVEL_DEBUG, "Comando Obter Fabricante");

            // Always Homologacao, so DefineImagemComTextoRodape falls to its default image for
            // this class.
            return FabricanteImpressoraNaoFiscal.Homologacao;
        }

        /// <summary>
        /// Verificar estado da gaveta de dinheiro.
        /// </summary>
        /// <returns>Retorna estado da gaveta de dinheiro</returns>
        public TiposStatusGaveta VerificarEstadoGaveta()
        {
            Util.GerarLog(TiposLog.NIVEL_DEBUG, "Comando Verificar Estado Gaveta");

            // No drawer sensor exists here, so callers can never tell open from closed.
            return TiposStatusGaveta.Indeterminado;
        }
    }
}
