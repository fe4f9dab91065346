/*
 * Accumulates text from path parts and remembers the first error any part reports. GetMessage then
 * throws that error instead of returning the text, so one failing part spoils the whole result.
 */
using System;
using System.Text;
using Pribedex.Core;

namespace QualeTec.Logic
{
	public class SmartPathBuilder
	{
		private readonly StringBuilder builder = new StringBuilder();
		protected string ErrorMessage { get; set; }
		private bool HasErrorMessage
		{
			get { return !string.IsNullOrEmpty(ErrorMessage); }
		}

		public void Append(string text)
		{
			builder.Append(text);
		}

		public string GetMessage()
		{
			if (HasErrorMessage)
				throw new Exception(ErrorMessage);
			return builder.ToString();
		}

		public void SetError(string mess)
		{
			// Later errors are ignored so that the first reported cause is the one thrown.
			if (!HasErrorMessage)
				ErrorMessage = mess;
		}
	}
}
