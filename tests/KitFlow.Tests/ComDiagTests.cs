/*
 * Checks that ComDiag.Classify names the two COM threading error codes it knows and gives null for
 * other COM codes and for non-COM exceptions. It also checks that a watch that is begun once and
 * ended twice writes exactly one summary line to the diagnostics log under local application data.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace KitFlow.Tests
{
    public class ComDiagTests
    {
        [Fact]
        public void ThreadingComErrorsAreNamedAndAWatchLogsOneSummary()
        {
            Isolation.ClearKitFlowData();

            Assert.Equal("RPC_E_WRONG_THREAD", ComDiag.Classify(new COMException("wrong thread", unchecked((int)0x8001010E))));
            Assert.Equal("CO_E_NOTINITIALIZED", ComDiag.Classify(new COMException("not initialised", unchecked((int)0x800401F0))));
            Assert.Null(ComDiag.Classify(new COMException("unspecified", unchecked((int)0x80004005))));
            Assert.Null(ComDiag.Classify(new InvalidOperationException()));

            // Mono raises no first-chance events, so only the summary itself is checked here.
            ComDiag.BeginWatch();
            ComDiag.EndWatch();
            // This second EndWatch has no open watch, and the Single assertion shows that it adds
            // no second summary.
            ComDiag.EndWatch();

            var log = File.ReadAllLines(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KitFlow", "com-thread-diag.log"));
            Assert.Single(log, l => l.Contains("SUMMARY com-threading:"));
        }
    }
}
