/*
 * Starts the web server: builds one Singleton that owns the printer driver, initializes the
 * printer once, then maps each HTTP endpoint to a driver job, which Run executes under a shared
 * lock and returns as JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using FiscalPrinters;
using FiscalWebServer;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<ISingleton, Singleton>();
WebApplication app = builder.Build();

// Resolved before app.Run so that startup Init and every endpoint use the same printer instance.
ISingleton singleton = app.Services.GetRequiredService<ISingleton>();
FiscalPrinter printer = singleton.GetFiscalPrinter();
object printerLock = new object();
// Enums such as State are written by name, like "Success", not as numbers.
JsonSerializerOptions jsonOptions = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };

// The printer has one queue and one shared response: one call at a time, answered before the next starts.
// It blocks until the printer answers, and the answers come on the thread pool: it runs on a thread of its own.
async Task<IResult> Run(Func<AutoResetEvent, object> call)
{
    string json = await Task.Factory.StartNew(() =>
    {
        lock (printerLock)
        {
            // A fresh event for each job, disposed once the answer is serialized.
            using (AutoResetEvent _event = new AutoResetEvent(false))
            {
                // Serializing inside the lock captures the answer before the next job can change
                // it.
                return JsonSerializer.Serialize(call(_event), jsonOptions);
            }
        }
    }, TaskCreationOptions.LongRunning);
    return Results.Content(json, "application/json");
}

// Blocks startup until Init has answered, before any endpoint is mapped or served.
Run(_event => printer.Init(_event)).Wait();

app.MapPost("/api/receipt", (JsonElement body) => Run(_event => printer.FiscalReceipment(_event, body, singleton)));
app.MapGet("/api/status", (string action, string oper, string id) =>
    Run(_event => printer.fiscalPrinterStatus = (FiscalPrinterStatus)printer.Status(_event, action, oper, id)));
app.MapPost("/api/report/daily", (JsonElement body) => Run(_event => printer.ReportDaily(_event, body)));
app.MapPost("/api/report/date", (JsonElement body) => Run(_event => printer.ReportByDate(_event, body)));
app.MapPost("/api/report/block", (JsonElement body) => Run(_event => printer.ReportByBlock(_event, body)));
// Takes no body; an empty object is passed as the data.
app.MapPost("/api/duplicate", () => Run(_event => printer.FiscalDuplicateReceipt(_event, new object())));
app.MapPost("/api/serve", (JsonElement body) => Run(_event => printer.InternalServe(_event, body)));
app.MapPost("/api/void", () => Run(_event => printer.VoidFiscalReceipt(_event, new object())));
app.MapGet("/api/test", () => Run(_event => printer.TestCase(_event)));
// Not run through Run: no lock and no worker thread, and the bool is returned as bare JSON.
app.MapGet("/api/state", () => printer.GetFiscalState());

app.Run();
