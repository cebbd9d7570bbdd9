using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business.ArquivosFiscais
{
    public class ArquivoFiscalAtoCotepe3505 : ArquivoFiscal
    {
        private RetornoSelecaoPeriodo periodoDatas;
        private List<Melnorel.RenlaZa.Data.Venda> vendasPorPeriodo;
        private IList<TotalizadorRegistro> totalizadorRegistros = new List<TotalizadorRegistro>();

        /// <summary>
        /// This field initializer runs before the constructor body, so the company is loaded before
        /// codigoMunicipioEmpresa is computed.
        /// </summary>
        private Empresa empresa = DAO.RecuperarUnico<Empresa>(Sistema.Sessao, (int)Sistema.Registro.IdEmpresa);

        /// <summary>
        /// Estrutura que armazena os itens de venda, onde a chave é o código fiscal do item, e o valor
        /// o identificador sequencial do item no arquivo.
        /// </summary>
        private IDictionary<String, int> tabelaItens = new Dictionary<String, int>();
        /// <summary>
        /// Estrutura que armazena as naturezas de operação, onde a chave é o identificador da natureza de operação
        /// e o valor o identificador sequencial da natureza de operação no arquivo.
        /// </summary>
        private IDictionary<int, int> tabelaNaturezasOperacao = new Dictionary<int, int>();
        /// <summary>
        /// Estrutura que armazena o relacionamento entre o CFOP vinculado a nota fiscal da venda e o identificador
        /// da natureza de operação vinculada a este CFOP.
        /// </summary>
        private IDictionary<int, int> tabelaCFOPNaturezaOperacao = new Dictionary<int, int>();
        /// <summary>
        /// Estrutura que armazena os participantes, onde a chave é o CPF/CNPJ sem formatação e o 
        /// valor o identificador sequencial do participante no arquivo.
        /// </summary>
        private IDictionary<String, int> tabelaParticipantes = new Dictionary<String, int>();

        private IDictionary<int, ValoresICMS> valoresICMSPorCFOP = new Dictionary<int, ValoresICMS>();

        private string codigoMunicipioEmpresa;

        /// <summary>
        /// Construtor da classe de geração do Arquivo Fiscal do Ato Cotepe 35/05.
        /// </summary>
        /// <param name="caminhoArquivo">Caminho do arquivo a ser gerado.</param>
        /// <param name="periodoDatas">Período inicial e final que será utilizado para filtrar as informações do arquivo gerado.</param>
        public ArquivoFiscalAtoCotepe3505(string caminhoArquivo, RetornoSelecaoPeriodo periodoDatas)
        {
            this.CaminhoArquivo = caminhoArquivo;
            this.periodoDatas = periodoDatas;
            // Computed once and reused by the opening lines of blocks A and B and by the 0000
            // record.
            this.codigoMunicipioEmpresa = this.obterCodigoMunicipioIBGE(this.empresa.Cidade);

            // Obtém as vendas do período, desconsiderando os envios de comprovante não fiscal
            this.vendasPorPeriodo = Venda.RecuperarVendasPorPeriodoECF(this.periodoDatas.DataInicial, this.periodoDatas.DataFinal);
            // Non-fiscal receipt sends are dropped once here, so every record below works on the
            // same filtered list.
            this.vendasPorPeriodo = this.vendasPorPeriodo.Where(v => v.TipoVenda != TiposVenda.EnvioComprovanteNaoFiscal).ToList();
        }

        /// <summary>
        /// Gera o registro de abertura de um determinado bloco do arquivo fiscal.
        /// </summary>
        /// <param name="bloco">Código do bloco a ser gerado: 0, A, B, C, D, E, F, G, H, I, J, 1, 9</param>
        internal void GerarRegistroAberturaBloco(string bloco)
        {
            LinhaArquivoFiscal linhaRegistro = new LinhaArquivoFiscal();

            // Upper-casing lets callers pass lowercase letters, while totalizer names and line
            // texts stay uppercase for prefix matching.
            bloco = bloco.ToUpper();

            // Campo 1 - REG - Texto:      Valor fixo - Bloco A.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, bloco + "001", true));

            // Campo 2 - IND_MOV - Numerico:   
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, 1, true));

            if (bloco == "A" || bloco == "B")
            {
                // Campo 3 - COD_MUN - Numerico:  Código do município do estabelecimento, conforme tabela do IBGE
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 7, this.codigoMunicipioEmpresa, true));
            }

            // Only block "8" writes the extra DF indicator; other blocks besides A and B carry
            // just the first two fields.
            if (bloco == "8")
            {
                // Campo 3 - IND_ST - Alfanumerico: DF
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "DF", true));
            }

            this.LinhasArquivo.Add(linhaRegistro);
            // Every opening line counts as one line of its block for the closing x990 total.
            this.totalizadorRegistros.Add(new TotalizadorRegistro() { DescricaoTotalizador = bloco + "001", QuantidadeLinhas = 1 });
        }

        /// <summary>
        /// Gera o registro de encerramento do bloco indicado no parâmetro de entrada.
        /// </summary>
        /// <param name="bloco">Código do bloco a ser gerado: 0, A, B, C, D, E, F, G, H, I, J, 1, 9</param>
        internal void GerarRegistroEncerramentoBloco(string bloco)
        {
            LinhaArquivoFiscal linhaRegistro = new LinhaArquivoFiscal();

            bloco = bloco.ToUpper();

            // Sums every totalizer whose name begins with the block letter, so for block "0" this
            // includes "0000", "0001", "0150" and the rest. Names are matched by prefix only, so
            // any record name that starts with the letter is counted in that block.
            int linhasNoBloco = this.totalizadorRegistros.Where(t => t.DescricaoTotalizador.StartsWith(bloco)).Sum(q => q.QuantidadeLinhas);
            // Adds one for the closing x990 line itself, which is created below and not yet
            // counted in totalizadorRegistros. Example: 0001 + 0000 + 0005 + 0100 give 4 lines;
            // with the 0990 line the total is 5.
            linhasNoBloco++;

            // No bloco 9, considera sempre uma linha a mais, para a totalização das linhas do registro 9900
            if (bloco == "9")
            {
                // For block 9 the 9900 totalizer is already in the list, because GerarRegistro9900
                // adds it before this runs. The extra one adds a further line to the block 9
                // total.
                linhasNoBloco++;
            }

            // Campo 1 - REG - Texto:      Valor fixo - BloceA.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, bloco + "990", true));

            // Campo 2 - IND_MOV - Numerico:   
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, linhasNoBloco.ToString().Length, linhasNoBloco, true));
            this.LinhasArquivo.Add(linhaRegistro);
            // The closing line is also counted in the 9900 totals under its own name.
            this.totalizadorRegistros.Add(new TotalizadorRegistro() { DescricaoTotalizador = bloco + "990", QuantidadeLinhas = 1 });

            // An empty block holds only its opening and closing lines, which is 2. Block 0 also
            // always holds 0000, so its threshold is 3. Above that the block has data and its
            // opening line is switched to "has movement".
            if ((linhasNoBloco > 2 && bloco != "0") || (linhasNoBloco > 3 && bloco == "0"))
            {
                this.IndicarBlocoTemMovimento(bloco);
            }
        }

        /// <summary>
        /// Indica que o bloco possui movimento, no registro de abertura deste bloco.
        /// </summary>
        /// <param name="bloco">Bloco a ser indicado que possui movimento.</param>
        internal void IndicarBlocoTemMovimento(string bloco)
        {
            foreach (LinhaArquivoFiscal registro in LinhasArquivo)
            {
                // Matches on the first field (REG). Callers may pass the block in any case because
                // both sides are upper-cased.
                if (registro[0].Valor.ToString().ToUpper() == (bloco + "001").ToUpper())
                {
                    // Field 2 (IND_MOV) of the opening line is written as 1 by
                    // GerarRegistroAberturaBloco. Setting it to "0" marks the block as holding
                    // data. The loop stops at the first match because each block has only one x001
                    // line.
                    registro[1].Valor = "0";
                    return;
                }
            }
        }

        /// <summary>
        /// Abertura do arquivo digital e Identificação do estabelecimento
        /// </summary>
        internal void GerarRegistro0000()
        {
            LinhaArquivoFiscal linhaRegistro = new LinhaArquivoFiscal();
            // Only digits are kept, so a formatted CNPJ fits the 14-digit field.
            string cnpjEmpresa = Util.ObterApenasNumeros(this.empresa.CNPJ);

            // Campo 1 - REG - Texto:      Valor fixo - 0000.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0000", true));

            // Campo 2 - COD_VER - Texto: (236, 237, 238, 239)
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "LFPD", true));

            // Campo 3 - COD_FIN - Numerico:1 = Arquivo substituto (a ser utilizado para recuperar a escrita fiscal digital anteriormente
			// apresentada pelo estabelecimento ao fisco e que apresentou algum tipo de erro na escrituração ou na geração 
			// do arquivo; deverá ser informada a mesma versão da escrituração original), (239) 
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 3, "002", true));

            //Campo 4 - COD_VERSAO - Numerico:Versão do Layout
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 3, "000", true));

            //Campo 5 - COD_VERSAO_PGD - Numerico:Versão do Layout
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, "00", true));

            // Campo 5 - DT_INI - Numerico:   
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, periodoDatas.DataInicial.ToString("ddMMyyyy"), true));

            // Campo 6 - DT_FIN - Numerico:   
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, periodoDatas.DataFinal.ToString("ddMMyyyy"), true));

            // Campo 7 - FIN_ESCRT - Numerico:Código da finalidade do arquivo
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, "1", true));

            // Campo 8 - FIN_ESCRT - Texto:Indicador de atividade preponderante do estabelecimento ou escritório contábil
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, "0", true));

            // Campo 9 - NOME - Texto: Nome empresarial do estabelecimento
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 255, this.empresa.Nome, true));

            // Campo 10 - CNPJ - Numerico: Número do CNPJ
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, cnpjEmpresa, true));

            // Campo 11 - CPF - Numerico: Número do CPF
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 11, string.Empty, true));

            // Campo 11 - NIRE - Numerico: Número de Registro na Junta Comercial obtido junto ao órgão competente
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 11, string.Empty, true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, this.empresa.UF, false));
            // The width follows the value's length; a null InscricaoEstadual throws here, unlike
            // the municipal registration below, which is checked for null.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, this.empresa.InscricaoEstadual.Length,
                this.empresa.InscricaoEstadual, true));

            //Campo 13 - COD_MUN - Numerico: Código do município do estabelecimento
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 7, this.codigoMunicipioEmpresa, false));

            // Campo 14 - IM - Alfanumerico: Inscrição Municipal: Inscrição no cadastro de contribuintes do município sede do estabelecimento informante
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico,
                this.empresa.InscricaoMunicipal != null ? this.empresa.InscricaoMunicipal.Length : 0, this.empresa.InscricaoMunicipal, true));

            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 9, string.Empty, true));
            this.LinhasArquivo.Add(linhaRegistro);
            this.totalizadorRegistros.Add(new TotalizadorRegistro() { DescricaoTotalizador = "0000", QuantidadeLinhas = 1 });
        }

        /// <summary>
        /// Dados complementares da entidade
        /// </summary>
        internal void GerarRegistro0005()
        {
            LinhaArquivoFiscal linhaRegistro = new LinhaArquivoFiscal();

            // Campo 1 - REG - Texto:      Valor fixo - 0005.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0005", true));

            //Campo 2 - FANTASIA - Texto: Nome de Fantasia associado ao nome empresarial
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 60, this.empresa.Fantasia, true));

            //Campo 3 - CEP - Texto: CEP do Estabelecimento
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, this.empresa.CEP, false));

            //Campo 4 - ENDERECO - Texto: Logradouro e endereço do estabelecimento
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 60, this.empresa.Endereco, true));

            //Campo 5 - NUM - Texto: Número do local onde está o estabelecimento
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 10, this.empresa.NumeroEstabelecimento, true));

            //Campo 6 - COMPLE - Texto: Dados complementares do endereço
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 60, this.empresa.Complemento, true));
            
            //Campo 7 -  BAIRRO - Texto: Bairro em que está localizado o estabelecimento
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 60, this.empresa.Bairro, true));

			//Campo 8 - IBGE - Texto: Código do município, conforme a tabela do IBGE
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 60, string.Empty, true));

            //Campo 9 - CAIXA_POSTAL - Texto: Número da Caixa Postal
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 60, this.empresa.CaixaPostal, true));

            //Campo 10 - TEL - Texto: Telefone com DDD com 8 caracteres
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 11, this.empresa.TelefoneComercial, true));

            //Campo 11 - FAX -  Texto: Fax com DDD com 8 caracteres
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 11, this.empresa.TelefoneFax, true));

            //Campo 12 - EMAIL -  Texto: Endereço eletrônico
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, this.empresa.Email != null ? this.empresa.Email.Length : 0,
                this.empresa.Email, true));

            this.LinhasArquivo.Add(linhaRegistro);
            this.totalizadorRegistros.Add(new TotalizadorRegistro() { DescricaoTotalizador = "0005", QuantidadeLinhas = 1 });
        }

        /// <summary>
        /// Dados do profissional responsável pela contabilidade do estabelecimento
        /// </summary>
        internal void GerarRegistro0100()
        {
            LinhaArquivoFiscal linhaRegistro = new LinhaArquivoFiscal();

            // Campo 1 - REG - Texto:      Valor fixo - 0100.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0100", true));

            //Campo 2 - NOME - Texto: Nome do Contador
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 100, this.empresa.NomeContador, true));

            //Campo 3 - CPF - Numerico: Nº do CNPJ fornecido pela Secretaria da Receita Federal com 14 caracteres incluídos os zeros não significativos
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, string.Empty, true));

            // Campo 4 - CPF - Numerico: Número do CPF informado na inscrição junto à Secretaria da Receita Federal com 11 caracteres
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 11, this.empresa.CPFContador, true));

            // Campo 5 - CRC - Numerico: Referente ao nº de contador registrado no CRC.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 15, this.empresa.CRCContador, true));

            // Campo 6 - UF - Alfanumerico: Sigla da UF da cidade do escritório contábil
            string cidadeCodigoMunicipio = "";
            // Without the accountant's city the UF is written empty.
            if (this.empresa.CidadeContador != null)
            {
                cidadeCodigoMunicipio = this.empresa.CidadeContador.UF;
            }
             
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, cidadeCodigoMunicipio, true));

            // Campo 7 - CEP - Numerico: Opcional não utilizado
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 8, string.Empty, true));

            // Campo 8 - ENDERECO - Texto: Opcional não utilizado
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 60, string.Empty, true));

            // Campo 9 - NUM - Texto: Opcional não utilizado
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 10, string.Empty, true));

            //CampoArquivoFiscal 10 - COMPL - Texto: Opcional não utilizado
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 60, string.Empty, true));

            //Campo 11 - BAI - Texto: Bairro
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 60, this.empresa.BairroContador, true));

            //Campo 12 - COD_MUN - Numerico: Opcional não utilizado
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, string.Empty, true));

            //Campo 13 - CAIXA_POSTAL - Texto: Opcional não utilizado
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 60, string.Empty, true));

            //Campo 14 - TEL - Texto: Telefone do contador
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 11, this.empresa.TelefoneContador, true));

            //Campo 15 - FAX - Opcional não utilizado
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 11, string.Empty, true));

            //Campo 16 - EMAIL - Texto: Email do contador
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, this.empresa.EmailContador != null ? this.empresa.EmailContador.Length : 0,
                            this.empresa.EmailContador, true));

            this.LinhasArquivo.Add(linhaRegistro);
            this.totalizadorRegistros.Add(new TotalizadorRegistro() { DescricaoTotalizador = "0100", QuantidadeLinhas = 1 });
        }

        /// <summary>
        /// Gera o registro 0125 com os dados de contato do estabelecimento
        /// </summary>
        internal void GerarRegistro0125()
        {
            LinhaArquivoFiscal linhaRegistro = new LinhaArquivoFiscal();

            // Campo 1 - REG - Texto:      Valor fixo - 0125.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0125", true));

            //Campo 2 - NOME - Texto: Nome do estabelecimento
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 255, this.empresa.RazaoSocialOuNomeFantasia, true));

            //Campo 3 - CPF - Numerico: Nº do CNPJ fornecido pela Secretaria da Receita Federal com 14 caracteres incluídos os zeros não significativos
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, this.empresa.CNPJ, false));

            // Campo 4 - CPF - Numerico: Número do CPF informado na inscrição junto à Secretaria da Receita Federal com 11 caracteres
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 11, string.Empty, true));

            // Campo 5 - Telefone comercial
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, this.empresa.TelefoneComercial, true));

            // Campo 6 - Fax
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 8, this.empresa.TelefoneFax, true));

            // Campo 7 - E-mail
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 60, this.empresa.Email, true));

            this.LinhasArquivo.Add(linhaRegistro);
            this.totalizadorRegistros.Add(new TotalizadorRegistro() { DescricaoTotalizador = "0125", QuantidadeLinhas = 1 });
        }

        /// <summary>
        /// Geração do registro 0150 com os dados dos clientes cadastrados no sistema e que tiveram compra no período apurado.
        /// </summary>
        internal void GerarRegistro0150()
        {
            LinhaArquivoFiscal linhaRegistro;
            int qtdRegistros = 0;
            Pessoa cliente;
            string tipoPessoa;
            string cpfCnpj;
            Cidade cidade;
            int counterParticipante = 0;

            // Varre todas as vendas com Nota Fiscal que não foram canceladas ou inutilizadas, 
            foreach (Melnorel.RenlaZa.Data.Venda venda in this.vendasPorPeriodo.FindAll(v => v.NotaFiscal != null))
            {
                if (venda.NotaFiscal.Situacao != SituacoesNotaFiscal.Cancelada && venda.NotaFiscal.Situacao != SituacoesNotaFiscal.Inutilizada)
                {
                    // Recupera o cliente da venda, podendo ser cliente avulso ou cadastrado e converte as 
                    // informações do cliente para um objeto cliente genérico
                    if (venda.NotaFiscal.Cliente != null)
                    {
                        cliente = venda.NotaFiscal.Cliente;
                        // Registered clients need a main address; a null EnderecoPrincipal throws
                        // here.
                        cidade = cliente.EnderecoPrincipal.Cidade;
                    }
                    else
                    {
                        // Walk-in customers are converted to Pessoa so the same fields can be
                        // read. Their city comes from the walk-in record, not from a main address.
                        cliente = Util.ConverterTipoObjeto<Pessoa>(venda.ClienteAvulso);
                        cidade = venda.ClienteAvulso.Cidade;
                    }


                    tipoPessoa = cliente.TipoPessoa;
                    cpfCnpj = Util.ObterApenasNumeros(cliente.NumeroCPFCNPJ);

                    // Se o cliente ainda não foi gravado no arquivo, grava seu registro
                    if (!this.tabelaParticipantes.Keys.Contains(cpfCnpj))
                    {
                        // Participant codes start at 1 in order of first appearance; C020 and E020
                        // write these numbers as COD_PART.
                        counterParticipante++;
                        linhaRegistro = new LinhaArquivoFiscal();

                        // Campo 1 - REG - Texto:      Valor fixo - Cp150.
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0150", true));

                        // Campo 2 - COD_PART - Texto: Número sequencial de registros de participante (códigos dos participantes) 
                        // nos arquivos de escrituração
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, counterParticipante.ToString().Length,
                            counterParticipante.ToString(), true));

                        // Campo 3 - NOME - Texto: Nome pessoal ou empresarial
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, cliente.Nome.Length, cliente.Nome, true));

                        // Campo 4 - COD_PAIS - Texto: Código BACEN de País de origem
                        // Fixo no Brasil
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 5, "01058", true));

                        // Campo 5 - CNPJ - Numerico: CNPJ, se houver
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, 
							cliente.NumeroCPFCNPJ != null && Util.CNPJValido(cliente.NumeroCPFCNPJ) ? Util.ObterApenasNumeros(cliente.NumeroCPFCNPJ) : string.Empty, 
                            true));

                        // Campo 6 - CPF - Numerico: CPF, se houver, informado na inscrição junto à Secretaria da Receita Federal
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 11, 
							cliente.NumeroCPFCNPJ != null && Util.CPFValido(cliente.NumeroCPFCNPJ) ? Util.ObterApenasNumeros(cliente.NumeroCPFCNPJ) : string.Empty, 
                            true));

                        // Campo 7 - COD_SUFRAMA - Numerico: Inscrição na SUFRAMA, se houver
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 12, string.Empty, true));

                        // 8- COD_COD_SIT_ESPECIAL - Numerico: Número de Identificação – NIT (PIS, PASEP ou CI), se houver
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 11, string.Empty, true));

                        // Campo 9 - UF - Alfanumerico: Sigla da Unidade da Federação do participante
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, cidade.UF, true));

                        // Campo 10 - IE - Alfanumerico: Inscrição Estadual, se houver
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico,
                            !Util.IsNullOrEmpty(cliente.NumeroRGIE) ? cliente.NumeroRGIE.Length : 0,
							(tipoPessoa == "J" && !Util.IsNullOrEmpty(cliente.NumeroRGIE) ? cliente.NumeroRGIE : string.Empty), 
                            true));

                        // Campo 11 - Numerico: Não utilizado
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 12, string.Empty, true));

                        // Campo 12 - COD_MUN - Numerico: Código do município do participante, conforme a tabela do IBGE
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 7, this.obterCodigoMunicipioIBGE(cidade), true));

                        // Campo 13 - IM - Alfanumerico: Inscrição Municipal
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 0, string.Empty, true));

                        // Campo 14 - SUFRAMA - Alfanumerico: Suframa: identificação na SUFRAMA. Campo tamanho igual a 9 caracteres
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 9, string.Empty, true));

                        tabelaParticipantes.Add(cpfCnpj, counterParticipante);
                        this.LinhasArquivo.Add(linhaRegistro);
                        qtdRegistros++;
                    }
                }
            }

            // Record types with no lines add no totalizer, so no 9900 row is written for them.
            if (qtdRegistros > 0)
            {
                this.totalizadorRegistros.Add(new TotalizadorRegistro() { DescricaoTotalizador = "0150", QuantidadeLinhas = qtdRegistros });
            }
        }

        /// <summary>
        /// Geração do registro 0200 com as mercadorias que possuem NF Eletrônica emitida no período.
        /// </summary>
        internal void GerarRegistro0200()
        {
            LinhaArquivoFiscal linhaRegistro;
            int qtdRegistros = 0;

            List<Melnorel.RenlaZa.Data.Venda> vendasComNFE = this.vendasPorPeriodo.FindAll(v => v.NotaFiscal != null);

            int counter0200 = 0;
            string codigoNCM;

            // Varre todas as vendas com NFE, recuperando os produtos dessas vendas
            // que não foram incluídos no arquivo.
            foreach (Melnorel.RenlaZa.Data.Venda venda in vendasComNFE)
            {
                // Somente vendas efetuadas ou na situação inicial
                if (venda.Situacao == SituacoesVenda.Efetuada || venda.Situacao == SituacoesVenda.Cancelada)
                {
                    foreach (ItemVenda item in venda.Itens)
                    {
                        // Adiciona apenas os itens de venda não cancelados e que não foram ainda adicionados ao arquivo
                        if (item.Situacao == SituacoesItemVenda.Ativo && !tabelaItens.ContainsKey(item.CodigoFiscal))
                        {
                            // Sequence numbers start at 1 and follow first appearance; C300 writes
                            // these numbers as COD_ITEM.
                            counter0200++;

                            // Identifica o NCM do item
                            // Sempre usa somente os dois primeiros dígitos do NCM, para evitar 
                            //  alegações de não conformidade com as regras de geração do SpedFiscal         
                            if (item.TipoEntidade == TiposEntidadeItemVenda.Produto)
                            {
                                // Pads the NCM to eight digits and keeps the first two characters.
                                // Example: "1234567" becomes "01234567" and then "01".
                                codigoNCM = Util.SubstringEx(item.Produto.CodigoNCM.PadLeft(8, '0'), 2);
                            }
                            else if (item.TipoEntidade == TiposEntidadeItemVenda.Combustivel ||
                                item.TipoEntidade == TiposEntidadeItemVenda.CombustivelAbastecimento)
                            {
                                codigoNCM = Util.SubstringEx(item.Combustivel.CodigoNCM.PadLeft(8, '0'), 2);
                            }
                            else
                            {
                                // Items that are neither products nor fuels get "00", which below
                                // also selects the fixed service code.
                                codigoNCM = "00";
                            }

                            linhaRegistro = new LinhaArquivoFiscal();

                            // Campo 1 - REG - Texto:      Valor fixo - C0200.
                            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0200", true));

                            // Campo 2 - COD_ITEM - Texto: Número sequencial dos itens de mercadorias.
                            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, counter0200.ToString().Length,
                                counter0200.ToString(), true));

                            // Campo 3 - DESCR_ITEM - Texto: Descrição do item da mercadoria.
                            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, item.DescricaoItem.Length,
                                item.DescricaoItem, true));

                            // Campo 4 - COD_NCM - Texto: Código NCM do produto
                            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, codigoNCM, true));

                            // Campo 6 - 	COD_LST - Numerico: Preenchimento: Apenas se a alíquota de ISS for maior do que zero. Nos demais casos,
                            // informar campo vazio. Informar o código do item da lista de serviços da LC 116/03 a que se refere o 
                            // serviço incluído no item do documento fiscal.
                            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, 
                                (codigoNCM == "00" ? "0101" : string.Empty), true));

                            this.LinhasArquivo.Add(linhaRegistro);
                            qtdRegistros++;

                            tabelaItens.Add(item.CodigoFiscal, counter0200);
                        }
                    }
                }
            }

            // Same rule: no 0200 lines means no 0200 row in block 9.
            if (qtdRegistros > 0)
            {
                this.totalizadorRegistros.Add(new TotalizadorRegistro() { DescricaoTotalizador = "0200", QuantidadeLinhas = qtdRegistros });
            }
        }

        /// <summary>
        /// Geração do registro 0400 com as Naturezas de Operação usadas nas vendas com NFE do período
        /// </summary>
        internal void GerarRegistro0400()
        {
            LinhaArquivoFiscal linhaRegistro;
            int qtdRegistros = 0;

            List<Melnorel.RenlaZa.Data.Venda> vendasComNFE = this.vendasPorPeriodo.FindAll(v => v.NotaFiscal != null);
            NaturezaOperacao natureza;
            int counterNatureza = 0;

            // Varre todas as vendas com NFE
            foreach (Melnorel.RenlaZa.Data.Venda venda in vendasComNFE)
            {
                // The nature is looked up from the note's CFOP. Notes whose CFOP has no nature get
                // no 0400 line and no CFOP mapping.
                natureza = NotaFiscalEletronica.ObterNaturezaOperacao(venda.NotaFiscal.CFOP.ToString());

                if (natureza != null)
                {
                    // Se a natureza de operação ainda não foi gravada no arquivo, grava seu registro
                    if (!this.tabelaNaturezasOperacao.Keys.Contains(natureza.Id))
                    {
                        counterNatureza++;
                        linhaRegistro = new LinhaArquivoFiscal();

                        // Campo 1 - REG - Texto:      Valor fixo - C0400.
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0400", true));

                        // Campo 2 - COD_NAT - Texto: Número sequencial de declaração dos códigos da natureza da operação.
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, counterNatureza.ToString().Length,
                            counterNatureza.ToString(), true));

                        // Campo 3 - DECR_NAT - Texto: Descrição da natureza da operação.
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, natureza.Descricao.Length,
                            natureza.Descricao, true));

                        tabelaNaturezasOperacao.Add(natureza.Id, counterNatureza);
                        this.LinhasArquivo.Add(linhaRegistro);
                        qtdRegistros++;
                    }

                    // Registra o CFOP da venda e em qual natureza de operação o mesmo está vinculado
                    if (!this.tabelaCFOPNaturezaOperacao.Keys.Contains(venda.NotaFiscal.CFOP))
                    {
                        tabelaCFOPNaturezaOperacao.Add(venda.NotaFiscal.CFOP, natureza.Id);
                    }
                }
            }

            if (qtdRegistros > 0)
            {
                this.totalizadorRegistros.Add(new TotalizadorRegistro() { DescricaoTotalizador = "0400", QuantidadeLinhas = qtdRegistros });
            }
        }

        /// <summary>
        /// Registro opcional de Cupom Fiscal Referenciado - Modelos 2B e 2C
        /// </summary>
        internal void GerarRegistroA020()
        {
            // Não utilizado.
        }

        /// <summary>
        /// Cupom Fiscal Referenciado - Modelos 59 ou 60
        /// </summary>
        internal void GerarRegistroA300()
        {
            // Não utilizado.
        }

        /// <summary>
        /// Geração do registro A350 com os cupons fiscais com itens de serviço emitidos a consumidores identificados no período
        /// </summary>
        internal void GerarRegistroA350()
        {
            int qtdRegistros = 0;

            int numeroReducaoZ, idCidadeConsumidor;

            string ufConsumidor, codigoOperacao;

            double valorCanceladoServicos, valorCanceladoProdutos, valorCanceladoTotal;
            double valorAcrescimoServicos, valorAcrescimoProdutos, valorAcrescimoTotal;
            double valorDescontoServicos, valorDescontoProdutos, valorDescontoTotal;
            double valorBaseCalculoIss, valorIss, valorImuneIss, valorEstimativaIss, valorSubstitutoIss;

            Melnorel.RenlaZa.Data.ReducaoZ reducaoZ;

            LinhaArquivoFiscal linhaRegistro;

            // Pega apenas as vendas que possuem itens de serviço
            List<Melnorel.RenlaZa.Data.Venda> vendasPorPeriodoLimpas = this.vendasPorPeriodo.FindAll(v => v.Itens.Where(i => i.Servico != null).Count() > 0);

            // An empty list writes no lines and adds no totalizer.
            if (vendasPorPeriodoLimpas.Count() > 0)
            {
                foreach (Melnorel.RenlaZa.Data.Venda venda in vendasPorPeriodoLimpas)
                {
                    numeroReducaoZ = 0;
                    idCidadeConsumidor = 0;
                    ufConsumidor = "";
                    codigoOperacao = "";
                    valorCanceladoServicos = 0;
                    valorCanceladoProdutos = 0;
                    valorCanceladoTotal = 0;
                    valorAcrescimoServicos = 0;
                    valorAcrescimoProdutos = 0;
                    valorAcrescimoTotal = 0;
                    valorDescontoServicos = 0;
                    valorDescontoProdutos = 0;
                    valorDescontoTotal = 0;
                    valorBaseCalculoIss = 0;
                    valorIss = 0;
                    valorImuneIss = 0;
                    valorEstimativaIss = 0;
                    valorSubstitutoIss = 0;

                    // Cancelled sales and sales without a consumer document are skipped, so A350
                    // lists only identified consumers.
                    if (venda.Situacao != SituacoesVenda.Cancelada && !Util.IsNullOrEmpty(venda.CPF_CNPJ_Consumidor))
                    {
                        foreach (ItemVenda itemService in venda.Itens)
                        {
                            if (itemService.Servico != null)
                            {
                                if (itemService.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto)
                                {
                                    valorDescontoServicos = Math.Round(valorDescontoServicos + itemService.ValorDescontoAcrescimo, 2);
                                }
                                else if (itemService.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo)
                                {
                                    valorAcrescimoServicos = Math.Round(valorAcrescimoServicos + itemService.ValorDescontoAcrescimo, 2);
                                }

                                if (itemService.Situacao == SituacoesItemVenda.Cancelado)
                                {
                                    valorCanceladoServicos = Math.Round(valorCanceladoServicos + itemService.ValorTotal, 2);
                                }

                                if (itemService.TipoTributacao == TiposTributacaoItemVenda.Imune)
                                {
                                    valorImuneIss = Math.Round(valorImuneIss + itemService.ValorTotal, 2);
                                }
                                else if (itemService.TipoTributacao == TiposTributacaoItemVenda.Estimativa)
                                {
                                    valorEstimativaIss = Math.Round(valorEstimativaIss + itemService.ValorTotal, 2);
                                }
                                else if (itemService.TipoTributacao == TiposTributacaoItemVenda.Substituto)
                                {
                                    valorSubstitutoIss = Math.Round(valorSubstitutoIss + itemService.ValorTotal, 2);
                                }
                                else if (itemService.TipoTributacao == TiposTributacaoItemVenda.ISS)
                                {
                                    // ISS per item is value times rate over 100, rounded on each
                                    // sum. Example: 200.00 at 5 gives 10.00.
                                    valorIss = Math.Round(valorIss + itemService.ValorTotal * itemService.PercentualImposto / 100, 2);
                                    valorBaseCalculoIss = Math.Round(valorBaseCalculoIss + itemService.ValorTotal, 2);
                                }
                            }
                            else
                            {
                                if (itemService.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto)
                                {
                                    valorDescontoProdutos = Math.Round(valorDescontoProdutos + itemService.ValorDescontoAcrescimo, 2);
                                }
                                else if (itemService.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo)
                                {
                                    valorAcrescimoProdutos = Math.Round(valorAcrescimoProdutos + itemService.ValorDescontoAcrescimo, 2);
                                }

                                if (itemService.Situacao == SituacoesItemVenda.Cancelado)
                                {
                                    valorCanceladoProdutos = Math.Round(valorCanceladoProdutos + itemService.ValorTotal, 2);
                                }
                            }
                        }

                        valorDescontoTotal = Math.Round(valorDescontoServicos + valorDescontoProdutos, 2);
                        valorAcrescimoTotal = Math.Round(valorAcrescimoServicos + valorAcrescimoProdutos, 2);
                        valorCanceladoTotal = Math.Round(valorCanceladoServicos + valorCanceladoProdutos, 2);

                        // Obtém a instância da redução Z desta venda
                        reducaoZ = ReducaoZ.RecuperarReducaoZ(venda.ECF, venda.DataMovimentoECF);

                        // Obtém o contador de redução Z do período.
                        if (reducaoZ != null)
                        {
                            numeroReducaoZ = reducaoZ.ContadorReducaoZ;
                        }
                        else
                        {
                            // Se não possuir instância de Redução Z, pesquisa o equipamento fiscal pelo número da redução Z.
                            ComunicacaoECF.ObterContadorReducaoZ(ref numeroReducaoZ, true);
                        }

                        // Identifica a cidade do consumidor, para definir o código da operação
                        if (venda.Cliente != null && venda.Cliente.Id > 0 && venda.Cliente.EnderecoPrincipal != null &&
                            venda.Cliente.EnderecoPrincipal.Cidade != null && venda.Cliente.EnderecoPrincipal.Cidade.Id > 0)
                        {
                            idCidadeConsumidor = venda.Cliente.EnderecoPrincipal.Cidade.Id;
                            ufConsumidor = venda.Cliente.EnderecoPrincipal.Cidade.UF;
                        }
                        else if (venda.ClienteAvulso != null && venda.ClienteAvulso.Cidade != null && venda.ClienteAvulso.Cidade.Id > 0)
                        {
                            idCidadeConsumidor = venda.ClienteAvulso.Cidade.Id;
                            ufConsumidor = venda.ClienteAvulso.Cidade.UF;
                        }

                        // 9101 - mesmo município, 9102 - outro município da mesma UF, 9103 - outra UF
                        if (idCidadeConsumidor == 0 || Sistema.Registro.CidadeId == idCidadeConsumidor)
                        {
                            codigoOperacao = "9101";
                        }
                        else if (Sistema.Registro.UF == ufConsumidor)
                        {
                            codigoOperacao = "9102";
                        }
                        else if (Sistema.Registro.UF != ufConsumidor)
                        {
                            codigoOperacao = "9103";
                        }

                        linhaRegistro = new LinhaArquivoFiscal();

                        // Campo 1 - REG - Texto:      Valor fixo - A350.
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "A350", true));

                        // Campo 2 - CPF - Numerico: CPF, se houver, informado na inscrição junto à Secretaria da Receita Federal
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 11,
                            venda.CPF_CNPJ_Consumidor != null && Util.CPFValido(venda.CPF_CNPJ_Consumidor) ? 
							Util.ObterApenasNumeros(venda.CPF_CNPJ_Consumidor).PadLeft(11, '0') : "", 
							true));

                        // 3 - CNPJ - Numerico: Nº do CNPJ fornecido pela Secretaria da Receita Federal com 14 caracteres incluídos os zeros não significativos/ 
                        // Opcional para o ECF modelo A2
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, 
							venda.CPF_CNPJ_Consumidor != null && Util.CNPJValido(venda.CPF_CNPJ_Consumidor) ? 
							Util.ObterApenasNumeros(venda.CPF_CNPJ_Consumidor).PadLeft(14, '0') : "", 
							true));

                        // 4 - COD_MOD - Alfanumerico: Preenchimento com "2D" de acordo com a Tabela 4.1.1
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "2D", true));

                        // 5 - COD_SIT - Numerico: Código da situação do documento emitido, conforme a Tabela 4.1.2
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, 
							venda.Situacao == SituacoesVenda.Efetuada ? "00" : "02", 
							true));

                        // 6 - ECF_FAB - Numerico: Número de fabricação do equipamento
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, venda.ECF.NumeroECF.ToString().Length,
                            venda.ECF.NumeroECF, true));

                        // 8 - ECF_FAB - Alfanumerico: Alfanumérico que identifica a marca mais modelo da configuração)
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, venda.ECF.NumeroSerie, true));

                        // 9 - CRO - Numerico: Posição do Contador de Redução de Reinício de Operação
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, venda.NumeroCRO.ToString().Length, venda.NumeroCRO, true));

                        // 10 - CRZ - Numerico: Posição do Contador de Redução Z
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, numeroReducaoZ.ToString().Length, numeroReducaoZ, true));

                        // 11 - NUM_COO_FIN - Numerico: Campo de numeração do Cupom Fiscal/Cupom Fiscal Eletrônico/Resumo de Cupom Fiscal Eletrônico/NFC-e
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, venda.NumeroCCF.ToString().Length, venda.NumeroCCF, true));

                        // Campo 12 - DT_DOC - Numerico: Campo com a data de Emissão dos Documentos Fiscais, Formato DDMMAAAA.
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, venda.DataHoraInicioOperacaoECF.ToString("ddMMyyyy"),
                            true));

                        // Campo 13 - Alfanumerico: Código da operação conforme a localização do consumidor
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, codigoOperacao, true));

                        // Campo 14 - VL_DOC - Numerico: Valor total do documento (centavos separados por ",")
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, venda.ValorTotalLiquido.ToString("0.00").Length,
                            venda.ValorTotalLiquido.ToString("0.00"), true));

                        // Valores cancelados dos serviços, dos produtos e total
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorCanceladoServicos.ToString("0.00").Length,
                            valorCanceladoServicos.ToString("0.00"), true));
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorCanceladoProdutos.ToString("0.00").Length,
                            valorCanceladoProdutos.ToString("0.00"), true));
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorCanceladoTotal.ToString("0.00").Length,
                            valorCanceladoTotal.ToString("0.00"), true));

                        // Valores de acréscimo dos serviços, dos produtos e total
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorAcrescimoServicos.ToString("0.00").Length,
                            valorAcrescimoServicos.ToString("0.00"), true));
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorAcrescimoProdutos.ToString("0.00").Length,
                            valorAcrescimoProdutos.ToString("0.00"), true));
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorAcrescimoTotal.ToString("0.00").Length,
                            valorAcrescimoTotal.ToString("0.00"), true));

                        // Valores de desconto dos serviços, dos produtos e total
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorDescontoServicos.ToString("0.00").Length,
                            valorDescontoServicos.ToString("0.00"), true));
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorDescontoProdutos.ToString("0.00").Length,
                            valorDescontoProdutos.ToString("0.00"), true));
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorDescontoTotal.ToString("0.00").Length,
                            valorDescontoTotal.ToString("0.00"), true));

                        // Base de cálculo e valor do ISS
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorBaseCalculoIss.ToString("0.00").Length,
                            valorBaseCalculoIss.ToString("0.00"), true));
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorIss.ToString("0.00").Length,
                            valorIss.ToString("0.00"), true));

                        // Valores dos serviços nas demais formas de tributação
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorImuneIss.ToString("0.00").Length,
                            valorImuneIss.ToString("0.00"), true));
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorEstimativaIss.ToString("0.00").Length,
                            valorEstimativaIss.ToString("0.00"), true));
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorSubstitutoIss.ToString("0.00").Length,
                            valorSubstitutoIss.ToString("0.00"), true));

                        this.LinhasArquivo.Add(linhaRegistro);

                        qtdRegistros++;
                    }
                }

                // Same rule for A350. It sits inside the outer check, so an empty sale list never
                // adds the totalizer.
                if (qtdRegistros > 0)
                {
                    this.totalizadorRegistros.Add(new TotalizadorRegistro { DescricaoTotalizador = "A350", QuantidadeLinhas = qtdRegistros });
                }
            }
        }

        /// <summary>
        /// Geração do registro B400 com o período de apuração
        /// </summary>
        internal void GerarRegistroB400()
        {
            LinhaArquivoFiscal linhaRegistro = new LinhaArquivoFiscal();

            // Campo 1 - REG - Texto:      Valor fixo - B400.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "B400", true));

            // Campo 2 - DT_INI - Data: Data inicial do período
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8,
                periodoDatas.DataInicial.ToString("ddMMyyyy"), true));


            // Campo 3 - DT_FIN - Data: Data final do período
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8,
                periodoDatas.DataFinal.ToString("ddMMyyyy"), true));

            // Campo 4 - LMT - Texto: Opcional
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, "0", true));

            this.LinhasArquivo.Add(linhaRegistro);
            this.totalizadorRegistros.Add(new TotalizadorRegistro { DescricaoTotalizador = "B400", QuantidadeLinhas = 1 });
        }

        /// <summary>
        /// Geração do registro B470 com os dados dos totalizadores tributado, isento e não-tributado do Cupom Fiscal/CupomFiscal Eletrônico/Resumo de Cupom
        /// Fiscal Eletrônico/NFC-e - Modelos 2B e 2C a partir de 01/08/2009.
        /// </summary>
        internal void GerarRegistroB470()
        {
            LinhaArquivoFiscal linhaRegistro = new LinhaArquivoFiscal();

            // Campo 1 - REG - Texto:      Valor fixo - B470.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "B470", true));

            // Os valores deste registro são gravados zerados
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00", true));

            this.LinhasArquivo.Add(linhaRegistro);
            this.totalizadorRegistros.Add(new TotalizadorRegistro { DescricaoTotalizador = "B470", QuantidadeLinhas = 1 });
        }

        /// <summary>
        /// Geração do registro C020 com os dados das notas fiscais eletrônicas emitidas no período.
        /// </summary>
        internal void GerarRegistroC020()
        {
            int qtdRegistros = 0;
            string codigoSituacao, cpfCnpjParticipante;
            string codigoNaturezaOperacao;
            double valorTributadoTotal, valorICMSTotal, valorNTTotal;

            LinhaArquivoFiscal linhaRegistro;

            // Varre todas as vendas com Nota Fiscal que não foram inutilizadas
            foreach (Melnorel.RenlaZa.Data.Venda venda in this.vendasPorPeriodo)
            {
                // Somente vendas com NF e CPF/CNPJ do consumidor gravado
                if (venda.NotaFiscal != null && !Util.IsNullOrEmpty(venda.CPF_CNPJ_Consumidor) &&
                        venda.NotaFiscal.Situacao != SituacoesNotaFiscal.Inutilizada)
                {

                    // Cancelled notes are written with situation "02" and an empty participant
                    // document; other situations give "00".
                    codigoSituacao = venda.NotaFiscal.Situacao == SituacoesNotaFiscal.Cancelada ? "02" : "00";

                    // Obtém o cpf/cnpj da pessoa, e o identificador no arquivo conforme o cadastro de participantes anteriormente
                    if (codigoSituacao == "02")
                    {
                        cpfCnpjParticipante = "";
                    }
                    else if (venda.NotaFiscal.Cliente != null)
                    {
                        cpfCnpjParticipante = Util.ObterApenasNumeros(venda.NotaFiscal.Cliente.NumeroCPFCNPJ);

                    }
                    else
                    {
                        cpfCnpjParticipante = Util.ObterApenasNumeros(venda.ClienteAvulso.NumeroCPFCNPJ);
                    }

                    // Obtém o código da natureza de operação relacionada ao CFOP da venda
                    codigoNaturezaOperacao = tabelaCFOPNaturezaOperacao.ContainsKey(venda.NotaFiscal.CFOP) ?
                        tabelaNaturezasOperacao[tabelaCFOPNaturezaOperacao[venda.NotaFiscal.CFOP]].ToString() : string.Empty;


                    valorTributadoTotal = 0;
                    valorICMSTotal = 0;
                    valorNTTotal = 0;

                    // Totaliza os valores tributados, o ICMS e os valores com substituição tributária
                    foreach (ItemVenda item in venda.Itens)
                    {
                        // Only taxed and substitution items are totalled; exempt and other items
                        // affect only the document value.
                        if (item.TipoTributacao == TiposTributacaoItemVenda.Tributado)
                        {
                            valorTributadoTotal = Math.Round(valorTributadoTotal + item.ValorTotal, 2);
                            valorICMSTotal = Math.Round(valorICMSTotal + item.ValorTotal * item.PercentualImposto / 100, 2);
                        }
                        else if (item.TipoTributacao == TiposTributacaoItemVenda.Substituto)
                        {
                            valorNTTotal = Math.Round(valorNTTotal + item.ValorTotal, 2);
                        }
                    }

                    linhaRegistro = new LinhaArquivoFiscal();

                    // Campo 1 - REG - Texto:      Valor fixo - C020.
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "C020", true));

                    // Campo 2 - Numerico: Indicador da operação
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, "1", true));

                    // Campo 3 - Numerico: Indicador do emitente
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, "0", true));

                    // Campo 4 - COD_PART - Texto: Código do participante
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, codigoSituacao == "02" ? 0 : tabelaParticipantes[cpfCnpjParticipante].ToString().Length,
                        codigoSituacao == "02" ? string.Empty : tabelaParticipantes[cpfCnpjParticipante].ToString(), true));

                    // Campo 5 - COD_MOD_DOC- Numerico: Código do modelo do documento fiscal
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "55", true));

                    // Campo 6 - COD_SIT_DOC - Numerico: Código da situação do documento fiscal
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, codigoSituacao, true));

                    // Campo 7 - SER_DOC - Alfanumerico: Série do documento
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, venda.NotaFiscal.NumeroSerie.Length,
                        venda.NotaFiscal.NumeroSerie, true));

                    // Campo 8 - NUM_DOC - Numerico: Número do documento fiscal
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, venda.NotaFiscal.NumeroNf.Length,
                        venda.NotaFiscal.NumeroNf, true));                

                    // Campo 9 - DT_DOC - Numerico: Campo com a data de Emissão dos Documentos Fiscais, Formato DDMMAAAA.
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, venda.NotaFiscal.DataEmissao.ToString("ddMMyyyy"),
                        true));

                    // Campo 10 - DT_E_S - Numerico: Data de saída da mercadoria, Formato DDMMAAAA.
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, venda.NotaFiscal.DataEmissao.ToString("ddMMyyyy"),
                        true));

                    // Campo 11 - COD_NAT - Numerico: Código da natureza da operação, campo 02, do Registro 0400.
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, codigoNaturezaOperacao.Length,
                        codigoNaturezaOperacao, true));

                    // Campo 12 - VL_DOC - Numerico: Campo com o valor total do documento fiscal
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, venda.NotaFiscal.Valor.ToString("0.00").Length,
                        venda.NotaFiscal.Valor.ToString("0.00"), true));

                    // Campo 13 - IND_PGTO - Numerico: Indicador do tipo de pagamento: 0 - à vista, 1 - a prazo
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1,
                        venda.NotaFiscal.DataVencimento.CompareTo(venda.NotaFiscal.DataEmissao) == 0 ? "0" : "1", true));

                    // Campo 14 - VL_DESC - Numerico: Valor do desconto no subtotal da venda
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, venda.ValorDescontoSubtotal.ToString("0.00").Length,
                        venda.ValorDescontoSubtotal.ToString("0.00"), true));

                    // Campo 15 - Numerico: Valor das mercadorias, sem o desconto no subtotal
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, (venda.ValorTotalLiquido + venda.ValorDescontoSubtotal).ToString("0.00").Length,
                        (venda.ValorTotalLiquido + venda.ValorDescontoSubtotal).ToString("0.00"), true));

                    // Campo 16 - Numerico: Valor fixo 0
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, "0", true));

                    // Campos 17 a 19 - Numerico: Valores não utilizados, gravados zerados
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));

                    // Campo 20 - Numerico: Valor dos itens tributados pelo ICMS
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorTributadoTotal.ToString("0.00").Length,
                        valorTributadoTotal.ToString("0.00"), true));

                    // Campo 21 - Numerico: Valor do ICMS
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorICMSTotal.ToString("0.00").Length,
                        valorICMSTotal.ToString("0.00"), true));

                    // Campo 22 - Numerico: Valor dos itens com substituição tributária
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorNTTotal.ToString("0.00").Length,
                        valorNTTotal.ToString("0.00"), true));

                    // Campos 23 e 24 - Numerico: Valores não utilizados, gravados zerados
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));

                    // Campo 25 - INF_COMPL - Alfanumerico: Informações complementares do documento fiscal
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 0, string.Empty, true));

                    this.LinhasArquivo.Add(linhaRegistro);

                    qtdRegistros++;
                    // C020 counts notes here instead of once at the end, because every note is
                    // followed by its own C300 lines.
                    totalizadorRegistros.Add(new TotalizadorRegistro { DescricaoTotalizador = "C020", QuantidadeLinhas = 1 });

                    // Grava os itens dessa nota fiscal, que é um subgrupo do registro C020
                    this.GerarRegistroC300(venda);
                }
            }
        }

        /// <summary>
        /// Geração do registro C300 com os itens da nota fiscal eletrônica da venda.
        /// </summary>
        internal void GerarRegistroC300(Melnorel.RenlaZa.Data.Venda venda)
        {
            LinhaArquivoFiscal linhaRegistro;

            int qtdRegistros = 0;
            string codigoNCM, codigoOrigemMercadoria;
            string codigoSituacaoTributaria = "";

            double aliquotaICMS;

            foreach (ItemVenda item in venda.Itens)
            {
                // Adiciona apenas os itens de venda não cancelados
                if (item.Situacao == SituacoesItemVenda.Ativo)
                {
                    codigoOrigemMercadoria = "";

                    // Identifica o NCM do item e a origem da mercadoria
                    if (item.TipoEntidade == TiposEntidadeItemVenda.ServicoOuOutraDespesa)
                    {
                        // Services have no NCM and no origin, so both fields are empty.
                        codigoNCM = "";
                    }
                    else if (item.TipoEntidade == TiposEntidadeItemVenda.Produto)
                    {
                        // The NCM is padded to eight digits; the origin code comes from the
                        // product's CTO.
                        codigoNCM = item.Produto.CodigoNCM.PadLeft(8, '0');
                        codigoOrigemMercadoria = item.Produto.CTO.ToString();
                    }
                    else
                    {
                        // Every type that is neither a service nor a product is read as fuel; a
                        // null Combustivel throws here.
                        codigoNCM = item.Combustivel.CodigoNCM.PadLeft(8, '0');
                        codigoOrigemMercadoria = item.Combustivel.CTO.ToString();
                    }

                    // CST_ICMS - Código da Situação Tributária do ICMS – CST correspondente à Origem (Tabela A) e Tributação (Tabela B).
                    codigoSituacaoTributaria = "";
                    switch (item.TipoTributacao)
                    {
                        case TiposTributacaoItemVenda.Tributado:
                            codigoSituacaoTributaria = "00";
                            break;

                        case TiposTributacaoItemVenda.NaoIncidente:
                            codigoSituacaoTributaria = "40";
                            break;

                        case TiposTributacaoItemVenda.Isento:
                            codigoSituacaoTributaria = "41";
                            break;

                        case TiposTributacaoItemVenda.Substituto:
                            codigoSituacaoTributaria = "60";
                            break;
                    }

                    // The CST is the item's origin code followed by the taxation code. Example:
                    // origin 0 and taxed gives "000". Service items have no origin, so they get
                    // only "00". Types not covered by the switch get only the origin code.
                    codigoSituacaoTributaria = codigoOrigemMercadoria + codigoSituacaoTributaria;

                    double valorNTICMS, valorTributadoICMS;
                    // Substitution items go to the ST value field and all others to the ICMS base,
                    // so each item fills exactly one of the two.
                    if (item.TipoTributacao == TiposTributacaoItemVenda.Substituto)
                    {
                        valorNTICMS = item.ValorTotal;
                        valorTributadoICMS = 0;
                    }
                    else
                    {
                        valorNTICMS = 0;
                        valorTributadoICMS = item.ValorTotal;
                    }

                    aliquotaICMS = item.PercentualImposto;

                    // Only taxed values carry ICMS. Substitution items have a base of zero, so
                    // their tax is zero. Example: 100.00 at 18 gives 18.00.
                    double valorICMS = Math.Round((valorTributadoICMS * aliquotaICMS)/100, 2);   

                    // The code must already have been registered by GerarRegistro0200; otherwise
                    // the dictionary indexer throws KeyNotFoundException. GerarRegistro0200
                    // registers only active items of sales in the Efetuada or Cancelada situation,
                    // so GerarRegistro0200 must run before GerarRegistroC020.
                    int counterItem = tabelaItens[item.CodigoFiscal];

                    linhaRegistro = new LinhaArquivoFiscal();

                    // Campo 1 - REG - Texto:      Valor fixo - C300.
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "C300", true));

                    // Campo 2 - NUM_ITEM - Numerico: Campo com o número sequencial do item no documento fiscal.
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, item.NumeroItem.ToString().Length,
                        item.NumeroItem.ToString(), true));

                    // Campo 3 - COD_ITEM - Texto: Campo com o código do item (campo 02 do Registro 0200).
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, counterItem.ToString().Length,
                        counterItem.ToString(), true));

                    // Campo 4 - VL_UNIT - Numerico: Campo com o valor unitário do Produto (centavos separados por ",").
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, item.PrecoUnitario.ToString("0.000").Length,
                        item.PrecoUnitario.ToString("0.000"), true));

                    // Campo 5 - QTD - Numerico: Campo com a quantidade de unidades de medida do Produto, com 3 casas decimais.
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, item.Quantidade.ToString("0.000").Length,
                        item.Quantidade.ToString("0.000"), true));

                    // Campo 6 - UNID - Alfanumerico: Sigla da Unidade de Medida
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2,
                        item.SiglaUnidadeMedida, true));

                    // Campo 7 - VL_ITEM - Numerico: Campo com o valor total ou valor de mercadorias fornecidas no item
                    // do documento fiscal (centavos separados por ",").
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, item.ValorTotal.ToString("0.00").Length,
                        item.ValorTotal.ToString("0.00"), true));

                    // Campo 8 - VL_DESC - Numerico: Valor de descontos e/ou acréscimos do item (centavos separados por ",")
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, item.ValorDescontoAcrescimo.ToString("0.00").Length,
                        item.ValorDescontoAcrescimo.ToString("0.00"), true));

                    // Campo 9 - Numerico: Valor fixo 0
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, "0", true));

                    // Campo 10 - Numerico: Código NCM do item
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, codigoNCM.Length, codigoNCM, true));

                    // Campos 11 e 12 - Numerico: Valor fixo 00
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, "00", true));
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, "00", true));

                    // Campo 13 - CST_ICMS - Numerico: Código da Situação Tributária do ICMS
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, codigoSituacaoTributaria.Length,
                        codigoSituacaoTributaria, true));

                    // Campo 14 - CFOP - Numerico: CFOP da nota fiscal
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, venda.NotaFiscal.CFOP.ToString(), true));

                    // Campo 15 - 	VL_BC_ICMS - Numerico: Preenchimento: Valor da base de cálculo do ICMS
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, valorTributadoICMS.ToString("0.00").Length,
                        valorTributadoICMS.ToString("0.00"), true));

                    // Campo 16 - 	ALIQ_ICMS - Numerico: Preenchimento: Alíquota do ICMS
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, aliquotaICMS.ToString("0.00").Length,
                        aliquotaICMS.ToString("0.00"), true));

                    // Campo 17 - 	VL_ICMS - Numerico: Preenchimento: Valor do ICMS creditado/debitado
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, valorICMS.ToString("0.00").Length,
                        valorICMS.ToString("0.00"), true));

                    // Campo 18 - Numerico: Valor do item com substituição tributária
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, valorNTICMS.ToString("0.00").Length,
                        valorNTICMS.ToString("0.00"), true));

                    // Campos 19 e 20 - Numerico: Valores não utilizados, gravados zerados
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4,  "0,00", true));
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4,  "0,00", true));

                    // Campo 21 - Numerico: Valor fixo 53
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2,
                        "53", true));

                    // Campos 22 a 24 - Numerico: Valores não utilizados, gravados zerados
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4,  "0,00", true));
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4,  "0,00", true));
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4,  "0,00", true));

                    this.LinhasArquivo.Add(linhaRegistro);
                    qtdRegistros++;
                }
            }

            // C300 adds one totalizer per note; GerarRegistro9900 groups them into one count.
            if (qtdRegistros > 0)
            {
                this.totalizadorRegistros.Add(new TotalizadorRegistro { DescricaoTotalizador = "C300", QuantidadeLinhas = qtdRegistros });
            }
        }

        /// <summary>
        /// Geração do registro C550 com as notas fiscais modelo 02 emitidas a consumidores identificados.
        /// </summary>
        internal void GerarRegistroC550()
        {
            int qtdRegistros = 0;

            double valorTributadoTotal, valorIsentoTotal;

            LinhaArquivoFiscal linhaRegistro;

            // 1. Trata os lançamentos manuais de venda que possuem indicação do consumidor.

            foreach (VendaLancamentoManual vendaLancto in Venda.RecuperarVendasLancamentoManualPorPeriodoECF(this.periodoDatas.DataInicial, this.periodoDatas.DataFinal))
            {
                // Verifica se a venda possui CPF ou CNPJ informado
                if (!Util.IsNullOrEmpty(vendaLancto.CPF_CNPJ))
                {
                    linhaRegistro = new LinhaArquivoFiscal();

                    // Obtém os itens desta venda de lançamento manual
                    List<ItemVendaLancamentoManual> itensVendaLanctoManual = Venda.RecuperarItensVendaLancamentoManualPorVenda(vendaLancto.Id);

                    valorTributadoTotal = 0;
                    valorIsentoTotal = 0;

                    // Totaliza os valores tributados e o imposto dos itens
                    foreach (ItemVendaLancamentoManual item in itensVendaLanctoManual)
                    {
                        if (item.TipoTributacao == TiposTributacaoItemVenda.Tributado)
                        {
                            valorTributadoTotal = Math.Round(valorTributadoTotal + item.ValorTotal, 2);
                            // Despite its name, this total holds the tax of the taxed items, not
                            // an exempt value; it is written as the tax field (campo 14). Example:
                            // 50.00 at 12 gives 6.00.
                            valorIsentoTotal = Math.Round(valorIsentoTotal + item.ValorTotal * item.PercentualImposto / 100, 2);
                        }
                    }

                    // Campo 1 - REG - Texto:      Valor fixo - C550.
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "C550", true));

                    // Campo 2 - CPF - Numerico: CPF, se houver, informado na inscrição junto à Secretaria da Receita Federal
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 11,
                        Util.CPFValido(vendaLancto.CPF_CNPJ) ? Util.ObterApenasNumeros(vendaLancto.CPF_CNPJ) : string.Empty,
                        true));

                    // Campo 3 - CNPJ - Numerico: Nº do CNPJ fornecido pela Secretaria da Receita Federal com 14 caracteres incluídos os zeros não significativos
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14,
                        Util.CNPJValido(vendaLancto.CPF_CNPJ) ? Util.ObterApenasNumeros(vendaLancto.CPF_CNPJ) : string.Empty,
                        true));

                    // Campo 4 - COD_MOD - Alfanumerico: Preenchimento com "02"
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "02", true));

                    // Campo 5 - COD_SIT - Numerico: Código da situação do documento emitido, conforme a Tabela 4.1.2
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, "00", true));

                    // Campo 6 - SER - Numerico: Preenchimento com a série do documento fiscal
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, vendaLancto.Serie.Length, vendaLancto.Serie, true));

                    // Campo 7 - SUB - Numerico: Preenchimento com a sub-série do documento fiscal
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, vendaLancto.SubSerie.Length,
                        vendaLancto.SubSerie, true));

                    // Campo 8 - NUM_DOC - Numerico: Número do documento fiscal
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, vendaLancto.Numero.ToString().Length, vendaLancto.Numero, true));

                    // Campo 9 - DT_DOC - Numerico: Campo com a data de Emissão dos Documentos Fiscais, Formato DDMMAAAA.
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, vendaLancto.DataEmissao.ToString("ddMMyyyy"), true));

                    // Campo 10 - VL_DOC - Numerico: Valor total do documento (centavos separados por ",")
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, vendaLancto.ValorTotal.ToString("0.00").Length,
                        vendaLancto.ValorTotal.ToString("0.00"), true));

                    // Campo 11 - Numerico: Valor não utilizado, gravado zerado
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));

                    // Campo 12 - Numerico: Valor total do documento (centavos separados por ",")
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, vendaLancto.ValorTotal.ToString("0.00").Length, vendaLancto.ValorTotal.ToString("0.00"), true));

                    // Campos 13 e 14 - Numerico: Valor tributado e valor do imposto (centavos separados por ",")
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorTributadoTotal.ToString("0.00").Length,
                        valorTributadoTotal.ToString("0.00"), true));
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorIsentoTotal.ToString("0.00").Length,
                        valorIsentoTotal.ToString("0.00"), true));

                    // Campo 15 - Alfanumerico: Opcional, não utilizado
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 0, string.Empty, true));

                    this.LinhasArquivo.Add(linhaRegistro);

                    qtdRegistros++;
                }
            }

            // 2. Registra as vendas vinculadas a notas fiscais manuais
            foreach (Melnorel.RenlaZa.Data.Venda vendaNF in this.vendasPorPeriodo.FindAll(v => !Util.IsNullOrEmpty(v.DadosNFManualVinculada)))
            {
                // Verifica se a venda possui CPF ou CNPJ informado
                if (!Util.IsNullOrEmpty(vendaNF.CPF_CNPJ_Consumidor))
                {
                    linhaRegistro = new LinhaArquivoFiscal();

                    valorTributadoTotal = 0;
                    valorIsentoTotal = 0;
                    string serieNF, numeroNF;

                    // DadosNFManualVinculada is read as "number|series". Example: "123|1" gives
                    // number "123" and series "1". Without a '|', IndexOf returns -1 and
                    // Substring(0, -1) throws ArgumentOutOfRangeException.
                    numeroNF = vendaNF.DadosNFManualVinculada.Substring(0, vendaNF.DadosNFManualVinculada.IndexOf('|'));
                    serieNF = vendaNF.DadosNFManualVinculada.Substring(vendaNF.DadosNFManualVinculada.IndexOf('|') + 1);

                    // Totaliza os valores tributados e o imposto dos itens
                    foreach (ItemVenda item in vendaNF.Itens)
                    {
                        if (item.TipoTributacao == TiposTributacaoItemVenda.Tributado)
                        {
                            valorTributadoTotal = Math.Round(valorTributadoTotal + item.ValorTotal, 2);
                            // As in the manual-entry loop, this total holds the tax of the taxed
                            // items. Cancelled items are not filtered out here.
                            valorIsentoTotal = Math.Round(valorIsentoTotal + item.ValorTotal * item.PercentualImposto / 100, 2);
                        }
                    }

                    // Campo 1 - REG - Texto:      Valor fixo - C550.
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "C550", true));

                    // Campo 2 - CPF - Numerico: CPF, se houver, informado na inscrição junto à Secretaria da Receita Federal
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 11,
                        Util.CPFValido(vendaNF.CPF_CNPJ_Consumidor) ? Util.ObterApenasNumeros(vendaNF.CPF_CNPJ_Consumidor) :
                        string.Empty, true));

                    // Campo 3 - CNPJ - Numerico: Nº do CNPJ fornecido pela Secretaria da Receita Federal com 14 caracteres incluídos os zeros não significativos
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14,
                        Util.CNPJValido(vendaNF.CPF_CNPJ_Consumidor) ? Util.ObterApenasNumeros(vendaNF.CPF_CNPJ_Consumidor) :
                        string.Empty, true));

                    // Campo 4 - COD_MOD - Alfanumerico: Código do modelo do documento fiscal
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "02", true));

                    // Campo 5 - COD_SIT - Numerico: Código da situação do documento emitido, conforme a Tabela 4.1.2
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, "00", true));

                    // Campo 6 - SER - Numerico: Série do Documento
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, serieNF.Length, serieNF, true));

                    // Campo 7 - SUB - Numerico: Sub-série do Documento (Opcional)
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 0, string.Empty, true));

                    // Campo 8 - NUM_DOC - Alfanumerico: Número do documento fiscal
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, numeroNF.ToString().Length, numeroNF, true));

                    // Campo 9 - DT_DOC - Numerico: Campo com a data de Emissão dos Documentos Fiscais, Formato DDMMAAAA.
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8,
                        vendaNF.DataHoraInicioOperacaoECF.ToString("ddMMyyyy"), true));

                    // Campo 10 - VL_DOC - Numerico: Valor total do documento (centavos separados por ",")
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, vendaNF.ValorTotalLiquido.ToString("0.00").Length,
                        vendaNF.ValorTotalLiquido.ToString("0.00"), true));

                    // Campo 11 - Numerico: Valor não utilizado, gravado zerado
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));

                    // Campo 12 - Numerico: Valor total do documento (centavos separados por ",")
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, vendaNF.ValorTotalLiquido.ToString("0.00").Length,
                        vendaNF.ValorTotalLiquido.ToString("0.00"), true));

                    // Campos 13 e 14 - Numerico: Valor tributado e valor do imposto (centavos separados por ",")
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorTributadoTotal.ToString("0.00").Length,
                    valorTributadoTotal.ToString("0.00"), true));
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorIsentoTotal.ToString("0.00").Length,
                        valorIsentoTotal.ToString("0.00"), true));

                    // Campo 15 - Alfanumerico: Opcional, não utilizado
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 0, string.Empty, true));

                    this.LinhasArquivo.Add(linhaRegistro);

                    qtdRegistros++;
                }
            }

            if (qtdRegistros > 0)
            {
                this.totalizadorRegistros.Add(new TotalizadorRegistro { DescricaoTotalizador = "C550", QuantidadeLinhas = qtdRegistros });
            }
        }

        /// <summary>
        /// Geração do registro C600 com os cupons fiscais com produtos emitidos a consumidores identificados no período
        /// </summary>
		internal void GerarRegistroC600()
		{
			int qtdRegistros = 0;

			int numeroReducaoZ;
            double valorCanceladoServicos, valorCanceladoProdutos, valorCanceladoTotal;
            double valorAcrescimoServicos, valorAcrescimoProdutos, valorAcrescimoTotal;
            double valorDescontoServicos, valorDescontoProdutos, valorDescontoTotal;
            double valorIssServicos, valorBaseCalculoProdutos, valorImpostoProdutos;
            double valorImuneProdutos, valorEstimativaProdutos, valorSubstitutoProdutos;

            Melnorel.RenlaZa.Data.ReducaoZ reducaoZ;

			LinhaArquivoFiscal linhaRegistro;

			// Pega apenas as vendas que possuem produtos ou combustíveis
			List<Melnorel.RenlaZa.Data.Venda> vendasPorPeriodoLimpas = this.vendasPorPeriodo.FindAll(v => v.Itens.Where(i => i.Produto != null || i.Combustivel != null).Count() > 0);

			// An empty list writes no lines and adds no totalizer.
			if (vendasPorPeriodoLimpas.Count() > 0)
			{
				foreach (Melnorel.RenlaZa.Data.Venda venda in vendasPorPeriodoLimpas)
				{
					numeroReducaoZ = 0;
                    valorCanceladoServicos = 0;
                    valorCanceladoProdutos = 0;
                    valorCanceladoTotal = 0;
                    valorAcrescimoServicos = 0;
                    valorAcrescimoProdutos = 0;
                    valorAcrescimoTotal = 0;
                    valorDescontoServicos = 0;
                    valorDescontoProdutos = 0;
                    valorDescontoTotal = 0;
                    valorIssServicos = 0;
                    valorBaseCalculoProdutos = 0;
                    valorImpostoProdutos = 0;
                    valorImuneProdutos = 0;
                    valorEstimativaProdutos = 0;
                    valorSubstitutoProdutos = 0;

					// As in A350, cancelled sales and sales without a consumer document are
					// skipped.
					if (venda.Situacao != SituacoesVenda.Cancelada && !Util.IsNullOrEmpty(venda.CPF_CNPJ_Consumidor))
					{
						foreach (ItemVenda itemNotaFiscal in venda.Itens)
                        {
                            // Verifica os itens de serviço registrados na venda
                            if (itemNotaFiscal.Servico != null)
                            {
                                if (itemNotaFiscal.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto)
                                {
                                    valorDescontoServicos = Math.Round(valorDescontoServicos + itemNotaFiscal.ValorDescontoAcrescimo, 2);
                                }
                                else if (itemNotaFiscal.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo)
                                {
                                    valorAcrescimoServicos = Math.Round(valorAcrescimoServicos + itemNotaFiscal.ValorDescontoAcrescimo, 2);
                                }

                                if (itemNotaFiscal.Situacao == SituacoesItemVenda.Cancelado)
                                {
                                    valorCanceladoServicos = Math.Round(valorCanceladoServicos + itemNotaFiscal.ValorTotal, 2);
                                }

                                if (itemNotaFiscal.TipoTributacao == TiposTributacaoItemVenda.ISS)
                                {
                                    valorIssServicos = Math.Round(valorIssServicos + itemNotaFiscal.ValorTotal * itemNotaFiscal.PercentualImposto / 100, 2);
                                }
                            }
                            // Verifica os itens de produtos vendidos
                            else
                            {
                                if (itemNotaFiscal.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto)
                                {
                                    valorDescontoProdutos = Math.Round(valorDescontoProdutos + itemNotaFiscal.ValorDescontoAcrescimo, 2);
                                }
                                else if (itemNotaFiscal.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo)
                                {
                                    valorAcrescimoProdutos = Math.Round(valorAcrescimoProdutos + itemNotaFiscal.ValorDescontoAcrescimo, 2);
                                }

                                if (itemNotaFiscal.Situacao == SituacoesItemVenda.Cancelado)
                                {
                                    valorCanceladoProdutos = Math.Round(valorCanceladoProdutos + itemNotaFiscal.ValorTotal, 2);
                                }

                                if (itemNotaFiscal.TipoTributacao == TiposTributacaoItemVenda.Imune)
                                {
                                    valorImuneProdutos = Math.Round(valorImuneProdutos + itemNotaFiscal.ValorTotal, 2);
                                }
                                else if (itemNotaFiscal.TipoTributacao == TiposTributacaoItemVenda.Estimativa)
                                {
                                    valorEstimativaProdutos = Math.Round(valorEstimativaProdutos + itemNotaFiscal.ValorTotal, 2);
                                }
                                else if (itemNotaFiscal.TipoTributacao == TiposTributacaoItemVenda.Substituto)
                                {
                                    valorSubstitutoProdutos = Math.Round(valorSubstitutoProdutos + itemNotaFiscal.ValorTotal, 2);
                                }
                                else if (itemNotaFiscal.TipoTributacao == TiposTributacaoItemVenda.Tributado)
                                {
                                    valorImpostoProdutos = Math.Round(valorImpostoProdutos + itemNotaFiscal.ValorTotal * itemNotaFiscal.PercentualImposto / 100, 2);
                                    valorBaseCalculoProdutos = Math.Round(valorBaseCalculoProdutos + itemNotaFiscal.ValorTotal, 2);
                                }
							}
						}

                        valorDescontoTotal = Math.Round(valorDescontoServicos + valorDescontoProdutos, 2);
                        valorAcrescimoTotal = Math.Round(valorAcrescimoServicos + valorAcrescimoProdutos, 2);
                        valorCanceladoTotal = Math.Round(valorCanceladoServicos + valorCanceladoProdutos, 2);

						// Obtém a instância da redução Z desta venda
						reducaoZ = ReducaoZ.RecuperarReducaoZ(venda.ECF, venda.DataMovimentoECF);

						// Obtém o contador de redução Z do período.
						if (reducaoZ != null)
						{
							numeroReducaoZ = reducaoZ.ContadorReducaoZ;
						}
						else
						{
						    // Se não possuir instância de Redução Z, pesquisa o equipamento fiscal pelo número da redução Z.
							ComunicacaoECF.ObterContadorReducaoZ(ref numeroReducaoZ, true);
						}

						linhaRegistro = new LinhaArquivoFiscal();

					    // Campo 1 - REG - Texto:      Valor fixo - C600.
						linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "C600", true));

						// Campo 2 - CPF - Numerico: CPF, se houver, informado na inscrição junto à Secretaria da Receita Federal
						linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 11, venda.CPF_CNPJ_Consumidor != null && Util.CPFValido(venda.CPF_CNPJ_Consumidor) ? 
							Util.ObterApenasNumeros(venda.CPF_CNPJ_Consumidor).PadLeft(11, '0') : "", true));

						// 3 - CNPJ - Numerico: Nº do CNPJ fornecido pela Secretaria da Receita Federal com 14 caracteres incluídos os zeros não significativos
						linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, venda.CPF_CNPJ_Consumidor != null && Util.CNPJValido(venda.CPF_CNPJ_Consumidor) ? 
							Util.ObterApenasNumeros(venda.CPF_CNPJ_Consumidor).PadLeft(14, '0') : "", true));

						// 4 - COD_MOD - Alfanumerico: Preenchimento com "2D" de acordo com a Tabela 4.1.1
						linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "2D", true));

						// 5 - COD_SIT - Numerico: Código da situação do documento emitido, conforme a Tabela 4.1.2
						linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, venda.Situacao == SituacoesVenda.Efetuada ? "00" : "02", true));

						// 6 - ECF_FAB - Numerico: Número de fabricação do equipamento
						linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, venda.ECF.NumeroECF.ToString().Length, 
							venda.ECF.NumeroECF, true));

						// 8 - ECF_FAB - Alfanumerico: Alfanumérico que identifica a marca mais modelo da configuração)
						linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, venda.ECF.NumeroSerie, true));

						// 9 - CRO - Numerico: Posição do Contador de Redução de Reinício de Operação
						linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, venda.NumeroCRO.ToString().Length, venda.NumeroCRO, true));

						// 10 - CRZ - Numerico: Posição do Contador de Redução Z
						linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, numeroReducaoZ.ToString().Length, numeroReducaoZ, true));

						// 11 - NUM_COO_FIN - Numerico: Campo de numeração do Cupom Fiscal/Cupom Fiscal Eletrônico/Resumo de Cupom Fiscal Eletrônico/NFC-e
						linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, venda.NumeroCCF.ToString().Length, venda.NumeroCCF, true));

						// Campo 12 - DT_DOC - Numerico: Campo com a data de Emissão dos Documentos Fiscais, Formato DDMMAAAA.
						linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, venda.DataHoraInicioOperacaoECF.ToString("ddMMyyyy"),
							true));

						// Campo 13 - VL_DOC - Numerico: Valor total do documento (centavos separados por ",")
						linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, venda.ValorTotalLiquido.ToString("0.00").Length, 
							venda.ValorTotalLiquido.ToString("0.00"), true));

						// Valores cancelados dos serviços, dos produtos e total
						linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorCanceladoServicos.ToString("0.00").Length, 
							valorCanceladoServicos.ToString("0.00"), true));
						linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorCanceladoProdutos.ToString("0.00").Length, 
							valorCanceladoProdutos.ToString("0.00"), true));
						linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorCanceladoTotal.ToString("0.00").Length, 
							valorCanceladoTotal.ToString("0.00"), true));

						// Valores de acréscimo dos serviços, dos produtos e total
						linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorAcrescimoServicos.ToString("0.00").Length, 
							valorAcrescimoServicos.ToString("0.00"), true));
						linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorAcrescimoProdutos.ToString("0.00").Length, 
							valorAcrescimoProdutos.ToString("0.00"), true));
						linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorAcrescimoTotal.ToString("0.00").Length, 
							valorAcrescimoTotal.ToString("0.00"), true));

						// Valores de desconto dos serviços, dos produtos e total
						linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorDescontoServicos.ToString("0.00").Length, 
							valorDescontoServicos.ToString("0.00"), true));
						linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorDescontoProdutos.ToString("0.00").Length, 
							valorDescontoProdutos.ToString("0.00"), true));
						linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorDescontoTotal.ToString("0.00").Length, 
							valorDescontoTotal.ToString("0.00"), true));

						// Valor do ISS dos serviços
						linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorIssServicos.ToString("0.00").Length, 
							valorIssServicos.ToString("0.00"), true));

						// Base de cálculo e valor do imposto dos produtos
						linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorBaseCalculoProdutos.ToString("0.00").Length, 
							valorBaseCalculoProdutos.ToString("0.00"), true));
						linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorImpostoProdutos.ToString("0.00").Length, 
							valorImpostoProdutos.ToString("0.00"), true));

						// Valores dos produtos nas demais formas de tributação
						linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorImuneProdutos.ToString("0.00").Length, valorImuneProdutos.ToString("0.00"), true));
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorEstimativaProdutos.ToString("0.00").Length, valorEstimativaProdutos.ToString("0.00"), true));
                        linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorSubstitutoProdutos.ToString("0.00").Length, valorSubstitutoProdutos.ToString("0.00"), true));

						this.LinhasArquivo.Add(linhaRegistro);

						qtdRegistros++;
					}
				}

				if (qtdRegistros > 0)
				{
					this.totalizadorRegistros.Add(new TotalizadorRegistro { DescricaoTotalizador = "C600", QuantidadeLinhas = qtdRegistros });
				}
			}
		}

        /// <summary>
        /// Geração do registro E020 com as notas fiscais eletrônicas emitidas no período
        /// </summary>
        internal void GerarRegistroE020()
        {
            int qtdRegistros = 0;
            string codigoSituacao, cpfCnpjParticipante;
            string codigoNaturezaOperacao;
            double valorTributadoTotal, valorICMSTotal, valorNTTotal, valorIsentoTotal;
            ValoresICMS valorICMS;

            IDictionary<KeyValuePair<int, double>, ValoresICMS> valoresParciaisLancamentoPorCFOPeAliquota;

            LinhaArquivoFiscal linhaRegistro;

            // Varre todas as vendas com Nota Fiscal que não foram inutilizadas
            foreach (Melnorel.RenlaZa.Data.Venda venda in this.vendasPorPeriodo)
            {
                // Somente vendas com NF e CPF/CNPJ do consumidor gravado
                if (venda.NotaFiscal != null && !Util.IsNullOrEmpty(venda.CPF_CNPJ_Consumidor) &&
                        venda.NotaFiscal.Situacao != SituacoesNotaFiscal.Inutilizada)
                {

                    codigoSituacao = venda.NotaFiscal.Situacao == SituacoesNotaFiscal.Cancelada ? "02" : "00";

                    // Obtém o cpf/cnpj da pessoa, e o identificador no arquivo conforme o cadastro de participantes anteriormente
                    if (codigoSituacao == "02")
                    {
                        cpfCnpjParticipante = "";
                    }
                    else if (venda.NotaFiscal.Cliente != null)
                    {
                        cpfCnpjParticipante = Util.ObterApenasNumeros(venda.NotaFiscal.Cliente.NumeroCPFCNPJ);

                    }
                    else
                    {
                        cpfCnpjParticipante = Util.ObterApenasNumeros(venda.ClienteAvulso.NumeroCPFCNPJ);
                    }

                    // Obtém o código da natureza de operação relacionada ao CFOP da venda
                    codigoNaturezaOperacao = tabelaCFOPNaturezaOperacao.ContainsKey(venda.NotaFiscal.CFOP) ?
                        tabelaNaturezasOperacao[tabelaCFOPNaturezaOperacao[venda.NotaFiscal.CFOP]].ToString() : string.Empty;


                    valorTributadoTotal = 0;
                    valorICMSTotal = 0;
                    valorNTTotal = 0;
                    valorIsentoTotal = 0;

                    // A new dictionary for each note, so E025 groups values only within one note.
                    valoresParciaisLancamentoPorCFOPeAliquota = new Dictionary<KeyValuePair<int, double>, ValoresICMS>();

                    // Verifica qual quantidade de itens de venda devem ser considerados nas origens do ICMS
                    // (tributado, não tributado e substituído)
                    foreach (ItemVenda item in venda.Itens)
                    {
                        // Taxed items feed the ICMS base and tax, substitution items the ST total,
                        // and non-incident or exempt items the exempt total. Other types are
                        // counted only in the accounting value.
                        if (item.TipoTributacao == TiposTributacaoItemVenda.Tributado)
                        {
                            valorTributadoTotal = Math.Round(valorTributadoTotal + item.ValorTotal, 2);
                            valorICMSTotal = Math.Round(valorICMSTotal + item.ValorTotal * item.PercentualImposto / 100, 2);
                        }
                        else if (item.TipoTributacao == TiposTributacaoItemVenda.Substituto)
                        {
                            valorNTTotal = Math.Round(valorNTTotal + item.ValorTotal, 2);
                        }
                        else if (item.TipoTributacao == TiposTributacaoItemVenda.NaoIncidente || item.TipoTributacao == TiposTributacaoItemVenda.Isento)
                        {
                            valorIsentoTotal = Math.Round(valorIsentoTotal + item.ValorTotal, 2);
                        }

                        // Registra as alíquota e valores parciais de ICMS considerando os CFOP's também
                        KeyValuePair<int, double> keyChave = new KeyValuePair<int, double>(venda.NotaFiscal.CFOP, item.PercentualImposto);
                        if (valoresParciaisLancamentoPorCFOPeAliquota.ContainsKey(keyChave))
                        {
                            valorICMS = valoresParciaisLancamentoPorCFOPeAliquota[keyChave];
                        }
                        else
                        {
                            // A new ValoresICMS starts at zero for each new CFOP and rate key.
                            valorICMS = new ValoresICMS();
                        }

                        // Within one CFOP and rate key, the base and exempt amounts add the
                        // item's own value according to its taxation type.
                        valorICMS.ValorContabil += item.ValorTotal;
                        valorICMS.ValorBaseCalculoICMS += item.TipoTributacao == TiposTributacaoItemVenda.Tributado ? item.ValorTotal : 0;
                        valorICMS.ValorIsentoNaoTributadoICMS += (item.TipoTributacao == TiposTributacaoItemVenda.NaoIncidente ||
                            item.TipoTributacao == TiposTributacaoItemVenda.Isento) ? item.ValorTotal : 0;

                        // Considera que o percentual do valor do ICMS é aplicado sobre a quantidade total dos produtos e/ou serviços
                        valorICMS.ValorICMS = valorICMS.ValorBaseCalculoICMS * item.PercentualImposto / 100;
                        // Substitution tax is always written as zero in this record.
                        valorICMS.ValorICMSST = 0;

                        if (valoresParciaisLancamentoPorCFOPeAliquota.ContainsKey(keyChave))
                        {
                            valoresParciaisLancamentoPorCFOPeAliquota[keyChave] = valorICMS;
                        }
                        else
                        {
                            valoresParciaisLancamentoPorCFOPeAliquota.Add(keyChave, valorICMS);
                        }
                    }

                    linhaRegistro = new LinhaArquivoFiscal();

                    // Campo 1 - REG - Texto:      Valor fixo - E020.
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "E020", true));

                    // Campo 2 - IND_OPER - Numerico: Indicador da operação
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, "1", true));

                    // Campo 3 - IND_EMIT - Numerico: Indicador do emitente
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, "0", true));

                    // Campo 4 - COD_PART - Texto: Código do participante
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, codigoSituacao == "02" ? 0 : tabelaParticipantes[cpfCnpjParticipante].ToString().Length,
                        codigoSituacao == "02" ? string.Empty : tabelaParticipantes[cpfCnpjParticipante].ToString(), true));

                    // Campo 5 - COD_MOD - Numerico: Código do modelo do documento fiscal, conforme a Tabela 4.1.1
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "55", true));

                    // Campo 6 - COD_SIT - Numerico: Código da situação do documento fiscal
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, codigoSituacao, true));

                    // Campo 7 - SER - Numerico: preenchimento com a série do documento fiscal
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, venda.NotaFiscal.NumeroSerie.Length,
                        venda.NotaFiscal.NumeroSerie, true));

                    // Campo 8 - NUM_DOC - Numerico: Número do documento fiscal
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, venda.NotaFiscal.NumeroNf.Length,
                        venda.NotaFiscal.NumeroNf, true));                

                    // Campo 9 - DT_DOC - Numerico: Campo com a data de Emissão dos Documentos Fiscais, Formato DDMMAAAA.
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, venda.NotaFiscal.DataEmissao.ToString("ddMMyyyy"),
                        true));

                    // Campo 10 - Numerico: Valor fixo 0
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, "0", true));

                    // Campo 11 - DT_E_S - Numerico: Data de saída da mercadoria, Formato DDMMAAAA.
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, venda.NotaFiscal.DataEmissao.ToString("ddMMyyyy"),
                        true));

                    // Campo 12 - VL_DOC - Numerico: Campo com o valor total do documento fiscal
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, venda.NotaFiscal.Valor.ToString("0.00").Length,
                        venda.NotaFiscal.Valor.ToString("0.00"), true));

                    // Campo 13 - Numerico: Valor dos itens tributados pelo ICMS
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorTributadoTotal.ToString("0.00").Length,
                        valorTributadoTotal.ToString("0.00"), true));

                    // Campo 14 - Numerico: Valor do ICMS
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorICMSTotal.ToString("0.00").Length,
                        valorICMSTotal.ToString("0.00"), true));

                    // Campos 15 e 16 - Numerico: Valores não utilizados, gravados zerados
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));

                    // Campo 17 - Numerico: Valor fixo 00
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, "00", true));

                    // Campo 18 - Numerico: Valor dos itens isentos ou não incidentes
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorIsentoTotal.ToString("0.00").Length,
                        valorIsentoTotal.ToString("0.00"), true));

                    // Campos 19 a 23 - Numerico: Valores não utilizados, gravados zerados
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));

                    // Campo 24 - INF_COMPL - Alfanumerico: Informações complementares do documento fiscal
                    linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 0, string.Empty, true));

                    this.LinhasArquivo.Add(linhaRegistro);

                    qtdRegistros++;
                    // One E020 totalizer per note, summed later by GerarRegistro9900.
                    this.totalizadorRegistros.Add(new TotalizadorRegistro { DescricaoTotalizador = "E020", QuantidadeLinhas = 1 });

                    // Grava os valores parciais dessa NF, que é um subgrupo do registro E020
                    this.GerarRegistroE025(valoresParciaisLancamentoPorCFOPeAliquota);
                }
            }
        }


        /// <summary>
        /// Geração do registro E025 com os valores parciais de ICMS da nota fiscal, agrupados por CFOP e alíquota.
        /// </summary>
        internal void GerarRegistroE025(IDictionary<KeyValuePair<int, double>, ValoresICMS> valoresParciaisLancamentoPorCFOPeAliquota)
        {
            LinhaArquivoFiscal linhaRegistro;

            int qtdRegistros = 0;

            int cfop;
            double aliquotaICMS;
            ValoresICMS valoresParciaisLancamento, valorICMSCFOP;

            foreach (KeyValuePair<KeyValuePair<int, double>, ValoresICMS> itemValoresParciaisLancamento in valoresParciaisLancamentoPorCFOPeAliquota)
            {
                cfop = itemValoresParciaisLancamento.Key.Key;
                aliquotaICMS = itemValoresParciaisLancamento.Key.Value;

                valoresParciaisLancamento = itemValoresParciaisLancamento.Value;

                linhaRegistro = new LinhaArquivoFiscal();

                // Campo 1 - REG - Texto:      Valor fixo - E025.
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "E025", true));

                // Campo 2 - CFOP - Numerico: Código Fiscal de Operações e Prestações
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, cfop.ToString(), true));

                // Campo 3 - VL_CONT_P - Numerico: Campo com o valor do contábil parcial (CFOP/Alíquota). Nesse total deverão concentrar todos os valores
                // de produtos com mesmo CFOP.
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valoresParciaisLancamento.ValorContabil.ToString("0.00").Length,
                    (valoresParciaisLancamento.ValorContabil.ToString("0.00")), true));

                // Campo 4 - VL_BC_ICMS_P - Numerico: Campo com o valor da base de cálculo do ICMS parcial (Agrupando por CFOP e Alíquota)
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valoresParciaisLancamento.ValorBaseCalculoICMS.ToString("0.00").Length,
                  valoresParciaisLancamento.ValorBaseCalculoICMS.ToString("0.00"), true));

                // Campo 5 - ALIQ_ICMS - Numerico: Campo com a alíquota do ICMS
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, aliquotaICMS.ToString("0.00").Length,
                  (aliquotaICMS.ToString("0.00")), true));

                // Campo 6 - VL_ICMS_P - Numerico: Campo com o valor do ICMS parcial (Agrupando por CFOP e Alíquota)
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valoresParciaisLancamento.ValorICMS.ToString("0.00").Length,
                    (valoresParciaisLancamento.ValorICMS.ToString("0.00")), true));

                // Campo 7 - VL_ICMS_ST - Numerico: Campo com o valor do ICMS referente à substituição tributária (Agrupando por CFOP e Alíquota).
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valoresParciaisLancamento.ValorICMSST.ToString("0.00").Length,
                    (valoresParciaisLancamento.ValorICMSST.ToString("0.00")), true));

                // Campo 8 - Numerico: Valor não utilizado, gravado zerado
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));

                // Campo 9 - VL_ISENTA_P - Numerico: Campo com o valor da “Isentas” parcial (Agrupando por CFOP e Alíquota).
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valoresParciaisLancamento.ValorIsentoNaoTributadoICMS.ToString("0.00").Length,
                  valoresParciaisLancamento.ValorIsentoNaoTributadoICMS.ToString("0.00"), true));

                // Campos 10 a 14 - Numerico: Valores não utilizados, gravados zerados
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));

                this.LinhasArquivo.Add(linhaRegistro);
                qtdRegistros++;

                // Accumulates the E025 values per CFOP across all notes, for E310.
                // GerarRegistroE310 must therefore run after every E020/E025 has been generated,
                // or its totals will be partial.
                if (valoresICMSPorCFOP.ContainsKey(cfop))
                {
                    valorICMSCFOP = valoresICMSPorCFOP[cfop];
                }
                else
                {
                    valorICMSCFOP = new ValoresICMS();
                }

                valorICMSCFOP.ValorContabil += valoresParciaisLancamento.ValorContabil;
                valorICMSCFOP.ValorBaseCalculoICMS += valoresParciaisLancamento.ValorBaseCalculoICMS;
                valorICMSCFOP.ValorICMS += valoresParciaisLancamento.ValorICMS;
                valorICMSCFOP.ValorICMSST += valoresParciaisLancamento.ValorICMSST;
                valorICMSCFOP.ValorIsentoNaoTributadoICMS += valoresParciaisLancamento.ValorIsentoNaoTributadoICMS;

                if (valoresICMSPorCFOP.ContainsKey(cfop))
                {
                    valoresICMSPorCFOP[cfop] = valorICMSCFOP;
                }
                else
                {
                    valoresICMSPorCFOP.Add(cfop, valorICMSCFOP);
                }
            }

            if (qtdRegistros > 0)
            {
                this.totalizadorRegistros.Add(new TotalizadorRegistro { DescricaoTotalizador = "E025", QuantidadeLinhas = qtdRegistros });
            }
        }

        /// <summary>
        /// Geração do registro E300 com o período de apuração do ICMS.
        /// </summary>
        internal void GerarRegistroE300()
        {
            LinhaArquivoFiscal linhaRegistro = new LinhaArquivoFiscal();

            // Campo 1 - REG - Texto:      Valor fixo - E300.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "E300", true));

            // Campo 2 - DT_INI - Data: DT-INI: Preenchimento: Informar a data inicial do período
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8,
                periodoDatas.DataInicial.ToString("ddMMyyyy"), true));

            // Campo 3 - DT_FIN - Dara: DT-FIN: Preenchimento: Informar a data final do período.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8,
                periodoDatas.DataFinal.ToString("ddMMyyyy"), true));

            this.LinhasArquivo.Add(linhaRegistro);
            this.totalizadorRegistros.Add(new TotalizadorRegistro { DescricaoTotalizador = "E300", QuantidadeLinhas = 1 });
        }

        /// <summary>
        /// Geração do registro E310 com os valores de ICMS totalizados por CFOP.
        /// </summary>
        internal void GerarRegistroE310()
        {
            LinhaArquivoFiscal linhaRegistro;
            int qtdRegistros = 0;
            int cfop;
            ValoresICMS valoresICMS;

            // One E310 line per CFOP, in dictionary enumeration order. If no E025 was generated,
            // no line and no totalizer are written.
            foreach (KeyValuePair<int, ValoresICMS> registroCFOP in valoresICMSPorCFOP)
            {
                cfop = registroCFOP.Key;
                valoresICMS = registroCFOP.Value;

                linhaRegistro = new LinhaArquivoFiscal();

                // Campo 1 - REG - Texto:      Valor fixo - E310.
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "E310", true));

                // Campo 2 - CFOP - Numerico:   Código Fiscal de Operações e Prestações.
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, cfop.ToString(), true));

                // Campo 3 - VL_CONT - Numerico: Campo com o valor contábil do CFOP.
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valoresICMS.ValorContabil.ToString("0.00").Length,
                    (valoresICMS.ValorContabil.ToString("0.00")), true));

                // Campo 4 - VL_BC_ICMS - Numerico: Campo com o valor da base de cálculo do ICMS do CFOP.
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valoresICMS.ValorBaseCalculoICMS.ToString("0.00").Length,
                    (valoresICMS.ValorBaseCalculoICMS.ToString("0.00")), true));

                // Campo 5 - VL_ICMS - Numerico: Campo com o valor do ICMS do CFOP.
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valoresICMS.ValorICMS.ToString("0.00").Length,
                    (valoresICMS.ValorICMS.ToString("0.00")), true));

                // Campo 6 - VL_ICMS_ST - Numerico: Campo com o valor do ICMS referente à substituição tributária do CFOP.
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valoresICMS.ValorICMSST.ToString("0.00").Length,
                    (valoresICMS.ValorICMSST.ToString("0.00")), true));

                // Campo 7 - Numerico: Valor não utilizado, gravado zerado
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));

                // Campo 8 - VL_ISNT - Numerico: Campo com o valor das “Isentas” do CFOP.
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valoresICMS.ValorIsentoNaoTributadoICMS.ToString("0.00").Length,
                    (valoresICMS.ValorIsentoNaoTributadoICMS.ToString("0.00")), true));

                // Campo 9 - Numerico: Valor não utilizado, gravado zerado
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));

                this.LinhasArquivo.Add(linhaRegistro);
                qtdRegistros++;
            }

            if (qtdRegistros > 0)
            {
                this.totalizadorRegistros.Add(new TotalizadorRegistro { DescricaoTotalizador = "E310", QuantidadeLinhas = qtdRegistros });
            }
        }

        /// <summary>
        /// Geração do registro E360 com os totais da apuração, gravados zerados.
        /// </summary>
        internal void GerarRegistroE360()
        {
            LinhaArquivoFiscal linhaRegistro = new LinhaArquivoFiscal();

            // Campo 1 - REG - Texto:      Valor fixo - E360.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "E360", true));

            // Campos 2 a 22 - Numerico: Valores totais da apuração, gravados zerados
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));

            this.LinhasArquivo.Add(linhaRegistro);
            this.totalizadorRegistros.Add(new TotalizadorRegistro { DescricaoTotalizador = "E360", QuantidadeLinhas = 1 });
        }

        /// <summary>
        /// Geração do registro H020 com o inventário na data final do período informado no parâmetro.
        /// </summary>
        internal void GerarRegistroH020()
        {
            LinhaArquivoFiscal linhaRegistro = new LinhaArquivoFiscal();

            // Campo 1 - REG - Texto:      Valor fixo - H020.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "H020", true));

            // Campo 2 - DT_INV - Numerico: Preenchimento: Informar a data da posição do inventário
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, periodoDatas.DataFinal.ToString("ddMMyyyy"), true));

            // Campo 3 - TOT_INVENT - Numerico: Preenchimento: Informar o valor total do estoque
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00", true));

            this.LinhasArquivo.Add(linhaRegistro);
            this.totalizadorRegistros.Add(new TotalizadorRegistro { DescricaoTotalizador = "H020", QuantidadeLinhas = 1 });
        }

        /// <summary>
        /// Finaliza a geração do bloco 9, com os totalizadores das linhas verificadas e registro de encerramento do arquivo fiscal.
        /// </summary>
        internal void GerarRegistro9900()
        {
            int qtdRegistros = 0;
            LinhaArquivoFiscal linhaRegistro;

            // Grouping by name merges the rows added per note or per call into one 9900 line per
            // record type.
            IEnumerable<IGrouping<string, TotalizadorRegistro>> totalizadoresPorRegistro =
                this.totalizadorRegistros.GroupBy(t => t.DescricaoTotalizador).AsEnumerable();

            // Gera os totalizadores de registros de cada tipo
            foreach (IGrouping<String, TotalizadorRegistro> totalizador in totalizadoresPorRegistro)
            {
                // Sums every totalizer row with the same name. Example: three C020 notes with one
                // row each give a count of 3.
                int quantidadeLinhas = totalizador.Sum(tg => tg.QuantidadeLinhas);

                linhaRegistro = new LinhaArquivoFiscal();

                // Campo 1 - REG - Texto:      Valor fixo - 9900.
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "9900", true));

                // Campo 2 - REG_BLC - Texto:      Registro que será totalizado neste registro.
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, totalizador.Key, true));

                // Campo 3 - QTD_REG_BLC - Numerico:      Quantidade total de linhas do registro neste arquivo.
                linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico,
                    quantidadeLinhas.ToString().Length, quantidadeLinhas.ToString(), true));

                this.LinhasArquivo.Add(linhaRegistro);
                qtdRegistros++;
            }

            // Adds the three 9900 lines written below, for 9900, 9990 and 9999. Example: 20 record
            // types give 20 lines, plus 3, so the 9900 line reports 23.
            qtdRegistros = qtdRegistros + 3;

            // Totalizador do registro 9900 em si
            linhaRegistro = new LinhaArquivoFiscal();

            // Campo 1 - REG - Texto:      Valor fixo - 9900.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "9900", true));

            // Campo 2 - REG_BLC - Texto:      Registro que será totalizado neste registro.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "9900", true));

            // Campo 3 - QTD_REG_BLC - Numerico:      Quantidade total de linhas do registro neste arquivo.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, qtdRegistros.ToString().Length, qtdRegistros, true));
            this.LinhasArquivo.Add(linhaRegistro);

            // Totalizador do registro 9990
            linhaRegistro = new LinhaArquivoFiscal();

            // Campo 1 - REG - Texto:      Valor fixo - 9900.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "9900", true));

            // Campo 2 - REG_BLC - Texto:      Registro que será totalizado neste registro.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "9990", true));

            // Campo 3 - QTD_REG_BLC - Numerico:      Quantidade total de linhas do registro neste arquivo.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, "1", true));
            this.LinhasArquivo.Add(linhaRegistro);

            // Totalizador do registro 9999
            linhaRegistro = new LinhaArquivoFiscal();

            // Campo 1 - REG - Texto:      Valor fixo - 9900.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "9900", true));

            // Campo 2 - REG_BLC - Texto:      Registro que será totalizado neste registro.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "9999", true));

            // Campo 3 - QTD_REG_BLC - Numerico:      Quantidade total de linhas do registro neste arquivo.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, "1", true));
            this.LinhasArquivo.Add(linhaRegistro);

            // This totalizer is added after its lines, so it adds no 9900 row of its own.
            // GerarRegistroEncerramentoBloco("9") sums it through the "9" prefix, so it must run
            // after this method.
            this.totalizadorRegistros.Add(new TotalizadorRegistro { DescricaoTotalizador = "9900", QuantidadeLinhas = qtdRegistros });
        }

        /// <summary>
        /// Geração do registro 9999, para finalizar o arquivo do Ato Cotepe 35/05.
        /// </summary>
        internal void GerarRegistro9999()
        {
            LinhaArquivoFiscal linhaRegistro = new LinhaArquivoFiscal();

            // Numero total de Linhas do Arquivo Digital.
            int qtdRegistros = this.LinhasArquivo.Count + 1;

            // Campo 1 - REG - Texto:      Valor fixo - 9999.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "9999", true));

            // Campo 2 - QTD_REG - Numerico:      Quantidade total de linhas do arquivo.
            linhaRegistro.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, qtdRegistros.ToString().Length, qtdRegistros, true));

            this.LinhasArquivo.Add(linhaRegistro);
        }

        /// <summary>
        /// Obtém o código de município conforme o IBGE para cidade informada no parâmetro.
        /// </summary>
        /// <param name="cidade">Cidade a ter seu código IBGE obtido.</param>
        /// <returns>Código do município conforme o IBGE, ou vazio se a cidade não for informada.</returns>
        private string obterCodigoMunicipioIBGE(Cidade cidade)
        {
            string codigoMunicipioIBGE = "";

            // With no city, an empty code is returned and the calling field is written empty.
            if (cidade == null)
            {
                return string.Empty;
            }

            // The code is the state's numeric code followed by the five-digit city code.
            codigoMunicipioIBGE = Estado.GetEstadoPorSigla(cidade.UF).Codigo.ToString();

            if (cidade.Codigo.ToString().Length < 5)
            {
                // City codes shorter than five digits are left-padded. Example: state 35 and city
                // 123 give "3500123".
                codigoMunicipioIBGE += (cidade.Codigo.ToString().PadLeft(5, '0'));
            }
            else
            {
                // Codes of five or more digits are appended as they are, so longer codes make the
                // result longer than seven digits.
                codigoMunicipioIBGE += (cidade.Codigo);
            }

            return codigoMunicipioIBGE;
        }
    }
}
