using System;
using System.Collections.Generic;
using System.Linq;

namespace Agilent.SAPhysics.ExternalAmpCorSetup
{
	/// <summary>
	/// The external amplitude correction tables, kept per owner, that the power requests apply by id.
	/// </summary>
	public sealed class ExternalAmpCorManager
	{
		/// <summary>
		/// There is one instance for the process, so every algorithm instance shares the same
		/// tables.
		/// </summary>
		private static readonly ExternalAmpCorManager sm_Instance = new ExternalAmpCorManager();
		/// <summary>
		/// Every access goes through lock (m_Tables), and GetAmpCorData expects its caller to hold
		/// that lock.
		/// </summary>
		private readonly List<AmpCorData> m_Tables = new List<AmpCorData>();

		private ExternalAmpCorManager()
		{
		}

		public static ExternalAmpCorManager Instance
		{
			get { return sm_Instance; }
		}

		/// <summary>Adds the owner's table, replacing the owner's table of the same id.</summary>
		public void AddAmpCorData(Guid owner, string id, string description, double[] frequency, double[] amplitude)
		{
			lock (m_Tables)
			{
				// Removing first keeps at most one table per owner and id, and the new table goes
				// to the end of the list.
				m_Tables.RemoveAll(t => t.Owner == owner && t.ID == id);
				AmpCorData table = new AmpCorData(owner, id, description);
				table.SetPoints(frequency, amplitude);
				m_Tables.Add(table);
			}
		}

		public void ModifyAmpCorData(Guid owner, string id, double[] frequency, double[] amplitude)
		{
			lock (m_Tables)
			{
				// Throws ArgumentException when the owner has no table of this id; on unequal
				// lengths the old points stay.
				GetAmpCorData(owner, id).SetPoints(frequency, amplitude);
			}
		}

		public void ModifyAmpCorData(Guid owner, string id, string description)
		{
			lock (m_Tables)
			{
				GetAmpCorData(owner, id).Description = description;
			}
		}

		public void RemoveAmpCorData(Guid owner, string id)
		{
			lock (m_Tables)
			{
				m_Tables.Remove(GetAmpCorData(owner, id));
			}
		}

		/// <summary>Removes every table of the owner.</summary>
		public void ResetAmpCorData(Guid owner)
		{
			lock (m_Tables)
			{
				m_Tables.RemoveAll(t => t.Owner == owner);
			}
		}

		public AmpCorInfo[] GetAmpCorInfo()
		{
			lock (m_Tables)
			{
				// The arrays are cloned so callers cannot change the stored points.
				return m_Tables.Select(t => new AmpCorInfo
				{
					Owner = t.Owner,
					ID = t.ID,
					Description = t.Description,
					Frequency = (double[])t.Frequency.Clone(),
					Amplitude = (double[])t.Amplitude.Clone()
				}).ToArray();
			}
		}

		/// <summary>The table with this id, of any owner.</summary>
		public AmpCorData GetAmpCorDataByID(string id)
		{
			lock (m_Tables)
			{
				// Throws InvalidOperationException when no table has the id; when several owners
				// use the same id, the table added earliest is returned.
				return m_Tables.First(t => t.ID == id);
			}
		}

		private AmpCorData GetAmpCorData(Guid owner, string id)
		{
			AmpCorData table = m_Tables.Find(t => t.Owner == owner && t.ID == id);
			if (table == null)
			{
				throw new ArgumentException("No amplitude correction table " + id + " of this owner");
			}
			return table;
		}
	}

	/// <summary>An amplitude correction table: a correction in dB at each of its frequencies.</summary>
	public class AmpCorData
	{
		public AmpCorData(Guid owner, string id, string description)
		{
			Owner = owner;
			ID = id;
			Description = description;
		}

		public Guid Owner { get; private set; }
		public string ID { get; private set; }
		public string Description { get; set; }
		public double[] Frequency { get; private set; }
		public double[] Amplitude { get; private set; }

		/// <summary>Sets the points, in order of frequency.</summary>
		public void SetPoints(double[] frequency, double[] amplitude)
		{
			if (frequency.Length != amplitude.Length)
			{
				throw new ArgumentException("Frequency and Amplitude differ in length");
			}
			Frequency = (double[])frequency.Clone();
			Amplitude = (double[])amplitude.Clone();
			// Sorts Amplitude along with Frequency so the pairs stay together, because the binary
			// search in GetTableOffset needs sorted frequencies.
			Array.Sort(Frequency, Amplitude);
		}

		/// <summary>The correction at the frequency, interpolated linearly between the points, held beyond the ends.</summary>
		public double GetTableOffset(double frequency)
		{
			// An empty table throws IndexOutOfRangeException below, since ~index is then 0.
			int index = Array.BinarySearch(Frequency, frequency);
			if (index >= 0)
			{
				return Amplitude[index];
			}
			// ~index is where the frequency would go: 0 below the first point, Frequency.Length
			// above the last.
			index = ~index;
			if (index == 0)
			{
				return Amplitude[0];
			}
			if (index == Frequency.Length)
			{
				return Amplitude[Frequency.Length - 1];
			}
			// With points (1e9 Hz, 1 dB) and (2e9 Hz, 3 dB), 1.5e9 Hz gives a fraction of 0.5 and
			// a result of 2 dB.
			double fraction = (frequency - Frequency[index - 1]) / (Frequency[index] - Frequency[index - 1]);
			return Amplitude[index - 1] + fraction * (Amplitude[index] - Amplitude[index - 1]);
		}
	}
}
