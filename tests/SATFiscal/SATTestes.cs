/*
 * SAT (006) against the stand-in of the Tanca SAT library (stubs/native/SAT, libSAT.so). The calls
 * follow Business as the SAT task queue runs them (029 MonitorFilaTarefas: the maker chosen with
 * SAT.DefinirFabricanteSAT, then the operation with the routing's activation code): the sale XML
 * goes to SAT.EnviarDadosVenda with a session number and the RetornoSAT is what Business reads
 * (SucessoOperacao, ChaveAcessoCFe, ArquivoCFeSAT, ValorTotalCFe).
 */
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.SAT;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace Melnorel.RenlaZa.Tests.SATFiscal
{
    public class SATTestes : IDisposable
    {
        // The stand-in device is activated with this code (SAT_CODIGO_ATIVACAO unset).
        const string codigoAtivacao = "12345678";
        // The maker's library as the installation leaves it beside the program; DefinirFabricanteSAT checks it is there.
        readonly string arquivoFabricante = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SAT_Tanca.dll");
        readonly bool criouArquivoFabricante;
        readonly int numeroSessao = new Random().Next(100000, 999999);

        public SATTestes()
        {
            criouArquivoFabricante = !File.Exists(arquivoFabricante);
            if (criouArquivoFabricante)
                File.WriteAllBytes(arquivoFabricante, new byte[0]);
            Assert.True(Melnorel.RenlaZa.SAT.SAT.DefinirFabricanteSAT(FabricanteSAT.Tanca).Sucesso);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("SAT_DESCONECTADO", null);
            if (criouArquivoFabricante)
                File.Delete(arquivoFabricante);
        }

        static string XmlVenda()
        {
            return new XElement("CFe", new XElement("infCFe", new XAttribute("versaoDadosEnt", "0.07"),
                new XElement("ide", new XElement("CNPJ", "16716114000172"), new XElement("signAC", "SGR-SAT SISTEMA DE GESTAO E RETAGUARDA DO SAT"), new XElement("numeroCaixa", "001")),
                new XElement("emit", new XElement("CNPJ", "08723218000186"), new XElement("IE", "149626224113"), new XElement("indRatISSQN", "N")),
                new XElement("dest"),
                new XElement("det", new XAttribute("nItem", 1),
                    new XElement("prod", new XElement("cProd", "1"), new XElement("xProd", "GASOLINA COMUM"), new XElement("NCM", "27101259"), new XElement("CFOP", "5656"),
                        new XElement("uCom", "L"), new XElement("qCom", "20.0000"), new XElement("vUnCom", "5.890"), new XElement("indRegra", "A")),
                    new XElement("imposto", new XElement("ICMS", new XElement("ICMS40", new XElement("Orig", "0"), new XElement("CST", "60"))))),
                new XElement("det", new XAttribute("nItem", 2),
                    new XElement("prod", new XElement("cProd", "7"), new XElement("xProd", "AGUA MINERAL"), new XElement("NCM", "22011000"), new XElement("CFOP", "5102"),
                        new XElement("uCom", "UN"), new XElement("qCom", "2.0000"), new XElement("vUnCom", "3.50"), new XElement("vDesc", "0.50"), new XElement("indRegra", "A")),
                    new XElement("imposto", new XElement("ICMS", new XElement("ICMS00", new XElement("Orig", "0"), new XElement("CST", "00"), new XElement("pICMS", "18.00"))))),
                new XElement("total"),
                new XElement("pgto", new XElement("MP", new XElement("cMP", "01"), new XElement("vMP", "130.00"))))).ToString(SaveOptions.DisableFormatting);
        }

        [Fact]
        public void EnviarDadosVenda_DevolveChaveEArquivoCFe()
        {
            RetornoSAT retorno = Melnorel.RenlaZa.SAT.SAT.EnviarDadosVenda(numeroSessao, codigoAtivacao, XmlVenda());

            Assert.True(retorno.IsValido, retorno.DescricaoRetorno);
            Assert.True(retorno.SucessoOperacao, retorno.DescricaoRetorno);
            Assert.Equal("06000", retorno.CodigoRetorno);
            Assert.Equal(OperacaoSAT.EnviarDadosVenda, retorno.OperacaoSAT);
            Assert.Equal(numeroSessao.ToString(), retorno.NumeroSessao);
            Assert.Matches(@"^CFe\d{44}$", retorno.ChaveAcessoCFe);
            // 20 x 5.89 + 2 x 3.50 - 0.50, as the device totals the items.
            Assert.Equal(124.30, retorno.ValorTotalCFe, 2);
            Assert.InRange(retorno.DataHoraEmissao, DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(1));

            XElement infCFe = XDocument.Parse(retorno.ArquivoCFeSAT).Root.Element("infCFe");
            Assert.Equal(retorno.ChaveAcessoCFe, infCFe.Attribute("Id").Value);
            Assert.Equal(retorno.AssinaturaQRCode, infCFe.Element("ide").Element("assinaturaQRCODE").Value);
            Assert.Equal("08723218000186", infCFe.Element("emit").Element("CNPJ").Value);
            Assert.Equal(2, infCFe.Elements("det").Count());
        }

        [Fact]
        public void EnviarDadosVenda_SATRecusaCodigoAtivacao_SemChave()
        {
            RetornoSAT retorno = Melnorel.RenlaZa.SAT.SAT.EnviarDadosVenda(numeroSessao, "00000000", XmlVenda());

            // A refusal is a valid reply (the queue records it as done) but not a sale.
            Assert.True(retorno.IsValido);
            Assert.False(retorno.SucessoOperacao);
            Assert.Equal("06001", retorno.CodigoRetorno);
            Assert.False(string.IsNullOrWhiteSpace(retorno.DescricaoRetorno));
            Assert.Null(retorno.ChaveAcessoCFe);
            Assert.Null(retorno.ArquivoCFeSAT);
        }

        [Fact]
        public void TesteFimAFim_DevolveChaveEArquivoCFe()
        {
            RetornoSAT retorno = Melnorel.RenlaZa.SAT.SAT.TesteFimAFim(numeroSessao, codigoAtivacao, XmlVenda());

            // The test reply has no error/alert field: CFe at 5, emission time at 6, key at 8.
            Assert.True(retorno.IsValido, retorno.DescricaoRetorno);
            Assert.True(retorno.SucessoOperacao, retorno.DescricaoRetorno);
            Assert.Equal("09000", retorno.CodigoRetorno);
            Assert.Matches(@"^CFe\d{44}$", retorno.ChaveAcessoCFe);
            Assert.Equal(retorno.ChaveAcessoCFe, XDocument.Parse(retorno.ArquivoCFeSAT).Root.Element("infCFe").Attribute("Id").Value);
        }

        [Fact]
        public void EnviarDadosVenda_SATAusente_RetornoInvalido()
        {
            Environment.SetEnvironmentVariable("SAT_DESCONECTADO", "1");

            RetornoSAT retorno = Melnorel.RenlaZa.SAT.SAT.EnviarDadosVenda(numeroSessao, codigoAtivacao, XmlVenda());

            // Not valid: the queue keeps the task to try again; the driver's message is the description.
            Assert.False(retorno.IsValido);
            Assert.False(retorno.SucessoOperacao);
            Assert.Contains("SAT", retorno.DescricaoRetorno);
            Assert.Null(retorno.ChaveAcessoCFe);
        }
    }
}
