using System.Reflection;
using System.Runtime.CompilerServices;

// Informações gerais sobre um assembly são controladas por meio do seguinte 
// conjunto de atributos. Altere estes atributos para modificar as informações
// associadas a um assembly.
[assembly: AssemblyTitle("Melnorel.RenlaZa.Data - PAF-ECF")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("Melnorel")]
[assembly: AssemblyProduct("Casah Caixa")]
[assembly: AssemblyCopyright("Copyright ©  2014")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]
[assembly: AssemblyDelaySign(false)]

[assembly: AssemblyVersion("15.1.8.0")]
[assembly: AssemblyFileVersion("15.1.8.0")]
[assembly: InternalsVisibleTo("Melnorel.RenlaZa.UnitTest.Data")]
