/*
 * Pairs the raw bytes of a command with an optional callback that receives its parsed
 * BaseResponse.
 */
namespace FiscalPrinters
{
    public class Command
    {
        public byte[] ExecCommand { get; }
        public Action<BaseResponse>? OnResponse { get; }

        public Command(byte[] execCommand, Action<BaseResponse>? onResponse = null)
        {
            this.ExecCommand = execCommand;
            this.OnResponse = onResponse;
        }
    }
}
