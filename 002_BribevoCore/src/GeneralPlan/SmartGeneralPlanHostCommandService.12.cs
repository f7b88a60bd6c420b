namespace Bribevo.Core.GeneralPlan
{
    public sealed partial class SmartGeneralPlanHostCommandService
    {
    }
}
