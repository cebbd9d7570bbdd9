/*
 * Lists the pumps cached as available at this PDV as FuelPump entries carrying their product and
 * price. Pumps whose tank holds fuel get type "C", priced from the fuel's current price. Tanks
 * holding a product get type "M", with its cash price and barcodes. As a side effect, the shared
 * Sistema.UltimoCaixa is reloaded for the terminal's PDV number.
 */
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.POSWiFi.Business.SmartPOS;
using Sistema = Melnorel.RenlaZa.Business.Sistema;
using Caixa = Melnorel.RenlaZa.Business.Caixa;
using Combustivel = Melnorel.RenlaZa.Business.Combustivel;
using Bico = Melnorel.RenlaZa.Data.Bico;

namespace Melnorel.RenlaZa.POSWiFi.Business.Services
{
    public class BicoService
    {
        public IList<FuelPump> ObterBicosDisponiveisSmartPOS()
        {
            List<Bico> bicos = CacheDados.ListaBicosDisponiveisParaVendaNestePDV;

            // Returns null rather than an empty list when no pump is cached.
            if (Util.IsNullOrEmpty(bicos))
                return null;

            List<FuelPump> fuelPumps = new List<FuelPump>();
            // This is a write to static shared state, done once per call before the loop.
            Sistema.UltimoCaixa = Caixa.RecuperarUltimoCaixa((short)ControladorSmartPOS.NumeroPDV, true);
            foreach (var item in bicos)
            {
                FuelPump fuelPump = new FuelPump();
                fuelPump.Product = new Product();
                fuelPump.Id = item.Id.ToString();
                // Manual is true only when the profile value reads "n" in either case. It is read
                // again for every pump.
                fuelPump.Manual = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.HabilitaAcionamentoBicoManualmente).ToLower() == "n";
                // Fuel wins when a tank has both fuel and a product. A tank with neither still
                // adds a pump carrying only Id, Manual and an empty Product.
                if (item.Tanque.Combustivel != null)
                {
                    fuelPump.Name = item.Tanque.Combustivel.Abreviacao;

                    fuelPump.Product.Id = item.Tanque.Combustivel.Id;
                    fuelPump.Product.Code = item.Tanque.Combustivel.Id.ToString();
                    fuelPump.Product.Name = item.Tanque.Combustivel.Descricao;
                    fuelPump.Product.Shortname = item.Tanque.Combustivel.Abreviacao;
                    fuelPump.Product.Unit = item.Tanque.Combustivel.Tipo.SiglaUnidadeMedida;
                    PrecoCombustivel precoCombustivel = Combustivel.RecuperarPrecoVigente(item.Tanque.Combustivel);
                    // The pump turns the current fuel price into its own unit price through
                    // ObterPrecoUnitario.
                    fuelPump.Product.UnitPrice = item.ObterPrecoUnitario(precoCombustivel);
                    fuelPump.Product.Type = "C";
                }
                else if (item.Tanque.Produto != null)
                {
                    fuelPump.Name = item.Tanque.Produto.DescricaoAbreviada;

                    fuelPump.Product.Id = item.Tanque.Produto.Id;
                    fuelPump.Product.Code = item.Tanque.Produto.Id.ToString();
                    string codigoGtin = string.Empty;
                    List<string> codigosBarrasExtra = new List<string>();
                    if (!Util.IsNullOrEmpty(item.Tanque.Produto.CodigosBarras))
                    {
                        // The first code marked GTIN becomes Barcode, and every code with a
                        // different value goes to Barcodes. Codes A(GTIN), B and C give Barcode A
                        // and Barcodes [B, C]. With no GTIN, Barcode is empty and all codes become
                        // extras.
                        if (item.Tanque.Produto.CodigosBarras.Any(c => c.PadraoGTIN))
                        {
                            codigoGtin = item.Tanque.Produto.CodigosBarras.First(c => c.PadraoGTIN).CodigoBarra;
                        }
                        codigosBarrasExtra = item.Tanque.Produto.CodigosBarras.Where(c => c.CodigoBarra != codigoGtin).Select(c => c.CodigoBarra).ToList();
                    }
                    fuelPump.Product.Barcode = codigoGtin;
                    fuelPump.Product.Barcodes = codigosBarrasExtra;
                    fuelPump.Product.Name = item.Tanque.Produto.Descricao;
                    // Falls back to the full description when the short one is blank.
                    fuelPump.Product.Shortname = (!Util.IsNullOrTrimEmpty(item.Tanque.Produto.DescricaoAbreviada)) ? item.Tanque.Produto.DescricaoAbreviada : item.Tanque.Produto.Descricao;
                    fuelPump.Product.Unit = item.Tanque.Produto.SiglaUnidadeMedidaTributariaVenda;
                    // A missing cash price is sent as 0.
                    fuelPump.Product.UnitPrice = item.Tanque.Produto.PrecoVendaVista.GetValueOrDefault();
                    fuelPump.Product.Type = "M";
                }
                fuelPumps.Add(fuelPump);
            }
            return fuelPumps;
        }
    }
}
