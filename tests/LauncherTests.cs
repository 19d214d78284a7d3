/*
 * Checks the launcher end to end: the presence loop against a pipe server that plays the Discord
 * side, and the updater window against the server named in its configuration. The presence test
 * reads and writes the length-prefixed frames itself and expects handshake, activity, ping reply
 * and close in that order. The window tests show a real form and pump its messages until a
 * condition holds, since every update from the form's threads arrives through the message queue.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// The windows share one message loop and the presence its static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalraRa.Tests
{
    public class PresenceTests
    {
        [Fact]
        public async Task PresenceSendsActivityAnswersPingAndClosesWhenNothingRuns()
        {
            // The pipe is created before the presence thread starts, so its first connect finds a
            // server.
            using (NamedPipeServerStream pipe = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut))
            {
                Thread run = new Thread(Presence.RunPresenceProcess);
                run.Start();
                Task talk = Task.Run(delegate
                {
                    pipe.WaitForConnection();
                    // Each Read also asserts the opcode: 0 handshake, 1 frame, 4 pong, 2 close.
                    Assert.Contains("\"client_id\":\"YOUR_DISCORD_APP_ID\"", Read(pipe, 0));
                    Send(pipe, 1, "{\"evt\":\"READY\"}");
                    string activity = Read(pipe, 1);
                    Assert.Contains("\"cmd\":\"SET_ACTIVITY\"", activity);
                    Assert.Contains("\"details\":\"Servidor privado v232\",\"state\":\"Progressao justa, sem pay-to-win\"", activity);
                    // The pong must echo the ping's body unchanged.
                    Send(pipe, 3, "{\"n\":7}");
                    Assert.Equal("{\"n\":7}", Read(pipe, 4));
                    // Nothing else of the launcher's or the game's runs, so the presence ends.
                    Assert.Equal("{}", Read(pipe, 2));
                });
                // WhenAny bounds the exchange at 30 s; awaiting talk afterwards rethrows any
                // assertion that failed inside it.
                Assert.Same(talk, await Task.WhenAny(talk, Task.Delay(30000)));
                await talk;
                // The presence loop sleeps 5 s before each check, so the close comes some seconds
                // later and the thread must return soon after.
                Assert.True(run.Join(5000));
            }
        }

        private static string Read(Stream pipe, int opcode)
        {
            byte[] hdr = new byte[8];
            // One Read is expected to return the whole header or body; a short read fails the
            // test.
            Assert.Equal(8, pipe.Read(hdr, 0, 8));
            Assert.Equal(opcode, BitConverter.ToInt32(hdr, 0));
            byte[] body = new byte[BitConverter.ToInt32(hdr, 4)];
            Assert.Equal(body.Length, pipe.Read(body, 0, body.Length));
            return Encoding.UTF8.GetString(body);
        }

        private static void Send(Stream pipe, int opcode, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            pipe.Write(BitConverter.GetBytes(opcode), 0, 4);
            pipe.Write(BitConverter.GetBytes(body.Length), 0, 4);
            pipe.Write(body, 0, body.Length);
        }
    }

    public class PatcherFormTests
    {
        // Under the test runner the launcher's folder is the tests' folder.
        private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string Www = Path.Combine(Dir, "../../../../stubs/www/");

        // Shows the window and runs its messages until done holds or 20 s pass.
        internal static void ShowUntil(PatcherForm form, Func<bool> done)
        {
            form.Show();
            // DoEvents runs the callbacks the form's threads queue with BeginInvoke; the loop also
            // ends on timeout, so the assertions after it report the status text.
            for (DateTime end = DateTime.Now.AddSeconds(20); !done() && DateTime.Now < end; Thread.Sleep(20))
                Application.DoEvents();
        }

        [Fact]
        public void PatchDownloadsWrongAndMissingFilesThenTurnsPlayOn()
        {
            string wrong = Path.Combine(Dir, "version.txt");
            string missing = Path.Combine(Dir, "Data", "Base.wz");
            // version.txt gets contents whose MD5 won't match, and Base.wz is removed, so both
            // must be fetched.
            File.WriteAllText(wrong, "old");
            File.Delete(missing);
            using (PatcherForm form = new PatcherForm())
            {
                ShowUntil(form, () => form._play.Enabled);
                Assert.True(form._play.Enabled, form._status.Text);
            }
            Assert.Equal(File.ReadAllText(Www + "patch/version.txt"), File.ReadAllText(wrong));
            Assert.Equal(File.ReadAllText(Www + "patch/Data/Base.wz"), File.ReadAllText(missing));
        }

        [Fact]
        public void UnreachableServerShowsTheErrorAndKeepsPlayOff()
        {
            using (PatcherForm form = new PatcherForm())
            {
                // Port 9 on the loopback address; the URL is set before Show, so both threads use
                // it.
                form.ServerUrl = "http://127.0.0.1:9/";
                ShowUntil(form, () => form._status.Text.StartsWith("Erro"));
                Assert.StartsWith("Erro ao atualizar: ", form._status.Text);
                Assert.False(form._play.Enabled);
            }
        }

        [Fact]
        public void WindowShowsBannersNewsAndRankingWithAvatarsAndFiltersByName()
        {
            using (PatcherForm form = new PatcherForm())
            {
                // Waits for three avatars, the most this ranking can load, since the fourth entry
                // has none.
                ShowUntil(form, () => form._ranking.Count(r => r.Img != null) == 3);
                Assert.Equal("Nova regiao aberta", form._banners.Last().Titulo);
                Assert.Equal("08/12 09:00  Patch: Correcoes de balanceamento", form._newsList.Items.Cast<string>().Last());
                // The last entry has no Avatar and keeps the empty box.
                Assert.Equal(new[] { true, true, true, false }, form._ranking.Select(r => r.Img != null));
                // Changing the text also repaints the ranking; the filter ignores case.
                form._search.Text = "KAI";
                Assert.Equal(new[] { "Kaizer", "kairo" }, form.VisibleRanking().Select(r => r.Name));
                form._search.Text = "";
                Assert.Equal(4, form.VisibleRanking().Count);
            }
        }

        [Fact]
        public void PlayStartsTheGameAndClosesTheLauncher()
        {
            // No using block: a successful Play closes the shown window, which disposes it.
            PatcherForm form = new PatcherForm();
            ShowUntil(form, () => form._play.Enabled);
            form._play.PerformClick();
            // IsDisposed shows Play reached Close; otherwise the status text carries the start
            // error.
            Assert.True(form.IsDisposed, form._status.Text);
        }
    }
}
