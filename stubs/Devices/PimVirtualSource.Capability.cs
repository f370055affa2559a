// Stand-in for the simulated source module driver (PimVirtualSource): the capabilities it reports, to the
// capability container at construction and to HWCapability requests.
using System.Collections;
using Agilent.SAPhysics.HWCapability;

namespace Agilent.ObtPhysics
{
    public partial class PimVirtualSource
    {
        public const double MinFrequency = 1e6;
        public const double MaxFrequency = 6e9;
        public const double MinLevel = -140.0;
        public const double MaxLevel = 20.0;

        private static Hashtable Capabilities()
        {
            return new Hashtable { { "MinFreq", MinFrequency }, { "MaxFreq", MaxFrequency }, { "MinLevel", MinLevel }, { "MaxLevel", MaxLevel } };
        }

        public override void GetCapabilities(ref HWCapabilitiesContainer container, HWConstructInfo info)
        {
            foreach (DictionaryEntry entry in Capabilities())
            {
                container.InternalSourceCapabilities[entry.Key] = entry.Value;
            }
        }

        public override void GetCapability(CompleteEventArgs args)
        {
            args.Query["InternalSourceCapability"] = Capabilities();
        }
    }
}
