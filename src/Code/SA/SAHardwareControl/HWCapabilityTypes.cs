using System;
using System.Collections;
using Agilent.Physics;

namespace Agilent.SAPhysics.HWCapability
{
	[Serializable]
	public partial class CompleteEventArgs : PhysicsResultEventArgs
	{
		private Hashtable m_TriggerProperties = new Hashtable();
		private TriggerSource[] m_TriggerSourceList;

		/// <summary>Properties of each supported trigger source, by source.</summary>
		public Hashtable TriggerProperties
		{
			get { return m_TriggerProperties; }
		}

		public TriggerSource[] TriggerSourceList
		{
			get { return m_TriggerSourceList; }
		}

		public void SetTriggerSourceList(TriggerSource[] triggerSourceList)
		{
			m_TriggerSourceList = triggerSourceList;
		}
	}
}
