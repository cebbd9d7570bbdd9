namespace Melnorel.RenlaZa.ImpressoraNaoFiscal
{
    /// <summary>
    /// Resultado de um comando enviado à impressora não fiscal: se foi executado, o código de retorno do
    /// equipamento e a descrição (mensagem de erro ou aviso).
    /// </summary>
    public class RetornoImpressoraNaoFiscal
    {
        public bool SucessoComando { get; set; }
        public int Codigo { get; set; }
        public string Descricao { get; set; }

        public RetornoImpressoraNaoFiscal()
        {
        }

        public RetornoImpressoraNaoFiscal(bool sucessoComando)
        {
            this.SucessoComando = sucessoComando;
        }

        public RetornoImpressoraNaoFiscal(bool sucessoComando, int codigo, string descricao)
        {
            this.SucessoComando = sucessoComando;
            this.Codigo = codigo;
            this.Descricao = descricao;
        }
    }
}
