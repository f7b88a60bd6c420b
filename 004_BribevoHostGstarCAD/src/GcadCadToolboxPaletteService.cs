/*
 * Shows and hides one palette docked at the side of the CAD window, which holds a personal-center
 * toolbox control. The palette and control are kept in static fields, so every instance of this
 * service shares them. ShowToolbox creates them when needed, reloads the layout, and then docks
 * and sizes the palette.
 */
using System.Drawing;
using System.Windows.Forms;
using GrxCAD.Runtime;
using GrxCAD.Windows;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.PersonalCenter;

namespace Bribevo.Host.GstarCAD
{
    internal sealed class GcadCadToolboxPaletteService
    {
        private const int DockedWidth = 118;
        /// <summary>
        /// This zero-width character is added to the palette name, so the name looks the same as
        /// the layout title but is a different string.
        /// </summary>
        private const string PaletteStateSuffix = "\u200B";
        private static PaletteSet? _paletteSet;
        private static PersonalCenterToolboxControl? _toolboxControl;

        private readonly PersonalCenterRuntimeService _runtimeService;

        public GcadCadToolboxPaletteService(GcadCadHostEnvironment environment)
        {
            _runtimeService = new PersonalCenterRuntimeService(environment);
        }

        public void ShowToolbox()
        {
            EnsurePalette();
            // The layout is reloaded every time the palette is shown, not just when it is created.
            _toolboxControl!.ReloadLayout();
            // Docking and size are set again on each show, which puts the palette back on the
            // right at its fixed width.
            _paletteSet!.Dock = DockSides.Right;
            _paletteSet.Visible = true;
            _paletteSet.MinimumSize = new Size(DockedWidth, 540);
            _paletteSet.Size = new Size(DockedWidth, 760);
        }

        public void HideToolbox()
        {
            // Calling this before the palette has ever been shown does nothing.
            if (_paletteSet == null)
            {
                return;
            }

            _paletteSet.Visible = false;
        }

        private void EnsurePalette()
        {
            // If the control has been disposed, a new control and a new palette are built.
            if (_paletteSet != null && _toolboxControl != null && !_toolboxControl.IsDisposed)
            {
                return;
            }

            var title = _runtimeService.GetToolboxLayout().Title;
            _toolboxControl = new PersonalCenterToolboxControl(_runtimeService);
            _paletteSet = new PaletteSet(title + PaletteStateSuffix);
            _paletteSet.Style =
                PaletteSetStyles.ShowPropertiesMenu
                | PaletteSetStyles.ShowAutoHideButton
                | PaletteSetStyles.ShowCloseButton;
            _paletteSet.DockEnabled = DockSides.Left | DockSides.Right;
            _paletteSet.Dock = DockSides.Right;
            _paletteSet.Add(title, _toolboxControl);
            _paletteSet.MinimumSize = new Size(DockedWidth, 540);
            _paletteSet.Size = new Size(DockedWidth, 760);
        }
    }
}
