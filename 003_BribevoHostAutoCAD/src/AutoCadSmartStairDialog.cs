using Bribevo.Core.Ui;
#if AUTOCAD
using StairProfile = Bribevo.Host.AutoCAD.AutoCadSmartStairProfile;
using StairService = Bribevo.Host.AutoCAD.AutoCadSmartStairService;
#else
using StairProfile = Bribevo.Host.GstarCAD.GcadCadSmartStairProfile;
using StairService = Bribevo.Host.GstarCAD.GcadCadSmartStairService;
#endif

// GstarCAD builds this file too, under its define, as GcadCadSmartStairDialog.
#if AUTOCAD
namespace Bribevo.Host.AutoCAD
#else
namespace Bribevo.Host.GstarCAD
#endif
{
    /// <summary>
    /// Stair profile editor for this host: the shared base dialog does the UI and reaches the stair
    /// service only through the nested adapter.
    /// </summary>
#if AUTOCAD
    internal sealed class AutoCadSmartStairDialog : SmartStairProfileDialogBase<StairProfile>
    {
        public AutoCadSmartStairDialog(StairService service)
#else
    internal sealed class GcadCadSmartStairDialog : SmartStairProfileDialogBase<StairProfile>
    {
        public GcadCadSmartStairDialog(StairService service)
#endif
            : base(new Adapter(service))
        {
        }

        private sealed class Adapter : ISmartStairProfileDialogAdapter<StairProfile>
        {
            private readonly StairService _service;

            public Adapter(StairService service)
            {
                _service = service;
            }

            public void SaveProfile(StairProfile profile) => _service.SaveProfile(profile);

            public StairProfile ResetProfile() => _service.ResetProfile();

            public StairProfile LoadTemplate(string path) => _service.LoadTemplate(path);

            public void SaveTemplate(StairProfile profile, string path) => _service.SaveTemplate(profile, path);

            public void ExportProfile(StairProfile profile, string path) => _service.ExportProfile(profile, path);

            public string BuildPreviewSummary(StairProfile profile) => _service.BuildPreviewSummary(profile);

            public int GenerateDetail(StairProfile profile) => _service.GenerateDetail(profile);

            public int GenerateOpenSourceDetail(StairProfile profile) => _service.GenerateOpenSourceDetail(profile);

            public string ExportSelectedStairGeometryReport() => _service.ExportSelectedStairGeometryReport();

            public string ExportSelectedConcretePatternSample() => _service.ExportSelectedConcretePatternSample();

            public string GetActiveLevel(StairProfile profile) => profile.ActiveParameterLevel;

            public void SaveEditsToLevel(StairProfile profile) => profile.SaveCurrentToActiveLevel();

            public void SelectLevel(StairProfile profile, string levelKey) => profile.SetActiveParameterLevel(levelKey);
        }
    }
}
