using Bribevo.Core.GeneralPlan;

#if GSTARCAD
using AutoCadHostEnvironment = Bribevo.Host.GstarCAD.GcadCadHostEnvironment;
using AutoCadSmartGeneralPlanDialog = Bribevo.Host.GstarCAD.GcadCadSmartGeneralPlanDialog;
#elif ZWCAD
using AutoCadHostEnvironment = Bribevo.Host.ZWCAD.ZwCadHostEnvironment;
using AutoCadSmartGeneralPlanDialog = Bribevo.Host.ZWCAD.ZwCadSmartGeneralPlanDialog;
#endif

#if GSTARCAD
namespace Bribevo.Host.GstarCAD
#elif ZWCAD
namespace Bribevo.Host.ZWCAD
#else
namespace Bribevo.Host.AutoCAD
#endif
{
    /// <summary>
    /// The general-plan hub of each host (GstarCAD and ZWCAD build this file under their define). Each step runs Core's general-plan service; spacing check,
    /// run-all and settings exist only as the LISP route, which reports when its script is not
    /// configured.
    /// </summary>
#if GSTARCAD
    internal sealed class GcadCadSmartGeneralPlanService
#elif ZWCAD
    internal sealed class ZwCadSmartGeneralPlanService
#else
    internal sealed class AutoCadSmartGeneralPlanService
#endif
    {
        /// <summary>
        /// One hub shared by every service instance; recreated only after it has been disposed.
        /// </summary>
        private static AutoCadSmartGeneralPlanDialog _dialog;

#if GSTARCAD
        public GcadCadSmartGeneralPlanService(AutoCadHostEnvironment environment)
#elif ZWCAD
        public ZwCadSmartGeneralPlanService(AutoCadHostEnvironment environment)
#else
        public AutoCadSmartGeneralPlanService(AutoCadHostEnvironment environment)
#endif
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
                _dialog = new AutoCadSmartGeneralPlanDialog(this);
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
