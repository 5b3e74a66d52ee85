/*
 * View query response holding a dialog class, query XML, view settings, sub-query XML, a table
 * list and condition fields.
 */
using PririDex.Common.Objects;
using PririDex.Common.Objects.Query;
using Exception = PririDex.Common.Logging.Exception;

namespace PririDex.Common.Requests;

public class GetViewQueryResponse
{
    public string? DialogClass { get; set; }
    public string? QueryXml { get; set; }

    public string? ViewSettings { get; set; }

    public List<string?>? SubQueryXml { get; set; }

    public TableList? TableList { get; set; }

    public List<string>? ConditionFields { get; set; }

    /// <summary>
    /// New SubQueryXml and ConditionFields lists and a cloned TableList mean that editing the
    /// copy's lists leaves the source unchanged.
    /// </summary>
    public GetViewQueryResponse Clone()
    {
        return new GetViewQueryResponse
        {
            DialogClass = DialogClass,
            QueryXml = QueryXml,
            ViewSettings = ViewSettings,
            SubQueryXml = SubQueryXml?.ToList(),
            TableList = TableList?.Clone(),
            ConditionFields = ConditionFields?.ToList()
        };
    }
}
