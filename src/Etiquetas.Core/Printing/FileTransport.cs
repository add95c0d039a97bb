namespace Etiquetas.Core.Printing;

/// <summary>Writes the raw bytes to a .prn file — for when no printer is attached.</summary>
public sealed class FileTransport : IPrintTransport
{
    private readonly FileStream _file;
    /// <summary>
    /// Overwrites any existing file at path.
    /// </summary>
    public FileTransport(string path) => _file = File.Create(path);
    public void Write(byte[] data) => _file.Write(data);
    public void Dispose() => _file.Dispose();
}

/// <summary>Collects output in memory.</summary>
public sealed class MemoryTransport : IPrintTransport
{
    public MemoryStream Stream { get; } = new();
    public void Write(byte[] data) => Stream.Write(data);
    /// <summary>
    /// Leaves Stream open so collected bytes stay readable after disposal.
    /// </summary>
    public void Dispose() { }
}
