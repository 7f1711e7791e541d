/*
 * Checks ReleaseDotNet and TemPowerShell3 against registry keys. Each key is deleted before the
 * cases and again in finally, so a missing key, a good value and a value of the wrong type or form
 * are each tried from a known state.
 */
using Microsoft.Win32;
using Xunit;

namespace CallaRo.ArrancadorInstalador.Testes
{
    // O registo é o do Mono, numa pasta temporária (MONO_REGISTRY_PATH), nunca o da máquina.
    public class DetecaoTestes
    {
        const string ChaveNet = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
        const string ChavePs = @"SOFTWARE\Microsoft\PowerShell\3\PowerShellEngine";

        [Fact]
        public void ReleaseDotNetLeOValorOuDaZero()
        {
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree(ChaveNet, false);
                Assert.Equal(0, Programa.ReleaseDotNet());
                Gravar(ChaveNet, "Release", 528040);
                Assert.Equal(528040, Programa.ReleaseDotNet());
                // A string Release is not read as a number and yields 0, like a missing key.
                Gravar(ChaveNet, "Release", "quatro");
                Assert.Equal(0, Programa.ReleaseDotNet());
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(ChaveNet, false); }
        }

        [Fact]
        public void TemPowerShell3SoComVersao3OuMais()
        {
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree(ChavePs, false);
                Assert.False(Programa.TemPowerShell3());
                Gravar(ChavePs, "PowerShellVersion", "5.1");
                Assert.True(Programa.TemPowerShell3());
                // Version 2.0 is below 3 and cinco does not parse; both give false.
                Gravar(ChavePs, "PowerShellVersion", "2.0");
                Assert.False(Programa.TemPowerShell3());
                Gravar(ChavePs, "PowerShellVersion", "cinco");
                Assert.False(Programa.TemPowerShell3());
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(ChavePs, false); }
        }

        static void Gravar(string chave, string nome, object valor)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(chave))
                k.SetValue(nome, valor);
        }
    }
}
