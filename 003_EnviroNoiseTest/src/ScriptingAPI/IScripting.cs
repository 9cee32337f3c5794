namespace ScriptingAPI;

/// <summary>
/// Drives a running app through its scripting pipe. Each call sends one command and awaits the
/// app's answer; an answer other than "OK" is thrown as an InvalidOperationException.
/// </summary>
public interface IScripting
{
    Task LaunchAppAsync(ScriptingApps app, CancellationToken token);
    Task SetLanguageAsync(string language, CancellationToken token);
    Task OpenProjectAsync(string projectPath, CancellationToken token);
    Task SwitchTaskAsync(string task, CancellationToken token);
    Task SwitchSubTaskAsync(string subTask, CancellationToken token);
    Task ToggleRightSidePanelAsync(bool open, CancellationToken token);
    Task SwitchRightSideSubMenuAsync(bool open, string subMenu, CancellationToken token);
    Task SubMenuPropertiesToggle(bool show, string subMenu);
    Task SubMenuAddLine(string subMenu);
    Task SelectAllAsync(bool select, CancellationToken token);
    Task ToggleTableExpanders(bool expand, string row, CancellationToken token);
    /// <summary>Returns the table of the current sub task as the app copies it (tab-separated lines).</summary>
    Task<string> GetTableData(CancellationToken token);
    Task ExportAsync(string outputFile, CancellationToken token);
    Task ImportFromInstrumentAsync(string instrumentIp, string projectName, CancellationToken token);
    Task ImportFromNasAsync(string nasPath, string projectName, CancellationToken token);
    Task ShutDownAppAsync(CancellationToken token);
    /// <summary>Closes the pipe; the app keeps running.</summary>
    Task CloseAsync();
}
