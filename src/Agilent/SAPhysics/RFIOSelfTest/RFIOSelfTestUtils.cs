/*
 * Collects formatted self-test result lines in an in-memory buffer and writes them to two files in
 * the current directory: a detailed log that is appended to, and a result file that is rewritten
 * on each open. OpenLogFile must succeed before WriteCurrentTestResultString writes anything, and
 * the check methods only add to the buffer. WriteCurrentTestResultString copies the buffer to both
 * files and empties it. CloseLogFile closes both files and discards whatever is still in the
 * buffer.
 */
using System;
using System.Text;
using System.IO;
using Agilent.Physics.Logging;

namespace Agilent.SAPhysics.RFIOSelfTest
{
	/// <summary>
	/// A utility class used to record test results.
	/// </summary>
	public class RFIOSelfTestUtils
	{		
		StreamWriter	m_StreamWriter;
		StreamWriter	m_CurrentResultWriter;
		StringBuilder   m_ResultSb;
		/// <summary>
		/// Size limit in bytes; a detailed log larger than this is deleted when the files are
		/// opened, so the next log starts empty.
		/// </summary>
		long			RFIOSelfTestLogLimitInByte = 64000000;

		/// <summary>
		/// Default constructor
		/// </summary>
		public RFIOSelfTestUtils()
		{
			m_StreamWriter = null;
			m_CurrentResultWriter = null;
			m_ResultSb     = new StringBuilder();
		}
		public void Init()
		{
		}
		/// <summary>
		/// Open the log file.  If the file size is longer than the limit, then remove it.
		/// </summary>
		public bool OpenLogFile()
		{
			// to open both RFIOSelfTestCurrentResult.txt and RFIOSelfTestLog.rtf
			bool bReturn = false;

			// Returns early when the files are already open, so the repeated calls from
			// WriteHeader neither reopen the files nor add the start banner again.
			if (!Object.Equals(m_StreamWriter, null))
			{
				// Already was created
				return true;
			}

			string logFileName = System.IO.Directory.GetCurrentDirectory() + @"\RFIOSelfTestLog.rtf";

			FileInfo FileInfo = new FileInfo(logFileName);

			if (FileInfo.Exists && FileInfo.Length > RFIOSelfTestLogLimitInByte)
			{
				// delete the file
				FileInfo.Delete ();
			}

			// for result only, not detail log
			string currentResultName = System.IO.Directory.GetCurrentDirectory() + @"\RFIOSelfTestCurrentResult.txt";
			// Opened with append false, so this file holds only the results written since this
			// open.
			m_CurrentResultWriter = new StreamWriter(currentResultName, false);

			try
			{
				// Append true keeps earlier runs in the detailed log; if this open throws, the
				// result writer is closed first so no file is left open while the exception
				// propagates.
				m_StreamWriter = new StreamWriter(logFileName, true);
			}
			catch
			{
				m_CurrentResultWriter.Close();
				m_CurrentResultWriter = null;
				throw;
			}
			bReturn = true;

			StringBuilder sb = new StringBuilder();
			sb.AppendLine("\n================================================================");
			// The banner goes into the buffer, not the file, and reaches disk on the next
			// WriteCurrentTestResultString.
			sb.AppendFormat("Test Begins at: {0}\n", System.DateTime.Now.ToString());
			m_ResultSb.Append(sb);
		

			return bReturn;
		}

		public void WriteHeader (string header)
		{
			this.OpenLogFile ( );

			StringBuilder sb = new StringBuilder();
			sb.AppendLine("________________________________________________________________");
			sb.AppendFormat("Test for {0}:\n", header);
			sb.AppendLine("Name,                     MeasValue,      ValidRange,    Result");
			m_ResultSb.Append(sb);
		}

		public void WriteSpacialHeader (string header, string title)
		{
			this.OpenLogFile ( );

			StringBuilder sb = new StringBuilder();
			sb.AppendLine("________________________________________________________________");
			sb.AppendFormat("Test for {0}:\n", header);
			sb.AppendFormat("{0, -24}, MeasValue,      ValidRange,    Result\n", title);
			m_ResultSb.Append(sb);
		}

		public void CloseLogFile()
		{
			if (!Object.Equals(m_StreamWriter, null))
			{
				m_StreamWriter.Flush ( );
				m_StreamWriter.Close ( );
				m_ResultSb.Clear();
				m_StreamWriter = null;

				m_CurrentResultWriter.Flush ( );
				m_CurrentResultWriter.Close ( );
				m_CurrentResultWriter = null;
			}
		}
		
		// checkLowerLimit
		public bool CheckLowerLimit (string name, double measValue, double lowerLimit)
		{
			bool bReturn = false;
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("{0,-20}, {1,10:0.0},         >= {2,-8:0.0},", name, measValue, lowerLimit);

			if ( measValue >= lowerLimit )
			{
				sb.Append("  Pass");
			}
			else
			{
				sb.Append("  Fail");
				bReturn = true;
			}
	
			m_ResultSb.AppendLine(sb.ToString());
			
			return bReturn;
		}
	
		/// <summary>
		/// Inclusive at both ends and returns true on failure, so 5.0 with limits 5.0 and 10.0
		/// passes and returns false.
		/// </summary>
		public bool CheckLimit (string name, double measValue, double lowerLimit, double upperLimit)
		{
			bool bReturn = false;
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("{0,-20}, {1,10:0.0}, {2,10:0.0} - ", name, measValue, lowerLimit);
			sb.AppendFormat("{0,-8:0.0},  ", upperLimit);

			if (measValue >= lowerLimit && measValue <= upperLimit)
			{
				sb.Append("Pass");
			}
			else
			{
				sb.Append("Fail");
				bReturn = true;
			}

			m_ResultSb.AppendLine(sb.ToString());
			
			return bReturn;
		}
		
		public void WriteLine(string msg)
		{
			m_ResultSb.AppendLine(msg);
		}


		public string GetTestResultString ()
		{
			return m_ResultSb.ToString();
		}

		public void WriteCurrentTestResultString ()
		{
			// When the files were never opened, nothing is written and the buffer is kept.
			if (m_StreamWriter == null)
			{
				return;
			}

			// write to both detailed log and current result
			m_StreamWriter.Write ( m_ResultSb.ToString() );
			m_StreamWriter.Flush ( );

			m_CurrentResultWriter.Write ( m_ResultSb.ToString() );
			m_CurrentResultWriter.Flush ( );

			m_ResultSb.Clear();
		}

		public void ClearTestResultString ()
		{
			m_ResultSb.Clear();
		}
	}
}
