/*
 * Gives a printer driver its configuration, error logging and the one shared printer.
 */
using FiscalPrinters;

namespace FiscalWebServer
{
    public interface ISingleton
    {
        void LogE(string message);
        string GetPortName();
        string GetSerialNumber();
        FiscalPrinter GetFiscalPrinter();
    }
}
