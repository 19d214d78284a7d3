/*
 * Keeps the game's files in step with a server-side list of MD5 sums, and fills the window's
 * banner, news and ranking panels from the same server. Once the window is shown, two background
 * threads start: one checks and downloads files, the other fetches three JSON lists and then the
 * avatars. Neither thread sets controls directly; each queues its updates to the UI thread through
 * OnUi, and the lists themselves are only replaced there. Play stays off until the file pass ends
 * without error; pressing it starts the game from the launcher's folder and closes the window.
 */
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
    /// The updater window: brings the game's files up to date with the server's list, shows the
    /// server's banners, news and ranking, then lets the player start the game.
    /// </summary>
    internal class PatcherForm : Form
    {
        // Read once; a test may point it elsewhere before the window is shown.
        public string ServerUrl = ConfigurationManager.AppSettings["ServerUrl"] ?? "";

        // Replaced whole on the UI thread once the server's lists arrive; empty until then.
        internal List<Banner> _banners = new List<Banner>();
        internal List<RankEntry> _ranking = new List<RankEntry>();
        /// <summary>
        /// Index of the banner on show; it only advances while the list is non-empty and wraps by
        /// modulo, so with three banners it runs 0, 1, 2, 0.
        /// </summary>
        private int _bannerIndex;

        private readonly DPanel _banner = new DPanel { Location = new Point(12, 12), Size = new Size(772, 120), BackColor = Color.FromArgb(40, 44, 64), Cursor = Cursors.Hand };
        internal readonly ListBox _newsList = new ListBox { Location = new Point(12, 144), Size = new Size(380, 264) };
        internal readonly TextBox _search = new TextBox { Location = new Point(404, 144), Size = new Size(380, 20) };
        private readonly DPanel _rank = new DPanel { Location = new Point(404, 170), Size = new Size(380, 238), BackColor = Color.White };
        private readonly System.Windows.Forms.Timer _bannerTimer = new System.Windows.Forms.Timer { Interval = 5000 };
        private readonly ProgressBar _progress = new ProgressBar { Location = new Point(12, 420), Size = new Size(640, 20) };
        internal readonly Label _status = new Label { Location = new Point(12, 446), Size = new Size(640, 20), Text = "Conectando ao servidor..." };
        internal readonly Button _play = new Button { Location = new Point(664, 420), Size = new Size(120, 46), Text = "Jogar", Enabled = false };

        public PatcherForm()
        {
            Text = "ZalraRa";
            ClientSize = new Size(796, 478);
            Controls.AddRange(new Control[] { _banner, _newsList, _search, _rank, _progress, _status, _play });
            _play.Click += delegate { Play(); };
            _banner.Paint += PaintBanner;
            _banner.Click += delegate
            {
                // Clicking with no banners or no link does nothing, and a link that fails to open
                // is ignored.
                if (_banners.Count > 0 && !string.IsNullOrEmpty(_banners[_bannerIndex].Link))
                    try { Process.Start(_banners[_bannerIndex].Link); } catch { }
            };
            _bannerTimer.Tick += delegate
            {
                if (_banners.Count == 0) return;
                _bannerIndex = (_bannerIndex + 1) % _banners.Count;
                _banner.Invalidate();
            };
            _rank.Paint += PaintRanking;
            _search.TextChanged += delegate { _rank.Invalidate(); };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // A Windows message: under Mono there is no user32.dll and the box goes without it.
            try { Native.SendMessage(_search.Handle, Native.EM_SETCUEBANNER, IntPtr.Zero, "Buscar personagem"); } catch { }
            _bannerTimer.Start();
            // The threads are started only here, so ServerUrl must be set before the window is
            // shown; as background threads they don't keep the process alive once the window has
            // closed.
            new Thread(Patch) { IsBackground = true }.Start();
            new Thread(LoadPanels) { IsBackground = true }.Start();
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
                    // n starts the count at 1, so the last file reports 100: with 3 files the bar
                    // reads 33, 66, 100. An empty list skips the loop and never divides.
                    int n = 0;
                    foreach (KeyValuePair<string, string> f in files)
                    {
                        n++;
                        // text and done are declared inside the loop, so each queued delegate
                        // keeps its own values and doesn't read ones changed by later turns.
                        string text = "Verificando arquivo " + n + " de " + files.Count + ": " + f.Key;
                        int done = n * 100 / files.Count;
                        OnUi(delegate { _status.Text = text; _progress.Value = done; });
                        string path = Path.Combine(dir, f.Key.Replace('/', Path.DirectorySeparatorChar));
                        // Md5 yields uppercase hex, so the case of the server's sums doesn't
                        // matter; a file that matches is not fetched again.
                        if (File.Exists(path) && string.Equals(Md5(path), f.Value, StringComparison.OrdinalIgnoreCase))
                            continue;
                        // DownloadFile needs the folder to exist; for a top-level file this is the
                        // launcher folder itself, which CreateDirectory accepts.
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        web.DownloadFile(Url("patch/" + f.Key), path);
                    }
                }
                OnUi(delegate { _progress.Value = 100; _status.Text = "Jogo atualizado e pronto para jogar"; _play.Enabled = true; });
            }
            catch (Exception ex)
            {
                // Any failure, in the list or in one file, ends the whole pass: later files stay
                // unchecked and Play stays off.
                OnUi(delegate { _status.Text = "Erro ao atualizar: " + ex.Message; });
            }
        }

        private void LoadPanels()
        {
            using (WebClient web = new WebClient())
            {
                // The lists load one after another on one client; each failure falls back to an
                // empty list inside Load, so the others still load.
                List<Banner> banners = Load<List<Banner>>(web, "banners.json");
                List<NewsItem> news = Load<List<NewsItem>>(web, "news.json");
                List<RankEntry> ranking = Load<List<RankEntry>>(web, "ranking.json");
                // One queued update puts all three lists in place together, then repaints both
                // panels.
                OnUi(delegate
                {
                    _banners = banners;
                    _ranking = ranking;
                    foreach (NewsItem n in news)
                        _newsList.Items.Add(n.Hora + "  " + n.Nome + ": " + n.Msg);
                    _banner.Invalidate();
                    _rank.Invalidate();
                });
                // An entry without an Avatar, or whose image fails, keeps the empty box.
                foreach (RankEntry r in ranking)
                {
                    if (string.IsNullOrEmpty(r.Avatar)) continue;
                    // Img is set on this worker thread, and a repaint is queued per entry so
                    // avatars show up as each one arrives.
                    try { r.Img = Image.FromStream(new MemoryStream(web.DownloadData(Url(r.Avatar)))); } catch { }
                    OnUi(_rank.Invalidate);
                }
            }
        }

        // A list that fails to load comes back empty, and so its panel stays empty.
        private T Load<T>(WebClient web, string path) where T : new()
        {
            // The new() constraint lets a failed download or parse return an empty list instead of
            // throwing.
            try { return new JavaScriptSerializer().Deserialize<T>(web.DownloadString(Url(path))); }
            catch { return new T(); }
        }

        private void PaintBanner(object sender, PaintEventArgs e)
        {
            if (_banners.Count == 0) return;
            Banner b = _banners[_bannerIndex];
            // The larger title font is built from the form's family on each paint and disposed
            // right after.
            using (Font big = new Font(Font.FontFamily, 20, FontStyle.Bold))
            {
                e.Graphics.DrawString(b.Cat, Font, Brushes.Gold, 16, 14);
                e.Graphics.DrawString(b.Titulo, big, Brushes.White, 14, 36);
                e.Graphics.DrawString(b.Sub, Font, Brushes.Gainsboro, 16, 84);
            }
        }

        // The rows whose Name holds the search text, case aside; an empty box keeps them all.
        internal List<RankEntry> VisibleRanking()
        {
            string text = _search.Text;
            // IndexOf finds an empty string at position 0, which is how an empty box keeps every
            // row; "KAI" matches both "Kaizer" and "kairo".
            return _ranking.FindAll(r => r.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private void PaintRanking(object sender, PaintEventArgs e)
        {
            // Rows are 46 pixels apart, a 40-pixel avatar box plus a 6-pixel gap, so they start at
            // y = 4, 50, 96; each row's two text lines sit at y + 4 and y + 22.
            int y = 4;
            foreach (RankEntry r in VisibleRanking())
            {
                Rectangle box = new Rectangle(4, y, 40, 40);
                if (r.Img != null) e.Graphics.DrawImage(r.Img, box);
                else e.Graphics.DrawRectangle(Pens.Silver, box);
                e.Graphics.DrawString(r.Pos + ". " + r.Name + "  Nv. " + r.Level, Font, Brushes.Black, 52, y + 4);
                e.Graphics.DrawString(r.Job + " - " + r.Guild, Font, Brushes.Gray, 52, y + 22);
                y += 46;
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
                // The game's executable is GameProcess plus ".exe" in the launcher's folder, and
                // it runs with that folder as its working directory.
                ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(dir, DiscordPresence.GameProcess + ".exe"));
                psi.WorkingDirectory = dir;
                psi.UseShellExecute = false;
                Process.Start(psi);
                // The game and the presence copy go on without the launcher.
                Close();
            }
            catch (Exception ex)
            {
                // If the start fails the window stays open with the message, and Play stays
                // available to try again.
                _status.Text = "Nao foi possivel iniciar o jogo: " + ex.Message;
            }
        }
    }
}
