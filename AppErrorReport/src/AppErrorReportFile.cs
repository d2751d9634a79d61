using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace AppErrorReport
{
	/// <summary>
	/// This class takes care of Loading,Saving and Encryption.
	/// </summary>
	public static class AppErrorReportFile
	{
		/// <summary>
		/// Index in the shifted text where the key-length char is inserted. The key must be at
		/// least this many chars long, or Insert and Remove throw.
		/// </summary>
		private static int gPWLocation = 34;
		/// <summary>
		/// Every char of the saved text is shifted up by this amount, and shifted back down by the
		/// same amount on load.
		/// </summary>
		private static int gTextOffset = 7;

		/// <summary>
		/// Laods a error report from file, needs path to file.
		/// If the file can't be read or decrypted it is deleted and an empty array is returned.
		/// </summary>
		/// <param name="FilePath">Path to Error report file.</param>
        /// <returns>Array of Structs of Error Reports</returns>
        public static Constants.stErrorReport[] LoadFile(string FilePath)
        {
            // Any failure to read, unshift, decrypt or parse deletes the file, so a bad report is
            // dropped rather than retried on every start.
            try
            {
                string Text;
                using (StreamReader Reader = new StreamReader(FilePath))
                    Text = Reader.ReadToEnd();

                // Strips the length char and key from Text in place, so only the cipher text is
                // left to decrypt.
                string PassPhrase = GetEncryptionKey(ref Text);

                DataTransfer.Cryptography.SymCryptoEngine Dec = new DataTransfer.Cryptography.SymCryptoEngine();
                Dec.EncryptionKeys = PassPhrase;            
                string PlainText = Dec.Decrypt(Text);

                // Reports here are not checked with IsValidErrorReport, and missing attributes
                // come back as empty strings.
                return GetSXMLString(PlainText);
            }
            catch
            {
                try
                {
                    File.Delete(FilePath);
                }
                catch
                { }

                // An empty array means either a file with no lines or a file that was just
                // deleted. Callers cannot tell these apart.
                return new Constants.stErrorReport[0];
            }
        }

		/// <summary>
		/// Saves a error report to a file.
		/// </summary>
		/// <param name="FilePath">Path to file.</param>
		/// <param name="ErrorReport">Structur containing error report.</param>
		public static void SaveFile(string FilePath, Constants.stErrorReport ErrorReport)
		{
			//validat struct
			if (!IsValidErrorReport(ErrorReport))
				return;//not valid, return

			//Turn struct into simple xml string
			string RawText = GetSXMLString(ErrorReport);

			// A fresh key is made for every file and stored inside it. LoadFile needs no outside
			// secret.
			try
			{
				DataTransfer.Cryptography.SymCryptoEngine Enc = new DataTransfer.Cryptography.SymCryptoEngine();
				Enc.GenerateKeys();
                string PassPhrase = Enc.EncryptionKeys;
                RawText = Enc.Encrypt(RawText);
				
				// Order matters: the key is prepended, then the length char goes in at
				// gPWLocation, then everything is shifted. GetEncryptionKey undoes these steps in
				// reverse.
				string EncryptedText = SetEncryptionKey(ref RawText, ref PassPhrase);

				using (StreamWriter Writer = new StreamWriter(FilePath))
					Writer.Write(EncryptedText);
			}
			catch
			{
				// A half-written file would fail to load later, so it is removed. The error itself
				// is swallowed and the caller gets no signal.
				try
				{
					File.Delete(FilePath);
				}
				catch
				{ }
			}
		}

        /// <summary>
        /// Encryptes a string into a encrypted string
        /// </summary>
        /// <param name="RawText">input text</param>
        /// <returns>encrypted string</returns>
        public static string EncryptString(string RawText)
        {
            // Produces the same layout as SaveFile, so DecryptString can read what this writes.
            DataTransfer.Cryptography.SymCryptoEngine Enc = new DataTransfer.Cryptography.SymCryptoEngine();
            Enc.GenerateKeys();
            string PassPhrase = Enc.EncryptionKeys;
            RawText = Enc.Encrypt(RawText);

            string EncryptedText = SetEncryptionKey(ref RawText, ref PassPhrase);

            return EncryptedText;
        }

        /// <summary>
        /// Decryptes a encrypted string into a decrypted string
        /// </summary>
        /// <param name="RawText">encrypted string</param>
        /// <returns>plain text</returns>
        public static string DecryptString(string RawText)
        {
            // Throws when the input is too short or not in this layout. Unlike LoadFile, nothing
            // is caught here.
            string PassPhrase = GetEncryptionKey(ref RawText);

            DataTransfer.Cryptography.SymCryptoEngine Dec = new DataTransfer.Cryptography.SymCryptoEngine();
            Dec.EncryptionKeys = PassPhrase;
            string PlainText = Dec.Decrypt(RawText);

            return PlainText;
        }

		/// <summary>
		/// Turns a Simple XML document into Report error structs
		/// </summary>
		/// <param name="Doc">Simple XML document</param>
		/// <returns>array of the valid error reports</returns>
		public static Constants.stErrorReport[] GetErrorReportsFromSXML(ref SimpleXML Doc)
		{
            Constants.stErrorReport Curr = new Constants.stErrorReport();

			List<Constants.stErrorReport> Reports = new List<Constants.stErrorReport>();

			// Lines missing a name, version or exception are skipped, so the result can be shorter
			// than Doc.Count.
			for (int i = 0; i < Doc.Count; i++)
			{
				Curr = new Constants.stErrorReport();
				Curr.ApplicationName = Doc.GetItemString(i, "ApplicationName");
				Curr.ApplicationVersion = Doc.GetItemString(i, "ApplicationVersion");
				Curr.DateOfError = Doc.GetItemString(i, "DateOfError");
				Curr.CultureOfMachine = Doc.GetItemString(i, "CultureOfMachine");
				Curr.Execption = Doc.GetItemString(i, "Execption");
				Curr.ExtraInformation = Doc.GetItemString(i, "ExtraInformation");

                if (IsValidErrorReport(Curr))
                    Reports.Add(Curr);
			}

			return Reports.ToArray();
		}

        /// <summary>
        /// Turns Simple XML string into a Report error struct
        /// </summary>
        /// <param name="RawStr">Simple XML string</param>
        /// <returns>array of error reports</returns>
        private static Constants.stErrorReport[] GetSXMLString(string RawStr)
		{
			SimpleXML Doc = new SimpleXML();
			Doc.FromString(RawStr);

			// Unlike GetErrorReportsFromSXML, this keeps every parsed line, including invalid
			// ones.
			Constants.stErrorReport[] ReportList = new Constants.stErrorReport[Doc.Count];

			for (int i = 0; i < Doc.Count; i++)
			{
                ReportList[i].ApplicationName = Doc.GetItemString(i, "ApplicationName");
                ReportList[i].ApplicationVersion = Doc.GetItemString(i, "ApplicationVersion");
                ReportList[i].DateOfError = Doc.GetItemString(i, "DateOfError");
                ReportList[i].CultureOfMachine = Doc.GetItemString(i, "CultureOfMachine");
                ReportList[i].Execption = Doc.GetItemString(i, "Execption");
                ReportList[i].ExtraInformation = Doc.GetItemString(i, "ExtraInformation");
			}

			return ReportList;
		}


		/// <summary>
		/// Turns report into Simple XML string.
		/// </summary>
		/// <param name="Doc">Doc to add to</param>
		/// <param name="ErrorReport">Struct to convert</param>
		internal static void GetSXMLString(ref SimpleXML Doc, Constants.stErrorReport ErrorReport)
		{
			// Appends a new line each call, so one document can collect several reports.
			int Line = Doc.AddLine();

			Doc.SetItemString(Line, "ApplicationName", ErrorReport.ApplicationName);
			Doc.SetItemString(Line, "ApplicationVersion", ErrorReport.ApplicationVersion);
			Doc.SetItemString(Line, "DateOfError", ErrorReport.DateOfError);

			// Empty optional fields are left out entirely, and GetItemString then returns its
			// failure string for them.
			if (ErrorReport.CultureOfMachine != null && ErrorReport.CultureOfMachine.Length > 0)
				Doc.SetItemString(Line, "CultureOfMachine", ErrorReport.CultureOfMachine);

			if (ErrorReport.Execption != null && ErrorReport.Execption.Length > 0)
				Doc.SetItemString(Line, "Execption", ErrorReport.Execption);

			if (ErrorReport.ExtraInformation != null && ErrorReport.ExtraInformation.Length > 0)
				Doc.SetItemString(Line, "ExtraInformation", ErrorReport.ExtraInformation);
		}

        internal static string GetRandomErrorReportFileName(string DirPath)
        {
            Random rand = new Random();
            // Suffix range is 0 to 499999. The loop only retries while the name is taken, so it
            // runs forever when the range is full.
            int FileNameSuffix = rand.Next(0, 500000);
            string FilePath = DirPath + "\\ErrorReport_" + FileNameSuffix + ".erf2";
            // Check then write is not atomic; another writer can create the same name before it is
            // used.
            while (File.Exists(FilePath))
            {
                FileNameSuffix = rand.Next(0, 500000);
                FilePath = DirPath + "\\ErrorReport_" + FileNameSuffix + ".erf2";
            }

            return FilePath;
        }

		/// <summary>
		/// Turns report into Simple XML string.
		/// </summary>
		/// <param name="ErrorReport">Struct to convert</param>
		/// <returns>Simple XML string</returns>
		private static string GetSXMLString(Constants.stErrorReport ErrorReport)
		{
			SimpleXML Doc = new SimpleXML();
			// The document has exactly one line, so line index 0 is always valid here.
			Doc.AddLine();
			Doc.SetItemString(0, "ApplicationName", ErrorReport.ApplicationName);
			Doc.SetItemString(0, "ApplicationVersion", ErrorReport.ApplicationVersion);

			// The date is optional, as IsValidErrorReport has it, and left out when empty.
			if (ErrorReport.DateOfError != null && ErrorReport.DateOfError.Length > 0)
				Doc.SetItemString(0, "DateOfError", ErrorReport.DateOfError);

			if (ErrorReport.CultureOfMachine != null && ErrorReport.CultureOfMachine.Length > 0)
				Doc.SetItemString(0, "CultureOfMachine", ErrorReport.CultureOfMachine);

			if (ErrorReport.Execption != null && ErrorReport.Execption.Length > 0)
				Doc.SetItemString(0, "Execption", ErrorReport.Execption);

			if (ErrorReport.ExtraInformation != null && ErrorReport.ExtraInformation.Length > 0)
				Doc.SetItemString(0, "ExtraInformation", ErrorReport.ExtraInformation);

			return Doc.ToString();
		}

		/// <summary>
		/// Validates the report structs..
		/// </summary>
		/// <param name="ErrorReport"></param>
		/// <returns></returns>
		internal static bool IsValidErrorReport(Constants.stErrorReport ErrorReport)
		{
			// Date, culture and extra information are optional; only these three fields must be
			// non-empty.
			if (ErrorReport.ApplicationName == null || ErrorReport.ApplicationName.Length == 0)
				return false;
			else if (ErrorReport.ApplicationVersion == null || ErrorReport.ApplicationVersion.Length == 0)
				return false;
			else if (ErrorReport.Execption == null || ErrorReport.Execption.Length == 0)
				return false;

			return true;
		}

		/// <summary>
		/// Add passkey to text 
		/// </summary>
		/// <param name="EncryptedText">Encrypted text</param>
		/// <param name="PassPhrase">pass phrase</param>
		/// <returns>encrypted and obfuscated text</returns>
		private static string SetEncryptionKey(ref string EncryptedText, ref string EncryptionKey)
		{
			// The length is stored as a single char value, which only works while the key is
			// shorter than 65536 chars.
			char PassLen = (char)(EncryptionKey.Length);
			string Result = EncryptionKey + EncryptedText;
			// Example: with a key of 40 chars, the length char lands after the 34th key char,
			// inside the key, not between key and text.
			Result = Result.Insert(gPWLocation, PassLen.ToString());
            string Ret = "";
			for (int i = 0; i < Result.Length; i++)
                Ret += (char)(Result[i] + gTextOffset);
	
            return Ret;
		}

		/// <summary>
		/// Retrives and removes encryption key and returns it.
		/// </summary>
		/// <param name="EncryptionText"></param>
		/// <returns></returns>
		private static string GetEncryptionKey(ref string EncryptionText)
		{
            // Each char is shifted back down. A char that was below the offset before encryption
            // wraps, but that never happens for text made by SetEncryptionKey.
            string Result = "";
            //un-obfuscating
            int i;
            for (i = 0; i < EncryptionText.Length; i++)
                Result += (char)(EncryptionText[i] - gTextOffset);
            EncryptionText = Result;

			// Reads the inserted length char. It must be removed before the key is cut off,
			// because it sits inside the key span.
			int Loc = (int)EncryptionText[gPWLocation];//get pass len
            
			EncryptionText = EncryptionText.Remove(gPWLocation, 1);//remove poos len 

			string PassPhrase = EncryptionText.Substring(0, Loc);

			// Leaves only the cipher text in the ref argument.
			EncryptionText = EncryptionText.Remove(0, Loc);

			return PassPhrase;
		}
	}
}
