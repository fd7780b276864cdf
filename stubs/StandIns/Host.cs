// Stand-in for the host audio program ("BH", ElveZo): replaces its end of the named pipe
// BH2LMSERVER. Framing both ways: 4-byte little-endian Int32 byte length, then that many UTF-8
// bytes. Several programs may connect; the latest one is the one it talks to. It logs what the program sends, answers the program's requests the
// way MainWindow.OnServerMessage expects, and lets a person or a script send any line
// (see /host/... in Program.cs).
using System.IO.Pipes;
using System.Text;

namespace StandIns;

public class BhHost
{
    readonly string logFile;
    readonly object gate = new();
    NamedPipeServerStream pipe;
    public readonly List<string> Received = new();
    public readonly SortedSet<string> Held = new();   // packs the host holds in its database
    public string SignedIn;                            // fields after RESPONSE_SIGNEDIN, as last received
    public bool Pongs = true;
    public bool Connected => pipe?.IsConnected == true;

    public BhHost(string workDir) { logFile = Path.Combine(workDir, "host.log"); }

    void Log(string line) { lock (logFile) File.AppendAllText(logFile, $"{DateTime.Now:HH:mm:ss.fff} {line}\n"); }

    public async Task Run(CancellationToken stop)
    {
        if (!OperatingSystem.IsWindows()) File.Delete(Path.Combine(Path.GetTempPath(), "CoreFxPipe_BH2LMSERVER")); // stale socket of an earlier run
        while (!stop.IsCancellationRequested)
        {
            var server = new NamedPipeServerStream("BH2LMSERVER", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try { await server.WaitForConnectionAsync(stop); }
            catch (OperationCanceledException) { server.Dispose(); break; }
            _ = Task.Run(() => Serve(server, stop));
        }
    }

    async Task Serve(NamedPipeServerStream server, CancellationToken stop)
    {
        lock (gate) pipe = server;
        Log("== program connected");
        try
        {
            while (true)
            {
                var len = new byte[4];
                if (!await ReadAll(server, len, stop)) break;
                var body = new byte[BitConverter.ToInt32(len)];
                if (!await ReadAll(server, body, stop)) break;
                var msg = Encoding.UTF8.GetString(body);
                lock (Received) Received.Add(msg);
                Log("<- " + msg);
                var answer = Answer(msg);
                if (answer != null) Send(answer, server);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Log("!! " + e.Message); }
        lock (gate) if (pipe == server) pipe = null;
        Log("== program disconnected");
        server.Dispose();
    }

    static async Task<bool> ReadAll(Stream s, byte[] buf, CancellationToken stop)
    {
        int got = 0;
        while (got < buf.Length)
        {
            int n = await s.ReadAsync(buf.AsMemory(got), stop);
            if (n == 0) return false;
            got += n;
        }
        return true;
    }

    // Sends one message line to the program; false when no program is connected.
    public bool Send(string msg, NamedPipeServerStream to = null)
    {
        lock (gate)
        {
            to ??= pipe;
            if (to == null || !to.IsConnected) return false;
            var body = Encoding.UTF8.GetBytes(msg);
            to.Write(BitConverter.GetBytes(body.Length));
            to.Write(body);
            to.Flush();
        }
        Log("-> " + msg);
        return true;
    }

    // The host's answer to one message of the program, or null for none.
    string Answer(string msg)
    {
        var t = msg.Split(":::");
        lock (Held)
        {
            switch (t[0])
            {
                case "REQUEST_PING": return Pongs ? "RESPONSE_PONG" : null;
                case "REQUEST_EXISTCPINBHDB": return "RESPONSE_EXISTCPINBHDB" + string.Concat(Held.Select(s => ":::" + s));
                // REQUEST_ADDTODB:::db:::library:::user:::SKU:::...; FROMDOWNLOADED has download and working paths too.
                case "REQUEST_ADDTODB" when t.Length > 4: Held.Add(t[4]); return "RESPONSE_ADDEDDBINBH:::" + t[4];
                case "REQUEST_ADDTODBFROMDOWNLOADED" when t.Length > 6: Held.Add(t[6]); return "RESPONSE_ADDEDDBINBH:::" + t[6];
                case "REQUEST_VIEWINBH": return "RESPONSE_VIEWINBH";
                case "REQUEST_PREVIEW": case "REQUEST_NOWRESUME": return "RESPONSE_NOWPLAYING";
                case "REQUEST_NOWSTOPPING": return "RESPONSE_NOWSTOPPING";
                case "REQUEST_SIGNIN": return SignedIn != null ? "RESPONSE_SIGNEDIN:::" + SignedIn : "RESPONSE_NOSIGNIN";
                case "RESPONSE_SIGNEDIN": SignedIn = string.Join(":::", t.Skip(1)); return null;
                case "RESPONSE_SIGNEDOUT": SignedIn = null; return null;
                default: return null;
            }
        }
    }

    public bool Remove(string sku)
    {
        lock (Held) if (!Held.Remove(sku)) return false;
        Send("RESPONSE_REMOVEDDBINBH:::" + sku);
        return true;
    }

    public object State()
    {
        lock (Held) return new { connected = Connected, pongs = Pongs, held = Held.ToArray(), signedIn = SignedIn != null, signedInFields = SignedIn?.Split(":::"), received = Received.Count };
    }
}
