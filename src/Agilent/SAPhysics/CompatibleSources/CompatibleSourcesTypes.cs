/*
 * Types of a request that lists the sources the analyzer can work with. RequestType chooses
 * IdentifyAll or IdentifyNonManeaterSources, and the result carries an array of CompatibleSource
 * records, each fixed when it is constructed.
 */
using System;
using Agilent.Physics;

namespace Agilent.SAPhysics.CompatibleSources
{
	public enum CompatibleSourcesRequestType
	{
		IdentifyAll,
		IdentifyNonManeaterSources
	}

	[Serializable]
	public class CompatibleSourcesParameters : PhysicsParameters
	{
		public CompatibleSourcesRequestType RequestType { get; set; }
	}

	/// <summary>A source the analyzer can work with.</summary>
	[Serializable]
	public class CompatibleSource
	{
		/// <summary>
		/// Stores each string as given, with no check, so a null or empty argument stays null or
		/// empty. The setters are private, so the values cannot change afterwards.
		/// </summary>
		public CompatibleSource(string manufacturer, string model, string name, string visaAddress, string serialNumber)
		{
			Manufacturer = manufacturer;
			Model = model;
			Name = name;
			VisaAddress = visaAddress;
			SerialNumber = serialNumber;
		}

		public string Manufacturer { get; private set; }
		public string Model { get; private set; }
		public string Name { get; private set; }
		public string VisaAddress { get; private set; }
		public string SerialNumber { get; private set; }
	}

	[Serializable]
	public class CompleteEventArgs : PhysicsResultEventArgs
	{
		/// <summary>
		/// Null until SetCompatibleSources is called. The array is stored by reference, not copied.
		/// </summary>
		public CompatibleSource[] CompatibleSources { get; private set; }

		public void SetCompatibleSources(CompatibleSource[] sources)
		{
			CompatibleSources = sources;
		}
	}

	public delegate void CompleteEventHandler(object sender, object args);

	public interface ICompatibleSourcesEventsAlgorithm
	{
		void AddCompleteEventHandler(CompleteEventHandler handler, Guid guid);
		void RemoveCompleteEventHandler(CompleteEventHandler handler, Guid guid);
	}
}
