/*
 * Carries a snapshot of export progress as plain mutable values. Each property wraps its own field
 * without checks, so nothing ties Percentage to the two item counts or keeps it within 0 to 100.
 */
namespace AprEngine.Services
{
    public class ExportProgressReport
    {
        private int _percentage;
        public int Percentage 
        { 
            get => _percentage; 
            set => _percentage = value; 
        }

        private string _currentStatus = string.Empty;
        public string CurrentStatus 
        { 
            get => _currentStatus; 
            set => _currentStatus = value;
        }

        private int _exportedItemsCount;
        public int ExportedItemsCount 
        { 
            get => _exportedItemsCount; 
            set => _exportedItemsCount = value; 
        }

        /// <summary>
        /// Starts at 0, so a ratio of exported to total items must handle a zero total.
        /// </summary>
        private int _totalItemsCount;
        public int TotalItemsCount 
        { 
            get => _totalItemsCount; 
            set => _totalItemsCount = value; 
        }

        private string _currentFilePath = string.Empty;
        public string CurrentFilePath 
        { 
            get => _currentFilePath; 
            set => _currentFilePath = value;
        }
    }
}
