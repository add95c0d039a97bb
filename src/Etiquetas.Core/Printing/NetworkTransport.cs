/*
 * Sends raw printer bytes over a TCP connection and reads back the printer's reply. The
 * constructor connects or throws IOException, Write pushes bytes onto the open stream, and Read
 * gathers the answer until a caller-supplied test says it is whole.
 */
using System.Net.Sockets;
using System.Text;

namespace Etiquetas.Core.Printing;

public sealed class NetworkTransport : IPrintTransport
{
    private readonly TcpClient _client;
    private readonly NetworkStream _stream;

    public NetworkTransport(string host, int port, int timeoutMs = 5000)
    {
        _client = new TcpClient { SendTimeout = 30000 };
        try
        {
            // Wait returns false when the connect does not finish within timeoutMs; a refused or
            // failed connect surfaces as the AggregateException caught below.
            if (!_client.ConnectAsync(host, port).Wait(timeoutMs))
            {
                _client.Dispose();
                throw new IOException($"La impresora {host}:{port} no responde.");
            }
        }
        catch (AggregateException ex)
        {
            _client.Dispose();
            throw new IOException($"No se pudo conectar con {host}:{port}. {ex.InnerException?.Message}");
        }
        _stream = _client.GetStream();
    }

    public void Write(byte[] data) => _stream.Write(data);

    /// <summary>
    /// Waits for the printer's answer. Keeps reading until <paramref name="complete"/>
    /// says the answer is whole or the timeout passes, since the answer may arrive
    /// over several TCP segments.
    /// </summary>
    public string Read(TimeSpan timeout, Func<string, bool> complete)
    {
        var text = new StringBuilder();
        var buffer = new byte[4096];
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline && !complete(text.ToString()))
        {
            // The socket timeout shrinks to what is left before the deadline, never below 100 ms;
            // a read that times out throws IOException and ends the loop with whatever arrived.
            _client.Client.ReceiveTimeout = (int)Math.Max(100, (deadline - DateTime.UtcNow).TotalMilliseconds);
            int n;
            try { n = _stream.Read(buffer, 0, buffer.Length); }
            catch (IOException) { break; }
            if (n <= 0) break;
            text.Append(Encoding.ASCII.GetString(buffer, 0, n));
        }
        return text.ToString();
    }

    public void Dispose()
    {
        _stream.Flush();
        _stream.Dispose();
        _client.Dispose();
    }
}
