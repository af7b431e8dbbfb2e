/*
 * Checks that ErrorAnalyzer sorts HRESULT codes into text-buffer-locked and canceling groups that
 * do not overlap, and that it rethrows only canceling codes, as the shared
 * CheckoutException.Canceled.
 */
namespace VirtualTreeGrid.Tests
{
    using System;
    using System.ComponentModel.Design;
    using System.Runtime.InteropServices;
    using Microsoft.VisualStudio.Modeling;
    using Xunit;

    public class ErrorAnalyzerTests
    {
        /// <summary>
        /// The unchecked casts let HRESULT literals above int.MaxValue be stored as negative ints.
        /// </summary>
        private static readonly int[] LockedCodes = { unchecked((int)0x80041001), unchecked((int)0x80041002), unchecked((int)0x80041004), unchecked((int)0x80041005), unchecked((int)0x80044001) };
        private static readonly int[] CancelCodes = { unchecked((int)0x80004004), unchecked((int)0x8004000C), unchecked((int)0x80040103), unchecked((int)0x80041009) };
        /// <summary>
        /// A code that belongs to neither group.
        /// </summary>
        private const int OtherCode = unchecked((int)0x80004005);

        [Fact]
        public void LockedCodesAreNotCancels()
        {
            foreach (int code in LockedCodes)
            {
                Assert.True(ErrorAnalyzer.IsErrorCodeRelatedToTextBufferLocked(code));
                Assert.False(ErrorAnalyzer.IsErrorCodeRelatedToCanceling(code));
                // A locked code wrapped in a COMException is reported as false and is not thrown.
                Assert.False(ErrorAnalyzer.RethrowIfOperationHasBeenCanceled(new COMException("locked", code)));
            }
            foreach (int code in CancelCodes)
            {
                Assert.True(ErrorAnalyzer.IsErrorCodeRelatedToCanceling(code));
                Assert.False(ErrorAnalyzer.IsErrorCodeRelatedToTextBufferLocked(code));
            }
            Assert.False(ErrorAnalyzer.IsErrorCodeRelatedToCanceling(OtherCode));
            Assert.False(ErrorAnalyzer.IsErrorCodeRelatedToTextBufferLocked(OtherCode));
        }

        [Fact]
        public void OnlyCancelsAreRethrown()
        {
            // Assert.Same requires the one shared Canceled instance, both from the exception
            // overload and from the plain code overload.
            Assert.Same(CheckoutException.Canceled, Assert.Throws<CheckoutException>(() => ErrorAnalyzer.RethrowIfOperationHasBeenCanceled(new COMException("cancel", CancelCodes[0]))));
            Assert.Same(CheckoutException.Canceled, Assert.Throws<CheckoutException>(() => ErrorAnalyzer.RethrowIfOperationHasBeenCanceled(CancelCodes[1])));
            Assert.False(ErrorAnalyzer.RethrowIfOperationHasBeenCanceled(new COMException("other", OtherCode)));
            Assert.False(ErrorAnalyzer.RethrowIfOperationHasBeenCanceled(new InvalidOperationException()));
            // A null exception gives false instead of throwing.
            Assert.False(ErrorAnalyzer.RethrowIfOperationHasBeenCanceled((Exception)null));
        }
    }
}
