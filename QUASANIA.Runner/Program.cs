/*
 * Starts a Worker, then waits for any key before Main returns.
 */
using QUASANIA.Server;

namespace QUASANIA.Runner
{
    internal class Program
    {
        private static void Main()
        {
            new Worker().Start();
            System.Console.ReadKey();
        }
    }
}
