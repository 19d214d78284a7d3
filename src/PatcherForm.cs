using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ZalraRa
{
    /// <summary>
    /// The updater window: brings the game's files up to date with the server's list, then
    /// lets the player start the game.
    /// </summary>
    internal class PatcherForm : Form
    {
        // Read once; a test may point it elsewhere before the window is shown.
        public string ServerUrl = ConfigurationManager.AppSettings["ServerUrl"] ?? "";

        private readonly ProgressBar _progress = new ProgressBar { Location = new Point(12, 420), Size = new Size(640, 20) };
        internal readonly Label _status = new Label { Location = new Point(12, 446), Size = new Size(640, 20), Text = "Conectando ao servidor..." };
        internal readonly Button _play = new Button { Location = new Point(664, 420), Size = new Size(120, 46), Text = "Jogar", Enabled = false };

        public PatcherForm()
        {
            Text = "ZalraRa";
            ClientSize = new Size(796, 478);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            Controls.AddRange(new Control[] { _progress, _status, _play });
            _play.Click += delegate { Play(); };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            new Thread(Patch) { IsBackground = true, Name = "Patch" }.Start();
        }

        private string Url(string path)
        {
            // An absolute path is kept as it is; a relative one is taken from ServerUrl.
            return new Uri(new Uri(ServerUrl), path).ToString();
        }

        // Runs on the UI thread; a window already closed just drops the update.
        private void OnUi(MethodInvoker action)
        {
            try { BeginInvoke(action); } catch { }
        }

        private void Patch()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                using (WebClient web = new WebClient())
                {
                    // Keys are the files' relative paths with "/", values their MD5 in hex.
                    Dictionary<string, string> files = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(web.DownloadString(Url("patch/files.json")));
                    int n = 0;
                    foreach (KeyValuePair<string, string> f in files)
                    {
                        n++;
                        string text = "Verificando arquivo " + n + " de " + files.Count + ": " + f.Key;
                        int done = n * 100 / files.Count;
                        OnUi(delegate { _status.Text = text; _progress.Value = done; });
                        string path = Path.Combine(dir, f.Key.Replace('/', Path.DirectorySeparatorChar));
                        if (File.Exists(path) && string.Equals(Md5(path), f.Value, StringComparison.OrdinalIgnoreCase))
                            continue;
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        web.DownloadFile(Url("patch/" + f.Key), path);
                    }
                }
                OnUi(delegate { _progress.Value = 100; _status.Text = "Jogo atualizado e pronto para jogar"; _play.Enabled = true; });
            }
            catch (Exception ex)
            {
                OnUi(delegate { _status.Text = "Erro ao atualizar: " + ex.Message; });
            }
        }

        private static string Md5(string path)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream s = File.OpenRead(path))
                return BitConverter.ToString(md5.ComputeHash(s)).Replace("-", "");
        }

        private void Play()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(dir, DiscordPresence.GameProcess + ".exe"));
                psi.WorkingDirectory = dir;
                psi.UseShellExecute = false;
                Process.Start(psi);
                // The game and the presence copy go on without the launcher.
                Close();
            }
            catch (Exception ex)
            {
                _status.Text = "Nao foi possivel iniciar o jogo: " + ex.Message;
            }
        }
    }
}
