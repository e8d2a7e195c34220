// Stand-in for the Source dedicated server (srcds_linux), Valve's program, which can't be had here.
// A plain program that lets the module run: it serves Source RCON on -ip/-port, sends its log by UDP
// to +logaddress_add, writes <name>.dem on tv_record and ends on exit or quit. It never reads standard
// input.
using System.Net;
using System.Net.Sockets;
using System.Text;

string Arg(string name)
{
    int i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
}

File.WriteAllLines("srcds_args.txt", args);
string game = Arg("-game") ?? "game";
Directory.CreateDirectory(Path.Combine(game, "cfg"));
Directory.CreateDirectory(Path.Combine(game, "maps"));

var ip = IPAddress.Parse(Arg("-ip") ?? Arg("+ip") ?? "127.0.0.1");
string password = Arg("+rcon_password");
// ip:port, or "ip port" for HLDS (app 90)
string[] logAddress = Arg("+logaddress_add")?.Split(':') ?? [];
if (logAddress.Length == 1)
    logAddress = [logAddress[0], args[Array.IndexOf(args, "+logaddress_add") + 2]];
IPEndPoint logTo = logAddress.Length == 2 ? new(IPAddress.Parse(logAddress[0]), int.Parse(logAddress[1])) : null;
using var udp = new UdpClient(new IPEndPoint(ip, 0));

void Log(string text)
{
    if (logTo == null)
        return;
    byte[] packet = [0xFF, 0xFF, 0xFF, 0xFF, .. Encoding.UTF8.GetBytes($"RL {DateTime.Now:MM/dd/yyyy - HH:mm:ss}: {text}\n\0")];
    lock (udp)
        udp.Send(packet, packet.Length, logTo);
}

string Execute(string command)
{
    string[] words = command.Split(' ', 2);
    string rest = words.ElementAtOrDefault(1) ?? "";
    switch (words[0])
    {
        case "exit":
        case "quit":
            Environment.Exit(0);
            break;
        case "say":
            Log($"\"Console<0><Console><Console>\" say \"{rest}\"");
            break;
        case "tv_record":
            File.WriteAllText(rest.Trim('"') + ".dem", "demo");
            break;
        case "status":
            return $"hostname: {Arg("+hostname")}\nmap     : {Arg("+map")}";
    }
    return "";
}

var listener = new TcpListener(ip, int.Parse(Arg("-port") ?? "27015"));
try
{
    listener.Start();
}
catch (SocketException e)
{
    Console.Error.WriteLine($"Could not listen for RCON: {e.Message}");
    return 1;
}
_ = Task.Run(async () =>
{
    await Task.Delay(1000);
    Log("VAC secure mode is activated.");
});

while (true)
{
    TcpClient client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client));
}

// One RCON connection: size, id and type as little-endian ints, then the body and two NULs.
void Serve(TcpClient client)
{
    using var stream = client.GetStream();
    using var reader = new BinaryReader(stream);
    using var writer = new BinaryWriter(stream);
    void Send(int id, int type, string body)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        writer.Write(bytes.Length + 10);
        writer.Write(id);
        writer.Write(type);
        writer.Write(bytes);
        writer.Write((short)0);
        writer.Flush();
    }

    bool authenticated = false;
    try
    {
        while (true)
        {
            int size = reader.ReadInt32(), id = reader.ReadInt32(), type = reader.ReadInt32();
            string body = Encoding.UTF8.GetString(reader.ReadBytes(size - 8)).TrimEnd('\0');
            if (type == 3)
            {
                authenticated = body == password;
                Send(id, 0, "");
                Send(authenticated ? id : -1, 2, "");
            }
            else if (type == 2 && authenticated)
            {
                Log($"rcon from \"{client.Client.RemoteEndPoint}\": command \"{body}\"");
                Send(id, 0, Execute(body));
            }
        }
    }
    catch (EndOfStreamException)
    {
    }
    catch (IOException)
    {
    }
}
