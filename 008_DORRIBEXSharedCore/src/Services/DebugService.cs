/*
 * Captures console lines: the constructor installs itself as Console.Out and keeps the previous
 * writer, which Dispose and the finalizer restore. Each WriteLine(string) is logged, announced and
 * passed on.
 */
using System;
using System.Text;
using System.IO;

namespace DORRIBEX.Shared.Core.Services;

public class DebugService : TextWriter, IDebugService
{
    public DebugService()
    {
        _originalWriter = Console.Out;
        Console.SetOut(this);
    }

    ~DebugService()
    {
        Dispose(false);
    }

    private readonly TextWriter _originalWriter;
    private readonly StringBuilder _text = new(16384);

    public string GetDebugText() => _text.ToString();

    public void ClearText() => _text.Clear();

    public override void WriteLine(string value)
    {
        // Each line is followed by a blank line, and TextChanged receives the whole log, not just
        // the new line.
        _text.Append($"{value}\r\n\r\n");
        TextChanged?.Invoke(this, _text.ToString());
        _originalWriter.WriteLine(value);
    }

    public event EventHandler<string> TextChanged;

    public override Encoding Encoding => Encoding.ASCII;

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        Console.SetOut(_originalWriter);
    }
}
