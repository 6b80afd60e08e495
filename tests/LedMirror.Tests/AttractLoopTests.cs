/*
 * Checks that the attract loop's welcome drawing includes the invite text only when asked, using a
 * fake measurer of 50 units per character.
 */
namespace LedMirror.Tests;

public class AttractLoopTests
{
    static List<string> Texts(bool invite) =>
        AttractLoop.Draw(12.3, 1280, 800, 1, (text, _) => text.Length * 50f, "Festa da Ana", invite).OfType<TextMark>().Select(t => t.Text).ToList();

    [Fact]
    public void WelcomeScreenShowsTheInviteOnlyWhenAsked()
    {
        Assert.Contains(AttractLoop.Invite, Texts(true));
        Assert.Equal(new[] { "Festa da Ana" }, Texts(false));
    }
}
