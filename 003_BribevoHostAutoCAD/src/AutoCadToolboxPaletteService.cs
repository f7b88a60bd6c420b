/*
 * Shows and hides one AutoCAD palette set that holds the personal center toolbox, docked on the
 * right at a fixed narrow size. The palette, its control and a retry timer are static, so every
 * instance of this service shares them. ShowToolbox builds the palette on first use, or again
 * after the control is disposed. It then reloads the layout and re-applies the docked layout on up
 * to six timer ticks while the palette stays visible.
 */
using System.Drawing;
using Autodesk.AutoCAD.Windows;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.PersonalCenter;

namespace Bribevo.Host.AutoCAD;

internal sealed class AutoCadToolboxPaletteService
{
    private const int DockedWidth = 118;
    private const int DockedHeight = 760;
    private const int DockedMinHeight = 540;
    private const int DockRetryLimit = 6;
    /// <summary>
    /// Appended only to the palette set's name; the tab added in EnsurePalette uses the bare title.
    /// </summary>
    private const string PaletteStateSuffix = "\u200B";
    private static PaletteSet? _paletteSet;
    private static PersonalCenterToolboxControl? _toolboxControl;
    private static System.Windows.Forms.Timer? _dockRetryTimer;
    /// <summary>
    /// Counts ticks in the current retry run and is reset to zero whenever the timer stops or
    /// restarts.
    /// </summary>
    private static int _dockRetryCount;
    private readonly PersonalCenterRuntimeService _runtimeService;

    public AutoCadToolboxPaletteService(AutoCadHostEnvironment environment)
    {
        _runtimeService = new PersonalCenterRuntimeService(environment);
    }

    public void ShowToolbox()
    {
        EnsurePalette();
        // The null-forgiving operators hold because EnsurePalette has just set both statics.
        _toolboxControl!.ReloadLayout();
        ApplyDockedLayout();
        _paletteSet!.Visible = true;
        StartDockRetry();
    }

    public void HideToolbox()
    {
        if (_paletteSet == null)
        {
            return;
        }

        _paletteSet.Visible = false;
    }

    private void EnsurePalette()
    {
        // Rebuilds when the control has been disposed, even if a palette set still exists.
        if (_paletteSet != null && _toolboxControl != null && !_toolboxControl.IsDisposed)
        {
            return;
        }

        var layout = _runtimeService.GetToolboxLayout();
        _toolboxControl = new PersonalCenterToolboxControl(_runtimeService);
        _paletteSet = new PaletteSet(layout.Title + PaletteStateSuffix)
        {
            Style = PaletteSetStyles.ShowAutoHideButton
                  | PaletteSetStyles.ShowCloseButton
        };
        _paletteSet.Add(layout.Title, _toolboxControl);
        ApplyDockedLayout();
        EnsureDockRetryTimer();
    }

    private static void ApplyDockedLayout()
    {
        if (_paletteSet == null)
        {
            return;
        }

        _paletteSet.DockEnabled = DockSides.Left | DockSides.Right;
        _paletteSet.Dock = DockSides.Right;
        _paletteSet.MinimumSize = new Size(DockedWidth, DockedMinHeight);
        _paletteSet.Size = new Size(DockedWidth, DockedHeight);
    }

    private static void EnsureDockRetryTimer()
    {
        if (_dockRetryTimer != null)
        {
            return;
        }

        _dockRetryTimer = new System.Windows.Forms.Timer
        {
            Interval = 220
        };
        _dockRetryTimer.Tick += (_, _) =>
        {
            // Ends the retry run as soon as the palette is hidden or gone.
            if (_paletteSet == null || !_paletteSet.Visible)
            {
                _dockRetryTimer!.Stop();
                _dockRetryCount = 0;
                return;
            }

            ApplyDockedLayout();
            _dockRetryCount += 1;
            // With a 220 ms interval and a limit of 6, docking is re-applied for about 1.3 seconds
            // after showing.
            if (_dockRetryCount >= DockRetryLimit)
            {
                _dockRetryTimer!.Stop();
                _dockRetryCount = 0;
            }
        };
    }

    private static void StartDockRetry()
    {
        EnsureDockRetryTimer();
        _dockRetryCount = 0;
        // Stopping before starting restarts the interval, so a repeated ShowToolbox begins a fresh
        // run of six ticks.
        _dockRetryTimer!.Stop();
        _dockRetryTimer.Start();
    }
}
