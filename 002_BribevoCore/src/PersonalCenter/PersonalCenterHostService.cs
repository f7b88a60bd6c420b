/*
 * Opens the personal-center windows for the CAD host. The legacy-entry, license, login and manual
 * dialogs are modal and are disposed when they close. The toolbox is modeless and kept in one
 * static field, so every host service instance reuses the same window until it is closed. A single
 * runtime service, built from the host environment, supplies the text and data for all of these
 * windows except login.
 */
using System.Windows.Forms;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Core.PersonalCenter
{
    public sealed class PersonalCenterHostService
    {
        /// <summary>
        /// Shared across instances, and set back to null by the FormClosed handler, so the next
        /// ShowToolbox call builds a fresh window instead of touching a closed one.
        /// </summary>
        private static PersonalCenterToolboxDialog _toolboxDialog;

        private readonly PersonalCenterRuntimeService _runtimeService;

        public PersonalCenterHostService(ICadHostEnvironment environment)
        {
            _runtimeService = new PersonalCenterRuntimeService(environment);
        }

        public void ShowLegacyEntry()
        {
            using (PersonalCenterTextDialog dialog = new PersonalCenterTextDialog("奕辰建筑 - 旧版本入口", _runtimeService.BuildLegacyEntryText()))
            {
                dialog.ShowDialog();
            }
        }

        public void ShowLicenseDialog()
        {
            using (PersonalCenterLicenseDialog dialog = new PersonalCenterLicenseDialog(_runtimeService))
            {
                dialog.ShowDialog();
            }
        }

        public void ShowLoginDialog()
        {
            using (PersonalCenterLoginDialog dialog = new PersonalCenterLoginDialog())
            {
                dialog.ShowDialog();
            }
        }

        public void ShowManualDialog()
        {
            string manualPath = _runtimeService.GetManualPath();
            // A blank manual path leaves the plain title; a path such as "a.txt" is appended after
            // a " - " separator.
            using (PersonalCenterTextDialog dialog = new PersonalCenterTextDialog(string.IsNullOrWhiteSpace(manualPath) ? "奕辰建筑 - 操作手册" : "奕辰建筑 - 操作手册 - " + manualPath, _runtimeService.LoadManualText()))
            {
                dialog.ShowDialog();
            }
        }

        public void ShowToolbox()
        {
            // The IsDisposed check also catches a window that was disposed without its FormClosed
            // handler clearing the field.
            if (_toolboxDialog == null || _toolboxDialog.IsDisposed)
            {
                _toolboxDialog = new PersonalCenterToolboxDialog(_runtimeService);
                _toolboxDialog.FormClosed += (sender, args) =>
                {
                    _toolboxDialog = null;
                };
            }

            if (!_toolboxDialog.Visible)
            {
                _toolboxDialog.Show();
            }

            // Restores a minimized toolbox first, because BringToFront and Focus alone leave it
            // minimized.
            if (_toolboxDialog.WindowState == FormWindowState.Minimized)
            {
                _toolboxDialog.WindowState = FormWindowState.Normal;
            }

            _toolboxDialog.BringToFront();
            _toolboxDialog.Focus();
        }

        public void HideToolbox()
        {
            if (_toolboxDialog == null || _toolboxDialog.IsDisposed)
            {
                return;
            }

            _toolboxDialog.Close();
            _toolboxDialog = null;
        }
    }
}
