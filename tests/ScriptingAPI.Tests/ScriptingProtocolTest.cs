/*
 * Runs a scripted pipe server on a background task and drives the Scripting client against it
 * through the handshake, one accepted command, and one command answered with an error that must
 * surface as an exception. The server returns the first command it read, so the test can check the
 * exact text the client sent.
 */
using System.IO.Pipes;
using System.Text;
using NUnit.Framework;
using ScriptingAPI;

namespace ScriptingAPI.Tests;

/// <summary>
/// The test's own pipe server speaks the apps' protocol (OfficeServiceFacade): frames of a
/// big-endian two-byte length and UTF-16LE text, a handshake, then "ID*arg*arg" commands.
/// </summary>
public class ScriptingProtocolTest
{
    [Test]
    public async Task Handshake_ThenCommandsAnsweredOkOrError()
    {
        // A fresh GUID makes the pipe name unique for each run.
        var name = "ScriptingTest" + Guid.NewGuid().ToString("N");
        using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var serverSide = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync();
            Write(server, "DORRIBEX Office Service v1");
            var clientName = Read(server);
            Write(server, clientName == "DORRIBEX Office v1" ? "Connection accepted" : "Unknown version");
            var command = Read(server);
            var arguments = command.Split('*');
            // Only a true first argument gets OK; the client sends it as "True", the string form
            // of bool.
            Write(server, arguments[0] == "SwitchRightSideSubMenu" && bool.Parse(arguments[1]) ? "OK" : "Error");
            Read(server);
            // The second command always gets an error reply, which OpenProjectAsync must turn into
            // an InvalidOperationException carrying that text.
            Write(server, "Error: No valid project specified");
            return command;
        });
        // The 20-second limit makes a stuck exchange fail the test instead of hanging it.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var api = new Scripting("app.exe");

        await api.ConnectAsync(name, cts.Token);
        await api.SwitchRightSideSubMenuAsync(true, "Notes", cts.Token);
        var error = Assert.ThrowsAsync<InvalidOperationException>(() => api.OpenProjectAsync("missing.ba", cts.Token));

        Assert.That(await serverSide.WaitAsync(cts.Token), Is.EqualTo("SwitchRightSideSubMenu*True*Notes"));
        Assert.That(error.Message, Does.Contain("No valid project specified"));
        await api.CloseAsync();
    }

    private static void Write(Stream stream, string text)
    {
        var bytes = Encoding.Unicode.GetBytes(text);
        // The high byte goes first, and the count is in bytes, two per UTF-16 character.
        stream.Write([(byte)(bytes.Length >> 8), (byte)bytes.Length]);
        stream.Write(bytes);
    }

    private static string Read(Stream stream)
    {
        var length = new byte[2];
        stream.ReadExactly(length);
        // The length is big-endian: bytes 0x01 0x02 give 258 bytes, which is 129 characters.
        var bytes = new byte[length[0] * 256 + length[1]];
        stream.ReadExactly(bytes);
        return Encoding.Unicode.GetString(bytes);
    }
}
