using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.ImpressoraNaoFiscal
{
    public static class ImpressoraNaoFiscal
    {
        /// <summary>
        /// Diz se esta DLL deverá ter uma instancia da impresora diferente para cada thead existente.
        /// Se estiver definida como False (valor padrão), todos as chamadas de todas as threads utilizarão sempre uma instancia impressora unica.
        /// Sinalizando como True, cada thread terá uma instancia diferente a impressora, úteis para situações onde temos multithread onde uma thead imprime e outras threads lêem seu status, etc.
        /// </summary>
        public static bool UtilizarInstanciasDiferentesImpressoraPorThread { get; set; }

        /// <summary>
        /// Keyed by ManagedThreadId and created lazily on the first per-thread assignment. Entries
        /// are never removed, and every access to the dictionary is guarded by impressoras_PorThreadLock.
        /// </summary>
        private static Dictionary<int, IImpressoraNaoFiscal> impressoras_PorThread;

        private static readonly object impressoras_PorThreadLock = new object();

        private static IImpressoraNaoFiscal impressoraUnicaParaTodasThreads;

        private static IImpressoraNaoFiscal impressora
        {
            get
            {
                // The flag is read on every access. Switching it after drivers exist makes the
                // other storage visible, so a shared driver is not seen in per-thread mode and
                // vice versa.
                if (UtilizarInstanciasDiferentesImpressoraPorThread)
                {
                    var threadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
                    // A thread that never assigned a driver gets null rather than an exception.
                    // Every pass-through method below then dereferences that null, so each thread
                    // must call InstanciarComunicacaoImpressoraNaoFiscal first.
                    lock (impressoras_PorThreadLock)
                    {
                        if ((impressoras_PorThread.IsNullOrEmpty()) || (!impressoras_PorThread.ContainsKey(threadId)))
                        {
                            //Quer dizer q nesta thread ainda não foi definida um valor
                            return null;
                        }
                        else
                        {
                            return impressoras_PorThread[threadId];
                        }
                    }
                }
                else 
                {
                    return impressoraUnicaParaTodasThreads;
                }
            }
            set
            {
                if (UtilizarInstanciasDiferentesImpressoraPorThread)
                {
                    var threadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
                    lock (impressoras_PorThreadLock)
                    {
                        if (impressoras_PorThread != null)
                        {
                            if (impressoras_PorThread.ContainsKey(threadId))
                            {
                                impressoras_PorThread[threadId] = value;
                            }
                            else
                            {
                                impressoras_PorThread.Add(threadId, value);
                            }
                        }
                        else
                        {
                            // The dictionary is only created here, which is why the getter must
                            // tolerate it being null.
                            impressoras_PorThread = new Dictionary<int, IImpressoraNaoFiscal>();
                            impressoras_PorThread.Add(threadId, value);
                        }
                    }
                }
                else
                {
                    impressoraUnicaParaTodasThreads = value;
                }
            }
        }

        /// <summary>
        /// Parâmetro útil apenas para qdo esta DLL ImpressoraNaoFiscal for usada no modo standalone (sem ser do Caixa Fácil)
        /// </summary>
        public static bool ConfigurouParametrosDLLDaruma = false;

        /// <summary>
        /// Se o parametro "fabricante" for enviado como null, utiliza o fabricante configurado no nosso BD
        /// </summary>
        public static bool InstanciarComunicacaoImpressoraNaoFiscal(FabricanteImpressoraNaoFiscal? fabricante)
        {
            // In per-thread mode, the calling thread's existing driver is closed before any
            // replacement, so a thread that switches brand does not keep its old port open. In
            // shared mode the current instance is kept open and is reused below when the brand
            // matches.
            if ((UtilizarInstanciasDiferentesImpressoraPorThread) && (impressora != null))
            {
                impressora.FecharPorta();
                impressora = null;
            }

            if (fabricante == null) 
            {
				//Obtém da nossa configuração no BD qual o fabricante configurado pelo cliente
                var tipoFabricanteImpressoraNaoFiscal = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PERFIL_FABRICANTE_IMPRESSORA_NAO_FISCAL).ToInt32();
                // A settings value outside the enum still casts without error and is handled by
                // the default case below.
                fabricante = (FabricanteImpressoraNaoFiscal)tipoFabricanteImpressoraNaoFiscal;
                Util.GerarLog(TiposLog.Info, "Obteve fabricante impressora não fiscal: " + tipoFabricanteImpressoraNaoFiscal + " - " + fabricante.ToString());
			}
            
            // An existing driver of the same class is reused instead of recreated, which keeps
            // properties already set on it. Axon falls through to Epson, so both brands share the
            // Epson driver and a switch between them keeps the same instance.
            switch (fabricante)
            {
                case FabricanteImpressoraNaoFiscal.Axon:
                case FabricanteImpressoraNaoFiscal.Epson:
                    if ((impressora == null) || (!(impressora is Epson)))
                    {
                        if (impressora != null) impressora.FecharPorta();
                        impressora = new Epson();
                    }
                    break;
                case FabricanteImpressoraNaoFiscal.Daruma:
                    if ((impressora == null) || (!(impressora is Daruma)))
                    {
                        if (impressora != null) impressora.FecharPorta();
                        impressora = new Daruma();
                    }
                    break;
                case FabricanteImpressoraNaoFiscal.Bematech:
                    if ((impressora == null) || (!(impressora is Bematech)))
                    {
                        if (impressora != null) impressora.FecharPorta();
                        impressora = new Bematech();
                    }
                    break;
                case FabricanteImpressoraNaoFiscal.Sweda:
                    if ((impressora == null) || (!(impressora is Sweda)))
                    {
                        if (impressora != null) impressora.FecharPorta();
                        impressora = new Sweda();
                    }
                    break;
                case FabricanteImpressoraNaoFiscal.Elgin:
                    if ((impressora == null) || (!(impressora is Elgin)))
                    {
                        if (impressora != null) impressora.FecharPorta();
                        impressora = new Elgin();
                    }
                    break;
                // Nenhum is a valid choice that means no printer, so it reports success even
                // though the instance is null. An unknown value read from settings reaches
                // default, clears the instance and returns false.
                case FabricanteImpressoraNaoFiscal.Nenhum:
                    impressora = null;
                    return true;
                default:
                    impressora = null;
                    break;
            }

            return (impressora != null);
        }

        /// <summary>
        /// Parametros podem ser nulos se forem usar impressoras diferentes com padrões de velocidade de porta ou porta de comunicação diferentes.
        /// </summary>
        public static RetornoImpressoraNaoFiscal AbrirPorta(string portaComunicacaoImpressoraNaoFiscal, string velocidadePortaComunicacaoImpressoraNaoFiscal, int? numeroColunasImpressao)
        {
            // Each argument is filled from settings only when it is missing, so callers with
            // several printers can pass their own port and speed. A missing port in settings stops
            // here with a failure result before touching the driver.
            if (portaComunicacaoImpressoraNaoFiscal.IsNullOrTrimEmpty())
            {
                portaComunicacaoImpressoraNaoFiscal = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PERFIL_PORTA_COMUNICACAO_IMPRESSORANAOFISCAL);
                if (portaComunicacaoImpressoraNaoFiscal.IsNullOrTrimEmpty())
                {
                    return new RetornoImpressoraNaoFiscal(false, 0, "A porta de comunicação com a impressora não fiscal não foi configurada");
                }
            }

            if (velocidadePortaComunicacaoImpressoraNaoFiscal.IsNullOrTrimEmpty())
            {
                velocidadePortaComunicacaoImpressoraNaoFiscal = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PERFIL_VELOCIDADE_COMUNICAO_PORTA_IMPRESSORANAOFISCAL);
                // The stored setting is an index, not a baud rate. For example "2" becomes
                // "38400". Any value other than "0" to "4", including an empty setting, falls back
                // to "115200".
                switch (velocidadePortaComunicacaoImpressoraNaoFiscal)
                {
                    case "0":
                        velocidadePortaComunicacaoImpressoraNaoFiscal = "9600";
                        break;
                    case "1":
                        velocidadePortaComunicacaoImpressoraNaoFiscal = "19200";
                        break;
                    case "2":
                        velocidadePortaComunicacaoImpressoraNaoFiscal = "38400";
                        break;
                    case "3":
                        velocidadePortaComunicacaoImpressoraNaoFiscal = "57600";
                        break;
                    case "4":
                        velocidadePortaComunicacaoImpressoraNaoFiscal = "115200";
                        break;
                    default:
                        velocidadePortaComunicacaoImpressoraNaoFiscal = "115200";
                        break;
                }
            }

            if (numeroColunasImpressao == null)
            {
                // If the setting is not numeric, the column count becomes whatever ToInt32 yields,
                // and it is passed to the driver unchecked.
                numeroColunasImpressao = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PERFIL_NUMERO_COLUNAS_IMPRESSORA).ToInt32();
            }

            return impressora.AbrirPorta(portaComunicacaoImpressoraNaoFiscal, velocidadePortaComunicacaoImpressoraNaoFiscal, numeroColunasImpressao.Value);
        }

        public static RetornoImpressoraNaoFiscal ImprimirTexto(string texto)
        {
            return impressora.ImprimirTexto(texto);
        }

        public static RetornoImpressoraNaoFiscal FecharPorta()
        {
            return impressora.FecharPorta();
        }

        public static RetornoImpressoraNaoFiscal AcionarGuilhotina(bool corteTotal)
        {
            return impressora.AcionarGuilhotina(corteTotal);
        }

        public static RetornoImpressoraNaoFiscal LerStatus()
        {
			return impressora.LerStatus();
        }

        public static FabricanteImpressoraNaoFiscal FabricanteImpressora
        {
            get
            {
				// Reports Nenhum when no driver is set for the current thread or globally, so this
				// is safe to query before instantiation.
				if (impressora == null)
					return FabricanteImpressoraNaoFiscal.Nenhum;

                return impressora.ObterFabricante();
            }
        }

        public static TiposStatusGaveta VerificarEstadoGaveta()
        {
            //No microcontrolador da gaveta, existe um flag para abertura da gaveta por software.
            //Submetendo-o a leitura em um intervalo menor que o necessário, gera inconsistência na informação.
            System.Threading.Thread.Sleep(300);

            return impressora.VerificarEstadoGaveta();
        }

        public static void AcionarGaveta()
        {
            impressora.AcionarGaveta();
        }

        /// <summary>
        /// Util para limpar a instancia da impressora atual para que seja apagado todas as propriedades definidas antriormente.
        /// Útil sempre que for trocar de impressora, para que sejam obtidas novamente as propriedades que estão no Banco.
        /// </summary>
        public static void EncerrarInstanciaImpressora()
        {
            // Only clears the reference for the current mode and does not close the port, so
            // FecharPorta should be called first if the port is open.
            impressora = null;
        }

        public static bool DefinirLogotipo(string caminhoLogotipo)
        {
            return impressora.DefinirLogotipo(caminhoLogotipo);
        }
    }
}
