using System.Collections;

using Agilent.Physics;

using Agilent.SAPhysics;

using Agilent.ObtPhysics;

//Agilent.Physics.RequestAttribute needs to be here for Algorithm to register
//according to the Hardware Modules Test Assistant's	Programmer Guide
namespace Agilent.SAPhysics.AnalogDebug
{
	/// <summary>
	/// AnalogDebugAlgorithmBuilder summary.
	/// </summary>

	[RequestAttribute("AnalogDebug")]
	public class AnalogDebugAlgorithmBuilder : PhysicsAlgorithmBuilder{
		#region Private Variables
		protected IPhysicsAlgorithm m_Algorithm;
		#endregion

		public AnalogDebugAlgorithmBuilder()
		{
			m_Algorithm = null;
		}
		public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server) 
		{
			if (m_Algorithm == null) 
			{
				m_Algorithm = new AnalogDebugAlgorithm(server);
			}

			return m_Algorithm; 
		}
		public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, Hashtable args) 
		{
			return new AnalogDebugAlgorithm(server); 	
		}
	} // public class AnalogDebugAlgorithmBuilder
}
