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
                if (m_DefaultInstance == null)
                {
                    lock (m_SyncObject)
                    {
                        if (m_DefaultInstance == null)
                        {
                            m_DefaultInstance = new Settings();
                        }
                    }
                }
                return m_DefaultInstance;
            }
        }
        #endregion

        /// <summary>
        /// The directory administrator's password, from the host's configuration (applicationSettings).
        /// </summary>
        [System.Configuration.ApplicationScopedSettingAttribute()]
        public string AdminPassword
        {
            get
            {
                return ((string)(this["AdminPassword"]));
            }
        }

        /// <summary>
        /// The password a new account is given when the workflow sets none, from the same place.
        /// </summary>
        [System.Configuration.ApplicationScopedSettingAttribute()]
        public string DefaultPassword
        {
            get
            {
                return ((string)(this["DefaultPassword"]));
            }
        }
    }
}
