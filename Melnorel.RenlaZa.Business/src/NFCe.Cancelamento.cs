/*
 * Converts receipt markup produced by the fiscal DLL into the application's own print tags. It
 * also reads fields of the last consumer invoice sent through that DLL, cancels an invoice online
 * or offline and records the resulting state, and moves contingency files between folders. Every
 * DLL call follows one pattern: a space-filled buffer is passed by ref, the native return goes
 * through API_NFCe.TratarRetorno to get a message, and the parameters and result are logged.
 * Cancellation first tests connectivity and may query the remote status, and that outcome picks
 * the offline or online cancel call. The online path always saves the note; the offline path saves
 * it only on success.
 */
using FirebirdSql.Data.FirebirdClient;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using NFCeDados = Melnorel.RenlaZa.Data.NFCe;

namespace Melnorel.RenlaZa.Business
{
  public static partial class NFCe
  {
    #region Tratamentos Nota 

    /// <summary>
    /// Applies replacements in a fixed order. It first normalizes line breaks around QR blocks so
    /// each QR block ends its own line, puts a newline before every cut tag and strips
    /// &lt;sl&gt;...&lt;/sl&gt; sections. It then maps each formatting tag to its Util counterpart
    /// and drops image, grid and module markup and a trailing cut tag. Order matters because
    /// qrCode1 contains &lt;ce&gt;: the QR mappings run before the centering ones, otherwise the
    /// &lt;ce&gt; inside a QR block would become a plain centering tag.
    /// </summary>
    static string converterTextoDeTagsNFCeDarumaParaTagsCFWin(string texto)
    {
      string negrito1 = "<b>";
      string negrito2 = "</b>";
      string italico1 = "<i>";
      string italico2 = "</i>";
      string expandido1 = "<e>";
      string expandido2 = "</e>";
      string comprimido1 = "<c>";
      string comprimido2 = "</c>";
      string sublinhado1 = "<s>";
      string sublinhado2 = "</s>";
      string centralizado1 = "<ce>";
      string centralizado2 = "</ce>";
      string saltoLinhas1 = "<sl>";
      string saltoLinhas2 = "</sl>";
      string gridPersonalizado1 = "<confgui>P</confgui>";
      string gridPersonalizado2 = "<confgui>T</confgui>";
      string guilhotinaCorteParcial1 = "<gui>";
      string guilhotinaCorteParcial2 = "</gui>";
      string quebraLinha1 = "<l></l>";
      string quebraLinha2 = "<l>";
      string image1 = "<bmp>";
      string image2 = "</bmp>";
      string qrCode1 = "<ce><qrcode>";
      string qrCode2 = "</qrcode></ce>";

      // Adiciona </qrcode></ce> no final da string, caso não esteja
      texto = texto.Replace("</qrcode>\r\n</ce>", qrCode2 + "\r\n");
      // Joins a closing QR tag that is separated from </ce> by a CR or LF into the single qrCode2
      // sequence, keeping the break after it, so the later steps only have to match one pattern.
      texto = texto.Replace("</qrcode>\r</ce>", qrCode2 + "\r");
      texto = texto.Replace("</qrcode>\n</ce>", qrCode2 + "\n");

      // Adiciona quebra de linha caso QRCode esteja ao lado do Consumidor na DLL da Daruma
      texto = texto.Replace("</qrcode></ce><ce>", "</qrcode></ce>\n<ce>");

      // Adiciona quebra caso não esteja na DLL, Protótipo e WinCF não suporta mais de um QR por impressão
      texto = texto.Replace("</qrcode></ce>", "</qrcode></ce>\n");
      // The previous replacement appends "\n" after every QR block, so a block that was already
      // followed by <l> or by a newline would end up with two breaks. These two lines collapse
      // them to one. For example, "</qrcode></ce>\n" from the first step becomes
      // "</qrcode></ce>\n\n" and is reduced back here.
      texto = texto.Replace("</qrcode></ce>\n<l>", "</qrcode></ce>\n");
      texto = texto.Replace("</qrcode></ce>\n\n", "</qrcode></ce>\n");


      // Adiciona a quebra de linha antes de todas as tags GUI, caso não exista
      texto = texto.Replace("<gui>", "\n<gui>");
      // The self-closing form holds no section, so it is simply deleted; the loop below only
      // matches the opening tag "<sl>".
      texto = texto.Replace("<sl/>", "");

      // Limpa a Formatação Padrão das Seções de Inutilidade de Notas
      #region

      int i, ii;

      // Each pass cuts the span from the first <sl> through the first </sl>. Replace removes every
      // identical copy of that span at once. The loop stops when the first closing tag comes
      // before the next opening tag, or when there is none (f is -1). Any tags left behind are
      // mapped by the saltoLinhas replacements further down.
      for (i = texto.IndexOf("<sl>"); i > -1; i = texto.IndexOf("<sl>"))
      {
        int f = texto.IndexOf("</sl>");
        if (f > i)
        {
          // The length includes the closing tag. For example, with i=10 and f=20 the span is
          // 20-10+5=15 characters, from "<sl>" through "</sl>".
          string aux = texto.Substring(i, f - i + "</sl>".Length);
          texto = texto.Replace(aux, "");
        }
        else
          break;

      }

      #endregion

      texto = texto.Replace(negrito1, Util.TagAtivarFormatacaoNegrito);
      texto = texto.Replace(negrito2, Util.TagDesativarFormatacaoNegrito);
      texto = texto.Replace(italico1, Util.TagAtivarFormatacaoItalico);
      texto = texto.Replace(italico2, Util.TagDesativarFormatacaoItalico);
      texto = texto.Replace(expandido1, Util.TagAtivarFormatacaoExpandido);
      texto = texto.Replace(expandido2, Util.TagDesativarFormatacaoExpandido);
      texto = texto.Replace(comprimido1, Util.TagAtivarFormatacaoComprimido);
      texto = texto.Replace(comprimido2, Util.TagDesativarFormatacaoComprimido);
      texto = texto.Replace(sublinhado1, Util.TagAtivarFormatacaoSublinhado);
      texto = texto.Replace(sublinhado2, Util.TagDesativarFormatacaoSublinhado);
      // The space-prefixed forms go first so that the " <l></l>" produced by formatarTextoNFCe
      // loses its leading space. The pair form is replaced before the bare "<l>" so it is not
      // split and a stray "</l>" left behind.
      texto = texto.Replace(" " + quebraLinha1, Util.TagQuebraLinha);
      texto = texto.Replace(" " + quebraLinha2, Util.TagQuebraLinha);
      texto = texto.Replace(quebraLinha1, Util.TagQuebraLinha);
      texto = texto.Replace(quebraLinha2, Util.TagQuebraLinha);
      texto = texto.Replace(image1, string.Empty);
      texto = texto.Replace(image2, string.Empty);
      texto = texto.Replace(qrCode1, Util.TagAtivarFormatacaoQRCode);
      texto = texto.Replace(qrCode2, Util.TagDesativarFormatacaoQRCode);
      texto = texto.Replace(centralizado1, Util.TagAtivarCentralizacaoTexto);
      texto = texto.Replace(centralizado2, Util.TagDesativarCentralizacaoTexto);
      texto = texto.Replace(saltoLinhas1, Util.TagAtivarSaltoLinhas);
      texto = texto.Replace(saltoLinhas2, Util.TagDesativarSaltoLinhas);
      texto = texto.Replace(guilhotinaCorteParcial1, Util.TagAcionarGuilhotinaCorteParcial);
      texto = texto.Replace(guilhotinaCorteParcial2, string.Empty);
      texto = texto.Replace(gridPersonalizado1, string.Empty);
      texto = texto.Replace(gridPersonalizado2, string.Empty);
      texto = texto.Replace("<lmodulo/>", string.Empty);
      // The search runs on a lower-cased copy, so tags in any case are found. Only the first
      // block, from its opening tag through the first closing tag, is cut out.
      i = texto.ToLower().IndexOf("<lmodulo>");
      if (i > -1)
      {
        string strFimTagLModulo = "</lmodulo>";
        ii = texto.ToLower().IndexOf(strFimTagLModulo);
        string parte1 = texto.Substring(0, i);
        string parte2 = texto.Substring(ii + strFimTagLModulo.Length);
        texto = parte1 + parte2;
      }

      // A cut tag at the very end is removed, so text ending with a cut produces no cut from this
      // conversion.
      if (texto.EndsWith(Util.TagAcionarGuilhotinaCorteParcial))
      {
        texto = texto.Substring(0, texto.Length - Util.TagAcionarGuilhotinaCorteParcial.Length);
      }

      return texto;
    }

    /// <summary>
    /// The DLL fills a 9-character buffer through ref. On failure the method returns false with the
    /// message and numeroNota stays int.MinValue. On success the padding spaces and trailing null
    /// characters are stripped before Util.ToInt32.
    /// </summary>
    static bool lerNumeroUltimaNFCeGeradaXML(out int numeroNota, out string msgErro)
    {
      msgErro = null;
      numeroNota = int.MinValue;
      string numeroNotaStr = new string(' ', 9);
      if (!API_NFCe.TratarRetorno(API_NFCe.regRetornarValor_NFCe_Daruma(@"IDE\nNF", ref numeroNotaStr), out msgErro))
        return false;

      numeroNota = Util.ToInt32((numeroNotaStr ?? string.Empty).Trim().TrimEnd('\0'));
      return true;
    }

    /// <summary>
    /// Removes accents, turns '&amp;' into 'e', and normalizes CRLF and CR to LF. Each LF then
    /// becomes " &lt;l&gt;&lt;/l&gt;", which the tag converter maps to the line-break tag. Example:
    /// "A&amp;B\r\nC" becomes "AeB &lt;l&gt;&lt;/l&gt;C".
    /// </summary>
    static string formatarTextoNFCe(string texto)
    {
      return Util.RemoverAcentos(texto).Replace('&', 'e').Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", " <l></l>");
    }

    /// <summary>
    /// Same as the two-output overload, but discards the numeric code.
    /// </summary>
    static bool obterAvisoErro(out string msgErro)
    {
      int codErroWS;
      return obterAvisoErro(out msgErro, out codErroWS);
    }

    /// <summary>
    /// The code and message come back in 4- and 600-character buffers, and their padding is
    /// trimmed. If the DLL call succeeds, msgErro is overwritten with "code-message" taken from the
    /// DLL. If the call fails, msgErro keeps TratarRetorno's text. In both cases codErroWS is
    /// parsed from whatever code text came back.
    /// </summary>
    static bool obterAvisoErro(out string msgErro, out int codErroWS)
    {
      Util.GerarLog(TiposLog.NFCe, "Obtendo Aviso/Erro WS", TiposLogComunicacao.Parametro);
      string codErroWSStr = new string(' ', 4);
      string msgErroWS = new string(' ', 600);
      int ret = API_NFCe.rAvisoErro_NFCe_Daruma(ref codErroWSStr, ref msgErroWS);
      codErroWSStr = codErroWSStr.TrimEnd(' ', '\0');
      msgErroWS = msgErroWS.TrimEnd(' ', '\0');
      bool funcionou = API_NFCe.TratarRetorno(ret, out msgErro);
      Util.GerarLog(TiposLog.NFCe, string.Format("Ret:{0},Msg:{1}-CódWS:{2},MsgWS:{3}", ret, msgErro ?? "Nenhuma", codErroWSStr, msgErroWS), TiposLogComunicacao.Retorno);

      if (funcionou)
      {
        msgErro = string.Format("{0}-{1}", codErroWSStr, msgErroWS);
      }
      codErroWS = Util.ToInt32(codErroWSStr);
      return funcionou;
    }

    /// <summary>
    /// Reads, in order, the series, the authorization protocol (skipped when generation was
    /// rejected), the net total, the access key and the authentication time. It stops at the first
    /// failure with a message that includes the sale id. Fields read before that failure stay set
    /// on nfce. The key check compares against nfce.Numero, so the number must already be filled
    /// in.
    /// </summary>
    static bool obterDadosUltimaNFCeEnviada(Data.Venda venda, ref NFCeDados nfce, out string msgErro)
    {
      msgErro = null;
      object valorRetorno;

      if (obterDadoUltimaNFCeEnviada(TipoDadoNotaFiscal.Serie, out valorRetorno, out msgErro))
      {
        nfce.Serie = valorRetorno as string;
      }
      else
      {
        msgErro = string.Format("ERRO: Não conseguiu obter a série da NFCe! Venda ID={0} - Msg Erro: {1}", venda.Id, msgErro);
        return false;
      }

      if (nfce.SituacaoAutorizacaoGeracao != SituacoesAutorizacaoGeracaoNFCe.Rejeitada)
      {
        if (obterDadoUltimaNFCeEnviada(TipoDadoNotaFiscal.ProtocoloAutorizacaoGeracao, out valorRetorno, out msgErro))
        {
          nfce.ProtocoloAutorizacaoGeracao = valorRetorno as string;
        }
        else
        {
          msgErro = string.Format("ERRO: Não conseguiu obter o protocolo de autorização da NFCe! Venda ID={0} - Msg Erro: {1}", venda.Id, msgErro);
          return false;
        }
      }

      if (obterDadoUltimaNFCeEnviada(TipoDadoNotaFiscal.ValorTotalLiquido, out valorRetorno, out msgErro))
      {
        // A returned value that is not a boxed double, including null, becomes 0.
        nfce.ValorTotalLiquido = (valorRetorno as double?).GetValueOrDefault();
      }
      else
      {
        msgErro = string.Format("ERRO: Não conseguiu obter o valor total líquido da NFCe! Venda ID={0} - Msg Erro: {1}", venda.Id, msgErro);
        return false;
      }

      if (obterDadoUltimaNFCeEnviada(TipoDadoNotaFiscal.ChaveAcesso, out valorRetorno, out msgErro))
      {
        nfce.ChaveAcesso = valorRetorno as string;
        // The check's return value is ignored; a mismatched key is simply cleared on nfce.
        validarChaveAcesso(ref nfce);
      }
      else
      {
        msgErro = string.Format("ERRO: Não conseguiu obter a chave de acesso da NFCe! Venda ID={0} - Msg Erro: {1}", venda.Id, msgErro);
        return false;
      }

      if (obterDadoUltimaNFCeEnviada(TipoDadoNotaFiscal.DataHoraAutenticacao, out valorRetorno, out msgErro))
      {
        // If the date text did not parse, obterDadoUltimaNFCeEnviada still returns true with a
        // null value, and this line then stores DateTime.MinValue.
        nfce.DataHoraAutenticacao = (valorRetorno as DateTime?).GetValueOrDefault();
      }
      else
      {
        msgErro = string.Format("ERRO: Não conseguiu obter a data/hora de autenticação da NFCe! Venda ID={0} - Msg Erro: {1}", venda.Id, msgErro);
        return false;
      }

      return true;
    }

    /// <summary>
    /// The key must be 44 characters long, and its nine characters starting at zero-based index 25
    /// must equal the number padded to nine digits. For example, number 123 must appear there as
    /// "000000123". A mismatch is logged and clears the key. A null, blank or wrong-length key
    /// returns false and is left untouched.
    /// </summary>
    static bool validarChaveAcesso(ref NFCeDados nfce)
    {
      if (Util.IsNullOrTrimEmpty(nfce.ChaveAcesso) || nfce.ChaveAcesso.Length != 44) return false;

      if (nfce.ChaveAcesso.Substring(25, 9) != nfce.Numero.ToString("000000000"))
      {
        Util.GerarLog(TiposLog.NFCe, string.Format("Chave de acesso incorreta retornada pela DLL está sendo ignorada! Nota {0} - Chave {1}", nfce.Numero, nfce.ChaveAcesso));
        nfce.ChaveAcesso = null;
        return false;
      }
      return true;
    }

    /// <summary>
    /// Maps the enum to the DLL's index string and an expected result type; an enum value with no
    /// case fails with a message. The 44-character buffer holds the longest value, an access key.
    /// Numbers have dots turned into commas before Util parses them. Dates keep their first 19
    /// characters and are parsed with the sortable "s" pattern (yyyy-MM-ddTHH:mm:ss), which drops
    /// any trailing offset. A date that fails to parse leaves retorno null while the method still
    /// reports success.
    /// </summary>
    static bool obterDadoUltimaNFCeEnviada(TipoDadoNotaFiscal tipoDado, out object retorno, out string msgErro)
    {
      retorno = null;
      msgErro = null;

      Type tipoRetorno = typeof(string);
      string tag = null;

      switch (tipoDado)
      {
        case TipoDadoNotaFiscal.ValorTotalLiquido: tag = "1"; tipoRetorno = typeof(double); break;
        case TipoDadoNotaFiscal.NumeroNFe: tag = "2"; tipoRetorno = typeof(long); break;
        case TipoDadoNotaFiscal.ChaveAcesso: tag = "3"; tipoRetorno = typeof(string); break;
        case TipoDadoNotaFiscal.ProtocoloAutorizacaoGeracao: tag = "4"; tipoRetorno = typeof(string); break;
        case TipoDadoNotaFiscal.Serie: tag = "5"; tipoRetorno = typeof(string); break;
        case TipoDadoNotaFiscal.DataHoraAutenticacao: tag = "6"; tipoRetorno = typeof(DateTime); break;
        case TipoDadoNotaFiscal.QRCode: tag = "7"; tipoRetorno = typeof(string); break;
      }

      if (Util.IsNullOrTrimEmpty(tag))
      {
        msgErro = string.Format("Tipo de dado da NFC-e desconhecido ({0})", (short)tipoDado);
        return false;
      }

      Util.GerarLog(TiposLog.NFCe, string.Format("Obtendo dado NFCe => Índice:{0}", tag), TiposLogComunicacao.Parametro);

      string strRet = new string(' ', 44);
      int ret = API_NFCe.rInfoEstendida_NFCe_Daruma(tag, ref strRet);
      bool funcionou = API_NFCe.TratarRetorno(ret, out msgErro);

      Util.GerarLog(TiposLog.NFCe, string.Format("Ret:{0},Msg:{1},Conteúdo:{2}", ret, msgErro ?? "Nenhuma", strRet.Trim()), TiposLogComunicacao.Retorno);

      if (funcionou)
      {
        strRet = strRet.Trim();

        if (tipoRetorno == typeof(double))
        {
          retorno = Util.ToDouble(strRet.Replace(".", ","));
          return funcionou;
        }
        else if (tipoRetorno == typeof(long))
        {
          retorno = Util.ToInt64(strRet.Replace(".", ","));
          return funcionou;
        }
        else
        {
          if (tipoRetorno == typeof(DateTime))
          {
            strRet = Util.SubstringEx(strRet ?? string.Empty, 19);
            DateTime valorDateTime = DateTime.MinValue;
            if (DateTime.TryParseExact(strRet, "s", null, DateTimeStyles.None, out valorDateTime))
            {
              retorno = valorDateTime;
              return funcionou;
            }
          }
          else
          {
            retorno = strRet;
          }
        }
      }

      return funcionou;
    }

    #endregion

    #region Tratamentos Cancelamento de Nota

    /// <summary>
    /// Returns true without cancelling when running as the PDA application, and also when the sale
    /// has no NFC-e document, in which case it only logs. Otherwise it waits for contingency
    /// processing to pause, then delegates with the connectivity test enabled.
    /// </summary>
    public static bool CancelarNFCe(Data.Venda venda, bool reenvioCancelamentoRejeitado, out bool nfceRejeitada, out string msgErro)
    {
      msgErro = null;
      nfceRejeitada = false;
      if (CacheDados.ExecutandoAplicativoPDA)
        return true;

      NFCeDados nfce = venda.DocumentoFiscal as NFCeDados;
      if (nfce == null)
      {
        Util.GerarLog(TiposLog.NFCe, string.Format("Não encontrou NFC-e referente à venda que está sendo cancelada (ID={0})", venda.Id));
        return true;
      }

      aguardarInterrupcaoTratamentoContingencias();
      return CancelarNFCe(ref nfce, reenvioCancelamentoRejeitado, true, out nfceRejeitada, out msgErro);
    }

    /// <summary>
    /// Goes offline when the connectivity test fails, or when the note is not authorized and a
    /// status query still does not show authorized generation; in both cases a resend of a rejected
    /// cancellation is refused. A note whose generation was rejected returns true with
    /// nfceRejeitada set, and no cancel call is made. The online path sends the authorization
    /// protocol, then reads the DLL's warning code, and that code decides the success and the
    /// stored state.
    /// </summary>
    public static bool CancelarNFCe(ref NFCeDados nfce, bool reenvioCancelamentoRejeitado, bool testarComunicacaoInvoicy, out bool nfceRejeitada, out string msgErro)
    {
      msgErro = null;
      nfceRejeitada = false;
      if (CacheDados.ExecutandoAplicativoPDA)
        return true;

      int ret;
      bool funcionou;

      bool modoContingencia = false;
      string strNumeroNF = nfce.Numero.ToString(),
        strSerie = nfce.Serie.ToString(),
        strChaveAcesso = nfce.ChaveAcesso,
        strJustificativa = "";


      // When the test is skipped, the server is treated as reachable.
      bool retTestarInvoicy = true;
      if (testarComunicacaoInvoicy)
      {
        retTestarInvoicy = testarComunicacaoComInvoicy();
      }

      if (retTestarInvoicy)
      {
        if (nfce.SituacaoEnvioGeracao != SituacoesEnvioGeracaoNFCe.Autorizado)
        {
          bool isNotaProcessada;
          string msgStatusNota;
          int codStatusNota;
          // The query can return an updated instance, which replaces nfce and so reaches the
          // caller through ref.
          nfce = atualizarSituacaoNotaAtravesConsultaInvoicy(nfce, true, out isNotaProcessada, out msgStatusNota, out codStatusNota);

          // Both conditions must hold: a status code meaning authorized generation lets the online
          // cancel proceed even when the stored state is not Autorizado.
          if (nfce.SituacaoEnvioGeracao != SituacoesEnvioGeracaoNFCe.Autorizado && !verificarCodigoSituacaoReferenteGeracaoNotaAutorizada(codStatusNota))
          {
            if (reenvioCancelamentoRejeitado)
            {
              msgErro = "A nota ainda não foi processada pela Sefaz, portanto o cancelamento não pode ser reenviado.";
              return false;
            }

            modoContingencia = true;
          }
        }
      }
      else
      {
        if (reenvioCancelamentoRejeitado)
        {
          msgErro = "Sem comunicação com o servidor.\r\nVerifique a conexão à Internet e tente novamente.";
          return false;
        }

        modoContingencia = true;
      }

      // Checked after the status query, so a rejection found by that query is honored.
      if (nfce.SituacaoAutorizacaoGeracao == SituacoesAutorizacaoGeracaoNFCe.Rejeitada)
      {
        nfceRejeitada = true;
        return true;
      }

      if (modoContingencia)
      {
        #region Cancelar Nota em Contingência

        Util.GerarLog(TiposLog.NFCe, string.Format("Cancelando NFCe em contingência offline => NumNF:{0},Série:{1},Chave:{2},Just:{3}", strNumeroNF, strSerie, strChaveAcesso, strJustificativa), TiposLogComunicacao.Parametro);
        // The offline call takes no protocol. On failure nothing is saved and false is returned
        // with TratarRetorno's message.
        ret = API_NFCe.tCFCancelarOffline_NFCe_Daruma(strNumeroNF, strSerie, strChaveAcesso, strJustificativa);
        funcionou = API_NFCe.TratarRetorno(ret, out msgErro);
        Util.GerarLog(TiposLog.NFCe, string.Format("Ret:{0},Msg:{1}", ret, msgErro ?? "Nenhuma"), TiposLogComunicacao.Retorno);

        if (funcionou)
        {
          nfce.SituacaoEnvioCancelamento = SituacoesEnvioCancelamentoNFCe.Enviada;
          nfce.SituacaoAutorizacaoCancelamento = SituacoesAutorizacaoCancelamentoNFCe.Pendente;

          salvarNFCeAposCancelamento(nfce);
        }

        #endregion
      }
      else
      {
        string protAutorizacao = nfce.ProtocoloAutorizacaoGeracao;

        #region Cancelar Nota

        Util.GerarLog(TiposLog.NFCe, string.Format("Cancelando NFCe => NumNF:{0},Série:{1},Chave:{2},Prot:{3},Just:{4}", strNumeroNF, strSerie, strChaveAcesso, protAutorizacao, strJustificativa), TiposLogComunicacao.Parametro);
        ret = API_NFCe.tCFCancelar_NFCe_Daruma(strNumeroNF, strSerie, strChaveAcesso, protAutorizacao, strJustificativa);
        funcionou = API_NFCe.TratarRetorno(ret, out msgErro);
        Util.GerarLog(TiposLog.NFCe, string.Format("Ret:{0},Msg:{1}", ret, msgErro ?? "Nenhuma"), TiposLogComunicacao.Retorno);

        int codRetSefaz;
        // This call replaces msgErro from the cancel call, so a stored rejection text comes from
        // the DLL's "code-message" whenever the warning read works.
        obterAvisoErro(out msgErro, out codRetSefaz);

        if (!funcionou)
        {
          // A failed call still counts as success when the code means the cancellation was
          // authorized or was sent in online contingency.
          if (verificarCodigoSituacaoReferenteCancelamentoNotaAutorizado(codRetSefaz) || verificarCodigoSituacaoReferenteContingenciaOnline(codRetSefaz))
          {
            funcionou = true;
          }
        }

        // Code 28 counts as success only if this note's cancellation contingency file is waiting
        // in the pending folder.
        if (!funcionou && codRetSefaz == 28 && File.Exists(Path.Combine(pastaArquivosContingenciaOfflineAguardandoEnvio, obterNomeArquivoContingenciaCancelamentoNota(nfce))))
        {
          funcionou = true;
        }

        if (funcionou)
        {
          nfce.CodigoRetornoSefazCancelamento = codRetSefaz;
          nfce.DescricaoMotivoRejeicao = null;

          // State is chosen by code even when the DLL call itself succeeded: code 28 gives
          // Enviada/Pendente, a contingency code gives EnviadoEmContingencia/Pendente, and any
          // other code gives Processado/Autorizado.
          if (codRetSefaz == 28)
          {
            nfce.SituacaoEnvioCancelamento = SituacoesEnvioCancelamentoNFCe.Enviada;
            nfce.SituacaoAutorizacaoCancelamento = SituacoesAutorizacaoCancelamentoNFCe.Pendente;
          }
          else if (verificarCodigoSituacaoReferenteContingenciaOnline(codRetSefaz))
          {
            nfce.SituacaoEnvioCancelamento = SituacoesEnvioCancelamentoNFCe.EnviadoEmContingencia;
            nfce.SituacaoAutorizacaoCancelamento = SituacoesAutorizacaoCancelamentoNFCe.Pendente;
          }
          else
          {
            nfce.SituacaoEnvioCancelamento = SituacoesEnvioCancelamentoNFCe.Processado;
            nfce.SituacaoAutorizacaoCancelamento = SituacoesAutorizacaoCancelamentoNFCe.Autorizado;
          }

          salvarNFCeAposCancelamento(nfce);
        }
        else
        {
          nfce.CodigoRetornoSefazCancelamento = codRetSefaz;
          nfce.SituacaoEnvioCancelamento = SituacoesEnvioCancelamentoNFCe.Processado;
          nfce.SituacaoAutorizacaoCancelamento = SituacoesAutorizacaoCancelamentoNFCe.Rejeitado;

          // The rejection text is cut to 300 characters.
          nfce.DescricaoMotivoRejeicao = Util.SubstringEx(msgErro ?? string.Empty, 300);

          salvarNFCeAposCancelamento(nfce);
        }

        #endregion
      }

      return funcionou;
    }

    /// <summary>
    /// When the number was implicitly voided and the cancellation is authorized, all four states
    /// are set to authorized, the note is marked as cancelled after number reservation, and
    /// salvarNFCe is told the result changed. Only the online branch's final else sets Autorizado,
    /// so that branch is the only one that reaches this rewrite.
    /// </summary>
    static void salvarNFCeAposCancelamento(NFCeDados nota)
    {
      bool resultadoNroAtualizado = false;
      if (nota.ResultadoTratamentoNumero == ResultadosTratamentoNumeroNFCe.InutilizacaoImplicita &&
          nota.SituacaoAutorizacaoCancelamento == SituacoesAutorizacaoCancelamentoNFCe.Autorizado)
      {
        nota.SituacaoEnvioGeracao = SituacoesEnvioGeracaoNFCe.Autorizado;
        nota.SituacaoAutorizacaoGeracao = SituacoesAutorizacaoGeracaoNFCe.Autorizada;
        nota.SituacaoEnvioCancelamento = SituacoesEnvioCancelamentoNFCe.Processado;
        nota.SituacaoAutorizacaoCancelamento = SituacoesAutorizacaoCancelamentoNFCe.Autorizado;
        nota.ResultadoTratamentoNumero = ResultadosTratamentoNumeroNFCe.CanceladaAposNumeroReservado;
        resultadoNroAtualizado = true;
      }

      salvarNFCe(nota, null, null, resultadoNroAtualizado);
    }

    /// <summary>
    /// Does nothing unless text-file printing is on. The access key is printed in bold in groups of
    /// four characters separated by single spaces, with the trailing space removed; a 44-character
    /// key gives 11 groups.
    /// </summary>
    public static void TratarImpressaoComprovanteCancelamentoUsandoArquivoTexto(NFCeDados nfce)
    {
      if (!Sistema.ImpressaoNFCeUsandoArquivoTexto)
        return;

      string txt = string.Empty;

      txt += string.Format("Número NFCe Cancelada: {0:000000000}    Série: {1}", nfce.Numero, nfce.Serie) + "\r\n";
      txt += "      CHAVE DE ACESSO NFCe CANCELADA\r\n";

      string chaveAcesso = "", chaveAcessoLinha = "";

      foreach (char c in (nfce.ChaveAcesso ?? string.Empty).ToCharArray())
      {
        chaveAcessoLinha += c.ToString();
        if (chaveAcessoLinha.Length == 4)
        {
          chaveAcesso += chaveAcessoLinha + " ";
          chaveAcessoLinha = "";
        }
      }
      if (chaveAcesso.Length > 0)
        chaveAcesso = chaveAcesso.Substring(0, chaveAcesso.Length - 1);

      txt += Util.FormatarTextoImpressao(chaveAcesso, FormatacoesTextoImpressao.Negrito);

      string erroImpressao;
      // A print failure is only shown to the user; the method has no result to report it.
      if (!ComunicacaoImpressoraNaoFiscal.ImprimirRelatorioGerencial("CANCELAMENTO NFC-e", txt, out erroImpressao))
      {
        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Houve um erro na impressão do comprovante de cancelamento" + (!Util.IsNullOrTrimEmpty(erroImpressao) ? "\r\n\r\n" + erroImpressao : string.Empty));
      }
    }

    #endregion

    #region Tratamentos para Geração de Arquivos de Contingência

    /// <summary>
    /// Moves the note's files from the pending folder to the rejected-notes folder.
    /// </summary>
    static void moverArquivosContingenciaRejeitados(NFCeDados nota)
    {
      moverArquivosContingencia(nota, pastaArquivosContingenciaOfflineNotasRejeitadas);
    }

    /// <summary>
    /// Moves the note's files from the pending folder to the error folder.
    /// </summary>
    static void moverArquivosContingenciaErro(NFCeDados nota)
    {
      moverArquivosContingencia(nota, pastaArquivosErroContingenciaOffline);
    }

    /// <summary>
    /// Moves only the generation files (.ctg and .ctgParam named by the key) from the deferred
    /// folder back to the pending folder. Nothing happens when the key is blank.
    /// </summary>
    static void recuperarArquivosGeracaoContingenciaEnvioAdiado(string chaveAcesso)
    {
      if (Util.IsNullOrTrimEmpty(chaveAcesso))
        return;

      foreach (string nomeArquivo in obterNomesArquivosContingenciaGeracaoNota(chaveAcesso))
      {
        moverArquivoComTratamentoErro(Path.Combine(pastaArquivosContingenciaOfflineEnvioAdiado, nomeArquivo), Path.Combine(pastaArquivosContingenciaOfflineAguardandoEnvio, nomeArquivo));
      }
    }

    /// <summary>
    /// Moves the cancellation file, named from the number and series, from the deferred folder back
    /// to the pending folder. Nothing happens for a non-positive number or a blank series.
    /// </summary>
    static void recuperarArquivosCancelamentoContingenciaEnvioAdiado(long numero, string serie)
    {
      if (numero <= 0 || Util.IsNullOrTrimEmpty(serie))
        return;

      string nomeArquivo = obterNomeArquivoContingenciaCancelamentoNota(numero, serie);
      moverArquivoComTratamentoErro(Path.Combine(pastaArquivosContingenciaOfflineEnvioAdiado, nomeArquivo), Path.Combine(pastaArquivosContingenciaOfflineAguardandoEnvio, nomeArquivo));
    }

    /// <summary>
    /// Moves the note's files from the pending folder to the deferred folder.
    /// </summary>
    static void moverArquivoContingenciaEnvioAdiado(NFCeDados nota)
    {
      moverArquivosContingencia(nota, pastaArquivosContingenciaOfflineEnvioAdiado);
    }
    #endregion
    /// <summary>
    /// The pending folder is always the source for this overload.
    /// </summary>
    static void moverArquivosContingencia(NFCeDados nota, string pastaDestino)
    {
      moverArquivosContingencia(nota, pastaArquivosContingenciaOfflineAguardandoEnvio, pastaDestino);
    }

    /// <summary>
    /// Creates the destination folder if needed, but not the source. Names whose file is absent are
    /// skipped by moverArquivoComTratamentoErro.
    /// </summary>
    static void moverArquivosContingencia(NFCeDados nota, string pastaOrigem, string pastaDestino)
    {
      List<string> nomesArquivos = obterNomesArquivosContingencia(nota.Numero, nota.Serie, nota.ChaveAcesso);

      if (!Directory.Exists(pastaDestino))
        Directory.CreateDirectory(pastaDestino);

      foreach (string nomeArquivo in nomesArquivos)
      {
        moverArquivoComTratamentoErro(Path.Combine(pastaOrigem, nomeArquivo), Path.Combine(pastaDestino, nomeArquivo));
      }
    }

    /// <summary>
    /// Lists the generation files when a key is present, plus the cancellation file when the number
    /// is positive and a series is present. The list is empty when neither condition holds.
    /// </summary>
    static List<string> obterNomesArquivosContingencia(long numero, string serie, string chaveAcesso)
    {
      List<string> nomesArquivos = new List<string>();

      if (!Util.IsNullOrTrimEmpty(chaveAcesso))
      {
        nomesArquivos.AddRange(obterNomesArquivosContingenciaGeracaoNota(chaveAcesso));
      }

      if (numero > 0 && !Util.IsNullOrTrimEmpty(serie))
      {
        nomesArquivos.Add(obterNomeArquivoContingenciaCancelamentoNota(numero, serie));
      }

      return nomesArquivos;
    }

    static List<string> obterNomesArquivosContingenciaGeracaoNota(string chaveAcesso)
    {
      List<string> nomesArquivos = new List<string>();

      if (!Util.IsNullOrTrimEmpty(chaveAcesso))
      {
        nomesArquivos.Add(chaveAcesso + ".ctg");
        nomesArquivos.Add(chaveAcesso + ".ctgParam");
      }

      return nomesArquivos;
    }

    /// <summary>
    /// This overload deletes the source file if the move keeps failing.
    /// </summary>
    static bool moverArquivoComTratamentoErro(string arquivoOrigem, string arquivoDestino)
    {
      return moverArquivoComTratamentoErro(arquivoOrigem, arquivoDestino, true);
    }

    /// <summary>
    /// Returns false without doing anything when the source file is missing. It tries the move up
    /// to three times, sleeping 200 ms only before each retry, so at most 400 ms are spent waiting.
    /// After the third failure it optionally deletes the source, ignoring any delete error, and
    /// returns false. File.Move throws when the destination already exists, so that case also ends
    /// with the source deleted when the flag is set.
    /// </summary>
    static bool moverArquivoComTratamentoErro(string arquivoOrigem, string arquivoDestino, bool deletarArquivoEmCasoErro)
    {
      if (!File.Exists(arquivoOrigem)) return false;

      int tentativas = 0;
      bool deuErro = false;
      do
      {
        if (tentativas > 0)
          Thread.Sleep(200);

        deuErro = false;
        tentativas++;

        try
        {
          File.Move(arquivoOrigem, arquivoDestino);
        }
        catch
        {
          deuErro = true;
        }
      } while (deuErro && tentativas < 3);

      if (deuErro && deletarArquivoEmCasoErro)
      {
        // Desiste de mover. Deleta o arquivo de origem
        Util.GerarLog(TiposLog.NFCe, string.Format("ERRO: Não conseguiu mover o arquivo {0} para {1}, por isso vai tentar deleta-lo", arquivoOrigem, arquivoDestino));
        try { File.Delete(arquivoOrigem); }
        catch { }
      }

      return !deuErro;
    }

    #region Impressão Danfe

    /// <summary>
    /// Returns silently when no model is chosen. Otherwise it asks the DLL to regenerate the
    /// receipt text and prints it as a reprint; if regeneration fails, it shows an error with any
    /// details.
    /// </summary>
    internal static void ReimprimirDanfeNFCe(Data.Venda venda)
    {
      ModelosImpressaoDanfeNFCe? modeloDanfe = SelecionarModeloImpressaoDanfe(venda, true);

      if (!modeloDanfe.HasValue)
      {
        return;
      }

      CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Reimprimindo comprovante");

      string mensagemErro;

      if (SolicitarRegeracaoTextoDanfe(venda, modeloDanfe.Value, out mensagemErro))
      {
        TratarImpressaoDanfeNFCeUsandoArquivoTexto(reimpressao: true);
        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
      }
      else
      {
        // mensagemErro is never null here, because the callee starts it as an empty string.
        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível reimprimir o comprovante" + (mensagemErro.Length > 0 ? "\r\n\r\nDetalhes:\r\n" + mensagemErro : string.Empty), TiposMensagem.Erro);
      }
    }

    /// <summary>
    /// In text-file printing mode, any earlier formatted file is deleted so that a stale one is not
    /// printed. The method then waits for contingency processing to pause, applies the chosen model
    /// and asks for a reprint by number, series and key. Only a native return of exactly 1 counts
    /// as success.
    /// </summary>
    public static bool SolicitarRegeracaoTextoDanfe(Data.Venda venda, ModelosImpressaoDanfeNFCe modeloDanfe, out string descricaoErro)
    {
      descricaoErro = string.Empty;

      if (Sistema.ImpressaoNFCeUsandoArquivoTexto && File.Exists(Path.Combine(Util.PastaExecutavel, "arquivoFormatado.txt")))
      {
        try { File.Delete(Path.Combine(Util.PastaExecutavel, "arquivoFormatado.txt")); }
        catch { }
      }

      aguardarInterrupcaoTratamentoContingencias();

      if (!configurarModeloImpressaoDanfeSelecionado(modeloDanfe))
        return false;

      NFCeDados nfce = venda.DocumentoFiscal as NFCeDados;

      string chaveAcesso = nfce.ChaveAcesso,
        strNumeroNFCe = nfce.Numero.ToString(),
        strSerie = nfce.Serie;

      Util.GerarLog(TiposLog.NFCe, string.Format("Solicitando regeração de Danfe => Num:{0},Série:{1},Chave:{2}", strNumeroNFCe, strSerie, chaveAcesso), TiposLogComunicacao.Parametro);
      int ret = API_NFCe.iCFReImprimir_NFCe_Daruma(strNumeroNFCe, strSerie, chaveAcesso);

      string msgErro;
      bool funcionou = API_NFCe.TratarRetorno(ret, out msgErro);
      Util.GerarLog(TiposLog.NFCe, string.Format("Ret:{0},Msg:{1}", ret, msgErro ?? "Nenhuma"), TiposLogComunicacao.Retorno);

      if (ret != 1)
      {
        int codRetornoWS;
        obterAvisoErro(out msgErro, out codRetornoWS);

        // An error description is filled in only for a positive code other than 100 with a
        // non-empty message; otherwise the failure returns an empty description.
        if (codRetornoWS > 0 && codRetornoWS != 100 && !Util.IsNullOrTrimEmpty(msgErro))
          descricaoErro = string.Format("{0} - {1}", codRetornoWS, msgErro ?? "Erro desconhecido");
        return false;
      }
      return true;
    }

    #endregion
  }
}
