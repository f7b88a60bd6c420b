using Bribevo.Core.GeneralPlan;

namespace Bribevo.Host.ZWCAD
{
    /// <summary>
    /// The general-plan hub on ZWCAD. Each step runs Core's general-plan service; spacing check,
    /// run-all and settings exist only as the LISP route, which reports when its script is not
    /// configured.
    /// </summary>
    internal sealed class ZwCadSmartGeneralPlanService
    {
        /// <summary>
        /// One hub shared by every service instance; recreated only after it has been disposed.
        /// </summary>
        private static ZwCadSmartGeneralPlanDialog _dialog;

        public ZwCadSmartGeneralPlanService(ZwCadHostEnvironment environment)
        {
            Commands = new SmartGeneralPlanHostCommandService(environment);
            LispRoute = new SmartGeneralPlanCommandService(environment, SmartGeneralPlanCommandService.ResolveDefaultLispPath());
        }

        public SmartGeneralPlanHostCommandService Commands { get; }

        public SmartGeneralPlanCommandService LispRoute { get; }

        public void ShowPanel()
        {
            if (_dialog == null || _dialog.IsDisposed)
            {
                _dialog = new ZwCadSmartGeneralPlanDialog(this);
            }

            if (!_dialog.Visible)
            {
                _dialog.Show();
            }

            if (_dialog.WindowState == System.Windows.Forms.FormWindowState.Minimized)
            {
                _dialog.WindowState = System.Windows.Forms.FormWindowState.Normal;
            }

            _dialog.BringToFront();
            _dialog.Focus();
        }

        public void RunCustomLayer() => Commands.CreateOrSwitchCustomLayer();

        public void EnsureLayers() => Commands.EnsureGeneralPlanLayers();

        public void RunPreRecognize() => Commands.PreRecognizeLayers();

        public void RunLayerCheck() => Commands.ShowLayerDiagnostics();

        public void RunBuildingEntry() => Commands.ShowBuildingEntryDialog();

        public void RunIndex() => Commands.ShowEconomicIndicatorDialog();

        public void RunBuildMark() => Commands.MarkSelectedEntity();

        public void RunExistingBuildMark() => Commands.MarkExistingEntity();

        public void RunBuildConvert() => Commands.ConvertExistingEntities();

        public void RunPickTextLayer() => Commands.PickTextLayer();

        public void RunMarkSummary() => Commands.ShowMarkSummary();

        public void RunBuildSummary() => Commands.ShowSummary();

        public void RunRetreat() => Commands.RunRetreatReview();

        public void RunFire() => Commands.ShowDistanceReviewDialog();

        public void RunSpacingCheck() => LispRoute.RunSpacingCheck();

        public void RunAll() => LispRoute.RunAll();

        public void RunProjectStandard() => Commands.ConfigureProjectStandard();

        public void RunSettings() => LispRoute.RunSettings();
    }
}
