/*
 * Carries an MSI failure code and text; code 5 with text x gives the message "Failed to install
 * msi, error #5: x".
 */
namespace QualeTec.Logic
{
	using System;

	public class MsiException : Exception
	{
		public readonly int ErrorCode;
		public readonly string ErrorMessage;

		public MsiException(int errorCode, string errorMessage)
			: base(string.Format("Failed to install msi, error #{0}: {1}", errorCode, errorMessage))
		{
			this.ErrorCode = errorCode;
			this.ErrorMessage = errorMessage;
		}
	}
}
