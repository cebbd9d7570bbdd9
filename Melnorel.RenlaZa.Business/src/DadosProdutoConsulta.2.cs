using System;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Esta classe armazena os dados de um produto que devem ser retornados nas consultas
    /// </summary>
    public class DadosProdutoConsulta
    {
        public int Id { get; set; }

        public string Descricao { get; set; }

        public string DescricaoAbreviada { get; set; }

        // Estoque de todas as subfilias da empresa
        public double EstoqueAtualColunaGrid { get; set; }

        public int? UnidadeVenda { get; set; }
        
        /// <summary>
        /// CST / CSOSN Situação Tributária do Produto  P/ Imp Fir (ICMS)
        /// </summary>
        public int CT { get; set; }

        /// <summary>
        /// Percentual ICMS do Produto conforme CT
        /// </summary>
        public double? PercentualICMS { get; set; }

        public double? PercentualReducaoICMS { get; set; }

        // Em caso de produto composto, utilizado no detalhamento/modelo DAV
        public int QuantidadeComponentes { get; set; }        
        
        public virtual string CodigoNCM { get; set; }

        public virtual string DescricaoTipoProdutoNivel1 { get; set; }

        // Preço a vista
        public virtual double? PrecoVendaVista { get; set; }

        // Preço a prazo
        public virtual double? PrecoVendaPrazo { get; set; }

        /// <summary>
        /// Retorna o código da unidade de venda cadastrado no produto
        /// </summary>
        public virtual string SiglaUnidadeMedida
        {
            get
            {
                // A missing sales unit is passed as -1, so the converter always gets a value and
                // never a null.
                return RenlaZa.Data.ConversorSiglaUnidadeMedida.ObterSigla(this.UnidadeVenda ?? -1);
            }
        }

		/// <summary>
		/// Retorna o CST / CSOSN do produto
		/// </summary>
        public virtual string CodigoSituacaoTributaria
        {
            get
            {
				string situacaoTributaria = "II";

                //Se tiver reduçao do ICMS, a SIT deve ser NN
				if (this.PercentualReducaoICMS.GetValueOrDefault() > 0)
				{
					situacaoTributaria = "NN";
				}
				else
				{
					switch (this.CT)
					{
						case 1:
							// CT 1 is written as "T" plus the rate in two integer and two decimal
							// places, e.g. 18 gives "T18.00" (the decimal mark follows the current
							// culture). A null rate gives "T00.00".
							situacaoTributaria = "T" + this.PercentualICMS.GetValueOrDefault().ToString("00.00");
							break;
						case 2:
							situacaoTributaria = "FF";
							break;
						case 4:
							situacaoTributaria = "NN";
							break;
					}					
				}

				// Any CT other than 1, 2 or 4 keeps the default "II".
				return situacaoTributaria;
            }
        }

        /// <summary>
        /// Retorna o indicador de produto/serviço
        /// </summary>
        public virtual string IPPT
        {
            get
            {
                // Zero or negative components count as "T", and any positive count as "P".
                return (this.QuantidadeComponentes <= 0) ? "T" : "P";
            }
        }

        /// <summary>
        /// Retorna o indicador de arredondamento.
        /// </summary>
        public virtual string IAT
        {
            get
            {
                string iat = "T";

                // If reading the profile throws, the default "T" is kept. Only the value "0"
                // yields "A".
                try
                {
                    iat = RenlaZa.Data.LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.FORMA_ARREDONDAMENTO) == "0" ? "A" : "T";
                }
                catch
                { }

                return iat;
            }
        }
    }
}
