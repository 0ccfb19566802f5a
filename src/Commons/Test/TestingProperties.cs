using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Test
{
    /// <summary>
    /// Switches for testing the client, read from the configuration file.
    /// </summary>
    public class TestingProperties
    {
        public static TestingProperties Instance { get; } = new TestingProperties();

        private TestingProperties()
        {
        }

        public bool AddDummyUpdate
        {
            get
            {
                return TaConfigurationFile.Instance.ReadBool("testing.addDummyUpdate") ?? false;
            }
        }
    }
}
