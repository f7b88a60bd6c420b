/*
 * Command surface for a general-plan dialog where every member is a parameterless void action. The
 * actions cover layer setup and recognition, marking, summaries and checks, plus RunAll, settings
 * and returning to the main modules.
 */
namespace Bribevo.Core.Ui
{
    public interface ISmartGeneralPlanDialogAdapter
    {
        void RunCustomLayer();

        void EnsureLayers();

        void RunPreRecognize();

        void RunLayerCheck();

        void RunBuildingEntry();

        void RunIndex();

        void RunBuildMark();

        void RunExistingBuildMark();

        void RunBuildConvert();

        void RunPickTextLayer();

        void RunMarkSummary();

        void RunBuildSummary();

        void RunRetreat();

        void RunFire();

        void RunSpacingCheck();

        void RunAll();

        void RunProjectStandard();

        void RunSettings();

        void ReturnToMainModules();
    }
}
