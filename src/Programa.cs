/*
 * Runs an embedded installer once the .NET Framework and PowerShell it needs are present. Main
 * reads the .NET 4.x Release value and the PowerShell 3 engine key from the registry. If either is
 * missing on Windows 7 SP1 or later, it shows JanelaDependencias, whose background thread
 * downloads the packages, checks their Microsoft signatures, runs them silently and may schedule a
 * restart through a RunOnce entry. When nothing is missing, or the window sets PodeContinuar, Main
 * removes that entry and copies the Instalador.exe resource into a fresh temp folder. It then runs
 * that copy with the re-quoted arguments and returns its exit code.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CallaRo.ArrancadorInstalador
{
    /// <summary>
    /// O instalador não exige .NET nem PowerShell 5.1. Existindo os dois, corre direto.
    /// Faltando algum deles, mostra uma janela simples com os links oficiais e um botão
    /// "Instalar automaticamente" que descarrega e instala o que falta.
    /// </summary>
    internal static class Programa
    {
        /// <summary>
        /// Main compares the registry value against this minimum; any lower value, including the 0
        /// returned when the key is absent, counts as missing .NET.
        /// </summary>
        internal const int ReleaseNet48 = 528040; // .NET Framework 4.8 — recomendado pela Microsoft.
        /// <summary>
        /// Direct download used by the automatic install; the manual URL is only opened from the
        /// window's link.
        /// </summary>
        internal const string UrlNet48 = "https://go.microsoft.com/fwlink/?linkid=2088631";
        internal const string UrlNet48Manual = "https://dotnet.microsoft.com/download/dotnet-framework/net48";
        /// <summary>WMF 5.1 para Windows 7 SP1 / Server 2008 R2 SP1 (KB3191566).</summary>
        internal const string UrlWmfX86 = "https://download.microsoft.com/download/6/F/5/6F5FF66C-6775-42B0-86C4-47D41F2DA187/Win7-KB3191566-x86.zip";
        /// <summary>
        /// Trabalhar picks this archive when the OS is 64-bit, whatever the bitness of this
        /// process.
        /// </summary>
        internal const string UrlWmfX64 = "https://download.microsoft.com/download/6/F/5/6F5FF66C-6775-42B0-86C4-47D41F2DA187/Win7AndW2K8R2-KB3191566-x64.zip";
        internal const string UrlWmfManual = "https://www.microsoft.com/download/details.aspx?id=54616";
        /// <summary>
        /// Must match the embedded resource name exactly, or ExecutarInstalador throws and Main
        /// ends with code 1.
        /// </summary>
        internal const string NomeRecurso = "Instalador.exe";
        /// <summary>
        /// Value name under HKCU RunOnce: GravarRunOnce writes it before a restart and
        /// RemoverRunOnce deletes it when the run goes on to the installer.
        /// </summary>
        internal const string NomeRunOnce = "EyesOnTheBytes_Instalador";

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // Example: a Release of 461808 is below 528040, so faltaNet is true and the window
                // opens.
                bool faltaNet = ReleaseDotNet() < ReleaseNet48;
                bool faltaPs = !TemPowerShell3();

                Version so = Environment.OSVersion.Version;
                // Windows 7 reports 6.1. For 6.2 and later, faltaPs is forced false below, so only
                // .NET can open the window there. Version 6.0 keeps the PowerShell check and then
                // gets the unsupported message.
                bool win7 = so.Major == 6 && so.Minor == 1;
                // A partir do Windows 8 o PowerShell não é tratado aqui.
                if (!win7 && (so.Major > 6 || (so.Major == 6 && so.Minor >= 2)))
                    faltaPs = false;

                // Só a janela quando falta alguma coisa.
                if (faltaNet || faltaPs)
                {
                    // Versões anteriores ao Windows 7 não são suportadas.
                    if (so.Major < 6 || (so.Major == 6 && so.Minor < 1))
                    {
                        // Reached for 6.0 or earlier only when something is missing; such a system
                        // with everything present goes straight to the installer.
                        MessageBox.Show(Textos.T("nao_suportado"), Textos.T("titulo"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return 1;
                    }
                    // No Windows 7 é preciso o SP1.
                    if (win7 && String.IsNullOrEmpty(Environment.OSVersion.ServicePack))
                    {
                        // ServicePack is empty on Windows 7 without a service pack, so the run
                        // stops before offering packages that target SP1.
                        MessageBox.Show(Textos.T("sem_sp1"), Textos.T("titulo"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return 1;
                    }

                    // Application.Run blocks until the window closes. PodeContinuar is set only by
                    // Concluir when no restart is needed, so cancelling, failing or choosing a
                    // restart returns CodigoSaida instead.
                    using (var janela = new JanelaDependencias(faltaNet, faltaPs))
                    {
                        Application.Run(janela);
                        if (!janela.PodeContinuar)
                            return janela.CodigoSaida;
                    }
                }

                // Clears the entry written before a restart so the next logon does not relaunch
                // this program again.
                RemoverRunOnce();

                // The embedded installer's exit code becomes this process's exit code.
                return ExecutarInstalador(args);
            }
            catch (Exception erro)
            {
                // Any unhandled exception, such as a missing resource or a failed Process.Start,
                // is shown and mapped to exit code 1.
                MessageBox.Show(String.Format(Textos.T("erro_geral"), erro.Message), Textos.T("titulo"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        // ---------------------------------------------------------------- deteção

        /// <summary>Valor Release do .NET Framework 4.x (0 se não existir).</summary>
        internal static int ReleaseDotNet()
        {
            // A missing key, a missing value or any read error yields 0, which Main treats as .NET
            // missing.
            try
            {
                using (RegistryKey chave = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                {
                    if (chave == null) return 0;
                    object valor = chave.GetValue("Release");
                    return valor == null ? 0 : Convert.ToInt32(valor, CultureInfo.InvariantCulture);
                }
            }
            catch { return 0; }
        }

        /// <summary>
        /// Existe o motor Windows PowerShell registado em PowerShell\3 com versão ≥ 3.
        /// </summary>
        internal static bool TemPowerShell3()
        {
            try
            {
                // Vista do registo nativa: num processo de 32 bits num SO de 64, lê a chave de 64 bits.
                RegistryView vista = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                using (RegistryKey baseChave = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, vista))
                using (RegistryKey chave = baseChave.OpenSubKey(@"SOFTWARE\Microsoft\PowerShell\3\PowerShellEngine"))
                {
                    if (chave == null) return false;
                    string texto = Convert.ToString(chave.GetValue("PowerShellVersion"), CultureInfo.InvariantCulture);
                    Version versao;
                    try { versao = new Version(texto); }
                    catch { return false; }
                    return versao.Major >= 3;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Grava uma entrada RunOnce do utilizador a apontar para esta aplicação, para continuar
        /// depois de o Windows reiniciar.
        /// </summary>
        internal static void GravarRunOnce()
        {
            try
            {
                // CreateSubKey opens or creates the key. The path is quoted so spaces survive.
                // Failures are swallowed, in which case nothing resumes automatically after the
                // restart.
                using (RegistryKey chave = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\RunOnce"))
                    chave.SetValue(NomeRunOnce, "\"" + Application.ExecutablePath + "\"");
            }
            catch { }
        }

        /// <summary>
        /// Passing false to DeleteValue and the empty catch make this a no-op when the value is
        /// absent or the key cannot be opened.
        /// </summary>
        internal static void RemoverRunOnce()
        {
            try
            {
                using (RegistryKey chave = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\RunOnce", true))
                {
                    if (chave != null && chave.GetValue(NomeRunOnce) != null)
                        chave.DeleteValue(NomeRunOnce, false);
                }
            }
            catch { }
        }

        // ----------------------------------------------- o instalador embutido

        private static int ExecutarInstalador(string[] args)
        {
            // A random 8-hex-character folder under the temp path keeps runs apart from each other
            // and from leftovers.
            string pasta = Path.Combine(Path.GetTempPath(), "EyesOnTheBytes_Instalador_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(pasta);
            string caminho = Path.Combine(pasta, "Instalador_EyesOnTheBytes.exe");
            using (Stream origem = Assembly.GetExecutingAssembly().GetManifestResourceStream(NomeRecurso))
            {
                // GetManifestResourceStream gives null for an unknown name; the exception reaches
                // Main's catch.
                if (origem == null) throw new InvalidOperationException("recurso " + NomeRecurso);
                using (FileStream destino = File.Create(caminho))
                    origem.CopyTo(destino);
            }

            // The parsed argv is re-quoted so the child receives the same arguments.
            var arranque = new ProcessStartInfo(caminho, JuntarArgumentos(args));
            // UseShellExecute must be false for the EnvironmentVariables set below to take effect.
            arranque.UseShellExecute = false;
            // The working directory stays the folder of this executable, so relative paths in the
            // arguments resolve as they did here.
            arranque.WorkingDirectory = Path.GetDirectoryName(Application.ExecutablePath);
            // Na pasta temporária não há o executável original ao lado: indica-se qual é esta aplicação.
            arranque.EnvironmentVariables["EOTB_INSTALADOR_ORIGINAL"] = Application.ExecutablePath;
            // The child also receives this process's ID, so it can identify the waiting parent.
            arranque.EnvironmentVariables["EOTB_INSTALADOR_PID"] = Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture);

            int codigo;
            // This process stays alive and blocked until the installer exits.
            using (Process processo = Process.Start(arranque))
            {
                processo.WaitForExit();
                codigo = processo.ExitCode;
            }

            // Up to five delete attempts, 500 ms apart, tolerate the executable still being locked
            // just after exit. If all fail, the folder stays and the exit code is still returned.
            for (int tentativa = 0; tentativa < 5; tentativa++)
            {
                try { Directory.Delete(pasta, true); break; }
                catch { Thread.Sleep(500); }
            }
            return codigo;
        }

        /// <summary>Junta os argumentos respeitando as regras de aspas do Windows.</summary>
        private static string JuntarArgumentos(string[] args)
        {
            // Builds a command line following the Windows argv parsing rules, so that each element
            // is read back unchanged by the child.
            var texto = new StringBuilder();
            foreach (string argumento in args)
            {
                if (texto.Length > 0) texto.Append(' ');
                // Non-empty arguments without space, tab or quote pass unchanged. An empty
                // argument falls through and becomes "" so it is not lost.
                if (argumento.Length > 0 && argumento.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0)
                {
                    texto.Append(argumento);
                    continue;
                }
                texto.Append('"');
                int barras = 0;
                foreach (char c in argumento)
                {
                    // Backslashes are only counted here, because whether they need doubling
                    // depends on the character that follows.
                    if (c == '\\') barras++;
                    else if (c == '"')
                    {
                        // Before a quote, pending backslashes are doubled and one more escapes the
                        // quote: two backslashes then a quote become five backslashes and the
                        // quote.
                        texto.Append('\\', barras * 2 + 1);
                        texto.Append('"');
                        barras = 0;
                    }
                    else
                    {
                        // Backslashes not followed by a quote are literal and are written as
                        // counted.
                        texto.Append('\\', barras);
                        barras = 0;
                        texto.Append(c);
                    }
                }
                // Trailing backslashes are doubled so they do not escape the closing quote; for
                // example, C:\dir x\ becomes "C:\dir x\\".
                texto.Append('\\', barras * 2);
                texto.Append('"');
            }
            return texto.ToString();
        }
    }

    /// <summary>
    /// Lists each missing component with a manual link. The install button runs Trabalhar on a
    /// background thread, which posts every control update through Ui. The outcome is left in
    /// PodeContinuar and CodigoSaida for Main to read after Application.Run returns.
    /// </summary>
    internal sealed class JanelaDependencias : Form
    {
        /// <summary>
        /// Set true only by Concluir, when everything installed without needing a restart.
        /// </summary>
        public bool PodeContinuar;

        private readonly bool precisaNet;
        private readonly bool precisaPs;
        private readonly Item itemNet;
        private readonly Item itemPs;
        private readonly Button btnInstalar;
        private readonly Button btnCancelar;
        private readonly ProgressBar barra;
        private readonly Label lblEstado;
        /// <summary>
        /// Changed only on the UI thread: Iniciar sets it, and Concluir or the failure handler
        /// clears it.
        /// </summary>
        private bool aTrabalhar;
        /// <summary>
        /// The default of 1 covers Cancel and closing the window; Concluir sets 0 or 3010.
        /// </summary>
        public int CodigoSaida = 1;

        public JanelaDependencias(bool precisaNet, bool precisaPs)
        {
            this.precisaNet = precisaNet;
            this.precisaPs = precisaPs;

            Text = Textos.T("titulo");
            Font = new Font("Segoe UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(600, 360);
            BackColor = Color.White;
            // Reuses this executable's icon; on failure the default icon remains.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var lblCabecalho = new Label();
            lblCabecalho.Text = Textos.T("cabecalho");
            lblCabecalho.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
            lblCabecalho.ForeColor = Color.FromArgb(31, 58, 95);
            lblCabecalho.SetBounds(20, 16, 560, 26);
            Controls.Add(lblCabecalho);

            var lblIntro = new Label();
            lblIntro.Text = Textos.T("intro");
            lblIntro.SetBounds(20, 48, 560, 36);
            Controls.Add(lblIntro);

            // CriarLinha advances y by 46 per row, so with both items the note starts at 92 + 46 +
            // 46 + 6 = 190.
            int y = 92;
            if (precisaNet)
                itemNet = CriarLinha("Microsoft .NET Framework 4.8", Programa.UrlNet48Manual, ref y);
            if (precisaPs)
                itemPs = CriarLinha("Windows Management Framework 5.1 (PowerShell 5.1)", Programa.UrlWmfManual, ref y);

            var lblNota = new Label();
            lblNota.Text = Textos.T("nota");
            lblNota.ForeColor = Color.FromArgb(85, 85, 85);
            lblNota.SetBounds(20, y + 6, 560, 52);
            Controls.Add(lblNota);

            barra = new ProgressBar();
            barra.SetBounds(20, 250, 560, 18);
            barra.Minimum = 0;
            barra.Maximum = 100;
            barra.Visible = false;
            Controls.Add(barra);

            lblEstado = new Label();
            lblEstado.SetBounds(20, 272, 560, 34);
            Controls.Add(lblEstado);

            btnInstalar = new Button();
            btnInstalar.Text = Textos.T("botao_instalar");
            btnInstalar.SetBounds(310, 314, 180, 30);
            // Install starts the background work; Cancel just closes, leaving CodigoSaida at 1.
            btnInstalar.Click += delegate { Iniciar(); };
            Controls.Add(btnInstalar);

            btnCancelar = new Button();
            btnCancelar.Text = Textos.T("botao_cancelar");
            btnCancelar.SetBounds(500, 314, 80, 30);
            btnCancelar.Click += delegate { Close(); };
            Controls.Add(btnCancelar);

            AcceptButton = btnInstalar;
            CancelButton = btnCancelar;
        }

        /// <summary>
        /// Adds a bold name label and a red status label, which Item.Estado keeps for later
        /// updates. Also adds a link that opens the manual URL. Returns the Item and moves y down
        /// by 46.
        /// </summary>
        private Item CriarLinha(string nome, string url, ref int y)
        {
            var item = new Item { Nome = nome, UrlManual = url };
            var marca = new Label();
            marca.Text = "• " + nome;
            marca.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            marca.SetBounds(30, y, 370, 20);
            Controls.Add(marca);

            item.Estado = new Label();
            item.Estado.Text = Textos.T("em_falta");
            item.Estado.ForeColor = Color.FromArgb(192, 57, 43);
            item.Estado.SetBounds(400, y, 180, 20);
            Controls.Add(item.Estado);

            var link = new LinkLabel();
            link.Text = Textos.T("link_manual");
            link.SetBounds(44, y + 20, 300, 20);
            link.LinkClicked += delegate
            {
                // With UseShellExecute true, the URL opens in the default browser; errors are
                // ignored.
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                catch { }
            };
            Controls.Add(link);

            y += 46;
            return item;
        }

        /// <summary>
        /// A programmatic Close also reports UserClosing, which is why Concluir clears aTrabalhar
        /// before calling Close. Other reasons, such as Windows shutting down, always pass.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Durante as instalações o utilizador não fecha a janela.
            if (aTrabalhar && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                return;
            }
            base.OnFormClosing(e);
        }

        private void Iniciar()
        {
            // The buttons are disabled before the thread starts, so a second click cannot start a
            // parallel run.
            aTrabalhar = true;
            btnInstalar.Enabled = false;
            btnCancelar.Enabled = false;
            barra.Visible = true;
            // A background thread does not keep the process alive once the window has closed.
            new Thread(Trabalhar) { IsBackground = true }.Start();
        }

        private void Ui(Action a)
        {
            // Posts asynchronously. Once the window handle no longer exists the update is dropped,
            // and exceptions from a closing form are swallowed.
            try { if (IsHandleCreated) BeginInvoke(a); }
            catch { }
        }

        /// <summary>
        /// A negative progress switches to a marquee; otherwise the value is clamped to 0–100, so
        /// 130 shows 100.
        /// </summary>
        private void Estado(string texto, int progresso)
        {
            Ui(delegate
            {
                lblEstado.Text = texto;
                if (progresso < 0)
                {
                    barra.Style = ProgressBarStyle.Marquee;
                }
                else
                {
                    barra.Style = ProgressBarStyle.Continuous;
                    barra.Value = Math.Min(100, Math.Max(0, progresso));
                }
            });
        }

        private void EstadoItem(Item it, string texto, Color cor)
        {
            Ui(delegate { it.Estado.Text = texto; it.Estado.ForeColor = cor; });
        }

        private void Trabalhar()
        {
            // A separate random folder holds the downloads and extraction; the finally block
            // deletes it whatever the outcome.
            string pasta = Path.Combine(Path.GetTempPath(), "EyesOnTheBytes_Dependencias_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            try
            {
                Directory.CreateDirectory(pasta);
                // The OR adds TLS 1.2 to the enabled protocols without removing any already
                // enabled.
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
                bool precisaReiniciar = false;
                bool reinicioNet = false;

                // .NET is handled before WMF, so reinicioNet is known when the WMF exit code is
                // interpreted.
                if (precisaNet)
                {
                    string ficheiro = Path.Combine(pasta, "ndp48.exe");
                    // Each helper throws ErroDependencia on failure, which skips all later steps
                    // and jumps to the catch.
                    Descarregar(itemNet, Programa.UrlNet48, ficheiro);
                    ConfirmarAssinaturaMicrosoft(itemNet, ficheiro);
                    EstadoItem(itemNet, Textos.T("a_instalar_curto"), Color.FromArgb(31, 58, 95));
                    Estado(String.Format(Textos.T("a_instalar"), itemNet.Nome), -1);
                    // Silencioso e sem reiniciar; o reinício fica para o fim.
                    int net = Correr(ficheiro, "/q /norestart");
                    // 0 sucesso · 1641 sucesso com reinício iniciado · 3010 sucesso à espera de reinício.
                    // 5100 e qualquer outro valor são falha.
                    if (net == 5100)
                        throw new ErroDependencia(String.Format(Textos.T("erro_instalar"), itemNet.Nome, net), itemNet);
                    // Example: 3010 passes and sets both restart flags; 5 throws here.
                    if (net != 0 && net != 1641 && net != 3010)
                        throw new ErroDependencia(String.Format(Textos.T("erro_instalar"), itemNet.Nome, net), itemNet);
                    // A non-zero success means .NET awaits a restart; reinicioNet later accepts a
                    // not-applicable WMF result.
                    if (net != 0) { precisaReiniciar = true; reinicioNet = true; }
                    EstadoItem(itemNet, Textos.T("instalado"), Color.FromArgb(30, 132, 73));
                }

                if (precisaPs)
                {
                    string zip = Path.Combine(pasta, "wmf51.zip");
                    Descarregar(itemPs, Environment.Is64BitOperatingSystem ? Programa.UrlWmfX64 : Programa.UrlWmfX86, zip);
                    Estado(Textos.T("a_extrair"), -1);
                    // The .msu is taken out of the archive first, since it is the file wusa runs
                    // and so the one whose signature is checked.
                    string msu = ExtrairMsu(zip, pasta);
                    ConfirmarAssinaturaMicrosoft(itemPs, msu);
                    EstadoItem(itemPs, Textos.T("a_instalar_curto"), Color.FromArgb(31, 58, 95));
                    Estado(String.Format(Textos.T("a_instalar"), itemPs.Nome), -1);
                    string wusa = Path.Combine(Environment.SystemDirectory, "wusa.exe");
                    // The .msu path is quoted because the temp path may contain spaces.
                    int ps = Correr(wusa, "\"" + msu + "\" /quiet /norestart");
                    // 0, 3010 (à espera de reinício) e 0x00240006 (já instalada).
                    if (ps == 0 || ps == 3010 || ps == 0x00240006)
                    {
                        // Every accepted code, including already installed, asks for a restart.
                        precisaReiniciar = true;
                        EstadoItem(itemPs, Textos.T("instalado"), Color.FromArgb(30, 132, 73));
                    }
                    else if (ps == unchecked((int)0x80240017) && reinicioNet)
                    {
                        // Pacote "não aplicável" com o reinício do .NET pendente: fica para depois de reiniciar.
                        precisaReiniciar = true;
                        EstadoItem(itemPs, Textos.T("depois_reiniciar"), Color.FromArgb(185, 119, 14));
                    }
                    else
                    {
                        // The code is shown as 8 hex digits, so 0x80240017 without a pending .NET
                        // restart appears as 0x80240017 rather than a negative number.
                        throw new ErroDependencia(String.Format(Textos.T("erro_instalar"), itemPs.Nome, "0x" + ps.ToString("X8")), itemPs);
                    }
                }

                // Reached only if every required step succeeded. Concluir runs on the UI thread
                // because it closes the form and shows dialogs.
                Estado(Textos.T("concluido"), 100);
                Ui(delegate { Concluir(precisaReiniciar); });
            }
            catch (Exception erro)
            {
                // Only ErroDependencia names an item to mark failed; other exceptions, such as the
                // Shell fallback's IOException, only show their message.
                if (erro is ErroDependencia)
                {
                    var d = (ErroDependencia)erro;
                    if (d.Item != null) EstadoItem(d.Item, Textos.T("falhou"), Color.FromArgb(192, 57, 43));
                }
                string msg = erro.Message;
                // Both buttons are re-enabled so the user can retry or cancel; CodigoSaida stays
                // 1.
                Ui(delegate
                {
                    aTrabalhar = false;
                    barra.Visible = false;
                    lblEstado.Text = "";
                    btnInstalar.Enabled = true;
                    btnCancelar.Enabled = true;
                    MessageBox.Show(this, msg + "\n\n" + Textos.T("usa_manual"), Textos.T("titulo"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                });
            }
            finally
            {
                // Best-effort cleanup; a locked file leaves the folder behind.
                try { Directory.Delete(pasta, true); } catch { }
            }
        }

        /// <summary>
        /// Without a restart, it sets PodeContinuar and exit code 0 so Main goes on to the
        /// installer. With one, it records RunOnce, offers a reboot and returns 3010 either way, so
        /// Main skips the installer on this run.
        /// </summary>
        private void Concluir(bool precisaReiniciar)
        {
            aTrabalhar = false;
            if (!precisaReiniciar)
            {
                PodeContinuar = true;
                CodigoSaida = 0;
                Close();
                return;
            }
            // Written before asking, so declining still resumes at the next logon.
            Programa.GravarRunOnce();
            DialogResult r = MessageBox.Show(this, Textos.T("reiniciar_texto"), Textos.T("titulo"), MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (r == DialogResult.Yes)
            {
                try
                {
                    // shutdown /r /t 5 restarts after five seconds, leaving time for this window
                    // to close and the process to return 3010.
                    Process.Start(new ProcessStartInfo(
                        Path.Combine(Environment.SystemDirectory, "shutdown.exe"), "/r /t 5")
                        { UseShellExecute = false, CreateNoWindow = true });
                }
                catch { }
            }
            else
            {
                MessageBox.Show(this, Textos.T("reiniciar_depois"), Textos.T("titulo"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            CodigoSaida = 3010;
            Close();
        }

        /// <summary>
        /// Blocks the worker thread on an event until the asynchronous download completes, while
        /// progress events update the UI. The error captured on completion is rethrown as
        /// ErroDependencia after the client is disposed.
        /// </summary>
        private void Descarregar(Item it, string url, string destino)
        {
            EstadoItem(it, Textos.T("a_descarregar_curto"), Color.FromArgb(31, 58, 95));
            Estado(String.Format(Textos.T("a_descarregar"), it.Nome, 0), 0);
            Exception erro = null;
            using (var fim = new ManualResetEvent(false))
            using (var cliente = new WebClient())
            {
                // Remembers the last percentage so the UI is only updated when the value changes,
                // not on every chunk.
                int ultimo = -1;
                cliente.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e)
                {
                    if (e.ProgressPercentage != ultimo)
                    {
                        ultimo = e.ProgressPercentage;
                        Estado(String.Format(Textos.T("a_descarregar"), it.Nome, e.ProgressPercentage), e.ProgressPercentage);
                    }
                };
                // The completion event fires for success and failure alike, so the wait below ends
                // in both cases.
                cliente.DownloadFileCompleted += delegate(object s, AsyncCompletedEventArgs e) { erro = e.Error; fim.Set(); };
                cliente.DownloadFileAsync(new Uri(url), destino);
                fim.WaitOne();
            }
            if (erro != null)
                throw new ErroDependencia(String.Format(Textos.T("erro_download"), it.Nome, erro.Message), it);
        }

        /// <summary>Confirma que o descarregado é obra da Microsoft antes de o executar.</summary>
        private static void ConfirmarAssinaturaMicrosoft(Item it, string ficheiro)
        {
            // ok starts false and any exception forces it false. Only a verified signature whose
            // certificate subject contains O=Microsoft Corporation lets the file run.
            bool ok = false;
            try
            {
                // Assinatura verificada e certificado emitido para a Microsoft Corporation.
                if (Confianca.Verificar(ficheiro) == 0)
                {
                    // CreateFromSignedFile returns the signer certificate embedded in the file.
                    X509Certificate cert = X509Certificate.CreateFromSignedFile(ficheiro);
                    ok = cert.Subject.IndexOf("O=Microsoft Corporation", StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch { ok = false; }
            if (!ok)
                throw new ErroDependencia(String.Format(Textos.T("erro_assinatura"), it.Nome), it);
        }

        /// <summary>
        /// Runs the executable without a window and waits; the worker thread stays blocked here for
        /// the whole install.
        /// </summary>
        private static int Correr(string exe, string argumentos)
        {
            var arranque = new ProcessStartInfo(exe, argumentos);
            arranque.UseShellExecute = false;
            arranque.CreateNoWindow = true;
            using (Process processo = Process.Start(arranque))
            {
                processo.WaitForExit();
                return processo.ExitCode;
            }
        }

        /// <summary>
        /// Extrai o .msu de um ZIP: primeiro com o leitor próprio; se falhar, pelo Shell do Windows.
        /// </summary>
        internal static string ExtrairMsu(string zip, string pastaDestino)
        {
            try
            {
                // Null means no matching entry, an unsupported method or a size mismatch. Both
                // null and an exception fall through to the Shell fallback.
                string fora = ZipSimples.ExtrairPrimeiro(zip, ".msu", pastaDestino);
                if (fora != null) return fora;
            }
            catch { /* segue para o plano B (Shell) */ }
            // O que o leitor próprio deixou a meio não pode passar pela cópia do Shell.
            foreach (string resto in Directory.GetFiles(pastaDestino, "*.msu")) File.Delete(resto);

            // Plano B: Shell.Application (COM, por ProgID).
            Type shellType = Type.GetTypeFromProgID("Shell.Application");
            // Shell.Application is late-bound through reflection, so no interop assembly is
            // referenced.
            object shell = Activator.CreateInstance(shellType);
            object origem = shellType.InvokeMember("NameSpace", BindingFlags.InvokeMethod, null, shell, new object[] { zip });
            object destino = shellType.InvokeMember("NameSpace", BindingFlags.InvokeMethod, null, shell, new object[] { pastaDestino });
            // Items returns every top-level entry of the archive, and all of them are copied, not
            // only the .msu.
            object itens = origem.GetType().InvokeMember("Items", BindingFlags.InvokeMethod, null, origem, null);
            // 4 sem progresso; 16 sim a tudo; 512 sem confirmar pastas; 1024 sem diálogo de erro (1556)
            destino.GetType().InvokeMember("CopyHere", BindingFlags.InvokeMethod, null, destino, new object[] { itens, 1556 });
            // The folder is polled once a second for up to 120 tries, about two minutes. After an
            // .msu first appears, a further 2 s wait gives the copy time to finish.
            for (int i = 0; i < 120; i++)
            {
                string[] encontrados = Directory.GetFiles(pastaDestino, "*.msu");
                if (encontrados.Length > 0) { Thread.Sleep(2000); return encontrados[0]; }
                Thread.Sleep(1000);
            }
            // Thrown when no .msu appears in time; Trabalhar shows it without marking an item.
            throw new IOException("msu");
        }
    }

    /// <summary>
    /// Ties a dependency's display name and manual URL to its status label, so updates from the
    /// worker thread reach the right row.
    /// </summary>
    internal sealed class Item
    {
        public string Nome;
        public string UrlManual;
        public Label Estado;
    }

    /// <summary>
    /// Carries the Item that failed, so the catch in Trabalhar can mark that row red.
    /// </summary>
    internal sealed class ErroDependencia : Exception
    {
        public readonly Item Item;
        public ErroDependencia(string msg, Item item) : base(msg) { Item = item; }
    }

    /// <summary>Leitura mínima de ZIP: pelo catálogo (central directory), descomprimindo stored/deflate.</summary>
    internal static class ZipSimples
    {
        /// <summary>
        /// Finds the end-of-central-directory record and walks the central directory entries.
        /// Extracts the first top-level entry with the given extension and returns its path.
        /// Returns null whenever a signature, method or size does not match.
        /// </summary>
        public static string ExtrairPrimeiro(string zip, string extensao, string pastaDestino)
        {
            using (var f = new FileStream(zip, FileMode.Open, FileAccess.Read))
            using (var leitor = new BinaryReader(f))
            {
                long total = f.Length;
                // The end record is 22 bytes plus a comment of up to 65535, so the last 65557
                // bytes must contain it.
                int max = (int)Math.Min(total, 65557);
                f.Position = total - max;
                byte[] fim = leitor.ReadBytes(max);
                int eocd = -1;
                // Scans backwards from Length − 22 for the signature bytes, so the record's fixed
                // fields always fit in the buffer.
                for (int i = fim.Length - 22; i >= 0; i--)
                {
                    if (fim[i] == 0x50 && fim[i + 1] == 0x4B && fim[i + 2] == 5 && fim[i + 3] == 6)
                    {
                        eocd = i;
                        break;
                    }
                }
                if (eocd < 0) return null;
                // In the end record, offset 10 holds the total entry count and offset 16 the start
                // of the central directory.
                int count = BitConverter.ToUInt16(fim, eocd + 10);
                long pos = BitConverter.ToUInt32(fim, eocd + 16);
                f.Position = pos;
                for (int i = 0; i < count; i++)
                {
                    // Checks the central header signature; a mismatch abandons the read with null.
                    if (leitor.ReadUInt32() != 0x02014B50) return null;
                    // Skips the version and flag fields (6 bytes) to reach the compression method.
                    f.Position += 6;
                    int metodo = leitor.ReadUInt16();
                    // Skips time, date and CRC-32 (8 bytes) to reach the two sizes.
                    f.Position += 8;
                    long csize = leitor.ReadUInt32();
                    long usize = leitor.ReadUInt32();
                    int nlen = leitor.ReadUInt16();
                    int elen = leitor.ReadUInt16();
                    int clen = leitor.ReadUInt16();
                    // Skips disk number and attributes (8 bytes) to reach the local header offset.
                    f.Position += 8;
                    long off = leitor.ReadUInt32();
                    // Names are decoded with code page 437, the ZIP default encoding.
                    string nome = Encoding.GetEncoding(437).GetString(leitor.ReadBytes(nlen));
                    // Next entry's position, computed before any seek made for extraction.
                    long seguinte = f.Position + elen + clen;
                    // Only names without / or \ are taken, so the output lands directly in
                    // pastaDestino.
                    if (nome.EndsWith(extensao, StringComparison.OrdinalIgnoreCase) && nome.IndexOf('/') < 0 && nome.IndexOf('\\') < 0)
                    {
                        f.Position = off;
                        if (leitor.ReadUInt32() != 0x04034B50) return null;
                        // The local header has its own name and extra lengths, at offsets 26 and
                        // 28. The data therefore starts at off + 30 + n2 + e2.
                        f.Position = off + 26;
                        int n2 = leitor.ReadUInt16();
                        int e2 = leitor.ReadUInt16();
                        f.Position = off + 30 + n2 + e2;
                        string saida = Path.Combine(pastaDestino, nome);
                        using (FileStream destino = File.Create(saida))
                        {
                            // Method 0 (stored) copies csize bytes and method 8 inflates until
                            // usize bytes are written. Any other method returns null, leaving an
                            // empty file that ExtrairMsu deletes.
                            if (metodo == 0) Copiar(f, destino, csize);
                            else if (metodo == 8)
                                using (var d = new System.IO.Compression.DeflateStream(f, System.IO.Compression.CompressionMode.Decompress, true))
                                    Copiar(d, destino, usize);
                            else return null;
                        }
                        // A short copy or truncated inflate fails this size check and returns
                        // null, triggering the fallback.
                        return (new FileInfo(saida).Length == usize) ? saida : null;
                    }
                    f.Position = seguinte;
                }
            }
            return null;
        }

        /// <summary>
        /// Copies up to quantos bytes in 80 KB chunks and stops early at end of stream; callers
        /// detect a shortfall from the output length.
        /// </summary>
        private static void Copiar(Stream origem, Stream destino, long quantos)
        {
            var buffer = new byte[81920];
            while (quantos > 0)
            {
                int n = origem.Read(buffer, 0, (int)Math.Min(buffer.Length, quantos));
                if (n <= 0) break;
                destino.Write(buffer, 0, n);
                quantos -= n;
            }
        }
    }
}
