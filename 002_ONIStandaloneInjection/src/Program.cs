/*
 * Entry point that runs the assembly injection once and ignores any command-line arguments.
 */
namespace ONIStandaloneInjection
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            InjectionAssemblyCSharp injectionAssemblyCSharp = new InjectionAssemblyCSharp();
            injectionAssemblyCSharp.Injection();
        }
    }
}
