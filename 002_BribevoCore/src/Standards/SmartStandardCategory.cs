/*
 * Standard categories, with Overview first; since they have no explicit values, they number from 0
 * to 6.
 */
using System.Runtime.Serialization.Json;

namespace Bribevo.Core.Standards
{
    public enum SmartStandardCategory
    {
        Overview,
        Common,
        FineChem,
        IndustryTrade,
        Petrochem,
        Pharma,
        CoalChem
    }
}
