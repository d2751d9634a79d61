using System;

namespace AppErrorReport
{
	/// <summary>
	/// Shared types of the error reports.
	/// </summary>
	public class Constants
	{
		/// <summary>
		/// What type of update does this crash require?
		/// </summary>
		public enum eReturnUpdateType
		{
			/// <summary>
			/// Normal crash 
			/// </summary>
			NoUpdate = 0,
			/// <summary>
			/// A new version of the application might solve it.
			/// </summary>
			ApplicationUpdate = 1,
			/// <summary>
			/// There is some information.
			/// </summary>
			InformationUpdate = 2
		};

		/// <summary>
		/// Structur of a complete error report
		/// </summary>
		public struct stErrorReport
		{
	        /// <summary>
	        /// Name of application
	        /// </summary>
	        public string ApplicationName;
	        /// <summary>
	        /// Version number of the application
	        /// </summary>
	        public string ApplicationVersion;
	        /// <summary>
	        /// Execption Text
	        /// </summary>
	        public string Execption;
	        /// <summary>
	        /// Extra inforamtion
	        /// </summary>
	        public string ExtraInformation;
	        /// <summary>
	        /// Date of error
	        /// </summary>
	        public string DateOfError;
	        /// <summary>
	        /// Cultuer this crash happend on
	        /// </summary>
	        public string CultureOfMachine;
		};
	}
}
