/*
 * Logs a fresh GUID at ERROR level and checks that some line of the appended WpsClient.log holds
 * the tag, level and GUID, so older lines don't matter.
 */
using System;
using System.IO;
using WpsCommon;
using Xunit;

namespace WpsClient.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void WriteLog_AppendsLineWithTagLevelAndText ()
        {
            string text = Guid.NewGuid ().ToString ();
            Logger.WriteLog ("LoggerTest", LOG_LEVEL.ERROR, text);

            string[] lines = File.ReadAllLines (Path.Combine (AppContext.BaseDirectory, "WpsClient.log"));
            Assert.Contains (lines, line => line.Contains ("LoggerTest") && line.Contains ("ERROR") && line.Contains (text));
        }
    }
}
