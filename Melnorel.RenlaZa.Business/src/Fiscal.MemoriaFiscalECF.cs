/*
 * Produces the fiscal printer's MF and MFD memory files and their text mirrors, signs them with an
 * RSA key read from XML, and files them in a folder for each manufacturer. The printer
 * communication layer does the actual reading and formatting, while this class picks file names,
 * shows status messages and moves the results. It also checks the connected printer: its serial
 * against the one captured at startup, the authorised list and the registration, its stored CNPJ
 * against the registration, and its clock against the computer's. Card payment data is reduced to
 * the strings an electronic receipt needs, and fuel product descriptions are cached in a shared
 * dictionary after one database lookup each.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Collections;
using System.Security.Cryptography.X509Certificates;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.Gaveta;
using Melnorel.RenlaZa.SAT;

using NHibernate.Linq;

using Melnorel.RenlaZa.ImpressoraCheques;
using Melnorel.RenlaZa.ComunicacaoPFSOA;

namespace Melnorel.RenlaZa.Business
{
    public partial class Fiscal
    {
        #region -= RSA-SHA1 =-

        /// <summary>
        /// Retorna o objeto com a assinatura (chaves inclusas) para digitalizar o arquivo MF/eTD.
        /// </summary>
        /// <returns>O objeto com a chave.</returns>
        private static RSACryptoServiceProvider obterObjetoAssinaturaEAD()
        {
            // The RSA object is built only on the first call and kept in the shared static field
            // rsa, so every later signing call reuses the same imported key instead of parsing the
            // XML again.
            if (rsa == null)
            {
                // Each XML child element fills one field of the parameter struct by its name.
                // Elements with other names are ignored, and a missing element leaves its field
                // null.
                RSAParameters RSAKeyInfo = new RSAParameters();

                // Obtém as informações da chave privada do Beltaro
                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                // LoadXml throws XmlException if the key text is not well-formed, so that failure
                // happens before the root name check below.
                xmlDoc.LoadXml(chavePrivadaPAF_Beltaro_XML);

                // Only a root element named RSAKeyValue is accepted, which is the layout
                // RSA.ToXmlString produces; any other root throws.
                if (xmlDoc.DocumentElement.Name.Equals("RSAKeyValue"))
                {
                    foreach (System.Xml.XmlNode node in xmlDoc.DocumentElement.ChildNodes)
                    {
                        switch (node.Name)
                        {
                            // Each value is Base64 text decoded into the big-endian byte arrays
                            // RSAParameters expects; text that is not valid Base64 throws
                            // FormatException.
                            case "Modulus": RSAKeyInfo.Modulus = Convert.FromBase64String(node.InnerText); break;
                            case "Exponent": RSAKeyInfo.Exponent = Convert.FromBase64String(node.InnerText); break;
                            case "P": RSAKeyInfo.P = Convert.FromBase64String(node.InnerText); break;
                            case "Q": RSAKeyInfo.Q = Convert.FromBase64String(node.InnerText); break;
                            case "DP": RSAKeyInfo.DP = Convert.FromBase64String(node.InnerText); break;
                            case "DQ": RSAKeyInfo.DQ = Convert.FromBase64String(node.InnerText); break;
                            case "InverseQ": RSAKeyInfo.InverseQ = Convert.FromBase64String(node.InnerText); break;
                            case "D": RSAKeyInfo.D = Convert.FromBase64String(node.InnerText); break;
                        }
                    }
                }
                else
                {
                    // Throwing here leaves rsa null, so a failed parse is never cached and the
                    // next call tries again.
                    throw new Exception("Invalid XML RSA key.");
                }

                // Importa a chave privada no objeto RSA
                rsa = new RSACryptoServiceProvider();

                // Importando as informações da chave privida para a o objeto dono da assinatura
                rsa.ImportParameters(RSAKeyInfo);
            }

            // Every caller gets the same shared instance.
            return rsa;
        }

        /// <summary>
        /// Retorna a string hexa de um array de byte.
        /// </summary>
        private static string byteArrayToString(byte[] signedBytes)
        {
            // The capacity is two characters per byte, since each byte always becomes exactly two
            // hex digits.
            StringBuilder hex = new StringBuilder(signedBytes.Length * 2);

            // The x2 format gives lowercase, zero-padded digits: the bytes 10 and 255 become
            // "0aff". A null array throws at the Length call above.
            foreach (byte b in signedBytes)
                hex.AppendFormat("{0:x2}", b);

            return hex.ToString();
        }

        public static void FormatarMFD(string DadoInicial, string DadoFinal, string TipoDownload)
        {
            // The downloaded binary and its text mirror always use these two fixed names in the
            // fiscal folder, so every run targets the same two paths.
            string nomeArquivoMFD = Path.Combine(Util.PastaArquivosFiscais, "Download.MFD");
            string nomeArquivoTXT = Path.Combine(Util.PastaArquivosFiscais, "ESPELHO.TXT");

            // The initial and final values go through as given. The user number comes from
            // ControleECF.DadosECF, the data captured at startup, not from
            // ComunicacaoECF.DadosECFAtual.
            ComunicacaoECF.FormatarDadosMFD(nomeArquivoMFD, nomeArquivoTXT, "0", TipoDownload, DadoInicial, DadoFinal, ControleECF.DadosECF.NumeroUsuario.ToString());
        }

        /// <summary>
        /// With TipoDownload "C" the range values are cast to int and padded to six digits; any
        /// other type casts them to DateTime, and a value of the wrong type throws
        /// InvalidCastException. Example: COO 123 to 456 gives EspelhoMFD_[COO Inicial 000123]_[COO
        /// Final 000456].txt.
        /// </summary>
        public static string GerarEspelhoMFD(object dadoInicial, object dadoFinal, string TipoDownload)
        {
            // Define o nome do arquivo
            string NomeArquivoMFD = Path.Combine(
                                        Util.PastaArquivosFiscais,
                                        string.Format("EspelhoMFD_[{0} Inicial {1}]_[{0} Final {2}].txt",
                                            (TipoDownload == "C" ? "COO" : "Data"),
                                            (TipoDownload == "C" ? ((int)dadoInicial).ToString("000000") : ((DateTime)dadoInicial).ToString("yyyyMMdd")),
                                            (TipoDownload == "C" ? ((int)dadoFinal).ToString("000000") : ((DateTime)dadoFinal).ToString("yyyyMMdd"))));

            // Returns the printer layer's result unchanged. The key pair passed here is the one
            // for the printer's library, not the XML key used by obterObjetoAssinaturaEAD.
            return ComunicacaoECF.GerarEspelhoMFD(NomeArquivoMFD, dadoInicial, dadoFinal, TipoDownload, ComunicacaoECF.DadosECFAtual.NumeroUsuario.ToString(), chavePublicaPAF_DLLBematech, chavePrivadaPAF_DLLBematech);
        }

        /// <summary>
        /// Chama o método GerarArquivoAtoCotepe1704Binario para gerar o espelho MFD no formato Ato Interno Cotepe 1704.
        /// </summary>
        /// <param name="dadoInicial">Dado inicial</param>
        /// <param name="dadoFinal">Dado final</param>
        /// <param name="tipoDownload">Tipo download MFD</param>
        public static void GerarArquivoAtoCotepe1704(object dadoInicial, object dadoFinal, string tipoDownload, TipoArquivoFiscal tipoArquivo)
        {
            // A progress message is shown around the printer call and hidden again afterwards,
            // also when the call throws. The user number is taken from the startup data, and the
            // last argument is always true.
            Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Gerando 'Arquivo AC 17/04'");
            try
            {
                ComunicacaoECF.GerarArquivoAtoCotepe1704(dadoInicial, dadoFinal, tipoDownload, ControleECF.DadosECF.NumeroUsuario.ToString(), tipoArquivo, chavePublicaPAF_DLLBematech, chavePrivadaPAF_DLLBematech, true);
            }
            finally
            {
                Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }
        }

        /// <summary>
        /// Chama o método GerarArquivoMFBinario para gerar o ECF binário MF
        /// </summary>
        public static bool GerarArquivoMF_ECF(bool arquivoReferentePrimeiraRZMes)
        {
            // Busca o ECF
            string arquivoDestino = string.Format("{0}_{1:yyyyMMdd}_{1:HHmmss}.MF", ComunicacaoECF.DadosECFAtual.NumeroSerie, DateTime.Now);
            // The name joins the printer serial with the current date and time, so serial ABC123
            // at 14:05:09 gives ABC123_<yyyyMMdd>_140509.MF. Two runs in the same second get the
            // same name.
            string nomeArquivoMF = Path.Combine(Util.PastaArquivosFiscais, arquivoDestino);

            // Exclui TODOS os arquivos da pasta fiscal
            if (Directory.Exists(Util.PastaArquivosFiscais))
            {
                // A failure to delete is swallowed so that generation still goes on.
                foreach (string arquivoExistente in Directory.GetFiles(Util.PastaArquivosFiscais, Path.GetFileName(nomeArquivoMF.Replace(".MF", ".*"))))
                {
                    try
                    {
                        File.Delete(arquivoExistente);
                    }
                    catch { }
                }
            }

            // When the file belongs to the month's first Z reduction, no status or message is
            // shown. The same flag is checked again at every later UI step, so that run stays
            // silent throughout.
            if (!arquivoReferentePrimeiraRZMes)
                Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Gerando 'Arquivo MF'");

            // Gera o arquivo MF
            if (ComunicacaoECF.GerarArquivoMFBinario(nomeArquivoMF) && File.Exists(nomeArquivoMF))
            {
                // Assina o arquivo MF
                IncluirAssinaturaDigitalEAD(nomeArquivoMF, true);

                // Signing is done in place before the move, so the copy that reaches the
                // destination already carries the signature. The destination is the fiscal folder,
                // then the manufacturer name, then "Arquivos Binários".
                String caminhoPastaArquivosBinariosMFD = Path.Combine(Util.PastaArquivosFiscais, ComunicacaoECF.DadosECFAtual.NomeFabricante, "Arquivos Binários");

                // Se a pasta não existe, cria a mesma
                if (!Directory.Exists(caminhoPastaArquivosBinariosMFD))
                    Directory.CreateDirectory(caminhoPastaArquivosBinariosMFD);

                // The text companion keeps the same base name with a .txt extension, for example
                // ABC123_<yyyyMMdd>_140509.txt.
                string nomeArquivoBinario = arquivoDestino.Replace(".MF", ".txt");

                // Move o arquivo binário para a pasta de Arquivos para gerar o .TXT nacional!
                if (File.Exists(Path.Combine(caminhoPastaArquivosBinariosMFD, arquivoDestino)))
                {
                    // Any old file with the same name is removed first because File.Move throws
                    // IOException when the destination exists. A failed delete is ignored, so the
                    // Move can still throw.
                    try
                    {
                        File.Delete(Path.Combine(caminhoPastaArquivosBinariosMFD, arquivoDestino));
                    }
                    catch { }
                }

                // The move takes the signed binary out of the fiscal folder, so the source path no
                // longer exists afterwards.
                File.Move(nomeArquivoMF, Path.Combine(caminhoPastaArquivosBinariosMFD, arquivoDestino));

                // Move o arquivo ASCII para a pasta de Arquivos para gerar o .TXT nacional!
                if (File.Exists(nomeArquivoMF.Replace(".MF", ".txt")))
                {
                    // The ASCII mirror is filed only if the printer layer wrote it next to the
                    // binary; otherwise only the binary is moved. The same rule of clearing the
                    // destination first applies.
                    if (File.Exists(Path.Combine(caminhoPastaArquivosBinariosMFD, nomeArquivoBinario)))
                    {
                        try
                        {
                            File.Delete(Path.Combine(caminhoPastaArquivosBinariosMFD, nomeArquivoBinario));
                        }
                        catch { }
                    }
                    File.Move(nomeArquivoMF.Replace(".MF", ".txt"), Path.Combine(caminhoPastaArquivosBinariosMFD, nomeArquivoBinario));
                }

                // Exibe a mensagem informativa
                if (!arquivoReferentePrimeiraRZMes)
                {
                    Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    // The message names the folder, not the file, because both the binary and the
                    // text file land there.
                    Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                        "O arquivo foi gerado em:\r\n" + caminhoPastaArquivosBinariosMFD, TiposMensagem.Informacao);
                }

                // true means the binary was generated, signed and moved.
                return true;
            }
            else
            {
                if (!arquivoReferentePrimeiraRZMes)
                    Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                // false means the printer call failed or left no file, so nothing was signed or
                // moved.
                return false;
            }
        }

        /// <summary>
        /// Chama o método GerarArquivoMFDBinario para gerar o ECF binário MFD
        /// </summary>
        public static bool GerarArquivoMFD_ECF(DateTime dataInicial, DateTime dataFinal, bool arquivoReferentePrimeiraRZMes)
        {
            // Busca o ECF
            string arquivoDestino = string.Format("{0}_{1:yyyyMMdd}_{1:HHmmss}.MFD", ComunicacaoECF.DadosECFAtual.NumeroSerie, DateTime.Now);
            // The same steps as the MF method, with the .MFD extension and the date range passed
            // to the printer. This method does not check the order of dataInicial and dataFinal.
            string nomeArquivoMFD = Path.Combine(Util.PastaArquivosFiscais, arquivoDestino);

            // Exclui TODOS os arquivos da pasta fiscal
            if (Directory.Exists(Util.PastaArquivosFiscais))
            {
                foreach (string arquivoExistente in Directory.GetFiles(Util.PastaArquivosFiscais, Path.GetFileName(nomeArquivoMFD.Replace(".MFD", ".*"))))
                {
                    try
                    {
                        File.Delete(arquivoExistente);
                    }
                    catch { }
                }
            }

            // This suppresses the UI for the first Z reduction of the month, as in the MF method.
            if (!arquivoReferentePrimeiraRZMes)
                Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Gerando 'Arquivo MFD'");

            // Gera o arquivo MFD
            if (ComunicacaoECF.GerarArquivoMFDBinario(nomeArquivoMFD, dataInicial, dataFinal) && File.Exists(nomeArquivoMFD))
            {
                // Assina o arquivo MFD
                IncluirAssinaturaDigitalEAD(nomeArquivoMFD, true);

                // The MF and MFD outputs share this folder, and their extensions keep the binaries
                // apart. Their .txt companions, however, would share a name if both were made in
                // the same second.
                String caminhoPastaArquivosBinariosMFD = Path.Combine(Util.PastaArquivosFiscais, ComunicacaoECF.DadosECFAtual.NomeFabricante, "Arquivos Binários");

                // Se a pasta não existe, cria a mesma
                if (!Directory.Exists(caminhoPastaArquivosBinariosMFD))
                    Directory.CreateDirectory(caminhoPastaArquivosBinariosMFD);

                string nomeArquivoBinario = arquivoDestino.Replace(".MFD", ".txt");

                // Move o arquivo binário para a pasta de Arquivos para gerar o .TXT nacional!
                if (File.Exists(Path.Combine(caminhoPastaArquivosBinariosMFD, arquivoDestino)))
                {
                    try
                    {
                        File.Delete(Path.Combine(caminhoPastaArquivosBinariosMFD, arquivoDestino));
                    }
                    catch { }
                }

                // After signing, the binary is moved out of the fiscal folder; an existing target
                // was cleared just above.
                File.Move(nomeArquivoMFD, Path.Combine(caminhoPastaArquivosBinariosMFD, arquivoDestino));

                // Move o arquivo ASCII para a pasta de Arquivos para gerar o .TXT nacional!
                if (File.Exists(nomeArquivoMFD.Replace(".MFD", ".txt")))
                {
                    if (File.Exists(Path.Combine(caminhoPastaArquivosBinariosMFD, nomeArquivoBinario)))
                    {
                        try
                        {
                            File.Delete(Path.Combine(caminhoPastaArquivosBinariosMFD, nomeArquivoBinario));
                        }
                        catch { }
                    }
                    // The text mirror follows the binary only if the printer layer produced it.
                    File.Move(nomeArquivoMFD.Replace(".MFD", ".txt"), Path.Combine(caminhoPastaArquivosBinariosMFD, nomeArquivoBinario));
                }

                // Exibe a mensagem informativa
                if (!arquivoReferentePrimeiraRZMes)
                {
                    Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                        "O arquivo foi gerado em:\r\n" + caminhoPastaArquivosBinariosMFD, TiposMensagem.Informacao);
                }

                // true only after the binary was generated, signed and filed.
                return true;
            }
            else
            {
                if (!arquivoReferentePrimeiraRZMes)
                    Melnorel.RenlaZa.Data.CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                // false when the printer call failed or produced no file, and no file was touched.
                return false;
            }
        }
        #endregion

        #region -= Interação COM NFC-e =-

        internal static void ObterDadosPgtoCartaoParaDocumentoFiscal(
                                TiposDocumentoFiscal tipoDoc,
                                Data.Pagamento pagamento,
                                out string tipoIntegracaoCartao,
                                out string bandeiraCartao,
                                out string cnpjCredenciadoraCartao,
                                out string codAutorizacaoPgtoCartao)
        {
            // All four outputs start as null, so a missing payment or card detail (none, or an Id
            // of zero or less) returns four nulls rather than empty strings.
            tipoIntegracaoCartao = null;
            bandeiraCartao = null;
            cnpjCredenciadoraCartao = null;
            codAutorizacaoPgtoCartao = null;

            //Se não houver pagamento, o método encerra com dados em null.
            if (pagamento == null || pagamento.DetalhePgtoCartao == null || pagamento.DetalhePgtoCartao.Id <= 0)
                return;

            //Se o cartão nao tiver  a descrição preenche com dados no banco.
            if (pagamento.DetalhePgtoCartao.Cartao != null && pagamento.DetalhePgtoCartao.Cartao.Id > 0 && Util.IsNullOrTrimEmpty(pagamento.DetalhePgtoCartao.Cartao.Descricao))
                pagamento.DetalhePgtoCartao.Cartao = Sistema.Sessao.QueryOver<Data.Cartao>().Where(c => c.Id == pagamento.DetalhePgtoCartao.Cartao.Id).SingleOrDefault();

            // Dedicated TEF gives "2" and every other TiposTEF value gives "1".
            tipoIntegracaoCartao = pagamento.DetalhePgtoCartao.TipoTEF == TiposTEF.TEFDedicado ? "2" : "1"; //conforme manual de integração (Pag. 15 - item 4.1.7): 1-PPC / 2-CliSiTef

            // Loads every card brand and takes the Cod_Bandeira_Sefaz of the one whose Id equals
            // the card's BandeiraCartaoId. A null card or no match gives 0, and two matches would
            // make SingleOrDefault throw.
            IList<BandeiraCartao> band = DAO.RecuperarLista<BandeiraCartao>();
            int codigoFp = band.Where(b => pagamento.DetalhePgtoCartao.Cartao != null && b.Id == pagamento.DetalhePgtoCartao.Cartao.BandeiraCartaoId)
                               .Select(b => b.Cod_Bandeira_Sefaz).SingleOrDefault();

            // With NT2020006v120Ativa on and a positive code, that code is used directly, so code
            // 3 gives "3". Otherwise the brand comes from the conversion helper.
            if (NFCe.NT2020006v120Ativa && codigoFp > 0)
            {
                //CARTAO RELOAD
                pagamento.DetalhePgtoCartao.Cartao = Sistema.Sessao.QueryOver<Data.Cartao>()
                                                    .Where(c => c.Id == pagamento.DetalhePgtoCartao.Cartao.Id).SingleOrDefault();

                // A positive codigoFp can only come from a brand matched to a non-null card, so
                // the reload by the card's Id above cannot reach a null card.
                bandeiraCartao = codigoFp.ToString();
            }
            else
            {
                // The brand code recorded with the TEF transaction wins, then the card's
                // registered brand id (0 when unset). A null from the helper becomes an empty
                // string, so bandeiraCartao stays null only when neither source exists.
                if (pagamento.DetalhePgtoCartao.CodigoBandeira > 0)
                {
                    bandeiraCartao = (ConverterCodigoBandeiraCartaoParaNFCe(tipoDoc,
                                                                            pagamento.DetalhePgtoCartao.CodigoBandeira) ?? string.Empty).Trim();
                }
                else if (pagamento.DetalhePgtoCartao.Cartao != null)
                {
                    bandeiraCartao = (ConverterCodigoBandeiraCartaoParaNFCe(tipoDoc,
                                                                            pagamento.DetalhePgtoCartao.Cartao.BandeiraCartaoId.GetValueOrDefault()) ?? string.Empty).Trim();
                }
            }

            //Se não for TEF Dedicado, verifica o CNPJ da rede adquirente
            if (pagamento.DetalhePgtoCartao.TipoTEF != TiposTEF.TEFDedicado)
            {
                // The CNPJ is taken first from the acquirer stored with the transaction, then from
                // the card's own credenciadora. For dedicated TEF it always stays null.
                if (!Util.IsNullOrTrimEmpty(pagamento.DetalhePgtoCartao.CNPJRedeAdquirente))
                {
                    cnpjCredenciadoraCartao = pagamento.DetalhePgtoCartao.CNPJRedeAdquirente.Trim();
                }
                else if (pagamento.DetalhePgtoCartao.Cartao != null)
                {
                    cnpjCredenciadoraCartao = (Cartao.ObterCNPJEmpresaCredenciadoraCartao(pagamento.DetalhePgtoCartao.Cartao) ?? string.Empty).Trim();
                }
            }

            // A blank authorisation code falls back to NSUHost, or to an empty string when that is
            // null. The final trim then strips any padding from whichever value was chosen.
            codAutorizacaoPgtoCartao = pagamento.DetalhePgtoCartao.CodigoAutorizacao;
            if (Util.IsNullOrTrimEmpty(codAutorizacaoPgtoCartao))
                codAutorizacaoPgtoCartao = pagamento.DetalhePgtoCartao.NSUHost ?? string.Empty;

            codAutorizacaoPgtoCartao = codAutorizacaoPgtoCartao.Trim();
        }

        /// <summary>
        /// Returns a three-digit code for the card's credenciadora: its registered Id padded to
        /// three digits (Id 7 gives "007"), "999" when no row has the card's CNPJ, and an empty
        /// string when there is no payment detail or no card.
        /// </summary>
        public static string ObterCodigoCredenciadoraCartao(Data.Pagamento pagamento)
        {
            string codigoAdmCadastradoCNPJCartao = string.Empty;

            //Se não houver pagamento, o método encerra com dados em null.
            if (pagamento == null || pagamento.DetalhePgtoCartao == null || pagamento.DetalhePgtoCartao.Id <= 0)
                return string.Empty;

            //Se o cartão nao tiver  a descrição preenche com dados no banco.
            if (pagamento.DetalhePgtoCartao.Cartao != null && pagamento.DetalhePgtoCartao.Cartao.Id > 0 && Util.IsNullOrTrimEmpty(pagamento.DetalhePgtoCartao.Cartao.Descricao))
                pagamento.DetalhePgtoCartao.Cartao = Sistema.Sessao.QueryOver<Data.Cartao>().Where(c => c.Id == pagamento.DetalhePgtoCartao.Cartao.Id).SingleOrDefault();

            if (pagamento.DetalhePgtoCartao.Cartao != null)
            {
                string cnpjCredenciadoraCartao = (Cartao.ObterCNPJEmpresaCredenciadoraCartao(pagamento.DetalhePgtoCartao.Cartao) ?? string.Empty).Trim();

                // The CNPJ is reduced to digits and left-padded to 14, so "1234" is compared as
                // "00000000001234", which matches the stored 14-digit form. Several rows with the
                // same CNPJ would make SingleOrDefault throw.
                CredenciadoraCartao credenciadora = Sistema.Sessao.QueryOver<CredenciadoraCartao>().Where(x => x.CNPJ == Util.ObterApenasNumeros(cnpjCredenciadoraCartao).PadLeft(14, '0')).SingleOrDefault();

                if (credenciadora != null)
                    codigoAdmCadastradoCNPJCartao = credenciadora.Id.ToString("000");
                else codigoAdmCadastradoCNPJCartao = "999";
            }
            

            // Stays empty only on the paths without a card.
            return codigoAdmCadastradoCNPJCartao;
        }


        #endregion

        /// <summary>
        /// Verifica se o ECF conectado está autorizado para esse estabelecimento verificando o arquivo
        /// do Servidor SIGECFAG.TXT para saber o número de série cadastrado para o CNPJ da loja.
        /// Verifica também se o último Z das impressoras cadastradas não está desatualizado.
        /// </summary>
        public static bool ValidarAutorizacaoECFConectado(out string mensagemFalha)
        {
            // true only when every check passes. Several false paths (serial unreadable, emulator
            // serial, CNPJ unreadable) leave mensagemFalha empty, which tells them apart from
            // failures that have a message.
            mensagemFalha = string.Empty;

            // Console mode and query mode skip every check and accept any printer.
            if (ControleECF.Console)
                return true;

            if (Sistema.ModoConsulta)
                return true;

            // Obtém o número de série do ECF
            string numeroSerieECF = ComunicacaoECF.ObterNumeroSerieECF();

            // An empty serial means nothing usable came back from the printer.
            if (Util.IsNullOrTrimEmpty(numeroSerieECF))
            {
                mensagemFalha = string.Empty;
                return false;
            }
            else
            {
                // The serial is stored upper-cased and trimmed in Sistema before any check, so it
                // is recorded even when a later check fails.
                Sistema.NumeroSerieECFUtilizado = numeroSerieECF.ToUpper().Trim();

                // Outside development mode, a serial containing EMUL in any letter case is refused
                // without a message.
                if (!CacheDados.ModoDesenvolvimento && numeroSerieECF.ToUpper().Trim().Contains("EMUL"))
                    return false;

                // Valida para ver se é o ECF que está sendo utilizado!
                if (ControleECF.DadosECF != null && !numeroSerieECF.ToUpper().Equals(ControleECF.DadosECF.NumeroSerie))
                {
                    // Compared with the serial captured at startup, with only the connected value
                    // upper-cased. The check is skipped when ControleECF.DadosECF is null.
                    mensagemFalha = string.Format("O número de série do ECF conectado ({0}) não corresponde ao ECF utilizado na inicialização do sistema ({1}).", numeroSerieECF, ControleECF.DadosECF.NumeroSerie);
                    return false;
                }

                #region ECF não consta no ECFAG
                
                // Only the national standard client reads the control file. A failed read blocks
                // the printer just like an unlisted serial, and both are logged. The list lookup
                // uses the serial exactly as read.
                if (Sistema.VersaoClientePadraoNacional)
                {
                    string dadosArquivoControle;
                    List<string> listaECFsAutorizados;
                    double valorArquivoControle;
                    if (LerDadosArquivoControleECF(out dadosArquivoControle, out listaECFsAutorizados, out valorArquivoControle))
                    {
                        // Verifica se o ECF conectado está na lista de autorizados
                        if (!listaECFsAutorizados.Contains(numeroSerieECF))
                        {
                            mensagemFalha = string.Format("O número de série do ECF conectado ({0}) não está autorizado para este estabelecimento.", numeroSerieECF);
                            Util.GerarLog(TiposLog.Acao, "ERRO: " + mensagemFalha);
                            return false;
                        }
                    }
                    else
                    {
                        mensagemFalha = "Não foi possível consultar o controle de autorização de uso de ECF.";
                        Util.GerarLog(TiposLog.Acao, "ERRO: " + mensagemFalha);
                        return false;
                    }
                }

                #endregion //ECF não consta no ECFAG

                // Verifia se o CNPJ do ECF está igual ao cadastrado na empresa. Só vai verificar uma vez durante a execução
                // do ECF porque essas informações não mudam e também os processos da ECF são chatos e preferi colocar esse método
                // apenas para ser realizado em algum momento no inicio do sistema que não tenha problema ao acessar o ECF!
                if (!CacheDados.ModoDesenvolvimento && !ValidouCNPJECF && !CacheDados.PafEcfGeral)
                {
                    // Runs at most once per process, because ValidouCNPJECF is set only after a
                    // pass, so a failure repeats the check on the next call. Development mode and
                    // PafEcfGeral skip it entirely.
                    string cnpjECF = ComunicacaoECF.ObterCNPJECF();

                    if (Util.IsNullOrTrimEmpty(cnpjECF))
                    {
                        mensagemFalha = string.Empty;
                        return false;
                    }

                    // Ao ler o CNPJ ("0000000000000" por exemplo), estava dando erro na conversão do valor para verificar se o CNPJ é validoe pejudicando a utilização do ECF.
                    // Com isso adicionei maior validação para evitar que ocorram erros inesperados.
                    string cnpjCheckCondicao = Util.ObterApenasNumeros(cnpjECF);
                    if (cnpjCheckCondicao.Length > 14) // Is Greater than 14 means the CNPJ is corrupted. Will trim it to try process the last 14 digits avoiding further conversion errors
                        cnpjCheckCondicao = cnpjCheckCondicao.Substring(cnpjCheckCondicao.Length - 14, 14);            
                    // condicaoIgnorarCNPJ is true for placeholder values: digits made only of 0
                    // and 1, or containing ten 1s or ten 0s in a row. "00000000000000" and
                    // "11111111111111" are both skipped, while an ordinary CNPJ without such runs
                    // is compared.
                    bool condicaoIgnorarCNPJ = (!(cnpjCheckCondicao.Replace("0", "").Replace("1", "").Length > 0 &&       // Ignore if it has only ZERO and ONE digits
                                                !cnpjCheckCondicao.Contains("1111111111"))                              // or if it contains 1111111111
                                                || cnpjCheckCondicao.Contains("0000000000"));                           // or if it contains 0000000000

                    // Both sides are reduced to digits and compared as 64-bit numbers, so
                    // punctuation and leading zeros do not matter: "01.234.567/0001-00" equals
                    // "1234567000100". The full printer value is used here, not the 14-digit cut
                    // above.
                    if (!condicaoIgnorarCNPJ && !Util.ToInt64(Util.ObterApenasNumeros(cnpjECF.ToUpper().Trim())).Equals(Util.ToInt64(Util.ObterApenasNumeros(Sistema.Registro.NumeroSerieRegistroPdv.ToUpper().Trim()))))
                    {
                        mensagemFalha = "O CNPJ cadastrado na impressora fiscal não confere com o CNPJ da empresa"
                                        + "\r\n\r\nCNPJ do ECF: " + Util.FormatarCNPJ(cnpjECF)
                                        + "\r\nCNPJ do certificado do sistema: " + Util.FormatarCNPJ(Sistema.Registro.NumeroSerieRegistroPdv) + "\r\n";

                        return false;
                    }

                    // A placeholder CNPJ that skipped the comparison still counts as validated and
                    // is stored formatted.
                    Sistema.CNPJECFUtilizado = Util.FormatarCNPJ(cnpjECF.Trim());
                    ValidouCNPJECF = true;
                }

                return true;
            }
        }

        /// <summary>
        /// Valida se o ECF informado está listado no certificado!
        /// </summary>
        public static bool ValidarECFListadoCertificado(string numeroSerieECF, out string mensagemFalha)
        {
            // Development mode, the PDA app, TEF homologation, PafEcfGeral and a serial with no
            // digits all pass without any check.
            mensagemFalha = string.Empty;

            // Verifica se não está em modo de desenvolvimento
            if (CacheDados.ModoDesenvolvimento)
                return true;

            if (CacheDados.ExecutandoAplicativoPDA)
                return true;

            if (Sistema.ModoHomologacaoTEF || CacheDados.PafEcfGeral)
                return true;

            if (Util.IsNullOrTrimEmpty(Util.ObterApenasNumeros(numeroSerieECF)))
                return true;

            // Verifica se o equipamento está entre os liberados no certificado
            bool numGeralSerieEmListaRegistro = false;
            // Serials are matched on their digits only, so "BE-0912" and "0912" are equal. The
            // loop stops at the first match.
            if (!Util.IsNullOrEmpty(Sistema.Registro.NumerosSerieECF))
            {
                foreach (ImpressoraRegistro impressRegistro in Sistema.Registro.NumerosSerieECF)
                {
                    // Verifica o nº de série sem considerar o caractere Especial (-)
                    if (Util.ObterApenasNumeros(impressRegistro.NumeroSerieECF) == Util.ObterApenasNumeros(numeroSerieECF))
                    {
                        numGeralSerieEmListaRegistro = true;
                        break;
                    }

                    // Ajuste para as ECFs Quanta quando o número de série do ECF no certificado vem com "-"
                    // Ex.: 100045030-10571250000006
                    // Para esse caso a extensão do BeltaroPAF passa os 12 digitos especiais do número de série. Ex.: xx000006
                    if (ComunicacaoECF.ObterFabricanteECF() == FabricantesECF.Quanta)
                    {
                        // For this one manufacturer, the last 12 characters of both serials are
                        // also compared, which matches registration entries that carry a
                        // dash-separated prefix. Both strings must be at least 12 characters long.
                        if (impressRegistro.NumeroSerieECF != null && impressRegistro.NumeroSerieECF.Length >= 12 &&
                            numeroSerieECF != null && numeroSerieECF.Length >= 12)
                        {
                            if (impressRegistro.NumeroSerieECF.Substring(impressRegistro.NumeroSerieECF.Length - 12, 12) == numeroSerieECF.Substring(numeroSerieECF.Length - 12, 12))
                            {
                                numGeralSerieEmListaRegistro = true;
                                break;
                            }
                        }
                    }
                }
            }

            if (!numGeralSerieEmListaRegistro)
            {
                // An unlisted serial is refused during support business hours (judged from the
                // printer's clock) or once the printer has more than five Z reductions. With 3
                // reductions outside those hours it only warns and returns true.
                DateTime dataHoraECF = ComunicacaoECF.ObterDataHora();
                int qtdReducoesZ = ECF.VerificarQtdReducoesZ(numeroSerieECF);

                // Horário comercial do Suporte Beltaro (Segunda a Sexta, das 8:30 as 20:00 e Sábados, das 8:30 as 18:00
                // Válida se a quantidade de reduções já supera 5!
                if (Sistema.VerificarHorarioComercialSuporte(dataHoraECF) || qtdReducoesZ > 5)
                {
                    mensagemFalha = string.Format("ATENÇÃO! O número de série do ECF conectado ({0}) não foi reconhecido, portanto não será possível utiliza-lo.\r\n\r\nPor favor, entre em contato com a Melnorel.", numeroSerieECF);
                    return false;
                }
                else
                {
                    // Ao inicializar o sistema pela primeira vez em um ECF novo, pode acontecer de não estar registrado no certificado.
                    // Com isso, vamos apenas controla o uso a cara 24 horas!
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                        string.Format("ATENÇÃO! O número de série do ECF conectado ({0}) não foi reconhecido, portanto seu uso será bloqueado em breve!!" +
                        "\r\n\r\nPor favor, entre em contato com a Beltaro para regularizar essa situação.", numeroSerieECF), TiposMensagem.Alerta);
                }
            }

            // Reached when the serial is listed, or when it is unlisted but only a warning was
            // shown.
            return true;
        }

        public static void RegistrarNumeroSerieECFUtilizado(string numeroSerieECF)
        {
            // Stores the serial lower-cased, while ValidarAutorizacaoECFConectado stores it
            // upper-cased and trimmed.
            Sistema.NumeroSerieECFUtilizado = numeroSerieECF.ToLower();
        }

        /// <summary>
        /// Verifica a diferença de data/hora entre o ECF conectado e o computador
        /// </summary>
        /// <param name="falhaComunicacaoECF">Indica se deu falha de comunicação com o ECF, que neste caso vai encerrar o sistema!</param>
        /// <returns>False se deu falha de comunicação OU se a diferença de data/hora ultrapassar o limite estipulado!</returns>
        public static bool ValidarDiferencaDataHoraEcfComputador(out bool falhaComunicacaoECF)
        {
            // Console, query and development modes skip the check and report no communication
            // failure.
            falhaComunicacaoECF = false;

            if (ComunicacaoECF.Console)
                return true;

            if (Sistema.ModoConsulta)
                return true;

            if (Sistema.ModoDesenvolvimento)
                return true;

            // Verifica o horário do ECF conectado, com o horário definido no computador!
            DateTime horarioECF = ComunicacaoECF.ObterDataHora();

            // Verifica se conseguiu obter o horário do ECF! Se não conseguiu, é por que deu falha na comunicação e o sistema não será utilizado.
            if (horarioECF == DateTime.MinValue)
            {
                // DateTime.MinValue is the printer layer's signal that there was no answer. The
                // out flag lets the caller shut down instead of only warning.
                falhaComunicacaoECF = true;
                return false;
            }

            DateTime horarioSistemaOperacional = DateTime.Now;
            // Days truncates toward zero, so it is non-zero only for gaps of 24 hours or more in
            // either direction; smaller gaps are judged by minutes. A printer 3 hours ahead gives
            // Days 0 and 180 minutes, which is over the 150 limit.
            int diferencaDias = horarioECF.Subtract(horarioSistemaOperacional).Days;
            double diferencaMinutos = horarioECF.Subtract(horarioSistemaOperacional).TotalMinutes;

            // 60(1h) + 30(30min) = 90 + 60(Uma hora de vereação caso não execute o RenlaZa) 
            double limite = 150;
            // The default limit is 150 minutes. PafEcfGeral tightens it to 60, and the message
            // text follows the limit.
            string strDadosErrorRelogioLimite = "2 horas e meia";

            if (CacheDados.PafEcfGeral)
            {
                limite = 60;
                strDadosErrorRelogioLimite = "1 hora";
            }

            // Verifica se a diferença de dias maior que 1 ou se a diferença de minutos está acima do limite.
            if (diferencaDias != 0 || Math.Abs(diferencaMinutos) > limite)
            {
                // Tenta acertar o relógio de verão ou de inverno
                string msgErroValidacao = null;
                Util.GerarLog(TiposLog.Acao, "Detectada divergência de horários entre CPU e ECF acima do limite aceito. Vai verificar se é devido ao horário de verão");
                // On a large gap, daylight saving is checked twice: once as the system computes it
                // for the printer's date, and once as the printer reports it. The second query
                // runs only if the first returned no error.
                bool estaNoHorarioVerao = Sistema.VerificarVigenciaHorarioVerao(horarioECF, out msgErroValidacao);

                // Se na verificação não teve problema é por que o relógio novo foi acertado, então deixa prosseguir!
                bool verificarECFEmDST = false;
                if (Util.IsNullOrTrimEmpty(msgErroValidacao))
                {
                    msgErroValidacao = null;
                    verificarECFEmDST = ComunicacaoECF.VerificarECFHorarioVerao(out msgErroValidacao);
                }

                if (!Util.IsNullOrTrimEmpty(msgErroValidacao))
                    Util.GerarLog(TiposLog.Acao, "Erro na verificação de horário de verão, após detectada a diferença nos relógios do CPU e do ECF: " + msgErroValidacao);

                // The system stops when either check failed, when both agree on daylight saving
                // (so it cannot explain the gap), during support hours, or always under
                // PafEcfGeral. Only a mismatch outside support hours lets a large gap through.
                if (!Util.IsNullOrTrimEmpty(msgErroValidacao) ||
                    verificarECFEmDST == estaNoHorarioVerao ||
                    Sistema.VerificarHorarioComercialSuporte() || CacheDados.PafEcfGeral)
                {
                    Util.GerarLog(TiposLog.Acao, "Detectada diferença de relógio maior que " + strDadosErrorRelogioLimite + " entre CPU e ECF. Relógio ECF: " + horarioECF.ToString());

                    // Caso a diferença seja no horário de verão, manda mensagem que o relógio do ECF está má acertado!
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                        "ATENÇÃO: A diferença entre os relógios do computador e do ECF está maior do que " + strDadosErrorRelogioLimite + ".\n" +
                        "O sistema será encerrado. Por favor, acerte os relógios e reinicie o sistema.\r\n\r\n" +
                        "Relógio ECF: " + horarioECF.ToString() + "\r\n" +
                        "Relógio CPU: " + horarioSistemaOperacional.ToString(),
                        TiposMensagem.Alerta);

                    // A false here, with falhaComunicacaoECF still false, means the clocks
                    // disagree, not that communication failed.
                    return false;
                }
            }

            return true;
        }

        #region -= Descrição da ANP =-

        public static string ObterDescricaoANP(string codigoANP)
        {
            // A blank code returns an empty string without touching the cache or the database.
            if (Util.IsNullOrTrimEmpty(codigoANP))
                return string.Empty;

            // descricoesANP is shared static state keyed by the exact code text, so "123" and "
            // 123" are cached separately.
            if (descricoesANP.ContainsKey(codigoANP))
                return descricoesANP[codigoANP];

            // Obtém a descrição no banco de dados!
            CodigoANP descricaoANP = Sistema.Sessao.QueryOver<CodigoANP>().Where(c => c.Codigo == codigoANP).SingleOrDefault();

            // Adiciona no dicionário para não precisar acessar mais o banco de dados!
            if (descricaoANP == null)
                descricoesANP.Add(codigoANP, string.Empty);
            else descricoesANP.Add(codigoANP, descricaoANP.Descricao.Trim());

            // Misses are cached as an empty string, so an unknown code reaches the database only
            // once per process. Found descriptions are trimmed before they are stored.
            return descricoesANP[codigoANP];
        }

        #endregion

        #region -= Métodos para gerar Arquivo MD5 dos executáveis do RenlaZa =-

        /// <summary>
        /// Picks this month's log file in the fiscal folder, with a name starting LOG_PAFECF_MD5_
        /// followed by the month. The newest existing file is reused while it is under 1 MB;
        /// otherwise the next numbered name is returned.
        /// </summary>
        private static string tratarArquivosBackupMD5()
        {
            int nextTxtNumber;

            string nomeArquivoLog = string.Format("LOG_PAFECF_MD5_{0:MMyy}", DateTime.Today);
            string nomeArquivo = Path.Combine(Util.PastaArquivosFiscais, nomeArquivoLog);
            DirectoryInfo DirArquivosBKP = new DirectoryInfo(Util.PastaArquivosFiscais);
            // The pattern matches every numbered file of the current month.
            FileInfo[] filesInDir = DirArquivosBKP.GetFiles(nomeArquivoLog + "*.txt");

            if (Util.IsNullOrEmpty(filesInDir))
            {
                nextTxtNumber = 1;
            }
            else
            {
                // The file with the highest number in its name is taken as the latest.
                FileInfo lastArq = filesInDir.OrderByDescending(a => Util.ToInt32(Util.ObterApenasNumeros(a.Name.Replace(nomeArquivoLog, "").Replace(".txt", "")))).FirstOrDefault();

                if (lastArq.Length < 1048576/*1024Kb--exatamente 1 MB */)
                {
                    return lastArq.FullName;
                }

                // The number comes from the digits left after removing the prefix and ".txt". A
                // name ending in _3.txt leaves "_3", which gives 3, so the next file ends in
                // _4.txt.
                nextTxtNumber = Util.ToInt32(Util.ObterApenasNumeros(lastArq.Name.Replace(nomeArquivoLog, "").Replace(".txt", ""))) + 1;
            }

            // With no files yet, the name ends in _1.txt. The path is only built here, not
            // created.
            return string.Format("{0}_{1}.txt", nomeArquivo, nextTxtNumber);
        }

        ///// <summary>
        ///// Gera arquivo Lista de Arquivos autenticados usados pelo Termo Verificar integridade e autenticidade do software básico PAF/ECF
        ///// </summary>
        ///// <returns>Bool</returns>
        public static bool GerarArquivoListaArquivosAutenticadosPAFECF()
        {
            //Exclui pasta dos arquivos antigos
            if (Directory.Exists(obterCaminhoPastaArquivosListaMD5()))
                Directory.Delete(obterCaminhoPastaArquivosListaMD5(), true);

            //Gera novos arquivos
            CacheDados.GerandoArquivoListaArquivosAutenticadosPAFECF = true;
            // The old output folder and its contents are deleted first. The CacheDados flag is set
            // only while the generator runs, so other code can tell that a generation is in
            // progress.
            bool ret = gerarArquivoListaArquivosAutenticadosPAFECF();
            CacheDados.GerandoArquivoListaArquivosAutenticadosPAFECF = false;

            return ret;
        }
        #endregion

    }
}
