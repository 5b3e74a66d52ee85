/*
 * Checks LlmQueryValidator against in-memory metadata. That metadata is class 10 with four
 * columns, class 11 with no rights, lookup class 50 with two items, and limits from an empty
 * configuration. Each query is deserialized from JSON and validated under one token. Success
 * returns a resolved where tree plus the lookup texts it resolved. Failure throws
 * LlmQueryValidationException, whose errors carry a code and a JSON-pointer path into the query.
 */
using Microsoft.Extensions.Configuration;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Server.WebApi.Services.Llm;

namespace PririDex.Server.Tests;

public class LlmQueryValidatorTests
{
    private const int OrderClassId = 10;
    private const int SecretClassId = 11;

    /// <summary>
    /// Gives class 11 a rights value of 0; the validator still finds the class but refuses it with
    /// E002.
    /// </summary>
    private sealed class FixedRights : ILlmClassRightsProvider
    {
        public ClassRightsResponse GetLiveRights(string token) => new()
        {
            Rights = [new ClassRightEntry { ClassId = SecretClassId, Rights = 0 }]
        };
    }

    private static LlmQueryValidator CreateValidator()
    {
        // Every column is marked as available for settings; refType and refClassId default to 0
        // unless a reference is given.
        static ClassColumn Column(string name, int type, int refType = 0, int refClassId = 0) =>
            new() { Name = name, Type = type, RefType = refType, RefClassId = refClassId, IsAvailableForSettings = 1 };
        var classes = new ClassManager();
        classes.AllClasses.Add(new Class
        {
            Id = OrderClassId, Name = "Auftrag", Type = 1, Service = 0,
            Columns = [Column("CN_ID", 0), Column("CN_KKS_NUMMER", 1), Column("CN_STATUS", 6, 1, 50), Column("CN_DATUM", 4)]
        });
        classes.AllClasses.Add(new Class { Id = SecretClassId, Name = "Geheim", Type = 1, Service = 0, Columns = [Column("CN_ID", 0)] });
        // Lookup 50 is the class that CN_STATUS references through its refClassId, so status
        // values are checked against these two descriptions.
        var lookups = new Dictionary<int, LookupClass>
        {
            [50] = new() { Items = [new() { ObjectId = 1, Description = "offen" }, new() { ObjectId = 2, Description = "erledigt" }] }
        };
        // An empty configuration leaves every query limit at its default.
        return new LlmQueryValidator(classes, lookups, new FixedRights(), new LlmQueryLimits(new ConfigurationBuilder().Build()));
    }

    /// <summary>
    /// Builds a new validator for each call, so tests share no state.
    /// </summary>
    private static LlmValidatedQuery Validate(string json) => CreateValidator().Validate(LlmQueryJson.Deserialize(json), "token");

    [Fact]
    public void Where_ResolvesGroupsListsWildcardsAndLookups()
    {
        var query = Validate("""
            {"dslVersion":1,"class":"Auftrag","columns":[{"column":"CN_ID"}],"links":[],"sort":[],
             "where":{"all":[
               {"column":"CN_ID","op":"in","values":[1,2]},
               {"column":"CN_KKS_NUMMER","op":"contains","value":"A-"},
               {"column":"CN_STATUS","op":"eq","value":"Erledigt"},
               {"column":"CN_DATUM","op":"isEmpty"}]}}
            """);

        var where = query.Where!;
        // The top-level "all" becomes a group whose children must all match.
        Assert.True(where.IsGroup);
        Assert.False(where.IsAny);
        var list = where.Children[0];
        // The "in" list becomes an "any" group with one operator-0 row per value, here "1" and
        // "2".
        Assert.True(list.IsGroup && list.IsAny);
        Assert.Equal(["1", "2"], list.Children.Select(row => row.EncodedValue));
        Assert.All(list.Children, row => Assert.Equal(0, row.Operator));
        // Contains is stored as operator 6 with the value wrapped in asterisks and
        // XML-name-encoded, so the test decodes it before comparing.
        Assert.Equal((6, "*A-*"), (where.Children[1].Operator, System.Xml.XmlConvert.DecodeName(where.Children[1].EncodedValue)));
        // The text "Erledigt" matches the description "erledigt" despite the case difference and
        // resolves to object id 2.
        Assert.Equal(("2", 2), (where.Children[2].EncodedValue, (int)where.Children[2].TypedValue));
        // The resolution records the JSON pointer of the value, the chosen id and the stored
        // description.
        Assert.Equal(new LlmResolvedLookupResolution("/where/all/2/value", 2, "erledigt"), Assert.Single(query.LookupResolutions));
        // isEmpty becomes operator 0 with a null typed value.
        Assert.Equal((0, (object?)null), (where.Children[3].Operator, where.Children[3].TypedValue));
    }

    /// <summary>
    /// The cases cover version 2 (E092), an unknown class (E001), a class with no rights (E002), an
    /// unknown column (E010) and limit 0 (E080). They also cover contains on the id column (E020),
    /// in without values (E021 at /where), a dotted date text (E021), an unknown lookup text
    /// (E025), sorting on CN_DATUM (E060), ten nested groups (E100 at the innermost group) and an
    /// unknown property (E090).
    /// </summary>
    [Theory]
    [InlineData("""{"dslVersion":2,"class":"Auftrag","columns":[{"column":"CN_ID"}],"links":[],"sort":[]}""", "E092", "/dslVersion")]
    [InlineData("""{"dslVersion":1,"class":"Kunde","columns":[{"column":"CN_ID"}],"links":[],"sort":[]}""", "E001", "/class")]
    [InlineData("""{"dslVersion":1,"class":"Geheim","columns":[{"column":"CN_ID"}],"links":[],"sort":[]}""", "E002", "/class")]
    [InlineData("""{"dslVersion":1,"class":"Auftrag","columns":[{"column":"CN_NAME"}],"links":[],"sort":[]}""", "E010", "/columns/0/column")]
    [InlineData("""{"dslVersion":1,"class":"Auftrag","columns":[{"column":"CN_ID"}],"links":[],"sort":[],"limit":0}""", "E080", "/limit")]
    [InlineData("""{"dslVersion":1,"class":"Auftrag","columns":[{"column":"CN_ID"}],"links":[],"sort":[],"where":{"column":"CN_ID","op":"contains","value":"1"}}""", "E020", "/where/op")]
    [InlineData("""{"dslVersion":1,"class":"Auftrag","columns":[{"column":"CN_ID"}],"links":[],"sort":[],"where":{"column":"CN_ID","op":"in"}}""", "E021", "/where")]
    [InlineData("""{"dslVersion":1,"class":"Auftrag","columns":[{"column":"CN_ID"}],"links":[],"sort":[],"where":{"column":"CN_DATUM","op":"eq","value":"31.01.2024"}}""", "E021", "/where/value")]
    [InlineData("""{"dslVersion":1,"class":"Auftrag","columns":[{"column":"CN_ID"}],"links":[],"sort":[],"where":{"column":"CN_STATUS","op":"eq","value":"unbekannt"}}""", "E025", "/where/value")]
    [InlineData("""{"dslVersion":1,"class":"Auftrag","columns":[{"column":"CN_ID"}],"links":[],"sort":[{"column":"CN_DATUM"}]}""", "E060", "/sort/0")]
    [InlineData("""{"dslVersion":1,"class":"Auftrag","columns":[{"column":"CN_ID"}],"links":[],"sort":[],"where":{"all":[{"all":[{"all":[{"all":[{"all":[{"all":[{"all":[{"all":[{"all":[{"all":[{"column":"CN_ID","op":"eq","value":1}]}]}]}]}]}]}]}]}]}]}}""", "E100", "/where/all/0/all/0/all/0/all/0/all/0/all/0/all/0/all/0/all/0/all/0")]
    [InlineData("""{"dslVersion":1,"class":"Auftrag","columns":[{"column":"CN_ID"}],"links":[],"sort":[],"bogus":1}""", "E090", "/query/bogus")]
    public void InvalidQuery_ReportsErrorCodeAndPath(string json, string code, string path)
    {
        // Contains instead of Single, because the exception may list further errors beside the
        // expected one.
        var exception = Assert.Throws<LlmQueryValidationException>(() => Validate(json));
        Assert.Contains(exception.Errors, error => error.Code == code && error.Path == path);
    }
}
