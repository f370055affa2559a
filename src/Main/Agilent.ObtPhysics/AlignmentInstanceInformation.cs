namespace Agilent.ObtPhysics
{
    /// <summary>An alignment a module offers.</summary>
    public partial class AlignmentInstanceInformation
    {
    }
}
