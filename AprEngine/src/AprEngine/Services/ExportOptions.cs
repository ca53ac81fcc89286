/*
 * Holds the settings for one export as a mutable object. Each property reads and writes its own
 * backing field with no checks, so any value is kept as set, including null strings or a negative
 * split size. Fields start with defaults, so properties left unassigned return those values rather
 * than null.
 */
using AprEngine.Models;

namespace AprEngine.Services
{
    public class ExportOptions
    {
        /// <summary>
        /// Format and PstOption are never initialised, so they start at their enum's default, the
        /// member equal to zero.
        /// </summary>
        private ExportFormat _format;
        public ExportFormat Format 
        { 
            get => _format; 
            set => _format = value; 
        }

        private PstSaveOption _pstOption;
        public PstSaveOption PstOption
        {
            get => _pstOption;
            set => _pstOption = value;
        }

        /// <summary>
        /// Starts at 5. The setter keeps any int, including zero or a negative value, without
        /// checking it.
        /// </summary>
        private int _splitSizeGB = 5;

        public int SplitSizeGB
        {
            get => _splitSizeGB;
            set => _splitSizeGB = value;
        }

        private string _outputDirectory = string.Empty;
        public string OutputDirectory { get => _outputDirectory; set => _outputDirectory = value; }

        /// <summary>
        /// The default naming pattern is kept only as this literal text. The class never parses it
        /// and stores whatever string is set.
        /// </summary>
        private string _namingConvention = "Subject + Date(DD-MM-YYYY)";
        public string NamingConvention { get => _namingConvention; set => _namingConvention = value; }
        
        /// <summary>
        /// Deleted-item recovery is on by default and stays on unless a caller sets it to false.
        /// </summary>
        private bool _recoverDeletedItems = true;
        public bool RecoverDeletedItems { get => _recoverDeletedItems; set => _recoverDeletedItems = value; }

        /// <summary>
        /// Each instance gets its own new FilterOptions, so two ExportOptions share a filter only
        /// if a caller assigns the same object to both. The setter also accepts null.
        /// </summary>
        private FilterOptions _filter = new FilterOptions();
        public FilterOptions Filter { 
            get => _filter; 
            set => _filter = value; 
        }

        /// <summary>
        /// The profile, Exchange and Office 365 fields all start as empty strings and are stored
        /// exactly as given, with no trimming or format checks.
        /// </summary>
        private string _targetProfileName = string.Empty;
        public string TargetProfileName
        {
            get => _targetProfileName;
            set => _targetProfileName = value;
        }

        private string _profilePassword = string.Empty;
        public string ProfilePassword
        {
            get => _profilePassword;
            set => _profilePassword = value;
        }

        private string _exchangeServerUrl = string.Empty;
        public string ExchangeServerUrl
        {
            get => _exchangeServerUrl;
            set => _exchangeServerUrl = value;
        }

        private string _exchangeAdminEmail = string.Empty;
        public string ExchangeAdminEmail
        {
            get => _exchangeAdminEmail;
            set => _exchangeAdminEmail = value;
        }

        private string _exchangeAdminPassword = string.Empty;
        /// <summary>Password for the Exchange admin account.</summary>
        public string ExchangeAdminPassword
        {
            get => _exchangeAdminPassword;
            set => _exchangeAdminPassword = value;
        }

        private string _office365Email = string.Empty;
        /// <summary>Office 365 account email.</summary>
        public string Office365Email
        {
            get => _office365Email;
            set => _office365Email = value;
        }

        private string _office365Password = string.Empty;
        /// <summary>Office 365 account password.</summary>
        public string Office365Password
        {
            get => _office365Password;
            set => _office365Password = value;
        }
    }
}
