/*
 * Drives a serial fiscal printer by framing single-byte commands with text data, sending them one
 * at a time from a queue, and collecting each framed answer into one shared BaseResponse. The
 * public operations (receipts, reports, status, cash in/out) turn JSON or string arguments into
 * queued Commands and then call ExecuteQueue. ExecuteQueue opens the port, first finding it by
 * probing each port for the configured serial number if needed, and runs the queue in order,
 * stopping at the first Error or SuccessWithError. A send sets the state to cmd_wait and starts a
 * 500 ms timer. ReceivedEvent gathers bytes until the frame end and raises onCommandDone, which
 * parses into baseResponse and releases the waiting loop through autoEvent; if the timer expires
 * first, onCommandTimeout releases it instead. Most operations return that same baseResponse
 * instance, whose contents the next operation overwrites.
 */
using FiscalPrinters;
using System;
using System.Timers;
using System.IO.Ports;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.IO;
using System.Text;

namespace Prinetix
{
    /// <summary>
    /// Implements the FiscalPrinter operations for one serial printer; the queue, timer, receive
    /// state and baseResponse are single shared fields, so only one operation can run its queue at
    /// a time.
    /// </summary>
    public class PrinetixPrinter : FiscalPrinter, IDisposable
    {
        /// <summary>
        /// Signature of onCommandDone; the byte array is one whole received frame, from the start
        /// byte through the end byte, as gathered by ReceivedEvent.
        /// </summary>
        public delegate void FiscalPrinterStateCommandHandler(object sender, byte[] e);
        public delegate void FiscalPrinterResponseHandler(BaseResponse response);
        public delegate void FiscalPrinterStateTimeoutHandler(object sender);
        public event FiscalPrinterStateCommandHandler? onCommandDone;
        /// <summary>
        /// Raised by TimerTask when the one-shot silence timer started by a send elapses; the
        /// constructor subscribes OnFiscalPrinterStateTimeoutHandler to it.
        /// </summary>
        public event FiscalPrinterStateTimeoutHandler? onCommandTimeout;

        /// <summary>
        /// Two-digit day, month and year, then 24-hour time; used for the times shown in the status
        /// object and as the data of the set-time command.
        /// </summary>
        private const string formatDateString = "dd-MM-yy HH:mm:ss";
        private bool disposed = false;

        /// <summary>
        /// Commands for the current operation, drained in order by ExecuteQueue; Status callbacks
        /// may append to it while it is being drained.
        /// </summary>
        private Queue<Command> queue;
        /// <summary>
        /// Used only while probing ports in SerialPortSearch, so probing does not disturb the
        /// commands already waiting in queue.
        /// </summary>
        private Queue<Command> queueLookup;
        /// <summary>
        /// Replaced by a new one-shot 500 ms timer on every send; ReceivedEvent restarts and stops
        /// it, and the queue loops stop it after a missed wait. It is null until the first send.
        /// </summary>
        private System.Timers.Timer timer;
        /// <summary>
        /// While true, ExecuteQueue opens the current PortName directly instead of searching; it is
        /// cleared when the first open or the search fails, so the next operation searches again.
        /// </summary>
        private bool foundFiscalPrinter;

        public override FiscalPrinterStatus fiscalPrinterStatus { get => prinetixPrinterStatus; set => prinetixPrinterStatus = value; }
        private FiscalPrinterStatus prinetixPrinterStatus;

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Standard dispose pattern: releases the timer and autoEvent once; later calls return at
        /// the disposed check.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                // Free any other managed objects here.
                this.timer?.Dispose();
                this.autoEvent.Dispose();
            }

            disposed = true;
        }

        /// <summary>
        /// idle means free to send, cmd_wait means a command went out and bytes before the frame
        /// start are skipped, and read_response means bytes are being stored until the frame end.
        /// </summary>
        enum serialState
        {
            idle, cmd_wait, read_response
        }
        /// <summary>
        /// CommandToByte increments this before each use, so the first frame carries 0x21 and the
        /// values stay within 0x20..0xFE.
        /// </summary>
        private byte _sequence = 0x20;

        private serialState _serialState;
        /// <summary>
        /// Set by either the response handler or the timeout handler to release the loop waiting on
        /// the current command; it is reset before each send so a stale signal cannot end the next
        /// wait.
        /// </summary>
        AutoResetEvent autoEvent;



        /// <summary>
        /// Shared by every command and returned by most operations; each answer, timeout or send
        /// failure overwrites it in place.
        /// </summary>
        private BaseResponse baseResponse = new BaseResponse();
        /// <summary>
        /// Holds the bytes of the frame being received across DataReceived events; replaced with a
        /// fresh stream once a frame is handed off.
        /// </summary>
        private MemoryStream received = new MemoryStream();
        private FiscalWebServer.ISingleton singleton;

        /// <summary>
        /// Subscribes its own handlers to both events, so a received frame or a timeout lands in
        /// baseResponse and sets autoEvent; the 500 ms port timeouts bound each ReadByte and Write
        /// call.
        /// </summary>
        public PrinetixPrinter(SerialPort serialPort, FiscalWebServer.ISingleton singleton) :  base(serialPort, singleton)
        {
            this.singleton = singleton;
            prinetixPrinterStatus = new PrinetixPrinterStatus();
            this.autoEvent = new AutoResetEvent(false);
            this.queue = new Queue<Command>();
            queueLookup = new Queue<Command>();


            onCommandDone += OnFiscalPrinterStateCommandHandler;
            onCommandTimeout += OnFiscalPrinterStateTimeoutHandler;

            _serialPort.ReadTimeout = 500;
            _serialPort.WriteTimeout = 500;
            _serialPort.DataReceived += ReceivedEvent;

        }

        /// <summary>
        /// Frames and writes one command only if no command is in flight, leaving the state at
        /// cmd_wait until ReceivedEvent sees the frame end; unlike SendCommand it takes the command
        /// and data unframed and lets write exceptions propagate.
        /// </summary>
        private bool ExecuteCommand(byte Cmd, string data) 
        {
            if (this._serialState == serialState.idle)
            {

                byte[] a = CommandToByte(Cmd, data);
                this._serialState = serialState.cmd_wait;
                this._serialPort.Write(a, 0, a.Length);
                // One-shot: if no received byte restarts it within 500 ms, TimerTask reports a
                // timeout.
                timer = new System.Timers.Timer(500);

                // Hook up the Elapsed event for the timer.
                timer.Elapsed += TimerTask;
                timer.AutoReset = false;
                timer.Enabled = true;

                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes an already framed command only when the state is idle; returns false if busy or
        /// if the write throws, in which case the state stays at cmd_wait until the calling loop
        /// stops on the resulting Error and sets idle.
        /// </summary>
        private bool SendCommand(byte[] a)
        {
            if (this._serialState == serialState.idle)
            {

                try
                {

                    // The state changes before the write, so bytes that arrive at once are already
                    // treated as this command's answer.
                    this._serialState = serialState.cmd_wait;
                    this._serialPort.Write(a, 0, a.Length);
                    timer = new System.Timers.Timer(500);


                    // Hook up the Elapsed event for the timer.
                    timer.Elapsed += TimerTask;
                    timer.AutoReset = false;
                    timer.Enabled = true;
                    return true;

                }
                catch (Exception)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// System.Timers raises Elapsed on a thread-pool thread; raising onCommandTimeout marks
        /// baseResponse SuccessWithError and releases the waiting loop, which then stops the queue.
        /// </summary>
        private void TimerTask(Object source, ElapsedEventArgs e)
        {
            this.singleton.LogE("TimerTask onCommandTimeout");
            timer.Stop();
            onCommandTimeout?.Invoke(this);
        }

        /// <summary>
        /// Sends the command whose answer Status parses for model and serial number (0x5A with "1")
        /// to each port in turn and compares field 5 of the comma-separated answer with the
        /// configured serial number; returns true with PortName set to the matching port, otherwise
        /// false.
        /// </summary>
        private bool SerialPortSearch()
        {

            string[] ports = SerialPort.GetPortNames();
            List<string> listports = new List<string>(ports);
            // A configured name other than "auto" that exists is moved to the front, e.g. ports
            // COM1, COM3 with COM3 configured are probed as COM3, COM1.
            if (!this.singleton.GetPortName().Equals("auto") && listports.IndexOf(this.singleton.GetPortName()) > -1)
            {
                listports.Remove(this.singleton.GetPortName());
                listports.Insert(0, this.singleton.GetPortName());
                ports = listports.ToArray();
            }

            string newport = "";
       
            // Set either on the first matching answer or once every port has answered, counted
            // through countResponse.
            AutoResetEvent lookupEvent = new AutoResetEvent(false);

            int countResponse = 0;
            foreach (string port in ports)

            {
                this._serialPort.PortName = port;
                AutoResetEvent queueEvent = new AutoResetEvent(false);
                // The callback runs inside ExecuteQueueLookup while PortName is still the port
                // being probed, so it can record that port on a match.
                queueLookup.Enqueue(new Command(CommandToByte(0x5A, "1"), (BaseResponse response) =>
                {
                    if (response.ExecState.State == State.SuccessWithError || response.ExecState.State == State.Error)
                    {
                        countResponse++;
                        // Each port's callback adds to the count, so the last port's answer sets
                        // lookupEvent even when nothing matched; the foreach itself does not stop
                        // on a match, so the remaining ports are still probed.
                        if (countResponse == ports.Length)
                        {
                            lookupEvent.Set();
                            return;
                        }
                    }
                    else if (response.ExecState.State == State.Success)
                    {
                        countResponse++;
                        string[] a = response.Response.Split(",");
                        if (a[5].Equals(this.singleton.GetSerialNumber())) {
                            newport = this._serialPort.PortName;
                            lookupEvent.Set();
                            return;
                        }
                        if (countResponse == ports.Length)
                        {
                            lookupEvent.Set();
                        }
                    }
                }));
                // Runs synchronously: it opens, sends, waits up to 5 seconds and closes before the
                // next port is tried, so queueEvent has already been set when it is disposed.
                this.ExecuteQueueLookup(queueEvent);
                queueEvent.Dispose();
            }

            // With no ports no callback can set the event, so the wait is skipped.
            if (ports.Length > 0)
                lookupEvent.WaitOne();
            lookupEvent.Dispose();
            // PortName was changed for every probe and is set back to the matching port here.
            if (!String.IsNullOrEmpty(newport))
            {
                this._serialPort.PortName = newport;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Works like ExecuteQueue but on queueLookup, with a 5 second wait per command instead of
        /// 60, and it closes the port afterward so the next port can be tried.
        /// </summary>
        private void ExecuteQueueLookup(AutoResetEvent GlobalEvent)
        {

            try
            {
                this._serialPort.Open();
            }
            catch (Exception)
            {
                // SendCommand then fails on the closed port, and this port answers Error.
            }
            while (queueLookup.Count > 0)
            {
                Command c = queueLookup.Dequeue();
                this.autoEvent.Reset();
                if (!SendCommand(c.ExecCommand))
                {
                    baseResponse.Response = "";
                    baseResponse.ExecState = new CommandExecState();
                    baseResponse.ExecState.Parse(0, 0, 0, 0, 0, 0);
                    baseResponse.ExecState.setState(State.Error);
                }
                else
                {
                    // The 5 second bound covers a port where nothing sets autoEvent, e.g. one with
                    // no device attached.
                    if (!autoEvent.WaitOne(5000))
                    {
                        // Stop the timer if it is active
                        if (timer != null)
                        {
                            timer.Stop();
                        }
                        //Set timeout 
                        baseResponse.Response = "";
                        baseResponse.ExecState = new CommandExecState();
                        baseResponse.ExecState.Parse(0, 0, 0, 0, 0, 0);
                        baseResponse.ExecState.setState(State.Error);
                    }
                }
                // The callback sees the shared baseResponse; an Error or SuccessWithError then
                // ends the loop and returns the state to idle so later sends are accepted.
                c.OnResponse?.Invoke(baseResponse);
                if ((baseResponse.ExecState.getState() == State.Error) ||
                    (baseResponse.ExecState.getState() == State.SuccessWithError))
                {
                    this._serialState = serialState.idle;
                    break;
                }


            }
            // Leftover lookup commands are dropped so the next port starts with only its own
            // probe.
            queueLookup.Clear();
            GlobalEvent?.Set();
            this._serialPort.Close();
        }

        /// <summary>
        /// Runs the queued commands in order on the printer port, finding the port first if none
        /// has been found yet; leaves the last result in baseResponse and sets GlobalEvent for the
        /// caller.
        /// </summary>
        private void ExecuteQueue(AutoResetEvent GlobalEvent)
        {
            bool success = false;
            try
            {
                // A found port is opened directly; an exception while opening lands in the catch,
                // and the finally block then clears foundFiscalPrinter.
                if (this.foundFiscalPrinter) 
                {
                    this._serialPort.Open();
                    success = true;
                }
                else
                    success = SerialPortSearch();
            }
            catch (Exception e)
            {
                success = false;
            }
            finally { 
                // SerialPortSearch closes each probed port, so after a successful search the port
                // is closed here and is reopened.
                if (success) {
                    this.foundFiscalPrinter = true;
                    try
                    {
                        if (!this._serialPort.IsOpen)
                        {
                            this._serialPort.Open();
                        }
                    }
                    catch (Exception e)
                    {                        
                        success = false;
                        queue.Clear();                      
                    }
                }  else { 
                   
                    this.foundFiscalPrinter= false;
                    // With no port, every queued command is discarded, so the loop below does
                    // nothing and the preset SuccessWithError is returned.
                    queue.Clear();
                }
            };

            // Result for an empty queue, e.g. when an action name matched no branch or the port
            // could not be opened: SuccessWithError with an empty response.
            baseResponse.Response = "";
            baseResponse.ExecState = new CommandExecState();
            baseResponse.ExecState.Parse(0, 0, 0, 0, 0, 0);
            baseResponse.ExecState.setState(State.SuccessWithError);
            // Count is checked on every pass, so commands appended by a callback (the set-time and
            // re-read steps in Status) run in the same pass.
            while (queue.Count > 0)
            {
                Command c = queue.Dequeue();
                this.autoEvent.Reset();
                if (!SendCommand(c.ExecCommand))
                {
                    baseResponse.Response = "";
                    baseResponse.ExecState = new CommandExecState();
                    baseResponse.ExecState.Parse(0, 0, 0, 0, 0, 0);
                    baseResponse.ExecState.setState(State.Error);
                }
                else
                {
                    // Outer bound of 60 seconds; a complete frame or the silence timeout sets
                    // autoEvent sooner.
                    if (!autoEvent.WaitOne(60000))
                    {
                        // Stop the timer if it is active
                        if (timer != null)
                        {
                            timer.Stop();
                        }
                        //Set timeout 
                        baseResponse.Response = "";
                        baseResponse.ExecState = new CommandExecState();
                        baseResponse.ExecState.Parse(0, 0, 0, 0, 0, 0);
                        baseResponse.ExecState.setState(State.Error);
                    }
                }
                c.OnResponse?.Invoke(baseResponse);
                // A timeout reports SuccessWithError, and a failed send or missed wait reports
                // Error; either one stops the remaining commands and resets the state to idle.
                if ((baseResponse.ExecState.getState() == State.Error) ||
                    (baseResponse.ExecState.getState() == State.SuccessWithError))
                {
                    this._serialState = serialState.idle;
                    break;
                }


            }
            // Commands left after a stop are dropped so the next operation starts with an empty
            // queue.
            queue.Clear();
            GlobalEvent?.Set();
            // The port is closed only if a printer was found, and exceptions from closing are
            // swallowed so the result still reaches the caller.
            if (this.foundFiscalPrinter) {
                try
                {
                    if (this._serialPort.IsOpen)
                    {
                        this._serialPort.Close();
                    }

                }
                catch (Exception e) { }
            }
        }

    /// <summary>
    /// Builds one frame: start byte 0x01, a length byte of 0x24 plus the data length, the sequence,
    /// the command, the data in code page 1251, then 0x05, four checksum characters and the end
    /// byte 0x03.
    /// </summary>
    private byte[] CommandToByte(byte Cmd, string data)
        {
            // Incrementing first means 0xFE becomes 0xFF, which the check below replaces with
            // 0x20.
            this._sequence++;

            if (this._sequence >= 0xFF)
            {
                this._sequence = 0x20;
            }

            MemoryStream m = new MemoryStream();
            m.WriteByte(0x01);
            // Counts characters, which equal bytes in the single-byte 1251 encoding; e.g. data "1"
            // gives 0x25.
            m.WriteByte((byte)(0x24 + data.Length));
            m.WriteByte(this._sequence);
            m.WriteByte(Cmd);
            // The code-pages provider must be registered for GetEncoding(1251) to succeed on .NET
            // Core.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Encoding enc = Encoding.GetEncoding(1251);
            m.Write(enc.GetBytes(data));
            m.WriteByte(0x05);

            // The checksum is the 16-bit sum of every byte after the start byte, up to and
            // including 0x05.
            m.Position = 1;
            ushort check = 0;
            while (m.Position < m.Length)
                check += (byte)m.ReadByte();

            // Each nibble is sent as 0x30 plus its value, high nibble first; e.g. a sum of 0x01AB
            // becomes the bytes 0x30, 0x31, 0x3A, 0x3B.
            m.WriteByte((byte)(0x30 + ((check >> 12) & 0x0F)));
            m.WriteByte((byte)(0x30 + ((check >> 8) & 0x0F)));
            m.WriteByte((byte)(0x30 + ((check >> 4) & 0x0F)));
            m.WriteByte((byte)(0x30 + ((check >> 0) & 0x0F)));

            m.WriteByte(0x03);
            byte[] a = m.ToArray();

            m.Close();
            m.Dispose();
            return a;
        }

        /// <summary>
        /// Raised from ReceivedEvent on the serial port's event thread; parses the complete frame
        /// into the shared baseResponse, then releases the command loop.
        /// </summary>
        public void OnFiscalPrinterStateCommandHandler(object sender, byte[] e)
        {
            this.baseResponse.Parse(e);
            this.autoEvent.Set();
        }

        /// <summary>
        /// A silence timeout is reported as SuccessWithError rather than Error, which still stops
        /// ExecuteQueue at this command.
        /// </summary>
        public void OnFiscalPrinterStateTimeoutHandler(object sender)
        {
            this.baseResponse.Response = "";
            this.baseResponse.ExecState = new CommandExecState();
            this.baseResponse.ExecState.Parse(0, 0, 0, 0, 0, 0);
            this.baseResponse.ExecState.setState(State.SuccessWithError);
            this.autoEvent.Set();
        }

        /// <summary>
        /// Runs on the serial port's receive thread for each chunk of bytes; a frame may span
        /// several calls, so its bytes stay in received until the end byte is seen.
        /// </summary>
        public void ReceivedEvent(object sender, SerialDataReceivedEventArgs e)
        {
            MemoryStream m = this.received;
           
            SerialPort _SerialPort = (SerialPort)sender;
            while (_SerialPort.BytesToRead > 0)
            {
                // Restarting on each byte makes the 500 ms timeout measure silence rather than
                // total time.
                timer.Stop();
                timer.Start();
                int a = _SerialPort.ReadByte();
            
                // While waiting, 0x16 bytes are skipped and any byte other than 0x01 is ignored;
                // 0x01 switches to read_response and is stored as the first byte of the frame.
                if ((a == 0x16) & (this._serialState == serialState.cmd_wait)) continue;
                if ((a == 0x01) & (this._serialState == serialState.cmd_wait))
                        this._serialState = serialState.read_response;
                if (this._serialState == serialState.read_response)
                    m.WriteByte((byte)a);
                // The end byte 0x03 is stored first, then the state returns to idle so the next
                // command may be sent.
                if ((a == 0x03) & (this._serialState == serialState.read_response))
                        this._serialState = serialState.idle;
            }
            // Stopping it here means that once a chunk has been read, only the wait in
            // ExecuteQueue bounds the rest of the answer.
            timer.Stop();
            // The rest of the answer comes with a later event.
            if (this._serialState == serialState.read_response)
                return;
            // Starts a fresh stream for the next frame; if every byte was dropped in cmd_wait,
            // resp is empty, no handler is raised and the command loop keeps waiting.
            this.received = new MemoryStream();
            byte[] resp = m.ToArray();
            m.Close();
            m.Dispose();
            if (resp.Length > 0)
            {
                onCommandDone?.Invoke(this, resp);
            }
        }

        public override object CreditNoteReceipment(AutoResetEvent _event)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Builds a receipt from JSON: an opening command for "fiscal" or "creditnote", one command
        /// per sale item and one per payment, then a closing or voiding command; it runs them all
        /// and records the outcome in status.dat.
        /// </summary>
        public override object FiscalReceipment(AutoResetEvent _event, object data, FiscalWebServer.ISingleton singleton)
        {
            JsonElement root = (JsonElement)data;
            // Read from the status object held by the singleton's printer and sent as the first
            // field of the opening command.
            string opName = singleton.GetFiscalPrinter().fiscalPrinterStatus.OperatorName;

            string unp = root.GetProperty("unp").GetString();
            string action = root.GetProperty("action").GetString();
            string actionEnd = root.GetProperty("actionend").GetString();
            decimal total = 0.00m;

            // An action other than these two queues no opening command, but the items and payments
            // are still queued.
            if ("fiscal".Equals(action, StringComparison.Ordinal))
            {
                queue.Enqueue(new Command(CommandToByte(0x90, opName + "," + unp)));
            }

            if ("creditnote".Equals(action, StringComparison.Ordinal))
            {
                string fmin = root.GetProperty("fmin").GetString();
                string reason = root.GetProperty("reason").GetString();
                string originalReceipt = root.GetProperty("receiptnumber").GetString();
                // The credit-note opening adds "S", the fmin value, the reason and the earlier
                // receipt number after the operator and unp fields.
                queue.Enqueue(new Command(CommandToByte(0x90, opName + "," + unp + ",S," + fmin + "," + reason + "," + originalReceipt)));
            }

            JsonElement sale = root.GetProperty("sale");
            int sale_len = sale.GetArrayLength();
            for (int i = 0; i < sale_len; i++)
            {
                string cmd = sale[i].GetProperty("action").GetString();
                if ("plu".Equals(cmd, StringComparison.Ordinal))
                {
                    string name = sale[i].GetProperty("name").GetString();
                    string taxcd = sale[i].GetProperty("taxcd").GetString();
                    decimal price = sale[i].GetProperty("price").GetDecimal();
                    decimal qty = sale[i].GetProperty("qty").GetDecimal();
                    // The item line is the name, a tab, the tax code joined directly to the price
                    // with two decimals, then "*" and the quantity; e.g. name "Milk", tax "B",
                    // price 1.5, qty 2 gives "Milk\tB1.50*2" and adds 3.00 to total.
                    var pluCmd = name + "\t" + taxcd + price.ToString("0.00", CultureInfo.InvariantCulture) + "*" + qty.ToString(CultureInfo.InvariantCulture);
                    // Only plu items add to total, which goes to status.dat and is not sent to the
                    // printer.
                    total += price * qty;
                    queue.Enqueue(new Command(CommandToByte(0x31, pluCmd)));
                }
                if ("barcode".Equals(cmd, StringComparison.Ordinal))
                {
                    // An unlisted type keeps the default 4, the same code as "itf".
                    int barcodeFormat = 4;
                    string type = sale[i].GetProperty("type").GetString();
                    string barcode_data = sale[i].GetProperty("data").GetString();
                    if ("ean8".Equals(type)) barcodeFormat = 1;
                    else if ("ean13".Equals(type)) barcodeFormat = 2;
                    else if ("void128".Equals(type)) barcodeFormat = 3;
                    else if ("itf".Equals(type)) barcodeFormat = 4;
                    else if ("itfhash".Equals(type)) barcodeFormat = 5;
                    else if ("qr".Equals(type)) barcodeFormat = 6;
                    queue.Enqueue(new Command(CommandToByte(0x54, barcodeFormat.ToString() + "," + barcode_data)));
                }
                if ("fiscal_text".Equals(cmd, StringComparison.Ordinal))
                {
                    string text = sale[i].GetProperty("data").GetString();
                    queue.Enqueue(new Command(CommandToByte(0x36, text)));
                }
                if ("paper_move".Equals(cmd, StringComparison.Ordinal))
                {
                    string text = sale[i].GetProperty("data").GetString();
                    queue.Enqueue(new Command(CommandToByte(0x2C, text)));
                }
                if ("text_upper_line".Equals(cmd, StringComparison.Ordinal))
                {
                    string text = sale[i].GetProperty("data").GetString();
                    queue.Enqueue(new Command(CommandToByte(0x2F, text)));
                }
                if ("text_lower_line".Equals(cmd, StringComparison.Ordinal))
                {
                    string text = sale[i].GetProperty("data").GetString();
                    queue.Enqueue(new Command(CommandToByte(0x23, text)));
                }
            }

            JsonElement payment = root.GetProperty("payment");
            sale_len = payment.GetArrayLength();
            for (int i = 0; i < sale_len; i++)
            {
                string name = payment[i].GetProperty("name").GetString();
                string mode = payment[i].GetProperty("mode").GetString();
                decimal value = payment[i].GetProperty("value").GetDecimal();
                // e.g. name "Cash", mode "P", value 10 gives "Cash\tP+10.00".
                string pmData = name + "\t" + mode + "+" + value.ToString("0.00", CultureInfo.InvariantCulture);
                queue.Enqueue(new Command(CommandToByte(0x35, pmData)));

            }

            // An actionend of "void" ends with the voiding command; any other value uses the
            // closing command.
            if ("void".Equals(actionEnd))
            {
                queue.Enqueue(new Command(CommandToByte(0x3C, "")));
            }
            else
            {
                queue.Enqueue(new Command(CommandToByte(0x38, "")));
            }

            ExecuteQueue(_event);

            // Replaced after every receipt attempt with unp, whether the last state was Success,
            // the plu total, action and actionend, e.g. "42,False,3.00,fiscal,void"; Status
            // returns this line as LastUNP.
            using (StreamWriter outputFile = new StreamWriter(Path.Combine(Directory.GetCurrentDirectory(), "status.dat")))
            {
                string statusIndicator = $"{unp},{baseResponse.ExecState.State == State.Success},{total.ToString("0.00", CultureInfo.InvariantCulture)},{action},{actionEnd}";
                outputFile.Write(statusIndicator);
            }

            return baseResponse;
        }

        /// <summary>
        /// Only queries network time and discards the result; no command is sent to the printer.
        /// </summary>
        public override object Init(AutoResetEvent _event)
        {
            NetworkTime.GetNetworkTime();
            return true;
        }

        /// <summary>
        /// Sends the single 0x5A command and returns its response.
        /// </summary>
        public override object TestCase(AutoResetEvent _event)
        {
            queue.Enqueue(new Command(CommandToByte(0x5A, "1")));

            ExecuteQueue(_event);

            return baseResponse;
        }

        /// <summary>
        /// Collects printer details into a new status object through a chain of commands whose
        /// callbacks fill its fields; its ExecState ends as set by the last callback that ran, then
        /// may defer to baseResponse.
        /// </summary>
        public override object Status(AutoResetEvent _event, string action, string oper, string id)
        {
            
            PrinetixPrinterStatus _fiscalPrinterStatus = new PrinetixPrinterStatus();

            // The first two commands only record the state; an Error or SuccessWithError here
            // stops the chain and leaves the other fields unset.
            queue.Enqueue(new Command(CommandToByte(0x3C, ""), (BaseResponse response) =>
            {
                _fiscalPrinterStatus.ExecState = response.ExecState.State;

            }));

            queue.Enqueue(new Command(CommandToByte(0x21, ""), (BaseResponse response) =>
            {
                _fiscalPrinterStatus.ExecState = response.ExecState.State;
            }));

            // The second field sent is the id plus 1000, e.g. id "3" with oper "Ann" gives
            // "3,1003,Ann".
            Int32 iOp = Convert.ToInt32(id);
            iOp = 1000 + iOp;
            String newOp = iOp.ToString();

            queue.Enqueue(new Command(CommandToByte(0x66, id + "," + newOp + "," + oper), (BaseResponse response) =>
            {
                _fiscalPrinterStatus.OperatorName = oper;
                _fiscalPrinterStatus.OperatorId = id;
                _fiscalPrinterStatus.ExecState = response.ExecState.State;
            }));

            queue.Enqueue(new Command(CommandToByte(0x46, "0"), (BaseResponse response) =>
            {
                _fiscalPrinterStatus.ExecState = response.ExecState.State;
                string[] a = response.Response.Split(",");
                // Only an answer whose first field is "P" carries the three totals; any other
                // answer shows "-".
                if (a[0].Equals("P"))
                {
                    _fiscalPrinterStatus.TotalCashSum = a[1];
                    _fiscalPrinterStatus.TotalServeIn = a[2];
                    _fiscalPrinterStatus.TotalServeOut = a[3];
                }
                else
                {
                    _fiscalPrinterStatus.TotalCashSum = "-";
                    _fiscalPrinterStatus.TotalServeIn = "-";
                    _fiscalPrinterStatus.TotalServeOut = "-";
                }


            }));

            queue.Enqueue(new Command(CommandToByte(0x5A, "1"), (BaseResponse response) =>
            {
                _fiscalPrinterStatus.ExecState = response.ExecState.State;
                string[] a = response.Response.Split(",");
                // An answer with fewer than seven fields leaves the model fields unset.
                if (a.Length < 7)
                    return;
                _fiscalPrinterStatus.Model = a[0];
                _fiscalPrinterStatus.DeviceType = a[1];
                // The third field is split on spaces: the first two characters of the first token
                // become EJ, the rest of it the firmware revision, and the next two tokens the
                // firmware date.
                string[] vers = a[2].Split(" ");
                _fiscalPrinterStatus.EJ = vers[0].Substring(0, 2);
                _fiscalPrinterStatus.FirmwareRevision = vers[0].Substring(2);
                _fiscalPrinterStatus.FirmwareDate = vers[1] + " " + vers[2];
                _fiscalPrinterStatus.EpromCheckSum = a[3];
                _fiscalPrinterStatus.SerialNumber = a[5];
                _fiscalPrinterStatus.FiscalModule = a[6];
                _fiscalPrinterStatus.ExecState = response.ExecState.State;
                _fiscalPrinterStatus.StatusCode = response.ExecState.getStatusCode();
                _fiscalPrinterStatus.StatusText = response.ExecState.getStatusText();
            }));

            queue.Enqueue(new Command(CommandToByte(0x63, ""), (BaseResponse response) =>
            {
                string[] a = response.Response.Split(",");
                _fiscalPrinterStatus.TaxRegistrationNumber = a[0];
                _fiscalPrinterStatus.ExecState = response.ExecState.State;
            }));

            queue.Enqueue(new Command(CommandToByte(0x3E, ""), (BaseResponse response) =>
            {
                _fiscalPrinterStatus.ExecState = response.ExecState.State;
                // GetNetworkTime returns a nullable; reading Value on null throws, and the catch
                // below then uses the system time.
                DateTime? networkTime = NetworkTime.GetNetworkTime();
                DateTime systemTime = DateTime.Now;
                CultureInfo MyCultureInfo = new CultureInfo("bg-BG");
                // An answer that does not parse as a date in bg-BG format ends the callback
                // without setting any time fields or TimeError.
                if (!DateTime.TryParse(response.Response, MyCultureInfo, DateTimeStyles.NoCurrentDateDefault, out DateTime fiscalTime))
                    return;
                DateTime d;
                try
                {
                    d = networkTime.Value;
                }
                catch (Exception e)
                {
                    d = systemTime;
                }
                _fiscalPrinterStatus.NetworkTime = d.ToString(formatDateString);
                _fiscalPrinterStatus.SystemTime = systemTime.ToString(formatDateString);
                _fiscalPrinterStatus.LocalFiscalTime = fiscalTime.ToString(formatDateString);

                double timeFiscalNetwork = Math.Abs((d - fiscalTime).TotalSeconds);
                double timeFiscalSystem = Math.Abs((d - systemTime).TotalSeconds);
                // TimeError is set when the printer clock or the system clock differs from the
                // reference time d by more than 60 seconds, e.g. a printer 90 seconds behind sets
                // it and marks the state Error; this local Error does not stop the queue, which
                // checks only baseResponse.
                _fiscalPrinterStatus.TimeError = (timeFiscalNetwork > 60) || (timeFiscalSystem > 60);
                if (_fiscalPrinterStatus.TimeError)
                {
                    _fiscalPrinterStatus.ExecState = State.Error;
                }

                bool setNewTime = false;
                // Only a printer offset over 60 seconds leads to a correction, and only when
                // action is "network" (set to d) or "system" (set to the system time); any other
                // action just reports the error.
                if (timeFiscalNetwork > 60)
                {
                    var fix = d.ToString(formatDateString);
                    if (action.Equals("network"))
                    {
                        fix = d.ToString(formatDateString);
                        setNewTime = true;
                    }
                    else if (action.Equals("system"))
                    {
                        fix = systemTime.ToString(formatDateString);
                        setNewTime = true;
                    }
                    if (setNewTime)
                    {
                        // Appended to the running queue, so ExecuteQueue sends it after the
                        // current commands; its callback appends a second time read, which
                        // recomputes TimeError from the new printer time against the d and
                        // systemTime captured earlier.
                        queue.Enqueue(new Command(CommandToByte(0x3D, fix), (BaseResponse responseInner) =>
                        {
                            this.queue.Enqueue(new Command(CommandToByte(0x3E, ""), (BaseResponse responseInner1) =>
                            {
                                if (!DateTime.TryParse(responseInner1.Response, MyCultureInfo, DateTimeStyles.NoCurrentDateDefault, out DateTime fiscalTime1))
                                    return;
                                _fiscalPrinterStatus.LocalFiscalTime = fiscalTime1.ToString(formatDateString);

                                double timeFiscalNetwork1 = Math.Abs((d - fiscalTime1).TotalSeconds);
                                double timeFiscalSystem1 = Math.Abs((d - systemTime).TotalSeconds);
                                _fiscalPrinterStatus.TimeError = (timeFiscalNetwork1 > 60) || (timeFiscalSystem1 > 60);
                                if (_fiscalPrinterStatus.TimeError)
                                {
                                    _fiscalPrinterStatus.ExecState = State.Error;
                                }
                            }));
                        }));
                    }
                }
            }));
            ExecuteQueue(_event);

            try {
                // LastUNP is the raw line FiscalReceipment last wrote; a missing file raises an
                // IOException and gives an empty string.
                using (StreamReader sr = new StreamReader(Path.Combine(Directory.GetCurrentDirectory(), "status.dat")))
                {
                String line = sr.ReadToEnd();
                    _fiscalPrinterStatus.LastUNP = line;
                }
            }
            catch (IOException e)
            {
                _fiscalPrinterStatus.LastUNP = "";
            }
            // A Success from the callbacks defers to the last baseResponse state; any other state
            // is kept.
            if (_fiscalPrinterStatus.ExecState == State.Success)
                _fiscalPrinterStatus.ExecState = this.baseResponse.ExecState.State;
            return _fiscalPrinterStatus;
        }

        /// <summary>
        /// Queues one report command with "start,end" for "detailed" or "short"; any other action
        /// sends nothing and returns the preset SuccessWithError.
        /// </summary>
        public override object ReportByBlock(AutoResetEvent _event, object data)
        {
            JsonElement root = (JsonElement)data;
            string action = root.GetProperty("action").GetString();
            if ("detailed".Equals(action, StringComparison.Ordinal))
            {
                string start = root.GetProperty("start").GetString();
                string end = root.GetProperty("end").GetString();
                queue.Enqueue(new Command(CommandToByte(0x49, start + "," + end)));
            }

            if ("short".Equals(action, StringComparison.Ordinal))
            {
                string start = root.GetProperty("start").GetString();
                string end = root.GetProperty("end").GetString();
                queue.Enqueue(new Command(CommandToByte(0x5F, start + "," + end)));
            }

            ExecuteQueue(_event);

            return baseResponse;
        }

        public override object ReportByDate(AutoResetEvent _event, object data)
        {
            JsonElement root = (JsonElement)data;
            String param = root.GetProperty("start").GetString();
            // end is optional: with it the data is "start,end", and without it just start.
            if (root.TryGetProperty("end", out JsonElement end))
            {
                param += "," + end.GetString();
            }

            string action = root.GetProperty("action").GetString();
            if ("detailed".Equals(action, StringComparison.Ordinal))
            {
                queue.Enqueue(new Command(CommandToByte(0x5E, param)));

            }

            if ("short".Equals(action, StringComparison.Ordinal))
            {
                queue.Enqueue(new Command(CommandToByte(0x4F, param)));
            }
            ExecuteQueue(_event);

            return baseResponse;
        }

        public override object ReportDaily(AutoResetEvent _event, object data)
        {
            JsonElement root = (JsonElement)data;
            string action = root.GetProperty("action").GetString();
            if ("z-report".Equals(action, StringComparison.Ordinal))
            {
                // z-report and x-report use the same command and differ only in the data, "0" or
                // "2".
                queue.Enqueue(new Command(CommandToByte(0x45, "0")));
            }
            if ("x-report".Equals(action, StringComparison.Ordinal))
            {
                queue.Enqueue(new Command(CommandToByte(0x45, "2")));
            }
            ExecuteQueue(_event);

            return baseResponse;
        }

        /// <summary>
        /// Ignores data and sends one command with the data "1".
        /// </summary>
        public override object FiscalDuplicateReceipt(AutoResetEvent _event, object data)
        {
            queue.Enqueue(new Command(CommandToByte(0x6D, "1")));
            ExecuteQueue(_event);

            return baseResponse;
        }

        public override object InternalServe(AutoResetEvent _event, object data)
        {
            JsonElement root = (JsonElement)data;
            string value = root.GetProperty("value").GetString();
            // value is sent as given; an answer whose first field is "F" marks the shared
            // baseResponse as Error, which the loop then treats as a stop.
            queue.Enqueue(new Command(CommandToByte(0x46, value), (BaseResponse response) =>
            {
                string[] a = response.Response.Split(",");
                if (a[0].Equals("F"))
                {
                    baseResponse.ExecState.setState(State.Error);
                }
            }));
            ExecuteQueue(_event);

            return baseResponse;
        }

        public override object VoidFiscalReceipt(AutoResetEvent _event, object data)
        {
            // Same command as the voiding end of FiscalReceipment, here with the data "1".
            queue.Enqueue(new Command(CommandToByte(0x3C, "1")));
            ExecuteQueue(_event);
            return baseResponse;
        }

        /// <summary>
        /// True while no command is awaiting an answer; a send that threw leaves cmd_wait until the
        /// queue loop stops.
        /// </summary>
        public override bool GetFiscalState()
        {
            return this._serialState == serialState.idle;
        }

    }

}
