// Stand-in for the M9300A frequency reference driver, its part that acquisitions use: the reference selection,
// which the simulated reference does not need.
namespace Agilent.ObtPhysics
{
    public partial class PimM9300aReference
    {
        public void Setup(FrequencyReferenceType source, double externalReferenceFrequency)
        {
        }
    }
}
