/*
 * Reads the state of, and opens, a cash drawer attached to the printer. Each call picks its path
 * from ControleECF.Console: when it is true, the call goes directly to the non-fiscal printer;
 * otherwise a fiscal command object is passed to ControleECF.Realizar. Both methods start from a
 * failed RetornoFuncaoGaveta. They set Sucesso only when the chosen path reports success.
 */
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.ImpressoraNaoFiscal;

namespace Melnorel.RenlaZa.Gaveta
{
    public class ConectadaImpressora : IGaveta
    {
        public RetornoFuncaoGaveta VerificarStatus()
        {
            var retorno = new RetornoFuncaoGaveta(false);

            bool statusGaveta_Executado_Sucesso = false;
            // Zero cast to the enum stays as the result whenever the printer's reply cannot be
            // cast below.
            TiposStatusGaveta statusGaveta = (TiposStatusGaveta)0;

            if (ControleECF.Console)
            {
                // The console path counts as successful without checking what the printer call
                // returned.
                statusGaveta_Executado_Sucesso = true;
                statusGaveta = ImpressoraNaoFiscal.ImpressoraNaoFiscal.VerificarEstadoGaveta();
            }
            else
            {
                var verificacaoEstadoGaveta = new VerificacaoEstadoGaveta();
                var resultadoVerificacaoEstadoGaveta = ControleECF.Realizar(verificacaoEstadoGaveta);

                if (resultadoVerificacaoEstadoGaveta.SucessoComando)
                {
                    statusGaveta_Executado_Sucesso = true;

                    // Em algumas impressoras o verificar estado da gaveta não retorna (retorna NULL)
                    try
                    {
                        // A failed cast is swallowed, so the command still counts as successful
                        // and reports the zero state.
                        statusGaveta = (TiposStatusGaveta) verificacaoEstadoGaveta.Resultado;
                    }
                    catch
                    {
                        // Nao faço nada. Para algumas impressoras não há info de estado
                    }
                }
            }

            if (statusGaveta_Executado_Sucesso)
            {
                retorno.Sucesso = true;
                retorno.Resultado = statusGaveta;
            }

            return retorno;
        }

        public RetornoFuncaoGaveta Acionar()
        {
            RetornoFuncaoGaveta retorno = new RetornoFuncaoGaveta(false);

            if (ControleECF.Console)
            {
                ImpressoraNaoFiscal.ImpressoraNaoFiscal.AcionarGaveta();
                retorno.Sucesso = true;
            }
            else
            {
                RetornoECF retornoAcaoGaveta = ControleECF.Realizar(new AcaoGaveta());

                retorno.Sucesso = retornoAcaoGaveta.SucessoComando;
            }

            return retorno;
        }
    }
}
