using WelreLio.Core.Diagnostics;

namespace WelreLio.Cloud.Core.Diagnostics
{
    public interface IDiagnosticReportProcessor
    {
        /// <summary>
        /// Called once per received report; the shape is defined in WelreLio.Core.
        /// </summary>
        Task ProcessDiagnosticReportAsync(DiagnosticReport diagnosticReport);
    }
}
