// Stand-in for the CAD host's palette set: a tool window hosting the plug-in's controls.
using System;
using System.Drawing;
using System.Windows.Forms;

#if AUTOCAD
namespace Autodesk.AutoCAD.Windows
#elif GSTARCAD
namespace GrxCAD.Windows
#elif ZWCAD
namespace ZwSoft.ZwCAD.Windows
#endif
{
    [Flags]
    public enum PaletteSetStyles
    {
        ShowPropertiesMenu = 2,
        ShowAutoHideButton = 4,
        ShowCloseButton = 8,
        NameEditable = 16,
        ShowTabForSingle = 64,
        UsePaletteNameAsTitleForSingle = 128,
        Snappable = 32
    }

    [Flags]
    public enum DockSides
    {
        None = 0,
        Left = 4096,
        Right = 8192,
        Top = 16384,
        Bottom = 32768
    }

    /// <summary>
    /// Shown as a form; docking is recorded but the form floats.
    /// </summary>
    public class PaletteSet
    {
        private readonly Form _form;

        public PaletteSet(string name)
        {
            _form = new Form
            {
                Text = name,
                Name = "PaletteSet",
                FormBorderStyle = FormBorderStyle.SizableToolWindow,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual
            };
        }

        public string Name
        {
            get => _form.Text;
            set => _form.Text = value;
        }

        public PaletteSetStyles Style { get; set; }

        public DockSides DockEnabled { get; set; }

        public DockSides Dock { get; set; }

        public Size MinimumSize
        {
            get => _form.MinimumSize;
            set => _form.MinimumSize = value;
        }

        public Size Size
        {
            get => _form.Size;
            set => _form.Size = value;
        }

        public bool Visible
        {
            get => _form.Visible;
            set
            {
                if (value)
                {
                    _form.Show();
                }
                else
                {
                    _form.Hide();
                }
            }
        }

        public int Count => _form.Controls.Count;

        public void Add(string name, Control control)
        {
            control.Dock = DockStyle.Fill;
            _form.Controls.Add(control);
        }
    }
}
