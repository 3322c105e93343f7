/*
 * Outcome of a printer job, written by name in JSON answers.
 */
namespace FiscalPrinters
{
    public enum State
    {
        Success, SuccessWithError, Error
    }
}
