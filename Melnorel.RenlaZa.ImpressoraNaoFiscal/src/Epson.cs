/*
 * Impressora não fiscal Epson (TM-T20, TM-T88 e compatíveis) sem biblioteca do fabricante: os comandos ESC/POS
 * são escritos direto na porta - serial (COMn, na velocidade informada), rede (IP ou IP:porta; porta 9100 se
 * não informada) ou o nome de um dispositivo ou impressora compartilhada (ex.: LPT1), este só de escrita. Ao
 * abrir a porta, pergunta o fabricante à impressora (GS I 66): se não for Epson, a impressora está emulando
 * uma Epson (EpsonEmulador), o que muda a imagem de rodapé usada.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;

namespace Melnorel.RenlaZa.ImpressoraNaoFiscal
{
    internal class Epson : IImpressoraNaoFiscal
    {
        #region Variáveis

        private const byte ESC = 0x1B, GS = 0x1D, DLE = 0x10, EOT = 0x04, LF = 0x0A;

        /// <summary>
        /// Largura máxima de imagem, em pontos (papel de 80 mm).
        /// </summary>
        private const int larguraMaximaImagem = 576;

        /// <summary>
        /// Página de código selecionada na impressora (ESC t 2 = PC850).
        /// </summary>
        private static readonly Encoding codificacao = Encoding.GetEncoding(850);

        private Stream porta;
        private SerialPort portaSerial;
        private TcpClient conexaoRede;
        private int numeroColunas = 48;
        private string caminhoLogotipo;
        private FabricanteImpressoraNaoFiscal fabricante = FabricanteImpressoraNaoFiscal.Epson;

        #endregion

        #region Métodos privados

        private void enviar(params byte[] comando)
        {
            porta.Write(comando, 0, comando.Length);
            porta.Flush();
        }

        /// <summary>
        /// Envia uma consulta e lê a resposta: um byte, ou até o byte nulo. Null se a porta não permite leitura
        /// ou a impressora não respondeu.
        /// </summary>
        private byte[] consultar(bool lerAteNulo, params byte[] comando)
        {
            if (porta == null || (portaSerial == null && conexaoRede == null)) return null;

            try
            {
                enviar(comando);
                List<byte> resposta = new List<byte>();
                do
                {
                    int b = porta.ReadByte();
                    if (b < 0) break;
                    resposta.Add((byte)b);
                }
                while (lerAteNulo && resposta[resposta.Count - 1] != 0);

                return resposta.Count > 0 ? resposta.ToArray() : null;
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Impressora, "Epson - sem resposta da impressora: " + ex.Message);
                return null;
            }
        }

        private FabricanteImpressoraNaoFiscal identificarFabricante()
        {
            byte[] resposta = consultar(true, GS, (byte)'I', 66);
            if (resposta == null) return FabricanteImpressoraNaoFiscal.Epson;

            string nomeFabricante = Encoding.ASCII.GetString(resposta).Trim('_', '\0', ' ');
            Util.GerarLog(TiposLog.Impressora, "Epson - fabricante informado pela impressora: " + nomeFabricante);
            return nomeFabricante.ToUpper().Contains("EPSON") ? FabricanteImpressoraNaoFiscal.Epson : FabricanteImpressoraNaoFiscal.EpsonEmulador;
        }

        /// <summary>
        /// Comandos de um trecho de texto: alinhamento, negrito, sublinhado, fonte B (comprimido), largura e
        /// altura dupla (expandido) e o texto.
        /// </summary>
        private void escreverTexto(MemoryStream comandos, TrechoImpressao trecho)
        {
            comandos.Write(new byte[]
            {
                ESC, (byte)'a', (byte)trecho.Alinhamento,
                ESC, (byte)'E', (byte)(trecho.Letra.HasFlag(TipoLetra.Negrito) ? 1 : 0),
                ESC, (byte)'-', (byte)(trecho.Letra.HasFlag(TipoLetra.Sublinhado) ? 1 : 0),
                ESC, (byte)'M', (byte)(trecho.Letra.HasFlag(TipoLetra.Comprimido) ? 1 : 0),
                GS, (byte)'!', (byte)(trecho.Letra.HasFlag(TipoLetra.Expandido) ? 0x11 : 0)
            }, 0, 15);
            byte[] texto = codificacao.GetBytes(trecho.Conteudo);
            comandos.Write(texto, 0, texto.Length);
        }

        /// <summary>
        /// QRCode (modelo 2, módulo 6, correção M) centralizado.
        /// </summary>
        private void escreverQRCode(MemoryStream comandos, string conteudo)
        {
            byte[] dados = codificacao.GetBytes(conteudo ?? string.Empty);
            int tamanho = dados.Length + 3;
            comandos.Write(new byte[]
            {
                ESC, (byte)'a', 1,
                GS, (byte)'(', (byte)'k', 4, 0, 49, 65, 50, 0,
                GS, (byte)'(', (byte)'k', 3, 0, 49, 67, 6,
                GS, (byte)'(', (byte)'k', 3, 0, 49, 69, 49,
                GS, (byte)'(', (byte)'k', (byte)(tamanho % 256), (byte)(tamanho / 256), 49, 80, 48
            }, 0, 36);
            comandos.Write(dados, 0, dados.Length);
            comandos.Write(new byte[] { GS, (byte)'(', (byte)'k', 3, 0, 49, 81, 48, LF }, 0, 9);
        }

        /// <summary>
        /// CODE128 (conjunto B) centralizado, 50 pontos de altura, sem os caracteres legíveis.
        /// </summary>
        private void escreverCodeBar128(MemoryStream comandos, string conteudo)
        {
            byte[] dados = codificacao.GetBytes("{B" + conteudo);
            comandos.Write(new byte[] { ESC, (byte)'a', 1, GS, (byte)'h', 50, GS, (byte)'w', 2, GS, (byte)'H', 0, GS, (byte)'k', 73, (byte)dados.Length }, 0, 16);
            comandos.Write(dados, 0, dados.Length);
            comandos.WriteByte(LF);
        }

        /// <summary>
        /// Imagem em modo raster (GS v 0), centralizada: cada ponto escuro da imagem é um ponto impresso.
        /// </summary>
        private void escreverImagem(MemoryStream comandos, string caminhoImagem)
        {
            using (Bitmap original = new Bitmap(caminhoImagem))
            using (Bitmap imagem = original.Width > larguraMaximaImagem ? new Bitmap(original, larguraMaximaImagem, original.Height * larguraMaximaImagem / original.Width) : new Bitmap(original))
            {
                int bytesLinha = (imagem.Width + 7) / 8;
                comandos.Write(new byte[] { ESC, (byte)'a', 1, GS, (byte)'v', (byte)'0', 0, (byte)(bytesLinha % 256), (byte)(bytesLinha / 256), (byte)(imagem.Height % 256), (byte)(imagem.Height / 256) }, 0, 11);

                for (int y = 0; y < imagem.Height; y++)
                {
                    byte[] linha = new byte[bytesLinha];
                    for (int x = 0; x < imagem.Width; x++)
                    {
                        Color cor = imagem.GetPixel(x, y);
                        if (cor.A > 127 && cor.GetBrightness() < 0.5f) linha[x / 8] |= (byte)(0x80 >> (x % 8));
                    }
                    comandos.Write(linha, 0, bytesLinha);
                }
                comandos.WriteByte(LF);
            }
        }

        #endregion

        #region Métodos públicos

        public RetornoImpressoraNaoFiscal AbrirPorta(string porta, string velocidadePorta, int numeroColunasImpressao)
        {
            FecharPorta();
            numeroColunas = numeroColunasImpressao;

            //Número da porta serial sem o prefixo (ex.: 1 = COM1)
            if (porta.Length < 3) porta = "COM" + porta;

            try
            {
                if (porta.Contains("."))
                {
                    string[] enderecoPorta = porta.Split(':');
                    conexaoRede = new TcpClient();
                    conexaoRede.Connect(enderecoPorta[0], enderecoPorta.Length > 1 ? Util.ToInt32(enderecoPorta[1]) : 9100);
                    conexaoRede.ReceiveTimeout = 2000;
                    this.porta = conexaoRede.GetStream();
                }
                else if (porta.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
                {
                    portaSerial = new SerialPort(porta, Util.ToInt32(velocidadePorta)) { ReadTimeout = 2000, WriteTimeout = 5000 };
                    portaSerial.Open();
                    this.porta = portaSerial.BaseStream;
                }
                else
                {
                    this.porta = new FileStream(porta, FileMode.Open, FileAccess.Write);
                }

                //Inicializa a impressora e seleciona a página de código PC850
                enviar(ESC, (byte)'@', ESC, (byte)'t', 2);
                fabricante = identificarFabricante();
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Impressora, "Epson - falha ao abrir a porta " + porta + ": " + Util.GetExceptionDetails(ex));
                FecharPorta();
                return new RetornoImpressoraNaoFiscal(false, 0, "Sem comunicação com a impressora (" + porta + "): " + ex.Message);
            }

            return new RetornoImpressoraNaoFiscal(true);
        }

        public RetornoImpressoraNaoFiscal ImprimirTexto(string texto)
        {
            if (porta == null) return new RetornoImpressoraNaoFiscal(false, 0, "Sem comunicação com a impressora");

            try
            {
                using (MemoryStream comandos = new MemoryStream())
                {
                    foreach (TrechoImpressao trecho in TextoCFWin.Interpretar(texto, numeroColunas))
                    {
                        switch (trecho.Tipo)
                        {
                            case TiposTrechoImpressao.Texto:
                                escreverTexto(comandos, trecho);
                                break;
                            case TiposTrechoImpressao.QRCode:
                                escreverQRCode(comandos, trecho.Conteudo);
                                break;
                            case TiposTrechoImpressao.CodeBar128:
                                escreverCodeBar128(comandos, trecho.Conteudo);
                                break;
                            case TiposTrechoImpressao.SaltoLinhas:
                                comandos.Write(new byte[] { ESC, (byte)'d', (byte)Math.Max(0, Math.Min(255, Util.ToInt32(trecho.Conteudo))) }, 0, 3);
                                break;
                            case TiposTrechoImpressao.CorteParcial:
                            case TiposTrechoImpressao.CorteTotal:
                                comandos.Write(new byte[] { GS, (byte)'V', (byte)(trecho.Tipo == TiposTrechoImpressao.CorteTotal ? 0 : 1) }, 0, 3);
                                break;
                            case TiposTrechoImpressao.Logotipo:
                                if (caminhoLogotipo != null) escreverImagem(comandos, caminhoLogotipo);
                                break;
                            case TiposTrechoImpressao.Imagem:
                                if (File.Exists(trecho.Conteudo)) escreverImagem(comandos, trecho.Conteudo);
                                break;
                        }
                    }

                    enviar(comandos.ToArray());
                }
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Impressora, "Epson - falha na impressão: " + Util.GetExceptionDetails(ex));
                return new RetornoImpressoraNaoFiscal(false, 0, "Falha de comunicação com a impressora: " + ex.Message);
            }

            return new RetornoImpressoraNaoFiscal(true);
        }

        public RetornoImpressoraNaoFiscal FecharPorta()
        {
            if (porta != null) porta.Dispose();
            if (portaSerial != null) portaSerial.Dispose();
            if (conexaoRede != null) conexaoRede.Close();

            porta = null;
            portaSerial = null;
            conexaoRede = null;

            return new RetornoImpressoraNaoFiscal(true);
        }

        public RetornoImpressoraNaoFiscal AcionarGuilhotina(bool corteTotal)
        {
            return ImprimirTexto(corteTotal ? Util.TagAcionarGuilhotinaCorteTotal : Util.TagAcionarGuilhotinaCorteParcial);
        }

        /// <summary>
        /// Lê o status pela própria impressora (DLE EOT): 1 = status (off-line no bit 3), 2 = causa do off-line
        /// (tampa aberta no bit 2), 4 = sensores de papel (fim nos bits 5-6, quase no fim nos bits 2-3). Numa
        /// porta só de escrita o status não pode ser lido.
        /// </summary>
        public RetornoImpressoraNaoFiscal LerStatus()
        {
            if (porta == null) return new RetornoImpressoraNaoFiscal(false, 0, "Impressora desligada ou falha de comunicação");
            if (portaSerial == null && conexaoRede == null) return new RetornoImpressoraNaoFiscal(true);

            byte[] status = consultar(false, DLE, EOT, 1);
            if (status == null) return new RetornoImpressoraNaoFiscal(false, 0, "Impressora desligada ou falha de comunicação");
            if ((status[0] & 0x08) != 0)
            {
                byte[] causa = consultar(false, DLE, EOT, 2);
                if (causa != null && (causa[0] & 0x04) != 0) return new RetornoImpressoraNaoFiscal(false, causa[0], "Tampa da impressora aberta");
                return new RetornoImpressoraNaoFiscal(false, status[0], "Impressora off-line");
            }

            byte[] papel = consultar(false, DLE, EOT, 4);
            if (papel != null && (papel[0] & 0x60) != 0) return new RetornoImpressoraNaoFiscal(false, papel[0], "Fim de papel da impressora");
            if (papel != null && (papel[0] & 0x0C) != 0) return new RetornoImpressoraNaoFiscal(true, papel[0], "O papel da impressora está acabando");

            return new RetornoImpressoraNaoFiscal(true);
        }

        public FabricanteImpressoraNaoFiscal ObterFabricante()
        {
            return fabricante;
        }

        /// <summary>
        /// Bit 2 do status (DLE EOT 1): nível do pino da gaveta; baixo = aberta, alto = fechada.
        /// </summary>
        public TiposStatusGaveta VerificarEstadoGaveta()
        {
            byte[] status = consultar(false, DLE, EOT, 1);
            if (status == null) return TiposStatusGaveta.Indeterminado;

            return (status[0] & 0x04) == 0 ? TiposStatusGaveta.Aberta : TiposStatusGaveta.Fechada;
        }

        /// <summary>
        /// Pulso no pino 2 da gaveta (ESC p 0 25 250).
        /// </summary>
        public void AcionarGaveta()
        {
            if (porta == null) return;

            try
            {
                enviar(ESC, (byte)'p', 0, 25, 250);
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Impressora, "Epson - falha ao acionar a gaveta: " + ex.Message);
            }
        }

        /// <summary>
        /// Guarda o bitmap do logotipo, impresso como imagem a cada tag de logotipo.
        /// </summary>
        public bool DefinirLogotipo(string caminhoLogotipo)
        {
            this.caminhoLogotipo = File.Exists(caminhoLogotipo) ? caminhoLogotipo : null;
            return this.caminhoLogotipo != null;
        }

        #endregion
    }
}
