/*
 * Splits a printer answer frame into its data text, decoded as code page 1251, and the six status
 * bytes after the 04 separator, which CommandExecState turns into a state.
 */
using System.Text;

namespace FiscalPrinters
{
    public class BaseResponse
    {
        public string Response { get; set; } = "";
        public CommandExecState ExecState { get; set; } = new CommandExecState();

        // An answer frame: 01 LEN SEQ CMD DATA 04 STATUS(6) 05 BCC(4) 03
        public void Parse(byte[] e)
        {
            // The search starts at index 4, past the header, so a SEQ byte of 0x04 is not taken as
            // the separator.
            int separator = Array.IndexOf(e, (byte)0x04, 4);
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            this.Response = Encoding.GetEncoding(1251).GetString(e, 4, separator - 4);
            this.ExecState = new CommandExecState();
            this.ExecState.Parse(e[(separator + 1)..(separator + 7)]);
        }
    }
}
