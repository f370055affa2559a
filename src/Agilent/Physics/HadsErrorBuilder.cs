/*
 * One shared instance keeps a list of error reports: insertConstructionReport appends one tagged
 * as error information, ConstructionErrors reads them, and ClearConstructionErrors empties them.
 * All three lock the list itself.
 */
using System.Collections.Generic;

namespace Agilent.Physics
{
    /// <summary>
    /// Collects the errors that hardware construction and hot-plug report, for the factory's
    /// ConstructionErrors.
    /// </summary>
    public sealed partial class HadsErrorBuilder
    {
        private static readonly HadsErrorBuilder sm_Instance = new HadsErrorBuilder();
        private readonly List<PhysicsInformation> m_ConstructionErrors = new List<PhysicsInformation>();

        private HadsErrorBuilder()
        {
        }

        public static HadsErrorBuilder Instance
        {
            get { return sm_Instance; }
        }

        /// <summary>True while the factory constructs the hardware.</summary>
        public bool ConstructionMode { get; set; }

        public PhysicsInformation[] ConstructionErrors
        {
            get
            {
                lock (m_ConstructionErrors)
                {
                    // ToArray gives a new array, so later inserts or a clear leave an array
                    // already returned unchanged; an empty list gives an empty array.
                    return m_ConstructionErrors.ToArray();
                }
            }
        }

        public void ClearConstructionErrors()
        {
            lock (m_ConstructionErrors)
            {
                m_ConstructionErrors.Clear();
            }
        }

        public void insertConstructionReport(ReportEnumType reportType, string message)
        {
            lock (m_ConstructionErrors)
            {
                // Reports keep their insertion order, and duplicates are kept.
                m_ConstructionErrors.Add(new PhysicsInformation(reportType, InformationType.ErrorInformation, message));
            }
        }
    }
}
