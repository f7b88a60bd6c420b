/*
 * Lets an industry menu open six tool dialogs, each through a parameterless call, and read the
 * host name.
 */
namespace Bribevo.Core.Ui
{
    public interface ISmartIndustryDialogAdapter
    {
        void OpenIndustrialRelief();

        void OpenSmartLegend();

        void OpenExplosionHazardZone();

        void OpenEquipmentTagging();

        void OpenPipelineNumbering();

        void OpenNozzleOrientation();

        string GetHostName();
    }
}
