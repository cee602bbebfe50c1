/*
 * Checks PostcardFile's two static gates directly, without a window: CanSave takes a page address,
 * a download address, a MIME type and a file name, and IsPngName takes a path. Each test gives one
 * accepted case first, then cases that each change one part of it.
 */
using Xunit;

public class PostcardFileTests
{
    private const string Page = "https://harbor-game.example/?client=windows";
    private const string Blob = "blob:https://harbor-game.example/0f8fad5b-d9cb-469f-a165-70867728950e";

    [Fact]
    public void CanSaveWantsTheOfficialPageABlobOfTheOfficialPrefixAndAGuidAPngTypeAndName()
    {
        // The MIME type is compared without regard to case.
        Assert.True(PostcardFile.CanSave(Page, Blob, "IMAGE/PNG", "card.png"));
        Assert.False(PostcardFile.CanSave("http://harbor-game.example/", Blob, "image/png", "card.png"));
        Assert.False(PostcardFile.CanSave("https://harbor-game.example.net/", Blob, "image/png", "card.png"));
        Assert.False(PostcardFile.CanSave("https://harbor-game.example:8443/", Blob, "image/png", "card.png"));
        // A user name before the host is enough to reject the page.
        Assert.False(PostcardFile.CanSave("https://guest@harbor-game.example/", Blob, "image/png", "card.png"));
        Assert.False(PostcardFile.CanSave(Page, Blob + "0", "image/png", "card.png"));
        Assert.False(PostcardFile.CanSave(Page, "blob:https://harbor-game.exampl3/0f8fad5b-d9cb-469f-a165-70867728950e", "image/png", "card.png"));
        // The blob path must be exactly a bare GUID, so an extra digit, a lookalike host or braces
        // around the GUID are each refused.
        Assert.False(PostcardFile.CanSave(Page, "blob:https://harbor-game.example/{0f8fad5b-d9cb-469f-a165-70867728950}", "image/png", "card.png"));
        Assert.False(PostcardFile.CanSave(Page, Blob, "image/jpeg", "card.png"));
        Assert.False(PostcardFile.CanSave(Page, Blob, "image/png", "card.jpg"));
    }

    [Fact]
    public void IsPngNameAllowsOnlyADriveColonAndNeedsANameBeforePng()
    {
        // The extension is matched without regard to case, and a colon is allowed only right after
        // the drive letter.
        Assert.True(PostcardFile.IsPngName(@"C:\Users\me\card.PNG"));
        Assert.False(PostcardFile.IsPngName("card.png:x"));
        Assert.False(PostcardFile.IsPngName(@"C:\card.png:x"));
        Assert.False(PostcardFile.IsPngName("/home/me/.png"));
        Assert.False(PostcardFile.IsPngName(" "));
    }
}
