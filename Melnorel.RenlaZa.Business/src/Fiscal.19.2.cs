/*
 * Gives a fueling record one read-only view over two possible sources, an automation fueling
 * (AbastecimentoAutomacao) and a pending fueling (AbastecimentoPendente). Every getter checks the
 * automation source first and uses the pending one only when the automation source is null, so
 * when both are set the automation values win. When neither is set, each property returns a
 * neutral default (0, null, DateTime.Now, Iniciado or Nenhum) and does not throw. Situacao is the
 * one property that reads only the automation source.
 */
using System;
using System.Xml.Serialization;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.ECF.HAL;
using NHibernate.Criterion;
using Melnorel.RenlaZa.ECF.ACBr;
using Melnorel.RenlaZa.Notificador.Model.NotificacoesSistema;
using Melnorel.RenlaZa.Data.Exceptions;
using Melnorel.RenlaZa.ImpressoraNaoFiscal;
using Melnorel.RenlaZa.Reports.Templates;
using System.Reflection.Emit;
using Melnorel.RenlaZa.ImpressoraNaoFiscal.AvancadasConfiguracoes;

namespace Melnorel.RenlaZa.Business
{
    public partial class Fiscal
    {
        partial class AbastecimentoGenerico
        {
            /// <summary>
            /// Pump number, parsed from the nozzle's AutomacaoPonto text rather than taken from an
            /// id; for example, a point text of "3" gives 3.
            /// </summary>
            public int NumeroBomba
            {
                get
                {
                    if (AbastecimentoAutomacao != null)
                    {
                        // Empty point text returns 0 directly, so Util.ToInt32 is called only on
                        // non-empty text.
                        if (Util.IsNullOrEmpty(AbastecimentoAutomacao.Bico.AutomacaoPonto))
                        {
                            return 0;
                        }
                        else
                        {
                            return Util.ToInt32(AbastecimentoAutomacao.Bico.AutomacaoPonto);
                        }
                    }
                    else if (AbastecimentoPendente != null)
                    {
                        if (Util.IsNullOrEmpty(AbastecimentoPendente.Bico.AutomacaoPonto))
                        {
                            return 0;
                        }
                        else
                        {
                            return Util.ToInt32(AbastecimentoPendente.Bico.AutomacaoPonto);
                        }
                    }

                    return 0;
                }
            }

            /// <summary>
            /// Nozzle number is the nozzle entity's Id, unlike NumeroBomba, which comes from the
            /// automation point text, so the two numbers can differ for the same nozzle.
            /// </summary>
            public int NumeroBico
            {
                get
                {
                    if (AbastecimentoAutomacao != null)
                    {
                        return AbastecimentoAutomacao.Bico.Id;
                    }
                    else if (AbastecimentoPendente != null)
                    {
                        return AbastecimentoPendente.Bico.Id;
                    }

                    return 0;
                }
            }

            /// <summary>
            /// Tank id of the nozzle's tank. It is 0 either when no source is set or when the
            /// chosen source's nozzle has no tank, and callers cannot tell these two cases apart
            /// from the value.
            /// </summary>
            public int NumeroTanque
            {
                get
                {
                    if (AbastecimentoAutomacao != null)
                    {
                        // The tank may be null on a nozzle, so it is checked before reading Id.
                        return AbastecimentoAutomacao.Bico.Tanque == null ? 0 : AbastecimentoAutomacao.Bico.Tanque.Id;
                    }
                    else if (AbastecimentoPendente != null)
                    {
                        return AbastecimentoPendente.Bico.Tanque == null ? 0 : AbastecimentoPendente.Bico.Tanque.Id;
                    }

                    return 0;
                }
            }

            /// <summary>
            /// Meter reading at the start of the fueling, taken from whichever source is active.
            /// </summary>
            public double EncerranteInicial
            {
                get
                {
                    if (AbastecimentoAutomacao != null)
                    {
                        return AbastecimentoAutomacao.EncerranteInicial;
                    }
                    else if (AbastecimentoPendente != null)
                    {
                        return AbastecimentoPendente.EncerranteInicial;
                    }

                    return 0;
                }
            }

            /// <summary>
            /// Meter reading at the end of the fueling. With no source, both readings are 0, so
            /// their difference is also 0.
            /// </summary>
            public double EncerranteFinal
            {
                get
                {
                    if (AbastecimentoAutomacao != null)
                    {
                        return AbastecimentoAutomacao.EncerranteFinal;
                    }
                    else if (AbastecimentoPendente != null)
                    {
                        return AbastecimentoPendente.EncerranteFinal;
                    }

                    return 0;
                }
            }

            /// <summary>
            /// Returns null when neither source is set, so callers must check for null before using
            /// the fuel.
            /// </summary>
            public Combustivel Combustivel
            {
                get
                {
                    if (AbastecimentoAutomacao != null)
                    {
                        return AbastecimentoAutomacao.Combustivel;
                    }
                    else if (AbastecimentoPendente != null)
                    {
                        return AbastecimentoPendente.Combustivel;
                    }

                    return null;
                }
            }

            public DateTime DataHoraAutomacao
            {
                get
                {
                    if (AbastecimentoAutomacao != null)
                    {
                        return AbastecimentoAutomacao.DataHoraAutomacao;
                    }
                    else if (AbastecimentoPendente != null)
                    {
                        return AbastecimentoPendente.DataHoraAutomacao;
                    }

                    // The fallback is the current clock time, so two reads of an empty record can
                    // return different values.
                    return DateTime.Now;
                }
            }

            /// <summary>
            /// Only the automation source carries a status. A record backed only by a pending
            /// fueling, or by nothing, always reports Iniciado.
            /// </summary>
            public SituacoesAbastecimentoAutomacao Situacao
            {
                get
                {
                    if (AbastecimentoAutomacao != null)
                    {
                        return AbastecimentoAutomacao.Situacao;
                    }

                    return SituacoesAbastecimentoAutomacao.Iniciado;
                }
            }

            /// <summary>
            /// Dispensed quantity from the active source, or 0 when there is none.
            /// </summary>
            public double Quantidade
            {
                get
                {
                    if (AbastecimentoAutomacao != null)
                    {
                        return AbastecimentoAutomacao.Quantidade;
                    }
                    else if (AbastecimentoPendente != null)
                    {
                        return AbastecimentoPendente.Quantidade;
                    }

                    return 0;
                }
            }

            public FinalidadesAbastecimento FinalidadeAbastecimento
            {
                get
                {
                    if (AbastecimentoAutomacao != null)
                    {
                        return AbastecimentoAutomacao.Finalidade;
                    }
                    else if (AbastecimentoPendente != null)
                    {
                        return AbastecimentoPendente.Finalidade;
                    }

                    // Nenhum marks a record with no source, so callers can use it to detect that
                    // no purpose is known.
                    return FinalidadesAbastecimento.Nenhum;
                }
            }
        }
    }
}
