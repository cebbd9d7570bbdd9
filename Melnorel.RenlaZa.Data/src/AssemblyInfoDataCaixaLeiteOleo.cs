using System.Reflection;
using System.Runtime.CompilerServices;

// Informações gerais sobre um assembly são controladas por meio do seguinte 
// conjunto de atributos. Altere estes atributos para modificar as informações
// associadas a um assembly.
[assembly: AssemblyTitle("Melnorel.RenlaZa.Data - PAF-LEO")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyProduct("Melnorel.RenlaZa.DataCaixaLeiteOleo")]
[assembly: AssemblyCopyright("Copyright ©  2014")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]
[assembly: AssemblyDelaySign(false)]

[assembly: InternalsVisibleTo("Melnorel.RenlaZa.UnitTest.Data")]
