namespace Ixsazo.Mail.Clients.Imap
{
    /// <summary>
    /// Represents the settings for backup operations.
    /// </summary>
    public class BackupSettings
    {
        /// <summary>
        /// Important property to get the default setting to configure a custom <see cref="BackupSettings"/> data. Use it in <see cref="ImapClient.Backup"/> method.
        /// </summary>
        public static BackupSettings Default => new();

        /// <summary>
        /// Gets or sets a value indicating whether to execute the backup recursively (Work with child folders). Default is <c>true</c>.
        /// </summary>
        public bool ExecuteRecursively
        {
            // Every accessor locks the same object, so one instance can be read and changed from
            // several threads.
            get { lock (backupLock) return executeRecursively; }
            set { lock (backupLock) executeRecursively = value; }
        }
        /// <summary>
        /// Gets or sets a value indicating whether to restore the connection. Default is <c>true</c>.
        /// </summary>
        public bool RestoreConnection
        {
            get { lock (backupLock) return restoreConnection; }
            set { lock (backupLock) restoreConnection = value; }
        }

        /// <summary>
        /// Gets or sets the number of attempts to repeat. Default is <c>3</c>.
        /// </summary>
        public int NumberOfAttemptsToRepeat
        {
            // Negative stored values read as 0 while the raw value is kept, so -5 set reads back
            // as 0 and means no retries.
            get { lock (backupLock) return numberOfAttemptsToRepeat >= 0 ? numberOfAttemptsToRepeat : 0; }
            set { lock (backupLock) numberOfAttemptsToRepeat = value; }
        }

        /// <summary>
        /// Gets or sets the timeout between attempts. Default is <c>1000ms</c>.
        /// </summary>
        public int TimeoutBetweenAttempts
        {
            // Unit is milliseconds; a negative value reads as 0, so there is no wait between
            // attempts.
            get { lock (backupLock) return timeoutBetweenAttempts >= 0 ? timeoutBetweenAttempts : 0; }
            set { lock (backupLock) timeoutBetweenAttempts = value; }
        }

        /// <summary>
        /// Used only for locking purpose.
        /// </summary>
        private readonly object backupLock = new();

        /// <summary>
        /// Stores the value if do recursively work.
        /// </summary>
        private bool executeRecursively = true;

        /// <summary>
        /// Stores the value if we restore the connection at the end.
        /// </summary>
        private bool restoreConnection = true;

        /// <summary>
        /// Stores the number of attempts.
        /// </summary>
        private int numberOfAttemptsToRepeat = 3;

        /// <summary>
        /// Stores the timeout between attempts in ms.
        /// </summary>
        private int timeoutBetweenAttempts = 1000;
    }
}
