/*
 * Checks how replacement entries are applied to text, and how they are parsed from and formatted
 * to their text form.
 */
using Diktat.Text;

namespace Diktat.Tests;

public class PersonalDictionaryTests
{
    static Replacement R(string from, string to) => new() { From = from, To = to };

    [Fact]
    public void ApplyReplacesWholeWordsLongestFirstIgnoringCase()
    {
        var entries = new[] { R("york", "Y"), R("new york", "NYC"), R("cost", "$0") };
        // "New   York" matches "new york" despite the extra spaces, and the longer entry wins over
        // "york". "newyorker" is left alone because it is not a whole word, and "$0" is inserted
        // literally.
        Assert.Equal("NYC and Y, newyorker: $0", PersonalDictionary.Apply("New   York and york, newyorker: COST", entries));
    }

    [Fact]
    public void ParseReadsEachArrowAndSkipsCommentsAndLeadingSeparators()
    {
        // The line that starts with a separator has no source, so it is skipped; only the first
        // arrow splits a line, so "f=g" stays whole.
        var list = PersonalDictionary.Parse("# comment\n= orphan\na → b\nc => d\ne -> f=g\nh = i\n\n");
        Assert.Equal(["a:b", "c:d", "e:f=g", "h:i"], list.Select(r => r.From + ":" + r.To));
        var again = PersonalDictionary.Parse(PersonalDictionary.Format(list));
        Assert.Equal(list.Select(r => (r.From, r.To)), again.Select(r => (r.From, r.To)));
    }
}
