/*
 * Builds the scan report text from four counts in a fixed order: scanned, infected, clean and not
 * scanned.
 */
namespace IRIS.ViewModels
{
    using IRIS.Helpers;
    using System;

    public class ScanReportViewModel : ObservableObjectHelpers
    {
        #region Properties

        private string _scanReport;

        public string ScanReport
        {
            get { return _scanReport; }
            private set { SetProperty(ref _scanReport, value); }
        }

        #endregion Properties

        public ScanReportViewModel()
        {
        }

        /// <summary>
        /// values needs at least four entries, or an IndexOutOfRangeException is thrown. The
        /// parameterless constructor leaves ScanReport null.
        /// </summary>
        public ScanReportViewModel(int[] values)
        {
            ScanReport = GenerateHeader(values);
        }

        #region Methods

        /// <summary>
        /// Example: {7, 1, 5, 2} gives Scanned: 7, Infected: 1, Clean: 5, a blank line, then Not
        /// Scanned: 2.
        /// </summary>
        private string GenerateHeader(int[] values)
        {
            return
                "------------------------" + Environment.NewLine +
                "Scanned Files Report" + Environment.NewLine +
                "------------------------" + Environment.NewLine +
                $"Scanned: {values[0]}" + Environment.NewLine +
                $"Infected: {values[1]}" + Environment.NewLine +
                $"Clean: {values[2]}" + Environment.NewLine + Environment.NewLine +
                $"Not Scanned: {values[3]}" + Environment.NewLine;
        }

        #endregion Methods
    }
}
