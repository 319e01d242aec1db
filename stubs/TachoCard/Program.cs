// Stand-in for a tachograph driver card (a device): a virtual card for vsmartcard's vpcd reader.
// Usage: dotnet TachoCard.dll CARDFILE [PORT] [--6c]
//   CARDFILE: one EF a line, "MF|G1|G2 FID HEXBYTES"; the card holds exactly the EFs listed.
//   PORT: 35963 ("Virtual PCD 00 00", the default) or 35964 ("Virtual PCD 00 01").
//   --6c: a READ BINARY past the end of the EF answers 6Cxx (xx the bytes left) instead of 6700.
// vpcd's messages, both ways, are a 2-byte big-endian length then the bytes. A 1-byte message
// from vpcd is a control (0 power off, 1 power on, 2 reset, 4 send the ATR); a longer one is a
// command APDU, answered with the response APDU.
using System.Net.Sockets;
using System.Security.Cryptography;

var dfs = new Dictionary<string, Dictionary<int, byte[]>>();
foreach (var line in File.ReadAllLines(args[0]))
{
    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length < 2)
        continue;
    if (!dfs.ContainsKey(parts[0]))
        dfs[parts[0]] = new Dictionary<int, byte[]>();
    dfs[parts[0]][Convert.ToInt32(parts[1], 16)] = Convert.FromHexString(parts.Length > 2 ? parts[2] : "");
}
int port = args.Skip(1).Where(a => a != "--6c").Select(int.Parse).DefaultIfEmpty(35963).First();
bool answer6C = args.Contains("--6c");
var aids = new Dictionary<string, string> { ["FF544143484F"] = "G1", ["FF534D524454"] = "G2" };
byte[] atr = { 0x3B, 0x00 }; // T=0 only
using var rsa = RSA.Create(1024);
using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);

string df = "MF";
byte[]? ef = null, hash = null;

using var client = new TcpClient("127.0.0.1", port) { NoDelay = true };
var stream = client.GetStream();
Console.WriteLine("Card inserted on port " + port);
while (true)
{
    var message = Receive();
    if (message == null)
        break;
    if (message.Length == 1)
    {
        if (message[0] == 4)
            Send(atr);
        else
        {
            Console.WriteLine(message[0] == 0 ? "Power off" : message[0] == 1 ? "Power on" : "Reset");
            df = "MF";
            ef = hash = null;
        }
    }
    else
        Send(Answer(message));
}

byte[] Answer(byte[] apdu)
{
    int offset = (apdu[2] & 0x7F) << 8 | apdu[3];
    int le = apdu.Length == 5 && apdu[4] != 0 ? apdu[4] : 256;
    var data = apdu.Skip(5).ToArray();
    switch ((apdu[0], apdu[1], apdu[2], apdu[3]))
    {
        case (0x00, 0xA4, 0x04, 0x0C):
            if (!aids.TryGetValue(Convert.ToHexString(data), out var aid) || !dfs.ContainsKey(aid))
                return Status(0x6A82);
            df = aid;
            ef = null;
            return Status(0x9000);
        case (0x00, 0xA4, 0x02, 0x0C):
            if (!dfs.TryGetValue(df, out var efs) || !efs.TryGetValue(data[0] << 8 | data[1], out var selected))
                return Status(0x6A82);
            ef = selected;
            return Status(0x9000);
        case (0x00, 0xB0, _, _):
            if (ef == null)
                return Status(0x6986);
            if (offset >= ef.Length)
                return Status(0x6B00);
            if (offset + le > ef.Length)
                return Status(answer6C ? 0x6C00 | ef.Length - offset : 0x6700);
            return ef.Skip(offset).Take(le).Concat(Status(0x9000)).ToArray();
        case (0x00, 0xD6, _, _):
            if (ef == null)
                return Status(0x6986);
            if (offset + data.Length > ef.Length)
                return Status(0x6700);
            data.CopyTo(ef, offset);
            return Status(0x9000);
        case (0x80, 0x2A, 0x90, 0x00):
            if (ef == null)
                return Status(0x6986);
            hash = df == "G2" ? SHA256.HashData(ef) : SHA1.HashData(ef);
            return Status(0x9000);
        case (0x00, 0x2A, 0x9E, 0x9A):
            if (hash == null)
                return Status(0x6985);
            if (df == "G2")
                return le == 64 ? ecdsa.SignHash(hash).Concat(Status(0x9000)).ToArray() : Status(0x6700);
            return rsa.SignHash(hash, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1).Concat(Status(0x9000)).ToArray();
        default:
            return Status(0x6D00);
    }
}

static byte[] Status(int sw) => new[] { (byte)(sw >> 8), (byte)sw };

byte[]? Receive()
{
    var length = ReadExactly(2);
    return length == null ? null : ReadExactly(length[0] << 8 | length[1]);
}

byte[]? ReadExactly(int count)
{
    var buffer = new byte[count];
    // vpcd sends the length and the bytes in two writes: acknowledging at once keeps its Nagle
    // algorithm from holding the second write back until a delayed ACK (TCP_QUICKACK, Linux).
    client.Client.SetRawSocketOption(6, 12, BitConverter.GetBytes(1));
    try
    {
        stream.ReadExactly(buffer);
    }
    catch (EndOfStreamException)
    {
        return null;
    }
    return buffer;
}

void Send(byte[] bytes)
{
    stream.Write(new[] { (byte)(bytes.Length >> 8), (byte)bytes.Length }.Concat(bytes).ToArray());
}
