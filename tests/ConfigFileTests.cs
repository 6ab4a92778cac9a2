/*
 * Checks the configuration tool's file handling against the service's reading rules: a round trip
 * through vWriteConfiguration and vParseConfiguration, a missing file, and values that fail to
 * parse. One further test checks that the tool's executable starts under a renamed copy. The
 * extern alias is needed to reach the tool's types from this test assembly.
 */
extern alias ConfigTool;

using System;
using System.Diagnostics;
using System.IO;
using ConfigTool::SSOAuthConfig;
using Xunit;

namespace SSOAuth.Tests
{
    /// <summary>
    /// The configuration tool, and its file read by the service's rules.
    /// </summary>
    public class ConfigFileTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own unused temporary
        /// path.
        /// </summary>
        private readonly string m_sFile = Path.Combine(Path.GetTempPath(), "ssoauth-" + Guid.NewGuid().ToString("N") + ".conf");

        [Fact]
        public void WrittenFileReadsBackByTheServiceRules()
        {
            ConfigFile written = new ConfigFile();
            written.ModeServer(false);
            written.Port(9000);
            written.ValidDuration(600);
            written.RemoteAddress("gateway.example");
            written.CertSubject("localhost");
            written.vWriteConfiguration(m_sFile);
            // Each appended line probes one rule. The commented port is ignored, "PORT " with its
            // space matches nothing, "bogus" has no '=', and "Cert=a=b" overrides the written
            // subject with "a=b".
            File.AppendAllText(m_sFile, "# port=1\nPORT =2\nbogus\nCert=a=b\n");

            ConfigFile read = new ConfigFile();
            read.vParseConfiguration(m_sFile);
            Assert.False(read.ModeServer());
            Assert.Equal(9000, read.Port());
            Assert.Equal(600, read.ValidDuration());
            Assert.Equal("gateway.example", read.RemoteAddress());
            Assert.Equal("a=b", read.CertSubject());
            File.Delete(m_sFile);
        }

        [Fact]
        public void ToolOpensUnderAnotherName()
        {
            // The lowercase name differs from the built executable's name only in case, which
            // makes it a separate file on a case-sensitive file system.
            string sExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gta-ssoauthconfig.exe");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GTA-SSOAuthConfig.exe"), sExe, true);
            // xvfb-run supplies a virtual display for the window, and timeout ends the tool after
            // 10 seconds.
            ProcessStartInfo startInfo = new ProcessStartInfo("xvfb-run", "-a timeout 10 mono \"" + sExe + "\"");
            startInfo.UseShellExecute = false;
            using (Process process = Process.Start(startInfo))
            {
                process.WaitForExit();
                // 124: the window was still open when timeout closed it.
                Assert.Equal(124, process.ExitCode);
            }
            File.Delete(sExe);
        }

        [Fact]
        public void MissingFileKeepsTheServiceDefaultsAndCreatesNothing()
        {
            ConfigFile config = new ConfigFile();
            config.vParseConfiguration(m_sFile);

            Assert.True(config.ModeServer());
            Assert.Equal(28800, config.ValidDuration());
            Assert.Equal(8443, config.Port());
            Assert.Null(config.RemoteAddress());
            Assert.Null(config.CertSubject());
            // Parsing must leave the path uncreated, since the test never writes it.
            Assert.False(File.Exists(m_sFile));
        }

        [Fact]
        public void ValuesThatDoNotParseKeepTheirDefaults()
        {
            // "84x3" is not a number, 70000 exceeds the UInt16 range, and "both" is neither mode,
            // so all three keep their defaults. The address is taken as written.
            File.WriteAllText(m_sFile, "port=84x3\nvalidDuration=70000\nmode=both\nremoteAddress=gateway\n");

            ConfigFile config = new ConfigFile();
            config.vParseConfiguration(m_sFile);
            Assert.Equal(8443, config.Port());
            Assert.Equal(28800, config.ValidDuration());
            Assert.True(config.ModeServer());
            Assert.Equal("gateway", config.RemoteAddress());
            File.Delete(m_sFile);
        }
    }
}
