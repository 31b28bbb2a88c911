// Stand-in for the public DNS, which is not reachable here: a small DNS server over UDP on
// loopback, answering from the records that a test (or a local try) sets for a name, as a user
// would publish them at their registrar. It answers CNAME and TXT questions (the kinds the
// domain checks ask for) with the records set for that name and type, else with no answer.
// The program's lookups reach it when the setting Dns:NameServer names its endpoint.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Qualetro.Stubs.Dns;

/// <summary>A loopback DNS server answering the CNAME and TXT records set for a name.</summary>
public sealed class LocalDnsServer : IDisposable
{
    private const ushort Cname = 5;
    private const ushort Txt = 16;

    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly ConcurrentDictionary<(string Name, ushort Type), string[]> _records = new();
    private readonly CancellationTokenSource _stop = new();

    public LocalDnsServer() => _ = ServeAsync();

    /// <summary>The server's address, for the setting Dns:NameServer.</summary>
    public IPEndPoint EndPoint => (IPEndPoint)_udp.Client.LocalEndPoint!;

    /// <summary>Sets the records of one type ("CNAME" or "TXT") for a name; no values removes them.</summary>
    public void Set(string name, string type, params string[] values)
    {
        var key = (Normalize(name), type.ToUpperInvariant() switch
        {
            "CNAME" => Cname,
            "TXT" => Txt,
            _ => throw new ArgumentException($"Record type '{type}' is not answered.", nameof(type)),
        });
        if (values.Length == 0) _records.TryRemove(key, out _);
        else _records[key] = values;
    }

    private static string Normalize(string name) => name.TrimEnd('.').ToLowerInvariant();

    private async Task ServeAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            UdpReceiveResult received;
            try { received = await _udp.ReceiveAsync(_stop.Token); }
            catch (Exception) when (_stop.IsCancellationRequested) { return; }
            catch (SocketException) { continue; }
            var answer = Answer(received.Buffer);
            if (answer is not null) await _udp.SendAsync(answer, received.RemoteEndPoint);
        }
    }

    /// <summary>The response to one query: its header and question, then the records set for the question.</summary>
    private byte[]? Answer(byte[] query)
    {
        if (query.Length < 12) return null;
        var labels = new List<string>();
        var at = 12;
        while (at < query.Length && query[at] != 0)
        {
            labels.Add(Encoding.ASCII.GetString(query, at + 1, query[at]));
            at += query[at] + 1;
        }
        var questionEnd = at + 5;
        if (questionEnd > query.Length) return null;
        var type = (ushort)(query[at + 1] << 8 | query[at + 2]);
        var records = _records.TryGetValue((Normalize(string.Join('.', labels)), type), out var values) ? values : [];

        using var response = new MemoryStream();
        response.Write(query, 0, 2);                                // id
        response.Write([(byte)(0x80 | query[2] & 0x01), 0x80]);     // a response, recursion as asked and available
        response.Write([0, 1, 0, (byte)records.Length, 0, 0, 0, 0]); // one question, the answers, nothing else
        response.Write(query, 12, questionEnd - 12);
        foreach (var value in records)
        {
            var data = type == Cname ? EncodeName(value) : EncodeText(value);
            response.Write([0xC0, 12, (byte)(type >> 8), (byte)type, 0, 1, 0, 0, 0, 0, (byte)(data.Length >> 8), (byte)data.Length]);
            response.Write(data);
        }
        return response.ToArray();
    }

    private static byte[] EncodeName(string name)
    {
        var bytes = new List<byte>();
        foreach (var label in name.TrimEnd('.').Split('.'))
        {
            bytes.Add((byte)label.Length);
            bytes.AddRange(Encoding.ASCII.GetBytes(label));
        }
        bytes.Add(0);
        return [.. bytes];
    }

    /// <summary>A TXT value as its character-strings of at most 255 bytes.</summary>
    private static byte[] EncodeText(string text)
    {
        var utf8 = Encoding.UTF8.GetBytes(text);
        var bytes = new List<byte>();
        for (var i = 0; i == 0 || i < utf8.Length; i += 255)
        {
            var part = utf8.AsSpan(i, Math.Min(255, utf8.Length - i));
            bytes.Add((byte)part.Length);
            bytes.AddRange(part.ToArray());
        }
        return [.. bytes];
    }

    public void Dispose()
    {
        _stop.Cancel();
        _udp.Dispose();
    }
}
