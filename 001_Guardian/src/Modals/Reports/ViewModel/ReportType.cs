/*
 * The two report kinds, with display texts; IDownloadService has a fetch for each.
 */
using Guardian.Helpers;
using System.ComponentModel;

namespace Guardian.Modals.Reports.ViewModel
{
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum ReportType
    {
        [Description("Security report")]
        SecurityReport = 0,

        [Description("Risk assessment")]
        RiskAssessment = 1
    }
}
