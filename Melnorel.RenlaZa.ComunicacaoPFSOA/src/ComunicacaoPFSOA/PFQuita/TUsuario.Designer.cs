namespace Melnorel.RenlaZa.ComunicacaoPFSOA.PFQuita {
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.2102.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.SoapTypeAttribute(Namespace="urn:U_ClassUsuario")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class TUsuario : object, System.ComponentModel.INotifyPropertyChanged {
        
        private int usuario_idField;
        
        private string loginField;
        
        private string nomeField;
        
        private TRole papelField;
        
        private string senhaField;
        
        private System.DateTime dat_incluidoField;
        
        private System.DateTime dat_alteradoField;
        
        public int Usuario_id {
            get {
                return this.usuario_idField;
            }
            set {
                this.usuario_idField = value;
                this.RaisePropertyChanged("Usuario_id");
            }
        }
        
        public string Login {
            get {
                return this.loginField;
            }
            set {
                this.loginField = value;
                this.RaisePropertyChanged("Login");
            }
        }
        
        public string Nome {
            get {
                return this.nomeField;
            }
            set {
                this.nomeField = value;
                this.RaisePropertyChanged("Nome");
            }
        }
        
        public TRole Papel {
            get {
                return this.papelField;
            }
            set {
                this.papelField = value;
                this.RaisePropertyChanged("Papel");
            }
        }
        
        public string Senha {
            get {
                return this.senhaField;
            }
            set {
                this.senhaField = value;
                this.RaisePropertyChanged("Senha");
            }
        }
        
        public System.DateTime Dat_incluido {
            get {
                return this.dat_incluidoField;
            }
            set {
                this.dat_incluidoField = value;
                this.RaisePropertyChanged("Dat_incluido");
            }
        }
        
        public System.DateTime Dat_alterado {
            get {
                return this.dat_alteradoField;
            }
            set {
                this.dat_alteradoField = value;
                this.RaisePropertyChanged("Dat_alterado");
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
