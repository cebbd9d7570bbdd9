/*
 * Renders tagged receipt text into a single-page PDF held in a MemoryStream, returning true on
 * success and false after logging any exception. GerarPDF makes one pass over the lines. Tag lines
 * become centred images (logo, signature, QR code, Code 128 barcode), and other text is buffered
 * under the current bold and compressed font state. Whenever the font changes, an image is placed
 * or formatting is closed, criarRetanguloPDF flushes the buffered lines into a block at the
 * running vertical position and advances that position. After the pass the page is sized to the
 * accumulated width and height, and the blocks are drawn in order.
 */
using Ionic.Zip;
using MessagingToolkit.Barcode;
using MessagingToolkit.QRCode.Codec;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using SevenZip;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Melnorel.RenlaZa.Ferramentas
{
    /// <summary>
    /// Keeps no state of its own; all layout state passes between the methods through locals and
    /// ref parameters.
    /// </summary>
    public static class GeracaoPDF
    {
        /// <summary>
        /// Overload without a signature; the stream is left null when false is returned.
        /// </summary>
        public static bool GerarPDF(string conteudo, string titulo, int numeroColunas, out MemoryStream stream)
        {
            // An out parameter must be assigned before it can be passed by ref to the main
            // overload.
            stream = null;
            return GerarPDF(conteudo, null, titulo, numeroColunas, ref stream);
        }

        /// <summary>
        /// Same as above; the customer's signature (a Base64 image) is drawn where the text holds
        /// the @AssinaturaClienteSmartPos@ marker line.
        /// </summary>
        public static bool GerarPDF(string conteudo, string assinatura, string titulo, int numeroColunas, ref MemoryStream stream)
        {
            // Cleared first, so a failure during layout leaves the caller with null instead of
            // whatever stream it passed in.
            stream = null;
            try
            {
                //Ajusta margem lateral da página.
                int margemLateral = 3;

                //Espaço em pontos para as letras e números ocupem uma coluna - valor default = 6.05.
                double larguraColunaPonto = 6.05;

                //Calcula a largura em pontos do bloco de texto.
                double larguraBlocoTextoPonto = (numeroColunas * larguraColunaPonto);

                //Posição inicial do bloco.
                double posicaoBlocoPonto = margemLateral;

                //Numero de colunas em impressão de cupom comprimido.
                int numeroColunasImpressaoComprimida = 68; //- tem q ser 68 colunas para caber certinho dentro da página.


                //Substitui as tags no texto para possivel realizar a formatação utilizando PDFSharp.
                conteudo = conteudo.Replace(Util.TagAtivarFormatacaoChaveAcessoSAT, Util.TagAtivarCentralizacaoTexto + Util.TagAtivarFormatacaoComprimido + Util.TagAtivarFormatacaoNegrito);
                // The SAT access key closing tag expands to the closing tags in the reverse order
                // of the opening ones, so a key line opens centred, compressed, bold text and
                // closes all three on that same line.
                conteudo = conteudo.Replace(Util.TagDesativarFormatacaoChaveAcessoSAT, Util.TagDesativarFormatacaoNegrito + Util.TagDesativarFormatacaoComprimido + Util.TagDesativarCentralizacaoTexto);
                // Break tags become real newlines so that the split below turns them into separate
                // lines.
                conteudo = conteudo.Replace(Util.TagQuebraLinha, "\n");

                //Ajusta conteúdo para ser uitizado no PDF.
                var conteudoTratado = conteudo.Replace("\r\n", "\n").Replace("\r", "\n");
                // A trailing newline yields a final empty string, which later becomes one blank
                // row of height.
                string[] linhas = conteudoTratado.Split('\n');

                //Lista para guardar temporariamente o conteudo com caracteristicas de formatações do PDF..
                List<BlocoConteudoPDF> blocosPDF = new List<BlocoConteudoPDF>();
                //Buffer das linhas de texto do cupom.
                List<string> blocoLinhasTexto = new List<string>();

                // posicaoVerticalOcupadaPagina only holds the height of the image being placed;
                // the running vertical cursor is posicaoBlocoPonto. The line-height factor is set
                // by configurarFontePDF and must still match the font of the buffered lines when
                // they are flushed.
                double posicaoVerticalOcupadaPagina, fatorCalculoAlturaLinhaFontePadrao = 0;
                XFont fonteAtual = null;

                //Definição inicial da escrita da fonte - Courier New 10 - Normal.
                fonteAtual = configurarFontePDF(fonteAtual, false, false, ref fatorCalculoAlturaLinhaFontePadrao);

                // These style flags live outside the loop, so formatting opened on one line stays
                // on for the following lines until its closing tag is met.
                bool formatarArial10Negrito = false, formatarArial7 = false, formatarCentralizado = false;

                //Efetua a transformação do conteúdo de acordo com as tags, linha-a-linha.
                foreach (string linha in linhas)
                {
                    //Imprimir logo no cupom.
                    if (linha.Contains(Util.TagAtivarImpressaoLogotipo))
                    {
                        // A logo tag line is consumed entirely: any other text on it is dropped,
                        // and nothing is drawn if the file name is empty or the file is missing
                        // from the executable folder.
                        string arquivoLogotipo = Util.ArquivoLogotipoImpressoraNaoFiscal;
                        if (!Util.IsNullOrTrimEmpty(arquivoLogotipo) && File.Exists(Path.Combine(Util.PastaExecutavel, arquivoLogotipo)))
                        {
                            XImage imgLogotipo = XImage.FromFile(Path.Combine(Util.PastaExecutavel, arquivoLogotipo));
                            // Logos taller than 90 points are skipped without any message.
                            if (imgLogotipo.PointHeight <= 90)
                            {
                                // Buffered text is flushed first so that it sits above the image.
                                criarRetanguloPDF(fatorCalculoAlturaLinhaFontePadrao, margemLateral, larguraBlocoTextoPonto, ref posicaoBlocoPonto, ref blocosPDF, ref blocoLinhasTexto, fonteAtual);
                                posicaoVerticalOcupadaPagina = imgLogotipo.PointHeight;
                                double larguraImagem = imgLogotipo.PointWidth;
                                //2 -> margem lateral.
                                XRect retanguloFormatado = new XRect(((larguraBlocoTextoPonto + (margemLateral * 2)) / 2) - (larguraImagem / 2), posicaoBlocoPonto, larguraImagem, posicaoVerticalOcupadaPagina);
                                // Moves the cursor past the image so the next block starts below
                                // it.
                                posicaoBlocoPonto += posicaoVerticalOcupadaPagina;
                                blocosPDF.Add(new BlocoConteudoPDF() { Retangulo = retanguloFormatado, Conteudo = imgLogotipo });
                            }
                        }
                    }
                    //Assinatura do cliente no cupom.
                    else if (!Util.IsNullOrTrimEmpty(assinatura) && linha.Contains("@AssinaturaClienteSmartPos@"))
                    {
                        // Without a signature this branch is not taken, and the marker line falls
                        // through to the later branches, where it is printed as text.
                        criarRetanguloPDF(fatorCalculoAlturaLinhaFontePadrao, margemLateral, larguraBlocoTextoPonto, ref posicaoBlocoPonto, ref blocosPDF, ref blocoLinhasTexto, fonteAtual);
                        // Invalid Base64 throws here, and the outer catch turns that into a false
                        // result.
                        XImage imgAssinatura = XImage.FromStream(new MemoryStream(Convert.FromBase64String(assinatura)));
                        double larguraImagem = Math.Min(imgAssinatura.PointWidth, larguraBlocoTextoPonto);
                        // Height is scaled by the same ratio as the width; e.g. a 400 x 100 pt
                        // image on a 290.4 pt block becomes 290.4 x 72.6 pt.
                        posicaoVerticalOcupadaPagina = imgAssinatura.PointHeight * larguraImagem / imgAssinatura.PointWidth;
                        XRect retanguloFormatado = new XRect(((larguraBlocoTextoPonto + (margemLateral * 2)) / 2) - (larguraImagem / 2), posicaoBlocoPonto, larguraImagem, posicaoVerticalOcupadaPagina);
                        posicaoBlocoPonto += posicaoVerticalOcupadaPagina;
                        blocosPDF.Add(new BlocoConteudoPDF() { Retangulo = retanguloFormatado, Conteudo = imgAssinatura });
                    }
                    //Formatação QRCode no cupom.
                    else if (linha.Contains(Util.TagAtivarFormatacaoQRCode))
                    {
                        criarRetanguloPDF(fatorCalculoAlturaLinhaFontePadrao, margemLateral, larguraBlocoTextoPonto, ref posicaoBlocoPonto, ref blocosPDF, ref blocoLinhasTexto, fonteAtual);
                        MemoryStream msQRCode = new MemoryStream();
                        // The payload is the line with both QR tags removed; the bitmap is written
                        // as BMP so PdfSharp can read it back from the stream.
                        Util.GerarQRCode(linha.Replace(Util.TagAtivarFormatacaoQRCode, string.Empty).Replace(Util.TagDesativarFormatacaoQRCode, string.Empty)).Save(msQRCode, System.Drawing.Imaging.ImageFormat.Bmp);
                        XImage imgLogotipo = XImage.FromStream(msQRCode);
                        posicaoVerticalOcupadaPagina = imgLogotipo.PointHeight;
                        double larguraImagem = imgLogotipo.PointWidth;
                        //2 -> margem lateral.
                        XRect retanguloFormatado = new XRect(((larguraBlocoTextoPonto + (margemLateral * 2)) / 2) - (larguraImagem / 2), posicaoBlocoPonto, larguraImagem, posicaoVerticalOcupadaPagina);
                        posicaoBlocoPonto += posicaoVerticalOcupadaPagina;
                        blocosPDF.Add(new BlocoConteudoPDF() { Retangulo = retanguloFormatado, Conteudo = imgLogotipo });
                    }
                    //Formatação CodeBar128 no cupom.
                    else if (linha.StartsWith(Util.TagAtivarFormatacaoCodeBar128))
                    {
                        criarRetanguloPDF(fatorCalculoAlturaLinhaFontePadrao, margemLateral, larguraBlocoTextoPonto, ref posicaoBlocoPonto, ref blocosPDF, ref blocoLinhasTexto, fonteAtual);
                        var conteudoCodeBar = linha.Replace(Util.TagAtivarFormatacaoCodeBar128, string.Empty).Replace(Util.TagDesativarFormatacaoCodeBar128, string.Empty);
                        // Converts the block width minus both margins from points to 96 dpi
                        // pixels; e.g. (290.4 - 6) / 72 * 96 = 379.2, truncated to 379.
                        int larguraCodeBar = (int)(((larguraBlocoTextoPonto - (margemLateral * 2)) / 72) * 96); //transforma em pixel.
                        int alturaCodeBar = 80;  //transforma em pixel.
                        var imagemCodeBar = Util.GerarBarCode(conteudoCodeBar, BarcodeFormat.CODE_128, larguraCodeBar, alturaCodeBar);
                        var encoder = new BmpBitmapEncoder();
                        // The WPF bitmap is re-encoded as BMP so that it can be loaded as an
                        // XImage.
                        encoder.Frames.Add(BitmapFrame.Create(imagemCodeBar));
                        MemoryStream ms = new MemoryStream();

                        encoder.Save(ms);
                        XImage imgLogotipo = XImage.FromStream(ms);

                        posicaoVerticalOcupadaPagina = imgLogotipo.PointHeight;
                        double larguraImagem = imgLogotipo.PointWidth;
                        //2 -> margem lateral.
                        XRect retanguloFormatado = new XRect(((larguraBlocoTextoPonto + (margemLateral * 2)) / 2) - (larguraImagem / 2), posicaoBlocoPonto, larguraImagem, posicaoVerticalOcupadaPagina);
                        posicaoBlocoPonto += posicaoVerticalOcupadaPagina;
                        blocosPDF.Add(new BlocoConteudoPDF() { Retangulo = retanguloFormatado, Conteudo = imgLogotipo });
                    }
                    else
                    {

                        // Plain text branch: tags are stripped from a working copy while per-line
                        // flags record what to open and what to close.
                        string linhaAux = linha;

                        // These flags are reset for every line; novoBloco requests a flush after
                        // this line's text has been buffered.
                        bool novaFonte = false, novoBloco = false, desativarCentralizarTexto = false;
                        bool desativarFormatarArial10Negrito = false, desativarFormatarArial7 = false;

                        // Each pass removes every occurrence of one tag and restarts, so tags are
                        // honoured in any order and position within the line; the loop ends only
                        // when none is left.
                        while (true)
                        {
                            #region Formatação comprimido.

                            // Opening compressed or bold sets novaFonte, so the text buffered so
                            // far is flushed in the old font before this line's text is added.
                            if (linhaAux.Contains(Util.TagAtivarFormatacaoComprimido))
                            {
                                novaFonte = true;
                                formatarArial7 = true;

                                linhaAux = linhaAux.Replace(Util.TagAtivarFormatacaoComprimido, string.Empty);
                                continue;
                            }

                            #endregion
                            #region Negrito.

                            else if (linhaAux.Contains(Util.TagAtivarFormatacaoNegrito))
                            {
                                novaFonte = true;
                                formatarArial10Negrito = true;

                                linhaAux = linhaAux.Replace(Util.TagAtivarFormatacaoNegrito, string.Empty);
                                continue;
                            }

                            #endregion
                            #region Centralizar.

                            else if (linhaAux.Contains(Util.TagAtivarCentralizacaoTexto))
                            {
                                // Centring needs no flush because it pads each text row instead of
                                // changing the font.
                                formatarCentralizado = true;
                                linhaAux = linhaAux.Replace(Util.TagAtivarCentralizacaoTexto, string.Empty);
                                continue;
                            }

                            #endregion
                            #region Desativar Comprimido.

                            else if (linhaAux.Contains(Util.TagDesativarFormatacaoComprimido))
                            {
                                // Closing tags take effect only after this line's text is
                                // buffered, so text on the same line as a closing tag still gets
                                // the formatting.
                                novoBloco = true;
                                desativarFormatarArial7 = true;

                                linhaAux = linhaAux.Replace(Util.TagDesativarFormatacaoComprimido, string.Empty);
                                continue;
                            }

                            #endregion
                            #region Desativar Negrito.

                            else if (linhaAux.Contains(Util.TagDesativarFormatacaoNegrito))
                            {
                                // The flush for a closing tag runs with the font that is still
                                // active, and only then are the flags cleared and the font
                                // recomputed.
                                novoBloco = true;
                                desativarFormatarArial10Negrito = true;

                                linhaAux = linhaAux.Replace(Util.TagDesativarFormatacaoNegrito, string.Empty);
                                continue;
                            }

                            #endregion
                            #region Desativar Centralizar.

                            else if (linhaAux.Contains(Util.TagDesativarCentralizacaoTexto))
                            {
                                // Centring still applies to this line and is switched off after
                                // it.
                                desativarCentralizarTexto = true;

                                linhaAux = linhaAux.Replace(Util.TagDesativarCentralizacaoTexto, string.Empty);
                                continue;
                            }

                            #endregion

                            //Nenhuma tag encontrada, interrompe o processamento.
                            break;
                        }

                        //Cria nova definição para a nova região.
                        if (novaFonte)
                        {
                            // Flushes before the font switch so the earlier lines keep their own
                            // font and line-height factor.
                            criarRetanguloPDF(fatorCalculoAlturaLinhaFontePadrao, margemLateral, larguraBlocoTextoPonto, ref posicaoBlocoPonto, ref blocosPDF, ref blocoLinhasTexto, fonteAtual);

                            //anexa novo estilo da fonte.
                            fonteAtual = configurarFontePDF(fonteAtual, formatarArial7, formatarArial10Negrito, ref fatorCalculoAlturaLinhaFontePadrao);
                        }

                        //Cria nova linha para armazenamento do texto.
                        int numeroColunasPorBloco = formatarArial7 ? numeroColunasImpressaoComprimida : numeroColunas;

                        // Wraps by a fixed column count: 68 columns for compressed text, otherwise
                        // numeroColunas; e.g. 100 characters at 48 columns give pieces of 48, 48
                        // and 4.
                        List<string> linhasGeradas = new List<string>();
                        while (linhaAux.Length > numeroColunasPorBloco)
                        {
                            linhasGeradas.Add(linhaAux.Substring(0, numeroColunasPorBloco));
                            linhaAux = linhaAux.Substring(numeroColunasPorBloco);
                        }

                        // The remainder is always added, so an empty line still produces one blank
                        // row in the block.
                        linhasGeradas.Add(linhaAux);

                        foreach (var linhaGerada in linhasGeradas)
                        {
                            string textoAux = linhaGerada;
                            // Each wrapped piece is centred on its own within the same column
                            // count passed to Util.CentralizarTexto.
                            if (formatarCentralizado)
                                textoAux = Util.CentralizarTexto(textoAux, numeroColunasPorBloco);

                            // Added to the shared buffer; the row reaches the PDF only when a
                            // later flush turns the buffer into a block.
                            blocoLinhasTexto.Add(textoAux);
                        }

                        //Redefinição da fonte, caso tenha sido utilizado tag de remoção da formatação.
                        if (novoBloco)
                            criarRetanguloPDF(fatorCalculoAlturaLinhaFontePadrao, margemLateral, larguraBlocoTextoPonto, ref posicaoBlocoPonto, ref blocosPDF, ref blocoLinhasTexto, fonteAtual);

                        //Desativar centralizar.
                        if (desativarCentralizarTexto)
                            formatarCentralizado = false;

                        //Desativar comprimido.
                        if (desativarFormatarArial7)
                            formatarArial7 = false;

                        //Desativar negrito.
                        if (desativarFormatarArial10Negrito)
                            formatarArial10Negrito = false;

                        //anexa novo estilo da fonte.
                        fonteAtual = configurarFontePDF(fonteAtual, formatarArial7, formatarArial10Negrito, ref fatorCalculoAlturaLinhaFontePadrao);
                    }
                }

                //Adiciona bloco atual.
                criarRetanguloPDF(fatorCalculoAlturaLinhaFontePadrao, margemLateral, larguraBlocoTextoPonto, ref posicaoBlocoPonto, ref blocosPDF, ref blocoLinhasTexto, fonteAtual);

                //Cria área de desenho do PDF.

                PdfDocument documento = new PdfDocument();
                // Layout is complete here: posicaoBlocoPonto holds the total content height,
                // including the top margin of 3 it started from.
                documento.Info.Title = titulo;
                PdfPage pagina = documento.AddPage();
                XGraphics graphics = XGraphics.FromPdfPage(pagina);

                XTextFormatter textFormatter = new XTextFormatter(graphics);

                // The page is as wide as the text block plus both margins and as tall as the
                // content plus a bottom margin, so everything fits on one page of variable height;
                // e.g. a cursor ending at 503 pt gives a height of 506 pt.
                pagina.Width = larguraBlocoTextoPonto + (margemLateral * 2);
                pagina.Height = posicaoBlocoPonto + margemLateral;

                //Adiciona as informações na página do PDF.
                foreach (BlocoConteudoPDF bloco in blocosPDF)
                {
                    // Blocks are drawn in creation order, which is top to bottom; text rows are
                    // joined back with newlines and drawn from the top-left of their rectangle.
                    if (bloco.Conteudo is List<string>)
                    {
                        // A block flagged as barcode text draws only its first row.
                        if (bloco.CodigoBarras)
                            textFormatter.DrawString((bloco.Conteudo as List<string>)[0], bloco.Fonte, XBrushes.Black, bloco.Retangulo, XStringFormats.TopLeft);
                        else
                            textFormatter.DrawString(string.Join("\n", (bloco.Conteudo as List<string>)), bloco.Fonte, XBrushes.Black, bloco.Retangulo, XStringFormats.TopLeft);
                    }
                    else if (bloco.Conteudo is XImage)
                        graphics.DrawImage(bloco.Conteudo as XImage, bloco.Retangulo);
                }

                //Salva o arquivo PDF.
                stream = new MemoryStream();
                documento.Save(stream);

                return true;
            }
            catch (Exception e)
            {
                // Any exception, such as a null conteudo, a bad signature or an unreadable image,
                // is logged and reported as false.
                Util.GerarLog(TiposLog.Geral, "ERRO na geração de arquivo PDF: " + Util.GetExceptionDetails(e));
            }
            return false;
        }

        /// <summary>
        /// Returns the current font unchanged when its size and weight already match, which also
        /// leaves the line-height factor untouched; otherwise it builds Courier New at 7 pt
        /// (compressed) or 10 pt, bold or regular, and resets the factor.
        /// </summary>
        private static XFont configurarFontePDF(XFont fonteAtual, bool comprimido, bool negrito, ref double fatorCalculoAlturaLinhaFonte)
        {
            double tamanhoFonte = comprimido ? 7 : 10;
            //Caso já tenha definido a fonte, deixa apenas retorno elas.
            if (fonteAtual != null && fonteAtual.Bold == negrito && fonteAtual.Size == tamanhoFonte)
                return fonteAtual;

            XFontStyle estiloFonte = negrito ? XFontStyle.Bold : XFontStyle.Regular;
            // Rows are then spaced at 95% of this font's height, slightly tighter than its own
            // line height.
            var fonte = new XFont("Courier New", tamanhoFonte, estiloFonte);

            //Define tamanhos para formatar o bloco de conteúdo do PDF com mais eficiência.
            fatorCalculoAlturaLinhaFonte = (fonte.Height * 0.95);

            return fonte;
        }

        /// <summary>
        /// Overload that always flushes as normal text, without the extra barcode spacing.
        /// </summary>
        private static void criarRetanguloPDF(double fatorCalculoAlturaLinhaFontePadrao, double margem, double larguraAreaUtilPagina, ref double posicaoVerticalOcupadaPagina, ref List<BlocoConteudoPDF> blocosPDF, ref List<string> blocoLinhasTexto, XFont fonteAtual)
        {
            criarRetanguloPDF(fatorCalculoAlturaLinhaFontePadrao, margem, larguraAreaUtilPagina, ref posicaoVerticalOcupadaPagina, ref blocosPDF, ref blocoLinhasTexto, fonteAtual, false);
        }


        /// <summary>
        /// Turns the buffered lines into one text block at the cursor; it does nothing when the
        /// buffer is null or empty, so extra flushes are harmless.
        /// </summary>
        private static void criarRetanguloPDF(double fatorCalculoAlturaLinhaFontePadrao, double margem, double larguraAreaUtilPagina, ref double posicaoVerticalOcupadaPagina, ref List<BlocoConteudoPDF> blocosPDF, ref List<string> blocoLinhasTexto, XFont fonteAtual, bool codigoBarras)
        {
            if (blocoLinhasTexto != null && blocoLinhasTexto.Count > 0)
            {
                double margemLateral = margem;
                // Height is rows times the factor; e.g. 5 rows at a factor of 10 need 50 pt, and
                // the cursor advances by that much.
                double alturaNecessariaParaTexto = blocoLinhasTexto.Count * fatorCalculoAlturaLinhaFontePadrao;
                XRect retanguloFormatado = new XRect(margemLateral, posicaoVerticalOcupadaPagina, larguraAreaUtilPagina, alturaNecessariaParaTexto);
                posicaoVerticalOcupadaPagina += alturaNecessariaParaTexto;

                // Barcode text blocks add a gap below them of 40% of their own height.
                if (codigoBarras)
                    posicaoVerticalOcupadaPagina += alturaNecessariaParaTexto * 0.4;

                blocosPDF.Add(new BlocoConteudoPDF() { Retangulo = retanguloFormatado, Conteudo = blocoLinhasTexto, Fonte = fonteAtual, CodigoBarras = codigoBarras });
                // The block keeps the list it was given, so the caller's buffer, passed by ref, is
                // replaced instead of cleared; clearing it would also empty the stored block.
                blocoLinhasTexto = new List<string>();
            }
        }
    }
}
