/*
 * Runs the built launcher under mono against a fake Mono registry and home in temporary folders,
 * with .NET 4.8 and PowerShell 5.1 already recorded. It then checks the embedded installer's
 * output and exit code, that the temp folder stays empty and that the RunOnce entry is gone. Valor
 * writes each registry value as a values.xml file, and PastaTemporaria gives each folder a fresh
 * GUID name.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CallaRo.ArrancadorInstalador.Testes
{
    public class ArranqueTestes
    {
        // Com o .NET 4.8 e o PowerShell 5.1 no registo, o arrancador corre o instalador embutido
        // (o substituto) com os seus argumentos e devolve o código dele.
        [Fact]
        public void ComTudoInstaladoCorreOInstaladorEDevolveOCodigo()
        {
            string registo = PastaTemporaria(), casa = PastaTemporaria(), temp = PastaTemporaria();
            // Seeds the current user's RunOnce under HOME with the launcher's entry, so the last
            // assertion can show that the run removes it; the returned values.xml path is read
            // back at the end.
            string runOnce = Valor(casa, @".mono/registry/CurrentUser/software/microsoft/windows/currentversion/runonce", Programa.NomeRunOnce, "string", "x");
            Valor(registo, "LocalMachine/software/microsoft/net framework setup/ndp/v4/full", "Release", "int", "528040");
            Valor(registo, "LocalMachine/software/microsoft/powershell/3/powershellengine", "PowerShellVersion", "string", "5.1");
            string exe = typeof(Programa).Assembly.Location;

            // The arguments a, "b c", an empty one and d"e check that spaces, empty strings and
            // escaped quotes reach the installer as four separate arguments, which is also why the
            // expected exit code is 4.
            var arranque = new ProcessStartInfo("mono", "\"" + exe + "\" a \"b c\" \"\" \"d\\\"e\"");
            arranque.UseShellExecute = false;
            arranque.RedirectStandardOutput = true;
            arranque.EnvironmentVariables["MONO_REGISTRY_PATH"] = registo;
            arranque.EnvironmentVariables["HOME"] = casa;
            arranque.EnvironmentVariables["TMPDIR"] = temp;
            string saida;
            int codigo;
            using (Process processo = Process.Start(arranque))
            {
                // Reading all output before WaitForExit avoids a deadlock if the child fills the
                // redirected pipe.
                saida = processo.StandardOutput.ReadToEnd();
                processo.WaitForExit();
                codigo = processo.ExitCode;
            }

            string pasta = Path.GetDirectoryName(exe);
            // The comparison stops at the PID line, whose value changes on each run; the folder is
            // the launcher's own directory and the original path is the launcher executable.
            Assert.Equal(String.Format("argumento: [a]\nargumento: [b c]\nargumento: []\nargumento: [d\"e]\npasta: {0}\nEOTB_INSTALADOR_ORIGINAL: {1}\n", pasta, exe),
                saida.Substring(0, saida.IndexOf("EOTB_INSTALADOR_PID")));
            Assert.Equal(4, codigo);
            Assert.Empty(Directory.GetFileSystemEntries(temp));
            Assert.DoesNotContain(Programa.NomeRunOnce, File.ReadAllText(runOnce));
        }

        static string PastaTemporaria()
        {
            string pasta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            return pasta;
        }

        // Escreve um valor no formato do registo do Mono (uma pasta por chave, values.xml).
        static string Valor(string raiz, string chave, string nome, string tipo, string valor)
        {
            string pasta = Path.Combine(raiz, chave);
            Directory.CreateDirectory(pasta);
            string ficheiro = Path.Combine(pasta, "values.xml");
            File.WriteAllText(ficheiro, String.Format("<values><value name=\"{0}\" type=\"{1}\">{2}</value></values>", nome, tipo, valor));
            return ficheiro;
        }
    }
}
