/*
 * Base printer status holding the operator name; driver subclasses add device fields.
 */
namespace FiscalPrinters
{
    public class FiscalPrinterStatus
    {
        public string? OperatorName { get; set; }
    }
}
