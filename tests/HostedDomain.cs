using System;
using System.IO;
using System.Web.Hosting;

namespace Melvanor.Tests
{
    /// <summary>
    /// An ASP.NET application domain over the test's own assemblies, with the test's .config file
    /// as its Web.config. Mono reads system.web settings such as membership only in such a
    /// domain. A lambda that captures nothing runs there.
    /// </summary>
    public class HostedDomain : MarshalByRefObject
    {
        private static HostedDomain m_instance;

        public static void Run(Action action)
        {
            if (m_instance == null)
            {
                string dir = Path.Combine(Path.GetTempPath(), "m9host-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                File.Copy(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, Path.Combine(dir, "Web.config"));
                Mono.Unix.UnixFileSystemInfo.GetFileSystemEntry(AppDomain.CurrentDomain.BaseDirectory).CreateSymbolicLink(Path.Combine(dir, "bin"));
                m_instance = (HostedDomain)ApplicationHost.CreateApplicationHost(typeof(HostedDomain), "/", dir);
                m_instance.SetTestOutput(AppDomain.CurrentDomain.BaseDirectory);
            }
            m_instance.Invoke(action);
        }

        /// <summary>
        /// The test's build output folder, as the test domain sees it.
        /// </summary>
        public static string TestOutput { get; private set; }

        public void SetTestOutput(string folder)
        {
            TestOutput = folder;
        }

        /// <summary>
        /// Test failures are not serializable across domains, so they come back as their text.
        /// </summary>
        public void Invoke(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
