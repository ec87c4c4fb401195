/*
 * Checks the KOT and bill HTML built by PrintHandler. It checks that markup in order fields comes
 * out entity-escaped, and that KOT item lines survive quantities that are not integers.
 */
using System.Text.Json;
using Xunit;

namespace BrinoNix.Tests;

public class PrintHandlerTests
{
    /// <summary>
    /// The handler is built with a null dependency, and one instance is shared by every test here,
    /// because only the HTML generators are called.
    /// </summary>
    private static readonly PrintHandler Handler = new(null!);

    private static JsonElement Json(string json) => JsonSerializer.Deserialize<JsonElement>(json);

    [Fact]
    public void OrderTextIsWrittenIntoThePrintPagesAsTextNotMarkup()
    {
        // Both the customer notes and the item name hold HTML tags. The tests expect the item line
        // in both pages and the notes only in the KOT.
        var order = Json("{\"customer_notes\":\"<img src=x onerror=alert(1)>\",\"items\":[{\"name\":\"Fish & <b>Chips</b>\",\"quantity\":2}]}");

        foreach (var html in new[] { Handler.GenerateKOTHtml(order), Handler.GenerateBillHtml(order) })
        {
            Assert.DoesNotContain("<b>", html);
            Assert.DoesNotContain("<img", html);
            Assert.Contains("2x Fish &amp; &lt;b&gt;Chips&lt;/b&gt;", html);
        }
        Assert.Contains("&lt;img src=x onerror=alert(1)&gt;", Handler.GenerateKOTHtml(order));
    }

    [Fact]
    public void KotWithAFractionalOrTextQuantityStillPrintsItsItems()
    {
        // The test expects the 1.5 quantity to print as 1x. For the string quantity "2" it checks
        // only that the item still appears.
        var html = Handler.GenerateKOTHtml(Json("{\"items\":[{\"name\":\"Tea\",\"quantity\":1.5},{\"name\":\"Coffee\",\"quantity\":\"2\"}]}"));

        Assert.Contains("1x Tea", html);
        Assert.Contains("Coffee", html);
    }
}
