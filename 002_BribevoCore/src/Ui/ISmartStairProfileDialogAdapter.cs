namespace Bribevo.Core.Ui
{
    /// <summary>
    /// What the stair profile editor asks of a host's stair service. Generic over the profile type
    /// so each host keeps its own profile class.
    /// </summary>
    public interface ISmartStairProfileDialogAdapter<TProfile> where TProfile : class
    {
        void SaveProfile(TProfile profile);

        TProfile ResetProfile();

        TProfile LoadTemplate(string path);

        void SaveTemplate(TProfile profile, string path);

        void ExportProfile(TProfile profile, string path);

        string BuildPreviewSummary(TProfile profile);

        /// <summary>
        /// Returns a count of the sections inserted.
        /// </summary>
        int GenerateDetail(TProfile profile);

        int GenerateOpenSourceDetail(TProfile profile);

        string ExportSelectedStairGeometryReport();

        string ExportSelectedConcretePatternSample();

        string GetActiveLevel(TProfile profile);

        /// <summary>
        /// Writes the edited shared fields into the active level.
        /// </summary>
        void SaveEditsToLevel(TProfile profile);

        /// <summary>
        /// Makes the level named by the key active and shows its values.
        /// </summary>
        void SelectLevel(TProfile profile, string levelKey);
    }
}
