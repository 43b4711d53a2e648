// Stand-in for the municipality of Barueri's NFS-e file web service, which can't be had here.
// dotnet run --project stubs/barueri-ws -- http://localhost:8085/
using System;
using System.Threading;

namespace barueri_ws
{
    class Program
    {
        static void Main(string[] args)
        {
            string prefixo = args.Length > 0 ? args[0] : "http://localhost:8085/";
            new ServidorBarueri().Iniciar(prefixo);
            Console.WriteLine("barueri-ws (stand-in) ouvindo em " + prefixo);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
