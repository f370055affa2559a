// Stand-in for the M9300A frequency reference driver, its part that acquisitions use: the reference selection.
namespace Agilent.ObtPhysics
{
    public partial class PimM9300aReference
    {
        public FrequencyReferenceType ReferenceSource { get; private set; }

        public double ExternalReferenceFrequency { get; private set; }

        public void Setup(FrequencyReferenceType source, double externalReferenceFrequency)
        {
            ReferenceSource = source;
            ExternalReferenceFrequency = externalReferenceFrequency;
        }
    }
}
