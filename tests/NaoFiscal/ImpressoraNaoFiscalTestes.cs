/*
 * Non-fiscal printer (012) with the Sweda SI-300 (stubs/native/SI300.DLL stand-in), called as Business
 * calls it (001 ComunicacaoImpressoraNaoFiscal): instantiate the brand, open the port and read the status
 * (AbrirPorta), define the logo, print the document text with the Util printer tags, feed and cut
 * (EncerrarImpressaoDocumento), close the port and drop the instance. Sweda copies its driver files from
 * ..\Config (relative to the current folder) and writes Conversor.ini in the program folder, so each test
 * runs in a temporary folder and removes what the code copied into the program folder.
 */
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ImpressoraNaoFiscal;
using Impressora = Melnorel.RenlaZa.ImpressoraNaoFiscal.ImpressoraNaoFiscal;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Melnorel.RenlaZa.Tests.NaoFiscal
{
    /// <summary>
    /// Each test works inside its own temporary tree, raiz, which holds Config and Exec. The
    /// current folder is set to Exec, so ..\Config resolves to raiz\Config. Dispose restores the
    /// previous folder and removes the tree, plus any listed files the run added to the program
    /// folder.
    /// </summary>
    public class ImpressoraNaoFiscalTestes : IDisposable
    {
        /// <summary>
        /// The first six names are the driver files written into Config. Conversor.ini is written
        /// there separately with INI content. ConfigTextFile.tmp is never written by the tests; it
        /// is listed only so that Dispose checks for it and deletes it.
        /// </summary>
        private static readonly string[] arquivosCopiados = { "iconv.dll", "libxml2.dll", "msvcp100.dll", "msvcr100.dll", "SI300.dll", "zlib1.dll", "Conversor.ini", "ConfigTextFile.tmp" };
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each test instance gets its own
        /// folder name.
        /// </summary>
        private readonly string raiz = Path.Combine(Path.GetTempPath(), "si300_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured before the constructor changes the current folder, so Dispose can put it back.
        /// </summary>
        private readonly string pastaAnterior = Directory.GetCurrentDirectory();
        private readonly string[] existiamNaPastaPrograma;
        private readonly string saida;

        public ImpressoraNaoFiscalTestes()
        {
            // Snapshot of which listed files were already in the program folder before the test.
            // Dispose deletes only the others, so files that existed beforehand survive.
            existiamNaPastaPrograma = arquivosCopiados.Where(a => File.Exists(Path.Combine(Util.PastaExecutavel, a))).ToArray();

            // The package folder the code copies the driver files from.
            Directory.CreateDirectory(Path.Combine(raiz, "Config"));
            Directory.CreateDirectory(Path.Combine(raiz, "Exec"));
            // Each driver file holds just its own name as content. Take(6) skips the last two
            // names.
            foreach (string arquivo in arquivosCopiados.Take(6))
                File.WriteAllText(Path.Combine(raiz, "Config", arquivo), arquivo);
            File.WriteAllText(Path.Combine(raiz, "Config", "Conversor.ini"), "[SI300]\r\nPORTA=NULL\r\nVELOCIDADE=NULL\r\nMETODO_DE_COMUNICACAO=NULL\r\nIP_E_PORTA=NULL\r\n[SISTEMA]\r\nLOG=0\r\n");
            Directory.SetCurrentDirectory(Path.Combine(raiz, "Exec"));

            // The tests read the printed output from saida. Its path is exported in SI300_SAIDA,
            // and SI300_CONVERSOR names the Conversor.ini in the program folder. SI300_STATUS is
            // cleared so that only a test that sets it changes the status.
            saida = Path.Combine(raiz, "papel.txt");
            Environment.SetEnvironmentVariable("SI300_CONVERSOR", Path.Combine(Util.PastaExecutavel, "Conversor.ini"));
            Environment.SetEnvironmentVariable("SI300_SAIDA", saida);
            Environment.SetEnvironmentVariable("SI300_STATUS", null);
        }

        public void Dispose()
        {
            // The static instance is dropped first, so the next test starts again from
            // InstanciarComunicacaoImpressoraNaoFiscal.
            Impressora.EncerrarInstanciaImpressora();
            Environment.SetEnvironmentVariable("SI300_STATUS", null);
            Directory.SetCurrentDirectory(pastaAnterior);
            // File.Delete does not throw for a file that is absent, so listed names the code never
            // created are harmless here.
            foreach (string arquivo in arquivosCopiados.Except(existiamNaPastaPrograma))
                File.Delete(Path.Combine(Util.PastaExecutavel, arquivo));
            Directory.Delete(raiz, true);
        }

        /// <summary>
        /// Follows the order instantiate, open the port, read the status. It returns the first
        /// unsuccessful result, or the status result if every step succeeds. The 48 passed to
        /// AbrirPorta is the same width used for centring and for the dash rule in the text.
        /// </summary>
        private static RetornoImpressoraNaoFiscal abrirPortaELerStatus()
        {
            Assert.True(Impressora.InstanciarComunicacaoImpressoraNaoFiscal(FabricanteImpressoraNaoFiscal.Sweda));
            RetornoImpressoraNaoFiscal retorno = Impressora.AbrirPorta("COM3", "115200", 48);
            if (!retorno.SucessoComando) return retorno;
            return Impressora.LerStatus();
        }

        [Fact]
        public void ComprovanteNaoFiscal_ImpressoNaSI300()
        {
            RetornoImpressoraNaoFiscal retorno = abrirPortaELerStatus();
            Assert.True(retorno.SucessoComando, retorno.Descricao);

            string logotipo = Path.Combine(raiz, "logotipo.bmp");
            // A two-byte file is enough for DefinirLogotipo to accept the path.
            File.WriteAllBytes(logotipo, new byte[] { 0x42, 0x4D });
            Assert.True(Impressora.DefinirLogotipo(logotipo));

            // Opening (logo, company, title), body and closing as the document builders put them together.
            string texto = Util.TagAtivarImpressaoLogotipo + Util.TagDesativarImpressaoLogotipo + "\r\n"
                + Util.TagAtivarFormatacaoNegrito + Util.CentralizarTexto("POSTO RENLAZA LTDA", 48) + Util.TagDesativarFormatacaoNegrito + "\r\n"
                + "CNPJ:12.345.678/0001-90\r\n"
                + Util.TagAtivarFormatacaoExpandido + "SANGRIA" + Util.TagDesativarFormatacaoExpandido + "\r\n"
                + "Valor: R$ 150,00" + Util.TagQuebraLinha
                + Util.TagAtivarFormatacaoQRCode + "https://renlaza.local/doc?id=42" + Util.TagDesativarFormatacaoQRCode + "\r\n"
                + new string('-', 48) + "\r\n";
            retorno = Impressora.ImprimirTexto(texto);
            Assert.True(retorno.SucessoComando, retorno.Descricao);

            // EncerrarImpressaoDocumento: three lines fed, then the full cut.
            Assert.True(Impressora.ImprimirTexto(Util.TagQuebraLinha + Util.TagQuebraLinha + Util.TagQuebraLinha).SucessoComando);
            Assert.True(Impressora.AcionarGuilhotina(true).SucessoComando);
            Assert.True(Impressora.FecharPorta().SucessoComando);

            // The test expects the text's \r\n and each TagQuebraLinha to come out as \n. For
            // example, "Valor: R$ 150,00" plus TagQuebraLinha is expected to be followed directly
            // by the QR code line.
            string papel = File.ReadAllText(saida, Encoding.Default);
            Assert.StartsWith("[LOGOTIPO " + logotipo + "]", papel);
            Assert.Contains("\n" + Util.CentralizarTexto("POSTO RENLAZA LTDA", 48) + "\n", papel);
            Assert.Contains("\nSANGRIA\nValor: R$ 150,00\n[QRCODE https://renlaza.local/doc?id=42]\n", papel);
            // The expected tail has five newlines between the dash rule and the cut marker.
            Assert.EndsWith(new string('-', 48) + "\n\n\n\n\n[CORTE TOTAL]\n", papel);
        }

        [Fact]
        public void ImpressoraDesligada_PortaNaoAbre()
        {
            // Set before the port is opened. Dispose clears it again so later tests see a normal
            // printer.
            Environment.SetEnvironmentVariable("SI300_STATUS", "desligada");

            RetornoImpressoraNaoFiscal retorno = abrirPortaELerStatus();

            Assert.False(retorno.SucessoComando);
            Assert.Equal("Sem comunicação com a impressora", retorno.Descricao);
            // A failed opening must leave no output file at all.
            Assert.False(File.Exists(saida));
        }

        [Fact]
        public void ImpressoraSemPapel_StatusRecusaImpressao()
        {
            Environment.SetEnvironmentVariable("SI300_STATUS", "sem_papel");

            RetornoImpressoraNaoFiscal retorno = abrirPortaELerStatus();

            Assert.False(retorno.SucessoComando);
            Assert.Equal("Fim de papel da impressora", retorno.Descricao);
        }

        [Fact]
        public void ConversorIniComChaveRepetida_PortaAbreComAPortaGravada()
        {
            // Overwrites the constructor's Conversor.ini with one that repeats the PORTA key. The
            // port is still expected to open.
            File.WriteAllText(Path.Combine(raiz, "Config", "Conversor.ini"), "[SI300]\r\nPORTA=NULL\r\nPORTA=NULL\r\nVELOCIDADE=NULL\r\nMETODO_DE_COMUNICACAO=NULL\r\nIP_E_PORTA=NULL\r\n[SISTEMA]\r\nLOG=0\r\n");

            Assert.True(abrirPortaELerStatus().SucessoComando);
        }

        [Fact]
        public void HomologacaoDepoisDaSI300_NaoImprimeNaImpressora()
        {
            Assert.True(abrirPortaELerStatus().SucessoComando);

            // The brand is switched to Homologacao without closing the port first. Printing must
            // succeed, yet the text must not reach saida.
            Assert.True(Impressora.InstanciarComunicacaoImpressoraNaoFiscal(FabricanteImpressoraNaoFiscal.Homologacao));
            Assert.True(Impressora.ImprimirTexto("COMPROVANTE DE TESTE\r\n").SucessoComando);

            // Passes if the output file is absent or does not contain the text.
            Assert.False(File.Exists(saida) && File.ReadAllText(saida, Encoding.Default).Contains("COMPROVANTE DE TESTE"));
        }
    }
}
