/*
 * Fields a Prinetix driver fills from the printer and the clocks; Program.cs serializes the
 * runtime object, so every field appears in the /api/status answer.
 */
using FiscalPrinters;

namespace Prinetix
{
    public class PrinetixPrinterStatus : FiscalPrinterStatus
    {
        /// <summary>
        /// Written by name, such as "Error", through the JsonStringEnumConverter in Program.cs.
        /// </summary>
        public State ExecState { get; set; }
        public string? OperatorId { get; set; }
        /// <summary>
        /// Cash sums as decimal text such as "10.00", which the tests read with the invariant
        /// culture.
        /// </summary>
        public string? TotalCashSum { get; set; }
        public string? TotalServeIn { get; set; }
        public string? TotalServeOut { get; set; }
        public string? Model { get; set; }
        public string? DeviceType { get; set; }
        public string? EJ { get; set; }
        public string? FirmwareRevision { get; set; }
        public string? FirmwareDate { get; set; }
        public string? EpromCheckSum { get; set; }
        public string? SerialNumber { get; set; }
        public string? FiscalModule { get; set; }
        public string? StatusCode { get; set; }
        public string? StatusText { get; set; }
        public string? TaxRegistrationNumber { get; set; }
        public string? NetworkTime { get; set; }
        public string? SystemTime { get; set; }
        public string? LocalFiscalTime { get; set; }
        /// <summary>
        /// The tests expect true while the printer clock is off and false after a status call with
        /// action "system".
        /// </summary>
        public bool TimeError { get; set; }
        /// <summary>
        /// Comma-separated UNP, whether the receipt closed, its sum, its action and its end action,
        /// for example ending ",True,3.75,fiscal,close".
        /// </summary>
        public string? LastUNP { get; set; }
    }
}
