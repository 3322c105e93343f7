/*
 * Reads the FiscalPrinter configuration section and builds, once per container, a Prinetix driver
 * on a serial port with the configured baud rate; it also gives the port name and serial number
 * settings and logs errors.
 */
using System.IO.Ports;
using FiscalPrinters;
using Prinetix;

namespace FiscalWebServer
{
    public class Singleton : ISingleton
    {
        private readonly IConfigurationSection settings;
        private readonly ILogger<Singleton> logger;
        private readonly FiscalPrinter fiscalPrinter;

        public Singleton(IConfiguration configuration, ILogger<Singleton> logger)
        {
            this.settings = configuration.GetSection("FiscalPrinter");
            this.logger = logger;
            // NtpServer replaces the default server only when it is set.
            NetworkTime.Server = this.settings["NtpServer"] ?? NetworkTime.Server;
            // BaudRate is 115200 when unset; no port name is set here.
            SerialPort serialPort = new SerialPort() { BaudRate = this.settings.GetValue("BaudRate", 115200) };
            this.fiscalPrinter = new PrinetixPrinter(serialPort, this);
        }

        public void LogE(string message)
        {
            this.logger.LogError(message);
        }

        public string GetPortName()
        {
            // "auto" when PortName is not configured.
            return this.settings["PortName"] ?? "auto";
        }

        public string GetSerialNumber()
        {
            // Empty when SerialNumber is not configured.
            return this.settings["SerialNumber"] ?? "";
        }

        public FiscalPrinter GetFiscalPrinter()
        {
            return this.fiscalPrinter;
        }
    }
}
