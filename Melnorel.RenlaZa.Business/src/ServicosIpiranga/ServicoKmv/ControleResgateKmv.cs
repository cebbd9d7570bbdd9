/*
 * Redeems loyalty credits for a sale. DefinirResgateItens sets a flag when any item is eligible,
 * and ObterDadosResgateKmv builds the request with one entry and one new NSU per eligible item.
 * ProcessarRequisicaoResgateKmv then asks for the numeric password and queues a header row and
 * item rows as pending commands. It sends the request in a loop that renews NSUs or asks again for
 * the password, as the response processor requires. After a 2xx or a 422 response with a password
 * set, the pending rows are written in one transaction. On 2xx each returned NSU is mapped back to
 * its sale item, the redeemed amount is saved on that item, and the sale total is recalculated.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Data.Kmv_Json_Classes.Resgate;
using Iesi.Collections.Generic;
using System.Net.Http;
using System.Linq;

namespace Melnorel.RenlaZa.Business.ServicosIpiranga.ServicoKmv
{
	/// <summary>
	/// Instance fields carry state between calls, so DefinirResgateItens must run before
	/// ObterDadosResgateKmv, and ComunicacaoKmvIpiranga must be assigned before
	/// ProcessarRequisicaoResgateKmv sends anything.
	/// </summary>
	public class ControleResgateKmv : Utils.ControleKmv, IDisposable
	{
		/// <summary>
		/// Null means no password has been accepted; DefinirSenhaResgateKmv sets it to null before
		/// prompting, so null after that call means the operator confirmed cancelling.
		/// </summary>
		private string _senhaParaResgateKmv = null;
		/// <summary>
		/// Pending inserts for the redemption header and items; a new list is created on each
		/// ProcessarRequisicaoResgateKmv call and is executed only after an accepted response.
		/// </summary>
		private List<ComandoBD> _comandosDB = null;
		public ComunicacaoKmvIpiranga ComunicacaoKmvIpiranga = null;
		private string _cpfKmVantagens = null;
		private const int _idTipoPagamentoOutros = 3;
		/// <summary>
		/// Set only by DefinirResgateItens and read by PermiteExecutarResgate; it stays false until
		/// that method has run.
		/// </summary>
		private bool _vendaPossuiItemParaResgate = false;
		private bool disposedValue = false;

		public ControleResgateKmv ( List<Data.Kmv> produtosParticipantesKmv, string cpfKmVantagens )
			: base ( produtosParticipantesKmv )
		{
			_cpfKmVantagens = cpfKmVantagens;
		}

		public void ProcessarRequisicaoResgateKmv ( Data.Venda venda )
		{
			// Broad barcode check only; the stricter per-item filter in ObterDadosItensKmv can
			// still produce an empty cart, which the count check further down handles.
			DefinirResgateItens ( venda );
			if (! _vendaPossuiItemParaResgate )
			{
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK ( "A venda não possui itens que permitam o resgate de KMV." , TiposMensagem.Aviso );
				return;
			}

			try
			{
				_comandosDB = new List<ComandoBD> ();
				Data.Kmv_Json_Classes.Resgate.ResgateKmv dadosResgateKmv = ObterDadosResgateKmv ( venda );
				if (dadosResgateKmv == null)
				{
					Util.GerarLog ( TiposLog.KmVantagens , "Falha ao gerar dados para requisição de resgate para o cupom " + venda.Id.ToString () );
					return;
				}

				if ( dadosResgateKmv.Carrinho.Itens.Count == 0 )
				{
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK ( "A venda não possui itens que permitam o resgate de KMV." , TiposMensagem.Aviso );
					return;
				}

				// The password is asked for only once the payload exists and is then copied into
				// the consumer block, because ObterDadosCarrinho read the field before any
				// password was entered.
				DefinirSenhaResgateKmv ();
				if ( _senhaParaResgateKmv == null ) return;
				dadosResgateKmv.Carrinho.Consumidor.SenhaKmv = _senhaParaResgateKmv;

				// Reuses a stored record for the same sale and PDV when one exists and adds only
				// the missing item rows, so repeating a redemption for the sale does not queue a
				// second header.
				IppKmvResgate ippKmvResgate = GravarDadosKmvResgate ( venda , dadosResgateKmv );
				ProcessarRespostaResgateKmv processarRespostaResgateKmv = new ProcessarRespostaResgateKmv ( ippKmvResgate );
				HttpResponseMessage dadosResposta = new HttpResponseMessage ();
				// Runs at least once; the processor sets the two flags from each response, and
				// either one keeps the loop going.
				do
				{
					CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento ( "Enviando resgate de Km de vantagens" );
					// Flags are cleared before each send so that a value left by the previous
					// response cannot cause an extra round.
					processarRespostaResgateKmv.SolicitarSenhaNovamente = false;
					processarRespostaResgateKmv.RetentarEnviarResgateKmv = false;
					dadosResposta= ComunicacaoKmvIpiranga.ExecutarResgateKmv ( dadosResgateKmv ).GetAwaiter ().GetResult();
					processarRespostaResgateKmv.ProcessarRespostaKmv ( dadosResposta );
					// Before a resend every cart item gets a new NSU and the stored item rows are
					// updated to match, so no NSU already sent goes out again.
					if ( processarRespostaResgateKmv.RetentarEnviarResgateKmv || processarRespostaResgateKmv.SolicitarSenhaNovamente )
						AtualizarNsuItens ( dadosResgateKmv , ippKmvResgate );
					if ( processarRespostaResgateKmv.SolicitarSenhaNovamente )
						DefinirSenhaResgateKmv ();
					// A cancelled prompt leaves the field null; clearing the flag stops further
					// prompting, and the loop continues only if a plain retry was also requested.
					if ( _senhaParaResgateKmv == null )
						processarRespostaResgateKmv.SolicitarSenhaNovamente = false;
					else
						dadosResgateKmv.Carrinho.Consumidor.SenhaKmv = _senhaParaResgateKmv;
					CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento ();
				} while ( processarRespostaResgateKmv.RetentarEnviarResgateKmv || processarRespostaResgateKmv.SolicitarSenhaNovamente );

				// 422 is the HTTP Unprocessable Entity status; with it the pending rows may still
				// be saved but no discount is applied, while a 2xx status does both.
				if ( dadosResposta.IsSuccessStatusCode || dadosResposta.StatusCode.GetHashCode() == 422 )
				{
					// If the password prompt was cancelled inside the loop, the field is null here
					// and the queued header and item rows are discarded.
					if ( ! Util.IsNullOrEmpty ( _senhaParaResgateKmv ) )
						DAO.ExecutarComandosTransacionados ( _comandosDB );
					if ( dadosResposta.IsSuccessStatusCode )
						ProcessarResgateItensKmv ( dadosResgateKmv , dadosResposta , venda );
				}
			}
			catch ( Exception ex )
			{
				Util.GerarLog ( TiposLog.Geral , "Falha ao processar dados do cupom " + venda.Id.ToString () + " para envio de Resgate Kmv: " + Util.GetExceptionDetails ( ex ) );
			}
		}

		/// <summary>
		/// Collects every barcode of each item's product, plus the partner code of each fuel item
		/// whose code isn't blank, with cancelled items included. The flag is set when any
		/// participating entry of Tipo 2 for the current company matches one of these codes. For
		/// example, a product with two barcodes and one fuel line give three candidate codes.
		/// </summary>
		public void DefinirResgateItens ( Data.Venda venda )
		{
			List<string> codBarras = new List<string> ();
			foreach (ItemVenda item in venda.Itens)
			{
				if ( item.Produto != null)
				{
					foreach ( CodigoBarraProduto codBarra in item.Produto.CodigosBarras )
					{
						codBarras.Add ( codBarra.CodigoBarra );
					}
				}

				if ( item.Combustivel != null)
				{
					string codBarraCombustivel = ObterCodigoCombustivelIpiranga ( item.Combustivel.Id );
					if ( !Util.IsNullOrTrimEmpty ( codBarraCombustivel ) )
						codBarras.Add ( codBarraCombustivel );
				}
			}

			_vendaPossuiItemParaResgate = ProdutosParticipantesKmv.Any ( p => codBarras.Contains ( p.Produto ) && p.Tipo == 2 && p.Empresa_Id == Sistema.IdEmpresa );
		}

		/// <summary>
		/// Returns the same flag that DefinirResgateItens computes and also updates the shared
		/// field that ObterDadosResgateKmv later checks.
		/// </summary>
		public bool VendaPossuiItensParaResgate ( Data.Venda venda )
		{
			DefinirResgateItens ( venda );
			return _vendaPossuiItemParaResgate;
		}

		/// <summary>
		/// Returns null when PermiteExecutarResgate fails (without logging), when company parameter
		/// 286 is empty, or when building the payload throws; the caller logs null as a failure to
		/// build the request.
		/// </summary>
		public Data.Kmv_Json_Classes.Resgate.ResgateKmv ObterDadosResgateKmv ( Data.Venda venda)
		{
			if ( ! PermiteExecutarResgate () ) return null;
			string codigoPontoVendaAbadi = Sistema.LerParametroEmpresa ( 286 );
			if ( Util.IsNullOrEmpty ( codigoPontoVendaAbadi ) )
			{
				Util.GerarLog ( TiposLog.KmVantagens , "Código Ponto de Venda Abadi não definido! Não será possível realizar Resgate." );
				return null;
			}

			try
			{
				// The attendant's CPF on the sale is reduced to digits; if nothing is left, the
				// employee is reloaded from the session by Codigo and that record's number is used
				// instead.
				string cpfFuncionario = Util.ObterApenasNumeros ( venda.FuncionarioAtendente.NumeroCPFCNPJ ).ToString ();
				if ( Util.IsNullOrEmpty ( cpfFuncionario ) )
				{
					Data.Funcionario funcionario = Sistema.Sessao.QueryOver<Data.Funcionario> ().Where ( p => p.Codigo == venda.FuncionarioAtendente.Codigo ).List ().FirstOrDefault ();
					cpfFuncionario = Util.ObterApenasNumeros ( funcionario.NumeroCPFCNPJ ).ToString ();
				}

				// DataTerminal is the database server time with a literal Z added by the format
				// string, and no time-zone conversion is done; amounts are rounded to two
				// decimals.
				Data.Kmv_Json_Classes.Resgate.ResgateKmv dadosResgateKmv = new Data.Kmv_Json_Classes.Resgate.ResgateKmv ()
				{
					CodigoInternoIpirangaAbadi = Util.ToInt32 ( codigoPontoVendaAbadi ) ,
					CodigoPedido = venda.Id.ToString () ,
					TipoPagamento = _idTipoPagamentoOutros ,
					ValorTotal = Math.Round(venda.ValorTotalLiquido, 2),
					VipCpf = cpfFuncionario ,
					CodigoPdv = venda.Caixa.PDV.Id.ToString () ,
					DataTerminal = Sistema.ObterDataHoraAtualServidorFirebird().ToString ( "yyyy-MM-dd'T'HH:mm:ss'Z'" ),
					ValorDesconto = Math.Round(venda.ValorDescontoSubtotal, 2),
					Carrinho = ObterDadosCarrinho ( venda )
				};
				return dadosResgateKmv;
			}
			catch ( Exception ex )
			{
				Util.GerarLog ( TiposLog.KmVantagens , "Falha ao gerar dados para Resgate: " + Util.GetExceptionDetails ( ex ) );
				return null;
			}
		}

		/// <summary>
		/// Needs both the eligibility flag from DefinirResgateItens and a customer CPF that isn't
		/// blank.
		/// </summary>
		private bool PermiteExecutarResgate ()
		{
			return _vendaPossuiItemParaResgate && ! Util.IsNullOrTrimEmpty ( _cpfKmVantagens );
		}

		/// <summary>
		/// Loops until a valid password is accepted or the operator confirms cancelling. A non-OK
		/// prompt result asks for confirmation and prompts again on "no"; an OK result with invalid
		/// content shows the validation message and prompts again.
		/// </summary>
		public void DefinirSenhaResgateKmv ()
		{
			bool repetirProcesso = false;
			_senhaParaResgateKmv = null;
			do
			{
				RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.SolicitarDigitacaoSenha ( "Km de vantagens" ,
					"Resgatar quilômetros de vantagens?\r\nInforme a senha do cliente:" , false , 11 , false );
				if ( retorno.Resultado != TiposRetornoComunicacaoUsuario.OK )
				{
					repetirProcesso = ! CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao ( "Deseja realmente cancelar a operação?" ,
						TiposMensagem.Pergunta );
				}
				else
				{
					string senha = retorno.Conteudo.ToString ();
					if ( ValidarSenhaInformada ( senha ) )
					{
						this._senhaParaResgateKmv = retorno.Conteudo.ToString ();
						repetirProcesso = false;
					}
					else
					{
						repetirProcesso = true;
					}
				}
			} while ( repetirProcesso );
		}

		/// <summary>
		/// Rejects a blank entry and any entry with a non-digit character; for example "1234"
		/// passes, while "12a4" or "   " show a message and return false.
		/// </summary>
		private bool ValidarSenhaInformada ( string senha )
		{
			if ( Util.IsNullOrTrimEmpty ( senha) )
			{   CacheDados.ComunicacaoUsuario.ApresentarMensagemOK ( "Digite a senha do cliente!" , TiposMensagem.ValidacaoUsuario);
				return false;
			}
			else if ( ! senha.All ( char.IsDigit ) )
			{
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK ( "Senha incorreta.\r\nA senha para resgate deve ser numérica!",
					TiposMensagem.Erro );
				return false;
			}
			return true;
		}

		private IppKmvResgate GravarDadosKmvResgate (Data.Venda venda, Data.Kmv_Json_Classes.Resgate.ResgateKmv dadosResgateKmv )
		{
			IppKmvResgate ippKmvResgateLocalizar  = Sistema.Sessao.QueryOver<IppKmvResgate> ()
				.Where ( p => p.CodPedido == venda.Id && p.PdvId == venda.Caixa.PDV.Id).SingleOrDefault ();
			// An existing header is not queued again; only the item rows missing from its set are
			// queued as inserts.
			if ( ippKmvResgateLocalizar != null)
			{
				ippKmvResgateLocalizar.Itens = CarregarDadosIppKmvResgateItens ( venda , dadosResgateKmv , ippKmvResgateLocalizar );
				return ippKmvResgateLocalizar;
			}

			// The item inserts are queued inside CarregarDadosIppKmvResgateItens before the header
			// command below is added, so the list holds them ahead of the header insert.
			IppKmvResgate ippKmvResgateNovo = new IppKmvResgate
			{
        EmpresaId = Sistema.IdEmpresa,
        PdvId = venda.Caixa.PDV.Id,
				CodPedido = venda.Id,
				CpfConsumidor = dadosResgateKmv.Carrinho.Consumidor.Cpf ,
				DataInclusao = Sistema.ObterDataHoraAtualServidorFirebird() ,
				StatusProcessamento = "A"
			};
			ippKmvResgateNovo.Itens = CarregarDadosIppKmvResgateItens ( venda , dadosResgateKmv , ippKmvResgateNovo );

			_comandosDB.Add ( new ComandoBD
			{
				Objeto = ippKmvResgateNovo ,
				TipoComando = TipoComandoBD.Adicionar
			} );
			return ippKmvResgateNovo;
		}

		/// <summary>
		/// Starts from the record's existing item set, or a new ordered set when that set is empty.
		/// It adds one row per cart item not already present by sale-item id and partner code, and
		/// queues an insert for each row added. Each row copies the item's current NSU, which
		/// AtualizarNsuItens later renews.
		/// </summary>
		private Iesi.Collections.Generic.ISet<Data.IppKmvResgateItens> CarregarDadosIppKmvResgateItens ( Data.Venda venda , Data.Kmv_Json_Classes.Resgate.ResgateKmv dadosResgateKmv ,
			IppKmvResgate ippKmvResgate )
		{
			Iesi.Collections.Generic.ISet<Data.IppKmvResgateItens> ippKmvResgateItens = null;
			if ( ippKmvResgate.Itens.Count == 0)
				ippKmvResgateItens = new OrderedSet<IppKmvResgateItens> ();
			else
				ippKmvResgateItens = ippKmvResgate.Itens;

			foreach ( ResgateItens produtokmv in dadosResgateKmv.Carrinho.Itens )
			{
				// Example: if sale item 15 with the same partner code is already stored from an
				// earlier attempt, its cart entry adds neither a row nor a command.
				if ( ippKmvResgateItens.Any ( p => p.ItemVendaId == produtokmv.ItemVendaId && p.CodBarraIpp == produtokmv.CodigoInternoProdutoIpiranga ) )
					continue;

				IppKmvResgateItens ippKmvResgateItem = new IppKmvResgateItens
				{
					CodBarraIpp = produtokmv.CodigoInternoProdutoIpiranga ,
					ItemVendaId = produtokmv.ItemVendaId ,
					IppKmvResgate = ippKmvResgate,
					NsuOrigem = produtokmv.Resgate.NsuOrigem ,
					MsgKmv = null,
					CodigoErro = null ,
					StatusResgate = "A"
				};

				_comandosDB.Add ( new ComandoBD
				{
					Objeto = ippKmvResgateItem ,
					TipoComando = TipoComandoBD.Adicionar
				} );
        ippKmvResgateItens.Add ( ippKmvResgateItem );
			}

			return ippKmvResgateItens;
		}

		public Data.Kmv_Json_Classes.Resgate.Carrinho ObterDadosCarrinho ( Data.Venda venda)
		{
			// The consumer block takes the CPF passed to the constructor and whatever password the
			// field holds at this moment.
			Data.Kmv_Json_Classes.Resgate.Consumidor consumidor = new Data.Kmv_Json_Classes.Resgate.Consumidor ()
			{
				Cpf = _cpfKmVantagens ,
				SenhaKmv = _senhaParaResgateKmv
			};

			Data.Kmv_Json_Classes.Resgate.Carrinho carrinho = new Data.Kmv_Json_Classes.Resgate.Carrinho ()
			{
				Consumidor = consumidor ,
				Itens = ObterDadosItensKmv ( venda )
			};
			return carrinho;
		}

		/// <summary>
		/// An item is included only when ObterProdutoKmv with argument 2 returns an entry,
		/// ItemJaResgatado returns false, and the item isn't cancelled. Each included item gets its
		/// own new NSU and its total rounded to two decimals.
		/// </summary>
		public List<ResgateItens> ObterDadosItensKmv (Data.Venda venda )
		{
			List<ResgateItens> itensKmv = new List<ResgateItens> ();
			foreach (ItemVenda itemVenda in venda.Itens)
			{
				Data.Kmv produtoKmv = ObterProdutoKmv ( itemVenda , 2 );
				bool itemElegivelResgate = ( produtoKmv != null && ! ItemJaResgatado ( itemVenda.Id ) && ! itemVenda.Cancelado );
				if ( itemElegivelResgate )
				{
					ResgateItens resgateItens = new ResgateItens
					{
						CodigoInternoProdutoIpiranga = produtoKmv.Produto ,
						Nome = itemVenda.DescricaoItem ,
						Quantidade = itemVenda.Quantidade ,
						Valor = Math.Round(itemVenda.ValorTotal, 2),
						Resgate = ObterDadosResgate () ,
						ItemVendaId = itemVenda.Id
					};
					itensKmv.Add ( resgateItens );
				}
			}
			return itensKmv;
		}

		public Resgate ObterDadosResgate ()
		{
			return new Resgate
			{
				NsuOrigem = GerarNovoNsuOrigem () ,
				Resgatar = true
			};
		}

		/// <summary>
		/// Gives every cart item a new NSU and writes it onto the stored row for the same sale item.
		/// </summary>
		public void AtualizarNsuItens (Data.Kmv_Json_Classes.Resgate.ResgateKmv dadosResgate , IppKmvResgate ippKmvResgate )
		{
			foreach ( ResgateItens item in dadosResgate.Carrinho.Itens )
			{
				// The match uses the sale-item id and partner code, since stored rows may still
				// hold an NSU from an earlier attempt.
				IppKmvResgateItens ippKmvResgateItem = ippKmvResgate.Itens.Where ( p => p.ItemVendaId == item.ItemVendaId && p.CodBarraIpp == item.CodigoInternoProdutoIpiranga ).FirstOrDefault ();
				item.Resgate.NsuOrigem = GerarNovoNsuOrigem ();
				ippKmvResgateItem.NsuOrigem = item.Resgate.NsuOrigem;
			}
		}

		/// <summary>
		/// Runs only with a payload, a success status and a sale; a failure while reading or
		/// applying is logged, and the remaining returned items are skipped.
		/// </summary>
		private void ProcessarResgateItensKmv ( Data.Kmv_Json_Classes.Resgate.ResgateKmv dadosResgateKmv , HttpResponseMessage dadosResposta , Data.Venda venda )
		{
			if ( !( dadosResgateKmv != null && dadosResposta.IsSuccessStatusCode) || venda==null )
				return;
			try
			{
				// The body is read synchronously and deserialized; the NsuOrigem of each returned
				// product identifies the sale item it belongs to.
				string data= dadosResposta.Content.ReadAsStringAsync().GetAwaiter().GetResult();
				RetornoResgateKmv dadosRetorno = Util.ToObjectFromJson<RetornoResgateKmv> ( data );
				foreach (Data.Kmv_Json_Classes.ProdutosKmv item in dadosRetorno.ProdutosKmv)
				{
					int? itemVendaID = LocalizarItemVendaID ( item.NsuOrigem , dadosResgateKmv );
					ProcessarResgateItem ( venda , itemVendaID , item.ValorResgatado );
				}
				// The sale total is recalculated once, after every item adjustment has been saved.
				RecalcularValorTotalVenda( venda );
			}
			catch ( Exception e )
			{
				Util.GerarLog ( TiposLog.KmVantagens , "Erro ao aplicar descontos nos itens: " + Util.GetExceptionDetails ( e ) );
			}
		}

		/// <summary>
		/// Returns the sale-item id of the cart entry whose current NSU equals the returned one, or
		/// null when none matches, which ProcessarResgateItem then ignores.
		/// </summary>
		private int? LocalizarItemVendaID ( string NsuResgate , Data.Kmv_Json_Classes.Resgate.ResgateKmv dadosResgateKmv )
		{
			foreach ( ResgateItens itemVendaKmv in dadosResgateKmv.Carrinho.Itens )
			{
				if ( NsuResgate == itemVendaKmv.Resgate.NsuOrigem )
				{
					return itemVendaKmv.ItemVendaId;
				}
			}
			return null;
		}

		/// <summary>
		/// A missing id or amount leaves the sale unchanged; items with a surcharge take the
		/// surcharge path, and every other type, including none, takes the discount path.
		/// </summary>
		private void ProcessarResgateItem ( Data.Venda venda , int? itemVendaID, double? valorDescontoKmv )
		{
			if ( ! itemVendaID .HasValue) return;
			if ( ! valorDescontoKmv.HasValue) return;

			foreach ( ItemVenda itemvenda in venda.Itens )
			{
				if (itemvenda.Id == itemVendaID)
				{
					if ( itemvenda.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo)
						AplicarResgateItemComAcrescimo ( itemvenda , valorDescontoKmv );
					else
						AplicarResgateItemComDesconto ( itemvenda , valorDescontoKmv );
				}
			}
		}

		/// <summary>
		/// The redeemed amount first offsets the surcharge, and any remainder becomes a discount
		/// capped at the merchandise value. Example: total 11.00 with a 1.00 surcharge and 3.00
		/// redeemed gives merchandise 10.00 and desconto -2.00, so the item becomes a 2.00 discount
		/// with total 8.00. With 0.40 redeemed instead, the surcharge drops to 0.60 and the total
		/// to 10.60.
		/// </summary>
		private void AplicarResgateItemComAcrescimo (ItemVenda itemVenda, double? valorDescontoKmv )
		{
			List<ComandoBD> comandosBD = new List<ComandoBD> ();
			try
			{
				double valorAcrescimo = 0;
				double valorMercadoria = 0;
				valorAcrescimo = Math.Round(itemVenda.ValorDescontoAcrescimo, 2);
				valorMercadoria = Math.Round(itemVenda.ValorTotal - valorAcrescimo, 2);

				double desconto = Math.Round(valorAcrescimo - Math.Round(valorDescontoKmv.Value,2),2);
				if (desconto <= 0)
				{
					itemVenda.TipoDescontoAcrescimo = TiposDescontoAcrescimo.Desconto;
					// A redemption exactly equal to the surcharge sets the type to none, and the
					// branch below stores a zero adjustment with the total equal to the
					// merchandise value.
					if ( desconto == 0)
						itemVenda.TipoDescontoAcrescimo = TiposDescontoAcrescimo.Nenhum;
					// A redemption larger than surcharge plus merchandise is capped: the whole
					// merchandise value becomes the discount and the total becomes zero.
					if (valorMercadoria <= Math.Abs ( desconto ) )
					{
						itemVenda.ValorDescontoAcrescimo = valorMercadoria;
						itemVenda.PrecoEspecial = 0;
						itemVenda.ValorTotal = 0;
					}
					else
					{
						itemVenda.ValorDescontoAcrescimo = Math.Abs ( desconto );
						itemVenda.PrecoEspecial = Math.Round(valorMercadoria - itemVenda.ValorDescontoAcrescimo, 2);
						itemVenda.ValorTotal = itemVenda.PrecoEspecial;
					}
				}
				else
				{
					itemVenda.ValorDescontoAcrescimo = Math.Abs(desconto);
					itemVenda.PrecoEspecial = Math.Round(valorMercadoria + itemVenda.ValorDescontoAcrescimo, 2);
					itemVenda.ValorTotal = itemVenda.PrecoEspecial;
				}
				comandosBD.Add ( new ComandoBD { Objeto = itemVenda , TipoComando = TipoComandoBD.Atualizar } );
			}
			finally
			{
				// Runs in the finally block as its own transaction, so each item is saved as soon
				// as it is adjusted; if a step throws before the command is added, an empty list
				// is executed and the exception still reaches the caller's log.
				DAO.ExecutarComandosTransacionados ( comandosBD );
			}
		}


		/// <summary>
		/// Adds the redeemed amount to any existing discount, measured against the item's value
		/// before discount. Example: total 9.00 with a 1.00 discount and 3.00 redeemed gives base
		/// 10.00 and discount 4.00, so the total becomes 6.00. With 12.00 redeemed, the discount is
		/// capped at 10.00 and the total becomes 0.
		/// </summary>
		private void AplicarResgateItemComDesconto(ItemVenda itemVenda, double? valorDesc)
		{
			List<ComandoBD> comandosBD = new List<ComandoBD>();
			try
			{
				double valorDescontoCalc = 0;
				double vlrSemAcrescDesc = 0;
				valorDescontoCalc = itemVenda.ValorDescontoAcrescimo;
				vlrSemAcrescDesc = itemVenda.ValorTotal + valorDescontoCalc;
				double vlrFinalDesc = valorDescontoCalc + Math.Round(valorDesc.Value,2);
				itemVenda.TipoDescontoAcrescimo = TiposDescontoAcrescimo.Desconto;
				// The cap sets PrecoEspecial and ValorTotal to zero, so a large redemption never
				// produces a negative total.
				if (vlrSemAcrescDesc <= vlrFinalDesc)
				{
					itemVenda.ValorDescontoAcrescimo = vlrSemAcrescDesc;
					itemVenda.PrecoEspecial = 0;
					itemVenda.ValorTotal = 0;
				}
				 else
				{
					itemVenda.ValorDescontoAcrescimo = vlrFinalDesc;
					itemVenda.PrecoEspecial = Math.Round(vlrSemAcrescDesc - vlrFinalDesc, 2);
					itemVenda.ValorTotal = itemVenda.PrecoEspecial;
				}
				comandosBD.Add(new ComandoBD { Objeto = itemVenda, TipoComando = TipoComandoBD.Atualizar });
			}
			finally
			{
				DAO.ExecutarComandosTransacionados(comandosBD);
			}
		}


		/// <summary>
		/// Only clears and drops the pending command list; a second call does nothing because
		/// disposedValue is already set.
		/// </summary>
		protected virtual void Dispose ( bool disposing )
		{
			if ( ! disposedValue )
			{
				if ( disposing )
				{
					if ( ! Util.IsNullOrEmpty ( _comandosDB ) )
					{
						_comandosDB.Clear ();
						_comandosDB = null;
					}
				}
				disposedValue = true;
			}
		}

		public void Dispose ()
		{
			Dispose ( true );
		}

	}
}
