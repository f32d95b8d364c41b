using Eto.Drawing;
using Eto.Forms;

namespace ZenriLio.UI;

// Centered "Need help?" touchpoint that opens the public setup
// guide. Rendered as a hyperlink using the platform's default
// link styling (system accent, underlined on hover).
internal static class HelpLink
{
    private const string Url = "https://help.example/articles/rhino-integration";

    /// <summary>
    /// Builds a new control on each call, because an Eto control can have only one parent.
    /// </summary>
    public static Control Create()
    {
        var link = new LinkButton
        {
            Text = "ZenriLio integration help",
            TextColor = Color.FromArgb(0x25, 0x63, 0xEB),
        };
        // Hands the URL to the platform, which opens it outside Rhino.
        link.Click += (_, _) => Application.Instance.Open(Url);

        return new StackLayout
        {
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Items = { link },
        };
    }
}
