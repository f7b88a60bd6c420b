#if GSTARCAD
using GrxCAD.ApplicationServices;
using AutoCadSmartGeneralPlanService = Bribevo.Host.GstarCAD.GcadCadSmartGeneralPlanService;
#elif ZWCAD
using ZwSoft.ZwCAD.ApplicationServices;
using AutoCadSmartGeneralPlanService = Bribevo.Host.ZWCAD.ZwCadSmartGeneralPlanService;
#else
using Autodesk.AutoCAD.ApplicationServices;
#endif
using Bribevo.Core.Ui;

// GstarCAD and ZWCAD build this file too, under their define.
#if GSTARCAD
namespace Bribevo.Host.GstarCAD
#elif ZWCAD
namespace Bribevo.Host.ZWCAD
#else
namespace Bribevo.Host.AutoCAD
#endif
{
    /// <summary>
    /// Host-specific dialog: all layout and buttons come from the shared base, this class only
    /// supplies the adapter.
    /// </summary>
#if GSTARCAD
    internal sealed class GcadCadSmartGeneralPlanDialog : SmartGeneralPlanDialogBase
    {
        public GcadCadSmartGeneralPlanDialog(AutoCadSmartGeneralPlanService service)
#elif ZWCAD
    internal sealed class ZwCadSmartGeneralPlanDialog : SmartGeneralPlanDialogBase
    {
        public ZwCadSmartGeneralPlanDialog(AutoCadSmartGeneralPlanService service)
#else
    internal sealed class AutoCadSmartGeneralPlanDialog : SmartGeneralPlanDialogBase
    {
        public AutoCadSmartGeneralPlanDialog(AutoCadSmartGeneralPlanService service)
#endif
            : base(new Adapter(service))
        {
        }

        /// <summary>
        /// Bridges the shared dialog base to the AutoCAD service; each button handler forwards one
        /// to one, with no extra logic.
        /// </summary>
        private sealed class Adapter : ISmartGeneralPlanDialogAdapter
        {
            private readonly AutoCadSmartGeneralPlanService _service;

            public Adapter(AutoCadSmartGeneralPlanService service)
            {
                _service = service;
            }

            public void RunCustomLayer() => _service.RunCustomLayer();
            public void EnsureLayers() => _service.EnsureLayers();
            public void RunPreRecognize() => _service.RunPreRecognize();
            public void RunLayerCheck() => _service.RunLayerCheck();
            public void RunBuildingEntry() => _service.RunBuildingEntry();
            public void RunIndex() => _service.RunIndex();
            public void RunBuildMark() => _service.RunBuildMark();
            public void RunExistingBuildMark() => _service.RunExistingBuildMark();
            public void RunBuildConvert() => _service.RunBuildConvert();
            public void RunPickTextLayer() => _service.RunPickTextLayer();
            public void RunMarkSummary() => _service.RunMarkSummary();
            public void RunBuildSummary() => _service.RunBuildSummary();
            public void RunRetreat() => _service.RunRetreat();
            public void RunFire() => _service.RunFire();
            public void RunSpacingCheck() => _service.RunSpacingCheck();
            public void RunAll() => _service.RunAll();
            public void RunProjectStandard() => _service.RunProjectStandard();
            public void RunSettings() => _service.RunSettings();

            public void ReturnToMainModules()
            {
                // Resolved on each click, so the command goes to whichever drawing is active then.
                var doc = Application.DocumentManager.MdiActiveDocument;
                // The trailing space acts as Enter so the command runs; the first flag activates
                // the document, and echo off keeps the command line quiet. If no drawing is open,
                // the call is skipped.
                doc?.SendStringToExecute("BRIBEVO ", true, false, true);
            }
        }
    }
}
