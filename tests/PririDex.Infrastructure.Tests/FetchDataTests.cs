/*
 * Tests how FetchData works with its local cache, the grouped result envelope, and the wire text
 * for sums. The cache test uses a stubbed HTTP handler that gives queued answers in order. It
 * checks that the cached version is put into the URL, and that the cached value answers whenever
 * the server sends nothing new or the call fails. The other tests check that groups and their sums
 * survive the standard serializer, and that the sum text written in one culture can be read in any
 * culture.
 */
using System.Dynamic;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using PririDex.Common.Infrastructure;
using PririDex.Common.Requests;
using PririDex.Common.Serialization;
using PririDex.Infrastructure.Data;
using PririDex.Infrastructure.LocalStorage;
using PririDex.Infrastructure.LocalStorage.Serialization;
using PririDex.Infrastructure.LocalStorage.StorageOptions;
using Telerik.DataSource;
using Telerik.DataSource.Extensions;

namespace PririDex.Infrastructure.Tests;

public class FetchDataTests
{
    /// <summary>Answers each GET with the next queued response and records the requested URLs.</summary>
    private sealed class ServerStub(params Func<HttpResponseMessage>[] answers) : HttpMessageHandler
    {
        /// <summary>
        /// Answers are used up in order. A request beyond the queue would make Dequeue throw.
        /// </summary>
        private readonly Queue<Func<HttpResponseMessage>> _answers = new(answers);
        public List<string> Urls { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only the path and query are recorded, without the host from the base address.
            Urls.Add(request.RequestUri!.PathAndQuery);
            // The factory is called when the request is made, so an answer can throw at that
            // moment, as the third one does.
            return Task.FromResult(_answers.Dequeue()());
        }
    }

    /// <summary>
    /// Wraps the payload and its version in the server's response envelope as JSON.
    /// </summary>
    private static Func<HttpResponseMessage> Answer(string? response, string version) =>
        () => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = JsonContent.Create(new SeltavanApiResponse<string> { Response = response, ResponseVersion = version })
        };

    [Fact]
    public async Task CachedVersionGoesIntoTheUrl_AndCacheAnswersWhenServerSendsNothingNewOrFails()
    {
        // A new temporary SQLite folder means the cache starts empty.
        ISyncLocalStorageService storage = new SqlIteLocalStorageService(
            new SqLiteDatabase(Directory.CreateTempSubdirectory("fetch-").FullName),
            new SystemTextJsonSerializer(new LocalStorageOptions()), new LocalStorageOptions());
        var server = new ServerStub(
            Answer("classes v1", "1"),
            Answer(null, "1"),
            () => throw new HttpRequestException("offline"));
        var client = new HttpClient(server) { BaseAddress = new Uri("http://server/") };
        var fetch = new FetchData<string>("classes");

        // Nothing is cached yet, so {Version} becomes "X" in the first URL. The answer with
        // version 1 is stored, and IsNew is true.
        Assert.Equal("classes v1", await fetch.FetchDataObjectGet("Datamodel/Classes/{Version}", storage, client));
        Assert.True(fetch.IsNew);
        // This call sends version 1. The server answers with a null response, so the cached value
        // is returned and IsNew becomes false.
        Assert.Equal("classes v1", await fetch.FetchDataObjectGet("Datamodel/Classes/{Version}", storage, client));
        Assert.False(fetch.IsNew);
        // The third answer throws HttpRequestException, and the cached value is still returned.
        Assert.Equal("classes v1", await fetch.FetchDataObjectGet("Datamodel/Classes/{Version}", storage, client));
        Assert.Equal(["/Datamodel/Classes/X", "/Datamodel/Classes/1", "/Datamodel/Classes/1"], server.Urls);
    }

    [Fact]
    public void GroupedEnvelope_ReachesTheClientWithGroupsRowsAndPairedSums()
    {
        var rows = Enumerable.Range(1, 4).Select(i =>
        {
            IDictionary<string, object?> row = new ExpandoObject();
            row["OBJECT_ID"] = i;
            row["STATUS"] = i % 2 == 0 ? "open" : "done";
            return (ExpandoObject)row;
        }).ToList();
        // Grouping by STATUS with no direction given puts "done" (rows 1 and 3) before "open"
        // (rows 2 and 4).
        var grouped = rows.ToDataSourceResult(new DataSourceRequest { Groups = { new GroupDescriptor { Member = "STATUS" } } });
        var sent = new FetchDataDtsResponse
        {
            DataEnvelope = new DataEnvelope
            {
                TotalItemCount = 4,
                GroupedData = grouped.Data.Cast<AggregateFunctionsGroup>().ToList(),
                GroupSums = [[new FetchDataSumColumn { ColumnName = "OBJECT_ID", Sum = FetchDataSumColumn.Format(4) }], [new FetchDataSumColumn { ColumnName = "OBJECT_ID", Sum = FetchDataSumColumn.Format(6) }]]
            }
        };
        var options = StandardSerializerOptions.GetOptions();

        // The envelope is sent through the standard options and back, as it would travel from
        // server to client.
        var received = JsonSerializer.Deserialize<FetchDataDtsResponse>(JsonSerializer.Serialize(sent, options), options)!.DataEnvelope;

        Assert.Equal(4, received.TotalItemCount);
        Assert.Equal(["done", "open"], received.GroupedData!.Select(group => group.Key));
        Assert.Equal([1, 3], received.GroupedData![0].Items!.Cast<IDictionary<string, object?>>().Select(row => row["OBJECT_ID"]));
        Assert.True(FetchDataSumColumn.TryParse(received.GroupSums![1][0].Sum, out var openSum));
        Assert.Equal(6d, openSum);
    }

    [Theory]
    [InlineData("de-DE", 1234.5, "1234,50000")]
    [InlineData("en-US", -0.25, "-0.25000")]
    public void SumWireFormat_ReadsBackInAnyCulture(string culture, double sum, string wire)
    {
        var previous = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo(culture);
        try
        {
            // Format writes five decimals with the current culture's decimal sign and no grouping,
            // for example "1234,50000" under German.
            Assert.Equal(wire, FetchDataSumColumn.Format(sum));
        }
        finally
        {
            CultureInfo.CurrentCulture = previous;
        }
        // Parsing runs after the culture is put back, so reading does not depend on the culture
        // that wrote the text. Text with dot grouping such as "1.234,50000" is also read, but
        // "12.5" is refused.
        Assert.True(FetchDataSumColumn.TryParse(wire, out var parsed));
        Assert.Equal(sum, parsed);
        Assert.True(FetchDataSumColumn.TryParse("1.234,50000", out var grouped));
        Assert.Equal(1234.5, grouped);
        Assert.False(FetchDataSumColumn.TryParse("12.5", out _));
    }
}
