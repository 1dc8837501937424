namespace NorteTor
{
    public class Settings : System.Configuration.ApplicationSettingsBase
    {
        #region "Manage appsettings"
        private static Settings m_DefaultInstance;
        private static object m_SyncObject = new object();

        public Settings()
        {
        }

        public static Settings DefaultInstance
        {
            get
            {
                if ((m_DefaultInstance == null))
                {
                    System.Threading.Monitor.Enter(m_SyncObject);
                    if ((m_DefaultInstance == null))
                    {
                        try
                        {
                            m_DefaultInstance = new Settings();
                        }
                        finally
                        {
                            System.Threading.Monitor.Exit(m_SyncObject);
                        }
                    }
                }
                return m_DefaultInstance;
            }
        }
        #endregion
    }
}
