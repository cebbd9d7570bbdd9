/*
 * Builds a fixed-layout fiscal records file in memory. Each GerarRegistro method appends rows of
 * typed, width-tagged fields to the inherited LinhasArquivo and records in totalizadorRegistros
 * how many rows of its code it wrote. The constructor loads the company and the period's sales
 * once, and the record methods read those shared lists. Block 0 methods fill lookup tables for
 * participants, items and operation natures, which the C and E records index, and E025 accumulates
 * per-CFOP totals that E310 prints. Block closings, the 9900 counts and the 9999 total read what
 * earlier calls left behind, so the calls must run in file order.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Business.ArquivosFiscais
{
    /// <summary>
    /// An instance serves one generation run. The lookup tables, totals and totalizer entries are
    /// only ever added to and never cleared, so generating a second file with the same instance
    /// would carry over codes and counts from the first.
    /// </summary>
    public class ArquivoFiscalAtoCotepe3505 : ArquivoFiscal
    {
        /// <summary>
        /// Period bounds. They are printed in 0000, B400, E300 and H020, and they also drive the
        /// separate manual-entry query in C550.
        /// </summary>
        private RetornoSelecaoPeriodo periodoDatas;
        /// <summary>
        /// Period sales with Cupom-type sales removed. The constructor filters them once and they
        /// are never changed afterwards. They are the common source for 0150, 0200, 0400, A350,
        /// C020, C550, C600 and E020.
        /// </summary>
        private List<Data.Venda> vendasPorPeriodo;
        /// <summary>
        /// Municipality code of the company, built by obterCodigoMunicipioIBGE. It is printed in
        /// 0000 and in the A and B block openings, and it is empty when the company has no city.
        /// </summary>
        private string codigoMunicipioEmpresa;
        /// <summary>
        /// Holds one entry per emission of a record code, with the number of rows written. A code
        /// can appear many times: C020 and E020 add one entry per invoice, and C300 adds one per
        /// invoice with items. GerarRegistroEncerramentoBloco sums the entries by prefix and
        /// GerarRegistro9900 sums them by code. A row never registered here is invisible to both,
        /// though GerarRegistro9999 still counts it.
        /// </summary>
        private IList<TotalizadorRegistro> totalizadorRegistros = new List<TotalizadorRegistro>();

        /// <summary>
        /// Field initializers run before the constructor body, so the company is already loaded
        /// when the constructor derives codigoMunicipioEmpresa from it. It is read through DAO with
        /// the current Sistema.Sessao and Sistema.Registro.IdEmpresa.
        /// </summary>
        private Data.Empresa empresa = DAO.RecuperarUnico<Data.Empresa>(Sistema.Sessao, (int)Sistema.Registro.IdEmpresa);
        /// <summary>
        /// Maps CodigoFiscal to the sequential item code that GerarRegistro0200 assigns from 1 in
        /// first-seen order. GerarRegistroC300 reads it for every item row, so 0200 must run first.
        /// </summary>
        private IDictionary<string, int> tabelaItens = new Dictionary<string, int>();
        /// <summary>
        /// Maps NaturezaOperacao.Id to the sequential code that GerarRegistro0400 assigns from 1.
        /// </summary>
        private IDictionary<int, int> tabelaNaturezasOperacao = new Dictionary<int, int>();
        /// <summary>
        /// Maps CFOP to NaturezaOperacao.Id. Together with tabelaNaturezasOperacao it lets C020 and
        /// E020 turn an invoice CFOP into a 0400 code in two lookups. Example: CFOP 5102 maps to Id
        /// 3, and Id 3 was given code 1, so "1" is printed.
        /// </summary>
        private IDictionary<int, int> tabelaCFOPNaturezaOperacao = new Dictionary<int, int>();
        /// <summary>
        /// Maps a participant document key to the sequential code from GerarRegistro0150. C020 and
        /// E020 build the same key to find the code they print.
        /// </summary>
        private IDictionary<string, int> tabelaParticipantes = new Dictionary<string, int>();
        /// <summary>
        /// Holds running ICMS totals per CFOP across all invoices. Only GerarRegistroE025 adds to
        /// it and only GerarRegistroE310 prints it.
        /// </summary>
        private IDictionary<int, ValoresICMS> valoresICMSPorCFOP = new Dictionary<int, ValoresICMS>();

        /// <summary>
        /// No record is generated here. The constructor only stores the path and period and loads
        /// the shared data that the GerarRegistro methods read.
        /// </summary>
        public ArquivoFiscalAtoCotepe3505(string caminhoArquivo, RetornoSelecaoPeriodo periodoDatas)
        {
            this.CaminhoArquivo = caminhoArquivo;
            this.periodoDatas = periodoDatas;

            // Computed once because the header and both the A and B block openings reuse the same
            // value.
            codigoMunicipioEmpresa = obterCodigoMunicipioIBGE(empresa.Cidade);
            // Sales come from Venda.RecuperarVendasPorPeriodoECF, and Cupom-type sales are dropped
            // before any record method runs, so none of them ever sees those sales.
            vendasPorPeriodo = Venda.RecuperarVendasPorPeriodoECF(periodoDatas.DataInicial, periodoDatas.DataFinal);
            vendasPorPeriodo = vendasPorPeriodo.Where(v => v.TipoVenda != TiposVenda.Cupom).ToList();
        }

        /// <summary>
        /// Writes the bloco+"001" opening row with its movement indicator preset to 1 and registers
        /// it. The closing method counts this row through the block's prefix and, if the block got
        /// content, flips the indicator through IndicarBlocoTemMovimento.
        /// </summary>
        internal void GerarRegistroAberturaBloco(string bloco)
        {
            LinhaArquivoFiscal linhaArquivoFiscal = new LinhaArquivoFiscal();
            // Upper-casing lets callers pass "a" or "A". The record code, the comparisons below
            // and the totalizer key all use the upper form.
            bloco = bloco.ToUpper();

            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, bloco + "001"));
            // This second field, at index 1, is the one IndicarBlocoTemMovimento overwrites with
            // "0" later.
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, 1));

            // Only the A and B openings carry the company municipality code, and only block 8
            // carries the fixed state abbreviation DF. Every other opening row has just the two
            // fields above.
            if (bloco == "A" || bloco == "B")
            {
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 7, codigoMunicipioEmpresa));
            }
            if (bloco == "8")
            {
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "DF"));
            }

            LinhasArquivo.Add(linhaArquivoFiscal);
            // The key equals the record code, for example "C001", so the closing method's
            // StartsWith("C") includes it in the block count.
            totalizadorRegistros.Add(new TotalizadorRegistro() { DescricaoTotalizador = (bloco + "001"), QuantidadeLinhas = 1 });
        }

        /// <summary>
        /// Counts every registered row whose code starts with the block letter, adds the closing
        /// row itself, and writes the total as bloco+"990". It must run after all of the block's
        /// records, because rows added later are not counted. Example: C001, two C020 entries and
        /// five C300 rows give 1+2+5=8, plus 1 for C990, so 9 is printed.
        /// </summary>
        internal void GerarRegistroEncerramentoBloco(string bloco)
        {
            LinhaArquivoFiscal linhaArquivoFiscal = new LinhaArquivoFiscal();
            bloco = bloco.ToUpper();

            // This is a prefix match on the code, so for block "0" it takes in 0000, 0001, 0005,
            // 0100, 0150 and the rest.
            int quantidadeLinhasBloco = totalizadorRegistros.Where(t => t.DescricaoTotalizador.StartsWith(bloco)).Sum(q => q.QuantidadeLinhas);
            // Adds the 990 row being written now, which is not yet registered.
            quantidadeLinhasBloco++;

            // The 9999 row is never registered in totalizadorRegistros, so block 9 adds it by
            // hand. Example: 9001 (1) plus the 9900 total (say 28) gives 29, plus 1 for 9990 and 1
            // for 9999 gives 31. This count is only right if GerarRegistro9900 has already
            // registered its total.
            if (bloco == "9")
            {
                quantidadeLinhasBloco++;
            }

            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, bloco + "990"));
            // The field width is the digit count of the number, so 9 gets width 1 and 123 gets
            // width 3.
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, quantidadeLinhasBloco.ToString().Length, quantidadeLinhasBloco));
            LinhasArquivo.Add(linhaArquivoFiscal);
            // The 990 row is registered after the count is taken, so it is not counted twice here,
            // and it still gets its own 9900 row later.
            totalizadorRegistros.Add(new TotalizadorRegistro() { DescricaoTotalizador = (bloco + "990"), QuantidadeLinhas = 1 });

            // A block with only its opening and closing rows counts 2, so any higher count means
            // real content. Block 0 always also holds 0000, whose code starts with "0", so its
            // threshold is 3. Since && binds tighter than ||, each threshold applies only to its
            // own block. Example: block E with E001, E300 and E990 counts 3 > 2 and is flagged.
            if (quantidadeLinhasBloco > 2 && bloco != "0" ||
                quantidadeLinhasBloco > 3 && bloco == "0")
                IndicarBlocoTemMovimento(bloco);
        }

        /// <summary>
        /// Scans LinhasArquivo for the first row whose first field reads bloco+"001", ignoring
        /// case, and sets that row's second field to "0". If no opening row was written for the
        /// block, nothing changes.
        /// </summary>
        internal void IndicarBlocoTemMovimento(string bloco)
        {
            foreach (LinhaArquivoFiscal linha in LinhasArquivo)
            {
                if (linha[0].Valor.ToString().ToUpper() == (bloco + "001").ToUpper())
                {
                    // The opening row built that field with width 1, and the one-character "0"
                    // fits it.
                    linha[1].Valor = "0";
                    break;
                }
            }
        }

        /// <summary>
        /// Writes the file header. It carries the period start and end, company name, CNPJ, UF,
        /// state and municipal registrations and municipality code. The remaining values are fixed
        /// layout constants or empty fields.
        /// </summary>
        internal void GerarRegistro0000()
        {
            LinhaArquivoFiscal linhaArquivoFiscal = new LinhaArquivoFiscal();
            // The CNPJ passes through Util.ObterApenasNumeros before filling the width-14 numeric
            // field below, unlike 0125, which prints empresa.CNPJ unchanged.
            string numerosCNPJ = Util.ObterApenasNumeros(empresa.CNPJ);

            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0000"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "LFPD"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 3, "002"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 3, "000"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, "00"));
            // Dates use ddMMyyyy, eight characters with the day first, as every date field in this
            // class does.
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, periodoDatas.DataInicial.ToString("ddMMyyyy")));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, periodoDatas.DataFinal.ToString("ddMMyyyy")));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, "1"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, "0"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 255, empresa.Nome));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, numerosCNPJ));
            // These two 11-wide numeric fields are written empty.
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 11, ""));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 11, ""));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, empresa.UF, false));
            // The width is the registration's own length, so InscricaoEstadual must not be null
            // here. The InscricaoMunicipal field below instead falls back to width 0 when null.
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, empresa.InscricaoEstadual.Length, empresa.InscricaoEstadual));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 7, codigoMunicipioEmpresa, false));
            // A null InscricaoMunicipal gives width 0 with a null value rather than throwing.
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, empresa.InscricaoMunicipal != null ? empresa.InscricaoMunicipal.Length : 0, empresa.InscricaoMunicipal));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 9, ""));

            LinhasArquivo.Add(linhaArquivoFiscal);
            // The header is registered under its own code. Because that code starts with "0", the
            // block 0 movement threshold is one higher than for other blocks.
            totalizadorRegistros.Add(new TotalizadorRegistro() { DescricaoTotalizador = "0000", QuantidadeLinhas = 1 });
        }

        /// <summary>
        /// Writes one row of the company's trade name, address, postal box, phones and e-mail, all
        /// read from empresa, with one 60-wide field left empty.
        /// </summary>
        internal void GerarRegistro0005()
        {
            LinhaArquivoFiscal linhaArquivoFiscal = new LinhaArquivoFiscal();

            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0005"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 60, empresa.Fantasia));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, empresa.CEP, false));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 60, empresa.Endereco));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 10, empresa.NumeroEstabelecimento));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 60, empresa.Complemento));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 60, empresa.Bairro));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 60, ""));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 60, empresa.CaixaPostal));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 11, empresa.TelefoneComercial));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 11, empresa.TelefoneFax));
            // A null Email gives width 0 instead of throwing on Length.
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, empresa.Email != null ? empresa.Email.Length : 0, empresa.Email));

            LinhasArquivo.Add(linhaArquivoFiscal);
            totalizadorRegistros.Add(new TotalizadorRegistro() { DescricaoTotalizador = "0005", QuantidadeLinhas = 1 });
        }

        /// <summary>
        /// Writes one row of accountant data from empresa: name, CPF, CRC, UF of the accountant's
        /// city, district, phone and e-mail. The other address and contact fields are written
        /// empty.
        /// </summary>
        internal void GerarRegistro0100()
        {
            LinhaArquivoFiscal linhaArquivoFiscal = new LinhaArquivoFiscal();
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0100"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 100, empresa.NomeContador));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, ""));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 11, empresa.CPFContador));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 15, empresa.CRCContador));

            string ufContador = "";
            // CidadeContador may be null. In that case the UF field is written empty instead of
            // the Cidade dereference throwing.
            if (empresa.CidadeContador != null)
                ufContador = empresa.CidadeContador.UF;

            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, ufContador));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 8, ""));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 60, ""));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 10, ""));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 60, ""));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 60, empresa.BairroContador));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, ""));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 60, ""));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 11, empresa.TelefoneContador));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 11, ""));
            // A null EmailContador gives width 0, the same way Email does in 0005.
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, empresa.EmailContador != null ? empresa.EmailContador.Length : 0, empresa.EmailContador));

            LinhasArquivo.Add(linhaArquivoFiscal);
            totalizadorRegistros.Add(new TotalizadorRegistro() { DescricaoTotalizador = "0100", QuantidadeLinhas = 1 });
        }

        /// <summary>
        /// Writes one row from empresa: RazaoSocialOuNomeFantasia, the CNPJ exactly as stored,
        /// TelefoneComercial, TelefoneFax and Email, filling the 2-, 8- and 60-wide fields that
        /// follow the empty 11-wide one.
        /// </summary>
        internal void GerarRegistro0125()
        {
            LinhaArquivoFiscal linhaArquivoFiscal = new LinhaArquivoFiscal();

            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0125"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 255, empresa.RazaoSocialOuNomeFantasia));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, empresa.CNPJ, false));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 11, ""));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, empresa.TelefoneComercial));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 8, empresa.TelefoneFax));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 60, empresa.Email));

            LinhasArquivo.Add(linhaArquivoFiscal);
            totalizadorRegistros.Add(new TotalizadorRegistro() { DescricaoTotalizador = "0125", QuantidadeLinhas = 1 });
        }

        /// <summary>
        /// Writes one row per distinct participant of the period's NF sales, skipping Cancelada and
        /// Inutilizada invoices. Participants are keyed by the ObterApenasNumeros form of their
        /// CPF/CNPJ and numbered 1, 2, 3… in first-seen order, and C020 and E020 print that number.
        /// Example: invoices for customers X, Y and X give two rows, with X as 1 and Y as 2.
        /// </summary>
        internal void GerarRegistro0150()
        {
            LinhaArquivoFiscal linhaArquivoFiscal;

            int quantidadeLinhas = 0;

            Data.Pessoa pessoa;
            string tipoPessoa, numeroDocumento;
            Cidade cidade;
            string codigoMunicipioCliente;
            int codigoItem = 0;
            // Only sales with a NotaFiscal take part, so sales without an invoice never create
            // participants.
            var vendasNotaFiscal = vendasPorPeriodo.FindAll(v => v.NotaFiscal != null);
            foreach (Data.Venda venda in vendasNotaFiscal)
            {
                if (venda.NotaFiscal.Situacao == SituacoesNotaFiscal.Cancelada || venda.NotaFiscal.Situacao == SituacoesNotaFiscal.Inutilizada)
                    continue;

                // A registered customer on the invoice takes priority, and its city comes from
                // EnderecoPrincipal, which is dereferenced without a null check. Otherwise the
                // sale's ClienteAvulso is converted to Pessoa with Util.ConverterTipoObjeto and
                // its own Cidade is used, so ClienteAvulso must then be non-null.
                if (venda.NotaFiscal.Cliente != null)
                {
                    pessoa = venda.NotaFiscal.Cliente;
                    cidade = pessoa.EnderecoPrincipal.Cidade;
                }
                else
                {
                    pessoa = Util.ConverterTipoObjeto<Data.Pessoa>(venda.ClienteAvulso);
                    cidade = venda.ClienteAvulso.Cidade;
                }

                tipoPessoa = pessoa.TipoPessoa;
                numeroDocumento = Util.ObterApenasNumeros(pessoa.NumeroCPFCNPJ);

                // The key checked here is the ObterApenasNumeros form of the document, the same
                // form C020 and E020 use for lookup. A participant already in tabelaParticipantes
                // is skipped without a row, and codigoItem is not advanced for it.
                if (!tabelaParticipantes.Keys.Contains(numeroDocumento))
                {
                    // The city code is computed only for new participants, and a null city yields
                    // an empty code.
                    codigoMunicipioCliente = obterCodigoMunicipioIBGE(cidade);

                    // codigoItem is local, so numbering restarts at 1 on each call. Only
                    // tabelaParticipantes persists between calls.
                    codigoItem++;
                    linhaArquivoFiscal = new LinhaArquivoFiscal();
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0150"));
                    // The width is the code's digit count, for example 12 gets width 2.
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, codigoItem.ToString().Length, codigoItem.ToString()));     // Código interno - sequencial
                    // pessoa.Nome must not be null, because its length is the field width.
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, pessoa.Nome.Length, pessoa.Nome));
                    // Every participant row carries this same fixed five-digit value.
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 5, "01058"));
                    // The same document is tested twice. If it is a valid CNPJ it fills this
                    // 14-wide field, and if it is a valid CPF it fills the 11-wide field on the
                    // next line. The field that does not match stays empty, and both stay empty
                    // when neither validator accepts it.
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, pessoa.NumeroCPFCNPJ != null && Util.CNPJValido(pessoa.NumeroCPFCNPJ) ? Util.ObterApenasNumeros(pessoa.NumeroCPFCNPJ) : ""));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 11, pessoa.NumeroCPFCNPJ != null && Util.CPFValido(pessoa.NumeroCPFCNPJ) ? Util.ObterApenasNumeros(pessoa.NumeroCPFCNPJ) : ""));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 12, ""));       // Item opcional sem informacao
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 11, ""));       // Item opcional sem informacao
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, cidade.UF));
                    // The registration number is printed only for TipoPessoa "J" with a non-empty
                    // NumeroRGIE. In every other case the value is empty.
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, !Util.IsNullOrEmpty(pessoa.NumeroRGIE) ? pessoa.NumeroRGIE.Length : 0, tipoPessoa == "J" && !Util.IsNullOrEmpty(pessoa.NumeroRGIE) ? pessoa.NumeroRGIE : ""));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 12, ""));      // Item opcional sem informacao
                    // The seven-digit municipality code comes from obterCodigoMunicipioIBGE for
                    // the participant's city.
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 7, codigoMunicipioCliente)); // Na tabela do CF o código do município está em outra tabela, aqui é o IBGE
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 0, ""));        // Item opcional sem informacao
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 9, ""));        // Item opcional sem informacao

                    // This entry is what lets C020 and E020 resolve the participant's code later.
                    // Dictionary.Add would throw on a repeated key, but the check above rules that
                    // out.
                    tabelaParticipantes.Add(numeroDocumento, codigoItem);
                    LinhasArquivo.Add(linhaArquivoFiscal);
                    quantidadeLinhas++;
                }
            }

            // The code is registered only when at least one row was written. A period with no
            // qualifying invoices therefore leaves no 0150 entry, and 9900 lists no 0150 line.
            if (quantidadeLinhas > 0)
                totalizadorRegistros.Add(new TotalizadorRegistro() { DescricaoTotalizador = "0150", QuantidadeLinhas = quantidadeLinhas });
        }

        /// <summary>
        /// Writes one row per distinct CodigoFiscal among concluded items of NF sales whose sale is
        /// Concluida or Cancelada. Items are numbered from 1 in first-seen order, and the number is
        /// stored in tabelaItens for C300. Example: items with fiscal codes A, B and A give two
        /// rows, with A as 1 and B as 2.
        /// </summary>
        internal void GerarRegistro0200()
        {
            LinhaArquivoFiscal linhaArquivoFiscal;
            int quantidadeLinhas = 0;
            var vendasNotaFiscal = vendasPorPeriodo.FindAll(v => v.NotaFiscal != null);
            string codigoNCMSimplificado;

            int codigoItem = 0;
            foreach (Data.Venda venda in vendasNotaFiscal)
            {
                // Sales in any other Situacao contribute no items, so their items are never added
                // to tabelaItens.
                if (venda.Situacao == SituacoesVenda.Concluida || venda.Situacao == SituacoesVenda.Cancelada)
                {
                    foreach (ItemVenda iv in venda.Itens)
                    {
                        if (iv.Situacao == SituacoesItemVenda.Concluido)
                        {
                            // The duplicate check comes before the counter increments, so repeated
                            // items consume no numbers.
                            if (tabelaItens.ContainsKey(iv.CodigoFiscal))
                                continue;

                            codigoItem++;

                            // Products take the NCM from Produto, and fuel and fueling items take
                            // it from Combustivel. The NCM is left-padded with zeros to eight
                            // digits before Util.SubstringEx takes the two-wide value, so "1234"
                            // becomes "00001234" first. Every other kind, such as services, gets
                            // "00".
                            if (iv.TipoEntidade == TiposEntidadeItemVenda.Produto)
                                codigoNCMSimplificado = Util.SubstringEx(iv.Produto.CodigoNCM.PadLeft(8, '0'), 2);
                            else if (iv.TipoEntidade == TiposEntidadeItemVenda.Combustivel || iv.TipoEntidade == TiposEntidadeItemVenda.ABASTECIMENTO)
                                codigoNCMSimplificado = Util.SubstringEx(iv.Combustivel.CodigoNCM.PadLeft(8, '0'), 2);
                            else
                                codigoNCMSimplificado = "00";

                            linhaArquivoFiscal = new LinhaArquivoFiscal();
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0200"));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, codigoItem.ToString().Length, codigoItem.ToString()));     // Código interno - sequencial
                            // DescricaoItem must not be null, because its length is the width.
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, iv.DescricaoItem.Length, iv.DescricaoItem));
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, codigoNCMSimplificado));
                            // "0101" is written only when the two-wide value is "00", which
                            // includes every item that is neither a product nor fuel. Otherwise
                            // this field is empty.
                            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, codigoNCMSimplificado == "00" ? "0101" : ""));

                            LinhasArquivo.Add(linhaArquivoFiscal);
                            quantidadeLinhas++;

                            // The item is registered after its row is built, under the same number
                            // printed in the row.
                            tabelaItens.Add(iv.CodigoFiscal, codigoItem);
                        }
                    }
                }
            }

            if (quantidadeLinhas > 0)
                totalizadorRegistros.Add(new TotalizadorRegistro() { DescricaoTotalizador = "0200", QuantidadeLinhas = quantidadeLinhas });
        }

        /// <summary>
        /// Writes one row per distinct operation nature among the CFOPs of the period's NF sales,
        /// including cancelled invoices, numbered from 1. It also records which nature each CFOP
        /// maps to. Example: CFOPs 5102, 5405 and 5102 that all resolve to nature Id 3 give one row
        /// with code 1, and the map entries 5102→3 and 5405→3.
        /// </summary>
        internal void GerarRegistro0400()
        {
            LinhaArquivoFiscal linhaArquivoFiscal;
            int quantidadeLinhas = 0;
            var vendasNotaFiscal = vendasPorPeriodo.FindAll(v => v.NotaFiscal != null);
            NaturezaOperacao naturezaOperacao;

            int codigoItem = 0;

            foreach (Data.Venda venda in vendasNotaFiscal)
            {
                // The nature is looked up from the CFOP's text. A null result skips the sale
                // entirely, so its CFOP never enters tabelaCFOPNaturezaOperacao, and C020 and E020
                // write an empty nature code for that CFOP.
                naturezaOperacao = NotaFiscalEletronica.ObterNaturezaOperacao(venda.NotaFiscal.CFOP.ToString());

                if (naturezaOperacao == null)
                    continue;

                if (!tabelaNaturezasOperacao.Keys.Contains(naturezaOperacao.Id))
                {
                    codigoItem++;
                    linhaArquivoFiscal = new LinhaArquivoFiscal();
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0400"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, codigoItem.ToString().Length, codigoItem.ToString()));     // Código interno - sequencial
                    // Descricao must not be null, because its length is the width.
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, naturezaOperacao.Descricao.Length, naturezaOperacao.Descricao));

                    tabelaNaturezasOperacao.Add(naturezaOperacao.Id, codigoItem);
                    LinhasArquivo.Add(linhaArquivoFiscal);
                    quantidadeLinhas++;
                }

                // Several CFOPs can point to one nature. The first sale seen with a given CFOP
                // fixes that CFOP's mapping.
                if (!tabelaCFOPNaturezaOperacao.Keys.Contains(venda.NotaFiscal.CFOP))
                    tabelaCFOPNaturezaOperacao.Add(venda.NotaFiscal.CFOP, naturezaOperacao.Id);
            }

            if (quantidadeLinhas > 0)
                totalizadorRegistros.Add(new TotalizadorRegistro() { DescricaoTotalizador = "0400", QuantidadeLinhas = quantidadeLinhas });
        }

        internal void GerarRegistroA020()
        { }

        internal void GerarRegistroA300()
        { }

        /// <summary>
        /// For each sale that has at least one service item, is not cancelled and has a consumer
        /// CPF/CNPJ, writes one row. The row holds ECF identifiers, the ReducaoZ counter, a
        /// location code, and surcharge, discount and tax totals built from the sale's items. Every
        /// running total is rounded to two decimals after each addition.
        /// </summary>
        internal void GerarRegistroA350()
        {
            int quantidadeLinhas = 0;
            int valorContadorReducaoReducaoZ;
            int idCidadeConsumidor;
            string ufConsumidor;
            string codigoAliquotaCupom;
            double valorVendaAcrescimo, valorVendaServicoAcrescimo, valorVendaTotalAcrescimo;
            double valorVendaDesconto, valorVendaServicoDesconto, valorVendaTotalDesconto;
            double valorVendaIsencao, valorVendaNaoTributado, valorVendaTributado, valorVendaExcentoServico;
            double valorVenda, valorVendaServico, valorVendaBruta;
            double valorTributadoIcmsCupomFiscal;
            Data.ReducaoZ reducaoZ;

            // Sales without service items are dropped before the loop. If none remain, nothing is
            // written and no A350 entry is registered.
            var vendasPorPeriodoComServicos = vendasPorPeriodo.FindAll(v => (v.Itens.Where(i => i.Servico != null).Count() > 0));
            if (vendasPorPeriodoComServicos.Count() > 0)
            {
                foreach (Data.Venda venda in vendasPorPeriodoComServicos)
                {
                    // All accumulators reset for each sale, so no value carries from one sale's
                    // row into the next.
                    valorContadorReducaoReducaoZ = 0;
                    idCidadeConsumidor = 0;
                    ufConsumidor = "";
                    codigoAliquotaCupom = "";

                    valorVenda = 0;
                    valorVendaServico = 0;
                    valorVendaBruta = 0;
                    valorVendaAcrescimo = 0;
                    valorVendaServicoAcrescimo = 0;
                    valorVendaTotalAcrescimo = 0;
                    valorVendaDesconto = 0;
                    valorVendaServicoDesconto = 0;
                    valorVendaTotalDesconto = 0;
                    valorTributadoIcmsCupomFiscal = 0;
                    valorVendaTributado = 0;
                    valorVendaIsencao = 0;
                    valorVendaNaoTributado = 0;
                    valorVendaExcentoServico = 0;

                    // Cancelled sales and sales with an empty CPF_CNPJ_Consumidor pass through the
                    // loop but produce no row.
                    if (venda.Situacao != SituacoesVenda.Cancelada && !Util.IsNullOrEmpty(venda.CPF_CNPJ_Consumidor))
                    {
                        foreach (ItemVenda iv in venda.Itens)
                        {
                            if (iv.Servico != null)
                            {
                                // Math.Round uses banker's rounding by default. A running value of
                                // 0.125 becomes 0.12 and 0.375 becomes 0.38, so a total can differ
                                // by a cent from rounding half up.
                                if (iv.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo)
                                    valorVendaAcrescimo = Math.Round(valorVendaAcrescimo + iv.ValorDescontoAcrescimo, 2);
                                else if (iv.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto)
                                    valorVendaDesconto = Math.Round(valorVendaDesconto + iv.ValorDescontoAcrescimo, 2);

                                if (iv.Situacao == SituacoesItemVenda.Cancelado)
                                    valorVenda = Math.Round(valorVenda + iv.ValorTotal, 2);

                                if (iv.TipoTributacao == TiposTributacaoItemVenda.IsencaoServico)
                                    valorVendaIsencao = Math.Round(valorVendaIsencao + iv.ValorTotal, 2);
                                else if (iv.TipoTributacao == TiposTributacaoItemVenda.NaoTributadoServico)
                                    valorVendaNaoTributado = Math.Round(valorVendaNaoTributado + iv.ValorTotal, 2);
                                else if (iv.TipoTributacao == TiposTributacaoItemVenda.ExcentoServico)
                                    valorVendaExcentoServico = Math.Round(valorVendaExcentoServico + iv.ValorTotal, 2);
                                else if (iv.TipoTributacao == TiposTributacaoItemVenda.TributadoServico)
                                {
                                    // A TributadoServico item adds ValorTotal × PercentualImposto
                                    // / 100 to the tax total and its full ValorTotal to
                                    // valorTributadoIcmsCupomFiscal. Example: 33.33 at 18% gives
                                    // 5.9994, which rounds to 6.00, while 33.33 goes into the
                                    // other total.
                                    valorVendaTributado = Math.Round(valorVendaTributado + (iv.ValorTotal * iv.PercentualImposto / 100), 2);

                                    valorTributadoIcmsCupomFiscal = Math.Round(valorTributadoIcmsCupomFiscal + iv.ValorTotal, 2);
                                }
                            }
                            else
                            {
                                if (iv.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo)
                                    valorVendaServicoAcrescimo = Math.Round(valorVendaServicoAcrescimo + iv.ValorDescontoAcrescimo, 2);
                                else if (iv.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto)
                                    valorVendaServicoDesconto = Math.Round(valorVendaServicoDesconto + iv.ValorDescontoAcrescimo, 2);

                                if (iv.Situacao == SituacoesItemVenda.Cancelado)
                                    valorVendaServico = Math.Round(valorVendaServico + iv.ValorTotal, 2);
                            }
                        }

                        // Combined totals are the two partial sums, rounded again. Example:
                        // discounts of 1.50 and 2.25 combine to 3.75.
                        valorVendaTotalDesconto = Math.Round(valorVendaDesconto + valorVendaServicoDesconto, 2);
                        valorVendaTotalAcrescimo = Math.Round(valorVendaAcrescimo + valorVendaServicoAcrescimo, 2);
                        valorVendaBruta = Math.Round(valorVenda + valorVendaServico, 2);

                        // The counter comes from the stored ReducaoZ for this sale's ECF and
                        // movement date. When none is stored, ComunicacaoECF.ObterContadorReducaoZ
                        // is asked to fill it through the ref argument.
                        reducaoZ = ReducaoZ.RecuperarReducaoZ(venda.ECF, venda.DataMovimentoECF);
                        if (reducaoZ != null)
                            valorContadorReducaoReducaoZ = reducaoZ.ContadorReducaoZ;
                        else
                            ComunicacaoECF.ObterContadorReducaoZ(ref valorContadorReducaoReducaoZ, true);

                        // A registered client counts only with a positive Id and a principal
                        // address whose city has a positive Id. Failing that, the walk-in client's
                        // city is tried, and with neither the city Id stays 0.
                        if (venda.Cliente != null && venda.Cliente.Id > 0 && venda.Cliente.EnderecoPrincipal != null && venda.Cliente.EnderecoPrincipal.Cidade != null && venda.Cliente.EnderecoPrincipal.Cidade.Id > 0)
                        {
                            idCidadeConsumidor = venda.Cliente.EnderecoPrincipal.Cidade.Id;
                            ufConsumidor = venda.Cliente.EnderecoPrincipal.Cidade.UF;
                        }
                        else if (venda.ClienteAvulso != null && venda.ClienteAvulso.Cidade != null && venda.ClienteAvulso.Cidade.Id > 0)
                        {
                            idCidadeConsumidor = venda.ClienteAvulso.Cidade.Id;
                            ufConsumidor = venda.ClienteAvulso.Cidade.UF;
                        }

                        // "9101" is chosen when no consumer city is known or it equals
                        // Sistema.Registro.CidadeId. "9102" is chosen when the consumer is in the
                        // same UF as Sistema.Registro, and "9103" otherwise. The last test is the
                        // negation of the second, so one of the three always applies. Example: a
                        // consumer in another city of the same UF gets "9102".
                        if (idCidadeConsumidor == 0 || Sistema.Registro.CidadeId == idCidadeConsumidor)
                            codigoAliquotaCupom = "9101";
                        else if (Sistema.Registro.UF == ufConsumidor)
                            codigoAliquotaCupom = "9102";
                        else if (Sistema.Registro.UF != ufConsumidor)
                            codigoAliquotaCupom = "9103";

                        LinhaArquivoFiscal linhaArquivoFiscal = new LinhaArquivoFiscal();
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "A350"));
                        // The consumer document is validated as a CPF and then as a CNPJ. The
                        // matching field gets its digits left-padded with zeros to 11 or 14, and
                        // the other field stays empty.
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 11, venda.CPF_CNPJ_Consumidor != null && Util.CPFValido(venda.CPF_CNPJ_Consumidor) ? Util.ObterApenasNumeros(venda.CPF_CNPJ_Consumidor).PadLeft(11, '0') : ""));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, venda.CPF_CNPJ_Consumidor != null && Util.CNPJValido(venda.CPF_CNPJ_Consumidor) ? Util.ObterApenasNumeros(venda.CPF_CNPJ_Consumidor).PadLeft(14, '0') : ""));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "2D"));
                        // A Concluida sale prints "00" and any other Situacao prints "02".
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, venda.Situacao == SituacoesVenda.Concluida ? "00" : "02"));     //"Situacao" da venda ou da Nota
                        // The ECF number, CRO, ReducaoZ counter and CCF each take their width from
                        // their own digit count.
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, venda.ECF.NumeroECF.ToString().Length, venda.ECF.NumeroECF));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, venda.ECF.NumeroSerie));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, venda.NumeroCRO.ToString().Length, venda.NumeroCRO));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorContadorReducaoReducaoZ.ToString().Length, valorContadorReducaoReducaoZ));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, venda.NumeroCCF.ToString().Length, venda.NumeroCCF));
                        // The date comes from the ECF operation start, not from any invoice.
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, venda.DataHoraInicioOperacaoECF.ToString("ddMMyyyy")));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, codigoAliquotaCupom));
                        // Money values are formatted with "0.00" and their width is the formatted
                        // length. Example: 1234.5 becomes seven characters with two decimals.
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, venda.ValorTotalLiquido.ToString("0.00").Length, venda.ValorTotalLiquido.ToString("0.00")));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorVenda.ToString("0.00").Length, valorVenda.ToString("0.00")));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorVendaServico.ToString("0.00").Length, valorVendaServico.ToString("0.00")));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorVendaBruta.ToString("0.00").Length, valorVendaBruta.ToString("0.00")));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorVendaAcrescimo.ToString("0.00").Length, valorVendaAcrescimo.ToString("0.00")));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorVendaServicoAcrescimo.ToString("0.00").Length, valorVendaServicoAcrescimo.ToString("0.00")));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorVendaTotalAcrescimo.ToString("0.00").Length, valorVendaTotalAcrescimo.ToString("0.00")));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorVendaDesconto.ToString("0.00").Length, valorVendaDesconto.ToString("0.00")));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorVendaServicoDesconto.ToString("0.00").Length, valorVendaServicoDesconto.ToString("0.00")));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorVendaTotalDesconto.ToString("0.00").Length, valorVendaTotalDesconto.ToString("0.00")));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorTributadoIcmsCupomFiscal.ToString("0.00").Length, valorTributadoIcmsCupomFiscal.ToString("0.00")));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorVendaTributado.ToString("0.00").Length, valorVendaTributado.ToString("0.00")));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorVendaIsencao.ToString("0.00").Length, valorVendaIsencao.ToString("0.00")));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorVendaNaoTributado.ToString("0.00").Length, valorVendaNaoTributado.ToString("0.00")));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorVendaExcentoServico.ToString("0.00").Length, valorVendaExcentoServico.ToString("0.00")));

                        LinhasArquivo.Add(linhaArquivoFiscal);
                        quantidadeLinhas++;
                    }
                }

                // The code is registered once for the whole call, with the number of rows written.
                if (quantidadeLinhas > 0)
                    totalizadorRegistros.Add(new TotalizadorRegistro() { DescricaoTotalizador = "A350", QuantidadeLinhas = quantidadeLinhas });
            }
        }

        /// <summary>
        /// Writes one period row: the start and end dates followed by a fixed 0. It reads no sales.
        /// </summary>
        internal void GerarRegistroB400()
        {
            LinhaArquivoFiscal linhaArquivoFiscal = new LinhaArquivoFiscal();

            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "B400"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, periodoDatas.DataInicial.ToString("ddMMyyyy")));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, periodoDatas.DataFinal.ToString("ddMMyyyy")));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, "0"));

            LinhasArquivo.Add(linhaArquivoFiscal);
            totalizadorRegistros.Add(new TotalizadorRegistro() { DescricaoTotalizador = "B400", QuantidadeLinhas = 1 });
        }

        /// <summary>
        /// Writes one row whose sixteen value fields are the fixed four-character text "0,00". It
        /// reads no sales.
        /// </summary>
        internal void GerarRegistroB470()
        {
            LinhaArquivoFiscal linhaArquivoFiscal = new LinhaArquivoFiscal();
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "B470"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00"));

            LinhasArquivo.Add(linhaArquivoFiscal);
            totalizadorRegistros.Add(new TotalizadorRegistro() { DescricaoTotalizador = "B470", QuantidadeLinhas = 1 });
        }

        /// <summary>
        /// Writes one row per NF sale that has a consumer CPF/CNPJ, skipping Inutilizada invoices
        /// but keeping Cancelada ones with situation "02". Each row is followed at once by that
        /// invoice's C300 item rows. It reads the participant and nature codes that 0150 and 0400
        /// registered; a cancelled invoice has no participant code and a CFOP without a nature an
        /// empty nature code.
        /// </summary>
        internal void GerarRegistroC020()
        {
            int quantidadeLinhas = 0;
            string codigoSituacao;
            double valorTotalServico, valorTotalMercadoria, valorTotalTributado;
            string numeroCPFCNPJ, codigoNaturezaOperacao;

            // Sales are read in the order vendasPorPeriodo holds them, which is the order the
            // invoices appear in the file.
            foreach (Data.Venda venda in vendasPorPeriodo)
            {
                if (venda.NotaFiscal != null && !Util.IsNullOrEmpty(venda.CPF_CNPJ_Consumidor))
                {
                    if (venda.NotaFiscal.Situacao == SituacoesNotaFiscal.Inutilizada)
                        continue;

                    codigoSituacao = venda.NotaFiscal.Situacao == SituacoesNotaFiscal.Cancelada ? "02" : "00";

                    // For active invoices the participant key is chosen exactly as in 0150: the
                    // invoice customer first, the walk-in client otherwise. The lookup below
                    // therefore finds the code 0150 assigned.
                    if (codigoSituacao == "02")
                        numeroCPFCNPJ = "";
                    else if (venda.NotaFiscal.Cliente != null)
                        numeroCPFCNPJ = Util.ObterApenasNumeros(venda.NotaFiscal.Cliente.NumeroCPFCNPJ);
                    else
                        numeroCPFCNPJ = Util.ObterApenasNumeros(venda.ClienteAvulso.NumeroCPFCNPJ);

                    // Takes two steps, from CFOP to nature Id and then from nature Id to the 0400
                    // code. Example: CFOP 5102 gives Id 3, which gives code 1, printed as "1".
                    codigoNaturezaOperacao = tabelaCFOPNaturezaOperacao.ContainsKey(venda.NotaFiscal.CFOP) ?
                        tabelaNaturezasOperacao[tabelaCFOPNaturezaOperacao[venda.NotaFiscal.CFOP]].ToString() : string.Empty;

                    valorTotalServico = 0;
                    valorTotalMercadoria = 0;
                    valorTotalTributado = 0;
                    // Only Tributado items feed the merchandise and tax totals, and only
                    // ExcentoServico items feed the service total. Other tax types add nothing.
                    // Example: a Tributado item of 100.00 at 12% and an ExcentoServico item of
                    // 40.00 give 100.00, 12.00 and 40.00.
                    foreach (ItemVenda iv in venda.Itens)
                    {
                        if (iv.TipoTributacao == TiposTributacaoItemVenda.Tributado)
                        {
                            valorTotalMercadoria = Math.Round(valorTotalMercadoria + iv.ValorTotal, 2);
                            valorTotalTributado = Math.Round(valorTotalTributado + (iv.ValorTotal * iv.PercentualImposto / 100), 2);
                        }
                        else if (iv.TipoTributacao == TiposTributacaoItemVenda.ExcentoServico)
                            valorTotalServico = Math.Round(valorTotalServico + iv.ValorTotal, 2);
                    }

                    LinhaArquivoFiscal linhaArquivoFiscal = new LinhaArquivoFiscal();
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "C020"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, "1"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, "0"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, codigoSituacao == "02" ? 0 : tabelaParticipantes[numeroCPFCNPJ].ToString().Length, codigoSituacao == "02" ? "" : tabelaParticipantes[numeroCPFCNPJ].ToString()));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "55"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, codigoSituacao));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, venda.NotaFiscal.NumeroSerie.Length, venda.NotaFiscal.NumeroSerie));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, venda.NotaFiscal.NumeroNf.Length, venda.NotaFiscal.NumeroNf));
                    // The emission date fills both this date field and the next.
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, venda.NotaFiscal.DataEmissao.ToString("ddMMyyyy")));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, venda.NotaFiscal.DataEmissao.ToString("ddMMyyyy")));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, codigoNaturezaOperacao.Length, codigoNaturezaOperacao));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, venda.NotaFiscal.Valor.ToString("0.00").Length, venda.NotaFiscal.Valor.ToString("0.00")));
                    // Prints "0" only when the due date equals the emission date exactly.
                    // DateTime.CompareTo compares the time of day as well as the date. Any
                    // difference prints "1".
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, venda.NotaFiscal.DataVencimento.CompareTo(venda.NotaFiscal.DataEmissao) == 0 ? "0" : "1"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, venda.ValorDescontoSubtotal.ToString("0.00").Length, venda.ValorDescontoSubtotal.ToString("0.00")));
                    // The gross value is the net total plus the subtotal discount. Example: 90.00
                    // and 10.00 print 100.00.
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, (venda.ValorTotalLiquido + venda.ValorDescontoSubtotal).ToString("0.00").Length, (venda.ValorTotalLiquido + venda.ValorDescontoSubtotal).ToString("0.00")));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, "0"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorTotalMercadoria.ToString("0.00").Length, valorTotalMercadoria.ToString("0.00")));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorTotalTributado.ToString("0.00").Length, valorTotalTributado.ToString("0.00")));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorTotalServico.ToString("0.00").Length, valorTotalServico.ToString("0.00")));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 0, ""));

                    LinhasArquivo.Add(linhaArquivoFiscal);
                    quantidadeLinhas++;

                    // Registers one C020 entry per invoice, and 9900 and the C block closing sum
                    // them.
                    totalizadorRegistros.Add(new TotalizadorRegistro() { DescricaoTotalizador = "C020", QuantidadeLinhas = 1 });
                    // Called right after the parent row, so the invoice's item rows follow it in
                    // LinhasArquivo.
                    GerarRegistroC300(venda);
                }
            }
        }

        /// <summary>
        /// Writes one row per concluded item of the given invoice. Each row has the item code from
        /// tabelaItens, the NCM, a tax code built from CTO and tax type, the invoice CFOP, and
        /// value and tax figures. It registers one C300 entry per invoice that has at least one
        /// such item.
        /// </summary>
        internal void GerarRegistroC300(Data.Venda venda)
        {
            LinhaArquivoFiscal linhaArquivoFiscal;
            int quantidadeLinhas = 0;
            string codigoNCM, codigoAliquota = "";
            string codigoIR = "";
            double valorTotalItem, valorTotalItemIsencao, aliquotaImposto, valorTotalImposto;
            int codigoItem;

            foreach (ItemVenda item in venda.Itens)
            {
                if (item.Situacao == SituacoesItemVenda.Concluido)
                {
                    codigoIR = "";
                    codigoAliquota = "";

                    // Services get an empty NCM and no CTO prefix. Products read Produto, and
                    // every other kind falls to the else branch and reads Combustivel, which must
                    // then be set.
                    if (item.TipoEntidade == TiposEntidadeItemVenda.Servico)
                        codigoNCM = "";
                    else if (item.TipoEntidade == TiposEntidadeItemVenda.Produto)
                    {
                        codigoNCM = item.Produto.CodigoNCM.PadLeft(8, '0');
                        codigoIR = item.Produto.CTO.ToString();
                    }
                    else
                    {
                        codigoNCM = item.Combustivel.CodigoNCM.PadLeft(8, '0');
                        codigoIR = item.Combustivel.CTO.ToString();
                    }

                    // Maps the four tax types to two-digit codes, then puts the CTO in front.
                    // Example: CTO 1 with Isencao gives "1" + "40" = "140". A Tributado service
                    // gives just "00".
                    switch (item.TipoTributacao)
                    {
                        case TiposTributacaoItemVenda.Tributado: codigoAliquota = "00"; break;
                        case TiposTributacaoItemVenda.Isencao: codigoAliquota = "40"; break;
                        case TiposTributacaoItemVenda.NaoTributado: codigoAliquota = "41"; break;
                        case TiposTributacaoItemVenda.ExcentoServico: codigoAliquota = "60"; break;
                    }
                    codigoAliquota = codigoIR + codigoAliquota;

                    // An ExcentoServico item puts its value in the exempt field and 0 in the
                    // taxable value, so its computed tax is 0.
                    if (item.TipoTributacao == TiposTributacaoItemVenda.ExcentoServico)
                    {
                        valorTotalItemIsencao = item.ValorTotal;
                        valorTotalItem = 0;
                    }
                    else
                    {
                        valorTotalItemIsencao = 0;
                        valorTotalItem = item.ValorTotal;
                    }

                    aliquotaImposto = item.PercentualImposto;
                    // Tax is rounded per item. Example: 50.00 at 12% gives 6.00.
                    valorTotalImposto = Math.Round(valorTotalItem * aliquotaImposto / 100, 2);

                    // Throws KeyNotFoundException if 0200 did not register this CodigoFiscal. 0200
                    // only covers items of sales that are Concluida or Cancelada.
                    codigoItem = tabelaItens[item.CodigoFiscal];

                    linhaArquivoFiscal = new LinhaArquivoFiscal();
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "C300"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, item.NumeroItem.ToString().Length, item.NumeroItem.ToString()));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, codigoItem.ToString().Length, codigoItem.ToString()));
                    // Unit price and quantity use three decimals, so 2.5 becomes a five-character
                    // value.
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, item.PrecoUnitario.ToString("0.000").Length, item.PrecoUnitario.ToString("0.000")));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, item.Quantidade.ToString("0.000").Length, item.Quantidade.ToString("0.000")));
                    // SiglaUnidadeMedida goes into a fixed 2-wide field.
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, item.SiglaUnidadeMedida));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, item.ValorTotal.ToString("0.00").Length, item.ValorTotal.ToString("0.00")));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, item.ValorDescontoAcrescimo.ToString("0.00").Length, item.ValorDescontoAcrescimo.ToString("0.00")));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, "0"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, codigoNCM.Length, codigoNCM));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, "00"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, "00"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, codigoAliquota.Length, codigoAliquota));
                    // The CFOP is the invoice's, so every item row of one invoice repeats it.
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, venda.NotaFiscal.CFOP.ToString()));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, valorTotalItem.ToString("0.00").Length, valorTotalItem.ToString("0.00")));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, aliquotaImposto.ToString("0.00").Length, aliquotaImposto.ToString("0.00")));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, valorTotalImposto.ToString("0.00").Length, valorTotalImposto.ToString("0.00")));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, valorTotalItemIsencao.ToString("0.00").Length, valorTotalItemIsencao.ToString("0.00")));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, "53"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "0,00"));

                    LinhasArquivo.Add(linhaArquivoFiscal);
                    quantidadeLinhas++;
                }
            }

            // Invoices with no concluded items register nothing.
            if (quantidadeLinhas > 0)
                totalizadorRegistros.Add(new TotalizadorRegistro() { DescricaoTotalizador = "C300", QuantidadeLinhas = quantidadeLinhas });
        }

        /// <summary>
        /// Writes rows for manually issued notes from two sources. The first is manual-entry sales
        /// queried by period, with their items fetched per sale. The second is period sales that
        /// carry DadosNFManualVinculada. Both skip entries without a document and sum only
        /// Tributado items into base and tax, and one C550 registration covers both loops.
        /// </summary>
        internal void GerarRegistroC550()
        {
            int quantidadeLinhas = 0;
            double valorTotalItem, valorTotalImposto;

            // This separate query does not go through vendasPorPeriodo, so the Cupom filter from
            // the constructor does not apply to it.
            IList<VendaLancamentoManual> vendasLancamentoManualPorPeriodoECF = Venda.RecuperarVendasLancamentoManualPorPeriodoECF(periodoDatas.DataInicial, periodoDatas.DataFinal);
            foreach (VendaLancamentoManual vendaLancamentoManual in vendasLancamentoManualPorPeriodoECF)
            {
                if (Util.IsNullOrEmpty(vendaLancamentoManual.CPF_CNPJ))
                    continue;

                LinhaArquivoFiscal linhaArquivoFiscal = new LinhaArquivoFiscal();

                // Items are fetched by sale Id, which means one query per manual sale.
                IList<ItemVendaLancamentoManual> itensLancamentoManual = Venda.RecuperarItensVendaLancamentoManualPorVenda(vendaLancamentoManual.Id);
                valorTotalItem = 0;
                valorTotalImposto = 0;
                foreach (ItemVendaLancamentoManual item in itensLancamentoManual)
                {
                    // Example: Tributado items of 80.00 at 18% and 20.00 at 7% give a base of
                    // 100.00 and tax of 14.40 + 1.40 = 15.80.
                    if (item.TipoTributacao == TiposTributacaoItemVenda.Tributado)
                    {
                        valorTotalItem = Math.Round(valorTotalItem + item.ValorTotal, 2);
                        valorTotalImposto = Math.Round(valorTotalImposto + (item.ValorTotal * item.PercentualImposto / 100), 2);
                    }
                }

                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "C550"));
                // CPF_CNPJ is non-empty here because of the check above. The field whose validator
                // accepts it gets the digits, and the other stays empty.
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 11, Util.CPFValido(vendaLancamentoManual.CPF_CNPJ) ? Util.ObterApenasNumeros(vendaLancamentoManual.CPF_CNPJ) : ""));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, Util.CNPJValido(vendaLancamentoManual.CPF_CNPJ) ? Util.ObterApenasNumeros(vendaLancamentoManual.CPF_CNPJ) : ""));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "02"));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, "00"));
                // Serie and SubSerie must not be null, because their lengths are the widths.
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, vendaLancamentoManual.Serie.Length, vendaLancamentoManual.Serie));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, vendaLancamentoManual.SubSerie.Length, vendaLancamentoManual.SubSerie));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, vendaLancamentoManual.Numero.ToString().Length, vendaLancamentoManual.Numero));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, vendaLancamentoManual.DataEmissao.ToString("ddMMyyyy")));
                // ValorTotal is printed here and again two fields later, with a fixed "0,00"
                // between them.
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, vendaLancamentoManual.ValorTotal.ToString("0.00").Length, vendaLancamentoManual.ValorTotal.ToString("0.00")));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, vendaLancamentoManual.ValorTotal.ToString("0.00").Length, vendaLancamentoManual.ValorTotal.ToString("0.00")));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorTotalItem.ToString("0.00").Length, valorTotalItem.ToString("0.00")));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorTotalImposto.ToString("0.00").Length, valorTotalImposto.ToString("0.00")));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 0, ""));

                LinhasArquivo.Add(linhaArquivoFiscal);
                quantidadeLinhas++;
            }

            var vendasNotaFiscalManual = vendasPorPeriodo.FindAll(v => !Util.IsNullOrEmpty(v.DadosNFManualVinculada));
            foreach (Data.Venda venda in vendasNotaFiscalManual)
            {
                if (Util.IsNullOrEmpty(venda.CPF_CNPJ_Consumidor))
                    continue;

                LinhaArquivoFiscal linhaArquivoFiscal = new LinhaArquivoFiscal();

                valorTotalItem = 0;
                valorTotalImposto = 0;
                // DadosNFManualVinculada holds the number before the first '|' and the series
                // after it. Example: "4512|2" gives number "4512" and series "2". Without any '|',
                // IndexOf returns -1 and Substring(0, -1) throws ArgumentOutOfRangeException.
                string numero = venda.DadosNFManualVinculada.Substring(0, venda.DadosNFManualVinculada.IndexOf('|'));
                string serie = venda.DadosNFManualVinculada.Substring(venda.DadosNFManualVinculada.IndexOf('|') + 1);

                foreach (ItemVenda item in venda.Itens)
                {
                    if (item.TipoTributacao == TiposTributacaoItemVenda.Tributado)
                    {
                        valorTotalItem = Math.Round(valorTotalItem + item.ValorTotal, 2);
                        valorTotalImposto = Math.Round(valorTotalImposto + (item.ValorTotal * item.PercentualImposto / 100), 2);
                    }
                }

                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "C550"));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 11, Util.CPFValido(venda.CPF_CNPJ_Consumidor) ? Util.ObterApenasNumeros(venda.CPF_CNPJ_Consumidor) : ""));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, Util.CNPJValido(venda.CPF_CNPJ_Consumidor) ? Util.ObterApenasNumeros(venda.CPF_CNPJ_Consumidor) : ""));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "02"));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, "00"));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, serie.Length, serie));
                // Linked notes have no sub-series, so this field is written with width 0.
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 0, ""));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, numero.ToString().Length, numero));
                // The date comes from the ECF operation start of the sale.
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, venda.DataHoraInicioOperacaoECF.ToString("ddMMyyyy")));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, venda.ValorTotalLiquido.ToString("0.00").Length, venda.ValorTotalLiquido.ToString("0.00")));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, venda.ValorTotalLiquido.ToString("0.00").Length, venda.ValorTotalLiquido.ToString("0.00")));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorTotalItem.ToString("0.00").Length, valorTotalItem.ToString("0.00")));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorTotalImposto.ToString("0.00").Length, valorTotalImposto.ToString("0.00")));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 0, ""));

                LinhasArquivo.Add(linhaArquivoFiscal);
                quantidadeLinhas++;
            }

            // The code is registered once, with the rows from both loops together.
            if (quantidadeLinhas > 0)
                totalizadorRegistros.Add(new TotalizadorRegistro() { DescricaoTotalizador = "C550", QuantidadeLinhas = quantidadeLinhas });
        }

        /// <summary>
        /// Works like A350 but selects sales with products or fuel. It uses the same skip rules,
        /// ReducaoZ lookup and per-addition rounding, but writes no location code. Service tax and
        /// the product tax-type totals go into separate fields.
        /// </summary>
        internal void GerarRegistroC600()
        {
            int quantidadeLinhas = 0;
            int valorContadorReducaoReducaoZ = 0;
            double valorVenda, valorVendaServico, valorVendaBruta;
            double valorVendaAcrescimo, valorVendaServicoAcrescimo, valorVendaTotalAcrescimo;
            double valorVendaDesconto, valorVendaServicoDesconto, valorVendaTotalDesconto;
            double valorVendaServicoTributado, valorTributadoIcmsCupomFiscal, valorVendaTributado;
            double valorVendaServicoIsencao, valorVendaServicoNaoTributado, valorVendaExcentoServicoServico;
            Data.ReducaoZ reducaoZ;

            // A sale qualifies when any item has a Produto or a Combustivel.
            var vendasPorPeriodoComProdutos = vendasPorPeriodo.FindAll(v => (v.Itens.Where(i => i.Produto != null || i.Combustivel != null).Count() > 0));
            if (vendasPorPeriodoComProdutos.Count() > 0)
            {
                foreach (Data.Venda venda in vendasPorPeriodoComProdutos)
                {
                    valorContadorReducaoReducaoZ = 0;

                    valorVenda = 0;
                    valorVendaServico = 0;
                    valorVendaBruta = 0;
                    valorVendaAcrescimo = 0;
                    valorVendaServicoAcrescimo = 0;
                    valorVendaTotalAcrescimo = 0;
                    valorVendaDesconto = 0;
                    valorVendaServicoDesconto = 0;
                    valorVendaTotalDesconto = 0;
                    valorVendaServicoTributado = 0;
                    valorTributadoIcmsCupomFiscal = 0;
                    valorVendaTributado = 0;
                    valorVendaServicoIsencao = 0;
                    valorVendaServicoNaoTributado = 0;
                    valorVendaExcentoServicoServico = 0;

                    if (venda.Situacao != SituacoesVenda.Cancelada && !Util.IsNullOrEmpty(venda.CPF_CNPJ_Consumidor))
                    {
                        foreach (ItemVenda iv in venda.Itens)
                        {
                            // For service items, apart from surcharge and discount, only
                            // TributadoServico adds anything, and it adds its tax amount to
                            // valorVendaServicoTributado.
                            if (iv.Servico != null)
                            {
                                if (iv.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo)
                                    valorVendaAcrescimo = Math.Round(valorVendaAcrescimo + iv.ValorDescontoAcrescimo, 2);
                                else if (iv.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto)
                                    valorVendaDesconto = Math.Round(valorVendaDesconto + iv.ValorDescontoAcrescimo, 2);

                                if (iv.Situacao == SituacoesItemVenda.Cancelado)
                                    valorVenda = Math.Round(valorVenda + iv.ValorTotal, 2);

                                if (iv.TipoTributacao == TiposTributacaoItemVenda.TributadoServico)
                                    valorVendaServicoTributado = Math.Round(valorVendaServicoTributado + (iv.ValorTotal * iv.PercentualImposto / 100), 2);
                            }
                            else
                            {
                                if (iv.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo)
                                    valorVendaServicoAcrescimo = Math.Round(valorVendaServicoAcrescimo + iv.ValorDescontoAcrescimo, 2);
                                else if (iv.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto)
                                    valorVendaServicoDesconto = Math.Round(valorVendaServicoDesconto + iv.ValorDescontoAcrescimo, 2);

                                if (iv.Situacao == SituacoesItemVenda.Cancelado)
                                    valorVendaServico = Math.Round(valorVendaServico + iv.ValorTotal, 2);

                                // Non-service items are sorted by tax type into four totals. The
                                // taxed ones add their tax to valorVendaTributado and their full
                                // value to valorTributadoIcmsCupomFiscal.
                                if (iv.TipoTributacao == TiposTributacaoItemVenda.IsencaoServico)
                                    valorVendaServicoIsencao = Math.Round(valorVendaServicoIsencao + iv.ValorTotal, 2);
                                else if (iv.TipoTributacao == TiposTributacaoItemVenda.NaoTributadoServico)
                                    valorVendaServicoNaoTributado = Math.Round(valorVendaServicoNaoTributado + iv.ValorTotal, 2);
                                else if (iv.TipoTributacao == TiposTributacaoItemVenda.ExcentoServico)
                                    valorVendaExcentoServicoServico = Math.Round(valorVendaExcentoServicoServico + iv.ValorTotal, 2);
                                else if (iv.TipoTributacao == TiposTributacaoItemVenda.Tributado)
                                {
                                    valorVendaTributado = Math.Round(valorVendaTributado + (iv.ValorTotal * iv.PercentualImposto / 100), 2);

                                    valorTributadoIcmsCupomFiscal = Math.Round(valorTributadoIcmsCupomFiscal + iv.ValorTotal, 2);
                                }
                            }
                        }

                        valorVendaTotalDesconto = Math.Round(valorVendaDesconto + valorVendaServicoDesconto, 2);
                        valorVendaTotalAcrescimo = Math.Round(valorVendaAcrescimo + valorVendaServicoAcrescimo, 2);
                        valorVendaBruta = Math.Round(valorVenda + valorVendaServico, 2);

                        // The counter is found the same way as in A350: the stored ReducaoZ first,
                        // the ECF query otherwise.
                        reducaoZ = ReducaoZ.RecuperarReducaoZ(venda.ECF, venda.DataMovimentoECF);
                        if (reducaoZ != null)
                            valorContadorReducaoReducaoZ = reducaoZ.ContadorReducaoZ;
                        else
                            ComunicacaoECF.ObterContadorReducaoZ(ref valorContadorReducaoReducaoZ, true);

                        LinhaArquivoFiscal linhaArquivoFiscal = new LinhaArquivoFiscal();
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "C600"));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 11, venda.CPF_CNPJ_Consumidor != null && Util.CPFValido(venda.CPF_CNPJ_Consumidor) ? Util.ObterApenasNumeros(venda.CPF_CNPJ_Consumidor).PadLeft(11, '0') : ""));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 14, venda.CPF_CNPJ_Consumidor != null && Util.CNPJValido(venda.CPF_CNPJ_Consumidor) ? Util.ObterApenasNumeros(venda.CPF_CNPJ_Consumidor).PadLeft(14, '0') : ""));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "2D"));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, venda.Situacao == SituacoesVenda.Concluida ? "00" : "02"));     //"Situacao" da venda ou da Nota
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, venda.ECF.NumeroECF.ToString().Length, venda.ECF.NumeroECF));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 20, venda.ECF.NumeroSerie));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, venda.NumeroCRO.ToString().Length, venda.NumeroCRO));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorContadorReducaoReducaoZ.ToString().Length, valorContadorReducaoReducaoZ));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, venda.NumeroCCF.ToString().Length, venda.NumeroCCF));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, venda.DataHoraInicioOperacaoECF.ToString("ddMMyyyy")));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, venda.ValorTotalLiquido.ToString("0.00").Length, venda.ValorTotalLiquido.ToString("0.00")));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorVenda.ToString("0.00").Length, valorVenda.ToString("0.00")));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorVendaServico.ToString("0.00").Length, valorVendaServico.ToString("0.00")));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorVendaBruta.ToString("0.00").Length, valorVendaBruta.ToString("0.00")));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorVendaAcrescimo.ToString("0.00").Length, valorVendaAcrescimo.ToString("0.00")));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorVendaServicoAcrescimo.ToString("0.00").Length, valorVendaServicoAcrescimo.ToString("0.00")));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorVendaTotalAcrescimo.ToString("0.00").Length, valorVendaTotalAcrescimo.ToString("0.00")));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorVendaDesconto.ToString("0.00").Length, valorVendaDesconto.ToString("0.00")));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorVendaServicoDesconto.ToString("0.00").Length, valorVendaServicoDesconto.ToString("0.00")));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorVendaTotalDesconto.ToString("0.00").Length, valorVendaTotalDesconto.ToString("0.00")));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorVendaServicoTributado.ToString("0.00").Length, valorVendaServicoTributado.ToString("0.00")));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorTributadoIcmsCupomFiscal.ToString("0.00").Length, valorTributadoIcmsCupomFiscal.ToString("0.00")));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorVendaTributado.ToString("0.00").Length, valorVendaTributado.ToString("0.00")));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorVendaServicoIsencao.ToString("0.00").Length, valorVendaServicoIsencao.ToString("0.00")));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorVendaServicoNaoTributado.ToString("0.00").Length, valorVendaServicoNaoTributado.ToString("0.00")));
                        linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorVendaExcentoServicoServico.ToString("0.00").Length, valorVendaExcentoServicoServico.ToString("0.00")));

                        LinhasArquivo.Add(linhaArquivoFiscal);
                        quantidadeLinhas++;
                    }
                }

                // The code is registered only when rows were written, once per call.
                if (quantidadeLinhas > 0)
                    totalizadorRegistros.Add(new TotalizadorRegistro() { DescricaoTotalizador = "C600", QuantidadeLinhas = quantidadeLinhas });
            }
        }

        /// <summary>
        /// Uses the same selection, participant lookup and nature lookup as C020. It also groups
        /// each invoice's items into buckets keyed by CFOP and rate, which GerarRegistroE025 writes
        /// right after the parent row. Isencao and NaoTributado items also add to an exempt total.
        /// </summary>
        internal void GerarRegistroE020()
        {
            int quantidadeLinhas = 0;
            string codigoSituacao;
            double valorTotalServico, valorTotalMercadoria, valorTotalIsencao, valorTotalTributado;
            string numeroCPFCNPJ, codigoNaturezaOperacao;
            ValoresICMS valoresICMS;

            foreach (Data.Venda venda in vendasPorPeriodo)
            {
                if (venda.NotaFiscal != null && !Util.IsNullOrEmpty(venda.CPF_CNPJ_Consumidor))
                {
                    if (venda.NotaFiscal.Situacao == SituacoesNotaFiscal.Inutilizada)
                        continue;

                    codigoSituacao = venda.NotaFiscal.Situacao == SituacoesNotaFiscal.Cancelada ? "02" : "00";

                    if (codigoSituacao == "02")
                        numeroCPFCNPJ = "";
                    else if (venda.NotaFiscal.Cliente != null)
                        numeroCPFCNPJ = Util.ObterApenasNumeros(venda.NotaFiscal.Cliente.NumeroCPFCNPJ);
                    else
                        numeroCPFCNPJ = Util.ObterApenasNumeros(venda.ClienteAvulso.NumeroCPFCNPJ);

                    codigoNaturezaOperacao = tabelaCFOPNaturezaOperacao.ContainsKey(venda.NotaFiscal.CFOP) ?
                        tabelaNaturezasOperacao[tabelaCFOPNaturezaOperacao[venda.NotaFiscal.CFOP]].ToString() : string.Empty;

                    valorTotalServico = 0;
                    valorTotalMercadoria = 0;
                    valorTotalIsencao = 0;
                    valorTotalTributado = 0;
                    // The bucket map is new for each invoice. KeyValuePair compares by value, so
                    // two items with the same CFOP and PercentualImposto share one bucket. The
                    // CFOP is the invoice's, so within one invoice the buckets differ only by
                    // rate.
                    IDictionary<KeyValuePair<int, double>, ValoresICMS> valoresParciaisLancamentoPorCFOPeAliquota = new Dictionary<KeyValuePair<int, double>, ValoresICMS>(); //CFOP, Aliquota e valores
                    foreach (ItemVenda iv in venda.Itens)
                    {
                        if (iv.TipoTributacao == TiposTributacaoItemVenda.Tributado)
                        {
                            valorTotalMercadoria = Math.Round(valorTotalMercadoria + iv.ValorTotal, 2);
                            valorTotalTributado = Math.Round(valorTotalTributado + (iv.ValorTotal * iv.PercentualImposto / 100), 2);
                        }
                        else if (iv.TipoTributacao == TiposTributacaoItemVenda.ExcentoServico)
                            valorTotalServico = Math.Round(valorTotalServico + iv.ValorTotal, 2);
                        else if (iv.TipoTributacao == TiposTributacaoItemVenda.Isencao || iv.TipoTributacao == TiposTributacaoItemVenda.NaoTributado)
                            valorTotalIsencao = Math.Round(valorTotalIsencao + iv.ValorTotal, 2);

                        // The key uses every item's rate whatever its tax type, so each distinct
                        // rate on the invoice gets a bucket.
                        KeyValuePair<int, double> keyValuePairValoresLancamento = new KeyValuePair<int, double>(venda.NotaFiscal.CFOP, iv.PercentualImposto);
                        if (valoresParciaisLancamentoPorCFOPeAliquota.ContainsKey(keyValuePairValoresLancamento))
                            valoresICMS = valoresParciaisLancamentoPorCFOPeAliquota[keyValuePairValoresLancamento];
                        else
                            valoresICMS = new ValoresICMS();

                        // ValorContabil adds only this item's ValorTotal. The base and exempt
                        // amounts add this item's ValorTotal when its tax type belongs to them.
                        // ValorICMS is then recomputed from the bucket's whole base at this item's
                        // rate, and ValorICMSST is always 0. Example: a single Tributado item of
                        // 100.00 at 18% gives accounting value 100.00, base 100.00 and ICMS 18.00.
                        valoresICMS.ValorContabil += iv.ValorTotal;
                        valoresICMS.ValorBaseCalculoICMS += iv.TipoTributacao == TiposTributacaoItemVenda.Tributado ? iv.ValorTotal : 0;
                        valoresICMS.ValorIsentoNaoTributadoICMS += (iv.TipoTributacao == TiposTributacaoItemVenda.Isencao || iv.TipoTributacao == TiposTributacaoItemVenda.NaoTributado) ? iv.ValorTotal : 0;
                        valoresICMS.ValorICMS = valoresICMS.ValorBaseCalculoICMS * iv.PercentualImposto / 100;
                        valoresICMS.ValorICMSST = 0;

                        // The bucket is written back under its key, whether it is new or was
                        // already there.
                        if (valoresParciaisLancamentoPorCFOPeAliquota.ContainsKey(keyValuePairValoresLancamento))
                            valoresParciaisLancamentoPorCFOPeAliquota[keyValuePairValoresLancamento] = valoresICMS;
                        else
                            valoresParciaisLancamentoPorCFOPeAliquota.Add(keyValuePairValoresLancamento, valoresICMS);
                    }

                    LinhaArquivoFiscal linhaArquivoFiscal = new LinhaArquivoFiscal();
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "E020"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, "1"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, "0"));
                    // The participant code is looked up the same way as in C020.
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, codigoSituacao == "02" ? 0 : tabelaParticipantes[numeroCPFCNPJ].ToString().Length, codigoSituacao == "02" ? "" : tabelaParticipantes[numeroCPFCNPJ].ToString()));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 2, "55"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, codigoSituacao));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, venda.NotaFiscal.NumeroSerie.Length, venda.NotaFiscal.NumeroSerie));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, venda.NotaFiscal.NumeroNf.Length, venda.NotaFiscal.NumeroNf));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, venda.NotaFiscal.DataEmissao.ToString("ddMMyyyy")));
                    // A fixed "0" sits between the two emission-date fields.
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, "0"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, venda.NotaFiscal.DataEmissao.ToString("ddMMyyyy")));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, venda.NotaFiscal.Valor.ToString("0.00").Length, venda.NotaFiscal.Valor.ToString("0.00")));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorTotalMercadoria.ToString("0.00").Length, valorTotalMercadoria.ToString("0.00")));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorTotalTributado.ToString("0.00").Length, valorTotalTributado.ToString("0.00")));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 2, "00"));
                    // The Isencao and NaoTributado total goes here, while the following value
                    // fields are fixed "0,00".
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorTotalIsencao.ToString("0.00").Length, valorTotalIsencao.ToString("0.00")));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
                    linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 0, ""));

                    LinhasArquivo.Add(linhaArquivoFiscal);
                    quantidadeLinhas++;

                    // E025
                    totalizadorRegistros.Add(new TotalizadorRegistro() { DescricaoTotalizador = "E020", QuantidadeLinhas = 1 });
                    // Called after the E020 entry is registered, so the E025 rows follow their
                    // parent. It also feeds valoresICMSPorCFOP, which E310 needs.
                    GerarRegistroE025(valoresParciaisLancamentoPorCFOPeAliquota);
                }
            }
        }

        /// <summary>
        /// Writes one row per CFOP-and-rate bucket of one invoice, then adds each bucket's figures
        /// into valoresICMSPorCFOP so E310 can print period totals per CFOP. Example: buckets with
        /// accounting values 100.00 and 50.00 for CFOP 5102 on two invoices give an E310 value of
        /// 150.00.
        /// </summary>
        internal void GerarRegistroE025(IDictionary<KeyValuePair<int, double>, ValoresICMS> valoresParciaisLancamentoPorCFOPeAliquota)
        {
            LinhaArquivoFiscal linhaArquivoFiscal;
            int quantidadeLinhas = 0;
            int codigoCFOP;
            double valorAliquotaICMS;
            ValoresICMS valorICMS, valorICMSTotal;
            foreach (var item in valoresParciaisLancamentoPorCFOPeAliquota)
            {
                codigoCFOP = item.Key.Key;
                valorAliquotaICMS = item.Key.Value;
                valorICMS = item.Value;

                linhaArquivoFiscal = new LinhaArquivoFiscal();
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "E025"));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, codigoCFOP.ToString()));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorICMS.ValorContabil.ToString("0.00").Length, valorICMS.ValorContabil.ToString("0.00")));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorICMS.ValorBaseCalculoICMS.ToString("0.00").Length, valorICMS.ValorBaseCalculoICMS.ToString("0.00")));
                // The rate comes from the bucket key and is printed with two decimals. Example: 18
                // becomes a five-character value.
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorAliquotaICMS.ToString("0.00").Length, valorAliquotaICMS.ToString("0.00")));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorICMS.ValorICMS.ToString("0.00").Length, valorICMS.ValorICMS.ToString("0.00")));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorICMS.ValorICMSST.ToString("0.00").Length, valorICMS.ValorICMSST.ToString("0.00")));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorICMS.ValorIsentoNaoTributadoICMS.ToString("0.00").Length, valorICMS.ValorIsentoNaoTributadoICMS.ToString("0.00")));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));

                LinhasArquivo.Add(linhaArquivoFiscal);
                quantidadeLinhas++;

                // These sums add the bucket values without any Math.Round, unlike the item totals
                // in E020.
                if (valoresICMSPorCFOP.ContainsKey(codigoCFOP))
                    valorICMSTotal = valoresICMSPorCFOP[codigoCFOP];
                else
                    valorICMSTotal = new ValoresICMS();

                valorICMSTotal.ValorContabil += valorICMS.ValorContabil;
                valorICMSTotal.ValorBaseCalculoICMS += valorICMS.ValorBaseCalculoICMS;
                valorICMSTotal.ValorICMS += valorICMS.ValorICMS;
                valorICMSTotal.ValorICMSST += valorICMS.ValorICMSST;
                valorICMSTotal.ValorIsentoNaoTributadoICMS += valorICMS.ValorIsentoNaoTributadoICMS;

                if (valoresICMSPorCFOP.ContainsKey(codigoCFOP))
                    valoresICMSPorCFOP[codigoCFOP] = valorICMSTotal;
                else
                    valoresICMSPorCFOP.Add(codigoCFOP, valorICMSTotal);
            }

            // Registered once per invoice that has at least one bucket, so an invoice without
            // items registers nothing.
            if (quantidadeLinhas > 0)
                totalizadorRegistros.Add(new TotalizadorRegistro() { DescricaoTotalizador = "E025", QuantidadeLinhas = quantidadeLinhas });
        }

        /// <summary>
        /// Writes one row with the period start and end. It reads no sales.
        /// </summary>
        internal void GerarRegistroE300()
        {
            LinhaArquivoFiscal linhaArquivoFiscal = new LinhaArquivoFiscal();

            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "E300"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, periodoDatas.DataInicial.ToString("ddMMyyyy")));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, periodoDatas.DataFinal.ToString("ddMMyyyy")));

            LinhasArquivo.Add(linhaArquivoFiscal);
            totalizadorRegistros.Add(new TotalizadorRegistro() { DescricaoTotalizador = "E300", QuantidadeLinhas = 1 });
        }

        /// <summary>
        /// Writes one row per CFOP accumulated by E025. It must run after every E020 call, because
        /// E025 is the only method that fills the map. If the map is empty, no row and no
        /// registration are made.
        /// </summary>
        internal void GerarRegistroE310()
        {
            LinhaArquivoFiscal linhaArquivoFiscal;
            int quantidadeLinhas = 0;
            int codigoCFOP;
            ValoresICMS valorICMS;
            foreach (var item in valoresICMSPorCFOP)
            {
                codigoCFOP = item.Key;
                valorICMS = item.Value;

                linhaArquivoFiscal = new LinhaArquivoFiscal();
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "E310"));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, codigoCFOP.ToString()));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorICMS.ValorContabil.ToString("0.00").Length, valorICMS.ValorContabil.ToString("0.00")));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorICMS.ValorBaseCalculoICMS.ToString("0.00").Length, valorICMS.ValorBaseCalculoICMS.ToString("0.00")));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorICMS.ValorICMS.ToString("0.00").Length, valorICMS.ValorICMS.ToString("0.00")));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorICMS.ValorICMSST.ToString("0.00").Length, valorICMS.ValorICMSST.ToString("0.00")));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, valorICMS.ValorIsentoNaoTributadoICMS.ToString("0.00").Length, valorICMS.ValorIsentoNaoTributadoICMS.ToString("0.00")));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));

                LinhasArquivo.Add(linhaArquivoFiscal);
                quantidadeLinhas++;
            }

            if (quantidadeLinhas > 0)
                totalizadorRegistros.Add(new TotalizadorRegistro() { DescricaoTotalizador = "E310", QuantidadeLinhas = quantidadeLinhas });
        }

        /// <summary>
        /// Writes one row whose 21 value fields are all the fixed "0,00". It reads no sales.
        /// </summary>
        internal void GerarRegistroE360()
        {
            LinhaArquivoFiscal linhaArquivoFiscal = new LinhaArquivoFiscal();

            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "E360"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));

            LinhasArquivo.Add(linhaArquivoFiscal);
            totalizadorRegistros.Add(new TotalizadorRegistro() { DescricaoTotalizador = "E360", QuantidadeLinhas = 1 });
        }

        /// <summary>
        /// Writes one row with the period end date and a fixed "0,00". It reads no sales.
        /// </summary>
        internal void GerarRegistroH020()
        {
            LinhaArquivoFiscal linhaArquivoFiscal = new LinhaArquivoFiscal();
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "H020"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 8, periodoDatas.DataFinal.ToString("ddMMyyyy")));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 4, "0,00"));

            LinhasArquivo.Add(linhaArquivoFiscal);
            totalizadorRegistros.Add(new TotalizadorRegistro() { DescricaoTotalizador = "H020", QuantidadeLinhas = 1 });
        }

        /// <summary>
        /// Writes one 9900 row per distinct code in totalizadorRegistros with its summed row count,
        /// in order of first registration, because LINQ GroupBy keeps first-occurrence order. It
        /// then adds 9900 rows for 9900 itself, 9990 and 9999. Anything registered after this call
        /// gets no 9900 row. Example: three C020 entries of 1 each give one row, "C020" with 3.
        /// </summary>
        internal void GerarRegistro9900()
        {
            int quantidadeLinhas = 0;

            LinhaArquivoFiscal linhaArquivoFiscal;
            var totalizadorRegistrosPorDescricao = totalizadorRegistros.GroupBy(t => t.DescricaoTotalizador);
            foreach (var tr in totalizadorRegistrosPorDescricao)
            {
                // Summing inside the group folds together the many entries that C020, C300, E020
                // and E025 register, one per invoice.
                var quantidadeRegistros = tr.Sum(tg => tg.QuantidadeLinhas);
                linhaArquivoFiscal = new LinhaArquivoFiscal();
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "9900"));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, tr.Key));
                linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, quantidadeRegistros.ToString().Length, quantidadeRegistros.ToString()));

                LinhasArquivo.Add(linhaArquivoFiscal);
                quantidadeLinhas++;
            }

            // Example: 25 distinct codes give 25 rows, plus 3, so 28 is printed in the 9900 row
            // for 9900.
            quantidadeLinhas += 3;  // 9900 de 9900, 9990 e 9999

            linhaArquivoFiscal = new LinhaArquivoFiscal();
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "9900"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "9900"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, quantidadeLinhas.ToString().Length, quantidadeLinhas));
            LinhasArquivo.Add(linhaArquivoFiscal);

            linhaArquivoFiscal = new LinhaArquivoFiscal();
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "9900"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "9990"));
            // 9990 and 9999 each appear exactly once, so their counts are the fixed 1.
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, "1"));
            LinhasArquivo.Add(linhaArquivoFiscal);

            linhaArquivoFiscal = new LinhaArquivoFiscal();
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "9900"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "9999"));
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, 1, "1"));
            LinhasArquivo.Add(linhaArquivoFiscal);

            // Registering the total lets the block 9 closing include every 9900 row through the
            // "9" prefix.
            totalizadorRegistros.Add(new TotalizadorRegistro() { DescricaoTotalizador = "9900", QuantidadeLinhas = quantidadeLinhas });
        }

        /// <summary>
        /// Counts LinhasArquivo directly rather than the totalizer, so it includes rows that were
        /// never registered. Any row appended after this call is left out, so this must be the last
        /// call.
        /// </summary>
        internal void GerarRegistro9999()
        {
            LinhaArquivoFiscal linhaArquivoFiscal = new LinhaArquivoFiscal();
            int quantidadeLinhasArquivo = this.LinhasArquivo.Count + 1; // +1 é a linha que está sendo adicionada

            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Alfanumerico, 4, "9999"));
            // Example: 340 rows already in the file print 341, and the width is the digit count,
            // 3.
            linhaArquivoFiscal.Add(new CampoArquivoFiscal(TiposCampoArquivoFiscal.Numerico, quantidadeLinhasArquivo.ToString().Length, quantidadeLinhasArquivo));
            LinhasArquivo.Add(linhaArquivoFiscal);
        }



        #region Métodos Auxiliares

        /// <summary>
        /// Joins the state code from Estado.GetEstadoPorSigla for the city's UF with the city's
        /// Codigo left-padded to five digits. Example: state code 41 and city code 7 give "41" +
        /// "00007" = "4100007". A null city returns String.Empty, which callers print as an empty
        /// field.
        /// </summary>
        private string obterCodigoMunicipioIBGE(Cidade cidade)
        {
            string codigoMunicipioIBGE = "";
            if (cidade == null)
                return String.Empty;
            
            codigoMunicipioIBGE = Estado.GetEstadoPorSigla(cidade.UF).Codigo.ToString();
            // Codes of five or more digits are appended as they are, so 12345 stays 12345.
            if (cidade.Codigo.ToString().Length < 5)
                codigoMunicipioIBGE += cidade.Codigo.ToString().PadLeft(5,'0');
            else
                codigoMunicipioIBGE += cidade.Codigo.ToString();

            return codigoMunicipioIBGE;
        }
        #endregion
    }
}
