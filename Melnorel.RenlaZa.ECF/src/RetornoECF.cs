/*
 * Mutable result record for a command, holding the success flag, message and its type,
 * SituacaoReducaoZ, generated file paths, raw return codes and printer-state flags. Every member
 * is a plain get and set: seven use the explicit fields below and the rest are auto-properties.
 * Nothing is validated or derived.
 */
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.ECF {
	public class RetornoECF {
		public bool SucessoComando {
			get {
				return m_sucessoComando;
			}

			set {
				m_sucessoComando = value;
			}
		}

		public string Mensagem {
			get {
				return m_mensagem;
			}

			set {
				m_mensagem = value;
			}
		}

		public TiposMensagemRetornoECF TipoMensagem {
			get {
				return m_tipoMensagem;
			}

			set {
				m_tipoMensagem = value;
			}
		}

		public SituacoesReducaoZ SituacaoReducaoZ {
			get {
				return m_situacaoReducaoZ;
			}

			set {
				m_situacaoReducaoZ = value;
			}
		}

		public string ArquivoGerado {
			get {
				return m_arquivoGerado;
			}

			set {
				m_arquivoGerado = value;
			}
		}

		public string ArquivoBinarioGerado {
			get {
				return m_arquivoBinarioGerado;
			}

			set {
				m_arquivoBinarioGerado = value;
			}
		}

		public string CodigosRetornoECF { get; set; }

		public string RetornoDetalhadoECF { get; set; }

		public bool ErroImpedeInicializacao { get; set; }

		public bool SemComunicacao { get; set; }

		/// <summary>
		/// Until a setter runs, these fields read as false, null or the enum's zero value.
		/// </summary>
		bool m_sucessoComando;
		string m_mensagem;
		string m_arquivoGerado;
		string m_arquivoBinarioGerado;
		TiposMensagemRetornoECF m_tipoMensagem;
		SituacoesReducaoZ m_situacaoReducaoZ;

		/// <summary>
		/// Backed by m_semPapel, declared after it, while ImpressoraOffLine is an auto-property.
		/// </summary>
		public bool SemPapel {
			get {
				return m_semPapel;
			}
			set {
				m_semPapel = value;
			}
		}
		public bool ImpressoraOffLine { get; set; }

		bool m_semPapel;
	}
}
