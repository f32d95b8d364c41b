/*
 * Adapts Rhino's status bar progress meter to IProgress<int>: the constructor shows the meter,
 * each Report advances it by one, and Dispose hides it.
 */
using System;
using Eto.Forms;
using Rhino.UI;

namespace ZenriLio.Core.Mesh;

// Drives Rhino's message-bar progress meter; a no-op when the meter was not shown.
internal sealed class StatusBarProgress : IProgress<int>, IDisposable
{
    private readonly bool _show;
    private int _processed;

    public StatusBarProgress(int total, string label, bool show = true)
    {
        _show = show;
        if (show)
        {
            StatusBar.ShowProgressMeter(0, total, label, true, true);
        }
    }

    public void Dispose()
    {
        if (_show)
        {
            StatusBar.HideProgressMeter();
        }
    }

    /// <summary>
    /// The reported value is ignored because the meter counts calls, and RunIteration pumps the UI
    /// loop so the bar repaints during long work.
    /// </summary>
    public void Report(int _)
    {
        if (!_show)
        {
            return;
        }
        StatusBar.UpdateProgressMeter(++_processed, true);
        Application.Instance.RunIteration();
    }
}
