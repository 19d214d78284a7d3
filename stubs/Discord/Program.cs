// Stand-in for the Discord client (a host program, not rebuilt): serves the IPC pipe
// discord-ipc-0 and prints the frames that the launcher's presence sends.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

internal static class Program
{
    private static void Main()
    {
        while (true)
        {
            using (NamedPipeServerStream pipe = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut))
            {
                Console.WriteLine("Waiting on discord-ipc-0");
                pipe.WaitForConnection();
                try { Serve(pipe); }
                catch (IOException) { }
                Console.WriteLine("Connection dropped");
            }
        }
    }

    private static void Serve(Stream pipe)
    {
        Print(pipe);
        Send(pipe, 1, "{\"cmd\":\"DISPATCH\",\"evt\":\"READY\",\"data\":{\"v\":1}}");
        bool pinged = false;
        while (true)
        {
            int op = Print(pipe);
            if (op == 2) return;
            // One PING after the first frame, to see the PONG echo its body.
            if (op == 1 && !pinged)
            {
                Send(pipe, 3, "{\"ping\":1}");
                pinged = true;
            }
        }
    }

    // Reads one frame (opcode, length, JSON; little-endian Int32s) and prints it.
    private static int Print(Stream pipe)
    {
        byte[] hdr = Read(pipe, 8);
        int op = BitConverter.ToInt32(hdr, 0);
        string json = Encoding.UTF8.GetString(Read(pipe, BitConverter.ToInt32(hdr, 4)));
        Console.WriteLine((op >= 0 && op < 5 ? "HANDSHAKE FRAME CLOSE PING PONG".Split(' ')[op] : "OP " + op) + ": " + json);
        return op;
    }

    private static byte[] Read(Stream pipe, int count)
    {
        byte[] buf = new byte[count];
        for (int got = 0, r; got < count; got += r)
            if ((r = pipe.Read(buf, got, count - got)) <= 0) throw new EndOfStreamException();
        return buf;
    }

    private static void Send(Stream pipe, int op, string json)
    {
        byte[] body = Encoding.UTF8.GetBytes(json);
        pipe.Write(BitConverter.GetBytes(op), 0, 4);
        pipe.Write(BitConverter.GetBytes(body.Length), 0, 4);
        pipe.Write(body, 0, body.Length);
        pipe.Flush();
    }
}
