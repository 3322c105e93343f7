// Stand-in for the Prinetix fiscal printer, a device these machines lack: not the printer's firmware.
// It answers the Datecs-style frames that PrinetixPrinter.cs sends on the serial port given on its
// command line, and writes to its standard output, as its paper roll, one line for each thing it prints.
// Usage: PrinetixDevice PORT SERIALNUMBER CLOCK_OFFSET_SECONDS
using System.Globalization;
using System.Text;

Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
Encoding encoding = Encoding.GetEncoding(1251);
CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
const string clockFormat = "dd-MM-yy HH:mm:ss";
string serialNumber = args[1];
TimeSpan clockOffset = TimeSpan.FromSeconds(double.Parse(args[2]));
decimal cash = 0, totalIn = 0, totalOut = 0, due = 0, paid = 0, dayTotal = 0;
int dayReceipts = 0;
bool receiptOpen = false;
List<string> receipt = new List<string>(), lastReceipt = new List<string>();
Dictionary<byte, string> notes = new Dictionary<byte, string>
{
    [0x49] = "DETAILED REPORT BY BLOCK", [0x5F] = "SHORT REPORT BY BLOCK", [0x5E] = "DETAILED REPORT BY DATE",
    [0x4F] = "SHORT REPORT BY DATE", [0x54] = "BARCODE", [0x36] = "", [0x2C] = "PAPER FEED",
    [0x2F] = "DISPLAY UPPER", [0x23] = "DISPLAY LOWER", [0x21] = "DISPLAY CLEAR", [0x66] = "OPERATOR"
};

void Print(string line)
{
    Console.WriteLine(line);
    if (receiptOpen)
        receipt.Add(line);
}

// Returns the answer's data; sets the status bytes (bit 7 always set, as the protocol has it).
string Execute(byte cmd, string data, byte[] status)
{
    switch (cmd)
    {
        case 0x5A:
            return $"FP-700X,FP,EJ1.00 12Jan26 1200,A1B2,00000000,{serialNumber},54012345";
        case 0x3E:
            return (DateTime.Now + clockOffset).ToString(clockFormat);
        case 0x3D:
            clockOffset = DateTime.ParseExact(data, clockFormat, null) - DateTime.Now;
            Print("CLOCK SET " + data);
            return "P";
        case 0x63:
            return "204567890,0";
        case 0x46:
            decimal amount = decimal.Parse(data);
            if (cash + amount < 0)
                return $"F,{cash:0.00},{totalIn:0.00},{totalOut:0.00}";
            cash += amount;
            totalIn += Math.Max(amount, 0);
            totalOut += Math.Max(-amount, 0);
            if (amount != 0)
                Print((amount > 0 ? "CASH IN " : "CASH OUT ") + Math.Abs(amount).ToString("0.00"));
            return $"P,{cash:0.00},{totalIn:0.00},{totalOut:0.00}";
        case 0x90:
            receiptOpen = true;
            due = paid = 0;
            receipt.Clear();
            Print((data.Contains(",S,") ? "CREDIT NOTE " : "FISCAL RECEIPT ") + data);
            break;
        case 0x31 when receiptOpen:
            string[] sale = data.Split('\t');
            string[] priceQty = sale[1].Substring(1).Split('*');
            decimal sum = decimal.Parse(priceQty[0], NumberStyles.Float) * decimal.Parse(priceQty[1], NumberStyles.Float);
            due += sum;
            Print($"{sale[0]} {priceQty[1]} x {priceQty[0]} = {sum:0.00} {sale[1][0]}");
            break;
        case 0x35 when receiptOpen:
            string[] payment = data.Split('\t');
            paid += decimal.Parse(payment[1].Substring(payment[1].IndexOf('+') + 1), NumberStyles.Float);
            Print($"PAYMENT {payment[0]} {payment[1]}");
            return paid < due ? $"D{due - paid:0.00}" : $"R{paid - due:0.00}";
        case 0x38 when receiptOpen && paid >= due:
            Print($"TOTAL {due:0.00}");
            receiptOpen = false;
            dayTotal += due;
            dayReceipts++;
            lastReceipt = new List<string>(receipt);
            break;
        case 0x31:
        case 0x35:
        case 0x38:
            status[0] |= 0x20; // general error
            status[1] |= 0x02; // command not permitted
            break;
        case 0x3C:
            if (receiptOpen)
                Print("RECEIPT CANCELLED");
            receiptOpen = false;
            break;
        case 0x45:
            Print($"{(data == "0" ? "Z" : "X")}-REPORT {dayReceipts} receipts, total {dayTotal:0.00}");
            if (data == "0")
            {
                dayTotal = 0;
                dayReceipts = 0;
            }
            break;
        case 0x6D:
            Print("DUPLICATE");
            lastReceipt.ForEach(Console.WriteLine);
            break;
        default:
            if (notes.TryGetValue(cmd, out string? note))
                Print((note + " " + data).Trim());
            else
                status[0] |= 0x22; // invalid command, general error
            break;
    }
    return "";
}

// An answer frame: 01 LEN SEQ CMD DATA 04 STATUS(6) 05 BCC(4) 03, LEN and BCC as the driver computes them.
byte[] Answer(byte seq, byte cmd, string data)
{
    byte[] status = { 0x80, 0x80, 0x80, 0x80, 0x80, 0x80 };
    string answer = "";
    try
    {
        answer = Execute(cmd, data, status);
    }
    catch (FormatException)
    {
        status[0] |= 0x21; // syntax error, general error
    }
    byte[] text = encoding.GetBytes(answer);
    if (receiptOpen)
        status[2] |= 0x08;
    MemoryStream m = new MemoryStream();
    m.WriteByte(0x01);
    m.WriteByte((byte)(0x2B + text.Length));
    m.WriteByte(seq);
    m.WriteByte(cmd);
    m.Write(text);
    m.WriteByte(0x04);
    m.Write(status);
    m.WriteByte(0x05);
    ushort check = 0;
    foreach (byte b in m.ToArray()[1..])
        check += b;
    for (int shift = 12; shift >= 0; shift -= 4)
        m.WriteByte((byte)(0x30 + ((check >> shift) & 0x0F)));
    m.WriteByte(0x03);
    return m.ToArray();
}

using FileStream port = new FileStream(args[0], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
Console.WriteLine($"PRINETIX {serialNumber} ready on {args[0]}");
MemoryStream frame = new MemoryStream();
int next;
while ((next = port.ReadByte()) >= 0)
{
    if (next == 0x01)
        frame.SetLength(0);
    frame.WriteByte((byte)next);
    if (next != 0x03)
        continue;
    byte[] f = frame.ToArray();
    int end = Array.IndexOf(f, (byte)0x05);
    Thread.Sleep(20); // a printer takes some milliseconds to carry out a command and answer
    byte[] answer = Answer(f[2], f[3], encoding.GetString(f, 4, end - 4));
    // A serial line can hand an answer over in parts.
    port.Write(answer, 0, answer.Length / 2);
    port.Flush();
    Thread.Sleep(20);
    port.Write(answer, answer.Length / 2, answer.Length - answer.Length / 2);
    port.Flush();
}
