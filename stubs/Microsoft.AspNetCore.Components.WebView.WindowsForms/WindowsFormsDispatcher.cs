/*
 * Part of the replacement for the package Microsoft.AspNetCore.Components.WebView.WindowsForms,
 * which is not served: the Blazor dispatcher of a BlazorWebView, which runs the renderer's work on
 * the control's UI thread.
 */
using System.Windows.Forms;

namespace Microsoft.AspNetCore.Components.WebView.WindowsForms;

/// <summary>Runs work at once on the UI thread, and from any other thread through Control.BeginInvoke.</summary>
internal sealed class WindowsFormsDispatcher : Dispatcher
{
    private readonly Control _control;

    public WindowsFormsDispatcher(Control control) => _control = control;

    public override bool CheckAccess() => !_control.InvokeRequired;

    public override Task InvokeAsync(Action workItem) => Run(() => { workItem(); return Task.FromResult(true); });

    public override Task InvokeAsync(Func<Task> workItem) => Run(async () => { await workItem(); return true; });

    public override Task<TResult> InvokeAsync<TResult>(Func<TResult> workItem) => Run(() => Task.FromResult(workItem()));

    public override Task<TResult> InvokeAsync<TResult>(Func<Task<TResult>> workItem) => Run(workItem);

    private Task<TResult> Run<TResult>(Func<Task<TResult>> workItem)
    {
        if (CheckAccess())
        {
            try { return workItem(); }
            catch (Exception e) { return Task.FromException<TResult>(e); }
        }
        var done = new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        _control.BeginInvoke(new Action(async () =>
        {
            try { done.SetResult(await workItem()); }
            catch (Exception e) { done.SetException(e); }
        }));
        return done.Task;
    }
}
