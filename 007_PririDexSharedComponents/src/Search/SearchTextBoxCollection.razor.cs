/*
 * Keeps a list of search boxes, starting with one box that can add further boxes, and turns their
 * texts into a full-text query. Add and remove clicks from the boxes change the list and re-render
 * the view. GetFullTextQuery splits each box's text into words and quoted phrases and nests them
 * as conditions, one group per non-empty box.
 */
using PririDex.Common.Query;
using PririDex.SharedComponents.Core;

namespace PririDex.SharedComponents.Search;

public partial class SearchTextBoxCollection : SeltavanComponentBase
{
    List<SearchTextBox> _SearchBoxCollection = new List<SearchTextBox>();

    protected override async Task OnInitializedSafeAsync()
    {
        // The first box is added only when the list is empty, so initializing again does not add a
        // second one.
        if (_SearchBoxCollection.Count == 0)
        {
            _SearchBoxCollection.Add(new SearchTextBox());
            _SearchBoxCollection[0].AllowAdd = true;
        }
        await Task.CompletedTask;
    }

    public FullTextQuery GetFullTextQuery()
    {
        FullTextQuery query = new FullTextQuery();
        query.Conditions = new List<FullTextCondition>();

        for (int i = 0; i < _SearchBoxCollection.Count; i++)
        {
            string[] splitted = SplitStringWithQuotes(_SearchBoxCollection[i].Text);

            var SearchBox = new FullTextCondition();

            // Each box becomes an And-connected group whose children are its words, each marked
            // Or; for the text red car the group holds two Or conditions, red and car.
            SearchBox.Connector = FullTextConditionConnector.And;
            SearchBox.Conditions = new List<FullTextCondition>();

            for (int j = 0; j < splitted.Length; j++)
            {
                var SearchBoxCondition = new FullTextCondition();

                SearchBoxCondition.Connector = FullTextConditionConnector.Or;
                SearchBoxCondition.Word = splitted[j];

                SearchBox.Conditions.Add(SearchBoxCondition);
            }

            // A box whose text is empty or only whitespace yields no words and is left out of the
            // query.
            if (SearchBox.Conditions.Count > 0)
            {
                query.Conditions.Add(SearchBox);
            }
        }

        return query;
    }

    /// <summary>
    /// Splits on whitespace but keeps a quoted phrase as one token, quotes included: foo "bar baz"
    /// qux gives foo, "bar baz" and qux. Null or empty input gives an empty array.
    /// </summary>
    internal static string[] SplitStringWithQuotes(string input)
    {
        if (string.IsNullOrEmpty(input))
            return Array.Empty<string>();

        var result = new List<string>();
        int i = 0;

        while (i < input.Length)
        {
            // Überspringe führende Leerzeichen
            while (i < input.Length && char.IsWhiteSpace(input[i]))
                i++;

            if (i >= input.Length)
                break;

            if (input[i] == '"')
            {
                // Beginn eines Strings in Anführungszeichen
                int startQuote = i;
                i++; // Anführungszeichen überspringen
                int endQuote = input.IndexOf('"', i);

                if (endQuote >= 0)
                {
                    string quoted = input.Substring(startQuote, endQuote - startQuote + 1);
                    result.Add(quoted);
                    i = endQuote + 1;
                }
                else
                {
                    // Kein schließendes Anführungszeichen gefunden → behandle als normales Wort
                    int start = startQuote;
                    // For an unclosed quote such as "abc def, the tokens are "abc and def, and the
                    // quote stays on the first token.
                    while (i < input.Length && !char.IsWhiteSpace(input[i]))
                        i++;
                    string word = input.Substring(start, i - start);
                    result.Add(word);
                }
            }
            else
            {
                // Normales Wort bis zum nächsten Leerzeichen
                int start = i;
                while (i < input.Length && !char.IsWhiteSpace(input[i]))
                    i++;
                string word = input.Substring(start, i - start);
                result.Add(word);
            }
        }

        return result.ToArray();
    }

    async Task OnAddTextBox_Clicked(SearchTextBox obj)
    {
        var newSearchTextBox = new SearchTextBox();
        // Boxes added later show the remove action instead of the add action.
        newSearchTextBox.AllowAdd = false;
        _SearchBoxCollection.Add(newSearchTextBox);

        // Update the view
        await InvokeAsync(StateHasChanged);
    }

    async Task OnRemoveTextBox_Clicked(SearchTextBox obj)
    {
        for (int i = 0; i < _SearchBoxCollection.Count; i++)
        {
            // Boxes are matched by Id, and only the first match is removed.
            if (_SearchBoxCollection[i].Id == obj.Id)
            {
                _SearchBoxCollection.RemoveAt(i);
                break;
            }
        }

        // Update the view
        await InvokeAsync(StateHasChanged);
    }
}
