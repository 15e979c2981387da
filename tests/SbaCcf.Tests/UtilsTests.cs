/*
 * Checks Utils' version comparison, its registry round trip in the emulated LocalMachine, its byte
 * and string helpers, and the fields and Verbose output of SbaCcfException. The constructor only
 * makes sure TestEnvironment's registry setup has run.
 */
using System;
using Xunit;

namespace Intel.SBA.SbaCcf.Tests
{
    public class UtilsTests
    {
        public UtilsTests()
        {
            TestEnvironment.Use();
        }

        [Fact]
        public void CompareVersionsOrdersAndReadsShortOrMissingVersions()
        {
            Assert.True(Utils.CompareVersions("2.4", "2.5") < 0);
            // Parts compare as numbers: 10 > 5, so "2.10" is the later version even though it
            // sorts first as text.
            Assert.True(Utils.CompareVersions("2.10", "2.5") > 0);
            Assert.Equal(0, Utils.CompareVersions("2.5", "2.5"));
            // A missing part counts as zero, so "3" equals "3.0", and an empty or null version
            // equals 0.
            Assert.Equal(0, Utils.CompareVersions("3", "3.0"));
            Assert.Equal(0, Utils.CompareVersions("", "0.0"));
            Assert.Equal(0, Utils.CompareVersions(null, "0"));
            Assert.Equal(0, Utils.CompareVersions("2.5b", "2.50"));
            Assert.True(Utils.CompareVersions("10", "9.5") > 0);
        }

        [Fact]
        public void RegistryValueReadsBackAndMissingOnesAreNull()
        {
            const string hive = "HKEY_LOCAL_MACHINE";
            // The random subkey keeps runs apart; it is deleted at the end of the test.
            string key = @"Software\SbaCcfTests\" + Guid.NewGuid().ToString("N");

            Assert.True(Utils.SetRegKeyString(hive, key, "Name", "value"));
            Assert.Equal("value", Utils.GetRegKey(hive, key, "Name"));
            // Both a missing value and a missing key give null instead of throwing.
            Assert.Null(Utils.GetRegKey(hive, key, "Missing"));
            Assert.Null(Utils.GetRegKey(hive, key + "Missing", "Name"));
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(key);
        }

        [Fact]
        public void ByteHelpersKeepTextAndCount()
        {
            const string text = "Grüße, 世界";
            byte[] bytes = Utils.string2bytes(text);
            Assert.Equal(text, Utils.bytes2string(bytes));
            // copyBytes keeps the first 2 bytes; G and r take one byte each here, so they decode
            // to "Gr".
            Assert.Equal("Gr", Utils.bytes2string(Utils.copyBytes(bytes, 2)));
            // bytes2stringU reads UTF-16 little-endian, the encoding of Encoding.Unicode.
            Assert.Equal(text, Utils.bytes2stringU(System.Text.Encoding.Unicode.GetBytes(text)));
        }

        [Fact]
        public void ExceptionCarriesErrorDetailsAndId()
        {
            // Throw raises the exception carrying the error, the details id and the details text.
            var e = Assert.Throws<SbaCcfException>(() => SbaCcfException.Throw(SbaCcfError.ERR_TLI_AUTHORIZATION, 12, "denied"));
            Assert.Equal(SbaCcfError.ERR_TLI_AUTHORIZATION, e._error);
            Assert.Equal(12, e._detailsID);
            string errMsg, details;
            e.Verbose(out errMsg, out details);
            Assert.Equal("SbaCcf Error: ERR_TLI_AUTHORIZATION", errMsg);
            Assert.Equal("denied", details);
        }
    }
}
