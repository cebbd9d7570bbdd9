using System;
using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data.Enum;
using Xunit;

namespace Melnorel.RenlaZa.Tests.Business
{
    /// <summary>
    /// The fiscal document of a sale as the till reads it back, in a new database.
    /// </summary>
    public class DocumentosFiscaisTestes
    {
        [Fact]
        public void UltimosLancamentosDoCaixaTrazemAVendaComSuaNFCe()
        {
            var banco = BancoTeste.CriarBanco("e4_ultimoslancamentos");
            Sistema.ConfigurarSessao(new Melnorel.RenlaZa.Business.ConexaoBancoDados { Apelido = "e4_ultimoslancamentos", DadosConexao = banco.DadosConexao, Senha = banco.Senha });

            var caixa = new Data.Caixa { DataMovimento = DateTime.Today, Turno = 1, DataHoraAberturaCPU = DateTime.Now };
            Melnorel.RenlaZa.Business.DAO.Salvar(caixa);
            var nfce = new Data.NFCe { Numero = 123, NumeroIdentificacaoDocumento = 123, Serie = "1", DataHoraCPUEncerramento = DateTime.Now, SituacaoAutorizacaoGeracao = SituacoesAutorizacaoGeracaoNFCe.Autorizada };
            Melnorel.RenlaZa.Business.DAO.Salvar(nfce);
            Melnorel.RenlaZa.Business.DAO.Salvar(new Data.Venda { Caixa = caixa, DocumentoFiscal = nfce, Situacao = SituacoesVenda.Finalizada, DataHoraInicioOperacaoCPU = DateTime.Now, ValorTotalLiquido = 50 });
            Sistema.Sessao.Clear();

            // The "last entries" screen of the till lists the sales of the open register with the
            // kind of their fiscal document, read from DOCUMENTO_FISCAL.TIPO_DOCUMENTO.
            var venda = Venda.RecuperarVendasCaixaTelaUltimosLancamentos(caixa, true).Single();

            Assert.Equal(TiposDocumentoFiscal.NFCe, venda.TipoDocumentoFiscal);
            Assert.Equal(123, venda.DocumentoFiscal.NumeroIdentificacaoDocumento);
        }

        [Fact]
        public void CSTDoItemDaNFCeVemDosCodigosCTeCTODoProduto()
        {
            // CT 1 (taxed) and CTO 0 (national) give CST 000; CT 2 (tax substitution, as fuel)
            // gives 060; CT 4 (not taxed) with CTO 2 gives 241.
            Assert.Equal("000", Fiscal.ObterCSTItemNF(1, 0));
            Assert.Equal("060", Fiscal.ObterCSTItemNF(2, 0));
            Assert.Equal("241", Fiscal.ObterCSTItemNF(4, 2));
        }
    }
}
