/*
 * The entities of Melnorel.RenlaZa.Data that share their names with classes of Melnorel.RenlaZa.Business:
 * where this part names one of them as a type it means the entity (its Business twins are named
 * through RenlaZa.Business. where called). Caixa keeps a local alias in each file, as CaixaRetaguarda.Produto.cs does.
 * The replication classes read the replicator's state (RegistroConexaoAtual, ComunicacaoRetaguarda, ...)
 * by its bare name, hence the using static of Replicador.
 */
extern alias outros;
global using Afericao = Melnorel.RenlaZa.Data.Afericao;
global using Banco = Melnorel.RenlaZa.Data.Banco;
global using Bico = Melnorel.RenlaZa.Data.Bico;
global using Bomba = Melnorel.RenlaZa.Data.Bomba;
global using CartaFrete = Melnorel.RenlaZa.Data.CartaFrete;
global using Cartao = Melnorel.RenlaZa.Data.Cartao;
global using CartaoMagnetico = Melnorel.RenlaZa.Data.CartaoMagnetico;
global using Cheque = Melnorel.RenlaZa.Data.Cheque;
global using Cliente = Melnorel.RenlaZa.Data.Cliente;
global using ComboMix = Melnorel.RenlaZa.Data.ComboMix;
global using Combustivel = Melnorel.RenlaZa.Data.Combustivel;
global using ContaCorrente = Melnorel.RenlaZa.Data.ContaCorrente;
global using Conveniado = Melnorel.RenlaZa.Data.Conveniado;
global using ECF = Melnorel.RenlaZa.Data.ECF;
global using Empresa = Melnorel.RenlaZa.Data.Empresa;
global using FormaPagamento = Melnorel.RenlaZa.Data.FormaPagamento;
global using Funcionario = Melnorel.RenlaZa.Data.Funcionario;
global using ManutencaoBico = Melnorel.RenlaZa.Data.ManutencaoBico;
global using NFCe = Melnorel.RenlaZa.Data.NFCe;
global using NFSe = Melnorel.RenlaZa.Data.NFSe;
global using PDV = Melnorel.RenlaZa.Data.PDV;
global using Pagamento = Melnorel.RenlaZa.Data.Pagamento;
global using Pessoa = Melnorel.RenlaZa.Data.Pessoa;
global using Produto = Melnorel.RenlaZa.Data.Produto;
global using Quitacao = Melnorel.RenlaZa.Data.Quitacao;
global using ReducaoZ = Melnorel.RenlaZa.Data.ReducaoZ;
global using ReplicacaoFalha = Melnorel.RenlaZa.Data.ReplicacaoFalha;
global using Requisicao = Melnorel.RenlaZa.Data.Requisicao;
global using Servico = Melnorel.RenlaZa.Data.Servico;
global using TarefaReplicacao = Melnorel.RenlaZa.Data.TarefaReplicacao;
global using ValorParametroIntegracaoSistema = Melnorel.RenlaZa.Data.ValorParametroIntegracaoSistema;
global using Veiculo = Melnorel.RenlaZa.Data.Veiculo;
global using Venda = Melnorel.RenlaZa.Data.Venda;
global using TipoRegistroEvento = outros::Melnorel.RenlaZa.DAO.TipoRegistroEvento;
global using static Melnorel.RenlaZa.Replicador.Business.Replicador;
