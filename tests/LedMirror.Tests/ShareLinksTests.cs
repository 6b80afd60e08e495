/*
 * ShareLinks.Url makes a link only from "/a/" or "/p/" followed by exactly 64 lowercase hex
 * digits; any other path, or null, gives null.
 */
namespace LedMirror.Tests;

public class ShareLinksTests
{
    const string Hex = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    /// <summary>
    /// Refused: another letter, 65 digits, capitals, a non-hex last digit, no leading slash, no
    /// slash after the letter.
    /// </summary>
    [Theory]
    [InlineData("/a/" + Hex, "https://share.example/a/" + Hex)]
    [InlineData("/p/" + Hex, "https://share.example/p/" + Hex)]
    [InlineData("/x/" + Hex, null)]
    [InlineData("/a/" + Hex + "0", null)]
    [InlineData("/a/0123456789ABCDEF0123456789abcdef0123456789abcdef0123456789abcdef", null)]
    [InlineData("/a/0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdeg", null)]
    [InlineData("xa/" + Hex, null)]
    [InlineData("/aa" + Hex, null)]
    [InlineData(null, null)]
    public void OnlyAPhotoOrAlbumPathOf64LowercaseHexMakesALink(string? path, string? url) => Assert.Equal(url, ShareLinks.Url(path));
}
