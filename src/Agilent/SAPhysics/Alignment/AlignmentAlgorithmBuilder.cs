using System;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using HADS;
using Agilent.ObtPhysics;
using Agilent.Physics;
using System.Collections.Generic;
using System.Linq;

namespace Agilent.SAPhysics.Alignment
{
  /// <summary>
  /// this class is used by the framework for dynamically building physics
  /// algorithms.
  /// </summary>
  [Request("Alignment")]
  public class AlignmentAlgorithmBuilder : PhysicsAlignmentAlgorithmBuilder
  {
    /// <summary>
    /// AlignmentName to AlignmentInstanceInformation Mapping
    /// </summary>
    private Dictionary<string, AlignmentInstanceInformation> m_NameToInstanceMapping;

    /// <summary>
    /// group name to list of alignment names
    /// </summary>
    private Hashtable m_AlignmentNames;

    /// <summary>
    /// list of groups
    /// </summary>
    private ArrayList m_Groups;
    /// <summary>
    /// group priority for error correction group insertion
    /// </summary>
    private Hashtable m_GroupPriorities;

    /// <summary>
    /// cache of constructed algorithms
    /// </summary>
    private Hashtable m_Algorithms;

    /// <summary>
    /// Construct a new algorithm builder for SA physics
    /// </summary>
    public AlignmentAlgorithmBuilder()
    {
      // Lower numbers run first: both the group order in GroupsList and the order of names inside
      // a group come out ascending. Every group name the hardware reports must have an entry here,
      // or the unboxing cast in the loop below throws.
      m_NameToInstanceMapping = new Dictionary<string, AlignmentInstanceInformation>();
      m_GroupPriorities = new Hashtable();
      m_GroupPriorities["Corrections"] = 0;
      m_GroupPriorities["Receiver"] = 2;
      m_GroupPriorities["IF"] = 3;
      m_GroupPriorities["Source"] = 4;
      m_GroupPriorities["RF"] = 5;
      m_GroupPriorities["Receiver_Full"] = 6;
      m_GroupPriorities["Source_Full"] = 7;
      m_GroupPriorities["Receiver_Verify"] = 51;
      m_GroupPriorities["Source_Verify"] = 52;
      m_GroupPriorities["MPA"] = 996;

      List<Type> exportedTypes = new List<Type>(Assembly.GetExecutingAssembly().GetExportedTypes());

      //
      // collect all alignments
      //
      m_Algorithms = new Hashtable();
      m_AlignmentNames = new Hashtable();
      m_Groups = new ArrayList();
      Hashtable groupToAlignmentPriorities = new Hashtable();
      ArrayList groupPriorityList = new ArrayList();
      int groupPriority;

      // This maps each alignment name to the hardware that declares it, so an alignment can be
      // tied to its owning PIM. Names must be unique across all hardware: Dictionary.Add throws on
      // a duplicate and the builder fails to construct.
      Dictionary<string, PimObject> alignmentNames = new Dictionary<string, PimObject>();
      foreach (PimObject pimObject in HardwareFactory.Instance.HardwareManager.GetAllHardware().Where(pim => pim is IPimDiagAccess))
      {
          foreach (KeyValuePair<int, string> alignments in (pimObject as IPimDiagAccess).GetAlignments(false))
          {
              alignmentNames.Add(alignments.Value, pimObject);
          }
      }

      // loop over all hardware until we run out
      foreach (PimObject pimObject in HardwareFactory.Instance.HardwareManager.GetAllHardware())
      {
        IPimDiagAccess ida = pimObject as IPimDiagAccess;
        if (ida != null)
        {
          string prefix = HardwareFactory.Instance.HardwareManager.GetPrefix(pimObject);

          // loop over alignments in hardware.; for each alignment create an
          // alignment algorithm and store it in a hash table
          foreach (KeyValuePair<int, AlignmentInstanceInformation> alignments in ida.GetAlignmentInfos(false))
          {
            // A group given by the alignment wins. Otherwise the hardware prefix is used and
            // written back into the info, so BuildAlignment later hands the same group to the
            // algorithm.
            if (alignments.Value.AlignmentGroup != null)
            {
              prefix = alignments.Value.AlignmentGroup;
            }
            else
            {
              alignments.Value.AlignmentGroup = prefix = HardwareFactory.Instance.HardwareManager.GetPrefix(pimObject);
            }
            ArrayList alignmentNameList;
            ArrayList alignmentPriorityList;
            if (m_AlignmentNames.ContainsKey(prefix))
            {
              alignmentNameList = (ArrayList)m_AlignmentNames[prefix];
              alignmentPriorityList = (ArrayList)groupToAlignmentPriorities[prefix];
            }
            else
            {
              alignmentNameList = new ArrayList();
              alignmentPriorityList = new ArrayList();
              m_AlignmentNames.Add(prefix, alignmentNameList);
              groupToAlignmentPriorities.Add(prefix, alignmentPriorityList);
              // A group is placed in m_Groups only the first time it is seen, ordered by its
              // priority from m_GroupPriorities.
              groupPriority = (int)m_GroupPriorities[prefix];
              InsertInArrayList(m_Groups, groupPriorityList, prefix, groupPriority);
            }
            // Within a group, the dictionary key of the alignment is its priority.
            InsertInArrayList(alignmentNameList, alignmentPriorityList, alignments.Value.AlignmentName, alignments.Key);

            // The owner is the first hardware whose alignment name occurs anywhere inside this
            // name (a substring match, e.g. key "A" matches "AB"). "First" follows dictionary
            // enumeration order. FirstOrDefault yields a null Value when nothing matches.
            alignments.Value.Pim = alignmentNames.FirstOrDefault(keyvaluepair => alignments.Value.AlignmentName.Contains(keyvaluepair.Key)).Value;

            // Without a substring match, the hardware being enumerated owns the alignment.
            if (alignments.Value.Pim == null)
            {
              alignments.Value.Pim = pimObject;
            }

            // For a repeated name the first info wins. The repeat is still added to its group's
            // name list above.
            if (!m_NameToInstanceMapping.ContainsKey(alignments.Value.AlignmentName))
            {
              m_NameToInstanceMapping.Add(alignments.Value.AlignmentName, alignments.Value);
            }
          }
        }
      }
    }


    /// <summary>
    /// Groups and priorities; lower priorities are handled first
    /// </summary>
    public override System.Collections.Hashtable AlignmentsHT
    {
      get { return m_AlignmentNames; }
    }

    /// <summary>
    /// list of errors groups
    /// </summary>
    public override ArrayList GroupsList
    {
      get { return m_Groups; }
    }

    /// <summary>
    /// Build an algorithm
    /// </summary>
    /// <param name="server">server needed for construction</param>
    /// <param name="type">name of algorithm class to be built</param>
    /// <returns>the algorithm object for success; null on error</returns>
    public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server, string type)
    {
      // Algorithms are cached by name, so every call for the same name returns the same instance.
      if (m_Algorithms.ContainsKey(type))
      {
        return (IPhysicsAlgorithm)m_Algorithms[type];
      }

      // Unknown names give null rather than an exception.
      if (!m_NameToInstanceMapping.ContainsKey(type))
      {
        return null;
      }

      AlignmentInstanceInformation alignInfo = m_NameToInstanceMapping[type];
      PhysicsAlgorithm alignment = BuildAlignment(server, alignInfo);
      if (alignment != null)
      {
        ((AlignmentAlgorithm)alignment).AlignmentType = type;
        m_Algorithms.Add(type, alignment);
        return alignment;
      }
      return null;
    }

    /// <summary>
    /// ConstructAlgorithm -- not to be used, must use the version that
    /// includes align name
    /// </summary>
    /// <param name="server">differentiating server class</param>
    /// <returns>NULL</returns>
    public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server)
    {
      Trace.Assert(false, "cannot create abstract alignment algorithm");
      return null;
    }

    /// <summary>
    /// ConstructAlgorithmForInternalUse
    /// </summary>
    public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, Hashtable args)
    {
      Trace.Assert(false, "cannot create abstract alignment algorithm");
      return null;
    }

    /// <summary>
    /// ConstructAlgorithmForInternalUse
    /// </summary>
    public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, string type, Hashtable args)
    {
      // Unlike ConstructAlgorithm, this neither reads nor fills the cache, so each call returns a
      // fresh instance.
      if (!m_NameToInstanceMapping.ContainsKey(type))
      {
        return null;
      }

      AlignmentInstanceInformation alignInfo = m_NameToInstanceMapping[type];
      PhysicsAlgorithm alignment = BuildAlignment(server, alignInfo);

      ((AlignmentAlgorithm)alignment).AlignmentType = type;
      return alignment;
    }

    /// <summary>
    /// insert a new alignment algorithm into list to another algorithm with
    /// a higher priority
    /// </summary>
    /// <param name="valueList">list to insert algorithm</param>
    /// <param name="priorityList">list of priorities</param>
    /// <param name="value">algorithm to insert</param>
    /// <param name="priority">priority of new algorithm</param>
    private void InsertInArrayList(ArrayList valueList, ArrayList priorityList, string value, int priority)
    {
      // Keeps valueList and priorityList parallel and sorted ascending by priority. Both lists
      // must already be in that state.
      if (priorityList.Count == 0)
      {
        valueList.Add(value);
        priorityList.Add(priority);
        return;
      }

      // On equal priority the new value goes before the first existing entry with that priority,
      // so later arrivals come first among equals. Example: [2,3,5] plus 5 gives [2,3,5(new),5].
      int index = priorityList.IndexOf(priority);
      if (index >= 0)
      {
        valueList.Insert(index, value);
        priorityList.Insert(index, priority);
        return;
      }

      // A priority below the first entry goes to the front.
      if (((int)priorityList[0]) > priority)
      {
        valueList.Insert(0, value);
        priorityList.Insert(0, priority);
        return;
      }
      // walk the list from the end backwards looking for the first 
      // algorithm with a priority lower then then new algorithm
      index = priorityList.Count - 1;
      // Reaching here, priorityList[0] is lower than the new priority, so the backward walk always
      // finds a slot. Example: [2,5] plus 3 stops at index 0 and inserts at 1, giving [2,3,5].
      for (; index >= 0; index--)
      {
        if (((int)priorityList[index]) < priority)
        {
          if (index + 1 == priorityList.Count)
          {
            valueList.Add(value);
            priorityList.Add(priority);
          }
          else
          {
            valueList.Insert(index + 1, value);
            priorityList.Insert(index + 1, priority);
          }
          return;
        }
      }
    }

    /// <summary>
    /// Calls the constructor of a given class to build an abstract algorithm
    /// </summary>
    /// <param name="server">the physics server for the algorithm</param>
    /// <param name="name">the name of the class to construct</param>
    /// <param name="theType">the specific algorithm type to construct</param>
    /// <returns>the new algorithm or null for errors</returns>
    private PhysicsAlgorithm BuildAlignment(PhysicsServer server, string name, string theType)
    {
      // construct the class with the given name
      Type classType = System.Type.GetType("Agilent.SAPhysics.Alignment." + theType);

      // find the constructor for the class we're building
      object[] requestParameters;
      // Only classes with a public constructor taking a single PhysicsServer can be built this
      // way; any other class yields null.
      if (classType.GetConstructor(new Type[] { typeof(PhysicsServer) }) != null)
      {
        requestParameters = new object[] { server };
      }
      else
      {
        return null;
      }

      // construct the object.
      return (Agilent.Physics.PhysicsAlgorithm)Activator.CreateInstance(classType, requestParameters);
    }

    /// <summary>
    /// constructs a PimAlignmentAlgortithm from the passed in
    /// parameters
    /// </summary>
    /// <param name="server">physics server</param>
    /// <param name="alignInfo">AlignmentInstanceInformation</param>
    /// <returns>the new algorithm or null for errors</returns>
    private PhysicsAlgorithm BuildAlignment(PhysicsServer server, AlignmentInstanceInformation alignInfo)
    {
      // IsFactoryOnly becomes the algorithm's factory flag, which stops CheckAlignmentRequirements
      // from ever requesting it. Pim is set for every registered alignment by the builder
      // constructor.
      return new PimAlignmentAlgorithm(server,
        alignInfo.Pim as IPimDiagAccess, alignInfo.AlignmentID, alignInfo.AlignmentName,
        alignInfo.AlignmentGroup, alignInfo.IsAlignNowAll, alignInfo.IsPowerUpAlign,
        alignInfo.IsFactoryOnly, alignInfo.Setup, alignInfo.ValidTemperatureChange,
        alignInfo.ValidTimeChange, alignInfo.RefTemperatureIndex
        );
    }

    private void BuildAlignmentGroupAndPriority(Hashtable alignments)
    {
    }
  }
}
