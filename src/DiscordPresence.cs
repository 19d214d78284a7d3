/*
 * Publishes a Discord Rich Presence activity by speaking Discord's local IPC protocol over a named
 * pipe. Start stores the details, state and start time, then starts a worker thread. The worker
 * finds a pipe, sends a handshake, discards the reply and sends one SET_ACTIVITY frame. It then
 * reads frames and answers pings until the pipe ends, a close frame arrives or Stop clears
 * _running. Each frame is an 8-byte header (opcode, then payload length) followed by UTF-8 JSON.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace ZalraRa
{
    /// <summary>
    /// Discord Rich Presence via Discord IPC named pipe.
    /// No extra DLLs: uses NamedPipeClientStream (System.dll) and hand-rolled
    /// JSON (built into the .exe). The App ID must match the registered Discord application.
    /// </summary>
    internal static class DiscordPresence
    {
        /// <summary>
        /// Concatenated unescaped into the handshake JSON, so it must not contain quotes or
        /// backslashes.
        /// </summary>
        private const string AppId = "YOUR_DISCORD_APP_ID";
        private const string LargeImageKey = "logo";   // Asset name in Discord dev portal (lowercase; no leading digits; no dashes)
        /// <summary>
        /// Passed through Esc before it goes into large_text.
        /// </summary>
        private const string LargeImageText = "ZenreDex";
        // The game client's process name; its executable is this name plus ".exe".
        internal const string GameProcess = "MapleStory";

        // Discord IPC opcodes
        private const int OP_HANDSHAKE = 0;
        private const int OP_FRAME = 1;
        private const int OP_CLOSE = 2;
        private const int OP_PING = 3;
        private const int OP_PONG = 4;

        /// <summary>
        /// Set by Run on the worker thread once a connection succeeds, and reset to null by Stop.
        /// </summary>
        private static NamedPipeClientStream _pipe;
        /// <summary>
        /// Held by Stop, SendActivity and the pong reply so that frames written from different
        /// threads are not interleaved on the pipe.
        /// </summary>
        private static readonly object _writeLock = new object();
        private static Thread _thread;
        /// <summary>
        /// Unix seconds taken at Start and sent as timestamps.start, so the elapsed time counts
        /// from that moment.
        /// </summary>
        private static long _startUnix;
        /// <summary>
        /// Volatile because Stop clears it from another thread while Run's loops poll it.
        /// </summary>
        private static volatile bool _running;

        // Current activity state
        private static string _details;
        private static string _state;

        /// <summary>
        /// A second call while running returns early, so its details and state are ignored.
        /// </summary>
        public static void Start(string details = "Servidor privado v232", string state = "Progressao justa, sem pay-to-win")
        {
            if (_running)
                return;
            _running = true;
            _details = details;
            _state = state;
            _startUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            // Background, so the thread does not keep the process alive at exit.
            _thread = new Thread(Run) { IsBackground = true, Name = "DiscordPresence" };
            _thread.Start();
        }

        public static void Stop()
        {
            // Clearing the flag ends Run's probe loop and keep-alive loop at their next check.
            _running = false;
            lock (_writeLock)
            {
                try
                {
                    if (_pipe != null && _pipe.IsConnected)
                    {
                        // Close the IPC connection
                        SendFrame(OP_CLOSE, "{}");
                        _pipe.Dispose();
                    }
                }
                catch { }
                _pipe = null;
            }
        }

        private static void Run()
        {
            // Try pipes discord-ipc-0..9
            try
            {
                // Each candidate pipe gets up to 2000 ms; a failed connect is swallowed and the
                // next index is tried.
                for (int i = 0; i < 10 && _running; i++)
                {
                    try
                    {
                        var p = new NamedPipeClientStream(".", "discord-ipc-" + i,
                            PipeDirection.InOut, PipeOptions.Asynchronous);
                        p.Connect(2000);
                        if (p.IsConnected)
                        {
                            _pipe = p;
                            break;
                        }
                    }
                    catch { }
                }

                if (_pipe == null || !_pipe.IsConnected)
                {
                    // Clearing the flag lets a later Start try again.
                    _running = false;
                    return;
                }

                // Handshake: must send OP_HANDSHAKE with JSON identifying the app.
                SendFrame(OP_HANDSHAKE, "{\"v\":1,\"client_id\":\"" + AppId + "\"}");

                // Drain the response (ignore errors; we just need the pipe open).
                byte[] hdr = new byte[8];
                // Bytes 4-7 hold the payload length, and a body is read only when it is between 1
                // and 1048575 bytes.
                if (ReadExact(hdr, 8))
                {
                    int len = BitConverter.ToInt32(hdr, 4);
                    if (len > 0 && len < 1048576)
                    {
                        byte[] body = new byte[len];
                        ReadExact(body, len);
                    }
                }

                SendActivity();

                // Keep-alive loop: respond to PINGs, otherwise wait.
                while (_running && _pipe != null && _pipe.IsConnected)
                {
                    if (!ReadExact(hdr, 8))
                        break;
                    int opcode = BitConverter.ToInt32(hdr, 0);
                    int len2 = BitConverter.ToInt32(hdr, 4);
                    byte[] body2 = new byte[0];
                    // For a 12-byte ping, len2 is 12 and the same 12 bytes are echoed back in the
                    // pong.
                    if (len2 > 0 && len2 < 1048576)
                    {
                        body2 = new byte[len2];
                        if (!ReadExact(body2, len2))
                            break;
                    }
                    if (opcode == OP_PING)
                    {
                        lock (_writeLock)
                        {
                            SendRaw(OP_PONG, body2);
                        }
                    }
                    else if (opcode == OP_CLOSE)
                    {
                        break;
                    }
                }
            }
            catch { }
        }

        private static void SendActivity()
        {
            // Build SET_ACTIVITY JSON manually.
            StringBuilder sb = new StringBuilder();
            // Use maplestory pid if found, else launcher pid.
            int pid = Process.GetCurrentProcess().Id;
            try
            {
                Process[] ms = Process.GetProcessesByName(GameProcess);
                if (ms.Length > 0) pid = ms[0].Id;
            }
            catch { }

            sb.Append("{\"cmd\":\"SET_ACTIVITY\",\"args\":{\"pid\":");
            sb.Append(pid);
            sb.Append(",\"activity\":{");
            // first decides whether a comma is needed; with empty details and a set state, the
            // object starts directly with "state".
            bool first = true;
            if (!string.IsNullOrEmpty(_details))
            {
                sb.Append("\"details\":\"" + Esc(_details) + "\"");
                first = false;
            }
            if (!string.IsNullOrEmpty(_state))
            {
                if (!first) sb.Append(",");
                sb.Append("\"state\":\"" + Esc(_state) + "\"");
                first = false;
            }
            if (!first) sb.Append(",");
            sb.Append("\"timestamps\":{\"start\":");
            sb.Append(_startUnix);
            sb.Append("},");
            sb.Append("\"assets\":{\"large_image\":\"" + LargeImageKey + "\",\"large_text\":\"" + Esc(LargeImageText) + "\"}");
            // A fresh GUID per command serves as the nonce.
            sb.Append("}},\"nonce\":\"" + Guid.NewGuid().ToString() + "\"}");

            lock (_writeLock)
            {
                SendFrame(OP_FRAME, sb.ToString());
            }
        }

        private static void SendFrame(int opcode, string json)
        {
            SendRaw(opcode, Encoding.UTF8.GetBytes(json));
        }

        /// <summary>
        /// Silently drops the frame when no pipe is connected. A 20-byte payload gives a 28-byte
        /// buffer: opcode at 0-3, 20 at 4-7, payload from 8.
        /// </summary>
        private static void SendRaw(int opcode, byte[] payload)
        {
            if (_pipe == null || !_pipe.IsConnected)
                return;
            byte[] buf = new byte[8 + payload.Length];
            BitConverter.GetBytes(opcode).CopyTo(buf, 0);
            BitConverter.GetBytes(payload.Length).CopyTo(buf, 4);
            payload.CopyTo(buf, 8);
            _pipe.Write(buf, 0, buf.Length);
            _pipe.Flush();
        }

        /// <summary>
        /// Loops because a pipe Read may return fewer bytes than asked; returns false when Read
        /// reports end of stream.
        /// </summary>
        private static bool ReadExact(byte[] buf, int count)
        {
            int got = 0;
            while (got < count)
            {
                int r = _pipe.Read(buf, got, count - got);
                if (r <= 0)
                    return false;
                got += r;
            }
            return true;
        }

        private static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Backslashes are doubled first so the ones added before quotes are not doubled again;
            // for example, a"b becomes a\"b. Line breaks and tabs become spaces.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", " ").Replace("\t", " ");
        }
    }
}
