using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// As janelas, o registo e as variáveis de ambiente são de todo o processo: um teste de cada vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CallaRo.ArrancadorInstalador.Testes
{
    // A janela corre com os substitutos de stubs/ambiente.sh (descargas, wintrust, instalador do .NET).
    public class JanelaTestes
    {
        const string Net = "Microsoft .NET Framework 4.8";

        [Fact]
        public void MostraUmaLinhaPorComponenteECancelarSaiCom1()
        {
            using (var janela = new JanelaDependencias(true, true))
            {
                var textos = new List<string>();
                janela.Shown += delegate
                {
                    foreach (Control c in janela.Controls) textos.Add((c is LinkLabel ? "link " : "") + c.Text);
                    ((Button)janela.CancelButton).PerformClick();
                };
                Application.Run(janela);

                Assert.Contains("• " + Net, textos);
                Assert.Contains("• Windows Management Framework 5.1 (PowerShell 5.1)", textos);
                Assert.Equal(2, textos.FindAll(delegate(string t) { return t == Textos.T("em_falta"); }).Count);
                Assert.Equal(2, textos.FindAll(delegate(string t) { return t == "link " + Textos.T("link_manual"); }).Count);
                Assert.False(janela.PodeContinuar);
                Assert.Equal(1, janela.CodigoSaida);
            }
        }

        [Fact]
        public void InstaladoSemReinicioSegueParaOInstalador()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", false);
            using (var janela = new JanelaDependencias(true, false))
            {
                Assert.Empty(Instalar(janela, "0"));
                Assert.True(janela.PodeContinuar);
                Assert.Equal(0, janela.CodigoSaida);
                Assert.Equal(Programa.ReleaseNet48, Programa.ReleaseDotNet());
            }
        }

        // No Linux o código de saída de um processo tem 8 bits: o 3010 do instalador não chega a
        // Correr, por isso o fim com reinício é chamado diretamente, como o faz Trabalhar.
        [Fact]
        public void ReinicioPendenteGravaRunOnceESaiCom3010()
        {
            Programa.RemoverRunOnce();
            try
            {
                using (var janela = new JanelaDependencias(true, false))
                {
                    MethodInfo concluir = typeof(JanelaDependencias).GetMethod("Concluir", BindingFlags.NonPublic | BindingFlags.Instance);
                    Assert.Equal(new[] { Textos.T("reiniciar_texto"), Textos.T("reiniciar_depois") },
                        Correr(janela, delegate { concluir.Invoke(janela, new object[] { true }); }));
                    Assert.False(janela.PodeContinuar);
                    Assert.Equal(3010, janela.CodigoSaida);
                    using (RegistryKey chave = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\RunOnce"))
                        Assert.Equal("\"" + Application.ExecutablePath + "\"", chave.GetValue(Programa.NomeRunOnce));
                }
            }
            finally { Programa.RemoverRunOnce(); }
        }

        [Fact]
        public void ErrosDeixamAJanelaUtilizavel()
        {
            string pasta = Environment.GetEnvironmentVariable("PASTA_DESCARGAS");
            string servido = Path.Combine(Path.Combine(pasta, "go.microsoft.com"), "fwlink");
            byte[] assinado = File.ReadAllBytes(servido);
            string manual = "\n\n" + Textos.T("usa_manual");
            try
            {
                Falha("2", String.Format(Textos.T("erro_instalar"), Net, 2) + manual);

                // Um executável sem assinatura: o do próprio arrancador.
                File.Copy(typeof(Programa).Assembly.Location, servido, true);
                Falha("0", String.Format(Textos.T("erro_assinatura"), Net) + manual);

                // Assinado por um certificado que a autoridade revogou e que ainda não expirou.
                File.Copy(Path.Combine(pasta, "revogado.exe"), servido, true);
                Falha("0", String.Format(Textos.T("erro_assinatura"), Net) + manual);

                File.Delete(servido);
                string erro = Falha("0", null);
                Assert.StartsWith(String.Format(Textos.T("erro_download"), Net, ""), erro);
                Assert.EndsWith(manual, erro);
            }
            finally { File.WriteAllBytes(servido, assinado); }
        }

        // Uma falha mostra a mensagem, marca a linha como falhada e volta a ativar os dois botões.
        static string Falha(string codigo, string esperada)
        {
            using (var janela = new JanelaDependencias(true, false))
            {
                List<string> mensagens = Instalar(janela, codigo);
                var item = (Item)typeof(JanelaDependencias).GetField("itemNet", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(janela);
                Assert.Equal(Textos.T("falhou"), item.Estado.Text);
                Assert.True(((Button)janela.CancelButton).Enabled);
                Assert.False(janela.PodeContinuar);
                Assert.Single(mensagens);
                if (esperada != null) Assert.Equal(esperada, mensagens[0]);
                return mensagens[0];
            }
        }

        // Carrega em "Instalar automaticamente" com o instalador substituto a sair com o código dado.
        static List<string> Instalar(JanelaDependencias janela, string codigo)
        {
            Environment.SetEnvironmentVariable("NDP48_CODIGO", codigo);
            try { return Correr(janela, delegate { ((Button)janela.AcceptButton).PerformClick(); }); }
            finally { Environment.SetEnvironmentVariable("NDP48_CODIGO", null); }
        }

        // Mostra a janela, corre o início dado, responde "Não" a cada mensagem e devolve os textos
        // delas. Quando o botão volta a ficar ativo depois de uma mensagem, fecha a janela.
        static List<string> Correr(JanelaDependencias janela, MethodInvoker inicio)
        {
            var mensagens = new List<string>();
            using (var relogio = new Timer())
            {
                relogio.Interval = 100;
                relogio.Tick += delegate
                {
                    foreach (Form f in Application.OpenForms)
                    {
                        if (f == janela) continue;
                        mensagens.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                        f.DialogResult = DialogResult.No;
                        return;
                    }
                    if (mensagens.Count > 0 && ((Button)janela.AcceptButton).Enabled) janela.Close();
                };
                janela.Shown += delegate
                {
                    relogio.Start();
                    inicio();
                };
                Application.Run(janela);
            }
            return mensagens;
        }
    }
}
