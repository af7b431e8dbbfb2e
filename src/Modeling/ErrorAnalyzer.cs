using System;
using System.Runtime.InteropServices;
using System.ComponentModel.Design;
using Microsoft.VisualStudio;

namespace Microsoft.VisualStudio.Modeling
{
	/// <summary>
	/// Shell related HR error analyzer
	/// </summary>
	internal static class ErrorAnalyzer
	{
		/// <summary>
		/// Unchecked casts keep these HRESULTs as negative ints, matching the signed
		/// COMException.ErrorCode they are compared against.
		/// </summary>
		private const int E_ABORT                    = unchecked((int)0x80004004);
		private const int OLE_E_PROMPTSAVECANCELLED  = unchecked((int)0x8004000C);
		private const int HR_E_CSHARP_USER_CANCEL    = unchecked((int)0x80040103);  // FACILITY_ITF

		private const int BUFFER_E_READONLY          = unchecked((int)0x80041001);  // FACILITY_ITF
		private const int BUFFER_E_READONLY_REGION   = unchecked((int)0x80041002);  // FACILITY_ITF
		private const int BUFFER_E_LOCKED            = unchecked((int)0x80041004);  // FACILITY_ITF
		private const int BUFFER_E_SCC_READONLY      = unchecked((int)0x80041005);  // FACILITY_ITF
		private const int BUFFER_E_SCC_RELOAD        = unchecked((int)0x80041009);  // FACILITY_ITF
												
		private const int UNDO_E_CLIENTABORT         = unchecked((int)0x80044001);  // FACILITY_ITF

		/// <summary>
		/// situation when we should give up trying (because there has been a persistent failure of some kind)
		/// Examples: "readonly" and "locked" states, errors during undo
		/// </summary>
		internal static bool IsErrorCodeRelatedToTextBufferLocked(int code)
		{
			switch (code)
			{
				case BUFFER_E_READONLY          :
				case BUFFER_E_READONLY_REGION   :
				case BUFFER_E_LOCKED            :
				case BUFFER_E_SCC_READONLY      :
				case UNDO_E_CLIENTABORT         : return true;
			}

			return false;
		}

		/// <summary>
		/// situation when user voluntarily has cancelled something
		/// Examples: "click cancel" in different associated UI, "press NO in yes/no/cancel dialog"
		/// </summary>
		internal static bool IsErrorCodeRelatedToCanceling(int code)
		{
			switch (code)
			{
				case E_ABORT:
				case HR_E_CSHARP_USER_CANCEL:
				case OLE_E_PROMPTSAVECANCELLED:
				// BUFFER_E_SCC_RELOAD is a cancel only; it is not in the locked group.
				case BUFFER_E_SCC_RELOAD		 : return true;
			}

			// A locked or read-only buffer is a persistent failure, not a cancel.
			return false;
		}

		/// <summary>
		/// Rethrow the exception if the operation has been canceled.
		/// </summary>
		/// <exception cref="CheckoutException">if the operation has been canceled</exception>
		internal static bool RethrowIfOperationHasBeenCanceled(Exception ex)
		{
			COMException coex = ex as COMException;

			if (coex != null)
			{
				// The return value is not needed here, because the int overload either throws or
				// returns false.
				RethrowIfOperationHasBeenCanceled(coex.ErrorCode);
			}

			// Non-COM exceptions, including null, never count as cancels.
			return false;
		}

		/// <summary>
		/// Rethrow the exception if the operation has been canceled.
		/// </summary>
		/// <exception cref="CheckoutException">if the operation has been canceled</exception>
		internal static bool RethrowIfOperationHasBeenCanceled(int errorCode)
		{
			if (IsErrorCodeRelatedToCanceling(errorCode))
			{
				throw CheckoutException.Canceled;
			}

			return false;
		}
	}
}
