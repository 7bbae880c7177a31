/*
 * Defines a capture source for a desk session: its identity, size and encoding, video start and
 * stop tagged with a generation, input messages and window control. Default members let simple
 * hosts leave out app actions, layout callbacks and panel windows.
 */
namespace DrariLia.Core;

public interface IWorkspaceCapture : IDisposable
{
    string Name { get; }
    int? ProcessID { get; }
    DeskSize Size { get; }
    EncodingInfo Encoding { get; }
    Task Prepare(CancellationToken cancel);
    void StartVideo(uint generation, Action<string> failed);
    Task StopVideo();
    void Handle(DeskMessage message);
    /// <summary>
    /// Releasing focus goes through Handle as a releaseInput message, so implementations treat it
    /// like any other message.
    /// </summary>
    void ReleaseFocus() => Handle(new DeskMessage { Type = "releaseInput" });
    Task<AppActionsWire?> AppActions(AppActionsWire wire, Func<RemoteAppAction, bool> canInvoke) =>
        Task.FromResult<AppActionsWire?>(null);
    void RestoreWindows();
    void CloseDisplay();
    bool HasProducedVideo => true;
    Task Reconcile(CancellationToken cancel);
    Action? OnLayoutChange { get => null; set { } }
    /// <summary>
    /// Both panel members throw by default, so callers must not use them on hosts that don't
    /// override them.
    /// </summary>
    IWorkspaceCapture[] PanelCaptures() =>
        throw new InvalidOperationException("This host does not support App Windows.");
    void ShowDialogs() { }
    Task ArrangePanels(CancellationToken cancel) =>
        throw new InvalidOperationException("This host does not support App Windows.");
}
