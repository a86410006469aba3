/*
 * Keeps launch settings in one static LauncherParameters instance that Initialize creates; every
 * property reads or writes through s_Parameters. Before Initialize, Initialized is false and the
 * IsSideStory getter returns false, while all other accessors need the instance to exist. Calling
 * Initialize again replaces the instance, resetting QuickMenu, IsSideStory and ResetDDLC to false.
 */
namespace RenpyLauncher
{
    public class LauncherParameters
    {
        private static LauncherParameters s_Parameters = null;

        private string m_StartLabel;
        /// <summary>
        /// Has no setter, so it is fixed by the value given to Initialize.
        /// </summary>
        private bool m_SkipPersistentData;
        private bool m_EnableQuickMenu;
        private bool m_IsSideStory;
        private bool m_ResetDDLC;

        public static string StartLabel 
        {
            get
            {
                return s_Parameters.m_StartLabel;
            }
            set
            {
                s_Parameters.m_StartLabel = value;
            }
        }
        
        public static bool QuickMenu 
        { 
            get
            {
                return s_Parameters.m_EnableQuickMenu;
            }
            set
            {
                s_Parameters.m_EnableQuickMenu = value;
            }
        }

        public static bool IsSideStory
        {
            get
            {
                // The only getter that tolerates a missing instance, falling back to false.
                return s_Parameters?.m_IsSideStory ?? false;
            }
            set
            {
                s_Parameters.m_IsSideStory = value;
            }
        }

        public static bool ResetDDLC 
        { 
            get
            {
                return s_Parameters.m_ResetDDLC;
            }
            set
            {
                s_Parameters.m_ResetDDLC = value;
            }
        }

        public static bool SkipPersistentData
        { 
            get
            {
                return s_Parameters.m_SkipPersistentData;
            }
        }

        public static bool Initialized
        { 
            get
            {
                return s_Parameters != null;
            }
        }

        /// <summary>
        /// Private, so Initialize is the only way to create the shared instance.
        /// </summary>
        private LauncherParameters(string startLabel, bool skipPersistentData)
        {
            m_StartLabel = startLabel;

            m_SkipPersistentData = skipPersistentData;

            m_EnableQuickMenu = false;

            m_IsSideStory = false;

            m_ResetDDLC = false;
        }
        
        public static void Initialize(string startLabel, bool skipPersistentData)
        {
            s_Parameters = new LauncherParameters(startLabel, skipPersistentData);
        }
    }
}
