/*
 * Tests the connection-string lookup that ConnString inherits from DataAccessBaseClass, together
 * with the absolute-path check in CommonClass; the entry named Test must come back equal to the
 * fixed string below.
 */
using System;
using Service.PublicClass;
using Xunit;

namespace Service.Data.Tests
{
    public class ConnStringTests : DataAccessBaseClass
    {
        const string TestConnStr = "Data Source=127.0.0.1,14331;User ID=sa;Password=x;Encrypt=false";

        [Fact]
        public void FindsAndDecryptsTheEntryThroughTheRelativePath()
        {
            Assert.Equal(TestConnStr, ConnString("Test"));
            string workingFolder = Environment.CurrentDirectory;
            // The lookup must still find the entry after the current directory moves to the temp
            // folder; the finally block restores the directory so that later tests are unaffected.
            Environment.CurrentDirectory = System.IO.Path.GetTempPath();
            try
            {
                Assert.Equal(TestConnStr, ConnString("Test"));
            }
            finally
            {
                Environment.CurrentDirectory = workingFolder;
            }
        }

        [Fact]
        public void OnlyAFullPathIsTakenAsItIs()
        {
            Assert.True(CommonClass.IsPhyPath(@"C:\Config\ProConnInfo.config"));
            Assert.True(CommonClass.IsPhyPath("/etc/ProConnInfo.config"));
            Assert.False(CommonClass.IsPhyPath(@"\ProConnInfo.config"));
            Assert.False(CommonClass.IsPhyPath(""));
            Assert.False(CommonClass.IsPhyPath(null));
        }

        [Fact]
        public void AnUnknownNameThrows()
        {
            // Any exception type passes, so the test fixes only that an unknown name throws rather
            // than returning a value.
            Assert.ThrowsAny<Exception>(() => ConnString("Unknown"));
        }
    }
}
