/*
 * Base for a fiscal printer driver bound to one serial port: each job method takes an
 * AutoResetEvent and returns an object that the web endpoints serialize to JSON as their answer.
 */
using System.IO.Ports;

namespace FiscalPrinters
{
    public abstract class FiscalPrinter
    {
        protected SerialPort _serialPort;

        public FiscalPrinter(SerialPort serialPort, FiscalWebServer.ISingleton singleton)
        {
            this._serialPort = serialPort;
        }

        /// <summary>
        /// Program.cs stores the result of Status here after casting it to FiscalPrinterStatus, so
        /// Status must return that type or a subclass.
        /// </summary>
        public abstract FiscalPrinterStatus fiscalPrinterStatus { get; set; }
        public abstract object CreditNoteReceipment(AutoResetEvent _event);
        public abstract object FiscalReceipment(AutoResetEvent _event, object data, FiscalWebServer.ISingleton singleton);
        public abstract object Init(AutoResetEvent _event);
        public abstract object TestCase(AutoResetEvent _event);
        public abstract object Status(AutoResetEvent _event, string action, string oper, string id);
        public abstract object ReportByBlock(AutoResetEvent _event, object data);
        public abstract object ReportByDate(AutoResetEvent _event, object data);
        public abstract object ReportDaily(AutoResetEvent _event, object data);
        public abstract object FiscalDuplicateReceipt(AutoResetEvent _event, object data);
        public abstract object InternalServe(AutoResetEvent _event, object data);
        public abstract object VoidFiscalReceipt(AutoResetEvent _event, object data);
        /// <summary>
        /// The /api/state endpoint calls this directly, outside the lock that keeps the other jobs
        /// one at a time.
        /// </summary>
        public abstract bool GetFiscalState();
    }
}
