/*
 * Serves point-of-sale terminals with customer lookups. ObterClientesSmartPOS turns a search text
 * into a page of active, unrestricted customers, or, for an unknown company tax number, a newly
 * inserted walk-in record. PreencherCustomerResponse then maps that result into the terminal's
 * response, with paging. ConsultarClienteRestricaoCredito finds one person by tax number, name,
 * code or plate and reports its credit and each driver's limit, using a stored procedure for the
 * per-driver balance. The driver and vehicle queries each pair with a Preencher method that maps
 * entities to response items, and ValidarClienteVenda checks and saves company buyer data before a
 * sale, all through the shared NHibernate session Sessao.
 */
using AMS.Profile;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.POSWiFi.Business.Controllers;
using Melnorel.RenlaZa.POSWiFi.Business.SmartPOS;
using Newtonsoft.Json;
using NHibernate.Criterion;
using NHibernate.Type;
using System;
using System.Collections.Generic;
using System.Linq;
using static Melnorel.RenlaZa.Business.Sistema;

namespace Melnorel.RenlaZa.POSWiFi.Business.Services
{
    using Business = Melnorel.RenlaZa.Business;

    /// <summary>
    /// Keeps no fields of its own; each method reads and writes only through Sessao and the
    /// Business helpers.
    /// </summary>
    public class ClienteService
    {
        /// <summary>
        /// Sets at most one of clientes or clienteAvulso per search. qtdeRegistros is only counted
        /// for the blank and name searches and stays 0 otherwise, which makes
        /// PreencherCustomerResponse report no next page. pagina is one-based.
        /// </summary>
        public void ObterClientesSmartPOS(ref IList<Cliente> clientes, ref ClienteAvulso clienteAvulso, string pesquisa, int pagina, int limite, out int qtdeRegistros)
        {
            qtdeRegistros = 0;

            if (Util.IsNullOrTrimEmpty(pesquisa))
            {
                // Blank search: the count and the page are separate queries with the same filter,
                // so a change to one filter must be repeated in the other to keep NextPage right.
                qtdeRegistros = Sessao.QueryOver<Cliente>()
                                    .Where(c => c.Ativo == true && c.Classe == 1 && c.Restricao == false)
                                    .Select(Projections.RowCount()).FutureValue<int>().Value;

                // Skip uses the one-based page: page 3 with limite 20 skips 40 rows and takes rows
                // 41 to 60.
                clientes = Sessao.QueryOver<Cliente>()
                                    .Where(c => c.Ativo == true && c.Classe == 1 && c.Restricao == false)
                                    .Skip((pagina - 1) * limite).Take(limite)
                                    .List().ToList();
            }
            else
            {
                //Pesquisar Cliente pelo CPF/CNPJ 
                if (Util.CNPJValido(pesquisa) || Util.CPFValido(pesquisa))
                {
                    // A valid CPF or CNPJ is matched to a registered customer first. Only a valid
                    // CNPJ with no match goes on to the online lookup, so an unknown CPF leaves
                    // both outputs as passed in.
                    Cliente buscarCliente = Business.Cliente.RecuperarPorCPF_CNPJ(pesquisa);

                    if (buscarCliente != null)
                    {
                        clientes = new List<Cliente>();
                        clientes.Add(buscarCliente);
                    }
                    else
                    {
                        if (Util.CNPJValido(pesquisa))
                        {
                            // The walk-in record is created before the lookup, so it is inserted
                            // even when ApiCNPJ.ConsultaCNPJ returns null or a non-OK status; in
                            // that case only NumeroCPFCNPJ is filled.
                            clienteAvulso = new ClienteAvulso();

                            Data.ApiCNPJ_Json_Classes.ApiCNPJResponse apiCNPJResponse = Business.ApiCNPJ.ConsultaCNPJ(pesquisa);
                            if (apiCNPJResponse != null && apiCNPJResponse.StatusRetCode == System.Net.HttpStatusCode.OK)
                            {
                                // Each text field is cut to a fixed maximum: name 50, street 70,
                                // number 10, complement 10, district 30. Math.Min keeps Substring
                                // in range, so a 35-character name passes unchanged and an
                                // 80-character one keeps its first 50.
                                clienteAvulso.Nome = apiCNPJResponse.Company.Name.Substring(0, Math.Min(apiCNPJResponse.Company.Name.Length, 50));
                                clienteAvulso.Logradouro = apiCNPJResponse.Address.Street.Substring(0, Math.Min(apiCNPJResponse.Address.Street.Length, 70));
                                clienteAvulso.Numero = apiCNPJResponse.Address.Number.Substring(0, Math.Min(apiCNPJResponse.Address.Number.Length, 10));
                                clienteAvulso.Complemento = apiCNPJResponse.Address.Details != null ? apiCNPJResponse.Address.Details.Substring(0, Math.Min(apiCNPJResponse.Address.Details.Length, 10)) : "";
                                clienteAvulso.Bairro = apiCNPJResponse.Address.District.Substring(0, Math.Min(apiCNPJResponse.Address.District.Length, 30));
                                // Keeps only the digits of the zip and stores them as an integer,
                                // so formatting such as a hyphen is dropped.
                                clienteAvulso.CEP = int.Parse(Util.ExtraiNumericos(apiCNPJResponse.Address.Zip));
                                clienteAvulso.TipoPessoa = "J";

                                // The municipality value loses its first two characters before it
                                // is read as a number and looked up together with the state; if no
                                // city matches, Cidade stays unset.
                                Cidade cidade = Business.CidadePais.RecuperarCidadePorCodigoIBGE(Util.ToInt32(apiCNPJResponse.Address.Municipality.Substring(2)), apiCNPJResponse.Address.State);
                                if (cidade != null)
                                    clienteAvulso.Cidade = cidade;
                            }

                            // Set after the lookup block so the searched tax number is stored
                            // whether or not the lookup succeeded.
                            clienteAvulso.NumeroCPFCNPJ = pesquisa;

                            List<ComandoBD> comandos = new List<ComandoBD>();
                            // PreencherCustomerResponse later sends this record's Id to the
                            // terminal as ClienteAvulsoID, and ValidarClienteVenda uses that ID to
                            // load the record again.
                            comandos.Add(new ComandoBD(clienteAvulso, TipoComandoBD.Insert));

                            Business.DAO.ExecutarComandosTransacionados(comandos);
                        }
                    }
                }
                else
                {
                    // Text that Util.ToInt32 cannot convert falls back to -1 and is treated as a
                    // name; numeric text is taken as an ID or customer code.
                    if (Util.ToInt32(pesquisa, -1) == -1)
                    {
                        // Name search: the text is uppercased and matched anywhere in Nome, with
                        // the same count-then-page pair as the blank search so the totals and
                        // pages agree.
                        qtdeRegistros = Sessao.QueryOver<Cliente>()
                                        .Where(c => c.Ativo == true && c.Classe == 1 && c.Restricao == false)
                                        .WhereRestrictionOn(e => e.Nome).IsLike(pesquisa.ToUpper(), MatchMode.Anywhere)
                                        .Select(Projections.RowCount()).FutureValue<int>().Value;

                        clientes = Sessao.QueryOver<Cliente>()
                                        .Where(c => c.Ativo == true && c.Classe == 1 && c.Restricao == false)
                                        .WhereRestrictionOn(e => e.Nome).IsLike(pesquisa.ToUpper(), MatchMode.Anywhere)
                                        .Skip((pagina - 1) * limite).Take(limite)
                                        .List().ToList();
                    }
                    else
                    {
                        // A number may match one customer by ID and another by code. For example,
                        // searching 15, where customer ID 15 has code 30 and the customer with
                        // code 15 has ID 8, returns ID 15 first, then ID 8. When both lookups land
                        // on the same record, it is listed once.
                        clientes = new List<Cliente>();
                        if (Business.Cliente.RecuperarPorId(Util.ToInt32(pesquisa)) != null)
                        {
                            //pesquisa por ID
                            if (Business.Cliente.RecuperarPorCodigo(Util.ToInt32(pesquisa)) == null || Business.Cliente.RecuperarPorCodigo(Util.ToInt32(pesquisa)).Id != Business.Cliente.RecuperarPorId(Util.ToInt32(pesquisa)).Id)
                            {
                                clientes.Add(Business.Cliente.RecuperarPorId(Util.ToInt32(pesquisa)));
                                clientes.Add(Business.Cliente.RecuperarPorCodigo(Util.ToInt32(pesquisa)));
                            }
                            else
                                clientes.Add(Business.Cliente.RecuperarPorCodigo(Util.ToInt32(pesquisa)));                            
                        }
                        else
                        {
                            // With no ID match, whatever the code lookup returns is added as is,
                            // which may be null; PreencherCustomerResponse skips null entries.
                            clientes.Add(Business.Cliente.RecuperarPorCodigo(Util.ToInt32(pesquisa)));
                        }

                    }
                }

                // The plate fallback runs only when nothing was found and the text has at most
                // seven characters; valid CPF and CNPJ values are longer, so the tax-number path
                // never reaches it.
                if ((Util.IsNullOrEmpty(clientes) && (pesquisa.Length <= 7)))
                {
                    clientes = new List<Cliente>();

                    // The plate must match exactly after uppercasing. The owner must itself be an
                    // active, unrestricted customer, and is then reloaded as the only entry of the
                    // fresh list.
                    Veiculo veiculo = Sessao.QueryOver<Veiculo>().Where(v => v.Placa == pesquisa.ToUpper()).SingleOrDefault();
                    if (veiculo != null && veiculo.Pessoa != null && veiculo.Pessoa.Ativo && veiculo.Pessoa.Classe == (int)Data.Enum.TiposEntidade.Cliente && !veiculo.Pessoa.Restricao)
                    {
                        Cliente cliente = Business.Cliente.RecuperarPorId(veiculo.Pessoa.Id, true);

                        if (cliente != null)
                            clientes.Add(cliente);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the response from what ObterClientesSmartPOS filled: registered customers first,
        /// then the walk-in record if any, then the paging fields. Either input may be null.
        /// </summary>
        public CustomerResponse PreencherCustomerResponse(IList<Cliente> clientes, ClienteAvulso clienteAvulso, int qtdeRegistros, int pagina, int limite)
        {
            CustomerResponse customerResponse = new CustomerResponse();

            customerResponse.Customers = new List<Customer>();

            if (clientes != null)
            {
                foreach (Cliente cliente in clientes)
                {
                    if (cliente != null)
                    {
                        // Nickname is the name up to its first space: JOAO DA SILVA gives JOAO,
                        // and a one-word name is used whole.
                        int index = cliente.Nome.IndexOf(" ");

                        // Address fields come from EnderecoPrincipal and fall back to empty
                        // strings when there is no main address or city; a zero CEP also gives an
                        // empty zip. IsRequiredNFE is true only for a valid CNPJ while the cached
                        // ObrigarNFeClientePJ setting is on.
                        customerResponse.Customers.Add(new Customer
                        {
                            Id = cliente.Id,
                            Code = cliente.Codigo,
                            Name = cliente.Nome,
                            Nickname = !Util.IsNullOrTrimEmpty(cliente.Nome) ? cliente.Nome.Substring(0, index < 0 ? cliente.Nome.Length : index) : "",
                            Cpf = cliente.NumeroCPFCNPJ,
                            Address = cliente.EnderecoPrincipal != null ? cliente.EnderecoPrincipal.Logradouro : "",
                            AddressNumber = cliente.EnderecoPrincipal != null ? cliente.EnderecoPrincipal.Numero : "",
                            AddressComplement = cliente.EnderecoPrincipal != null ? cliente.EnderecoPrincipal.Complemento : "",
                            Neighborhood = cliente.EnderecoPrincipal != null ? cliente.EnderecoPrincipal.Bairro : "",
                            City = cliente.EnderecoPrincipal != null && cliente.EnderecoPrincipal.Cidade != null ? cliente.EnderecoPrincipal.Cidade.Nome : "",
                            State = cliente.EnderecoPrincipal != null && cliente.EnderecoPrincipal.Cidade != null ? cliente.EnderecoPrincipal.Cidade.UF : "",
                            ZipCode = cliente.EnderecoPrincipal != null && cliente.EnderecoPrincipal.CEP > 0 ? Util.FormatarCEP(cliente.EnderecoPrincipal.CEP.ToString()) : "",
                            ExtraInfo = new ExtraInfoCustomer { IsRequiredNFE = Util.CNPJValido(cliente.NumeroCPFCNPJ) && CacheDados.ObrigarNFeClientePJ },
                            InscEstadual = cliente.NumeroRGIE
                        });
                    }
                }
            }

            if (clienteAvulso != null)
            {
                // The walk-in entry has no Id or Code. Instead, ExtraInfo carries its record Id as
                // ClienteAvulsoID along with the city code, and ValidarClienteVenda relies on that
                // ID.
                customerResponse.Customers.Add(new Customer
                {
                    Name = clienteAvulso.Nome,
                    Cpf = clienteAvulso.NumeroCPFCNPJ,
                    Address = clienteAvulso.Logradouro,
                    AddressNumber = clienteAvulso.Numero,
                    AddressComplement = clienteAvulso.Complemento,
                    Neighborhood = clienteAvulso.Bairro,
                    City = clienteAvulso.Cidade != null ? clienteAvulso.Cidade.Nome : "",
                    State = clienteAvulso.Cidade != null ? clienteAvulso.Cidade.UF : "",
                    ZipCode = clienteAvulso.CEP > 0 ? Util.FormatarCEP(clienteAvulso.CEP.ToString()) : "",
                    ExtraInfo = new ExtraInfoCustomer { IsRequiredNFE = Util.CNPJValido(clienteAvulso.NumeroCPFCNPJ) && CacheDados.ObrigarNFeClientePJ, CodigoIBGECidade = clienteAvulso.Cidade != null ? clienteAvulso.Cidade.Codigo.ToString() : "", ClienteAvulsoID = clienteAvulso.Id },
                    InscEstadual = clienteAvulso.NumeroRGIE
                });
            }

            // The page count rounds up: 45 records with limite 20 gives ceil(2.25) = 3, so page 2
            // gets NextPage 3 and page 3 gets 0. With qtdeRegistros 0, as after a tax-number or
            // code search, NextPage is always 0.
            int count = (int)Math.Ceiling((double)qtdeRegistros / (double)limite);

            if (pagina + 1 <= count)
                customerResponse.NextPage = pagina + 1;
            else
                customerResponse.NextPage = 0;

            // PrevPage is not clamped, so page 1 reports 0, the same value used for no next page.
            customerResponse.PrevPage = pagina - 1;

            return customerResponse;
        }

        /// <summary>
        /// Lists the drivers (Classe 4) linked to the customer through Conveniador, active and
        /// unrestricted only. Without search text they are sorted by name in memory after loading.
        /// A name search uses an uppercased contains match and is returned unsorted.
        /// </summary>
        public List<Conveniado> ConsultaConveniadosPorCliente(int clienteID, string pesquisa)
        {
            List<Conveniado> conveniados = new List<Conveniado>();

            if (Util.IsNullOrTrimEmpty(pesquisa))
                conveniados = Sessao.QueryOver<Conveniado>()
                                    .Where(c => c.Ativo == true && c.Classe == 4 && c.Restricao == false && c.Conveniador.Id == clienteID).List().OrderBy(c => c.Nome).ToList();
            else
                conveniados = Sessao.QueryOver<Conveniado>()
                                    .Where(c => c.Ativo == true && c.Classe == 4 && c.Restricao == false && c.Conveniador.Id == clienteID)
                                    .WhereRestrictionOn(e => e.Nome).IsLike(pesquisa.ToUpper(), MatchMode.Anywhere).List().ToList();

            return conveniados;

        }

        /// <summary>
        /// Maps each driver to its tax number and name, skipping null entries; conveniados must not
        /// be null, since it is enumerated directly.
        /// </summary>
        public List<CustomerDriverResponse> PreencherCustomerDriver(List<Conveniado> conveniados)
        {
            List<CustomerDriverResponse> customerDriverResponse = new List<CustomerDriverResponse>();

            foreach (Conveniado conveniado in conveniados)
            {
                if (conveniado != null)
                {
                    customerDriverResponse.Add(new CustomerDriverResponse
                    {
                        Cpf = conveniado.NumeroCPFCNPJ,
                        Name = conveniado.Nome
                    });
                }
            }

            return customerDriverResponse;
        }

        /// <summary>
        /// Returns null when no active, unrestricted customer or driver matches. Otherwise it
        /// returns a status built from the RestringirVendaNota parameter and the overall credit
        /// state, plus credit totals and one limit per linked driver. pesquisa must not be null,
        /// because it is trimmed first.
        /// </summary>
        public RestricaoCreditoClienteResponse ConsultarClienteRestricaoCredito(string pesquisa)
        {
            pesquisa = pesquisa.Trim();
            string placaVeiculo = string.Empty;
            Pessoa pessoa = new Pessoa();

            RestricaoCreditoClienteResponse retorno = null;

            //Pesquisar Cliente pelo CPF/CNPJ 
            if (Util.CPFValido(pesquisa) || Util.CNPJValido(pesquisa))
            {
                // The tax number is used as a LIKE pattern with no wildcards added, and both
                // customers and drivers qualify; Take(1) keeps the first when both have it.
                pessoa = Sessao.QueryOver<Pessoa>()
                                  .Where(p => p.Ativo == true && p.Restricao == false && (p.Classe == (int)Data.Enum.TiposEntidade.Cliente || p.Classe == (int)Data.Enum.TiposEntidade.Conveniado))
                                  .WhereRestrictionOn(p => p.NumeroCPFCNPJ).IsLike((object)pesquisa)
                                  .Take(1)
                                  .SingleOrDefault();
            }
            else
            {
                if (Util.ToInt32(pesquisa, -1) == -1)
                {
                    // Several names may contain the text; Take(1) keeps the first of them.
                    pessoa = Sessao.QueryOver<Pessoa>()
                                      .Where(p => p.Ativo == true && p.Restricao == false && (p.Classe == (int)Data.Enum.TiposEntidade.Cliente || p.Classe == (int)Data.Enum.TiposEntidade.Conveniado))
                                      .WhereRestrictionOn(p => p.Nome).IsLike(pesquisa.ToUpper(), MatchMode.Anywhere)
                                      .Take(1)
                                      .SingleOrDefault();
                }
                else
                {
                    // Numeric text is looked up only as a customer code here, unlike
                    // ObterClientesSmartPOS, which also tries it as an ID.
                    pessoa = Business.Pessoa.RecuperarClientePorCodigo(Util.ToInt32(pesquisa));
                }
            }

            //se não encontrou, pesquisa por veiculo
            if (pessoa == null && pesquisa.Length <= 7)
            {
                // Only a text no longer than a plate (7) is looked up as one, as in
                // ObterClientesSmartPOS. The plate fallback also accepts a driver as owner and
                // keeps the stored plate. placaVeiculo stays empty otherwise, and is passed to the
                // stored procedure for every driver's balance.
                Veiculo veiculo = Sessao.QueryOver<Veiculo>().Where(v => v.Placa == pesquisa.Trim().ToUpper()).SingleOrDefault();
                if (veiculo != null && veiculo.Pessoa != null && veiculo.Pessoa.Ativo && !veiculo.Pessoa.Restricao && (veiculo.Pessoa.Classe == (int)Data.Enum.TiposEntidade.Cliente || veiculo.Pessoa.Classe == (int)Data.Enum.TiposEntidade.Conveniado))
                {
                    pessoa = Sessao.QueryOver<Pessoa>().Where(p => p.Id == veiculo.Pessoa.Id).SingleOrDefault();
                    placaVeiculo = veiculo.Placa;
                }
            }

            // se não encontrou, retorna nulo
            if (pessoa == null)
                return retorno;

            //se encontrou
            if (pessoa != null)
            {
                // Status has three cases. RestringirVendaNota set to s (any case) with bad credit
                // reports a credit restriction. Good credit reports no restriction whatever the
                // parameter. Bad credit without s reports that credit sales are not allowed; for
                // example, parameter n with SituacaoGeralCreditoOK false gives
                // NaoPermitidoEfetuarVendaPrazoCliente.
                retorno = new RestricaoCreditoClienteResponse();

                //pode vender para o cliente?
                if (pessoa.LerParametro((int)Data.Enum.TiposParametroPessoa.RestringirVendaNota).ToLower() == "s" && !pessoa.SituacaoGeralCreditoOK)
                {
                    retorno.StatusCode = (int)Data.Enum.TiposRetornoSmartpos.ClientePossuiRestricaoCredito;
                    retorno.StatusMessage = "Cliente possui restrição de crédito.";
                }
                else if ((pessoa.LerParametro((int)Data.Enum.TiposParametroPessoa.RestringirVendaNota).ToLower() == "s" && pessoa.SituacaoGeralCreditoOK) || pessoa.SituacaoGeralCreditoOK)
                {
                    retorno.StatusCode = (int)Data.Enum.TiposRetornoSmartpos.ClienteSemRestricaoCredito;
                    retorno.StatusMessage = "Cliente sem restrições de crédito.";
                }
                else if (!pessoa.SituacaoGeralCreditoOK)
                {
                    retorno.StatusCode = (int)Data.Enum.TiposRetornoSmartpos.NaoPermitidoEfetuarVendaPrazoCliente;
                    retorno.StatusMessage = "Não é permitido realizar vendas a prazo para este cliente.";
                }

                retorno.Details = new Details();
                retorno.Details.Account = new Account();
                // Account and CustomerCredit carry the same figures: available is the remaining
                // credit balance, used is the total of open notes, and total is the credit limit
                // parameter, or 0 when none is set.
                retorno.Details.Account.AmountAvailable = pessoa.PosicaoCredito.SaldoCreditoNotasPrazo;
                retorno.Details.Account.AmountUsed = pessoa.PosicaoCredito.ValorTotalNotasEmAberto;
                retorno.Details.Account.TotalAmount = pessoa.ParametroLimiteCreditoPrazo.HasValue ? pessoa.ParametroLimiteCreditoPrazo.GetValueOrDefault() : 0;

                retorno.Details.CustomerCredit = new CustomerCredit();
                retorno.Details.CustomerCredit.Id = pessoa.Id;
                retorno.Details.CustomerCredit.Name = pessoa.Nome;
                retorno.Details.CustomerCredit.AmountAvailable = pessoa.PosicaoCredito.SaldoCreditoNotasPrazo;
                retorno.Details.CustomerCredit.AmountUsed = pessoa.PosicaoCredito.ValorTotalNotasEmAberto;
                retorno.Details.CustomerCredit.TotalAmount = pessoa.ParametroLimiteCreditoPrazo.HasValue ? pessoa.ParametroLimiteCreditoPrazo.GetValueOrDefault() : 0;

                //se possui veiculos?
                List<Conveniado> conveniados = Sessao.QueryOver<Conveniado>()
                                                        .Where(v => v.Conveniador.Id == pessoa.Id)
                                                        .List().ToList();

                // Drivers are loaded by Conveniador alone, with no active or restriction filter,
                // so every linked driver is listed with its own Blocked flag.
                if (!Util.IsNullOrEmpty(conveniados))
                {
                    retorno.Details.Drivers = new List<Driver>();

                    foreach (Conveniado conveniado in conveniados)
                    {
                        // A driver is blocked when its own RestringirVendaNota parameter reads n
                        // (any case) or its overall credit is not OK. BlockedWeekend is always
                        // false, and BlockingReason follows Blocked.
                        Driver driver = new Driver();

                        driver.Id = conveniado.Id;
                        driver.Name = conveniado.Nome;

                        //pode vender para o veiculo
                        if (conveniado.LerParametro((int)Data.Enum.TiposParametroPessoa.RestringirVendaNota).ToLower() == "n" || !conveniado.SituacaoGeralCreditoOK)
                        {
                            driver.Blocked = true;
                        }
                        else
                        {
                            driver.Blocked = false;
                        }

                        driver.BlockedWeekend = false;
                        driver.BlockingReason = !driver.Blocked ? "Cliente sem restrições de crédito." : "Cliente possui restrição de crédito ou está bloqueado para vendas a prazo.";

                        // The driver is added before its Limits are filled; it is the same object,
                        // so the limit added below still appears in the response.
                        retorno.Details.Drivers.Add(driver);

                        Limit limiteCreditoVeiculo = new Limit();
                        driver.Limits = new List<Limit>();

                        // The available amount comes from the stored procedure for this customer,
                        // driver and plate. Used is the driver's remaining balance minus that
                        // figure, rounded to cents and made positive: a balance of 500 and a
                        // result of 320.456 give 179.544, so 179.54. Without a PosicaoCredito,
                        // used stays 0.
                        double saldoLimite = calcularSaldoNotaPrazoConveniador(pessoa.Id, conveniado.Id, placaVeiculo);
                        double usedValue = 0;

                        if (conveniado.PosicaoCredito != null)
                            usedValue = Math.Abs(Math.Round(conveniado.PosicaoCredito.SaldoCreditoNotasPrazo - saldoLimite, 2));

                        // Only money limits are reported, with TypeName from the driver's Prazo
                        // description; the liter fields are always zero.
                        limiteCreditoVeiculo.TypeName = conveniado.Prazo.Descricao;
                        limiteCreditoVeiculo.AmountAvailable = saldoLimite;
                        limiteCreditoVeiculo.AmountUsed = usedValue;
                        limiteCreditoVeiculo.TotalAmount = conveniado.ParametroLimiteCreditoPrazo.HasValue ? conveniado.ParametroLimiteCreditoPrazo.GetValueOrDefault() : 0;
                        limiteCreditoVeiculo.LitersAvailable = 0;
                        limiteCreditoVeiculo.LitersUsed = 0;
                        limiteCreditoVeiculo.TotalLiters = 0;

                        driver.Limits.Add(limiteCreditoVeiculo);
                    }
                }
            }

            return retorno;
        }

        /// <summary>
        /// Runs SP_CALCULA_SALDO_CREDITO for today with the driver credit type and returns its
        /// saldo_NP column. The IDs and the yyyy-MM-dd date are formatted into the SQL text, while
        /// the plate is bound as the placa parameter, so an empty plate is sent as an empty string.
        /// </summary>
        private static double calcularSaldoNotaPrazoConveniador(int idCliente, int idConveniador, string placaVeiculo)
        {
            Data.Enum.TiposEntidadeCredito tipoCredito = Data.Enum.TiposEntidadeCredito.Conveniado;
            string cmd = string.Format("SELECT saldo_NP FROM SP_CALCULA_SALDO_CREDITO ({0}, {1}, {2}, :placa, '{3:yyyy-MM-dd}')", (short)tipoCredito, idCliente, idConveniador, DateTime.Today);
            var query = Sessao.CreateSQLQuery(cmd);
            query.SetString("placa", placaVeiculo);
            object r = query.UniqueResult();
            // The as double? cast yields 0 when the column comes back null or as any type other
            // than a boxed double.
            double result = r as double? ?? 0;

            return result;
        }

        /// <summary>
        /// Returns the vehicles of an active, unrestricted customer or driver; an unknown or
        /// blocked ID gives an empty list rather than null. With a plate, only an exact match after
        /// trimming and uppercasing is returned.
        /// </summary>
        public List<Veiculo> ConsultaVeiculosPorCliente(int clienteID, string placa)
        {
            List<Veiculo> veiculos = new List<Veiculo>();

            Pessoa cliente = Sessao.QueryOver<Pessoa>().Where(p => p.Ativo == true && (p.Classe == (int)Data.Enum.TiposEntidade.Conveniado || p.Classe == (int)Data.Enum.TiposEntidade.Cliente) && p.Restricao == false && p.Id == clienteID).SingleOrDefault();
            if (cliente == null)
                return veiculos;
            else
            {
                if (Util.IsNullOrTrimEmpty(placa))
                    veiculos = Sessao.QueryOver<Veiculo>().Where(v => v.Pessoa.Id == cliente.Id).List().ToList();
                else
                    veiculos = Sessao.QueryOver<Veiculo>().Where(v => v.Pessoa.Id == cliente.Id && v.Placa == placa.Trim().ToUpper()).List().ToList();

                return veiculos;
            }
        }

        /// <summary>
        /// Maps each vehicle to its plate and Marca, skipping null entries; veiculos must not be
        /// null.
        /// </summary>
        public List<CustomerFleetResponse> PreencherCustomerFleet(List<Veiculo> veiculos)
        {
            List<CustomerFleetResponse> customerFleetResponse = new List<CustomerFleetResponse>();

            foreach (Veiculo veiculo in veiculos)
            {
                if (veiculo != null)
                {
                    customerFleetResponse.Add(new CustomerFleetResponse
                    {
                        Plate = veiculo.Placa,
                        Vehicle = veiculo.Marca
                    });
                }
            }

            return customerFleetResponse;
        }

        /// <summary>
        /// Returns true with an empty message when the sale may go ahead; on false, mensagem holds
        /// the reason. Only tax numbers with more than 11 digits after stripping formatting are
        /// checked, so an 11-digit CPF returns true at once.
        /// </summary>
        public bool ValidarClienteVenda(CustomerSaleValidationRequest customerSaleValidation, out string mensagem)
        {
            mensagem = string.Empty;

            if (Util.ExtraiNumericos(customerSaleValidation.Cpf).Length > 11)
            {
                //Verificar se o cliente pj é  obrigatório emitir nfe
                if (CacheDados.ObrigarNFeClientePJ && !customerSaleValidation.ExtraInfo.IsRequiredNFE)
                {
                    mensagem = "Cliente PJ obrigatória emissão de NF-e.";
                    return false;
                }

                //Cliente Avulso
                if (customerSaleValidation.ExtraInfo.ClienteAvulsoID > 0)
                {
                    // The walk-in record created during the lookup is reloaded by the ID the
                    // terminal sent back; if it is not found, the sale is allowed with no further
                    // checks.
                    ClienteAvulso clienteAvulso = Business.ClienteAvulso.RecuperarPorID(customerSaleValidation.ExtraInfo.ClienteAvulsoID);

                    if (clienteAvulso != null)
                    {
                        // Each field the operator may have edited on the terminal is copied onto
                        // the record; each comparison only skips assigning an equal value.
                        if (customerSaleValidation.Name != clienteAvulso.Nome)
                            clienteAvulso.Nome = customerSaleValidation.Name;

                        string inscEstadual = !Util.IsNullOrTrimEmpty(customerSaleValidation.InscEstadual) && Util.ExtraiNumericos(customerSaleValidation.InscEstadual).Length <= 14 ? Util.ExtraiNumericos(customerSaleValidation.InscEstadual) : "";

                        if (inscEstadual != clienteAvulso.NumeroRGIE)
                            clienteAvulso.NumeroRGIE = inscEstadual;

                        if (customerSaleValidation.Cpf != clienteAvulso.NumeroCPFCNPJ)
                            clienteAvulso.NumeroCPFCNPJ = customerSaleValidation.Cpf;

                        // The zip is compared and stored as its digits parsed to an integer, so
                        // the request must carry a zip that contains digits.
                        if (clienteAvulso.CEP != int.Parse(Util.ExtraiNumericos(customerSaleValidation.ZipCode)))
                            clienteAvulso.CEP = int.Parse(Util.ExtraiNumericos(customerSaleValidation.ZipCode));

                        if (clienteAvulso.Logradouro != customerSaleValidation.Address)
                            clienteAvulso.Logradouro = customerSaleValidation.Address;

                        if (clienteAvulso.Numero != customerSaleValidation.AddressNumber)
                            clienteAvulso.Numero = customerSaleValidation.AddressNumber;

                        if (clienteAvulso.Complemento != customerSaleValidation.AddressComplement)
                            clienteAvulso.Complemento = customerSaleValidation.AddressComplement;

                        if (clienteAvulso.Bairro != customerSaleValidation.Neighborhood)
                            clienteAvulso.Bairro = customerSaleValidation.Neighborhood;

                        // The city is looked up again by state and name only when either differs
                        // from the stored one. An unknown pair stops the sale before the update
                        // command is issued.
                        if (clienteAvulso.Cidade == null || clienteAvulso.Cidade.Nome != customerSaleValidation.City || clienteAvulso.Cidade.UF != customerSaleValidation.State)
                        {
                            Cidade novaCidade = Business.CidadePais.RecuperarCidadePorUFNome(customerSaleValidation.State, customerSaleValidation.City);
                            if (novaCidade == null)
                            {
                                mensagem = "Cidade não encontrada.";
                                return false;
                            }

                            clienteAvulso.Cidade = novaCidade;
                        }

                        // Invoice data is checked on the edited record, and the update is sent
                        // through the transactional runner only after this check passes.
                        if (!Business.NotaFiscalEletronica.ValidarDadosClienteEmissaoNFe((object)clienteAvulso))
                        {
                            mensagem = "Dados do cliente estão incompletos para emissão de NF-e";
                            return false;
                        }

                        List<ComandoBD> comandos = new List<ComandoBD>();
                        comandos.Add(new ComandoBD(clienteAvulso, TipoComandoBD.Update));

                        Business.DAO.ExecutarComandosTransacionados(comandos);
                    }
                }
                //Cliente Cadastrado
                else
                {
                    // A registered customer is only reloaded and checked here, never changed.
                    Cliente cliente = Business.Cliente.RecuperarPorId(customerSaleValidation.Id, true);

                    if (!Business.NotaFiscalEletronica.ValidarDadosClienteEmissaoNFe((object)cliente))
                    {
                        mensagem = "Dados do cliente estão incompletos para emissão de NF-e";
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
