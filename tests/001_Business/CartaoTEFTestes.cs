using System;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Xunit;

namespace Melnorel.RenlaZa.Tests.Business
{
    /// <summary>
    /// Look-up of a card payment by card BIN and TEF NSU (Cartao.RecuperarPagamentoCartao), which the
    /// administrative SiTef operations of the till use to undo the payment, in a fresh database.
    /// </summary>
    public class CartaoTEFTestes
    {
        [Fact]
        public void PagamentoCliSiTefEncontradoPeloBinENSU()
        {
            var banco = BancoTeste.CriarBanco("e5_cartaotef");
            Sistema.ConfigurarSessao(new Melnorel.RenlaZa.Business.ConexaoBancoDados { Apelido = "e5_cartaotef", DadosConexao = banco.DadosConexao, Senha = banco.Senha });
            // A card payment as the CliSiTef payment step records it.
            var detalhe = new DetalhePagamentoCartao { BinCartao = 451416, NSUSistemaTEF = "004567", TipoTEF = TiposTEF.CliSiTef, DataHoraTransacao = DateTime.Now };
            Melnorel.RenlaZa.Business.DAO.Salvar(detalhe);
            Sistema.Sessao.Clear();

            DetalhePagamentoCartao encontrado = Melnorel.RenlaZa.Business.Cartao.RecuperarPagamentoCartao(451416, "004567", TiposTEF.CliSiTef);

            Assert.NotNull(encontrado);
            Assert.Equal(detalhe.Id, encontrado.Id);
        }
    }
}
