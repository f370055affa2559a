using Agilent.Physics;

namespace Agilent.SAPhysics.Alignment
{
	/// <summary>Client-side request of one alignment: previews it with its parameters.</summary>
	public class AlignmentRequest
	{
		private readonly IPhysicsAlgorithm m_Algorithm;
		/// <summary>
		/// One default parameter set is created per request and reused for every preview.
		/// </summary>
		private readonly IPhysicsParameters m_Parameters = new AlignmentParameters();

		public AlignmentRequest(IPhysicsAlgorithm algorithm)
		{
			m_Algorithm = algorithm;
		}

		public System.EventArgs PreviewSettings()
		{
			// The algorithm previews using that default parameter set.
			return m_Algorithm.PreviewSettings(m_Parameters);
		}
	}
}
