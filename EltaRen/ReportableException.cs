/*
 * Pairs an exception message with an ErrorCode meant for a client application; every constructor
 * assigns a code, filling in a default when none is passed.
 */
using System;

namespace EltaRen
{
	//
	// Summary:
	//     Represents application error which is supposed to be transfered to client application
	public class ReportableException : System.ApplicationException {
		private ErrorCode _code;

		/// <summary>
		/// Reports Succeeded rather than a failure code.
		/// </summary>
		public ReportableException()
		{
			this._code = ErrorCode.Succeeded;
		}

		public ReportableException(string msg, ErrorCode code)
			: base(msg)
		{
			this._code = code;
		}

		/// <summary>
		/// Chains to the three-argument constructor with Common_Exception as the code.
		/// </summary>
		public ReportableException(string msg, System.Exception innerException)
			: this(msg, innerException, ErrorCode.Common_Exception)
		{
		}

		public ReportableException(string msg, System.Exception innerException, ErrorCode code)
			: base(msg, innerException)
		{
			this._code = code;
		}

		public ErrorCode ErrorCode
		{
			get { return this._code; }
		}
	}
}
