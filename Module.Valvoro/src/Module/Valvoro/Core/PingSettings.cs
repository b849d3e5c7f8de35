/*
 * Holds per-sensor ping check settings; RedSensor.PingCheck pings only when Enabled is true,
 * SendingInterval and RetryCount are above zero and Destination is non-empty, and after failed
 * pings it raises an event to Destination.
 */
namespace Module.Valvoro.Core
{
    public class PingSettings
    {
        #region properties

        public int SendingInterval
        {
            get
            {
                return m_sendingInterval;
            }
            set
            {
                m_sendingInterval = value;
            }
        }

        public int RetryCount
        {
            get
            {
                return m_retryCount;
            }
            set
            {
                m_retryCount = value;
            }
        }

        public bool Enabled
        {
            get
            {
                return m_enabled;
            }
            set
            {
                m_enabled = value;
            }
        }
        
        public string Destination { get; set; }
        
        #endregion

        #region private members

        /// <summary>
        /// SendingInterval is in seconds: PingCheck multiplies it by 1000 for the timer, so the
        /// default of 10 waits 10000 ms between rounds.
        /// </summary>
        int m_sendingInterval = 10;
        int m_retryCount = 3;
        bool m_enabled = false;

        #endregion

        #region constructors

        public PingSettings()
        {
        }
        #endregion
    }
}
