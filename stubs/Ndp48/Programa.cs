using System;
using Microsoft.Win32;

namespace CallaRo.ArrancadorInstalador.Substitutos
{
    // Substituto do instalador do .NET Framework 4.8 da Microsoft: não instala nada. Sai com o
    // código dado em NDP48_CODIGO (0 quando não há) e, quando esse código é de sucesso, grava o
    // Release 528040 no registo (o do Mono, onde MONO_REGISTRY_PATH aponta).
    internal static class Ndp48
    {
        private static int Main(string[] args)
        {
            Console.WriteLine("ndp48 " + String.Join(" ", args));
            string texto = Environment.GetEnvironmentVariable("NDP48_CODIGO");
            int codigo = String.IsNullOrEmpty(texto) ? 0 : Int32.Parse(texto);
            if (codigo == 0 || codigo == 1641 || codigo == 3010)
            {
                using (RegistryKey chave = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                    chave.SetValue("Release", 528040);
            }
            return codigo;
        }
    }
}
