/*
 * Decodes the six status bytes of a printer answer: Parse sets the state from two error bits, and
 * the getters give the raw bytes as hex or the set flags as text.
 */
namespace FiscalPrinters
{
    public class CommandExecState
    {
        /// <summary>
        /// Row i names the bits of status byte i, entry b naming bit b; bits with no entry, bit 7
        /// included, are never reported.
        /// </summary>
        private static readonly string[][] flags =
        {
            new[] { "Syntax error", "Invalid command", "Clock not set", "", "Print mechanism failure", "General error", "Cover open" },
            new[] { "Overflow", "Command not permitted" },
            new[] { "End of paper", "Near paper end", "EJ full", "Fiscal receipt open", "EJ nearly full", "Non-fiscal receipt open" },
            new string[0],
            new[] { "Fiscal memory write error", "Tax number set", "Serial number set", "Fiscal memory nearly full", "Fiscal memory full", "Fiscal memory error" },
            new string[0]
        };

        private byte[] status = new byte[6];

        public State State { get; set; }

        /// <summary>
        /// Needs at least five bytes for the state check; getStatusText reads six.
        /// </summary>
        public void Parse(params byte[] status)
        {
            this.status = status;
            // Error when bit 5 of byte 0 (General error) or bit 5 of byte 4 (Fiscal memory error)
            // is set; other flags, such as Command not permitted alone, leave Success.
            this.State = ((status[0] & 0x20) != 0 || (status[4] & 0x20) != 0) ? State.Error : State.Success;
        }

        public State getState()
        {
            return this.State;
        }

        public void setState(State state)
        {
            this.State = state;
        }

        public string getStatusCode()
        {
            return Convert.ToHexString(this.status);
        }

        public string getStatusText()
        {
            List<string> text = new List<string>();
            for (int i = 0; i < flags.Length; i++)
            {
                for (int bit = 0; bit < flags[i].Length; bit++)
                {
                    // Example: byte 2 of 0x88 has bit 3 set, giving "Fiscal receipt open"; 0x80 in
                    // every byte gives an empty string.
                    if ((this.status[i] & (1 << bit)) != 0)
                        text.Add(flags[i][bit]);
                }
            }
            return String.Join(", ", text);
        }
    }
}
