using System;
using System.IO;

namespace CallaRo.ArrancadorInstalador.Substitutos
{
    // Substituto do programa de instalação que o arrancador embute (Instalador.exe): não instala
    // nada. Mostra o que recebeu do arrancador e devolve o número de argumentos como código de
    // saída, para se ver que o código volta ao chamador.
    internal static class Instalador
    {
        private static int Main(string[] args)
        {
            foreach (string argumento in args)
                Console.WriteLine("argumento: [" + argumento + "]");
            Console.WriteLine("pasta: " + Directory.GetCurrentDirectory());
            Console.WriteLine("EOTB_INSTALADOR_ORIGINAL: " + Environment.GetEnvironmentVariable("EOTB_INSTALADOR_ORIGINAL"));
            Console.WriteLine("EOTB_INSTALADOR_PID: " + Environment.GetEnvironmentVariable("EOTB_INSTALADOR_PID"));
            return args.Length;
        }
    }
}
