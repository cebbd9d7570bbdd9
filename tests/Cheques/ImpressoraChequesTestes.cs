/*
 * Cheque printer (018) with the Bematech DP-20 (stubs/native/BEMADP32 stand-in), called as Business calls
 * it (001 Cheque.cs): the model's driver is created and initialised (InicializarImpressoraCheques), the port
 * opened (AbrirPorta), the document locked and the cheque printed (TratarImpressaoChequesPagamentos), the
 * port closed. Inicializar copies BemaDP32.dll/.ini from ..\Config (relative to the current folder) into
 * the Windows folder, which under Mono is the root folder: the test runs in a temporary folder and removes
 * the copies it caused.
 */
using Melnorel.RenlaZa.ImpressoraCheques;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Melnorel.RenlaZa.Tests.Cheques
{
    /// <summary>
    /// xUnit makes a new instance for each test, so the constructor and Dispose build and tear down
    /// a throwaway folder tree, current directory and environment around every test.
    /// </summary>
    public class ImpressoraChequesTestes : IDisposable
    {
        /// <summary>
        /// The files Inicializar copies; this list feeds both the fake Config folder and the
        /// cleanup.
        /// </summary>
        private static readonly string[] arquivosDriver = { "BemaDP32.dll", "BemaDP32.ini" };
        private readonly string pastaWindows = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\";
        /// <summary>
        /// A GUID gives each test its own folder, so no two runs share files.
        /// </summary>
        private readonly string raiz = Path.Combine(Path.GetTempPath(), "bemadp32_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured before the constructor changes the process-wide current directory, so Dispose
        /// can restore it.
        /// </summary>
        private readonly string pastaAnterior = Directory.GetCurrentDirectory();
        /// <summary>
        /// Taken before any Inicializar call, so Dispose deletes only the copies this test caused.
        /// </summary>
        private readonly string[] existiamNaPastaWindows;
        private readonly string saida;

        public ImpressoraChequesTestes()
        {
            existiamNaPastaWindows = arquivosDriver.Where(a => File.Exists(pastaWindows + a)).ToArray();

            // The package folder the driver files are copied from.
            Directory.CreateDirectory(Path.Combine(raiz, "Config"));
            // Exec becomes the current folder, so ..\Config resolves to raiz\Config.
            Directory.CreateDirectory(Path.Combine(raiz, "Exec"));
            foreach (string arquivo in arquivosDriver)
                File.WriteAllText(Path.Combine(raiz, "Config", arquivo), arquivo);
            Directory.SetCurrentDirectory(Path.Combine(raiz, "Exec"));

            saida = Path.Combine(raiz, "cheques.txt");
            // The printed cheque lands in this file, which the tests read back.
            Environment.SetEnvironmentVariable("BEMADP32_SAIDA", saida);
            // Environment variables are process-wide, so this clears any status an earlier test
            // may have left and the printer starts out on.
            Environment.SetEnvironmentVariable("BEMADP32_STATUS", null);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("BEMADP32_STATUS", null);
            // Restored before Directory.Delete, since the current folder lies inside raiz.
            Directory.SetCurrentDirectory(pastaAnterior);
            foreach (string arquivo in arquivosDriver.Except(existiamNaPastaWindows))
                if (File.Exists(pastaWindows + arquivo)) File.Delete(pastaWindows + arquivo);
            Directory.Delete(raiz, true);
        }

        /// <summary>
        /// Builds the DP-20 driver from its model number as an int, as Business does, and fails the
        /// test with MensagemErro if Inicializar does not succeed.
        /// </summary>
        private static IImpressoraCheque inicializar()
        {
            IImpressoraCheque impressora = InicializadorImpressoraCheque.InstanciarImpressoraCheque((int)ModelosImpressoraCheque.BematechDP20);
            Assert.NotNull(impressora);
            RetornoFuncaoImpressoraCheque retorno = impressora.Inicializar();
            Assert.True(retorno.Sucesso, retorno.MensagemErro);
            return impressora;
        }

        [Fact]
        public void Cheque_ImpressoNaDP20()
        {
            IImpressoraCheque impressora = inicializar();
            Assert.True(impressora.AbrirPorta(2).Sucesso);

            Assert.True(impressora.TravarDocumento(true).Sucesso);
            RetornoFuncaoImpressoraCheque retorno = impressora.ImprimirCheque(1, 1234.5, "José da Conceição", "São Paulo", new DateTime(2024, 3, 15), "CHQ TROCO BOM P/ 20/03/24");
            Assert.True(retorno.Sucesso, retorno.MensagemErro);
            Assert.True(impressora.FecharPorta().Sucesso);

            string[] cheque = File.ReadAllLines(saida);
            // Only the first seven lines are compared. Bank 1 is written as "001", 1234.5 as
            // "1234,50" and the date as dd/MM/yyyy, and accents are dropped, so "José da
            // Conceição" becomes "Jose da Conceicao".
            Assert.Equal(new[] { "CHEQUE 1 (COM2)", "BANCO=001", "VALOR=1234,50", "FAVORECIDO=Jose da Conceicao", "CIDADE=Sao Paulo", "DATA=15/03/2024", "MENSAGEM=CHQ TROCO BOM P/ 20/03/24" }, cheque.Take(7));
        }

        [Fact]
        public void Cheque_ValorComVirgulaNumaCulturaDePonto()
        {
            // Culture is set per thread, so it is saved here and restored in finally even when an
            // assertion fails.
            CultureInfo cultura = Thread.CurrentThread.CurrentCulture;
            // Under en-US, 1234.5 formats as "1234.50"; the check below shows the driver still
            // writes a comma.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            try
            {
                IImpressoraCheque impressora = inicializar();
                Assert.True(impressora.AbrirPorta(2).Sucesso);
                Assert.True(impressora.TravarDocumento(true).Sucesso);
                Assert.True(impressora.ImprimirCheque(1, 1234.5, "Jose", "Sao Paulo", new DateTime(2024, 3, 15), "").Sucesso);
                Assert.True(impressora.FecharPorta().Sucesso);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = cultura;
            }

            Assert.Contains("VALOR=1234,50", File.ReadAllLines(saida));
        }

        [Fact]
        public void ImpressoraDesligada_PortaNaoAbre()
        {
            // With this status the driver treats the printer as off, yet Inicializar still
            // succeeds.
            Environment.SetEnvironmentVariable("BEMADP32_STATUS", "desligada");
            IImpressoraCheque impressora = inicializar();

            Assert.False(impressora.AbrirPorta(2).Sucesso);
            // A port that failed to open leaves no output file.
            Assert.False(File.Exists(saida));
        }
    }
}
