/*
 * Stores, replaces or deletes the image bound to a setting inside the caller's NHibernate session,
 * and reads a setting's stored value. tratarGravacaoImagem parses size limits from
 * DadosAdicionais, checks the file against them, and saves it under an Id taken from
 * TipoArquivoImagem. Any failure adds a reason to MensagensValidacaoParametros and returns false.
 * ObterValorPerfil loads the setting with its values joined in, returns the first value or the
 * default, and clears the session in every case.
 */
using System;
using System.IO;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    public partial class Perfil
    {
        private static bool tratarGravacaoImagem(NHibernate.ISession sessao, PerfilGenerico perfil, string caminhoImagem)
        {
            var valido = true;

            if (File.Exists(caminhoImagem))
            {
                var dimmImagem = perfil.DadosAdicionais.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                if (dimmImagem.Length == 0) dimmImagem = new[] { "0", "0" };

                if (Util.ValidarDimensoesImagem(caminhoImagem, Util.ToInt32(dimmImagem[0]), dimmImagem.Length > 1 ? Util.ToInt32(dimmImagem[1]) : 0))
                {
                    var imagem = Util.ImagemParaBinario(caminhoImagem);

                    if (imagem != null && imagem.Length != 0)
                    {
                        // The Id is fixed to the image type, so each type has one row. An existing
                        // row is reused and overwritten.
                        var imagemDb = DAO.RecuperarUnico<Imagem>((int)perfil.TipoArquivoImagem) ?? new Imagem();
                        imagemDb.Id = (int)perfil.TipoArquivoImagem;
                        imagemDb.Descricao = Util.GetDescription(perfil.TipoArquivoImagem);

                        imagemDb.Arquivo = imagem;
                        sessao.SaveOrUpdate(imagemDb);
                    }
                    else
                    {
                        valido = false;
                        MensagensValidacaoParametros.Add($"{ObterCodigoUnicoPerfil(perfil)} - {perfil.Descricao}" + $"\r\nMotivo: Ocorreu um erro durante a gravação.");
                    }
                }
                else
                {
                    valido = false;
                    MensagensValidacaoParametros.Add($"{ObterCodigoUnicoPerfil(perfil)} - {perfil.Descricao}" + $"\r\nMotivo: Dimensões do arquivo selecionado excedem os limites.");
                }
            }
            else
            {
                // A missing file only removes the stored image when the path is blank. A nonblank
                // path to a missing file changes nothing and still returns true.
                if (Util.IsNullOrTrimEmpty(caminhoImagem))
                {
                    var imagemDb = DAO.RecuperarUnico<Imagem>((int)perfil.TipoArquivoImagem);
                    if (imagemDb != null) sessao.Delete(imagemDb);
                }
            }

            return valido;
        }

        /// <summary>
        /// Retorna o valor do perfil informado.
        /// </summary>
        public static object ObterValorPerfil(PerfisLogicos id)
        {
            var sessao = Sistema.Sessao;

            try
            {
                var query = Sistema.Sessao.CreateCriteria<PerfilGenerico>().SetFetchMode("Valores", NHibernate.FetchMode.Join);
                query.Add(Restrictions.IdEq(id));

                var res = query.UniqueResult<PerfilGenerico>();
                res = DAO.UnproxyTree<PerfilGenerico>(res);

                if (res == null) return null;
                // Only the first entry of Valores is used. An empty collection falls back to
                // ValorPadrao.
                return Util.IsNullOrEmpty(res.Valores) ? res.ValorPadrao : res.Valores.First().Valor;
            }
            catch (Exception ex)
            {
                // Errors are only written to the console, and the method then returns null.
                // Callers therefore cannot tell a failure from a missing setting.
                Console.WriteLine(Util.GetExceptionDetails(ex));
            }
            finally
            {
                DAO.LimparSessaoAcessoBancoDados(sessao);
            }

            return null;
        }
    }
}
