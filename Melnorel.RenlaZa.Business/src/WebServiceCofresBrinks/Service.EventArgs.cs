/*
 * Completion delegates and event arguments of the asynchronous calls of the Service proxy, in the
 * form the proxy generator gives them: Result is the call's return value, read after checking for
 * an error or cancellation.
 */
namespace Melnorel.RenlaZa.Business.WebServiceCofresBrinks {
    
    /// <summary>
    /// Signature a subscriber needs to receive the existeFTP completion: sender is whatever object
    /// raises the event, and e carries the outcome, so any method taking (object,
    /// existeFTPCompletedEventArgs) and returning void can be attached.
    /// </summary>
    public delegate void existeFTPCompletedEventHandler(object sender, existeFTPCompletedEventArgs e);
    
    public partial class existeFTPCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        /// <summary>
        /// Holds the array given to the constructor by reference, not a copy, so writes made to
        /// that same array afterwards are seen by Result.
        /// </summary>
        private object[] results;
        
        /// <summary>
        /// Internal, so only code in this assembly can build these arguments; exception, cancelled
        /// and userState go to AsyncCompletedEventArgs, which exposes them as Error, Cancelled and
        /// UserState, while results is kept here.
        /// </summary>
        internal existeFTPCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public System.Data.DataSet Result {
            get {
                // Runs before the array is touched: if Error is set it throws a
                // TargetInvocationException wrapping that error, otherwise if Cancelled is true it
                // throws InvalidOperationException, so a failed or cancelled call never indexes
                // results, even a null one.
                this.RaiseExceptionIfNecessary();
                // Only element 0 is read and any further elements are ignored; DataSet is a
                // reference type, so a null element yields null and an element of another type
                // throws InvalidCastException.
                return ((System.Data.DataSet)(this.results[0]));
            }
        }
    }
    
    /// <summary>
    /// Handler signature for the getDadosCofre completion, built the same way as the existeFTP one
    /// above.
    /// </summary>
    public delegate void getDadosCofreCompletedEventHandler(object sender, getDadosCofreCompletedEventArgs e);
    
    public partial class getDadosCofreCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        /// <summary>
        /// The base constructor stores the error and cancel flag that the Result getter checks on
        /// every read.
        /// </summary>
        internal getDadosCofreCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public System.Data.DataSet Result {
            get {
                // Nothing is cached: each read of Result repeats the check and the cast, so
                // reading it twice on a failed call throws twice.
                this.RaiseExceptionIfNecessary();
                return ((System.Data.DataSet)(this.results[0]));
            }
        }
    }
    
    /// <summary>
    /// Handler signature for the statusCofre completion, whose value is a bool rather than a data
    /// set.
    /// </summary>
    public delegate void statusCofreCompletedEventHandler(object sender, statusCofreCompletedEventArgs e);
    
    public partial class statusCofreCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal statusCofreCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <summary>
        /// Unlike the DataSet getters, this one returns a value type, so there is no null result to
        /// test for; a false here is a value actually stored in the array.
        /// </summary>
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                // Unboxing to bool: a null element throws NullReferenceException rather than
                // giving false, and a boxed value of another type, such as an int 1, throws
                // InvalidCastException rather than giving true.
                return ((bool)(this.results[0]));
            }
        }
    }
    
    public delegate void validacaoAtualizacaoIDECompletedEventHandler(object sender, validacaoAtualizacaoIDECompletedEventArgs e);
    
    public partial class validacaoAtualizacaoIDECompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        /// <summary>
        /// userState is passed through unchanged and is the only way for a subscriber to tell which
        /// of several outstanding calls finished, since Result carries no request data.
        /// </summary>
        internal validacaoAtualizacaoIDECompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                // Same unboxing rules as the statusCofre getter: only a boxed bool in element 0 is
                // accepted.
                return ((bool)(this.results[0]));
            }
        }
    }
    
    /// <summary>
    /// Handler signature for the listarDepositosCofre completion, the first of several whose value
    /// is an XmlNode.
    /// </summary>
    public delegate void listarDepositosCofreCompletedEventHandler(object sender, listarDepositosCofreCompletedEventArgs e);
    
    public partial class listarDepositosCofreCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal listarDepositosCofreCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <summary>
        /// The node returned is the same object held in the array, not a copy, so changes a
        /// subscriber makes to it are seen by anyone else reading Result from the same arguments.
        /// </summary>
        public System.Xml.XmlNode Result {
            get {
                this.RaiseExceptionIfNecessary();
                // A null element gives a null node without an exception, so callers need their own
                // null test after the error check passes.
                return ((System.Xml.XmlNode)(this.results[0]));
            }
        }
    }
    
    /// <summary>
    /// Handler signature for the listarDepositosNaoEnviadosCofre completion.
    /// </summary>
    public delegate void listarDepositosNaoEnviadosCofreCompletedEventHandler(object sender, listarDepositosNaoEnviadosCofreCompletedEventArgs e);
    
    public partial class listarDepositosNaoEnviadosCofreCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal listarDepositosNaoEnviadosCofreCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            // The array is stored as given; its length is not checked here, so an empty array only
            // fails later, with IndexOutOfRangeException, when Result is read on a successful
            // call.
            this.results = results;
        }
        
        public System.Xml.XmlNode Result {
            get {
                this.RaiseExceptionIfNecessary();
                // Reached only when Error is null and Cancelled is false.
                return ((System.Xml.XmlNode)(this.results[0]));
            }
        }
    }
    
    /// <summary>
    /// Handler signature for the listarDepositosDetalhe completion.
    /// </summary>
    public delegate void listarDepositosDetalheCompletedEventHandler(object sender, listarDepositosDetalheCompletedEventArgs e);
    
    public partial class listarDepositosDetalheCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal listarDepositosDetalheCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public System.Xml.XmlNode Result {
            get {
                this.RaiseExceptionIfNecessary();
                // An element that is not an XmlNode, for example a string, throws
                // InvalidCastException here instead of yielding null.
                return ((System.Xml.XmlNode)(this.results[0]));
            }
        }
    }
    
    /// <summary>
    /// Handler signature for the listarDepositosDetalheNaoEnviados completion.
    /// </summary>
    public delegate void listarDepositosDetalheNaoEnviadosCompletedEventHandler(object sender, listarDepositosDetalheNaoEnviadosCompletedEventArgs e);
    
    public partial class listarDepositosDetalheNaoEnviadosCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal listarDepositosDetalheNaoEnviadosCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public System.Xml.XmlNode Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((System.Xml.XmlNode)(this.results[0]));
            }
        }
    }
    
    /// <summary>
    /// Handler signature for the listarColetasConferidasCofre completion.
    /// </summary>
    public delegate void listarColetasConferidasCofreCompletedEventHandler(object sender, listarColetasConferidasCofreCompletedEventArgs e);
    
    public partial class listarColetasConferidasCofreCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal listarColetasConferidasCofreCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public System.Xml.XmlNode Result {
            get {
                this.RaiseExceptionIfNecessary();
                // Same cast as in the other XmlNode getters: null passes through, any other type
                // throws.
                return ((System.Xml.XmlNode)(this.results[0]));
            }
        }
    }
    
    /// <summary>
    /// Handler signature for the ConfirmarRecebimentoDepositos completion; this name is the only
    /// one of the group starting with a capital letter, and the matching event arguments type below
    /// follows it exactly.
    /// </summary>
    public delegate void ConfirmarRecebimentoDepositosCompletedEventHandler(object sender, ConfirmarRecebimentoDepositosCompletedEventArgs e);
    
    public partial class ConfirmarRecebimentoDepositosCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal ConfirmarRecebimentoDepositosCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public System.Xml.XmlNode Result {
            get {
                this.RaiseExceptionIfNecessary();
                // The error check above comes first, so a failed confirmation surfaces as an
                // exception and never as a null node.
                return ((System.Xml.XmlNode)(this.results[0]));
            }
        }
    }
    
    /// <summary>
    /// Handler signature for the insereArquivo completion, whose value is a bool.
    /// </summary>
    public delegate void insereArquivoCompletedEventHandler(object sender, insereArquivoCompletedEventArgs e);
    
    public partial class insereArquivoCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal insereArquivoCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                // Unboxed like the other bool results: null or a non-bool element throws instead
                // of giving false.
                return ((bool)(this.results[0]));
            }
        }
    }
    
    /// <summary>
    /// Handler signature for the insereArquivoXml completion, the only one in this group with an
    /// int value.
    /// </summary>
    public delegate void insereArquivoXmlCompletedEventHandler(object sender, insereArquivoXmlCompletedEventArgs e);
    
    public partial class insereArquivoXmlCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal insereArquivoXmlCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <summary>
        /// A value of 0 is returned like any other int; there is no reserved value here that
        /// signals failure, which comes only through the exception.
        /// </summary>
        public int Result {
            get {
                this.RaiseExceptionIfNecessary();
                // Unboxing needs an exact boxed int: a boxed long 5 or a boxed short 5 throws
                // InvalidCastException rather than giving 5, and a null element throws
                // NullReferenceException.
                return ((int)(this.results[0]));
            }
        }
    }
    
    /// <summary>
    /// Handler signature for the getDataAtualServidor completion, whose value is a DateTime.
    /// </summary>
    public delegate void getDataAtualServidorCompletedEventHandler(object sender, getDataAtualServidorCompletedEventArgs e);
    
    public partial class getDataAtualServidorCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal getDataAtualServidorCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public System.DateTime Result {
            get {
                this.RaiseExceptionIfNecessary();
                // DateTime is a value type, so a null element throws rather than giving
                // DateTime.MinValue; the Kind and ticks are whatever the boxed value holds, with
                // no conversion to local time.
                return ((System.DateTime)(this.results[0]));
            }
        }
    }
    
    /// <summary>
    /// Handler signature for the enviarGTVsColetaUtilizadas completion.
    /// </summary>
    public delegate void enviarGTVsColetaUtilizadasCompletedEventHandler(object sender, enviarGTVsColetaUtilizadasCompletedEventArgs e);
    
    public partial class enviarGTVsColetaUtilizadasCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal enviarGTVsColetaUtilizadasCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((bool)(this.results[0]));
            }
        }
    }
    
    /// <summary>
    /// Handler signature for the listarGTVsColetaDisponiveis completion, the first of those
    /// returning a DataTable.
    /// </summary>
    public delegate void listarGTVsColetaDisponiveisCompletedEventHandler(object sender, listarGTVsColetaDisponiveisCompletedEventArgs e);
    
    public partial class listarGTVsColetaDisponiveisCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal listarGTVsColetaDisponiveisCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <summary>
        /// Returns the table object held in the array, so rows added or removed by one subscriber
        /// are seen by others reading the same arguments.
        /// </summary>
        public System.Data.DataTable Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((System.Data.DataTable)(this.results[0]));
            }
        }
    }
    
    /// <summary>
    /// Handler signature for the enviarGTVsColetaPreEmitidas completion.
    /// </summary>
    public delegate void enviarGTVsColetaPreEmitidasCompletedEventHandler(object sender, enviarGTVsColetaPreEmitidasCompletedEventArgs e);
    
    public partial class enviarGTVsColetaPreEmitidasCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal enviarGTVsColetaPreEmitidasCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((bool)(this.results[0]));
            }
        }
    }
    
    /// <summary>
    /// Handler signature for the listarCodigosDesbloqueioDisponiveis completion.
    /// </summary>
    public delegate void listarCodigosDesbloqueioDisponiveisCompletedEventHandler(object sender, listarCodigosDesbloqueioDisponiveisCompletedEventArgs e);
    
    public partial class listarCodigosDesbloqueioDisponiveisCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal listarCodigosDesbloqueioDisponiveisCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public System.Data.DataTable Result {
            get {
                this.RaiseExceptionIfNecessary();
                // A null element gives a null table, distinct from an empty DataTable with zero
                // rows, so callers must test for both.
                return ((System.Data.DataTable)(this.results[0]));
            }
        }
    }
    
    /// <summary>
    /// Handler signature for the enviarCodigosDesbloqueioUtilizados completion.
    /// </summary>
    public delegate void enviarCodigosDesbloqueioUtilizadosCompletedEventHandler(object sender, enviarCodigosDesbloqueioUtilizadosCompletedEventArgs e);
    
    public partial class enviarCodigosDesbloqueioUtilizadosCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal enviarCodigosDesbloqueioUtilizadosCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((bool)(this.results[0]));
            }
        }
    }
    
    /// <summary>
    /// Handler signature for the criarSolicitacaoArquivos completion.
    /// </summary>
    public delegate void criarSolicitacaoArquivosCompletedEventHandler(object sender, criarSolicitacaoArquivosCompletedEventArgs e);
    
    public partial class criarSolicitacaoArquivosCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal criarSolicitacaoArquivosCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                // Only a boxed bool is accepted; the getter adds no conversion from other types.
                return ((bool)(this.results[0]));
            }
        }
    }
    
    /// <summary>
    /// Handler signature for the listarSolicitacoesArquivosPendentes completion.
    /// </summary>
    public delegate void listarSolicitacoesArquivosPendentesCompletedEventHandler(object sender, listarSolicitacoesArquivosPendentesCompletedEventArgs e);
    
    public partial class listarSolicitacoesArquivosPendentesCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal listarSolicitacoesArquivosPendentesCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public System.Data.DataTable Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((System.Data.DataTable)(this.results[0]));
            }
        }
    }
    
    /// <summary>
    /// Handler signature for the processarSolicitacaoArquivos completion.
    /// </summary>
    public delegate void processarSolicitacaoArquivosCompletedEventHandler(object sender, processarSolicitacaoArquivosCompletedEventArgs e);
    
    public partial class processarSolicitacaoArquivosCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        /// <summary>
        /// Partial, like the other arguments types, so further members can be declared for this
        /// class elsewhere in the assembly.
        /// </summary>
        internal processarSolicitacaoArquivosCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((bool)(this.results[0]));
            }
        }
    }
    
    /// <summary>
    /// Handler signature for the recuperarInformacoesProcessamentoArquivo completion, whose value
    /// is a DataTable.
    /// </summary>
    public delegate void recuperarInformacoesProcessamentoArquivoCompletedEventHandler(object sender, recuperarInformacoesProcessamentoArquivoCompletedEventArgs e);
    
    public partial class recuperarInformacoesProcessamentoArquivoCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal recuperarInformacoesProcessamentoArquivoCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public System.Data.DataTable Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((System.Data.DataTable)(this.results[0]));
            }
        }
    }
    
    /// <summary>
    /// Handler signature for the enviarStatusAtualizacao completion.
    /// </summary>
    public delegate void enviarStatusAtualizacaoCompletedEventHandler(object sender, enviarStatusAtualizacaoCompletedEventArgs e);
    
    public partial class enviarStatusAtualizacaoCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal enviarStatusAtualizacaoCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((bool)(this.results[0]));
            }
        }
    }
    
    /// <summary>
    /// Handler signature for the recuperarNovaAtualizacaoDisponivel completion, the last in this
    /// group.
    /// </summary>
    public delegate void recuperarNovaAtualizacaoDisponivelCompletedEventHandler(object sender, recuperarNovaAtualizacaoDisponivelCompletedEventArgs e);
    
    public partial class recuperarNovaAtualizacaoDisponivelCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal recuperarNovaAtualizacaoDisponivelCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public System.Data.DataTable Result {
            get {
                this.RaiseExceptionIfNecessary();
                // Cast as in the other DataTable getters: null passes through, any other type
                // throws InvalidCastException.
                return ((System.Data.DataTable)(this.results[0]));
            }
        }
    }
}
