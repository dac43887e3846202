/*
 * Hands process startup to PowerShell's unmanaged entry point.
 */
namespace DalmeVia.Ps
{
    static class Program
    {
        /// <summary>
        /// Start's result becomes the process exit code.
        /// </summary>
        static int Main(string[] args) => Microsoft.PowerShell.UnmanagedPSEntry.Start(args, args.Length);
    }
}
