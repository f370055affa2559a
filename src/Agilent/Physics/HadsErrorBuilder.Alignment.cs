namespace Agilent.Physics
{
    public sealed partial class HadsErrorBuilder
    {
        /// <summary>Every report the hardware layer holds; alignments list them in their history.</summary>
        public PhysicsInformation[] PhysicsInformation
        {
            // Each access returns a new copy of the list; code that reads it inside a loop copies
            // it on every access.
            get { return ConstructionErrors; }
        }
    }
}
