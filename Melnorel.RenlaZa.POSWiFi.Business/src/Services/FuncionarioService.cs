/*
 * Searches staff for the terminal, attaches each person's card tag and pages the result, and
 * records cash removals and top-ups against the latest till. ObterFuncionariosSmartPOS builds the
 * list, and PreencherEmployeeResponse turns it into one page, calling ObterCartaoFuncionario once
 * per person. Both cash methods load the last till through the shared Sessao and refuse when its
 * shift is closed. Otherwise they save the movement and build a receipt sized to the request's
 * layout columns. The out message is empty on success, and on refusal the response is null.
 */
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.POSWiFi.Business.SmartPOS;
using static Melnorel.RenlaZa.Business.Sistema;
using Funcionario = Melnorel.RenlaZa.Data.Funcionario;
using FuncionarioBusiness = Melnorel.RenlaZa.Business.Funcionario;
using Caixa = Melnorel.RenlaZa.Business.Caixa;
using ContaCorrente = Melnorel.RenlaZa.Business.ContaCorrente;
using CartaoMagnetico = Melnorel.RenlaZa.Data.CartaoMagnetico;

namespace Melnorel.RenlaZa.POSWiFi.Business.Services
{
    public class FuncionarioService
    {
        /// <summary>
        /// An empty search returns the whole list. A valid CPF is looked up by its digits, and any
        /// other text goes to Recuperar. The paging arguments do not affect the search.
        /// </summary>
        public IList<Funcionario> ObterFuncionariosSmartPOS(string pesquisa, int pagina, int limite)
        {
            IList<Funcionario> funcionarios = new List<Funcionario>();
            if (Util.IsNullOrTrimEmpty(pesquisa))
                funcionarios = FuncionarioBusiness.RecuperarLista();
            else
            {

                if (Util.CPFValido(pesquisa))
                {
                    Funcionario funcionarioCPF = FuncionarioBusiness.RecuperarPorCPF(Util.ObterApenasNumeros(pesquisa));
                    if (funcionarioCPF != null)
                        funcionarios.Add(funcionarioCPF);
                }
                else
                {
                    funcionarios = FuncionarioBusiness.Recuperar(pesquisa);
                }

                // If the CPF or text search finds nothing, the text is read as an id, so "42"
                // finds the staff member whose Id is 42. When that also fails, the method returns
                // null rather than an empty list, so callers must check before paging.
                if (Util.IsNullOrEmpty(funcionarios))
                {
                    funcionarios = new List<Funcionario>();
                    Funcionario funcionario = FuncionarioBusiness.RecuperarPorId(Util.ToInt32(pesquisa));
                    if (funcionario != null)
                        funcionarios.Add(funcionario);
                    else
                        funcionarios = null;
                }
            }

            return funcionarios;
        }
        
        public CartaoMagnetico ObterCartaoFuncionario(int funcionarioID)
        {
            // Take(1) keeps a person with several cards down to one row, so SingleOrDefault does
            // not fail. It returns null when the person has no card.
            return Sessao.QueryOver<CartaoMagnetico>()
                .Where(c => c.Pessoa.Id == funcionarioID)
                .Take(1)
                .SingleOrDefault();
        }

        /// <summary>
        /// Cards are looked up for every staff member before the page is cut, so each person costs
        /// one query even if they fall outside the page.
        /// </summary>
        public EmployeeResponse PreencherEmployeeResponse(IList<Funcionario> funcionarios, int pagina, int limite)
        {
            EmployeeResponse employeeResponse = new EmployeeResponse();
            employeeResponse.Employees = new List<Employee>();
            foreach(Funcionario funcionario in funcionarios)
            {
                CartaoMagnetico cartaoMagnetico = ObterCartaoFuncionario(funcionario.Id);

                employeeResponse.Employees.Add(new Employee()
                {
                    Id = funcionario.Id,
                    Code = funcionario.Codigo,
                    Name = funcionario.Nome,
                    Rfid = (cartaoMagnetico != null) ? cartaoMagnetico.NumeroCartao : string.Empty
                });
               
            }

            int totalFuncionarios = employeeResponse.Employees.Count();
            // pagina counts from 1. With 25 staff, limite 10 and pagina 3, the code skips 20 and
            // takes 5.
            employeeResponse.Employees = employeeResponse.Employees.Skip((pagina - 1) * limite).Take(limite).ToList();

            // In the same example, the page count is Ceiling(2.5) = 3, so NextPage is 0 (meaning
            // no next page) and PrevPage is 2. On page 1, PrevPage is 0.
            int numerosPaginas = (int)System.Math.Ceiling((double)totalFuncionarios / (double)limite);
            employeeResponse.NextPage = ((pagina + 1) > numerosPaginas) ? 0 : pagina + 1;
            employeeResponse.PrevPage = pagina - 1;
           
            return employeeResponse;
        }

        public SangriaResponse RealizarSangria(SangriaRequest sangriaRequest, out string mensagem)
        {
            SangriaResponse sangriaResponse = null;
            Sangria sangria = new Sangria();
            sangria.Caixa = Caixa.RecuperarUltimoCaixa(Sessao);
            // The closed-shift check comes before anything is saved, so a refused removal leaves
            // no movement behind.
            if (sangria.Caixa.Status == Data.Enum.TiposStatusCaixa.TurnoFechado)
            {
                mensagem = "Não foi possivel realizar a sangria, Turno Fechado!";

                return sangriaResponse;
            }

            sangria.ContaCorrente = ContaCorrente.RecuperarPrimeiraContaTipoCaixa();
            sangria.DataHoraCPU = System.DateTime.Now;
            // An Id of 0 marks the removal as a new record to save.
            sangria.Id = 0;
            // The movement is booked to the till's current responsible person, not to anyone named
            // in the request.
            sangria.Funcionario = sangria.Caixa.ResponsavelAtual;
            // The request Id selects the withdrawal type, not the movement.
            sangria.TipoRetirada = Caixa.RecuperarTipoRetiradaPorId(sangriaRequest.Id);
            sangria.Observacao = sangriaRequest.Info;
            sangria.Valor = sangriaRequest.Value;            
            
            // Saving comes before the receipt, so the receipt is built from the stored removal.
            Caixa.SalvarMovimentoCaixa(sangria, true);

            mensagem = string.Empty;
            sangriaResponse = new SangriaResponse();
            sangriaResponse.Receipt = Caixa.GerarComprovanteSangriaPosWIFI(sangria, sangriaRequest.LayoutColumns);
            
            return sangriaResponse;
        }

        /// <summary>
        /// Works like RealizarSangria, with the same closed-shift refusal, but sets no withdrawal
        /// type and no Id.
        /// </summary>
        public SuprimentoResponse RealizarSuprimento(SuprimentoRequest suprimentoRequest, out string mensagem)
        {
            SuprimentoResponse suprimentoResponse = null;
            Suprimento suprimento = new Suprimento();
            suprimento.Caixa = Caixa.RecuperarUltimoCaixa(Sessao);
            if (suprimento.Caixa.Status == Data.Enum.TiposStatusCaixa.TurnoFechado)
            {
                mensagem = "Não foi possivel realizar o suprimento, Turno Fechado!";

                return suprimentoResponse;
            }

            suprimento.ContaCorrente = ContaCorrente.RecuperarPrimeiraContaTipoCaixa();
            suprimento.DataHoraCPU = System.DateTime.Now;
            suprimento.Funcionario = suprimento.Caixa.ResponsavelAtual;
            suprimento.Observacao = suprimentoRequest.Info;
            suprimento.Valor = suprimentoRequest.Value;

            Caixa.SalvarMovimentoCaixa(suprimento, true);

            mensagem = string.Empty;
            suprimentoResponse = new SuprimentoResponse();
            suprimentoResponse.Receipt = Caixa.GerarComprovanteSuprimentoPosWIFI(suprimento, suprimentoRequest.LayoutColumns);

            return suprimentoResponse;
        }
    }
}
