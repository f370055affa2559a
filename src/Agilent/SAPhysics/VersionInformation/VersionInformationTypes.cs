/*
 * Carries version information requests, GET_INFORMATION or UPDATE_ASSEMBLY, the latter with the
 * assembly whose header is written. Each HardwareAssembly pairs an AssemblyLocation subclass (PCI
 * bus, USB or serial bus) with its EEPROM header string, and CompleteEventArgs holds an array of
 * them for the Complete handler.
 */
using System;
using System.Collections;
using Agilent.Physics;

namespace Agilent.SAPhysics.VersionInformation
{
	public enum CommandEnum
	{
		GET_INFORMATION,
		UPDATE_ASSEMBLY
	}

	[Serializable]
	public class VersionInformationParameters : PhysicsParameters
	{
		public CommandEnum Command { get; set; }

		/// <summary>The assembly whose header UPDATE_ASSEMBLY writes.</summary>
		public HardwareAssembly UpdatedAssembly { get; set; }
	}

	/// <summary>The EEPROM header of an assembly: comma separated, hardware id first.</summary>
	[Serializable]
	public class AssemblyEepromHeader
	{
		public string HeaderString { get; set; }
	}

	/// <summary>Where an assembly is.</summary>
	[Serializable]
	public abstract class AssemblyLocation
	{
	}

	[Serializable]
	public class PciBusLocation : AssemblyLocation
	{
		public int Instance { get; set; }
		public string DeviceName { get; set; }
	}

	[Serializable]
	public class UsbLocation : AssemblyLocation
	{
		public int Instance { get; set; }
		public string DeviceName { get; set; }
	}

	[Serializable]
	public class SerialBusLocation : AssemblyLocation
	{
		public int SubAddress { get; set; }
	}

	[Serializable]
	public class HardwareAssembly
	{
		public AssemblyLocation LocationInformation { get; set; }
		public AssemblyEepromHeader IdentificationInformation { get; set; }
	}

	[Serializable]
	public class CompleteEventArgs : PhysicsResultEventArgs
	{
		/// <summary>
		/// Starts as an empty array, so HardwareAssemblies is never null, and a result with no
		/// assemblies enumerates nothing.
		/// </summary>
		private HardwareAssembly[] m_HardwareAssemblies = new HardwareAssembly[0];

		public HardwareAssembly[] HardwareAssemblies
		{
			get { return m_HardwareAssemblies; }
		}

		public void SetHardwareAssemblies(ArrayList assemblies)
		{
			// ToArray(Type) copies into a typed array; an empty list gives an empty array, and an
			// element that is not a HardwareAssembly throws InvalidCastException, leaving the
			// previous array in place.
			m_HardwareAssemblies = (HardwareAssembly[])assemblies.ToArray(typeof(HardwareAssembly));
		}
	}

	public delegate void CompleteHandler(object sender, object args);

	public interface IVersionInformationEventsAlgorithm
	{
		void AddCompleteEventHandler(CompleteHandler handler, Guid guid);
		void RemoveCompleteEventHandler(CompleteHandler handler, Guid guid);
	}
}
