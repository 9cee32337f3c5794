using System.Diagnostics;
using System.IO.Pipes;

namespace ScriptingAPI;

/// <summary>
/// Client of the apps' scripting servers (006 ScriptingServiceFacade, 009 OfficeServiceFacade):
/// one named pipe, a handshake, then one command a message, "ID*arg*arg", answered by "OK" or an
/// error text.
/// </summary>
public class Scripting : IScripting
{
    private const string ClientName = "DORRIBEX Office v1";
    private const string ConnectionAccepted = "Connection accepted";

    private readonly string _installFolder;
    private Process? _process;
    private NamedPipeClientStream? _pipe;
    private StreamString? _stream;

    /// <param name="installPath">Path of a file in the folder that holds the apps (TestHelper.InstallPath).</param>
    public Scripting(string installPath)
    {
        _installFolder = Path.GetDirectoryName(installPath) ?? ".";
    }

    public async Task LaunchAppAsync(ScriptingApps app, CancellationToken token)
    {
        // The building acoustics server names its pipe after its own process id.
        var (exe, pipeName) = app switch
        {
            ScriptingApps.EnviromentalNoisePartner => ("PRIROLOR.EnviroNoiseApp.WPF.exe", (Func<int, string>)(_ => "ENPAutomation")),
            ScriptingApps.BuildingAcousticsPartner => ("PRIROLOR.BuildingAcoustics.WPF.exe", id => $"BAPAutomation{id}"),
            _ => throw new NotSupportedException($"{app} has no scripting server"),
        };
        _process = Process.Start(new ProcessStartInfo(Path.Combine(_installFolder, exe)) { WorkingDirectory = _installFolder });
        await ConnectAsync(pipeName(_process!.Id), token);
    }

    /// <summary>Connects to a running app's pipe and does the handshake its server expects.</summary>
    public async Task ConnectAsync(string pipeName, CancellationToken token)
    {
        _pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await _pipe.ConnectAsync(token);
        _stream = new StreamString(_pipe);
        // The server announces its own version first; any version is accepted here.
        await _stream.ReadStringAsync(token);
        await _stream.WriteStringAsync(ClientName, token);
        var answer = await _stream.ReadStringAsync(token);
        if (answer != ConnectionAccepted)
            throw new InvalidOperationException($"Handshake refused: {answer}");
    }

    /// <summary>Sends one command and returns the server's answer.</summary>
    public async Task<string> SendAsync(string command, CancellationToken token)
    {
        if (_stream == null)
            throw new InvalidOperationException("Not connected to an app");
        await _stream.WriteStringAsync(command, token);
        return await _stream.ReadStringAsync(token);
    }

    private async Task CommandAsync(CancellationToken token, string id, params object[] arguments)
    {
        var answer = await SendAsync(string.Join("*", arguments.Prepend(id)), token);
        if (answer != "OK")
            throw new InvalidOperationException($"{id} failed: {answer}");
    }

    public Task SetLanguageAsync(string language, CancellationToken token) => CommandAsync(token, "SetLanguage", language);

    public Task OpenProjectAsync(string projectPath, CancellationToken token) => CommandAsync(token, "OpenProject", projectPath);

    public Task SwitchTaskAsync(string task, CancellationToken token) => CommandAsync(token, "SwitchTask", task);

    public Task SwitchSubTaskAsync(string subTask, CancellationToken token) => CommandAsync(token, "SwitchSubTask", subTask);

    public Task ToggleRightSidePanelAsync(bool open, CancellationToken token) => CommandAsync(token, "ToggleRightSideMenu", open);

    public Task SwitchRightSideSubMenuAsync(bool open, string subMenu, CancellationToken token) => CommandAsync(token, "SwitchRightSideSubMenu", open, subMenu);

    public Task SubMenuPropertiesToggle(bool show, string subMenu) => CommandAsync(CancellationToken.None, "SubMenuPropertiesToggle", show, subMenu);

    public Task SubMenuAddLine(string subMenu) => CommandAsync(CancellationToken.None, "SubMenuAddLine", subMenu);

    public Task SelectAllAsync(bool select, CancellationToken token) => CommandAsync(token, "SelectAll", select);

    public Task ToggleTableExpanders(bool expand, string row, CancellationToken token) => CommandAsync(token, "ToggleTableExpanders", expand, row);

    public Task<string> GetTableData(CancellationToken token) => SendAsync("GetTableData", token);

    public Task ExportAsync(string outputFile, CancellationToken token) => CommandAsync(token, "Export", outputFile);

    public Task ImportFromInstrumentAsync(string instrumentIp, string projectName, CancellationToken token) => CommandAsync(token, "ImportFromInstrumentNAS", instrumentIp, projectName);

    public Task ImportFromNasAsync(string nasPath, string projectName, CancellationToken token) => CommandAsync(token, "ImportFromNasNAS", nasPath, projectName);

    public Task ShutDownAppAsync(CancellationToken token) => CommandAsync(token, "Shutdown");

    public Task CloseAsync()
    {
        _pipe?.Dispose();
        _pipe = null;
        _stream = null;
        return Task.CompletedTask;
    }

    /// <summary>Kills the app that LaunchAppAsync started, if it still runs.</summary>
    public async Task KillProcess()
    {
        if (_process == null || _process.HasExited)
            return;
        _process.Kill(true);
        await _process.WaitForExitAsync();
    }
}
