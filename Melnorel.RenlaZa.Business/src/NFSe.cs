/*
 * Issues and cancels service invoices (NFS-e) for sales through a remote SOAP web service, keeps
 * the local NFS-e records and their alert state in step with what the municipality reports, and
 * prints the provisional receipt. Inicializar must run first: it loads the city and its NFS-e
 * parameters and picks the client key, the production or homologation environment and the
 * per-thread connection map that every web-service call relies on. Emission, status query and
 * cancellation each build an XML document, send it through acionarWebServiceInvoicy, parse the
 * reply in extrairDadosNFSeRetornadosWS, map the status code with analisarCodigoSituacaoNFSe and
 * persist through salvarNFSe. salvarNFSe reschedules the next status query and refreshes three
 * static lists of note ids in alert, which the message and id-list methods read. RPS numbers are
 * drawn from and written back to a back-office database, with retries, and offline contingency
 * covers network failures.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using System.Globalization;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using System.Net;
using System.Threading;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using NHibernate;
using NHibernate.Criterion;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.ImpressoraNaoFiscal;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.Business.WSInvoicyRecepcao;

using Dados = Melnorel.RenlaZa.Data;


namespace Melnorel.RenlaZa.Business
{
   /// <summary>
   /// Static, so every field below is process-wide and shared by all callers and threads; only the
   /// connection map is guarded by a lock.
   /// </summary>
   public static class NFSe
   {
      /// <summary>
      /// Two partner keys; acionarWebServiceInvoicy sends one of them as EmpPK in every request
      /// header, chosen by Sistema.UsarNovaChaveParceiroBeltaroInvoiCy.
      /// </summary>
      private static string chaveParceiroInvoicyMelnorel = "CHAVE_PARCEIRO_INVOICY_1";
      private static string chaveParceiroInvoicyBeltaro = "CHAVE_PARCEIRO_INVOICY_2";
      /// <summary>
      /// Client key set by Inicializar, from the registration certificate or, in development mode,
      /// from fixed values chosen by the registration serial number. gerarHashMD5 puts it in front
      /// of each document before hashing, and a blank key stops initialization.
      /// </summary>
      private static string chaveClienteInvoicy;

      /// <summary>
      /// Emitter's city. Its IBGE code fills cMun, cMunIncidencia and ItemcMunIncidencia in the RPS
      /// XML, and VerificarNecessidadeReterISS compares it with the taker's city. Inicializar
      /// resets it to null before each lookup.
      /// </summary>
      private static Cidade cidade = null;
      /// <summary>
      /// Parameters of the emitter's municipality: NFS-e pattern, sequential numbering, conversion
      /// deadline and ISS retention rules. Many methods dereference it without a null check, so
      /// they require a successful Inicializar.
      /// </summary>
      private static ParametroNFSe parametroNFSeCidade;

      /// <summary>
      /// One SOAP proxy per managed thread id, created lazily by obterConexaoWS under a lock on
      /// this dictionary. Inicializar creates the dictionary once and keeps it on later runs.
      /// </summary>
      private static Dictionary<Int32, recepcao> conexaoWS_PorThread = null;
      
      private static readonly int codigoNotaAutorizada = 100;   // Código na tabela de retorno da prefeitura para eventos autorizados

      /// <summary>
      /// Selects production (tpAmb 1) or homologation (tpAmb 2) in every XML built here. It also
      /// sets the endpoint of newly created proxies and picks the XPaths read from CampinasLocalWeb
      /// replies.
      /// </summary>
      private static Boolean ambienteProducao = false;

      /// <summary>
      /// Ids of notes still not sent to the web service more than
      /// qtdHorasAlertaRPSParadoEmContingenciaOffline hours after closing.
      /// AtualizarControleNotasContingencia keeps this list and the next two so that a note sits in
      /// at most one of them.
      /// </summary>
      private static List<Int32> idsRPSsEmSituacaoAlerta_ContingenciaOffline = null;
      /// <summary>
      /// Ids of notes still waiting for the municipality more than
      /// qtdHorasAlertaRPSNaoProcessadoPrefeitura hours after closing.
      /// </summary>
      private static List<Int32> idsRPSsEmSituacaoAlerta_NaoProcessadosPelaPrefeitura = null;
      /// <summary>
      /// Ids of notes whose rejection contradicts the sale: an emission rejected on a finished
      /// sale, or a cancellation rejected on a cancelled sale.
      /// </summary>
      private static List<Int32> idsRPSsEventosContingenciaRejeitados = null;

      /// <summary>
      /// Tempo (em horas) em que a nota fica parada como RPS sem ser autorizado
      /// </summary>
      private static Double qtdHorasAlertaRPSParadoEmContingenciaOffline = 2;      // Valor fixo (somente em contingência off-line - ninguém recebeu autorização da prefeitura)

      /// <summary>
      /// Tempo (em horas) em que a nota fica parada aguardando autorização
      /// </summary>
      private static Double qtdHorasAlertaRPSNaoProcessadoPrefeitura = 10;         // 70% do prazo para o RPS ser convertido em NFe (em horas) - dado recuperado do parâmetro de NFSe da prefeitura

      /// <summary>
      /// Tempo em que a nota fica parada aguardando autorização (para mensagem)
      /// </summary>
      private static Double qtdTempoAlertaRPSNaoProcessadoPrefeituraParaMsg = 10;  // para mensagem
      /// <summary>
      /// Inicializar recomputes this unit together with
      /// qtdTempoAlertaRPSNaoProcessadoPrefeituraParaMsg. Both only feed alert messages, while the
      /// threshold itself stays in qtdHorasAlertaRPSNaoProcessadoPrefeitura.
      /// </summary>
      private static String nomeUnidadeTempoAlertaParaMsg = "horas";               // Unidade do tempo para mensagem ("horas" ou "dias")

      /// <summary>
      /// Time of the last failed web-service call. acionarWebServiceInvoicy sets it back to
      /// DateTime.MinValue whenever a call returns, and TratarRPSsContingencia skips its sweep for
      /// five minutes after a failure.
      /// </summary>
      private static DateTime dataHoraErroAcessoWSInvoicy = DateTime.MinValue;
      /// <summary>
      /// Start of the last TratarRPSsContingencia sweep, used to ignore calls that arrive less than
      /// 15 seconds later.
      /// </summary>
      private static DateTime dataHoraUltimoTratamentoRPSContingencia = DateTime.MinValue;
                  
      /// <summary>
      /// Set once iniciarControleNotasSituacaoAlerta has rebuilt the alert lists from the database;
      /// it is never reset, so later calls do nothing.
      /// </summary>
      private static Boolean controleNotasSituacaoAlertaIniciado = false;

      /// <summary>
      /// Prepares the class for NFS-e work and returns false, with a user message in msg, when
      /// emission must stay disabled. The steps run in a fixed order: city and parameters, alert
      /// thresholds, client key, backup folders, tax regime, pending RPS number, printer,
      /// environment, connection map, remote check of the next RPS number, then the one-time
      /// scheduling migration. Most steps are skipped once resultado is false, so msg keeps the
      /// first failure met. A true result may still carry a notice in msg about homologation.
      /// </summary>
      public static Boolean Inicializar(out String msg)
      {
         msg = null;

         // The lists are created only when missing, so ids gathered before a repeated Inicializar
         // survive it.
         if ( idsRPSsEmSituacaoAlerta_ContingenciaOffline == null )
         {
            idsRPSsEmSituacaoAlerta_ContingenciaOffline = new List<int>();
         }
         if ( idsRPSsEmSituacaoAlerta_NaoProcessadosPelaPrefeitura == null )
         {
            idsRPSsEmSituacaoAlerta_NaoProcessadosPelaPrefeitura = new List<int>();
         }
         if ( idsRPSsEventosContingenciaRejeitados == null )
         {
            idsRPSsEventosContingenciaRejeitados = new List<int>();
         }
         
         // Cleared first so that a failed lookup below leaves no city or parameters from an
         // earlier run.
         cidade = null;
         parametroNFSeCidade = null;

         Boolean resultado = true;
                  
         if (resultado)
         {
            cidade = CidadePais.RecuperarCidadePorId(Sistema.Registro.CidadeId);
            // Parameters are looked up only for a city with a positive Id. A missing row, or a
            // pattern of NaoDefinido, disables NFS-e.
            if (cidade != null && cidade.Id > 0)
            {
               parametroNFSeCidade = recuperarParametroNFSeCidade(cidade);
            }
            if (cidade == null || parametroNFSeCidade == null || parametroNFSeCidade.PadraoNFSe == PadroesNFSe.NaoDefinido)
            {
               resultado = false;
               msg = 
"Não será possível emitir Nota Fiscal Eletrônica de Serviço (NFS-e), pois não há parametrização para o município.\r\n\r\n" +
"Para emitir NFS-e, por favor, entre em contato com o suporte técnico.";
            }

            // In development mode with the GovDigital pattern, the city is replaced after the
            // parameters are loaded. The parameters therefore still belong to the registered city,
            // while city-based XML fields use the replacement.
            if (Sistema.ModoDesenvolvimento && parametroNFSeCidade != null && parametroNFSeCidade.PadraoNFSe == PadroesNFSe.GovDigital)
            {
               cidade = CidadePais.RecuperarCidadePorCodigoIBGE(4800, "SP");   // Força ser São Paulo caso esteja desenvolvendo para prefeituras que ainda não estão em ambiente de teste para testar rotinas que usam o cadastro de cidade
            }
         }

         // Evita que as rotinas abaixo sejam executadas no RenlaZa.NET
         if (CacheDados.ExecutandoAplicativoPDA)
         {
            // The PDA build stops here with only city and parameters loaded, so the key,
            // environment and connection map are never set there.
            return resultado;
         }

         if (resultado)
         {
            qtdHorasAlertaRPSNaoProcessadoPrefeitura = 10;               // 70% do prazo para o RPS ser convertido em NFe (em horas)
            nomeUnidadeTempoAlertaParaMsg = "horas";
            // Example: a deadline of 5 days gives 5 × 24 × 0.7 = 84 hours. A deadline of 0 keeps
            // the fixed 10 hours.
            if (parametroNFSeCidade != null && parametroNFSeCidade.PrazoConversaoRPS > 0)
            {
               qtdHorasAlertaRPSNaoProcessadoPrefeitura = parametroNFSeCidade.PrazoConversaoRPS * 24 * (70.0 / 100.0);   // 70% do prazo para o RPS ser convertido em NFe (em horas)
            }
            // Above 72 hours the message shows whole days, rounded down, so 84 hours becomes 3
            // dias. A 4-day deadline gives 67.2 hours, which stays 67.2 horas.
            if (qtdHorasAlertaRPSNaoProcessadoPrefeitura > 72)
            {
               qtdTempoAlertaRPSNaoProcessadoPrefeituraParaMsg = (int)Math.Floor(qtdHorasAlertaRPSNaoProcessadoPrefeitura / 24);
               nomeUnidadeTempoAlertaParaMsg = "dias";
            }
            else
            {
               qtdTempoAlertaRPSNaoProcessadoPrefeituraParaMsg = qtdHorasAlertaRPSNaoProcessadoPrefeitura;
               nomeUnidadeTempoAlertaParaMsg = "horas";
            }
         }

         // Development mode picks the client key by comparing the digits of the registration
         // serial number with fixed values, and one of those values also overrides the company
         // CNPJ. Outside development mode the key comes from the registration certificate.
         if (CacheDados.ModoDesenvolvimento)
         {
            if (Util.ObterApenasNumeros(Sistema.Registro.NumeroSerieRegistroPdv) == "00000000000191")
            {
               chaveClienteInvoicy = "CHAVE_CLIENTE_INVOICY_1";
            }
            else if (Util.ObterApenasNumeros(Sistema.Registro.NumeroSerieRegistroPdv) == "00000000000272")
            {
               chaveClienteInvoicy = "CHAVE_CLIENTE_INVOICY_2";
            }
            else if (Util.ObterApenasNumeros(Sistema.Registro.NumeroSerieRegistroPdv) == "00000000000353")
            {
               chaveClienteInvoicy = "CHAVE_CLIENTE_INVOICY_3";
            }
            else if (Util.ObterApenasNumeros(Sistema.Registro.NumeroSerieRegistroPdv) == "00000000000434")
            {
               chaveClienteInvoicy = "CHAVE_CLIENTE_INVOICY_4";
               Sistema.CNPJEmpresa = "01001001000113";
            }
            else 
            {
               chaveClienteInvoicy = "CHAVE_CLIENTE_INVOICY_5";
            }
         }
         else
         {
            chaveClienteInvoicy = Sistema.Registro.ChaveClienteInvoicy_NFCe;
         }

         // Checked after both branches, so a blank key from either source stops initialization.
         if (resultado && Util.IsNullOrTrimEmpty(chaveClienteInvoicy))
         {
            resultado = false;
            msg = 
"Não será possível emitir Nota Fiscal Eletrônica de Serviço (NFS-e), pois a chave de comunicação com o sistema InvoiCy não está preenchida no certificado do sistema.\r\n\r\n" +
"Por favor, solicite à Melnorel o preenchimento dessa informação e a renovação do certificado.";
         }

         // fazerBackupsXML writes into the folders this check confirms.
         if (resultado && !DocumentoFiscal.VerificarConfiguracaoDiretoriosBackupXML())
         {
            resultado = false;
            msg = "Não será possível emitir Nota Fiscal Eletrônica de Serviço (NFS-e), pois não foram configurados os diretórios para backup dos documentos eletrônicos (XMLs).";
         }

         // montarXMLSolicitacaoGeracaoNota dereferences the current regime for OptSN, so emission
         // cannot start without one.
         if (resultado && Sistema.ObterRegimeTributarioAtual() == null)
         {
            resultado = false;
            msg = "Não será possível emitir Nota Fiscal Eletrônica de Serviço (NFS-e), pois não foi configurado o regime tributário da empresa.";
         }
                  
         if (resultado)
         {
            // A positive NumeroProximoRPS profile value is a manual correction of the next number.
            // It is written to the back-office table, inserting the row when the CNPJ has none,
            // and the profile is then reset to 0 so the correction applies only once. If writing
            // fails, the profile keeps its value and NFS-e stays off.
            ValorPerfil valorPerfil = Perfil.RecuperarValorPerfilCobertura(PerfisLogicos.NumeroProximoRPS);
            if (valorPerfil != null)
            {
               long proximoNumeroRPS = Util.ToInt64(valorPerfil.Valor);

               if (proximoNumeroRPS > 0)
               {
                  if (gravarNumeroRPS_PFWin(proximoNumeroRPS, true))
                  {
                     // Limpa parametro
                     Perfil.AtualizarValorPerfil(PerfisLogicos.NumeroProximoRPS, 0, String.Empty);
                  }
                  else
                  {
                     resultado = false;
                     msg = "Não foi possível atualizar o número do próximo RPS a ser emitido.\r\nPor favor, verifique a comunicação com o PFWin.\r\n\r\nEnquanto essa comunicação não estiver funcionando, a emissão de Notas Fiscais Eletrônicas de Serviço (NFS-e) ficará desativada.";
                  }
               }
            }
         }

         // Printer setup runs only when the non-fiscal printer is not already configured. A
         // TipoComunicacaoImpressoraNaoFiscal of 0 means none is set, which is fatal outside
         // development mode.
         if (resultado && !ComunicacaoImpressoraNaoFiscal.ImpressoraConfigurada)
         {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Inicializando comunicação com a impressora");

            Int32 tipoTef = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TipoComunicacaoImpressoraNaoFiscal));
            Util.GerarLog(TiposLog.NFSe, "Obteve tipo de comunicação com a impressora não fiscal: " + tipoTef.ToString());
            if (tipoTef == 0)
            {
               if (!CacheDados.ModoDesenvolvimento)
               {
                  msg = "A impressão da NFS-e é obrigatória. Por favor, configure uma impressora não-fiscal.";
                  resultado = false;
               }
            }
            else
            {
               ResultadoMetodo resultadoImpressora = ComunicacaoImpressoraNaoFiscal.IniciarComunicacaoImpressoraNaoFiscal();
               if (resultadoImpressora.Sucesso)
               {
                  Util.GerarLog(TiposLog.NFSe, "NFS-e: Iniciou comunicação com a impressora não fiscal.");
               }
               else
               {
                  msg = "Não foi possível iniciar comunicação com a impressora não fiscal.";
                  if (!Util.IsNullOrTrimEmpty(resultadoImpressora.Mensagem))
                  {
                     msg += "\r\n\r\n" + resultadoImpressora.Mensagem;
                  }
                  Util.GerarLog(TiposLog.NFSe, msg);
                  resultado = false;
               }
            }

            // A printer failure is forgiven when a non-console ECF is current, because
            // ImprimirComprovanteNota then prints on the ECF instead. msg is cleared so that no
            // error is shown.
            if (!resultado && ComunicacaoECF.DadosECFAtual !=  null && !ComunicacaoECF.Console)
            {
               msg = String.Empty;
               resultado = true;
            }
         }

         // Production is chosen only when none of these applies: development mode, the PAF-ECF
         // flag, a user logged in to the checked domain, or a virtual machine. The last two leave
         // a notice in msg while resultado stays true.
         if (resultado)
         {
            if (CacheDados.ModoDesenvolvimento || CacheDados.PafEcfGeral)
            {
               ambienteProducao = false;
            }
            else if (Util.VerificarUsuarioLogadoEmDominioMelnorel())
            {
               msg = "A NFS-e está sendo iniciada em ambiente de homologação, pois o sistema está sendo executado por usuário logado no domínio MELNOREL.";
               ambienteProducao = false;
            }
            else if (Util.VerificarSistemaRodandoEmMaquinaVirtual())
            {
               msg = "A NFS-e está sendo iniciada em ambiente de homologação, pois o sistema está sendo executado em uma máquina virtual.";
               ambienteProducao = false;
            }
            else
            {
               ambienteProducao = true;
            }
         }

         // Outside development mode, a nfseproducao.cfg file in the executable folder that was
         // created on the current day forces production and warns the user. This check runs even
         // when an earlier step failed, and a file created on an earlier day is ignored.
         if (!Sistema.ModoDesenvolvimento && !ambienteProducao)
         {
            String nomeArquivoEmProducao = Path.Combine(Util.PastaExecutavel, "nfseproducao.cfg");
            if (File.Exists(nomeArquivoEmProducao))
            {
               if (File.GetCreationTime(nomeArquivoEmProducao).Date == DateTime.Today)
               {
                  Util.GerarLog(TiposLog.NFSe, "Encontrou arquivo 'nfseproducao.cfg' criado hoje.");
                  ambienteProducao = true;
                  CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC("CUIDADO! O sistema está configurado para emitir NFS-e em ambiente de PRODUÇÃO!");
               }
            }
         }

         if (resultado)
         {
            // The connection map must exist before any web-service call, including the check just
            // below.
            if (conexaoWS_PorThread == null)
            {
               conexaoWS_PorThread = new Dictionary<Int32, recepcao>();
            }
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Validando configuração de numeração das notas de serviço");
            
            // Confirms that the back-office next number can be read and is not yet known to the
            // web service. This is the first web-service call of a session.
            if (!verificarExistenciaProximoNumeroSerieRPS_Invoicy(out msg))
            {
               resultado = false;
            }
         }

         if (resultado)
         {
            // Runs last, so the migration happens only once NFS-e is known to be usable.
            tratarMigracaoDataHoraProximaConsultaSituacao();
         }

         CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
         
         return resultado;
      }

      /// <summary>
      /// Exposes ExigirNumeracaoSequencial. It requires a successful Inicializar, since
      /// parametroNFSeCidade is dereferenced without a check.
      /// </summary>
      public static Boolean PermitirTrocarNumeroRPSRejeitado()
      {
         return parametroNFSeCidade.ExigirNumeracaoSequencial;
      }

      /// <summary>
      /// One-time migration that gives every pending note without DataHoraProximaConsultaSituacao a
      /// scheduled check. Without it, TratarRPSsContingencia would skip such notes unless they are
      /// NaoEmitido. The general-information flag set to 1 at the end makes later calls return at
      /// once.
      /// </summary>
      private static void tratarMigracaoDataHoraProximaConsultaSituacao()
      {
         if (Util.ToInt32(Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.DataHoraProximaConsultaSituacaoNFSe)) == 1)
         {
            return;
         }

         ICriteria criteria = Sistema.Sessao.CreateCriteria<Dados.NFSe>();
         criteria.Add(Restrictions.IsNull("DataHoraProximaConsultaSituacao"));
         // Pending means emission not yet sent or waiting for the municipality, or cancellation
         // waiting for the web service or the municipality.
         criteria.Add(new Disjunction()
            .Add(Restrictions.Eq("SituacaoProcessamentoRPSNumerica", (Int16)SituacoesProcessamentoRPS.NaoEmitido))
            .Add(Restrictions.Eq("SituacaoProcessamentoRPSNumerica", (Int16)SituacoesProcessamentoRPS.AguardandoProcessamento))
            .Add(Restrictions.Eq("SituacaoCancelamentoNFSeNumerica", (Int16)SituacoesCancelamentoNFSe.AguardandoProcessamento))
            .Add(Restrictions.Eq("SituacaoCancelamentoNFSeNumerica", (Int16)SituacoesCancelamentoNFSe.EmProcessamentoPelaPrefeitura))
         );
         criteria.AddOrder(new Order("Id", true));
         List<Dados.NFSe> list = criteria.List<Dados.NFSe>().ToList<Dados.NFSe>();

         if (!Util.IsNullOrEmpty(list))
         {
            List<ComandoBD> comandosBD = new List<ComandoBD>();
            // preencherDataHoraProximaConsulta may also set the schedule to null for notes older
            // than the contingency period. Updates are committed in transactions of 50, and the
            // remainder after the loop.
            foreach(Dados.NFSe nfse in list)
            {
               Dados.NFSe nfseEditar = nfse;
               preencherDataHoraProximaConsulta(ref nfseEditar);
               comandosBD.Add(new ComandoBD(nfseEditar, TipoComandoBD.Atualizar));

               if (comandosBD.Count >= 50)
               {
                  DAO.ExecutarComandosTransacionados(comandosBD);
                  comandosBD.Clear();
               }
            }

            DAO.ExecutarComandosTransacionados(comandosBD);
         }

         Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.DataHoraProximaConsultaSituacaoNFSe, "1");
      }

      /// <summary>
      /// Finds the parameter row by the city's IBGE code. With SetMaxResults(1), UniqueResult
      /// returns one row or null even if the code appears more than once.
      /// </summary>
      private static ParametroNFSe recuperarParametroNFSeCidade(Cidade cidade)
      {
         ICriteria criteria = Sistema.Sessao.CreateCriteria<ParametroNFSe>();
         criteria.Add(Restrictions.Eq("CodigoMunicipioIBGE", CidadePais.ObterCodigoCidadeUFIBGE(cidade)));
         criteria.SetMaxResults(1);

         return criteria.UniqueResult<ParametroNFSe>();
      }

      /// <summary>
      /// Returns this thread's SOAP proxy, creating and registering it on first use, so no two
      /// threads share an instance. The endpoint is fixed when the proxy is created, so a later
      /// change of ambienteProducao affects only threads that have no proxy yet. The timeout is
      /// read again from the profile on every call; a value of 30 becomes 30000 ms. The map must
      /// already exist, which Inicializar ensures.
      /// </summary>
      private static recepcao obterConexaoWS()
      {
         Int32 threadAtual = Thread.CurrentThread.ManagedThreadId;
         recepcao objWebService;
         // The lock covers only lookup and insertion; each thread then uses its proxy outside the
         // lock.
         lock (conexaoWS_PorThread)
         {
            if (conexaoWS_PorThread.ContainsKey(threadAtual))
            {
               objWebService = conexaoWS_PorThread[threadAtual];
            }
            else
            {
               // Estabelece a conexão com o Web Service
               objWebService = new recepcao();

               if (ambienteProducao)
               {
                  objWebService.Url = "https://nfse.invoicy.com.br/arecepcao.aspx";
               }
               else
               {
                  objWebService.Url = "https://homolog.invoicy.com.br/arecepcao.aspx";
               }

               conexaoWS_PorThread.Add(threadAtual, objWebService);
            }
         }
         
         // Timeout definido de acordo com o parâmetro usado (o sistema interpreta em milisegundos)
         objWebService.Timeout = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NFSeTimeoutConexaoWSInvoicy)) * 1000;

         return objWebService;
      }

      /// <summary>
      /// Public entry point for emission. AtualizarSituacaoRPS also uses the same private method to
      /// send RPSs left in offline contingency.
      /// </summary>
      public static Boolean SolicitarAutorizacaoRPS(Dados.Venda venda, out String msgErro)
      {
         return enviarSolicitacaoAutorizacaoRPS(venda, out msgErro);
      }

      /// <summary>
      /// Emits or resends the RPS for a sale and stores the resulting NFSe. A sale whose document
      /// already has a positive RPS number is a resend (reimprimir): its number and series are
      /// reused, no new number is drawn and no offline contingency applies. Otherwise a number is
      /// drawn from the back office with increment and checked against local notes. When a new
      /// emission fails after the web-service call, the drawn number is written back so it can be
      /// used again. The return value tells the caller whether the sale may go on.
      /// </summary>
      private static Boolean enviarSolicitacaoAutorizacaoRPS(Dados.Venda venda, out String msgErro)
      {
         Boolean reimprimir = false;
         Int64 proximoNumeroRPS = 0;         
         String serie = obterSerieRPS();

         if (venda.DocumentoFiscal != null && venda.DocumentoFiscal is Dados.NFSe && ((Dados.NFSe)venda.DocumentoFiscal).NumeroRPS > 0)
         {
            proximoNumeroRPS = ((Dados.NFSe)venda.DocumentoFiscal).NumeroRPS;
            serie = ((Dados.NFSe)venda.DocumentoFiscal).Serie;
            reimprimir = true;
         }
         else
         {
            // Drawing with increment consumes the number in the back office, which is why the
            // failure paths below give it back.
            if (!obterProximoNumero_e_SerieRPS(out proximoNumeroRPS, out serie, true))
            {
               msgErro = "Não foi possível consultar o número do próximo RPS a ser emitido.\r\nPor favor, verifique a comunicação com o PFWin e tente novamente.";
               return false;
            }

            // A number already used locally in the same series stops emission with a message
            // naming the profile to correct. The drawn number is not written back on this path.
            if (verificarNumeroSerieRPSJaUtilizado(proximoNumeroRPS, serie))
            {
               msgErro = String.Format("ATENÇÃO! O número {0} (série {1}) já foi usado!\r\nVerifique qual deve ser o número do próximo RPS a ser emitido e preencha o parâmetro {2}.",
                  proximoNumeroRPS, 
                  serie,
                  Perfil.ObterCodigoUnicoPerfil(PerfisLogicos.NumeroProximoRPS)
               );
               return false;
            }
         }
         
         // Envia a solicitação para o WebService do Invoicy para gerar a nota
         Boolean erroRede;
         // The XML carries the number and series decided above. erroRede comes back true only for
         // a WebException or SoapException.
         List<RetornoWebServiceInvoicy> retornoWebService = acionarWebServiceInvoicy(
            montarXMLSolicitacaoGeracaoNota(venda, proximoNumeroRPS, serie),
            null,
            OperacoesWebServiceInvoicy.GeracaoNota,
            out erroRede
         );

         // Em caso de erro de rede, verifica se tem autorização para comunicação offline e entra na condição correta
         if (erroRede && !reimprimir && verificarPermissaoContingenciaOffline(OperacoesWebServiceInvoicy.GeracaoNota))
         {
            // Only a new emission may fall back here. The fake successful reply with code -99
            // passes the checks below and stores the note as NaoEmitido, which
            // TratarRPSsContingencia later sends through AtualizarSituacaoRPS.
            Util.GerarLog(TiposLog.NFSe, String.Format("NFS-e - Contingência offline!"));

            // Se entrou aqui, um erro de rede ocorreu no momento de tentar emitir uma nota nova com autorização da prefeitura válida
            DadosNFSeRetornoWebServiceInvoicy dadosNota = new DadosNFSeRetornoWebServiceInvoicy();
            dadosNota.NumeroRPS = proximoNumeroRPS;
            dadosNota.Serie = serie;
            dadosNota.CodigoSituacaoNota = -99;    // Situação em contingência offline
            dadosNota.DescricaoSituacaoNota = "Emitido em contingência offline";
            
            RetornoWebServiceInvoicy resultadoWebService = new RetornoWebServiceInvoicy();
            resultadoWebService.Operacao = OperacoesWebServiceInvoicy.GeracaoNota;
            resultadoWebService.CodigoRetornoInvoicy = -99;    // Situação em contingência offline
            resultadoWebService.DescricaoRetornoInvoicy = "Contingência offline";
            resultadoWebService.Sucesso = true;
            resultadoWebService.DadosNotas = new List<DadosNFSeRetornoWebServiceInvoicy>() { dadosNota };
            
            retornoWebService = new List<RetornoWebServiceInvoicy>() { resultadoWebService };
         }

         // Valida resposta
         if (Util.IsNullOrEmpty(retornoWebService))
         {
            msgErro = "Retorno vazio";
            if (!reimprimir)
            {
               gravarNumeroRPS_PFWin(proximoNumeroRPS, false);
            }
            return false;
         }
         // analisarRetornoWS looks only at the first reply entry. That entry must be successful
         // (code 100 or the fake contingency reply) and carry a first note with a positive RPS
         // number.
         if (!analisarRetornoWS(retornoWebService[0], out msgErro))
         {
            if (!reimprimir)
            {
               gravarNumeroRPS_PFWin(proximoNumeroRPS, false);
            }
            return false;
         }
      
         // Only the first note of the first entry is used.
         DadosNFSeRetornoWebServiceInvoicy dadosRPS = retornoWebService[0].DadosNotas[0];

         // A reply for a different number or series is handled exactly like a failed call.
         if (!validarDadosRPSRetornados(proximoNumeroRPS, serie, dadosRPS))
         {
            msgErro = "Os dados recebidos do servidor estão inconsistentes.";
            
            if (!reimprimir)
            {
               gravarNumeroRPS_PFWin(proximoNumeroRPS, false);
            }
            
            return false;
         }

         // Verifica situação da nota      
         Boolean xmlValido = validarXMLRetornado(ref dadosRPS);

         // validarXMLRetornado, called just above, may already have changed dadosRPS before its
         // fields are copied below. It strips namespace prefixes for GovDigital and sets
         // NumeroNFSe in CampinasLocalWeb homologation.
         msgErro = null;
         Nullable<SituacoesProcessamentoRPS> situacaoAnterior = null;
         Dados.NFSe nota;
         // A resend updates the existing note and remembers its previous processing state. A new
         // emission creates a note whose document number and RPS number come from the reply, which
         // has already been checked to match.
         if (reimprimir)
         {
            nota = venda.DocumentoFiscal as Dados.NFSe;
            situacaoAnterior = nota.SituacaoProcessamentoRPS;
         }
         else
         {
            nota = new Dados.NFSe();
            nota.DataHoraCPUEncerramento = DateTime.Now;
            nota.NumeroIdentificacaoDocumento = dadosRPS.NumeroRPS;
            nota.NumeroRPS = dadosRPS.NumeroRPS;
            nota.Serie = dadosRPS.Serie;
            nota.NumeroTerminalEmissor = Sistema.NumeroTerminal;
            nota.ValorTotalLiquido = venda.ValorTotalLiquido;
         }
         // These fields are overwritten on both paths. DataHoraCPUEncerramento is set to now
         // again, so a resend also restarts the clock that alerts, scheduling and backup folders
         // depend on.
         nota.NumeroNFSe = dadosRPS.NumeroNFSe;
         nota.ProtocoloSolicitacaoGeracao = dadosRPS.ProtocoloSolicitacaoGeracao;
         nota.CodigoVerificacaoGeracao = dadosRPS.CodigoVerificacaoGeracao;
         nota.TextoXMLRecebidoPrefeitura = dadosRPS.TextoXMLRetornadoPrefeitura;
         nota.DataHoraUltimaConsultaSituacao = DateTime.Now;
         nota.DataHoraCPUEncerramento = DateTime.Now;
         // Maps the reply code to the processing state: 100 becomes EmProcessamentoPelaPrefeitura,
         // 104, 105 and 108 become AguardandoProcessamento, and -99 becomes NaoEmitido. For a note
         // not yet authorized, any other code becomes Erro.
         analisarCodigoSituacaoNFSe(ref nota, dadosRPS.CodigoSituacaoNota, OperacoesWebServiceInvoicy.GeracaoNota);
         // An authorization whose municipal XML cannot be confirmed is kept as
         // AguardandoProcessamento, so the scheduled status query checks it again.
         if (nota.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.EmProcessamentoPelaPrefeitura && !xmlValido)
         {
            nota.SituacaoProcessamentoRPS = SituacoesProcessamentoRPS.AguardandoProcessamento;
         }
         // The stored rejection text is cut to 300 characters, while msgErro carries the full code
         // and description for the user.
         if (nota.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.Erro)
         {
            nota.DescricaoMotivoRejeicao = Util.SubstringEx(dadosRPS.DescricaoSituacaoNota, 300);
            msgErro = dadosRPS.CodigoSituacaoNota + " - " + (dadosRPS.DescricaoSituacaoNota ?? "Nota rejeitada");
         }
                  
         // Replication is queued only for a resend whose state actually changed; a new note is
         // never replicated here.
         Boolean atualizarDocumentoReplica = situacaoAnterior != null && nota.SituacaoProcessamentoRPS != situacaoAnterior;

         // Salva informações da venda
         salvarNFSe(nota, venda, atualizarDocumentoReplica);
         // The sale keeps the saved note, so a later call for the same sale takes the resend path.
         venda.DocumentoFiscal = nota;

         // Salva último sincronismo bem sucedido
         if (nota.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.EmProcessamentoPelaPrefeitura)
         {
            // verificarPermissaoContingenciaOffline compares the time recorded here with its
            // 48-hour limit.
            registrarDataHoraUltimaAutorizacaoNFSe();
         }
        
         // The backup needs a positive NFS-e number for the file name and a confirmed municipal
         // XML.
         if (nota.NumeroNFSe > 0 && xmlValido)
         {
            fazerBackupsXML(nota);
         }

         // Where the city requires sequential numbering, a new emission returns true whatever the
         // reply state, Erro included. The alert lists are refreshed with the sale taken as
         // Finalizada, so a rejected note is flagged at once.
         if (!reimprimir && parametroNFSeCidade.ExigirNumeracaoSequencial)
         {
            AtualizarControleNotasContingencia(nota, SituacoesVenda.Finalizada);
            
            return true;
         }

         // Otherwise success means the note is authorized, waiting for the municipality, or stored
         // in offline contingency. Erro returns false with msgErro set.
         return (nota.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.EmProcessamentoPelaPrefeitura || nota.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.AguardandoProcessamento || nota.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.NaoEmitido);
      }

      /// <summary>
      /// Stored as text in dd/MM/yyyy HH:mm:ss, the exact format that
      /// verificarPermissaoContingenciaOffline parses back.
      /// </summary>
      private static void registrarDataHoraUltimaAutorizacaoNFSe()
      {
         Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.NFSe_DataHoraUltimoSincronismo_Autorizacao, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
      }

      /// <summary>
      /// Checks only the local database, for any note with this number and series regardless of its
      /// state or terminal.
      /// </summary>
      private static Boolean verificarNumeroSerieRPSJaUtilizado(Int64 numeroRPS, String serieRPS)
      {
         return DAO
            .Query<Dados.NFSe>(Sistema.Sessao)
            .Any(n => n.NumeroRPS == numeroRPS && n.Serie == serieRPS);
      }

      /// <summary>
      /// Reads the next RPS number from the back office. With incrementarNumero it takes the number
      /// and advances the counter through the stored procedure; otherwise it only reads the stored
      /// value. Exceptions are retried for up to three attempts one second apart. If the number is
      /// still 0, the user is asked whether to retry, and a yes restarts the attempt count. The
      /// series is always obterSerieRPS, and the result is true only for a positive number.
      /// </summary>
      private static Boolean obterProximoNumero_e_SerieRPS(out Int64 numeroRPS, out String serieRPS, Boolean incrementarNumero)
      {
         numeroRPS = 0;
         serieRPS = obterSerieRPS();

         Int32 tentativas = 0;
         Boolean tentar;
         do
         {
            tentar = false;
            tentativas++;
            if (tentativas > 1)
            {
               Thread.Sleep(1000);
            }

            try
            {
               String sql;
               DataSet dataSet;
               if (incrementarNumero)
               {
                  // Consulta e incrementa o número do próximo RPS e retorna o atual no PFWin
                  sql = String.Format("SELECT numDoc FROM sp_obtem_prox_num_doc('{0}', 1)", Util.ObterApenasNumeros(Sistema.CNPJEmpresa));
                  dataSet = PDV.ComunicacaoRetaguarda.ObterDados(sql, true);
               }
               else
               {
                  // Apenas consulta o número do próximo RPS no PFWin, sem incrementar
                  sql = String.Format("SELECT FIRST 1 NUMERO_PROX_RPS FROM GERADOR_NF WHERE NUM_CNPJ='{0}'", Util.ObterApenasNumeros(Sistema.CNPJEmpresa));
                  dataSet = PDV.ComunicacaoRetaguarda.ObterDados(sql, false);
               }
               
               // A reply with no table or no rows leaves the number at 0 without throwing, which
               // goes straight to the user prompt.
               if (!Util.IsEmpty(dataSet) && !Util.IsNullOrEmpty(dataSet.Tables) && !Util.IsNullOrEmpty(dataSet.Tables[0].Rows))
               {
                  // Any value that is not a positive Int32, null included, becomes 1.
                  numeroRPS = (dataSet.Tables[0].Rows[0][0] as Int32?) ?? 0;
                  if (numeroRPS <= 0)
                  {
                     numeroRPS = 1;
                  }
               }
            }
            catch (Exception ex)
            {
               Util.GerarLog(TiposLog.NFSe, "NFS-e: ERRO ao tentar obter o número do próximo RPS no PFWin: " + Util.GetExceptionDetails(ex) + " - tentativa " + tentativas.ToString());
               // Attempts 1 and 2 that throw are retried automatically; a third failure falls
               // through to the prompt.
               if (tentativas < 3)
               {
                  tentar = true;
               }
            }

            // Example: three failing attempts and then a yes from the user give three more
            // automatic attempts. A no ends the loop with 0, and the method returns false.
            if (numeroRPS == 0 && !tentar)
            {
               tentar = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("NFS-e", "Não foi possível consultar o número do próximo RPS a ser emitido.\r\nPor favor, verifique a comunicação com o PFWin.\r\n\r\nDeseja tentar novamente?", TiposMensagem.Atencao, true);
               tentativas = 0;
            }
         }
         while (tentar);

         return (numeroRPS > 0);
      }

      private static String obterSerieRPS()
      {
         // Por enquanto não existe gestão da serie no sistema, sempre será 99
         return "99";
      }

      /// <summary>
      /// Validates the next number without consuming it: the back office must return it and the web
      /// service must not know it. If the read fails or the query gives no reliable answer, NFS-e
      /// stays disabled and the user gets a message.
      /// </summary>
      private static Boolean verificarExistenciaProximoNumeroSerieRPS_Invoicy(out String msgErro)
      {
         msgErro = null;

         Int64 proximoNumeroRPS;
         String serieRPS;
         if (!obterProximoNumero_e_SerieRPS(out proximoNumeroRPS, out serieRPS, false))
         {
            msgErro = "O sistema não conseguiu consultar o número do próximo RPS a ser emitido, portanto a emissão de Notas Fiscais de Serviço Eletrônicas (NFS-e) ficará desativada.\r\n\r\nPor favor, verifique a comunicação com o PFWin.";
            return false;
         }

         Boolean erroConsulta;
         Boolean situacaoEncontrado = consultarExistenciaRPSInvoicy(proximoNumeroRPS, serieRPS, out erroConsulta);

         if (erroConsulta)
         {
            msgErro = "O sistema não conseguiu validar o número do próximo RPS a ser emitido junto ao servidor de NFS-e (sistema InvoiCy), portanto a emissão de Notas Fiscais de Serviço Eletrônicas (NFS-e) ficará desativada.";
            return false;
         }

         if (situacaoEncontrado)
         {
            msgErro = String.Format(
               "ATENÇÃO! O próximo RPS a ser emitido (número {0} série {1}) já existe no servidor de NFS-e (sistema InvoiCy).\r\nPor favor, verifique qual é o número correto para o próximo RPS a ser emitido e preencha o parâmetro {2}.\r\n\r\nA emissão de Notas Fiscais de Serviço Eletrônicas está desativada enquanto a numeração não for corrigida.",
               proximoNumeroRPS,
               serieRPS,
               Perfil.ObterCodigoUnicoPerfil(PerfisLogicos.NumeroProximoRPS)
            );
            return false;
         }

         return true;
      }

      /// <summary>
      /// Asks the web service for the state of one RPS and reports whether it exists. erroConsulta
      /// is set when no reliable answer came back: an empty reply, an error entry or code 173. Code
      /// 606 returns false without an error, so initialization goes on. Any other code counts as
      /// existing, except 117.
      /// </summary>
      private static Boolean consultarExistenciaRPSInvoicy(Int64 numeroRPS, String serieRPS, out Boolean erroConsulta)
      {
         erroConsulta = false;
         
         String xml = montarXMLConsultaSituacaoRPS(
            numeroRPS,
            serieRPS
         );

         // The parameters ask only for the situation and the full XML. They are not part of the
         // hash, which covers the document alone.
         String xmlParametros = montarXMLParametrosConsultaSituacaoRPS();

         // Envia a solicitação para o WebService do Invoicy para consultar a nota
         Boolean erroRede;
         List<RetornoWebServiceInvoicy> retornoWebService = acionarWebServiceInvoicy(xml, xmlParametros, OperacoesWebServiceInvoicy.ConsultaSituacaoNota, out erroRede);

         if (Util.IsNullOrEmpty(retornoWebService))
         {
            Util.GerarLog(TiposLog.NFSe, "NFS-e: Erro na consulta da existência de RPS no Invoicy (" + "Retorno vazio" + ")");
            erroConsulta = true;
            return false;
         }
         if (retornoWebService[0].Erro)
         {
            Util.GerarLog(TiposLog.NFSe, "NFS-e: Erro na consulta da existência de RPS no Invoicy: " + (retornoWebService[0].MensagemErro ?? "Erro desconhecido"));
            erroConsulta = true;
            return false;
         }
         if (retornoWebService[0].CodigoRetornoInvoicy == 173)   // Chave de comunicação inválida
         {
            Util.GerarLog(TiposLog.NFSe, "NFS-e: Erro na consulta da existência de RPS no Invoicy: Chave de comunicação inválida");
            erroConsulta = true;
            return false;
         }
         if (retornoWebService[0].CodigoRetornoInvoicy == 606)   // Empresa sem permissão para emitir NFS-e
         {
            Util.GerarLog(TiposLog.NFSe, "NFS-e: Erro na consulta da existência de RPS no Invoicy: Empresa não habilitada para emissão de NFS-e no Invoicy");
            return false;
         }

         return (retornoWebService[0].CodigoRetornoInvoicy != 117);   // 117 - RPS não localizado
      }

      /// <summary>
      /// Stores a number as the next RPS in the back-office row for the company CNPJ. With
      /// inserirCasoNaoExista the row is looked up first and inserted when absent; otherwise a
      /// plain UPDATE runs, which changes nothing if the row is absent. Exceptions are retried for
      /// up to three attempts one second apart, with no user prompt. The result tells whether the
      /// last attempt ran without throwing.
      /// </summary>
      private static Boolean gravarNumeroRPS_PFWin(Int64 numeroRPS, Boolean inserirCasoNaoExista)
      {
         Int32 tentativas = 0;
         Boolean tentar;
         Boolean sucessoGravar;
         do
         {
            tentar = false;
            sucessoGravar = false;
            tentativas++;
            if (tentativas > 1)
            {
               Thread.Sleep(1000);
            }

            try
            {
               String sql = String.Format("UPDATE gerador_nf SET NUMERO_PROX_RPS={0} WHERE num_cnpj='{1}'", numeroRPS, Util.ObterApenasNumeros(Sistema.CNPJEmpresa));
               if (inserirCasoNaoExista)
               {
                  // Verifica se existe e, se não existir, insere
                  String sqlVerificar = String.Format("SELECT num_cnpj FROM gerador_nf WHERE num_cnpj='{0}'", Util.ObterApenasNumeros(Sistema.CNPJEmpresa));
                  DataSet dataSet = PDV.ComunicacaoRetaguarda.ObterDados(sqlVerificar, true);
                  if (Util.IsEmpty(dataSet) || Util.IsNullOrEmpty(dataSet.Tables) || Util.IsNullOrEmpty(dataSet.Tables[0].Rows))
                  {
                     sql = String.Format("INSERT INTO gerador_nf (NUM_CNPJ, NUMERO_PROX_RPS) VALUES ('{0}', {1})", Util.ObterApenasNumeros(Sistema.CNPJEmpresa), numeroRPS);
                  }
               }
               PDV.ComunicacaoRetaguarda.ExecutarComando(sql);
               
               sucessoGravar = true;
            }
            catch (Exception ex)
            {
               Util.GerarLog(TiposLog.NFSe, "NFS-e: ERRO ao tentar gravar o número do próximo RPS no PFWin: " + Util.GetExceptionDetails(ex));
               if (tentativas < 3)
               {
                  tentar = true;
               }
            }
         }
         while (tentar);

         return sucessoGravar;
      }

      /// <summary>
      /// Turns the first reply entry into success or an error message. For a failed entry the
      /// message falls back from the reply description to the exception text, then to a fixed text.
      /// A successful entry must also hold a first note with a positive RPS number.
      /// </summary>
      private static Boolean analisarRetornoWS(RetornoWebServiceInvoicy retornoWS, out String msgErro)
      {
         if (retornoWS == null)
         {
            msgErro = "Retorno nulo";
            return false;
         }
         if (!retornoWS.Sucesso)
         {
            msgErro = retornoWS.DescricaoRetornoInvoicy;
            if (Util.IsNullOrTrimEmpty(msgErro))
            {
               msgErro = retornoWS.MensagemErro;
            }
            if (Util.IsNullOrTrimEmpty(msgErro))
            {
               msgErro = "Operação recusada pelo Invoicy";
            }
            return false;
         }

         if (Util.IsNullOrEmpty(retornoWS.DadosNotas))
         {
            msgErro = "Os dados da(s) nota(s) não foram retornados";
            return false;
         }
         if (retornoWS.DadosNotas[0].NumeroRPS <= 0)
         {
            msgErro = "Os dados da(s) nota(s) retornados estão vazios";
            return false;
         }
         
         msgErro = null;
         return true;
      }

      /// <summary>
      /// Maps a reply code onto the note's processing or cancellation state. Code 100 means
      /// authorized for emission or query and accepted for a cancellation. Code 101 marks the note
      /// cancelled and also authorized. Codes -99 and -98 are the fake codes built for offline
      /// contingency. Any other code is a cancellation error when the note was already authorized,
      /// otherwise an emission error. Example: code 117 on the cancellation of an authorized note
      /// sets SituacaoCancelamentoNFSe to Erro, while the same code on a new RPS sets
      /// SituacaoProcessamentoRPS to Erro.
      /// </summary>
      private static void analisarCodigoSituacaoNFSe(ref Dados.NFSe nota, Int32 codigoSituacao, OperacoesWebServiceInvoicy operacao)
      {
         if (codigoSituacao == codigoNotaAutorizada)
         {
            if (operacao == OperacoesWebServiceInvoicy.CancelamentoNota)
            {
               nota.SituacaoCancelamentoNFSe = SituacoesCancelamentoNFSe.EmProcessamentoPelaPrefeitura;
            }
            else
            {
               nota.SituacaoProcessamentoRPS = SituacoesProcessamentoRPS.EmProcessamentoPelaPrefeitura;
            }
         }
         else if (codigoSituacao == 104        // Documento enviado e aguardando processamento pela prefeitura
            || codigoSituacao == 105           // Documento está sendo processado pela prefeitura
            || codigoSituacao == 108           // Documento Processado e Enviado para prefeitura e E-mail do cliente
            )
         {
            // These three codes set the processing state whatever the operation, a cancellation
            // reply included.
            nota.SituacaoProcessamentoRPS = SituacoesProcessamentoRPS.AguardandoProcessamento;
         }
         else if (codigoSituacao == 101)       // Documento cancelado
         {
            nota.SituacaoCancelamentoNFSe = SituacoesCancelamentoNFSe.Cancelada;

            // Ao consultar a situação da nota, se retornar cancelada assume que a emissão da nota foi sim executada com sucesso
            nota.SituacaoProcessamentoRPS = SituacoesProcessamentoRPS.EmProcessamentoPelaPrefeitura;
         }
         else if (codigoSituacao == -99)       // Emitido em contingência offline
         {
            nota.SituacaoProcessamentoRPS = SituacoesProcessamentoRPS.NaoEmitido;
         }
         else if (codigoSituacao == -98)       // Cancelado em contingência offline
         {
            nota.SituacaoCancelamentoNFSe = SituacoesCancelamentoNFSe.AguardandoProcessamento;
         }
         else if (nota.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.EmProcessamentoPelaPrefeitura)
         {
            // Se a situação da nota não for mais um dos processados, supõe que ocorreu um erro
            nota.SituacaoCancelamentoNFSe = SituacoesCancelamentoNFSe.Erro;
         }
         else
         {
            nota.SituacaoProcessamentoRPS = SituacoesProcessamentoRPS.Erro;
         }
      }

      /// <summary>
      /// Sends one document to the web service and returns one entry per message item in the reply,
      /// or a single entry with Erro set. The document loses accents, non-printable characters,
      /// line breaks and NUL before the hash is built, so EmpCK covers exactly the text sent.
      /// erroRede is true only when the call throws WebException or SoapException. Other exceptions
      /// return an error entry without it, and callers treat that as a plain failure.
      /// </summary>
      private static List<RetornoWebServiceInvoicy> acionarWebServiceInvoicy(String xml, String xmlParametros, OperacoesWebServiceInvoicy operacao, out Boolean erroRede)
      {
         // Remove acentuação e caracteres não imprimíveis, que não são aceitos pela prefeitura
         xml = Util.RemoverCaracteresNaoImprimiveis(Util.RemoverAcentos(xml, true));
         // Retira quebras de linha do documento enviado
         xml = xml.Replace("\r\n", "").Replace("\n", "").Replace("\r", "").Replace("\0", "").Trim();   // Tira também \0 (nulo) para evitar o caso em que o XML é truncado pelo primeiro \0 e a Invoicy rejeita a nota por falta do cabeçalho <?xml...

         // Blank parameters are sent as an empty string. Non-blank ones get the same cleanup but
         // stay outside the hash.
         if (Util.IsNullOrTrimEmpty(xmlParametros))
         {
            xmlParametros = String.Empty;
         }
         else
         {
            // Remove acentuação e caracteres não imprimíveis, que não são aceitos pela prefeitura
            xmlParametros = Util.RemoverCaracteresNaoImprimiveis(Util.RemoverAcentos(xmlParametros, true));
            // Retira quebras de linha dos parâmetros enviados
            xmlParametros = xmlParametros.Replace("\r\n", "").Replace("\n", "").Replace("\r", "").Replace("\0", "").Trim();
         }

         // Monta a estrutura padrão de XML exigida pelo WebService do InvoiCy
         InvoiCyRecepcaoCabecalho cabecalho = new InvoiCyRecepcaoCabecalho();
         cabecalho.EmpPK = Sistema.UsarNovaChaveParceiroBeltaroInvoiCy ? chaveParceiroInvoicyBeltaro : chaveParceiroInvoicyMelnorel;
         cabecalho.EmpCO = "";
         // EmpCK is the MD5 of the client key followed by the cleaned document; see gerarHashMD5.
         cabecalho.EmpCK = gerarHashMD5(chaveClienteInvoicy, xml);

         InvoiCyRecepcaoDadosItem itemDados = new InvoiCyRecepcaoDadosItem();
         itemDados.Documento = xml;
         itemDados.Parametros = xmlParametros;

         InvoiCy docXML = new InvoiCy();
         docXML.Cabecalho = cabecalho;
         docXML.Dados = new InvoiCyRecepcaoDadosItem[1];
         docXML.Dados[0] = itemDados;

         InvoiCyRecepcaoInformacoes itemInformacoes = new InvoiCyRecepcaoInformacoes();
         itemInformacoes.Texto = String.Empty;
         docXML.Informacoes = itemInformacoes;

         // Envia o documento para o Invoicy
         Invoicyretorno retornoWebService = null;
         List<RetornoWebServiceInvoicy> retornos = new List<RetornoWebServiceInvoicy>();

         String comandoExecutado = String.Empty;
         // comandoExecutado only labels the log line below.
         if (operacao == OperacoesWebServiceInvoicy.GeracaoNota)
         {
            comandoExecutado = "Geração de RPS";
         }
         else if (operacao == OperacoesWebServiceInvoicy.ConsultaSituacaoNota)
         {
            comandoExecutado = "Consulta de situação de RPS";
         }
         else if (operacao == OperacoesWebServiceInvoicy.CancelamentoNota)
         {
            comandoExecutado = "Cancelamento de nota";
         }

         // The full document and parameters are logged before sending.
         Util.GerarLog(TiposLog.NFSe, String.Format("NFS-e - Operação: {0} - Documento: {1} - Parâmetros: {2}", comandoExecutado, itemDados.Documento ?? "NULO", itemDados.Parametros ?? "NULO"));

         erroRede = false;
         Exception exErro = null;
         try
         {
            retornoWebService = obterConexaoWS().Execute(docXML);
         }
         catch (Exception ex)
         {
            exErro = ex;
         }

         // Any exception records the failure time, which makes TratarRPSsContingencia skip its
         // sweep for five minutes.
         if (exErro != null)
         {
            dataHoraErroAcessoWSInvoicy = DateTime.Now;

            if (exErro is WebException || exErro is SoapException)
            {
               erroRede = true;
            }

            Util.GerarLog(TiposLog.NFSe, "ERRO no acesso ao WS Invoicy: " + Util.GetExceptionDetails(exErro));
            // The error entry has Sucesso false, no description and no notes, so analisarRetornoWS
            // reports the exception text from MensagemErro.
            retornos.Add(new RetornoWebServiceInvoicy() { Erro = true, MensagemErro = Util.GetExceptionDetails(exErro) });
            return retornos;
         }

         // Any call that returns clears the failure time, even one whose reply holds no messages.
         dataHoraErroAcessoWSInvoicy = DateTime.MinValue;

         if (retornoWebService != null && retornoWebService.Mensagem != null)
         {
            foreach (InvoiCyRetornoMensagemItem item in retornoWebService.Mensagem)
            {
               Util.GerarLog(TiposLog.NFSe, String.Format("NFS-e - Item retorno WS: {0}-{1}", item.Codigo, item.Descricao));

               // Sucesso is true only for code 100. DadosNotas is parsed for every item,
               // successful or not.
               RetornoWebServiceInvoicy retorno = new RetornoWebServiceInvoicy
               {
                  Operacao = operacao,
                  CodigoRetornoInvoicy = item.Codigo,
                  DescricaoRetornoInvoicy = item.Descricao,
                  Sucesso = (item.Codigo == 100),
                  DadosNotas = extrairDadosNFSeRetornadosWS(item.Documentos, operacao)
               };
               retornos.Add(retorno);
            }
         }
         else
         {
            // A reply without messages becomes a single error entry without erroRede, so no
            // contingency follows from it.
            Util.GerarLog(TiposLog.NFSe, "NFS-e - O WebService não retornou nenhuma informação");
            retornos.Add(new RetornoWebServiceInvoicy() { Erro = true, MensagemErro = "O WebService não retornou nenhuma informação" });
            return retornos;
         }

         return retornos;
      }

      /// <summary>
      /// Parses each returned document into a DadosNFSeRetornoWebServiceInvoicy, skipping null
      /// items and documents that are not well-formed XML. A status-query reply keeps the state
      /// code, description and municipal XML at other paths, which is why the three paths change
      /// before the loop. The municipal XML is then decoded from base64 as UTF-8 for every
      /// operation; when decoding fails, the text is kept as read.
      /// </summary>
      private static List<DadosNFSeRetornoWebServiceInvoicy> extrairDadosNFSeRetornadosWS(InvoiCyRetornoMensagemItemDocumentosItem[] dadosNotasRecebidosWS, OperacoesWebServiceInvoicy operacao)
      {
         // Verifica se a XPATH deve ser alterada, de acordo com a operação que foi executada
         String xpathSituacaoNota = @"Documento\Situacao\SitCodigo";
         String xpathDescricaoSituacao = @"Documento\Situacao\SitDescricao";
         String xpathTextoXMLRetornadoPrefeitura = @"Documento\DocXMLBase64";
         if (operacao == OperacoesWebServiceInvoicy.ConsultaSituacaoNota)
         {
            xpathSituacaoNota = @"Documento\DocSitCodigo";
            xpathDescricaoSituacao = @"Documento\DocSitDescricao";
            xpathTextoXMLRetornadoPrefeitura = @"Documento\DocXML";
         }

         // Processa os dados devolvidos pelo Invoicy
         List<DadosNFSeRetornoWebServiceInvoicy> dadosNotasProcessados = new List<DadosNFSeRetornoWebServiceInvoicy>();
         if (dadosNotasRecebidosWS != null)
         {
            foreach (InvoiCyRetornoMensagemItemDocumentosItem item in dadosNotasRecebidosWS)
            {
               if (item == null)
               {
                  Util.GerarLog(TiposLog.NFSe, "NFS-e - Dados de documento NULOS");
                  continue;
               }

               // Full documents are logged only when GerarLogsAdicionais is set; otherwise only
               // their length is logged.
               if (CacheDados.GerarLogsAdicionais)
               {
                  Util.GerarLog(TiposLog.NFSe, "NFS-e - Dados de documento recebidos: " + (item.Documento ?? "NULO").Trim());
               }
               else
               {
                  Util.GerarLog(TiposLog.NFSe, "NFS-e - Dados de documento recebidos, contendo " + (item.Documento ?? String.Empty).Length.ToString() + " caracteres");
               }

               XDocument xmlRetorno = null;
               try
               {
                  xmlRetorno = XDocument.Parse(item.Documento, LoadOptions.None);
               }
               catch (Exception ex)
               {
                  Util.GerarLog(TiposLog.NFSe, "NFS-e - ERRO na conversão do XML recebido do WS: " + Util.GetExceptionDetails(ex));
                  continue;
               }

               DadosNFSeRetornoWebServiceInvoicy dado = new DadosNFSeRetornoWebServiceInvoicy();
               // Missing nodes are replaced by an empty string before trimming, so none of the
               // text fields is left null.
               dado.NumeroNFSe = Util.ToInt64((Util.FindXMLNode(xmlRetorno, @"Documento\NFSe\NFSeNumero") ?? String.Empty).Trim());
               dado.NumeroRPS = Util.ToInt64((Util.FindXMLNode(xmlRetorno, @"Documento\DocNumero") ?? String.Empty).Trim());
               dado.Serie = (Util.FindXMLNode(xmlRetorno, @"Documento\DocSerie") ?? String.Empty).Trim();
               dado.CodigoSituacaoNota = Util.ToInt32((Util.FindXMLNode(xmlRetorno, xpathSituacaoNota) ?? String.Empty).Trim());
               dado.DescricaoSituacaoNota = (Util.FindXMLNode(xmlRetorno, xpathDescricaoSituacao) ?? String.Empty).Trim();
               
               // These three lookups pass the raw document text rather than the parsed XDocument.
               dado.ProtocoloSolicitacaoGeracao = (Util.FindXMLNode(item.Documento, @"Documento\DocProtocolo") ?? String.Empty).Trim();
               dado.CodigoVerificacaoGeracao = (Util.FindXMLNode(item.Documento, @"Documento\NFSe\NFSeCodVerificacao") ?? String.Empty).Trim();
               
               dado.TextoXMLRetornadoPrefeitura = (Util.FindXMLNode(item.Documento, xpathTextoXMLRetornadoPrefeitura) ?? String.Empty).Trim();               

               // Trata falso positivo de sucesso retornado pela prefeitura quando já foi autorizado outro RPS com o mesmo número
               if (parametroNFSeCidade.PadraoNFSe == PadroesNFSe.CampinasLocalWeb && dado.CodigoSituacaoNota == codigoNotaAutorizada && dado.DescricaoSituacaoNota.ToLower().Contains("efetivado[136]"))
               {
                  // Example: a CampinasLocalWeb reply with code 100 whose description contains
                  // efetivado[136], in any letter case, becomes code 136.
                  // analisarCodigoSituacaoNFSe then treats it as an error.
                  dado.CodigoSituacaoNota = 136;
                  dado.DescricaoSituacaoNota = "Já foi autorizado outro RPS com esse mesmo número";
               }

               // Decoding runs after the false-positive check, which reads only the description.
               if (!Util.IsNullOrTrimEmpty(dado.TextoXMLRetornadoPrefeitura))
               {
                  try
                  {
                     dado.TextoXMLRetornadoPrefeitura = Encoding.UTF8.GetString(Convert.FromBase64String(dado.TextoXMLRetornadoPrefeitura)).Trim();
                  }
                  catch (Exception ex)
                  {
                     Util.GerarLog(TiposLog.NFSe, "NFS-e - ERRO na conversão do XML em base 64: " + Util.GetExceptionDetails(ex));
                  }
               }

               dadosNotasProcessados.Add(dado);
            }
         }

         return dadosNotasProcessados;
      }

      /// <summary>
      /// Returns the lowercase hexadecimal MD5 of the UTF-8 bytes of the key plus the trimmed XML:
      /// 32 characters for the 16-byte digest. The parameter hides the static field of the same
      /// name.
      /// </summary>
      private static String gerarHashMD5(String chaveClienteInvoicy, String xml)
      {
         // O hash MD5 é a concatenação da chave de comunicação conhecida pelas duas pontas com o conteúdo do documento eletrônico sendo enviado
         using (MD5 md5 = MD5.Create())
         {
            byte[] hashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(chaveClienteInvoicy + xml.Trim()));

            StringBuilder hashBuilder = new StringBuilder();
            for (int i = 0; i < hashBytes.Length; i++)
            {
               hashBuilder.Append(hashBytes[i].ToString("x2"));
            }

            return hashBuilder.ToString();
         }
      }

      /// <summary>
      /// Periodic sweep that queries again up to qtdRPS of this terminal's pending notes, lowest Id
      /// first. NaoEmitido notes are always picked; notes waiting for the municipality or for a
      /// cancellation are picked only once their scheduled check is due. The sweep stops at the
      /// first sale whose update fails.
      /// </summary>
      public static void TratarRPSsContingencia(Int32 qtdRPS)
      {
         Double segundosDesdeUltimaVez = DateTime.Now.Subtract(dataHoraUltimoTratamentoRPSContingencia).TotalSeconds;
         // The first call passes because the stamp starts at DateTime.MinValue. A negative gap, as
         // after the clock is moved back, does not block either.
         if (segundosDesdeUltimaVez > 0 && segundosDesdeUltimaVez < 15)
         {
            return;
         }

         Double minutosDesdeUltimaFalhaComunicacao = DateTime.Now.Subtract(dataHoraErroAcessoWSInvoicy).TotalMinutes;
         // Example: a failure 3 minutes ago aborts the sweep. After a successful call the stamp is
         // DateTime.MinValue, which gives a huge gap and never blocks.
         if (minutosDesdeUltimaFalhaComunicacao > 0 && minutosDesdeUltimaFalhaComunicacao < 5)
         {
            Util.GerarLog(TiposLog.NFSe, "NFS-e: Tratamento de contingência de RPSs abortada pois ocorreu erro de acesso ao WS InvoiCy há menos de 5 minutos");
            return;
         }

         // Stamped only after both guards pass, so a sweep aborted by the five-minute rule does
         // not delay the next one.
         dataHoraUltimoTratamentoRPSContingencia = DateTime.Now;

         IList<Int32> idsMaisAntigos = Sistema.Sessao.CreateCriteria<Dados.NFSe>()
            .SetProjection(Dados.Extensions.SetAlias("Id"))
            .Add(Restrictions.Eq("NumeroTerminalEmissor", Sistema.NumeroTerminal))
            .Add(
               Restrictions.Disjunction()
               .Add(Restrictions.Eq("SituacaoProcessamentoRPSNumerica", (Int16)SituacoesProcessamentoRPS.NaoEmitido))
               .Add(
                  Restrictions.And(                  
                     Restrictions.Disjunction()
                        .Add(Restrictions.Eq("SituacaoProcessamentoRPSNumerica", (Int16)SituacoesProcessamentoRPS.AguardandoProcessamento))
                        .Add(Restrictions.Eq("SituacaoCancelamentoNFSeNumerica", (Int16)SituacoesCancelamentoNFSe.EmProcessamentoPelaPrefeitura))
                        .Add(Restrictions.Eq("SituacaoCancelamentoNFSeNumerica", (Int16)SituacoesCancelamentoNFSe.AguardandoProcessamento)),
                     Restrictions.And(
                        Restrictions.Le("DataHoraProximaConsultaSituacao", DateTime.Now),
                        Restrictions.IsNotNull("DataHoraProximaConsultaSituacao")
                     )
                  )
               )
            )
            .AddOrder(new Order("Id", true))
            .SetMaxResults(qtdRPS)
            .List<Int32>();

         if (!Util.IsNullOrEmpty(idsMaisAntigos))
         {
            // Sales are loaded by document id. This query has no ordering, so sales are processed
            // in the order the database returns them.
            List<Dados.Venda> vendas = Sistema.Sessao.CreateCriteria<Dados.Venda>()
               .Add(Restrictions.In("DocumentoFiscal.Id", idsMaisAntigos.ToArray()))
               .List<Dados.Venda>()
               .ToList<Dados.Venda>();
            
            if (!Util.IsNullOrEmpty(vendas))
            {
               foreach (Dados.Venda venda in vendas)
               {
                  String msgErro;
                  if (!AtualizarSituacaoRPS(venda, out msgErro))
                  {
                     // The first failure ends the sweep and leaves the remaining notes for the
                     // next call.
                     return;
                  }
               }
            }
         }
      }
      
      /// <summary>
      /// Recomputes which alert list, if any, holds this note. Only notes closed less than
      /// PeriodoDiasTratamentoDocumentosContingencia days ago can raise an alert, and older ones
      /// are removed from every list. The checks are exclusive, in the order offline, waiting for
      /// the municipality, rejected. situacaoVendaReferenteNotaRejeitada is the sale's state, and a
      /// rejection counts only when it contradicts that state. The three lists must already exist.
      /// </summary>
      internal static void AtualizarControleNotasContingencia(Dados.NFSe nota, Nullable<SituacoesVenda> situacaoVendaReferenteNotaRejeitada)
      {
         Boolean alertarContingenciaOffline = false;
         Boolean alertarAguardandoProcessamentoPrefeitura = false;
         Boolean alertarEventosRejeitados = false;

         // Verifica se está dentro do prazo em que o documento deve ser emitido ou cancelado (para não enviar alerta de documentos antigos)
         if (DateTime.Now.Subtract(nota.DataHoraCPUEncerramento).TotalDays < Sistema.PeriodoDiasTratamentoDocumentosContingencia)
         {
            // Verificar se algo passou do tempo em contingência (parado na Invoicy)
            if (nota.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.NaoEmitido || nota.SituacaoCancelamentoNFSe == SituacoesCancelamentoNFSe.AguardandoProcessamento)
            {
               // Example: a NaoEmitido note closed 3 hours ago exceeds the fixed 2-hour limit and
               // joins the offline list; after 1 hour it is in none.
               alertarContingenciaOffline = DateTime.Now.Subtract(nota.DataHoraCPUEncerramento).TotalHours > qtdHorasAlertaRPSParadoEmContingenciaOffline;
            }

            // Verificar se algo passou do tempo aguardando autorização da prefeitura
            if (!alertarContingenciaOffline)
            {
               if (nota.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.AguardandoProcessamento || nota.SituacaoCancelamentoNFSe == SituacoesCancelamentoNFSe.EmProcessamentoPelaPrefeitura)
               {
                  // Example: with an 84-hour threshold, a note waiting 90 hours since closing
                  // joins this list.
                  alertarAguardandoProcessamentoPrefeitura = DateTime.Now.Subtract(nota.DataHoraCPUEncerramento).TotalHours > qtdHorasAlertaRPSNaoProcessadoPrefeitura;
               }
            }

            // Verificar se algo foi rejeitado pela prefeitura e a venda ainda não foi cancelada ou deixada em aberto (vale também para eventos de cancelamento)
            if (!alertarContingenciaOffline && !alertarAguardandoProcessamentoPrefeitura)
            {
               // An emission rejected on a finished sale, or a cancellation rejected on a
               // cancelled sale, is flagged. A null sale state never flags a rejection.
               if (nota.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.Erro && situacaoVendaReferenteNotaRejeitada.HasValue && situacaoVendaReferenteNotaRejeitada.Value == SituacoesVenda.Finalizada)
               {
                  alertarEventosRejeitados = true;
               }
               if (nota.SituacaoCancelamentoNFSe == SituacoesCancelamentoNFSe.Erro && situacaoVendaReferenteNotaRejeitada.HasValue && situacaoVendaReferenteNotaRejeitada.Value == SituacoesVenda.Cancelada)
               {
                  alertarEventosRejeitados = true;
               }
            }
         }

         // Controle de situação de contingência offline
         if (alertarContingenciaOffline)
         {
            // Adding only when absent and removing only when present keeps each list free of
            // duplicates.
            if (!idsRPSsEmSituacaoAlerta_ContingenciaOffline.Contains(nota.Id))
            {
               idsRPSsEmSituacaoAlerta_ContingenciaOffline.Add(nota.Id);
            }
         }
         else
         {
            if (idsRPSsEmSituacaoAlerta_ContingenciaOffline.Contains(nota.Id))
            {
               idsRPSsEmSituacaoAlerta_ContingenciaOffline.Remove(nota.Id);
            }
         }

         // Controle de situação aguardando processamento da prefeitura
         if (alertarAguardandoProcessamentoPrefeitura)
         {
            if (!idsRPSsEmSituacaoAlerta_NaoProcessadosPelaPrefeitura.Contains(nota.Id))
            {
               idsRPSsEmSituacaoAlerta_NaoProcessadosPelaPrefeitura.Add(nota.Id);
            }
         }
         else
         {
            if (idsRPSsEmSituacaoAlerta_NaoProcessadosPelaPrefeitura.Contains(nota.Id))
            {
               idsRPSsEmSituacaoAlerta_NaoProcessadosPelaPrefeitura.Remove(nota.Id);
            }
         }

         // Controle de situação de contingência com eventos rejeitados pela prefeitura
         if (alertarEventosRejeitados)
         {
            if (!idsRPSsEventosContingenciaRejeitados.Contains(nota.Id))
            {
               idsRPSsEventosContingenciaRejeitados.Add(nota.Id);
            }
         }
         else
         {
            if (idsRPSsEventosContingenciaRejeitados.Contains(nota.Id))
            {
               idsRPSsEventosContingenciaRejeitados.Remove(nota.Id);
            }
         }
      }

      /// <summary>
      /// Queries the web service for the current state of the sale's note and applies it. Every
      /// failure stamps DataHoraUltimaConsultaSituacao and saves, which also reschedules the next
      /// check. On success the note takes the protocol, verification code, NFS-e number and
      /// municipal XML from the reply. The closing time moves, and replication is queued, only when
      /// the note first becomes authorized or rejected. The first NFS-e number triggers the backup,
      /// and the first cancellation moves the XML to the cancelled folder.
      /// </summary>
      private static Boolean consultarSituacaoAtualRPS(Dados.Venda venda, out String msgErro)
      {
         Dados.NFSe nota = venda.DocumentoFiscal as Dados.NFSe;

         // Envia a consulta para o WebService do Invoicy para consultar a nota
         Boolean erroRede;

         // Monta o XML da nota para enviar e valida resposta
         String xml = montarXMLConsultaSituacaoRPS(
            nota.NumeroRPS,
            nota.Serie
         );

         String xmlParametros = montarXMLParametrosConsultaSituacaoRPS();

         List<RetornoWebServiceInvoicy> retornoWebService = null;
         // acionarWebServiceInvoicy already catches failures of the SOAP call; this catch handles
         // anything else that escapes from it.
         try
         {
            retornoWebService = acionarWebServiceInvoicy(xml, xmlParametros, OperacoesWebServiceInvoicy.ConsultaSituacaoNota, out erroRede);
         }
         catch (Exception ex)
         {
            msgErro = Util.GetExceptionDetails(ex);
            Util.GerarLog(TiposLog.NFSe, "NFS-e: Erro na consulta de status de RPS (chamada ao WS): " + Util.GetExceptionDetails(ex));
            gravarDataHoraUltimaConsultaSituacaoNota(ref nota);
            return false;
         }

         if (Util.IsNullOrEmpty(retornoWebService))
         {
            msgErro = "Retorno vazio";
            gravarDataHoraUltimaConsultaSituacaoNota(ref nota);
            return false;
         }
         if (!analisarRetornoWS(retornoWebService[0], out msgErro))
         {
            gravarDataHoraUltimaConsultaSituacaoNota(ref nota);
            return false;
         }

         DadosNFSeRetornoWebServiceInvoicy dadosRPS = retornoWebService[0].DadosNotas[0];

         if (!validarDadosRPSRetornados(nota.NumeroRPS, nota.Serie, dadosRPS))
         {
            msgErro = "Os dados recebidos do servidor estão inconsistentes. Por favor, tente novamente dentro de alguns minutos.";
            gravarDataHoraUltimaConsultaSituacaoNota(ref nota);
            return false;
         }

         // Only an authorization must be confirmed by the municipal XML; other states are applied
         // without it.
         if (dadosRPS.CodigoSituacaoNota == codigoNotaAutorizada)
         {
            if (!validarXMLRetornado(ref dadosRPS))
            {
               msgErro = "Os dados recebidos do servidor estão inconsistentes. Por favor, tente novamente dentro de alguns minutos.";
               gravarDataHoraUltimaConsultaSituacaoNota(ref nota);
               return false;
            }
         }
         
         // These flags are captured before the reply overwrites the note, so first-time
         // transitions can be told from repeats.
         Boolean reimprimir = nota.NumeroNFSe > 0;
         Boolean situacaoEmitidaFinalizada = (nota.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.EmProcessamentoPelaPrefeitura || nota.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.Erro);
         Boolean situacaoCanceladaFinalizada = nota.SituacaoCancelamentoNFSe == SituacoesCancelamentoNFSe.Cancelada;
         
         msgErro = null;

         nota.ProtocoloSolicitacaoGeracao = dadosRPS.ProtocoloSolicitacaoGeracao;
         nota.CodigoVerificacaoGeracao = dadosRPS.CodigoVerificacaoGeracao;
         nota.NumeroNFSe = dadosRPS.NumeroNFSe;
         nota.TextoXMLRecebidoPrefeitura = dadosRPS.TextoXMLRetornadoPrefeitura;
         analisarCodigoSituacaoNFSe(ref nota, dadosRPS.CodigoSituacaoNota, OperacoesWebServiceInvoicy.ConsultaSituacaoNota);
         nota.DataHoraUltimaConsultaSituacao = DateTime.Now;
         // The rejection text is kept for either kind of error and cleared otherwise, so a later
         // success removes an old reason.
         if (nota.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.Erro || nota.SituacaoCancelamentoNFSe == SituacoesCancelamentoNFSe.Erro)
         {
            nota.DescricaoMotivoRejeicao = Util.SubstringEx(dadosRPS.DescricaoSituacaoNota, 300);
         }
         else
         {
            nota.DescricaoMotivoRejeicao = null;
         }

         /// Somente quando a nota passa a ficar emitida ou rejeitada a data de encerramento é
         /// atualizada e o documento é replicado.
         if (!situacaoEmitidaFinalizada && (nota.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.EmProcessamentoPelaPrefeitura || nota.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.Erro))
         {
            nota.DataHoraCPUEncerramento = DateTime.Now;
         }
         
         Boolean atualizarDocumentoReplica = !situacaoEmitidaFinalizada && (nota.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.EmProcessamentoPelaPrefeitura || nota.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.Erro);
         salvarNFSe(nota, venda, atualizarDocumentoReplica);

         // Se a nota não tinha número e agora tem, registra a autorização e faz o backup do XML
         if (!reimprimir && nota.NumeroNFSe > 0)
         {
            // Example: a note with NumeroNFSe 0 whose reply brings 1234 records the authorization
            // time and writes the backup. The next query, with the number already set, does
            // neither.
            registrarDataHoraUltimaAutorizacaoNFSe();

            if (!Util.IsNullOrTrimEmpty(nota.TextoXMLRecebidoPrefeitura))
            {
               fazerBackupsXML(nota);
            }
         }
         
         // Se está cancelada, joga o XML para a pasta específica de cancelados
         if (!situacaoCanceladaFinalizada && nota.SituacaoCancelamentoNFSe == SituacoesCancelamentoNFSe.Cancelada)
         {
            // situacaoCanceladaFinalizada limits the move to the query that first sees the
            // cancellation.
            moverXMLPastaNotasCanceladas(nota);
         }
         
         return true;
      }

      /// <summary>
      /// Failure path of the status query. It records that a check took place and saves through
      /// salvarNFSe, which reschedules the next check from the note's closing time.
      /// </summary>
      private static void gravarDataHoraUltimaConsultaSituacaoNota(ref Dados.NFSe nota)
      {
         nota.DataHoraUltimaConsultaSituacao = DateTime.Now;
         salvarNFSe(nota);
      }

      /// <summary>
      /// Rejects replies for another number or series; the series comparison is an exact,
      /// case-sensitive string comparison.
      /// </summary>
      private static Boolean validarDadosRPSRetornados(Int64 numeroRPS, String serieRPS, DadosNFSeRetornoWebServiceInvoicy dadosRPS)
      {
         // Descarta retornos que se referem a outro RPS
         if (numeroRPS != dadosRPS.NumeroRPS || serieRPS != dadosRPS.Serie)
         {
            Util.GerarLog(TiposLog.NFSe, "NFS-e: O retorno do WS foi descartado, pois o número/série do RPS retornado é diferente do esperado");
            return false;
         }

         return true;
      }

      /// <summary>
      /// Checks that the municipal XML inside the reply confirms the RPS number and verification
      /// code, using paths specific to each NFS-e pattern. Patterns without a branch below leave
      /// the number at 0 and fail. In CampinasLocalWeb homologation the answer depends only on one
      /// alert code, and a success also copies the RPS number into NumeroNFSe. Parse failures are
      /// logged and return false.
      /// </summary>
      private static Boolean validarXMLRetornado(ref DadosNFSeRetornoWebServiceInvoicy dadosRPS)
      {
         if (Util.IsNullOrTrimEmpty(dadosRPS.TextoXMLRetornadoPrefeitura))
         {
            Util.GerarLog(TiposLog.NFSe, "NFS-e: O retorno do WS não contém o XML retornado pela prefeitura");
            return false;
         }

         Int64 numeroRPS = 0;
         String codigoVerificacao = String.Empty;
         Boolean xmlComRPSTesteContemErroSucesso = false; // Quando a prefeitura retorna erro dizendo que foi sucesso (em homologação)
         try
         {
            // No padrão GovDigital remove o prefixo de namespace, incompatível com a extração via XPATH
            if (parametroNFSeCidade.PadraoNFSe == PadroesNFSe.GovDigital)
            {
               dadosRPS.TextoXMLRetornadoPrefeitura = dadosRPS.TextoXMLRetornadoPrefeitura.Replace(@"ns2:", "");
            }

            XDocument xmlRetorno = XDocument.Parse(dadosRPS.TextoXMLRetornadoPrefeitura, LoadOptions.None);
            if (parametroNFSeCidade.PadraoNFSe == PadroesNFSe.CampinasSoftplan)
            {
               numeroRPS = Util.ToInt64(Util.FindXMLNode(xmlRetorno, @"ConsultarNfsePorRpsResult\CompNfse\Nfse\InfNfse\IdentificacaoRps\Numero") ?? String.Empty);
               codigoVerificacao = Util.FindXMLNode(xmlRetorno, @"ConsultarNfsePorRpsResult\CompNfse\Nfse\InfNfse\CodigoVerificacao") ?? String.Empty;
            }
            else if (parametroNFSeCidade.PadraoNFSe == PadroesNFSe.CampinasLocalWeb)
            {
               if (ambienteProducao)
               {
                  numeroRPS = Util.ToInt64(Util.FindXMLNode(xmlRetorno, @"RetornoConsultaNFSeRPS\NotasConsultadas\Nota\NumeroRPS") ?? String.Empty);
                  codigoVerificacao = Util.FindXMLNode(xmlRetorno, @"RetornoConsultaNFSeRPS\NotasConsultadas\Nota\CodigoVerificacao") ?? String.Empty;
               }
               else
               {
                  numeroRPS = Util.ToInt64(Util.FindXMLNode(xmlRetorno, @"Envelope\Body\consultarNFSeRpsResponse\consultarNFSeRpsReturn\RetornoConsultaNFSeRPS\NotasConsultadas\Nota\NumeroRPS") ?? String.Empty);
                  codigoVerificacao = Util.FindXMLNode(xmlRetorno, @"Envelope\Body\consultarNFSeRpsResponse\consultarNFSeRpsReturn\RetornoConsultaNFSeRPS\NotasConsultadas\Nota\CodigoVerificacao") ?? String.Empty;
                  xmlComRPSTesteContemErroSucesso = Util.ToInt32(Util.FindXMLNode(xmlRetorno, @"RetornoEnvioLoteRPS\Alertas\Alerta\Codigo") ?? String.Empty) == 1476;
               }
            }
            else if (parametroNFSeCidade.PadraoNFSe == PadroesNFSe.MogiGuacu)
            {
               numeroRPS = Util.ToInt64(Util.FindXMLNode(xmlRetorno, @"ConsultarNfseRpsResposta\CompNfse\Nfse\InfNfse\IdentificacaoRps\Numero") ?? String.Empty);
               codigoVerificacao = Util.FindXMLNode(xmlRetorno, @"ConsultarNfseRpsResposta\CompNfse\Nfse\InfNfse\CodigoVerificacao") ?? String.Empty;
            }
            else if (parametroNFSeCidade.PadraoNFSe == PadroesNFSe.GovDigital)
            {
               numeroRPS = Util.ToInt64(Util.FindXMLNode(xmlRetorno, @"ConsultarNfseRpsResposta\CompNfse\Nfse\InfNfse\DeclaracaoPrestacaoServico\InfDeclaracaoPrestacaoServico\Rps\IdentificacaoRps\Numero") ?? String.Empty);
               codigoVerificacao = Util.FindXMLNode(xmlRetorno, @"ConsultarNfseRpsResposta\CompNfse\Nfse\InfNfse\CodigoVerificacao") ?? String.Empty;

               // GovDigital replies come either as a query response or as a synchronous lot
               // response. The lot paths are tried only for the values the first paths left empty.
               if (numeroRPS == 0)
               {
                  numeroRPS = Util.ToInt64(Util.FindXMLNode(xmlRetorno, @"EnviarLoteRpsSincronoResposta\ListaNfse\CompNfse\Nfse\InfNfse\DeclaracaoPrestacaoServico\InfDeclaracaoPrestacaoServico\Rps\IdentificacaoRps\Numero") ?? String.Empty);
               }
               if (Util.IsNullOrTrimEmpty(codigoVerificacao))
               {
                  codigoVerificacao = Util.FindXMLNode(xmlRetorno, @"EnviarLoteRpsSincronoResposta\ListaNfse\CompNfse\Nfse\InfNfse\CodigoVerificacao") ?? String.Empty;
               }
            }
         }
         catch (Exception ex)
         {
            Util.GerarLog(TiposLog.NFSe, "NFS-e: ERRO na leitura do XML recebido da prefeitura: " + Util.GetExceptionDetails(ex));
            return false;
         }

         // Em homologação, a prefeitura retorna um alerta de erro mesmo quando a emissão foi aceita
         if (parametroNFSeCidade.PadraoNFSe == PadroesNFSe.CampinasLocalWeb && !ambienteProducao)
         {
            // Example: when that alert is present, a reply for RPS 57 gets NumeroNFSe 57. The
            // backup and first-number handling, which need a positive NumeroNFSe, then apply.
            if (xmlComRPSTesteContemErroSucesso)
            {
               dadosRPS.NumeroNFSe = dadosRPS.NumeroRPS;
            }
            return xmlComRPSTesteContemErroSucesso;
         }

         // Outside that case all three must hold: a positive number, equal to the number the web
         // service reported, and an identical verification code.
         if (numeroRPS <= 0)
         {
            Util.GerarLog(TiposLog.NFSe, "NFS-e: O retorno do WS contém dados incompletos");
            return false;
         }
         if (dadosRPS.NumeroRPS != numeroRPS)
         {
            Util.GerarLog(TiposLog.NFSe, "NFS-e: O retorno do WS contém um número de RPS diferente do esperado (dentro do XML recebido da prefeitura)");
            return false;
         }
         if (dadosRPS.CodigoVerificacaoGeracao != codigoVerificacao)
         {
            Util.GerarLog(TiposLog.NFSe, "NFS-e: O retorno do WS contém um código de verificação diferente do esperado (dentro do XML recebido da prefeitura)");
            return false;
         }
         
         return true;
      }
      
      /// <summary>
      /// Asks the status query for the situation and the full municipal XML and nothing else;
      /// extrairDadosNFSeRetornadosWS reads that XML from DocXML.
      /// </summary>
      private static String montarXMLParametrosConsultaSituacaoRPS()
      {
         // Não pode formatar o XML
         XElement xmlSolicitacao = new XElement("ParametrosConsulta",
            new XElement("Situacao", "S"),
            new XElement("XMLCompleto", "S"),
            new XElement("XMLLink", "N"),
            new XElement("PDFBase64", "N"),
            new XElement("PDFLink", "N"),
            new XElement("Eventos", "N")
         );
         
         return xmlSolicitacao.ToString(SaveOptions.DisableFormatting);
      }

      /// <summary>
      /// Builds the generation XML for the sale's service items: Envio holding RPS with Prestador,
      /// ListaItens, Servico and Tomador. Amounts use a dot as decimal separator and are rounded to
      /// two places as they accumulate. The taker comes from the registered client, or else the
      /// walk-in client. The tax regime, the ISS retention decision and the emitter city fill fixed
      /// fields.
      /// </summary>
      private static String montarXMLSolicitacaoGeracaoNota(Dados.Venda venda, Int64 numeroRPS, String serieRPS)
      {
         RegimeTributario rt = Sistema.ObterRegimeTributarioAtual();

         // Dados do serviço                  
         Data.Servico servico = null;

         // Dados para a tag "Item" e totais do serviço
         Double valorTotalItem = 0;
         Double valorTotal = 0;
         Double valorISSItem = 0;
         Double valorISSTotal = 0;
         Double valorDescontoItem = 0;
         TiposDescontoAcrescimo tipoAcrescimoItem = TiposDescontoAcrescimo.Nenhum;
         Double precoUnitarioItem = 0;
         Double valorBaseCalcItem = 0;
         Double valorBaseCalcTotal = 0;
         Double valorLiquido = 0;
         Double issqnItem = 0;
         Double valorIRItem = 0;
         Double valorPISItem = 0;
         Double valorCOFINSItem = 0;
         Double valorCSLLItem = 0;
         Double valorINSSItem = 0;
         Double valorOutrasRetencoes = 0;
         Double aliquotaPIS = 0;
         Double aliquotaCOFINS = 0;
         String issqnAplicavelItem = "";
         String atividadeAplicavelItem = "";
         Double descontoIncondicionando = 0;
         Double descontoCondicionando = 0;
         Double descricoesValorISSRetido = 0;

         // Dados para a tag "Tomador"
         String tomaCPF = "";
         String tomaCNPJ = "";
         String tomaIM = "";
         String tomaRazaoSocial = "";
         String tomaEndereco = "";
         String tomaNumero = "";
         String tomaComplemento = "";
         String tomaBairro = "";
         String tomaCidade = "";
         String tomaCidadeUF = "";
         String tomaUF = "";
         String tomaCEP = "";
         String tomaTelefone = "";
         String tomaEmail = "";
         String tomaIE = "";
         
         // The CPF/CNPJ typed on the sale decides the taker's document; a value that is valid as
         // neither is not sent.
         if (Util.CPFValido(venda.CPF_CNPJ_Consumidor))
         {
            tomaCPF = venda.CPF_CNPJ_Consumidor;
         }
         else if (Util.CNPJValido(venda.CPF_CNPJ_Consumidor))
         {
            tomaCNPJ = venda.CPF_CNPJ_Consumidor;
         }
         
         // A registered client wins over a walk-in client. Without either, only the document and,
         // in development mode, the e-mail are filled.
         if (venda.Cliente != null && venda.Cliente.Id > 0)
         {
            Data.Cliente cliente = venda.Cliente as Data.Cliente;
            
            if (cliente.Juridica != null && !Util.IsNullOrTrimEmpty(cliente.Juridica.NumeroIM))
            {
               tomaIM = cliente.Juridica.NumeroIM.Trim();
            }
            tomaIE = cliente.NumeroRGIE;
            tomaRazaoSocial = cliente.Nome;
            if (cliente.EnderecoPrincipal != null)
            {
               if (!Util.IsNullOrTrimEmpty(cliente.EnderecoPrincipal.Logradouro))
               {
                  tomaEndereco = cliente.EnderecoPrincipal.Logradouro.Trim();
               }
               if (!Util.IsNullOrTrimEmpty(cliente.EnderecoPrincipal.Numero))
               {
                  tomaNumero = cliente.EnderecoPrincipal.Numero.Trim();
               }
               if (!Util.IsNullOrTrimEmpty(cliente.EnderecoPrincipal.Complemento))
               {
                  tomaComplemento = cliente.EnderecoPrincipal.Complemento.Trim();
               }
               if (!Util.IsNullOrTrimEmpty(cliente.EnderecoPrincipal.Bairro))
               {
                  tomaBairro = cliente.EnderecoPrincipal.Bairro.Trim();
               }
               if (cliente.EnderecoPrincipal.Cidade != null)
               {
                  tomaCidade = cliente.EnderecoPrincipal.Cidade.Nome;
                  tomaCidadeUF = CidadePais.ObterCodigoCidadeUFIBGE(cliente.EnderecoPrincipal.Cidade).ToString();                 
                  tomaUF = cliente.EnderecoPrincipal.Cidade.UF;
               }
               tomaCEP = cliente.EnderecoPrincipal.CEP.ToString();
            }

            if (cliente.ObterTelefone(0) != null)
            {
               tomaTelefone = cliente.ObterTelefone(0).NumeroTelefone;
               if (!Util.IsNullOrTrimEmpty(tomaTelefone))
               {
                  tomaTelefone = Util.ObterApenasNumeros(tomaTelefone);
               }

               // After keeping digits only, a leading 0 is dropped when more than 8 digits remain,
               // so an 11-digit number starting with 0 becomes 10 digits.
               if (!Util.IsNullOrTrimEmpty(tomaTelefone) && tomaTelefone.StartsWith("0") && tomaTelefone.Trim().Length > 8)
               {
                  tomaTelefone = tomaTelefone.Trim().Substring(1);
               }

               // Telefone com DDI não é aceito pela prefeitura; envia vazio
               if (parametroNFSeCidade.PadraoNFSe == PadroesNFSe.CampinasLocalWeb && tomaTelefone != null && tomaTelefone.Length > 10)
               {
                  // Example: when 11 digits remain after the leading zero is removed, they exceed
                  // 10 and CampinasLocalWeb gets an empty phone.
                  tomaTelefone = String.Empty;
               }
            }
            if (cliente.Emails.FirstOrDefault() != null && !Util.IsNullOrTrimEmpty(cliente.Emails.FirstOrDefault().EnderecoEmail))
            {
               tomaEmail = cliente.Emails.FirstOrDefault().EnderecoEmail.Trim();
            }
         }
         else if (venda.ClienteAvulso != null && venda.ClienteAvulso.Id > 0)
         {
            Data.ClienteAvulso cliente = venda.ClienteAvulso;

            tomaIE = cliente.NumeroRGIE;
            tomaRazaoSocial = cliente.Nome;
            if (!Util.IsNullOrTrimEmpty(cliente.Logradouro))
            {
               tomaEndereco = cliente.Logradouro.Trim();
            }
            if (!Util.IsNullOrTrimEmpty(cliente.Numero))
            {
               tomaNumero = cliente.Numero.Trim();
            }
            if (!Util.IsNullOrTrimEmpty(cliente.Complemento))
            {
               tomaComplemento = cliente.Complemento.Trim();
            }
            if (!Util.IsNullOrTrimEmpty(cliente.Bairro))
            {
               tomaBairro = cliente.Bairro.Trim();
            }
            if (cliente.Cidade != null)
            {
               tomaCidade = cliente.Cidade.Nome;
               tomaCidadeUF = CidadePais.ObterCodigoCidadeUFIBGE(cliente.Cidade).ToString();
               tomaUF = cliente.Cidade.UF;
            }
            // The walk-in client's CEP is sent only when positive, while the registered client's
            // CEP is always sent.
            if (cliente.CEP > 0)
            {
               tomaCEP = cliente.CEP.ToString();
            }

            if (!Util.IsNullOrTrimEmpty(cliente.NumeroTelefone1))
            {
               tomaTelefone = Util.ObterApenasNumeros(cliente.NumeroTelefone1);
               if (tomaTelefone.StartsWith("0") && tomaTelefone.Trim().Length > 8)
               {
                  tomaTelefone = tomaTelefone.Trim().Substring(1);
               }

               // Telefone com DDI não é aceito pela prefeitura; envia vazio
               if (parametroNFSeCidade.PadraoNFSe == PadroesNFSe.CampinasLocalWeb && tomaTelefone.Length > 10)
               {
                  tomaTelefone = String.Empty;
               }
            }
            if (!Util.IsNullOrTrimEmpty(cliente.Email))
            {
               tomaEmail = cliente.Email.Trim();
            }
         }

         // Development mode always replaces the taker's e-mail with the one in cfwin.cfg, or with
         // a fixed test address when that one is blank.
         if (Sistema.ModoDesenvolvimento)
         {
            tomaEmail = Util.LerCFG(Path.Combine(Util.PastaExecutavel, "cfwin.cfg"), "Email NFSe").ToLower().Trim();
            if (Util.IsNullOrTrimEmpty(tomaEmail))
            {
               tomaEmail = "nfse.teste@empresa.example";
            }
         }

         // CampinasSoftplan gets a CPF of zeros when the taker has no document.
         if (parametroNFSeCidade.PadraoNFSe == PadroesNFSe.CampinasSoftplan && Util.IsNullOrTrimEmpty(tomaCPF) && Util.IsNullOrTrimEmpty(tomaCNPJ))
         {
            tomaCPF = "00000000000";
         }
         
         // Se tiver CPF informa apenas o CPF, senão o CNPJ
         XElement xmlTomador = new XElement("Tomador");
         // Only one of TomaCPF or TomaCNPJ is written, CPF first. Every other taker element is
         // always present and left empty when unknown.
         if (!Util.IsNullOrTrimEmpty(tomaCPF))
         {
            xmlTomador.Add(new XElement("TomaCPF", tomaCPF));
         }
         else if (!Util.IsNullOrTrimEmpty(tomaCNPJ))
         {
            xmlTomador.Add(new XElement("TomaCNPJ", tomaCNPJ));
         }
         xmlTomador.Add(new XElement("TomaIM", tomaIM));
         xmlTomador.Add(new XElement("TomaRazaoSocial", tomaRazaoSocial));
         xmlTomador.Add(new XElement("TomatpLgr", ""));
         xmlTomador.Add(new XElement("TomaEndereco", tomaEndereco));
         xmlTomador.Add(new XElement("TomaNumero", tomaNumero));
         xmlTomador.Add(new XElement("TomaComplemento", tomaComplemento));
         xmlTomador.Add(new XElement("TomaBairro", tomaBairro));
         xmlTomador.Add(new XElement("TomacMun", tomaCidadeUF));
         xmlTomador.Add(new XElement("TomaxMun", tomaCidade));
         xmlTomador.Add(new XElement("TomaUF", tomaUF));
         xmlTomador.Add(new XElement("TomaPais", "Brasil"));
         xmlTomador.Add(new XElement("TomaCEP", tomaCEP));
         xmlTomador.Add(new XElement("TomaTelefone", tomaTelefone));
         xmlTomador.Add(new XElement("TomaTipoTelefone", ""));
         xmlTomador.Add(new XElement("TomaEmail", tomaEmail));
         xmlTomador.Add(new XElement("TomaSite", ""));
         xmlTomador.Add(new XElement("TomaIE", tomaIE));      
         xmlTomador.Add(new XElement("TomaIME", ""));
         xmlTomador.Add(new XElement("TomaSituacaoEspecial", ""));
         xmlTomador.Add(new XElement("DocTomadorEstrangeiro", ""));                             

         // The same retention decision applies to every item and to the totals.
         Boolean reterISS = false;
         if (VerificarNecessidadeReterISS(venda))
         {
            reterISS = true;
         }
         
         // Dados de envio
         XElement xmlDadosEnvio = new XElement("Envio",
            new XElement("ModeloDocumento", "NFSE"),
            new XElement("Versao", "1.00")
         );
         
         // Dados da prestação
         XElement xmlPrestacao = new XElement("RPS",            
            new XElement("RPSNumero", numeroRPS),
            new XElement("RPSSerie", serieRPS),
            new XElement("RPSTipo", "1"),
            new XElement("dEmis", String.Format("{0:s}", DateTime.Now)), // -> 2016-12-10T16:00:00
            new XElement("natOp", "1"), // 1- Tributação do Município
            new XElement("Operacao", "A"),
            new XElement("OptSN", rt.TipoRegimeTributario == RegimesTributarios.MicroEmpresaPequenoPorte ? "1" : "2"),
            new XElement("IncCult", "2"),  // Incentivo Cultural - 1-Sim 2-Não
            new XElement("Status", 1), //1-ATIVO 2-CANCELADO 3-INATIVO
            new XElement("tpAmb", (ambienteProducao ? 1 : 2))      // 1-Produção 2-Homologação
         );
                           
         // Dados do prestador
         String telComercial_Empresa = Sistema.Empresa.TelefoneComercial;
         if (!Util.IsNullOrTrimEmpty(telComercial_Empresa))
         {
            telComercial_Empresa = Util.ObterApenasNumeros(telComercial_Empresa);
         }

         // Same leading-zero rule as for the taker's phone; the 10-digit limit is not applied to
         // the emitter.
         if (!Util.IsNullOrTrimEmpty(telComercial_Empresa) && telComercial_Empresa.StartsWith("0") && telComercial_Empresa.Trim().Length > 8)
         {
            telComercial_Empresa = telComercial_Empresa.Trim().Substring(1);
         }

         XElement xmlPrestador = new XElement("Prestador",            
            new XElement("CNPJ_prest", Util.ObterApenasNumeros(Sistema.CNPJEmpresa)),     // Obrigatório se o prestador tiver CNPJ
            new XElement("CPF_prest", ""),
            new XElement("xNome", Sistema.Registro.RazaoSocialOuNomeFantasia),
            new XElement("xFant", Sistema.Registro.NomeFantasia),
            new XElement("IM", Util.ObterApenasNumeros(Sistema.Empresa.InscricaoMunicipal)),
            new XElement("IE", Util.ObterApenasNumeros(Sistema.IEEmpresa)),
            new XElement("CMC", "")
         );         
         // Endereço do prestador
         XElement xmlEnderecoPrestador = new XElement("enderPrest",
            new XElement("TPEnd", ""),
            new XElement("xLgr", Sistema.Registro.Rua),
            new XElement("nro", Sistema.Registro.Numero),
            new XElement("xCpl", Sistema.Registro.ComplementoEndereco),
            new XElement("xBairro", Sistema.Registro.Bairro),
            new XElement("cMun", CidadePais.ObterCodigoCidadeUFIBGE(cidade)),
            new XElement("UF", Sistema.Registro.UF),
            new XElement("CEP", Sistema.Registro.CEP),
            new XElement("fone", telComercial_Empresa),
            new XElement("Email", Sistema.Empresa.Email)
         );         
         xmlPrestador.Add(xmlEnderecoPrestador);
         
         // Dados dos itens do serviço
         XElement xmlListaItens = new XElement("ListaItens");
         // Only items that are services and not cancelled become Item elements; other goods in the
         // sale are left out of the RPS.
         foreach (ItemVenda item in venda.Itens)
         {
            if (item.Situacao != SituacoesItemVenda.Cancelado && item.TipoEntidade == TiposEntidadeItemVenda.Servico)
            {
               // -----> Valida se não tem problema com destaque de desconto/acréscimo
               servico = item.Servico;
               int doisDecimaisPadrao = 2;
               precoUnitarioItem = item.PrecoUnitario;
               valorDescontoItem = item.ValorDescontoAcrescimo;
               tipoAcrescimoItem = item.TipoDescontoAcrescimo;
               // When the discount or surcharge is not shown separately, the special price already
               // includes it and nothing is reported as a discount.
               if (!PDV.VerificarOpcaoDestaqueDescontoAcrescimo(item))
               {
                  precoUnitarioItem = item.PrecoEspecial;
                  valorDescontoItem = 0;
                  tipoAcrescimoItem = TiposDescontoAcrescimo.Nenhum;
               }

               if (tipoAcrescimoItem == TiposDescontoAcrescimo.Acrescimo)
               {
                  // A surcharge is spread into the unit price: 2.00 over 4 units on a 10.00 price
                  // gives 10.50.
                  precoUnitarioItem = Math.Round(precoUnitarioItem + (valorDescontoItem / item.Quantidade), doisDecimaisPadrao);
               }
               // -------
               
               valorISSItem = ((servico.PercentualISSQNAplicavel * (item.ValorTotal + item.ValorISSRetido)) / 100.0);
               // valorISSItem, just above, is computed on the gross item value with any withheld
               // ISS added back: 5% of 95.00 + 5.00 is 5.00.
               valorISSTotal += valorISSItem;
                              
               if (reterISS)
               {
                  // With retention, the withheld total is the sum of the item ISS values, rounded
                  // at each step.
                  descricoesValorISSRetido = Math.Round(descricoesValorISSRetido + valorISSItem, doisDecimaisPadrao);
               }

               if (tipoAcrescimoItem == TiposDescontoAcrescimo.Desconto)
               {
                  // A discounted item reports the discount added back in its total and taken off
                  // again in its base. A value of 90.00 with a 10.00 discount gives ItemVlrTotal
                  // 100.00 and ItemBaseCalculo 90.00, and adds 10.00 to ValDescIncond.
                  valorTotalItem = Math.Round(item.ValorTotal + item.ValorISSRetido + valorDescontoItem, doisDecimaisPadrao);
                  valorTotal = Math.Round(valorTotal + valorTotalItem, doisDecimaisPadrao);

                  descontoIncondicionando = Math.Round(descontoIncondicionando + valorDescontoItem, doisDecimaisPadrao);
                  valorBaseCalcItem = Math.Round(valorTotalItem - valorDescontoItem, doisDecimaisPadrao);
                  valorBaseCalcTotal = Math.Round(valorBaseCalcTotal + valorBaseCalcItem, doisDecimaisPadrao);
               }
               else
               {
                  valorTotalItem = Math.Round(item.ValorTotal + item.ValorISSRetido, doisDecimaisPadrao);
                  valorTotal = Math.Round(valorTotal + valorTotalItem, doisDecimaisPadrao);

                  valorBaseCalcItem = valorTotalItem;
                  valorBaseCalcTotal = Math.Round(valorBaseCalcTotal + valorBaseCalcItem, doisDecimaisPadrao);
               }

               // The rate goes out as a fraction with four places, so 5% becomes 0.0500. issqnItem
               // and issqnAplicavelItem keep the last item's values, which the Valores and Servico
               // blocks below use for the whole note.
               issqnItem = Math.Round(servico.PercentualISSQNAplicavel / 100.0, 4);
               // The service-list code is left-padded with zeros to five characters, or empty when
               // the service has no list.
               issqnAplicavelItem = servico.ListaServicos != null ? servico.ListaServicos.Codigo.PadLeft(5, '0') : "";
               
               // The descriptions of all items, one per line, become the Discriminacao text.
               atividadeAplicavelItem = atividadeAplicavelItem + item.DescricaoItem + Environment.NewLine;
               
               XElement xmlItem = new XElement("Item");
               xmlItem.Add(new XElement("ItemSeq", item.NumeroItem));
               xmlItem.Add(new XElement("ItemCod", item.CodigoFiscal));
               xmlItem.Add(new XElement("ItemDesc", item.DescricaoItem));
               xmlItem.Add(new XElement("ItemQtde", Util.ToString(item.Quantidade, "0.00", '.')));
               xmlItem.Add(new XElement("ItemvUnit", Util.ToString(precoUnitarioItem, "0.00", '.')));
               xmlItem.Add(new XElement("ItemuMed", item.SiglaUnidadeMedida));
               xmlItem.Add(new XElement("ItemTributavel", "S"));
               xmlItem.Add(new XElement("ItemcCnae", servico.CNAEAplicavel));
               xmlItem.Add(new XElement("ItemTributMunicipio", issqnAplicavelItem));
               xmlItem.Add(new XElement("ItemvIss", Util.ToString(valorISSItem, "0.00", '.')));
               if (tipoAcrescimoItem == TiposDescontoAcrescimo.Desconto)
               {
                  xmlItem.Add(new XElement("ItemvDesconto", Util.ToString(valorDescontoItem, "0.00", '.')));
               }
               xmlItem.Add(new XElement("ItemVlrTotal", Util.ToString(valorTotalItem, "0.00", '.')));
               xmlItem.Add(new XElement("ItemAliquota", Util.ToString(issqnItem, "0.0000", '.')));
               xmlItem.Add(new XElement("ItemBaseCalculo", Util.ToString(valorBaseCalcItem, "0.00", '.')));
               xmlItem.Add(new XElement("ItemIteListServico", issqnAplicavelItem));
               xmlItem.Add(new XElement("ItemcMunIncidencia", CidadePais.ObterCodigoCidadeUFIBGE(cidade)));
               // ItemVlrLiquido is the item value net of withheld ISS, while ItemVlrTotal is the
               // gross value.
               xmlItem.Add(new XElement("ItemVlrLiquido", Util.ToString(item.ValorTotal, "0.00", '.')));
               xmlItem.Add(new XElement("ItemIssRetido", (reterISS ? "1" : "2")));   // 1 - SIM. 2 - NÃO.
               xmlItem.Add(new XElement("ItemvlrISSRetido", (reterISS ? Util.ToString(valorISSItem, "0.00", '.') : "0.00")));

               xmlItem.Add(new XElement("ItemvlDed", "0.0000"));
               xmlItem.Add(new XElement("ItemValAliqPIS", "0.0000"));
               xmlItem.Add(new XElement("ItemValPIS", "0.00"));
               xmlItem.Add(new XElement("ItemValAliqCOFINS", "0.0000"));
               xmlItem.Add(new XElement("ItemValCOFINS", "0.00"));
               xmlItem.Add(new XElement("ItemValAliqINSS", "0.0000"));
               xmlItem.Add(new XElement("ItemValINSS", "0.00"));
               xmlItem.Add(new XElement("ItemValAliqIR", "0.0000"));
               xmlItem.Add(new XElement("ItemValIR", "0.00"));
               xmlItem.Add(new XElement("ItemValAliqCSLL", "0.0000"));
               xmlItem.Add(new XElement("ItemValCSLL", "0.00"));
               xmlItem.Add(new XElement("ItemRedBCRetido", "0.00"));
               xmlItem.Add(new XElement("ItemBCRetido", "0.00"));
               xmlItem.Add(new XElement("ItemValAliqISSRetido", "0.0000"));
               xmlItem.Add(new XElement("ItemPaisImpDevido", "BR"));
               
               xmlListaItens.Add(xmlItem);
            }
         }

         // Dados dos valores do serviço
         XElement xmlServico = new XElement("Servico");
       
         // The net value is the gross total minus withheld ISS and unconditional discount: 100.00
         // gross with 5.00 withheld and a 10.00 discount gives 85.00.
         valorLiquido = Math.Round(valorTotal - valorPISItem - valorCOFINSItem - valorINSSItem - valorIRItem - valorCSLLItem - valorOutrasRetencoes - descricoesValorISSRetido - descontoIncondicionando - descontoCondicionando, 2);

         XElement xmlValoresServico = new XElement("Valores",
            new XElement("ValServicos", Util.ToString(valorTotal, "0.00", '.')),      // Valor total dos serviços
            new XElement("Tributavel", "S"),                                   // S - Tributável, N - Não tributável
            new XElement("ValAliqISS", Util.ToString(issqnItem, "0.0000", '.')),
            new XElement("ValISS", Util.ToString(valorISSTotal, "0.00", '.')),
            new XElement("ValBaseCalculo", Util.ToString(valorBaseCalcTotal, "0.00", '.')),
            new XElement("ValLiquido", Util.ToString(valorLiquido, "0.00", '.')),
            new XElement("ISSRetido", (reterISS ? "1" : "2")),                                // 1 - SIM. 2 - NÃO.
            new XElement("ValISSRetido", Util.ToString(descricoesValorISSRetido, "0.00", '.')),
            new XElement("ValDeducoes", "0.00"),
            new XElement("ValPIS", Util.ToString(valorPISItem, "0.00", '.')),
            new XElement("ValCOFINS", Util.ToString(valorCOFINSItem, "0.00", '.')),
            new XElement("ValINSS", Util.ToString(valorINSSItem, "0.00", '.')),
            new XElement("ValIR", Util.ToString(valorIRItem, "0.00", '.')),
            new XElement("ValCSLL", Util.ToString(valorCSLLItem, "0.00", '.')),
            new XElement("ValOutrasRetencoes", Util.ToString(valorOutrasRetencoes, "0.00", '.')),
            new XElement("ValAliqPIS", Util.ToString(aliquotaPIS, "0.0000", '.')),
            new XElement("ValAliqCOFINS", Util.ToString(aliquotaCOFINS, "0.0000", '.')),
            new XElement("ValAliqIR", "0.0000"),
            new XElement("ValAliqCSLL", "0.0000"),
            new XElement("ValAliqINSS", "0.0000"),
            new XElement("ValDescIncond", Util.ToString(descontoIncondicionando, "0.00", '.')),
            new XElement("ValDescCond", Util.ToString(descontoCondicionando, "0.00", '.')),
            new XElement("ValAliqISSoMunic", "0.0000"),
            new XElement("InfValPIS", "0.00"),
            new XElement("InfValCOFINS", "0.00"),
            new XElement("ValLiqFatura", "0.00"),
            new XElement("ValBCISSRetido", "0.00")
         );
         xmlServico.Add(xmlValoresServico);

         // A prefeitura exige o CNAE completo do prestador
         String cnaeCompleto = (Sistema.Empresa.CNAE ?? string.Empty).Trim();
         // Example: a seven-character CNAE gets 01 appended for CampinasLocalWeb. Any other
         // length, or any other pattern, is sent as stored.
         if (parametroNFSeCidade.PadraoNFSe == PadroesNFSe.CampinasLocalWeb && cnaeCompleto.Length == 7)
         {
            cnaeCompleto = cnaeCompleto + "01";   // complementa o CNAE para ficar no modelo 0000000-00
         }
         
         xmlServico.Add(new XElement[] 
         { 
            new XElement("IteListServico", issqnAplicavelItem),
            new XElement("Cnae", cnaeCompleto),
            new XElement("TributMunicipio", issqnAplicavelItem),
         });
         // The trailing line break of the item descriptions is removed. acionarWebServiceInvoicy
         // later also strips the breaks between descriptions.
         xmlServico.Add(new XElement("Discriminacao", atividadeAplicavelItem.TrimEnd(new char[] {'\r', '\n'})));
         xmlServico.Add(new XElement("cMun", CidadePais.ObterCodigoCidadeUFIBGE(cidade)));
         xmlServico.Add(new XElement("cMunIncidencia", CidadePais.ObterCodigoCidadeUFIBGE(cidade)));
         xmlServico.Add(new XElement("CodigoAtividadeEconomica", ""));

         // Monta a estrutura final do RPS
         xmlPrestacao.Add(xmlPrestador);
         // Inside RPS, after its own fields, the children go in this order: Prestador, ListaItens,
         // Servico, Tomador.
         xmlPrestacao.Add(xmlListaItens);
         xmlPrestacao.Add(xmlServico);
         xmlPrestacao.Add(xmlTomador);
         xmlDadosEnvio.Add(xmlPrestacao);
         
         // Serialized without formatting, so no whitespace is added between elements.
         return xmlDadosEnvio.ToString(SaveOptions.DisableFormatting);
      }

      /// <summary>
      /// Prints the provisional receipt for the sale's note, on the non-fiscal printer when one is
      /// configured and otherwise on the ECF as a management report. The fixed-width layout comes
      /// from the column count the ECF layer reports. Cancelled items are skipped. Totals, payments
      /// and change follow, and a finished sale also gets the complementary text and the legal
      /// notice with the conversion deadline.
      /// </summary>
      internal static void ImprimirComprovanteNota(Dados.Venda venda, Boolean reimpressao)
      {
         // The ECF is turned off while the non-fiscal printer is used and turned back on
         // otherwise. After a reprint on the non-fiscal printer it is turned on again if an ECF is
         // current.
         if (ComunicacaoImpressoraNaoFiscal.ImpressoraConfigurada)
         {
            ComunicacaoECF.DesativarECF();
         }
         else
         {
            ComunicacaoECF.ReativarECF();
         }

         // Obtém informações do ECF atual
         int tamanhoLinha = ComunicacaoECF.ObterNumeroColunasImpressao();

         // Prepara as colunas da impressão
         StringBuilder recibo = new StringBuilder();
         string linhaEmBranco = new string(' ', tamanhoLinha);
         string linhaAbaixo = new string('-', tamanhoLinha);
         // Example: 48 columns leave 22 for the description. The header pads 48 − 38 = 10 spaces,
         // and total lines pad labels to 36 before a 12-character value.
         int tamanhoColunaDescricao = tamanhoLinha - 26;  // Nesse espaço serão somadas as quantidades (3), unitário (8), espaços em branco (nas linhas - 3), alíquota (4), valor (9), espaço em branco (nas linhas - 1)

         // Nota de serviço
         Dados.NFSe notaServico = venda.DocumentoFiscal as Dados.NFSe;
                  
         // Inicializa impressão do relatório
         Double totalRecibo = 0;
         Double totalReciboISSQN = 0;         
         String tituloRecibo = "RECIBO PROVISÓRIO DE SERVIÇOS";

         // Adiciona logotipo
         recibo.AppendLine(ComunicacaoImpressoraNaoFiscal.AdicionarLogotipo(TipoDocumentoImprimir.Comprovante));

         // Se a venda for cancelada, apresenta a mensagem
         if (venda.Situacao == SituacoesVenda.CanceladaComDocFiscal || venda.Situacao == SituacoesVenda.Cancelada)
         {
            // The banner is centred within tamanhoLinha / 2 columns.
            recibo.AppendLine(Util.FormatarTextoImpressao(Util.CentralizarTexto("** CANCELADO **", tamanhoLinha / 2), FormatacoesTextoImpressao.Negrito)).AppendLine(linhaEmBranco);
         }

         // Se for reimpressão, informa isso no cupom
         if (reimpressao)
         {
            recibo.AppendLine(Util.CentralizarTexto("Reimpressão", tamanhoLinha)).AppendLine(linhaEmBranco);
         }
         recibo.AppendLine("Número RPS..: " + notaServico.NumeroRPS.ToString());
         recibo.AppendLine("Número NFS-e: " + notaServico.NumeroNFSe.ToString());
         recibo.AppendLine("Data/hora emissão: " + notaServico.DataHoraCPUEncerramento.ToString("dd/MM/yyyy HH:mm:ss"));

         // Totais                  
         if (venda.Itens.Count > 0)
         {
            recibo.AppendLine(linhaAbaixo);

            recibo.AppendLine("QTD DESCRIÇÃO" + new string(' ', tamanhoLinha - 38) + "ISSQN(%)   UNIT. VALOR R$");

            recibo.AppendLine(linhaAbaixo);

            Double totalDescontos = 0;
            Double totalAcrescimos = 0;
            Double totalItem = 0;
            Double totalISSRetido = 0;
            foreach (ItemVenda item in venda.Itens)
            {
               if (item.Situacao != SituacoesItemVenda.Cancelado)
               {
                  Double precoUnitarioItem = item.PrecoUnitario;
                  Double valorDescontoItem = item.ValorDescontoAcrescimo;
                  TiposDescontoAcrescimo tipoAcrescimoItem = item.TipoDescontoAcrescimo;
                  if (!PDV.VerificarOpcaoDestaqueDescontoAcrescimo(item))
                  {
                     precoUnitarioItem = item.PrecoEspecial;
                     valorDescontoItem = 0;
                     tipoAcrescimoItem = TiposDescontoAcrescimo.Nenhum;
                  }
                  
                  // Receipt totals add withheld ISS back, so the lines show gross values.
                  totalRecibo = Math.Round(totalRecibo + item.ValorTotal + item.ValorISSRetido, 2);
                  totalReciboISSQN = Math.Round(totalReciboISSQN + ((item.ValorTotal + item.ValorISSRetido) * (item.PercentualImposto / 100)), 2);
                  totalISSRetido = Math.Round(totalISSRetido + item.ValorISSRetido, 2);
                               
                  recibo.Append(item.Quantidade.ToString().PadLeft(3, ' ') + " ");
                  recibo.Append(Util.SubstringEx(item.DescricaoItem, tamanhoColunaDescricao).PadRight(tamanhoColunaDescricao + 1, ' '));
                  recibo.Append(Util.ToString(item.PercentualImposto, "0.00", ',').PadLeft(4, ' '));
                  // The unit price follows the same separate-display rule as the XML: without a
                  // separate discount the special price is shown and no discount is counted.
                  recibo.Append(precoUnitarioItem.ToString("0.00").PadLeft(8, ' '));
                  
                  // Calcula subtotal do registro
                  if (valorDescontoItem != 0)
                  {
                     if (tipoAcrescimoItem == TiposDescontoAcrescimo.Desconto)
                     {
                        totalItem = Math.Round(item.ValorTotal + item.ValorISSRetido + valorDescontoItem, 2);
                        // Discounts accumulate as negative numbers, so a 10.00 discount makes
                        // totalDescontos −10.00.
                        totalDescontos = Math.Round(totalDescontos + (valorDescontoItem * -1), 2);
                     }
                     else if (tipoAcrescimoItem == TiposDescontoAcrescimo.Acrescimo)
                     {
                        totalItem = Math.Round(item.ValorTotal + item.ValorISSRetido - valorDescontoItem, 2);
                        totalAcrescimos = Math.Round(totalAcrescimos + valorDescontoItem, 2);
                     }
                  }
                  else
                  {
                     totalItem = Math.Round(item.ValorTotal + item.ValorISSRetido, 2);
                  }
                     
                  recibo.AppendLine(totalItem.ToString("0.00").PadLeft(9, ' '));
               }
            }
            
            recibo.AppendLine(linhaEmBranco);
            recibo.Append("TOTAL R$".PadLeft(tamanhoLinha - 12, ' '));
            // TOTAL rebuilds the gross amount from the net. With net 90.00 and a 10.00 discount,
            // 10.00 − 0 + 0 + 90.00 gives 100.00; a surcharge is subtracted and withheld ISS is
            // added back.
            recibo.AppendLine(Math.Round(((totalDescontos * -1) - totalAcrescimos + totalISSRetido + venda.ValorTotalLiquido), 2).ToString("0.00").PadLeft(12, ' '));
            // The breakdown and the À PAGAR line appear only when a discount, surcharge or
            // withheld ISS separates gross from net.
            if (totalDescontos != 0 || totalAcrescimos != 0 || totalISSRetido > 0)
            {
               if (totalDescontos != 0)
               {
                  recibo.Append("DESCONTO R$".PadLeft(tamanhoLinha - 12, ' '));
                  recibo.AppendLine(totalDescontos.ToString("0.00").PadLeft(12, ' '));
               }
               if (totalAcrescimos != 0)
               {
                  recibo.Append("ACRÉSCIMO R$".PadLeft(tamanhoLinha - 12, ' '));
                  recibo.AppendLine(("+" + totalAcrescimos.ToString("0.00")).PadLeft(12, ' '));
               }
               if (totalISSRetido > 0)
               {
                  recibo.Append("IMPOSTO RETIDO R$".PadLeft(tamanhoLinha - 12, ' '));
                  // Withheld ISS is printed with a leading minus, and any minus sign in the number
                  // itself becomes a space.
                  recibo.AppendLine(("-" + totalISSRetido.ToString("0.00").Replace('-', ' ')).PadLeft(12, ' '));
               }
               recibo.Append("À PAGAR R$".PadLeft(tamanhoLinha - 12, ' '));
               recibo.AppendLine(venda.ValorTotalLiquido.ToString("0.00").PadLeft(12, ' '));
            }
            // Change is the sum of ValorTroco over all payments and is printed once, after the
            // payment lines.
            Double totalTroco = Math.Round(venda.Pagamentos.Sum(p => p.ValorTroco), 2);
            foreach (Data.Pagamento pag in venda.Pagamentos.ToList())
            {
               recibo.Append((pag.FormaPagamento.Descricao + " R$").PadLeft(tamanhoLinha - 12, ' ').ToUpper());
               recibo.AppendLine(pag.Valor.ToString("0.00").PadLeft(12, ' '));
            }
            if (totalTroco > 0)
            {
               recibo.Append("TROCO R$".PadLeft(tamanhoLinha - 12, ' '));
               recibo.AppendLine(totalTroco.ToString("0.00").PadLeft(12, ' '));
            }
                  
            if (venda.Situacao == SituacoesVenda.Finalizada)
            {
               recibo.AppendLine(linhaAbaixo);
               recibo.AppendLine(Venda.DefinirTextoComplementarCupom(venda, false));
               recibo.AppendLine(linhaAbaixo);
               
               // A deadline of 0 defaults to 10 days. One day or less is written in hours (1 gives
               // 24 horas); larger values are written in days.
               Int32 prazoEmissao = parametroNFSeCidade.PrazoConversaoRPS > 0 ? parametroNFSeCidade.PrazoConversaoRPS : 10;
               String prazoEmissaoMsg = prazoEmissao <= 1 ? String.Format("{0} horas", prazoEmissao * 24) : String.Format("{0} dias", prazoEmissao);

               foreach (String linha in Util.JustificarTextoLongo(String.Format("Este documento não é válido como nota fiscal de serviços, mas apenas como recibo provisório de serviço e deverá obrigatoriamente ser convertido em nota fiscal eletrônica de serviço no prazo máximo de {0}, conforme decreto municipal. Consulte a conversão deste documento em nota fiscal eletrônica de serviço no site da prefeitura.", prazoEmissaoMsg), tamanhoLinha, false))
               {
                  recibo.AppendLine(linha);
               }
            }
                                    
            // Trailing line breaks are removed so the report does not end with blank lines.
            String relatorio = recibo.ToString().TrimEnd(new char[] { '\r', '\n' });

            if (ComunicacaoImpressoraNaoFiscal.ImpressoraConfigurada)
            {
               String msg;
               ComunicacaoImpressoraNaoFiscal.ImprimirRelatorioGerencial(tituloRecibo, relatorio, out msg);
               if (reimpressao && ComunicacaoECF.DadosECFAtual != null)
               {
                  ComunicacaoECF.ReativarECF();
               }
            }
            else
            {
               // Without a non-fiscal printer the receipt goes to the ECF's RPS management report.
               ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialRPS, tituloRecibo, relatorio);
            }
         }
      }

      /// <summary>
      /// Public entry point for cancellation. AtualizarSituacaoRPS uses the same private method to
      /// resend a pending cancellation.
      /// </summary>
      internal static Boolean CancelarNota(Dados.Venda venda, out String msgErro)
      {
         return enviarSolicitacaoCancelamentoNota(venda, out msgErro);      
      }

      /// <summary>
      /// Cancels the sale's note, or records the cancellation for later when it cannot be sent. A
      /// note whose emission is still pending is refreshed first through AtualizarSituacaoRPS. A
      /// rejected emission needs no cancellation and is marked NaoSolicitado. An unauthorized RPS
      /// or a network error falls back to offline contingency with the fake code -98 when allowed.
      /// Every path that reaches the end saves the note, with replication and a new closing time
      /// only if the cancellation state changed. The result is true when the note is cancelled,
      /// pending, in process or needs no cancellation.
      /// </summary>
      private static Boolean enviarSolicitacaoCancelamentoNota(Dados.Venda venda, out String msgErro)
      {
         msgErro = null;

         Dados.NFSe notaServico = venda.DocumentoFiscal as Dados.NFSe;         

         DadosNFSeRetornoWebServiceInvoicy dadosRPS = null;
         Boolean salvarAtualizacao = false;

         // Se a nota está aguardando cancelar, assume que foi falso positivo e não chama mais a Invoicy de novo.
         // Adicionado pois ao tentar consultar a situação após uma interrupção em pleno cancelamento, a nota
         // retorna vazia, dizendo que não existe para consulta
         Boolean situacaoAguardandoCancelar = notaServico.SituacaoCancelamentoNFSe == SituacoesCancelamentoNFSe.AguardandoProcessamento;
         // Set by any reason to fall back to offline contingency, not only by a network error.
         Boolean erroRedeConsultarSituacao = false;
         SituacoesCancelamentoNFSe situacaoCancelamentoNota_Anterior = notaServico.SituacaoCancelamentoNFSe;

         // Se a situação é aguardando emissão, atualiza antes a situação do RPS (a nota só é
         // cancelável depois de autorizada pela prefeitura)
         if (notaServico.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.NaoEmitido || notaServico.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.AguardandoProcessamento)
         {
            // AtualizarSituacaoRPS may itself resend the pending cancellation when it finds the
            // RPS authorized. Its failure leads to contingency only when no cancellation was
            // already pending.
            if (!AtualizarSituacaoRPS(venda, out msgErro) && !situacaoAguardandoCancelar)
            {
               erroRedeConsultarSituacao = true;
            }
         }

         // Checked after the refresh above, so a rejection found just now also ends here.
         if (notaServico.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.Erro)
         {
            // Se a emissão foi rejeitada, não há nota a cancelar na prefeitura
            notaServico.SituacaoCancelamentoNFSe = SituacoesCancelamentoNFSe.NaoSolicitado;
         }
         else
         {
            List<RetornoWebServiceInvoicy> retornoWebService = null;

            if (!erroRedeConsultarSituacao)
            {
               // Se o RPS ainda não foi autorizado pela prefeitura, verifica se precisa entrar em contingência offline
               if (!situacaoAguardandoCancelar && (notaServico.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.NaoEmitido || notaServico.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.AguardandoProcessamento))
               {
                  // An RPS that is still unauthorized after the refresh goes straight to
                  // contingency. If a cancellation was already pending, the request is sent to the
                  // web service anyway.
                  erroRedeConsultarSituacao = true;
               }
               else
               {
                  // Envia a solicitação para o WebService do Invoicy para cancelar a nota            
                  Boolean erroRede;
                  retornoWebService = acionarWebServiceInvoicy(montarXMLSolicitacaoCancelamentoNota(notaServico), null, OperacoesWebServiceInvoicy.CancelamentoNota, out erroRede);
               
                  if (erroRede && !situacaoAguardandoCancelar)
                  {
                     erroRedeConsultarSituacao = true;
                  }
               }
            }

            // Em caso de erro de rede, verifica se tem autorização para comunicação offline e entra na condição correta
            if (erroRedeConsultarSituacao && verificarPermissaoContingenciaOffline(OperacoesWebServiceInvoicy.CancelamentoNota))
            {
               Util.GerarLog(TiposLog.NFSe, String.Format("NFS-e - Contingência offline!"));

               // Se entrou aqui, um erro de rede ocorreu no momento de tentar cancelar a nota
               DadosNFSeRetornoWebServiceInvoicy dadosNota = new DadosNFSeRetornoWebServiceInvoicy();
               dadosNota.NumeroRPS = notaServico.NumeroRPS;
               dadosNota.Serie = notaServico.Serie;
               dadosNota.NumeroNFSe = notaServico.NumeroNFSe;
               dadosNota.CodigoSituacaoNota = -98;    // Situação em contingência offline
               dadosNota.DescricaoSituacaoNota = "Cancelado em contingência offline";
            
               RetornoWebServiceInvoicy resultadoWebService = new RetornoWebServiceInvoicy();
               resultadoWebService.Operacao = OperacoesWebServiceInvoicy.CancelamentoNota;
               resultadoWebService.CodigoRetornoInvoicy = -98;    // Situação em contingência offline
               resultadoWebService.DescricaoRetornoInvoicy = "Contingência offline";
               resultadoWebService.Sucesso = true;
               resultadoWebService.DadosNotas = new List<DadosNFSeRetornoWebServiceInvoicy>() { dadosNota };
            
               retornoWebService = new List<RetornoWebServiceInvoicy>() { resultadoWebService };
            }

            // Valida resposta
            if (Util.IsNullOrEmpty(retornoWebService))
            {
               // Reached when contingency was refused after a failure that left no reply. The note
               // is not saved on this path.
               msgErro = "Retorno vazio";
               return false;
            }
            if (!analisarRetornoWS(retornoWebService[0], out msgErro))
            {
               return false;
            }
         
            dadosRPS = retornoWebService[0].DadosNotas[0];

            if (!validarDadosRPSRetornados(notaServico.NumeroRPS, notaServico.Serie, dadosRPS))
            {
               msgErro = "Os dados recebidos do servidor estão inconsistentes.";
               return false;
            }

            // -98 gives AguardandoProcessamento, 100 gives EmProcessamentoPelaPrefeitura and 101
            // gives Cancelada; other codes give Erro for an authorized note.
            analisarCodigoSituacaoNFSe(ref notaServico, dadosRPS.CodigoSituacaoNota, OperacoesWebServiceInvoicy.CancelamentoNota);
            if (notaServico.SituacaoCancelamentoNFSe == SituacoesCancelamentoNFSe.Erro)
            {
               msgErro = Util.IsNullOrTrimEmpty(dadosRPS.DescricaoSituacaoNota) ? "Cancelamento rejeitado" : dadosRPS.DescricaoSituacaoNota;
            }
         }

         // Only a changed cancellation state triggers replication and a new closing time. A
         // rejected note turned to NaoSolicitado counts as a change when its state was different
         // before.
         salvarAtualizacao = situacaoCancelamentoNota_Anterior != notaServico.SituacaoCancelamentoNFSe;            

         // moverXMLPastaNotasCanceladas treats a missing source file as done, so repeating the
         // move changes nothing.
         if (notaServico.SituacaoCancelamentoNFSe == SituacoesCancelamentoNFSe.Cancelada)
         {
            moverXMLPastaNotasCanceladas(notaServico);
         }

         if (salvarAtualizacao)
         {
            notaServico.DataHoraCPUEncerramento = DateTime.Now;
         }
         salvarNFSe(notaServico, venda, salvarAtualizacao);
         
         return (notaServico.SituacaoCancelamentoNFSe == SituacoesCancelamentoNFSe.AguardandoProcessamento || notaServico.SituacaoCancelamentoNFSe == SituacoesCancelamentoNFSe.EmProcessamentoPelaPrefeitura || notaServico.SituacaoCancelamentoNFSe == SituacoesCancelamentoNFSe.Cancelada || notaServico.SituacaoCancelamentoNFSe == SituacoesCancelamentoNFSe.NaoSolicitado);
      }

      /// <summary>
      /// Builds the cancellation event from the note's NFS-e and RPS numbers, its series, the
      /// digits of the company CNPJ and the environment, with a fixed event type and no formatting.
      /// </summary>
      private static String montarXMLSolicitacaoCancelamentoNota(Dados.NFSe nota)
      {
         XElement xmlSolicitacao = new XElement("EnvioEvento",
               new XElement("ModeloDocumento", "NFSE"),
               new XElement("Versao", "1.00"),
               new XElement("Evento",
                  new XElement("CNPJ", Util.ObterApenasNumeros(Sistema.CNPJEmpresa)),
                  new XElement("NFSeNumero", nota.NumeroNFSe.ToString()),
                  new XElement("RPSNumero", nota.NumeroRPS.ToString()),
                  new XElement("RPSSerie", nota.Serie),                  
                  new XElement("EveTp", "110111"),
                  new XElement("tpAmb", (ambienteProducao ? 1 : 2))
               )   
         );
         return xmlSolicitacao.ToString(SaveOptions.DisableFormatting);
      }

      /// <summary>
      /// Builds a status query for a single RPS by giving the same number as both ends of the
      /// range.
      /// </summary>
      private static String montarXMLConsultaSituacaoRPS(Int64 numeroRPS, String serieRPS)
      {
         XElement xmlSolicitacao = new XElement("Consulta",
               new XElement("ModeloDocumento", "NFSe"),
               new XElement("Versao", "1.00"),
               new XElement("tpAmb", (ambienteProducao ? 1 : 2)),
               new XElement("CnpjEmissor", Util.ObterApenasNumeros(Sistema.CNPJEmpresa)),
               new XElement("NumeroInicial", numeroRPS),
               new XElement("NumeroFinal", numeroRPS),
               new XElement("Serie", serieRPS)      );
         return xmlSolicitacao.ToString(SaveOptions.DisableFormatting);
      }

      /// <summary>
      /// Brings a sale's note up to date and finishes pending work. It queries the note's state,
      /// sends an RPS left in offline contingency, and resends a pending cancellation once the RPS
      /// is authorized. A document that does not cast to NFSe but has an id is loaded again as
      /// NFSe; without a note the result is false. A failed step makes the result false and skips
      /// the later steps. The alert lists are always refreshed with the sale's state at the end.
      /// </summary>
      public static Boolean AtualizarSituacaoRPS(Dados.Venda venda, out String msgErro)
      {
         msgErro = null;

         Dados.NFSe nota = venda.DocumentoFiscal as Dados.NFSe;
         if (nota == null && venda.DocumentoFiscal != null && venda.DocumentoFiscal.Id > 0)
         {
            nota = DAO.RecuperarUnico<Dados.NFSe>(venda.DocumentoFiscal.Id);
         }
         if (nota == null)
         {
            return false;
         }

         Boolean reimprimir = true;
         if (reimprimir)
         {
            // The document is replaced by the loaded NFSe so that the private methods below can
            // cast it.
            venda.DocumentoFiscal = nota;
            if (!consultarSituacaoAtualRPS(venda, out msgErro))
            {
               // Se a consulta falhar, só segue adiante quando o RPS ainda não foi emitido (contingência offline)
               if (nota.SituacaoProcessamentoRPS != SituacoesProcessamentoRPS.NaoEmitido)
               {
                  reimprimir = false;
               }
            }
         }

         // Se o RPS foi emitido em contingência offline, envia a solicitação de autorização agora
         if (reimprimir && nota.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.NaoEmitido)
         {
            // The send takes the resend path because the note already has an RPS number, so no new
            // number is drawn and no contingency applies.
            if (!enviarSolicitacaoAutorizacaoRPS(venda, out msgErro))
            {
               reimprimir = false;
            }            
         }

         // Se a venda tem solicitação de cancelamento pendente, executa o cancelamento novamente
         if (reimprimir && nota.SituacaoCancelamentoNFSe == SituacoesCancelamentoNFSe.AguardandoProcessamento)
         {
            // A cancellation waiting on an RPS that is still NaoEmitido or AguardandoProcessamento
            // is left for a later sweep.
            if (!(nota.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.NaoEmitido || nota.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.AguardandoProcessamento))
            {
               if (!enviarSolicitacaoCancelamentoNota(venda, out msgErro))
               {
                  reimprimir = false;
               }
            }
         }

         // Uses the sale's current state, so a rejection is flagged according to whether the sale
         // is finished or cancelled.
         AtualizarControleNotasContingencia(nota, venda.Situacao);
         return reimprimir;
      }

      /// <summary>
      /// The file name joins the digits of the company CNPJ and the NFS-e number padded to nine
      /// digits, so number 1234 gives Num000001234. The backup and the cancelled copy share this
      /// name, so a move only changes the folder.
      /// </summary>
      private static String obterNomeArquivoBackupXML(Dados.NFSe nfse)
      {
         return String.Format("NFSe_CNPJ{0}_Num{1:000000000}.xml", Util.ObterApenasNumeros(Sistema.CNPJEmpresa), nfse.NumeroNFSe);
      }

      /// <summary>
      /// Writes the municipal XML as UTF-8 into a year/month/day folder, taken from the closing
      /// time, under every configured backup directory, creating folders as needed and overwriting
      /// an existing file. Each directory gets up to three attempts half a second apart. A single
      /// message is shown if any directory failed.
      /// </summary>
      private static void fazerBackupsXML(Dados.NFSe nfse)
      {
         if (Util.IsNullOrTrimEmpty(nfse.TextoXMLRecebidoPrefeitura))
         {
            return;
         }

         Boolean erro = false;
         String nomeArquivoXML = obterNomeArquivoBackupXML(nfse);
         String caminhoDiretorioNotasAutorizadas = Util.ObterCaminhoDiretorioAnoMesDia(nfse.DataHoraCPUEncerramento);
         foreach (String diretorioBackup in DocumentoFiscal.ObterDiretoriosParaBackup(TiposDocumentoFiscal.NFSe))
         {
            Boolean sucesso = false;
            Int32 tentativas = 0;
            do
            {
               tentativas++;
               sucesso = false;
               if (tentativas > 1)
               {
                  Thread.Sleep(500);
               }
               
               String caminhoCompletoPastaAutorizadas = Path.Combine(diretorioBackup, caminhoDiretorioNotasAutorizadas);
               String caminhoCompletoArquivoXML = Path.Combine(caminhoCompletoPastaAutorizadas, nomeArquivoXML);
                  
               try
               {                  
                  if (!Directory.Exists(caminhoCompletoPastaAutorizadas))
                  {
                     Directory.CreateDirectory(caminhoCompletoPastaAutorizadas);
                  }
                  File.WriteAllText(caminhoCompletoArquivoXML, nfse.TextoXMLRecebidoPrefeitura, Encoding.UTF8);
                  sucesso = true;
               }
               catch (Exception ex)
               {               
                  String msg = String.Format("ERRO ao tentar fazer o backup do arquivo referente a essa NFS-e: {0} - tentativa {1} de criação do arquivo {2}", Util.GetExceptionDetails(ex), tentativas, caminhoCompletoArquivoXML);
                  Util.GerarLog(TiposLog.NFSe, msg);
               }
            }
            while (!sucesso && tentativas < 3);

            if (!sucesso)
            {
               erro = true;
            }
         }

         if (erro)
         {
            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Houve um erro ao tentar fazer o backup do arquivo referente a essa NFS-e!\r\n\r\nEntre em contato com o suporte técnico!", TiposMensagem.Erro);
         }
      }

      /// <summary>
      /// Moves the backup from the authorized folder to its Canceladas subfolder in every backup
      /// directory, copying with overwrite and then deleting the source. The folder comes from the
      /// note's closing time, so the file is found only when DataHoraCPUEncerramento is on the same
      /// day as when the backup was written. A missing source file counts as success.
      /// </summary>
      private static void moverXMLPastaNotasCanceladas(Dados.NFSe nfse)
      {
         Boolean erro = false;
         String nomeArquivoXML = obterNomeArquivoBackupXML(nfse);
         String caminhoDiretorioNotasAutorizadas = Util.ObterCaminhoDiretorioAnoMesDia(nfse.DataHoraCPUEncerramento);
         foreach (String diretorioBackup in DocumentoFiscal.ObterDiretoriosParaBackup(TiposDocumentoFiscal.NFSe))
         {
            Boolean sucesso = false;
            Int32 tentativas = 0;
            do
            {
               tentativas++;
               sucesso = false;
               if (tentativas > 1)
               {
                  Thread.Sleep(500);
               }

               String caminhoCompletoPastaAutorizadas = Path.Combine(diretorioBackup, caminhoDiretorioNotasAutorizadas);
               String caminhoCompletoPastaCanceladas = Path.Combine(diretorioBackup, caminhoDiretorioNotasAutorizadas, "Canceladas");
               String caminhoCompletoArquivoXML_Autorizada = Path.Combine(caminhoCompletoPastaAutorizadas, nomeArquivoXML);

               if (File.Exists(caminhoCompletoArquivoXML_Autorizada))
               {
                  try
                  {
                     if (!Directory.Exists(caminhoCompletoPastaCanceladas))
                     {
                        Directory.CreateDirectory(caminhoCompletoPastaCanceladas);
                     }
                     String caminhoCompletoArquivoXML_Cancelada = Path.Combine(caminhoCompletoPastaCanceladas, nomeArquivoXML);
                     File.Copy(caminhoCompletoArquivoXML_Autorizada, caminhoCompletoArquivoXML_Cancelada, true);
                     File.Delete(caminhoCompletoArquivoXML_Autorizada);
                     sucesso = true;
                  }
                  catch (Exception ex)
                  {
                     String msg = String.Format("ERRO ao tentar mover o backup do arquivo referente a essa NFS-e para a pasta de 'Canceladas': {0} - tentativa {1} de mudança do arquivo {2}", Util.GetExceptionDetails(ex), tentativas, caminhoCompletoArquivoXML_Autorizada);
                     Util.GerarLog(TiposLog.NFSe, msg);
                     // continue jumps to the loop condition, so a failed attempt is retried up to
                     // the third.
                     continue;
                  }
               }
               else
               {
                  sucesso = true;
               }
            }
            while (!sucesso && tentativas < 3);

            if (!sucesso)
            {
               erro = true;
            }
         }

         if (erro)
         {
            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Houve um erro ao tentar mover o backup do arquivo referente a essa NFS-e para a pasta de 'Canceladas'!\r\n\r\nEntre em contato com o suporte técnico!", TiposMensagem.Erro);
         }
      }

      /// <summary>
      /// Decides whether a failed call may be replaced by offline contingency. It never may where
      /// sequential numbering is required. A new emission also needs a recorded last authorization,
      /// in the format registrarDataHoraUltimaAutorizacaoNFSe writes, no more than 48 hours old. A
      /// cancellation is allowed with no time limit. Example: a last authorization 50 hours ago
      /// refuses contingency for emission but still allows it for cancellation.
      /// </summary>
      private static Boolean verificarPermissaoContingenciaOffline(OperacoesWebServiceInvoicy operacao)
      {
         // Cidades que exigem numeração sequencial de documentos não permitem contingência offline
         if (parametroNFSeCidade.ExigirNumeracaoSequencial)
         {
            return false;
         }

         if (operacao == OperacoesWebServiceInvoicy.GeracaoNota)
         {
            String ultimaAutorizacao = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.NFSe_DataHoraUltimoSincronismo_Autorizacao);
            Util.GerarLog(TiposLog.NFSe, "NFS-e: Data/hora da última autorização de NFS-e: " + (ultimaAutorizacao ?? "NULL"));
            DateTime horaUltimaAutorizacao;
            // A missing or malformed timestamp, as before any authorization was recorded, refuses
            // contingency.
            if (!DateTime.TryParseExact(ultimaAutorizacao, "dd/MM/yyyy HH:mm:ss", null, DateTimeStyles.NoCurrentDateDefault, out horaUltimaAutorizacao))
            {
               Util.GerarLog(TiposLog.NFSe, "NFS-e: Contingência off-line não permitida");
               return false;
            }
            else
            {
               Double horasDesdeUltimaAutorizacao = DateTime.Now.Subtract(horaUltimaAutorizacao).TotalHours;
               Util.GerarLog(TiposLog.NFSe, "NFS-e: Horas desde a última autorização de NFS-e: " + horasDesdeUltimaAutorizacao.ToString("0.00"));
               if (horasDesdeUltimaAutorizacao > 48)
               {
                  Util.GerarLog(TiposLog.NFSe, "NFS-e: Contingência off-line não permitida");
                  return false;
               }
            }
         }

         Util.GerarLog(TiposLog.NFSe, "NFS-e: Contingência off-line permitida");
         return true;
      }

      /// <summary>
      /// Decides whether ISS is withheld on the sale's services. It never is when NFS-e is off, for
      /// a null sale, or for a sale with items none of which is a service; a sale with no items
      /// passes that test. A client whose parameter 99 is s always withholds. Otherwise, where the
      /// city parameter asks for it, ISS is withheld when the open service items' ISS reaches
      /// ValorMinimoISSParaRetencao and the taker has a valid CNPJ in the emitter's own city.
      /// </summary>
      public static Boolean VerificarNecessidadeReterISS(Dados.Venda venda)
      {
         Boolean reterISS = false;
         String tomaCPFCNPJ = null;
         Int32 tomaCidadeUF = 0;
         
         if (!Sistema.NFSeAtiva || venda == null || (venda.Itens.Count > 0 && !Venda.VerificarSeVendaContemItensServico(venda)))
         {
            return false;
         }

         if (venda.Cliente != null && venda.Cliente.Id > 0)
         {
            reterISS = (venda.Cliente.LerParametro(99) == "s");   // 99 - retém impostos
         }

         if (!reterISS && parametroNFSeCidade.ReterISSPessoaJuridicaMesmoMunicipio)
         {
            // Example: open service items of 100.00 and 50.00 at 5% give 7.50 of ISS, which passes
            // a minimum of 5.00. A taker with a CPF never qualifies, because only a valid CNPJ is
            // kept.
            if (venda.Itens.Where(i => i.Situacao == SituacoesItemVenda.EmAberto && i.Servico != null && i.Servico.Id > 0).Sum(i => ((i.ValorTotal + i.ValorISSRetido) * i.PercentualImposto / 100d)) >= parametroNFSeCidade.ValorMinimoISSParaRetencao)
            {
               if (venda.Cliente != null && venda.Cliente.Id > 0)
               {
                  Data.Cliente pessoaJuridica = venda.Cliente as Data.Cliente;
                  if (Util.CNPJValido(pessoaJuridica.NumeroCPFCNPJ))
                  {
                     tomaCPFCNPJ = pessoaJuridica.NumeroCPFCNPJ;
                  }
                  if (pessoaJuridica.EnderecoPrincipal != null && pessoaJuridica.EnderecoPrincipal.Cidade != null)
                  {
                     if (pessoaJuridica.EnderecoPrincipal.Cidade.Id > 0 && pessoaJuridica.EnderecoPrincipal.Cidade.Codigo == 0)  // Isso é necessário pois os dados da cidade podem não estar carregados
                     {
                        pessoaJuridica.EnderecoPrincipal.Cidade = CidadePais.RecuperarCidadePorId(pessoaJuridica.EnderecoPrincipal.Cidade.Id);
                     }
                     tomaCidadeUF = CidadePais.ObterCodigoCidadeUFIBGE(pessoaJuridica.EnderecoPrincipal.Cidade);
                  }
               }
               else if (venda.ClienteAvulso != null && venda.ClienteAvulso.Id > 0)
               {
                  Data.ClienteAvulso clienteAvulso = venda.ClienteAvulso;
                  if (Util.CNPJValido(clienteAvulso.NumeroCPFCNPJ))
                  {
                     tomaCPFCNPJ = clienteAvulso.NumeroCPFCNPJ;
                  }
                  if (clienteAvulso.Cidade != null)
                  {
                     tomaCidadeUF = CidadePais.ObterCodigoCidadeUFIBGE(clienteAvulso.Cidade);
                  }
               }
            }

            if (!Util.IsNullOrTrimEmpty(tomaCPFCNPJ) && tomaCidadeUF > 0 && tomaCidadeUF == CidadePais.ObterCodigoCidadeUFIBGE(cidade))
            {
               reterISS = true;
            }
         }

         return reterISS;
      }

      /// <summary>
      /// Saves a note without a sale: nothing is replicated, and for a note in error the sale's
      /// state is looked up by note id.
      /// </summary>
      private static void salvarNFSe(Dados.NFSe nota)
      {
         salvarNFSe(nota, null, false);
      }

      /// <summary>
      /// Saves one note in a single transaction, with an optional replication task for the sale,
      /// and then updates the alert lists. The next status check is recomputed first, so every save
      /// also reschedules. For a note in error, the sale's state comes from the given sale or from
      /// the database, because rejection alerts depend on it.
      /// </summary>
      private static void salvarNFSe(Dados.NFSe nota, Dados.Venda venda, Boolean replicarAtualizacaoDocumentoParaPFWin)
      {
         preencherDataHoraProximaConsulta(ref nota);

         List<ComandoBD> comandosBD = new List<ComandoBD>();
         comandosBD.Add(new ComandoBD(nota, TipoComandoBD.InserirOuAtualizar));
         if (replicarAtualizacaoDocumentoParaPFWin && venda != null && venda.Id > 0)
         {
            Data.TarefaReplicacao tarefa;
            // The task joins the transaction only when the replication layer returns one,
            // identified by the sale id as text.
            Replicacao.AdicionarTarefaFilaReplicacao(venda.Id.ToString(), "ATUALIZACAO_DOC_FISCAL", false, out tarefa);
            if (tarefa != null)
            {
               comandosBD.Add(new ComandoBD(tarefa, TipoComandoBD.Inserir));
            }
         }

         Nullable<SituacoesVenda> situacaoVendaReferenteNotaRejeitada = null;
         if ((nota.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.Erro || nota.SituacaoCancelamentoNFSe == SituacoesCancelamentoNFSe.Erro))
         {
            if (venda != null)
            {
               situacaoVendaReferenteNotaRejeitada = venda.Situacao;
            }
            else
            {
               situacaoVendaReferenteNotaRejeitada = obterSituacaoVendaReferenteNota(nota.Id);
            }
         }
         
         // The alert lists are updated only after the commit, so an exception here leaves them
         // untouched.
         DAO.ExecutarComandosTransacionados(comandosBD);

         AtualizarControleNotasContingencia(nota, situacaoVendaReferenteNotaRejeitada);
      }

      /// <summary>
      /// Reads only the numeric state of the sale that references the note; the result is null when
      /// no sale references it.
      /// </summary>
      private static SituacoesVenda? obterSituacaoVendaReferenteNota(Int32 idNFSe)
      {
         Int16? situacaoVenda = Sistema.Sessao
            .QueryOver<Dados.Venda>()
            .Where(v => v.DocumentoFiscal.Id == idNFSe)
            .Select(v => v.SituacaoNumerica)
            .SingleOrDefault<Int16?>();

         if (!situacaoVenda.HasValue)
         {
            return null;
         }

         return (SituacoesVenda)situacaoVenda.GetValueOrDefault();
      }

      /// <summary>
      /// Sets when the next status check of a pending note is due, spacing checks further apart as
      /// the note ages since closing. Notes that are not pending, or are older than the contingency
      /// period, get null and leave the scheduled checks. The interval is 1 hour under 6 hours, 2
      /// hours under 12, 4 hours under 24, 12 hours under 3 days, 24 hours under 10 days, then 7
      /// days, and the result never goes past closing time plus the period. Example: a note closed
      /// 30 hours ago is checked in 12 hours; with a 15-day period, the 7-day step at day 12 is cut
      /// back to day 15.
      /// </summary>
      private static void preencherDataHoraProximaConsulta(ref Dados.NFSe nota)
      {
         DateTime dataAtual = DateTime.Now;
         TimeSpan diferenca = dataAtual.Subtract(nota.DataHoraCPUEncerramento);
         Double horas = diferenca.TotalHours;
         Double dias = diferenca.TotalDays;

         // Trata apenas notas aguardando processamento ou aguardando cancelar
         if ( 
            !(
               nota.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.NaoEmitido || 
               nota.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.AguardandoProcessamento || 
               nota.SituacaoCancelamentoNFSe == SituacoesCancelamentoNFSe.AguardandoProcessamento || 
               nota.SituacaoCancelamentoNFSe == SituacoesCancelamentoNFSe.EmProcessamentoPelaPrefeitura
            )
            ||
            dias > Sistema.PeriodoDiasTratamentoDocumentosContingencia
         )
         {
            nota.DataHoraProximaConsultaSituacao = null;
            return;
         }

         TimeSpan tempoDecorrido;
         if (horas < 6)
         {
            tempoDecorrido = new TimeSpan(1, 0, 0);      // 1 hora depois
         }
         else if (horas < 12)
         {
            tempoDecorrido = new TimeSpan(2, 0, 0);      // 2 horas depois
         }
         else if (horas < 24)
         {
            tempoDecorrido = new TimeSpan(4, 0, 0);      // 4 horas depois
         }
         else if (dias < 3)
         {
            tempoDecorrido = new TimeSpan(12, 0, 0);     // 12 horas depois
         }
         else if (dias < 10)
         {
            tempoDecorrido = new TimeSpan(24, 0, 0);     // 24 horas depois
         }
         else
         {
            tempoDecorrido = new TimeSpan(7, 0, 0, 0);   // 7 dias depois
         }

         nota.DataHoraProximaConsultaSituacao = dataAtual.Add(tempoDecorrido);

         DateTime dataPosterior = nota.DataHoraCPUEncerramento.AddDays(Sistema.PeriodoDiasTratamentoDocumentosContingencia);
         if (nota.DataHoraProximaConsultaSituacao.Value > dataPosterior)
         {
            nota.DataHoraProximaConsultaSituacao = dataPosterior;
         }
      }

      /// <summary>
      /// Returns one general warning, checking offline first, then rejected, then not processed;
      /// the result is an empty string when all lists are empty.
      /// </summary>
      public static String ObterMensagemAlertaContingencia()
      {
         if (!Util.IsNullOrEmpty(idsRPSsEmSituacaoAlerta_ContingenciaOffline))
         {
            return "ATENÇÃO! Existem documentos emitidos em contingência off-line e ainda não enviados! Verifique a conexão com a Internet para evitar penalidades e multas!";
         }
         if (!Util.IsNullOrEmpty(idsRPSsEventosContingenciaRejeitados))
         {
            return "ATENÇÃO! Existem documentos rejeitados pela prefeitura!\r\nPressione Ctrl+F1 para regularizar os documentos e evitar penalidades e multas!";
         }
         if (!Util.IsNullOrEmpty(idsRPSsEmSituacaoAlerta_NaoProcessadosPelaPrefeitura))
         {
            // Uses the display values set by Inicializar, for example 3 dias for an 84-hour
            // threshold.
            return String.Format("ATENÇÃO! Existem documentos RPS emitidos há mais de {0} {1} e ainda não processados pela prefeitura! Verifique o motivo do atraso para evitar penalidades e multas!", qtdTempoAlertaRPSNaoProcessadoPrefeituraParaMsg, nomeUnidadeTempoAlertaParaMsg);
         }

         return String.Empty;
      }

      /// <summary>
      /// Warning for one note. Only the two time-based lists are checked, so a rejected note
      /// returns an empty string here. The lists must exist.
      /// </summary>
      public static String ObterMensagemAlertaContingencia(Dados.NFSe nota)
      {
         if (idsRPSsEmSituacaoAlerta_ContingenciaOffline.Contains(nota.Id))
         {
            return String.Format("ATENÇÃO! Esse documento foi emitido há mais de {0} horas e ainda não foi enviado! Verifique a conexão com a Internet para evitar penalidades e multas!", qtdHorasAlertaRPSParadoEmContingenciaOffline);
         }
         if (idsRPSsEmSituacaoAlerta_NaoProcessadosPelaPrefeitura.Contains(nota.Id))
         {
            return String.Format("ATENÇÃO! Esse documento foi emitido há mais de {0} {1} e ainda não foi processado pela prefeitura! Verifique o motivo do atraso para evitar penalidades e multas!", qtdTempoAlertaRPSNaoProcessadoPrefeituraParaMsg, nomeUnidadeTempoAlertaParaMsg);
         }

         return String.Empty;
      }

      /// <summary>
      /// Public trigger for building the alert lists from the database; it takes effect only once
      /// per process.
      /// </summary>
      public static void IniciarControlesAuxiliares()
      {
         iniciarControleNotasSituacaoAlerta();
      }

      /// <summary>
      /// Replaces the three lists with new empty ones and then feeds each note from
      /// recuperarNotasComFalha through AtualizarControleNotasContingencia, passing the sale state
      /// for notes in error. Ids gathered by earlier saves are discarded and come back only if
      /// their note is among those loaded.
      /// </summary>
      private static void iniciarControleNotasSituacaoAlerta()
      {
         if (controleNotasSituacaoAlertaIniciado)
         {
            return;
         }
     
         idsRPSsEventosContingenciaRejeitados = new List<Int32>();
         idsRPSsEmSituacaoAlerta_ContingenciaOffline = new List<int>();
         idsRPSsEmSituacaoAlerta_NaoProcessadosPelaPrefeitura = new List<int>();
          
         Dictionary<Int32, SituacoesVenda> situacoesVendasReferentesNotasRejeitadas;
         IList<Dados.NFSe> notasFiscaisVerificar = recuperarNotasComFalha(out situacoesVendasReferentesNotasRejeitadas);         
         if (!Util.IsNullOrEmpty(notasFiscaisVerificar))
         {
            foreach (Dados.NFSe nota in notasFiscaisVerificar)
            {
               Nullable<SituacoesVenda> situacaoVendaReferenteNotaRejeitada = null;
               if (nota.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.Erro || nota.SituacaoCancelamentoNFSe == SituacoesCancelamentoNFSe.Erro)
               {
                  if (situacoesVendasReferentesNotasRejeitadas != null && situacoesVendasReferentesNotasRejeitadas.ContainsKey(nota.Id))
                  {
                     situacaoVendaReferenteNotaRejeitada = situacoesVendasReferentesNotasRejeitadas[nota.Id];
                  }
               }

               AtualizarControleNotasContingencia(nota, situacaoVendaReferenteNotaRejeitada);
            }
         }

         controleNotasSituacaoAlertaIniciado = true;
      }

      /// <summary>
      /// Loads this terminal's notes closed within the contingency period that are not authorized,
      /// or whose cancellation is neither unrequested nor done, lowest Id first and at most 300.
      /// For notes in error, a second query maps note id to sale state; the dictionary stays null
      /// when no note is in error.
      /// </summary>
      private static List<Dados.NFSe> recuperarNotasComFalha(out Dictionary<int, SituacoesVenda> situacoesVendasReferentesNotasRejeitadas)
      {
         situacoesVendasReferentesNotasRejeitadas = null;
         List<Dados.NFSe> lista = Sistema.Sessao.QueryOver<Dados.NFSe>()
            .Where(n =>
                n.NumeroTerminalEmissor == Sistema.NumeroTerminal
                && n.DataHoraCPUEncerramento >= DateTime.Now.AddDays(-Sistema.PeriodoDiasTratamentoDocumentosContingencia)
                && (
                      n.SituacaoProcessamentoRPSNumerica != (Int16)SituacoesProcessamentoRPS.EmProcessamentoPelaPrefeitura
                      || (
                         n.SituacaoCancelamentoNFSeNumerica != (Int16)SituacoesCancelamentoNFSe.NaoSolicitado
                         && n.SituacaoCancelamentoNFSeNumerica != (Int16)SituacoesCancelamentoNFSe.Cancelada
                      )
                  )
            )
            .OrderBy(n => n.Id).Asc
            .Take(300)
            .List()
            .ToList();

         if (!Util.IsNullOrEmpty(lista))
         {
            List<Dados.NFSe> notasSituacaoErro = lista.Where(n => n.SituacaoProcessamentoRPS == SituacoesProcessamentoRPS.Erro || n.SituacaoCancelamentoNFSe == SituacoesCancelamentoNFSe.Erro).ToList();
            if (!Util.IsNullOrEmpty(notasSituacaoErro))
            {
               IList<Object[]> situacoesVendas = Sistema.Sessao.QueryOver<Dados.Venda>()
                  .AndRestrictionOn(x => x.DocumentoFiscal.Id).IsIn(notasSituacaoErro.Select(q => q.Id).ToArray())
                  .SelectList(list => list
                     .Select(p => p.DocumentoFiscal.Id)
                     .Select(p => p.SituacaoNumerica)
                  ).List<Object[]>();

               situacoesVendasReferentesNotasRejeitadas = new Dictionary<int, SituacoesVenda>();
               foreach (Object[] dados in situacoesVendas)
               {
                  // Null ids or states fall back to 0.
                  situacoesVendasReferentesNotasRejeitadas.Add((Int32?)dados[0] ?? 0, (SituacoesVenda)((Int16?)dados[1] ?? 0));
               }
            }
         }

         return lista;
      }

      /// <summary>
      /// Union of the three lists without duplicates, sorted in ascending order.
      /// </summary>
      internal static List<Int32> ObterIDsNotasEmSituacaoAlerta()
      {
         List<Int32> idsEmSituacaoAlerta = new List<Int32>();

         if (!Util.IsNullOrEmpty(idsRPSsEmSituacaoAlerta_ContingenciaOffline))
         {
            idsEmSituacaoAlerta.AddRange(idsRPSsEmSituacaoAlerta_ContingenciaOffline);
         }
         if (!Util.IsNullOrEmpty(idsRPSsEmSituacaoAlerta_NaoProcessadosPelaPrefeitura))
         {
            idsEmSituacaoAlerta.AddRange(idsRPSsEmSituacaoAlerta_NaoProcessadosPelaPrefeitura);
         }
         if (!Util.IsNullOrEmpty(idsRPSsEventosContingenciaRejeitados))
         {
            idsEmSituacaoAlerta.AddRange(idsRPSsEventosContingenciaRejeitados);
         }

         idsEmSituacaoAlerta = idsEmSituacaoAlerta.Distinct().ToList();

         idsEmSituacaoAlerta.Sort();

         return idsEmSituacaoAlerta;
      }
           
      /// <summary>
      /// Checks whether the current PDV sale may emit an NFS-e. Where numbering must be sequential,
      /// any rejected note blocks new ones. Patterns other than GovDigital need a company CNAE.
      /// GovDigital needs an identified client with CPF/CNPJ that passes
      /// ValidarDadosClienteEmissaoNFe. A registered client must also have street, number, district
      /// and a non-zero CEP; a walk-in client only the number.
      /// </summary>
      internal static Boolean ValidarPossibilidadeEmitirNFSe(out String msg)
      {
         msg = null;
         Boolean resultado = false;

         if (parametroNFSeCidade.ExigirNumeracaoSequencial && !Util.IsNullOrEmpty(idsRPSsEventosContingenciaRejeitados))
         {
            msg = "Existem Notas de Serviço Eletrônicas (NFS-e) rejeitadas!\r\n\r\nNão é possível emitir novas notas enquanto as rejeições não forem resolvidas.";
            return false;
         }

         if (parametroNFSeCidade.PadraoNFSe != PadroesNFSe.GovDigital && Util.IsNullOrTrimEmpty(Sistema.Empresa.CNAE))
         {
            msg = "Não é possível emitir NFS-e pois a empresa não possui um código CNAE cadastrado";
            return false;
         }

         if (parametroNFSeCidade.PadraoNFSe == PadroesNFSe.GovDigital)
         {
            if (PDV.VendaAtual.Cliente == null && PDV.VendaAtual.ClienteAvulso == null)
            {
               msg = "É obrigatório identificar o cliente para venda de serviços.";
               return false;
            }

            if (PDV.VendaAtual.Cliente != null)
            {
               // cliente (cadastro)
               resultado = !Util.IsNullOrTrimEmpty(PDV.VendaAtual.Cliente.NumeroCPFCNPJ);
               if (!resultado)
               {
                  msg = "O cliente informado não possuí CPF/CNPJ. Ajuste o cadastro para prosseguir.";
               }

               if (resultado)
               {
                  resultado = NotaFiscalEletronica.ValidarDadosClienteEmissaoNFe(PDV.VendaAtual.Cliente);
                  if (resultado)
                  {
                     resultado = !Util.IsNullOrEmpty(PDV.VendaAtual.Cliente.EnderecoPrincipal.Logradouro)
                        && !Util.IsNullOrEmpty(PDV.VendaAtual.Cliente.EnderecoPrincipal.Numero)
                        && !Util.IsNullOrEmpty(PDV.VendaAtual.Cliente.EnderecoPrincipal.Bairro)
                        && PDV.VendaAtual.Cliente.EnderecoPrincipal.CEP != 0;
                  }
                  if (!resultado)
                  {
                     msg = "O endereço do cliente não está completo. Ajuste o cadastro para prosseguir.";
                  }
               }
               if (!resultado)
               {
                  return false;
               }
            }
            else if (PDV.VendaAtual.ClienteAvulso != null)
            {
               // cliente avulso
               resultado = !Util.IsNullOrTrimEmpty(PDV.VendaAtual.ClienteAvulso.NumeroCPFCNPJ);
               if (!resultado)
               {
                  msg = "Não foi informado o CPF/CNPJ do cliente.";
               }
               if (resultado)
               {
                  resultado = NotaFiscalEletronica.ValidarDadosClienteEmissaoNFe(PDV.VendaAtual.ClienteAvulso);
                  if (resultado)
                  {
                     resultado = !Util.IsNullOrTrimEmpty(PDV.VendaAtual.ClienteAvulso.Numero);
                  }
                  if (!resultado)
                  {
                     msg = "O endereço do cliente não está completo.";
                  }
               }
               if (!resultado)
               {
                  return false;
               }
            }
         }
         
         return true;
      }

      /// <summary>
      /// Publishes the alert lists to CacheDados. The rejected list is assigned as the same object,
      /// so later additions and removals show through until iniciarControleNotasSituacaoAlerta
      /// replaces it. The time-based alerts are copied into a new combined list, which must be
      /// published again to change.
      /// </summary>
      public static void AtualizarListaPublicaIDsNotasEmSituacaoAlerta()
      {
         CacheDados.IDsNotasEventosContingenciaRejeitados_NFSe = idsRPSsEventosContingenciaRejeitados;
         
         CacheDados.IDsNotasAlertaTempoContingencia_NFSe = new List<Int32>();
         if (!Util.IsNullOrEmpty(idsRPSsEmSituacaoAlerta_ContingenciaOffline))
         {
            CacheDados.IDsNotasAlertaTempoContingencia_NFSe.AddRange(idsRPSsEmSituacaoAlerta_ContingenciaOffline);
         }
         if (!Util.IsNullOrEmpty(idsRPSsEmSituacaoAlerta_NaoProcessadosPelaPrefeitura))
         {
            CacheDados.IDsNotasAlertaTempoContingencia_NFSe.AddRange(idsRPSsEmSituacaoAlerta_NaoProcessadosPelaPrefeitura);
         }
      }

      /// <summary>
      /// Lets the user give a rejected note a new RPS number after a warning and a confirmation.
      /// The new number must differ from the current one and must not belong to another local note
      /// of the same series. The note is saved with replication; the document's identification
      /// number is then set to match and saved separately.
      /// </summary>
      public static Boolean TrocarNumeroRPS(ref Dados.Venda venda)
      {         
         if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("ATENÇÃO! Todos os RPSs rejeitados devem ser reenviados para autorização na sequência numérica correta.\r\nA troca de número do RPS deve ser usada apenas quando o próximo número da sequência não corresponder a nenhum RPS rejeitado em nenhuma das estações de PDV. Por favor, verifique essa condição antes de prosseguir com a troca do número.\r\n\r\nDeseja realmente prosseguir com a troca do número?", TiposMensagem.Atencao, false))
         {
            return false;
         }

         Dados.NFSe nota = venda.DocumentoFiscal as Dados.NFSe;

         RetornoComunicacaoUsuario retornoComunicacao = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("NFS-e", "Informe o novo número do documento", false, 0, null, null, 1, 9, true, false, nota.NumeroRPS, false);         
         if (retornoComunicacao.Resultado != TiposRetornoComunicacaoUsuario.Aceitar)
         {
            return false;
         }

         Int64 novoNumeroDoc = Util.ToInt64(retornoComunicacao.Conteudo.ToString());
         if (novoNumeroDoc == nota.NumeroRPS)
         {
            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O número do documento não foi alterado", TiposMensagem.Informacao, "NFS-e");
            return false;
         }

         Dados.NFSe outraNota = recuperarNota(novoNumeroDoc, nota.Serie);
         if (outraNota != null && outraNota.Id > 0)
         {
            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Já existe outro RPS com o número informado", TiposMensagem.Atencao, "NFS-e");
            return false;
         }
                  
         nota.NumeroRPS = novoNumeroDoc;
         salvarNFSe(nota, venda, true);
         
         venda.DocumentoFiscal.NumeroIdentificacaoDocumento = nota.NumeroRPS;
         DAO.Salvar(venda.DocumentoFiscal);

         return true;
      }

      /// <summary>
      /// Returns the most recent note (highest Id) with this number and series, or null.
      /// </summary>
      private static Dados.NFSe recuperarNota(Int64 numero, String serie)
      {
         return Sistema.Sessao.QueryOver<Dados.NFSe>()
            .Where(n => n.NumeroRPS == numero && n.Serie == serie)
            .OrderBy(n => n.Id)
            .Desc
            .Take(1)
            .SingleOrDefault();
      }

      /// <summary>
      /// Builds the message about numbering order, with the next number read without consuming it.
      /// Reading may prompt the user to retry, and the result is null when the number cannot be
      /// read.
      /// </summary>
      public static String ObterMensagemAlertaNumeroProximoRPS()
      {
         Int64 proximoNumeroRPS;
         String serieRPS;
         if (!obterProximoNumero_e_SerieRPS(out proximoNumeroRPS, out serieRPS, false))
         {
            return null;
         }

         return String.Format("A prefeitura não aceita documentos RPS enviados na sequência numérica incorreta.\r\nPor favor, confira a numeração do último RPS existente no servidor (InvoiCy) e, se necessário, acerte a numeração no sistema (parâmetro {0}) para evitar novas rejeições de documentos por esse motivo.\r\n\r\nDe acordo com a configuração atual, o número do próximo RPS a ser emitido pelo sistema é {1}.",
            Perfil.ObterCodigoUnicoPerfil(PerfisLogicos.NumeroProximoRPS),
            proximoNumeroRPS
         );
      }

      /// <summary>
      /// Adds or removes withheld ISS on each service item according to
      /// VerificarNecessidadeReterISS, then sets the sale's net total to the sum of its open items.
      /// Withholding is applied only to items that have none yet, so a second run changes nothing.
      /// Example: a 100.00 item at 5% becomes ValorISSRetido 5.00 and ValorTotal 95.00; without
      /// retention it returns to 100.00 and 0. Nothing happens while NFS-e is off.
      /// </summary>
      internal static void RecalcularRetencaoISSVenda(Dados.Venda venda)
      {
         if (Sistema.NFSeAtiva)
         {
            Double totalWebVendas = 0;
            Boolean reterISS = VerificarNecessidadeReterISS(venda);
            foreach (ItemVenda item in venda.Itens)
            {
               if (item.Servico != null && item.Servico.Id > 0)
               {
                  if (reterISS)
                  {
                     if (item.ValorISSRetido == 0)
                     {
                        item.ValorISSRetido = Math.Round((item.ValorTotal * item.PercentualImposto) / 100, 2);
                        item.ValorTotal = Math.Round(item.ValorTotal - item.ValorISSRetido, 2);
                     }
                  }
                  else if (item.ValorISSRetido > 0)
                  {
                     item.ValorTotal = Math.Round(item.ValorTotal + item.ValorISSRetido, 2);
                     item.ValorISSRetido = 0;
                  }
               }
               if (item.Situacao == SituacoesItemVenda.EmAberto)
               {
                  totalWebVendas += item.ValorTotal;
               }
            }
            totalWebVendas = Math.Round(totalWebVendas, 2);
            if (venda.ValorTotalLiquido != totalWebVendas)
            {
               venda.ValorTotalLiquido = totalWebVendas;
            }
         }
      }
   }
}
