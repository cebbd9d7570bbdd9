using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System.IO;

namespace Melnorel.RenlaZa.Business
{
    public static partial class DocumentoFiscal
    {
        /// <summary>
        /// Define qual tipo de documento fiscal está em uso.
        /// Inicialmente, considera qual tipo de documento fiscal configurado.
        /// </summary>
        public static TiposDocumentoFiscal TipoDocumentoFiscalAtual
        {
            get;
            set;
        }

        private static IList<string> diretoriosBackup = new List<string>();

        /// <summary>
        /// Obtém a lista de diretórios a serem usados pelo Backup XML.
        /// </summary>
        /// <param name="tipoDocumentoFiscal"></param>
        /// <returns></returns>
        public static IList<string> ObterDiretoriosParaBackup(TiposDocumentoFiscal tipoDocumentoFiscal)
        {
            // The cache is never filled here: listaDiretorios is returned but never stored in
            // diretoriosBackup, so with the shown code this branch is not taken and every call
            // rebuilds the list and retries folder creation. When it is non-empty, the cached list
            // is returned whatever tipoDocumentoFiscal is passed.
            if (diretoriosBackup.Count > 0)
            {
                return diretoriosBackup;
            }

            IList<string> listaDiretorios = new List<string>();

            string pastaEspecieDocumentoFiscalDentroDaPastaBackup = string.Empty;

            #region Ajustar a pasta para armazenar o XML dependendo do tipo do documento fiscal

            if (tipoDocumentoFiscal == TiposDocumentoFiscal.NFC)
            {
                pastaEspecieDocumentoFiscalDentroDaPastaBackup = "NFC-e";
            }

            else if (tipoDocumentoFiscal == TiposDocumentoFiscal.SAT)
            {
                pastaEspecieDocumentoFiscalDentroDaPastaBackup = "CF-e-SAT";
            }

            else if (tipoDocumentoFiscal == TiposDocumentoFiscal.NFS)
            {
                pastaEspecieDocumentoFiscalDentroDaPastaBackup = "NFS-e";
            }

            // Any type without a mapped folder (NFE, ECF, etc.) gets an empty list, so no backup
            // folders are created for it.
            if (pastaEspecieDocumentoFiscalDentroDaPastaBackup.IsNullOrTrimEmpty())
            {
                return new List<string>();
            }

            // Relative part shared by every backup root, e.g. "Arquivos Fiscais
            // Melnorel\Documentos Eletrônicos\NFC-e".
            string subDiretorios = Path.Combine("Arquivos Fiscais Melnorel", "Documentos Eletrônicos", pastaEspecieDocumentoFiscalDentroDaPastaBackup);

            #endregion

            #region Primeiro buscar o diretório pai do diretório atual. Ou seja, começar por uma pasta acima da pasta CF que contém o .exe

            //Obter o diretório pai
            string pastaPai = new DirectoryInfo(Util.PastaExecutavel).Parent.FullName;

            //Montar a pasta para backup do XML
            string diretorioBackup = Path.Combine(pastaPai, subDiretorios);
            // Folder creation failures are logged and shown but not rethrown, so the path is still
            // added to the list even if it could not be created.
            verificarExistenciaPastaBackup(diretorioBackup);
            listaDiretorios.Add(diretorioBackup);

            #endregion

            #region Montar caminho para backup dentro do diretório raíz da pasta corrente.
            //Se a pasta corrente estiver em "C:\Sistema\CF\", entao o caminho montado aqui é o diretório raíz: "C:\"

            DriveInfo drive = new DriveInfo(Util.PastaExecutavel);

            //Montar uma pasta dentro do diretório raíz da unidade corrente
            diretorioBackup = Path.Combine(drive.Name, subDiretorios);
            // drive.Name is the root of the executable's drive, e.g. "C:\" for "C:\Sistema\CF\",
            // giving "C:\Arquivos Fiscais Melnorel\...".
            verificarExistenciaPastaBackup(diretorioBackup);
            listaDiretorios.Add(diretorioBackup);

            #endregion

            #region Acrescentar o diretório de rede, caso esteja configurado

            // Optional network folder; added only when the profile value is not blank, so the list
            // holds two to four entries.
            string diretorioXMLNFeComplemento = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.DiretorioXMLNFeComplemento);

            if (!diretorioXMLNFeComplemento.IsNullOrTrimEmpty())
            {
                diretorioXMLNFeComplemento = Path.Combine(diretorioXMLNFeComplemento, subDiretorios);
                verificarExistenciaPastaBackup(diretorioXMLNFeComplemento);
                listaDiretorios.Add(diretorioXMLNFeComplemento);
            }

            #endregion

            #region Acrescentar o diretório de rede de contribuição, caso esteja configurado

            string diretorioXMLNFeContribuicao = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.DiretorioXMLNFeContribuicao);

            if (!diretorioXMLNFeContribuicao.IsNullOrTrimEmpty())
            {
                diretorioXMLNFeContribuicao = Path.Combine(diretorioXMLNFeContribuicao, subDiretorios);
                verificarExistenciaPastaBackup(diretorioXMLNFeContribuicao);
                listaDiretorios.Add(diretorioXMLNFeContribuicao);
            }

            #endregion

            return listaDiretorios;
        }

        /// <summary>
        /// Verifica se cada diretório informado como de backup XML existe e se não existe, tenta criar.
        /// </summary>
        /// <param name="pastaBackup"></param>
        private static void verificarExistenciaPastaBackup(String pastaBackup)
        {
            // Any exception is caught and reported so one unreachable folder does not stop the
            // remaining folders from being prepared.
            try
            {
                if (!Directory.Exists(pastaBackup))
                    Directory.CreateDirectory(pastaBackup);
            }
            catch (Exception ex)
            {
                //Registrar no arquivo de LOG o erro ocorrido na tentativa de CRIAR o diretório
                Util.GerarLog(TiposLog.Erro, string.Format("ERRO ao tentar criar a pasta para backup dos documentos eletrônicos em {0} - {1}", pastaBackup, Util.GetExceptionDetails(ex)));

                //Apresentar uma mensagem sobre o diretório não encontrado
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não foi possível criar a pasta abaixo para backup dos documentos eletrônicos!\r\n\r\n" + pastaBackup, TiposMensagem.Erro);
            }
        }

        /// <summary>
        /// Verifica se os diretórios de backup XML estão configurados
        /// </summary>
        /// <returns></returns>
        public static bool VerificarConfiguracaoDiretoriosBackupXML()
        {
            //Caso Backup fiscal esteja ativado, é obrigatório que tenha um diretorioXMLNFe valido
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.DiretorioXMLNFeComplemento).IsNullOrTrimEmpty())
            {
                // Both the complement and contribution folders must be set; either one blank makes
                // the configuration invalid.
                return false;
            }

            else if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.DiretorioXMLNFeContribuicao).IsNullOrTrimEmpty())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true only when NFC-e is active, covering NFC-e is not allowed and NF-e
        /// generation is permitted; in that case the caller may switch the document by customer.
        /// Otherwise, with NFC-e active, it sets the current type here: NFC-e if the current sale
        /// passes validation, else NF-e.
        /// </summary>
        public static bool VerificarPermissaoAlternarDocumentoFiscal()
        {
            bool permitirTratarAutomatico =
                Sistema.NFCeAtiva
                && !NFCe.PermiteAcobertarNFCe
                && NotaFiscalEletronica.VerificarPermissaoGeracaoNFe();

            // This branch changes TipoDocumentoFiscalAtual as a side effect even though the method
            // reads like a check.
            if (Sistema.NFCeAtiva && !permitirTratarAutomatico)
            {
                // Validar se é permitido emitir NFC-e.
                if (ValidarPossibilidadeEmissaoDocumentoFiscal(TiposDocumentoFiscal.NFC).Sucesso)
                {
                    TipoDocumentoFiscalAtual = TiposDocumentoFiscal.NFC;
                }
                else
                {
                    TipoDocumentoFiscalAtual = TiposDocumentoFiscal.NFe;
                }
            }

            return permitirTratarAutomatico;
        }

        /// <summary>
        /// Define o tipo de documento fiscal perguntando pelo Cliente.
        /// </summary>
        public static void DefinirTipoDocumentoFiscal(object cliente)
        {
            bool interestadual;

            DefinirTipoDocumentoFiscal(cliente, out interestadual);
        }

        /// <summary>
        /// Define o tipo de documento fiscal perguntando pelo Cliente.
        /// </summary>
        public static void DefinirTipoDocumentoFiscal(object cliente, out bool interestadual)
        {
            // Set before the null check so callers always get false when no customer is given.
            interestadual = false;

            if (cliente == null)
            {
                return;
            }

            // The short-circuit matters: when the restaurant feature is active,
            // VerificarPermissaoAlternarDocumentoFiscal is not called and its side effect on
            // TipoDocumentoFiscalAtual does not happen.
            if (Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.NFCeParaRestaurante) ||
                VerificarPermissaoAlternarDocumentoFiscal())
            {
                string numeroCPFCNPJ = string.Empty;
                bool isProdutorRural = false;
                string dadosClienteUF = string.Empty;

                // Only Cliente and ClienteAvulso are read; any other object leaves the document,
                // UF and rural-producer flag empty, so only the defaults below apply.
                if (cliente is Data.Cliente)
                {
                    Data.Cliente clienteRec = (Data.Cliente)cliente;
                    numeroCPFCNPJ = clienteRec.NumeroCPFCNPJ;
                    isProdutorRural = clienteRec.IsProdutorRural;
                    if (clienteRec.EnderecoPrincipal != null && clienteRec.EnderecoPrincipal.Cidade != null)
                    {
                        dadosClienteUF = clienteRec.EnderecoPrincipal.Cidade.UF;
                    }
                }
                else if (cliente is Data.ClienteAvulso)
                {
                    Data.ClienteAvulso clienteAvulso = (Data.ClienteAvulso)cliente;
                    numeroCPFCNPJ = clienteAvulso.NumeroCPFCNPJ;
                    isProdutorRural = clienteAvulso.IsProdutorRural;
                    if (clienteAvulso.Cidade != null)
                    {
                        dadosClienteUF = clienteAvulso.Cidade.UF;
                    }
                }

                // A blank customer UF is treated as in-state, never interstate.
                interestadual = !dadosClienteUF.IsNullOrTrimEmpty() && dadosClienteUF != Sistema.Registro.UF;

                // NF-e is forced for a valid CNPJ, for a valid CPF of a rural producer, or for an
                // out-of-state customer. When none applies, TipoDocumentoFiscalAtual is left as it
                // was, not reset to a consumer document.
                if ((numeroCPFCNPJ.CNPJValido() || (numeroCPFCNPJ.CPFValido() && isProdutorRural)) || interestadual)
                {
                    TipoDocumentoFiscalAtual = TiposDocumentoFiscal.NFe;
                }
            }
        }

        /// <summary>
        /// Valida se a Venda atual está com dados para emitir o Tipo de Documento Fiscal informado.
        /// </summary>
        /// <param name="tipoDocumentoFiscal">Tipo do Documento Fiscal desejado.</param>
        /// <returns>Resultado contendo se foi possível e a mensagem.</returns>
        public static ResultadoMetodo ValidarPossibilidadeEmissaoDocumentoFiscal(TiposDocumentoFiscal tipoDocumentoFiscal)
        {
            ResultadoMetodo resultado = new ResultadoMetodo(true);

            object cliente = null;
            string dadosClienteUF = null;

            // A registered customer takes precedence over a walk-in customer when both are set.
            if (PDV.VendaAtual.Cliente != null)
            {
                cliente = PDV.VendaAtual.Cliente;
                if (PDV.VendaAtual.Cliente.EnderecoPrincipal != null &&
                    PDV.VendaAtual.Cliente.EnderecoPrincipal.Cidade != null)
                {
                    dadosClienteUF = PDV.VendaAtual.Cliente.EnderecoPrincipal.Cidade.UF;
                }
            }
            else if (PDV.VendaAtual.ClienteAvulso != null)
            {
                cliente = PDV.VendaAtual.ClienteAvulso;
                if (PDV.VendaAtual.ClienteAvulso.Cidade != null)
                {
                    dadosClienteUF = PDV.VendaAtual.ClienteAvulso.Cidade.UF;
                }
            }

            // Se o cliente está configurado para NF-e com CFOP 5922 e o documento desejado não é NF-e.
            if (tipoDocumentoFiscal != TiposDocumentoFiscal.NFe && VerificarNFeCFOP5922(PDV.VendaAtual))
            {
                resultado = new ResultadoMetodo(false, "Cliente configurado para emitir " + TiposDocumentoFiscal.NFe.GetDescription() + " com CFOP 5922.");
                return resultado;
            }

            // Se a emissão de nota de serviço está ativa, o documento desejado não é NFS-e e houver item de serviço na venda.
            if (Sistema.NFSeAtiva && tipoDocumentoFiscal != TiposDocumentoFiscal.NFS
                && PDV.VendaAtual != null && Venda.VerificarSeVendaContemItensServico(PDV.VendaAtual))
            {
                resultado = new ResultadoMetodo(false, "A venda atual contém itens de serviço, portanto só é possível emitir " + TiposDocumentoFiscal.NFS.GetDescription() + ".");
                return resultado;
            }

            if (tipoDocumentoFiscal == TiposDocumentoFiscal.NFe)
            {
                // Não está configurado para emitir NFe.
                if (!NotaFiscalEletronica.VerificarPermissaoGeracaoNFe())
                {
                    resultado = new ResultadoMetodo(false, "Sistema não está configurado para emissão de " + tipoDocumentoFiscal.GetDescription() + ".");
                    return resultado;
                }

                // Não identificou o cliente.
                if (cliente == null || (cliente is Data.Cliente && ((Data.Cliente)cliente).ValidarClientePreferencialConsumidor()))
                {
                    // Unlike the earlier failures, these set the result and fall through to the
                    // final return; there is nothing after them, so the outcome is the same.
                    resultado = new ResultadoMetodo(false, "Nenhum cliente identificado.");
                }
                else if (!NotaFiscalEletronica.ValidarDadosClienteEmissaoNFe(cliente))
                {
                    resultado = new ResultadoMetodo(false, "Dados do cliente estão incompletos.");
                }
                else
                {
                    string msgErro;
                    if (!Fiscal.ValidarRegraCFOPsConflitantesNFe(PDV.VendaAtual, out msgErro))
                    {
                        resultado = new ResultadoMetodo(false, msgErro);
                    }
                }
            }
            else if (tipoDocumentoFiscal == TiposDocumentoFiscal.NFC)
            {
                // Se o sistema estiver configurado para não permitir NFC para outros estados e houver um que cliente que seja de outro estado.
                if (Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.NFCeParaRestaurante) &&
                    !dadosClienteUF.IsNullOrTrimEmpty() && Sistema.Registro.UF != dadosClienteUF)
                {
                    resultado = new ResultadoMetodo(false, "Não é permitido emitir NFC-e para clientes de outros estados.");
                }
                else
                {
                    // Verifica se os CFOPs dos itens são aceitos pela NFC-e.
                    string msgErro = string.Empty;
                    if (!Fiscal.ValidarCFOPItemVendaPorTipoDocumentoFiscal(tipoDocumentoFiscal, PDV.VendaAtual, null, null, out msgErro))
                    {
                        resultado = new ResultadoMetodo(false, msgErro);
                    }
                }
            }

            // Types other than NFE and NFC (SAT, NFS, ECF) succeed unless one of the two early
            // checks failed.
            return resultado;
        }

        /// <summary>
        /// Verifica se é um cliente NFE e se tem permissão de emitir NFE 5922.
        /// </summary>
        /// <param name="venda">Venda para verificar o cliente.</param>
        /// <returns>Se deve deve usar a CFOP 5922 na NF-e.</returns>
        public static bool VerificarNFeCFOP5922(Data.Venda venda)
        {
            bool temPermissao = false;

            Data.Cliente clienteNfe = venda.Cliente as Data.Cliente;
            // Only a saved registered customer (Id > 0) can be on the list; walk-in customers
            // never qualify.
            if (clienteNfe != null && clienteNfe.Id > 0)
            {
                if (!Util.LerCFG("cfwin.cfg", "Codigos clientes para nf-e com cfop 5922").IsNullOrTrimEmpty())
                {
                    // The setting is a ";" separated list of customer codes, e.g. " 12; 40;;7"
                    // becomes "12","40","7" after removing empties and trimming. Matching is exact
                    // text, so "012" does not match code 12.
                    string[] listaCurstomientesNFE = Util.LerCFG("cfwin.cfg", "Codigos clientes para nf-e com cfop 5922").Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                    for(int i=0; i<listaCurstomientesNFE.Length;i++)
                    {
                        listaCurstomientesNFE[i] = listaCurstomientesNFE[i].Trim();
                    }
                    if (listaCurstomientesNFE.Contains(clienteNfe.Codigo.ToString()))
                    {
                        temPermissao = true;
                    }
                }
            }

            return temPermissao;
        }

        internal static TiposDocumentoFiscal ObterTipoDocumentoFiscalPadrao()
        {
            // Priority order: NFC-e over SAT, with ECF as the fallback when neither is active.
            if (Sistema.NFCeAtiva)
            {
                return TiposDocumentoFiscal.NFC;
            }

            if (Sistema.SATAtivo)
            {
                return TiposDocumentoFiscal.SAT;
            }

            return TiposDocumentoFiscal.ECF;
        }

        /// <summary>
        /// Obtém o XML do documento fiscal eletrônico da venda (gravado no documento fiscal); vazio se a venda não tiver documento fiscal.
        /// </summary>
        public static string ObterArquivoXmlDocumentoFiscal(Data.Venda venda)
        {
            if (venda == null || venda.DocumentoFiscal == null)
                return string.Empty;

            return venda.DocumentoFiscal.XML;
        }
    }
}
