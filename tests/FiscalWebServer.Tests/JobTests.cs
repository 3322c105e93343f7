/*
 * Drives the web server end to end through WebApplicationFactory: it posts receipts, reports and
 * cash moves, reads /api/status, and checks the answers against what the printer keeps, such as
 * receipt totals, cash sums, its clock and serial number. One test parses answer frames directly.
 * All tests share one factory and so one printer, so those that compare sums read the status
 * before and after instead of assuming zero.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using FiscalPrinters;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace FiscalWebServer.Tests
{
    // Runs under stubs/with-printer.sh: the stand-in printer on a serial port beside one that cannot be opened, its clock an hour behind.
    public class JobTests : IClassFixture<WebApplicationFactory<Program>>
    {
        /// <summary>
        /// Kept to derive a server with other settings and to reach the server's own singleton.
        /// </summary>
        private readonly WebApplicationFactory<Program> factory;
        private readonly HttpClient client;

        public JobTests(WebApplicationFactory<Program> factory)
        {
            this.factory = factory;
            this.client = factory.CreateClient();
        }

        /// <summary>
        /// Fails the test on a non-success HTTP status, then parses the body as a JSON root.
        /// </summary>
        private static async Task<JsonElement> Answer(Task<HttpResponseMessage> request)
        {
            HttpResponseMessage response = await request;
            response.EnsureSuccessStatusCode();
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }

        private static Task<JsonElement> Post(HttpClient client, string path, string body)
        {
            return Answer(client.PostAsync(path, new StringContent(body, Encoding.UTF8, "application/json")));
        }

        /// <summary>
        /// Action "none" is a plain read; the id is always 1.
        /// </summary>
        private Task<JsonElement> Status(string action = "none", string oper = "Ivan")
        {
            return Answer(this.client.GetAsync($"/api/status?action={action}&oper={oper}&id=1"));
        }

        /// <summary>
        /// Job answers carry ExecState as an object with a State name, whereas the status answer
        /// carries the state directly, as the clock test reads it.
        /// </summary>
        private static string State(JsonElement answer)
        {
            return answer.GetProperty("ExecState").GetProperty("State").GetString()!;
        }

        /// <summary>
        /// Invariant culture, because the sums come with a decimal point.
        /// </summary>
        private static decimal Sum(JsonElement status, string name)
        {
            return decimal.Parse(status.GetProperty(name).GetString()!, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The body holds two items, 2 x 1.50 = 3.00 and 1.5 x 0.50 = 0.75, so 3.75 is due, plus a
        /// barcode and a text line with no amount, and one payment of the given value; extra is
        /// spliced in after actionend.
        /// </summary>
        private Task<JsonElement> Receipt(string action, string actionEnd, string paid, string extra = "")
        {
            return Post(this.client, "/api/receipt", "{\"unp\":\"ABC12345-0001-0000001\",\"action\":\"" + action + "\",\"actionend\":\"" + actionEnd + "\"" + extra
                + ",\"sale\":[{\"action\":\"plu\",\"name\":\"Bread\",\"taxcd\":\"A\",\"price\":1.50,\"qty\":2},"
                + "{\"action\":\"plu\",\"name\":\"Milk\",\"taxcd\":\"B\",\"price\":0.50,\"qty\":1.5},"
                + "{\"action\":\"barcode\",\"type\":\"ean13\",\"data\":\"1234567890128\"},{\"action\":\"fiscal_text\",\"data\":\"Thank you\"}],"
                + "\"payment\":[{\"name\":\"\",\"mode\":\"P\",\"value\":" + paid + "}]}");
        }

        [Fact]
        public async Task FiscalReceiptIsClosedAndRecorded()
        {
            // A server whose culture writes a decimal comma still sends the printer decimal points.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("bg-BG");
            try
            {
                // 5.00 covers the 3.75 due, so the receipt closes.
                Assert.Equal("Success", State(await Receipt("fiscal", "close", "5.00")));
                Assert.Equal("ABC12345-0001-0000001,True,3.75,fiscal,close", (await Status()).GetProperty("LastUNP").GetString());
            }
            finally
            {
                // Reset so the other tests run in the default culture.
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
        }

        [Fact]
        public async Task CreditNoteIsClosed()
        {
            // The three extra fields are needed for a credit note, and the payment is exactly the
            // 3.75 due.
            Assert.Equal("Success", State(await Receipt("creditnote", "close", "3.75", ",\"fmin\":\"54012345\",\"reason\":\"1\",\"receiptnumber\":\"0000001\"")));
        }

        [Fact]
        public async Task VoidReceiptIsCancelledNotClosed()
        {
            // Underpaid: the printer would refuse to close it, but cancels it.
            Assert.Equal("Success", State(await Receipt("fiscal", "void", "1.00")));
            // The last UNP records the end action even when the receipt was cancelled.
            Assert.EndsWith(",fiscal,void", (await Status()).GetProperty("LastUNP").GetString());
        }

        [Fact]
        public async Task UnderpaidReceiptIsRefused()
        {
            // 1.00 of 3.75 leaves the receipt unpaid, so closing fails; the UNP is still recorded,
            // with False and the sum.
            Assert.Equal("Error", State(await Receipt("fiscal", "close", "1.00")));
            Assert.Contains(",False,3.75,", (await Status()).GetProperty("LastUNP").GetString());
        }

        [Fact]
        public async Task StatusReadsThePrinterAndKeepsTheOperator()
        {
            JsonElement status = await Status(oper: "Maria");
            // The environment variable FiscalPrinter__SerialNumber maps to the
            // FiscalPrinter:SerialNumber setting that the server reads.
            Assert.Equal(Environment.GetEnvironmentVariable("FiscalPrinter__SerialNumber"), status.GetProperty("SerialNumber").GetString());
            Assert.NotEmpty(status.GetProperty("Model").GetString()!);
            Assert.NotEmpty(status.GetProperty("TaxRegistrationNumber").GetString()!);
            Assert.True(Sum(status, "TotalCashSum") >= 0);
            // Read from the server's own singleton, not from the JSON, to show the operator is
            // kept on the printer.
            Assert.Equal("Maria", this.factory.Services.GetRequiredService<ISingleton>().GetFiscalPrinter().fiscalPrinterStatus.OperatorName);
        }

        [Theory]
        [InlineData("/api/report/daily", "{\"action\":\"x-report\"}")]
        [InlineData("/api/report/daily", "{\"action\":\"z-report\"}")]
        [InlineData("/api/report/date", "{\"action\":\"short\",\"start\":\"011226\",\"end\":\"111226\"}")]
        [InlineData("/api/report/date", "{\"action\":\"detailed\",\"start\":\"011226\"}")]
        [InlineData("/api/report/block", "{\"action\":\"short\",\"start\":\"1\",\"end\":\"3\"}")]
        [InlineData("/api/report/block", "{\"action\":\"detailed\",\"start\":\"1\",\"end\":\"3\"}")]
        [InlineData("/api/duplicate", "")]
        [InlineData("/api/void", "")]
        public async Task PrinterJobSucceeds(string path, string body)
        {
            // Duplicate and void take an empty body, which Post still sends as JSON content.
            Assert.Equal("Success", State(await Post(this.client, path, body)));
        }

        [Fact]
        public async Task CashInAndOutMoveTheSums()
        {
            // Read first, because other tests move cash on the same printer.
            JsonElement before = await Status();
            Assert.Equal("Success", State(await Post(this.client, "/api/serve", "{\"value\":\"+10.00\"}")));
            Assert.Equal("Success", State(await Post(this.client, "/api/serve", "{\"value\":\"-4.00\"}")));
            JsonElement after = await Status();
            // +10.00 and -4.00 leave a net 6.00, with 10.00 in and 4.00 out.
            Assert.Equal(6.00m, Sum(after, "TotalCashSum") - Sum(before, "TotalCashSum"));
            Assert.Equal(10.00m, Sum(after, "TotalServeIn") - Sum(before, "TotalServeIn"));
            Assert.Equal(4.00m, Sum(after, "TotalServeOut") - Sum(before, "TotalServeOut"));
        }

        [Fact]
        public async Task CashOutLargerThanTheDrawerIsAnError()
        {
            // Taking out more than the drawer holds is refused by the printer.
            Assert.Equal("Error", State(await Post(this.client, "/api/serve", "{\"value\":\"-1000000.00\"}")));
        }

        [Fact]
        public async Task TestAnswersTheDiagnostics()
        {
            JsonElement answer = await Answer(this.client.GetAsync("/api/test"));
            Assert.Equal("Success", State(answer));
            // The diagnostic answer text includes the printer's serial number.
            Assert.Contains(Environment.GetEnvironmentVariable("FiscalPrinter__SerialNumber")!, answer.GetProperty("Response").GetString());
        }

        [Fact]
        public async Task StateIsIdle()
        {
            // The endpoint answers a bare JSON boolean, not a job answer.
            Assert.True((await Answer(this.client.GetAsync("/api/state"))).GetBoolean());
        }

        [Fact]
        public async Task PortSearchWithAnotherSerialNumberFindsNoPrinter()
        {
            decimal servedIn = Sum(await Status(), "TotalServeIn");
            // A separate server whose SerialNumber setting matches no printer, so the port search
            // finds none.
            using (WebApplicationFactory<Program> other = this.factory.WithWebHostBuilder(b => b.UseSetting("FiscalPrinter:SerialNumber", "PX99999999")))
            {
                // The job reports SuccessWithError instead of failing outright.
                Assert.Equal("SuccessWithError", State(await Post(other.CreateClient(), "/api/serve", "{\"value\":\"+1.00\"}")));
            }
            // The +1.00 never reached the printer, so its cash-in total is unchanged.
            Assert.Equal(servedIn, Sum(await Status(), "TotalServeIn"));
        }

        [Fact]
        public async Task TimeCheckFindsTheClockOffAndSystemFixesIt()
        {
            JsonElement status = await Status();
            // With the printer clock an hour behind, the check flags a time error and the status
            // state is Error.
            Assert.True(status.GetProperty("TimeError").GetBoolean());
            Assert.Equal("Error", status.GetProperty("ExecState").GetString());
            // Action "system" sets the printer clock, as the next read shows.
            await Status("system");
            Assert.False((await Status()).GetProperty("TimeError").GetBoolean());
        }

        [Fact]
        public void AnswerFrameParsesDataAndStatus()
        {
            BaseResponse response = new BaseResponse();
            // LEN 0x2E is 0x2B plus three data bytes; Parse reads only "abc" and the status bytes,
            // whose byte 2 of 0x88 sets bit 3 but no error bit.
            response.Parse(new byte[] { 0x01, 0x2E, 0x21, 0x5A, 0x61, 0x62, 0x63, 0x04, 0x80, 0x80, 0x88, 0x80, 0x80, 0x80, 0x05, 0x30, 0x33, 0x3A, 0x30, 0x03 });
            Assert.Equal(FiscalPrinters.State.Success, response.ExecState.getState());
            Assert.Equal("abc", response.Response);
            Assert.Equal("Fiscal receipt open", response.ExecState.getStatusText());
            // No data, so the separator is at index 4 and Response is empty; 0xA0 sets General
            // error and 0x82 sets Command not permitted.
            response.Parse(new byte[] { 0x01, 0x2B, 0x22, 0x31, 0x04, 0xA0, 0x82, 0x80, 0x80, 0x80, 0x80, 0x05, 0x30, 0x32, 0x3B, 0x30, 0x03 });
            Assert.Equal(FiscalPrinters.State.Error, response.ExecState.getState());
            Assert.Equal("General error, Command not permitted", response.ExecState.getStatusText());
            // 0xA0 in byte 4 sets Fiscal memory error, which alone gives Error.
            response.ExecState.Parse(0x80, 0x80, 0x80, 0x80, 0xA0, 0x80);
            Assert.Equal(FiscalPrinters.State.Error, response.ExecState.getState());
        }
    }
}
