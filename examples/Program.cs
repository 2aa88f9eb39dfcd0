// The library's example: a caller that masks the text on standard input with a dictionary file, prints
// the masked text and the gateway's dictionary report, then restores the text and prints it.
// Settings: PII_GATEWAY_URL, the gateway's base address; PII_GATEWAY_KEY, the API key.
using PiiGateway;

var url = Environment.GetEnvironmentVariable("PII_GATEWAY_URL");
var key = Environment.GetEnvironmentVariable("PII_GATEWAY_KEY");
if (args.Length != 1 || url == null || key == null)
{
    Console.Error.WriteLine("usage: PII_GATEWAY_URL=<address> PII_GATEWAY_KEY=<key> Example <dictionary.csv or .tsv> < text");
    return 2;
}

var provider = new DictionaryProvider(() => DictionaryReader.FromCsv(File.ReadAllText(args[0])));
var client = new PiiGatewayClient(key, new Uri(url));
try
{
    var masked = await client.MaskAsync(Console.In.ReadToEnd().TrimEnd(), provider.Get());
    Console.WriteLine(masked.Text);
    var report = masked.Dictionary;
    Console.WriteLine(report == null
        ? "dictionary: not reported"
        : $"dictionary: {report.Entries} entries, limit {report.Limit}, truncated: {report.Truncated}, dropped {report.Dropped}");

    string restored;
    try
    {
        restored = client.Restore(masked.Text, masked.Map);
    }
    catch (SealedMapException)
    {
        // A sealed map holds no originals; only the gateway can put them back.
        Console.WriteLine("the map is sealed: restoring on the gateway");
        restored = await client.RestoreOnGatewayAsync(masked.Text, masked.Map);
    }
    Console.WriteLine(restored);
    return 0;
}
catch (Exception e) when (e is PiiGatewayException or InvalidOperationException)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
