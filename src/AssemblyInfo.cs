using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using LanlaZa.ShadeMeasurement;

[assembly: AssemblyCompany("Northwind Labs")]
[assembly: AssemblyProduct("Trios AI")]
[assembly: AssemblyCopyright("Copyright © Northwind Labs 2016")]
[assembly: AssemblyVersion("1.2.0.0")]
[assembly: AssemblyFileVersion("1.2.0.0")]
[assembly: AssemblyTitle("LanlaZa.ShadeMeasurement")]
[assembly: NeutralResourcesLanguage("en-US")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyInfoAttribute("Copyright")]
[assembly: ComVisible(false)]
[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCulture("")]
