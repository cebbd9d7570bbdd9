/*
 * Cash drawer (003) connected to the ECF: the drawer model 1 (ConectadaImpressora) as 001 PDV uses it
 * (InicializadorGaveta.InstanciarGaveta, VerificarStatus, Acionar), reaching the Bematech ECF through
 * ControleECF and the stand-in of BemaFi32 (stubs/native/BemaFi32), which keeps the drawer state.
 * The ECF is started as 001 ComunicacaoECF starts it; each test has its own printer folder.
 */
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.Gaveta;
using System;
using System.IO;
using Xunit;

namespace Melnorel.RenlaZa.Tests.Gavetas
{
    public class GavetaTestes : IDisposable
    {
        private readonly string pasta = Path.Combine(Path.GetTempPath(), "bemafi32_" + Guid.NewGuid().ToString("N"));
        private readonly IGaveta gaveta;

        public GavetaTestes()
        {
            Environment.SetEnvironmentVariable("BEMAFI32_PASTA", pasta);
            Environment.SetEnvironmentVariable("BEMAFI32_DESLIGADA", null);
            Assert.True(ControleECF.DefinirFabricanteECF(FabricantesECF.Bematech));
            Assert.True(ControleECF.Inicializar().Sucesso);
            gaveta = InicializadorGaveta.InstanciarGaveta(1);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("BEMAFI32_DESLIGADA", null);
            Environment.SetEnvironmentVariable("BEMAFI32_PASTA", null);
            if (Directory.Exists(pasta))
                Directory.Delete(pasta, true);
        }

        [Fact]
        public void Gaveta_AbertaPeloECF()
        {
            RetornoFuncaoGaveta status = gaveta.VerificarStatus();
            Assert.True(status.Sucesso);
            Assert.Equal(TiposStatusGaveta.Fechada, status.Resultado);

            Assert.True(gaveta.Acionar().Sucesso);

            status = gaveta.VerificarStatus();
            Assert.True(status.Sucesso);
            Assert.Equal(TiposStatusGaveta.Aberta, status.Resultado);
        }

        [Fact]
        public void GavetaComECFDesligado_FalhaSemAbrir()
        {
            Environment.SetEnvironmentVariable("BEMAFI32_DESLIGADA", "1");

            Assert.False(gaveta.Acionar().Sucesso);
            Assert.False(gaveta.VerificarStatus().Sucesso);

            Environment.SetEnvironmentVariable("BEMAFI32_DESLIGADA", null);
            Assert.Equal(TiposStatusGaveta.Fechada, gaveta.VerificarStatus().Resultado);
        }
    }
}
