using System;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Xunit;

namespace Melnorel.RenlaZa.Tests.POSWiFi
{
    /// <summary>
    /// Finishing of a TEF pre-sale of a POS terminal (Operacao.EfetivarPreVendaTEF), as the D-TEF
    /// terminal flow asks for it before answering the terminal, in a fresh database.
    /// </summary>
    public class PreVendaTEFTestes
    {
        private static readonly Lazy<DAO.ConexaoBancoDados> banco = new Lazy<DAO.ConexaoBancoDados>(() => BancoTeste.CriarBanco("e5_prevendatef"));

        [Fact]
        public void PreVendaNaoEfetivadaSemCaixaAbertoFicaComErroNaFinalizacao()
        {
            Sistema.ConfigurarSessao(new Melnorel.RenlaZa.Business.ConexaoBancoDados { Apelido = "e5_prevendatef", DadosConexao = banco.Value.DadosConexao, Senha = banco.Value.Senha });
            // The pre-sale as the payment step leaves it: paid, waiting to be finished.
            var preVenda = new PreVendaTEF { DataHoraCPU = DateTime.Now, NumeroTerminal = 1, Situacao = StatusPreVendaTEF.PagamentoEfetuado };
            Melnorel.RenlaZa.Business.DAO.Salvar(preVenda);

            // No till is open on PDV 1, so the sale cannot be effected.
            Melnorel.RenlaZa.POSWiFi.Business.Operacao.EfetivarPreVendaTEF(preVenda.Id, 1);

            Sistema.Sessao.Clear();
            preVenda = Melnorel.RenlaZa.Business.DAO.RecuperarUnico<PreVendaTEF>(preVenda.Id);
            // The terminal flow reads this flag to undo the card payment instead of printing receipts.
            Assert.True(preVenda.Finalizado);
            Assert.True(preVenda.ErroNaFinalizacao);
        }
    }
}
