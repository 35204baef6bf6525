/*
 * Runs text and file clipboard exchange end to end over a ClipPair, inside a temporary folder for
 * each test. Tests wait with Poll.Until for a clipboard or the Manager's notices to change.
 * TestClipboard.Copy acts as a user's copy, so each test starts a transfer by copying on one side
 * and checks what the other side ends up holding.
 */
using NorroFen.Clipboard;

namespace NorroFen.Tests;

public class ClipboardTests : IDisposable
{
    /// <summary>
    /// xUnit builds an instance per test, so each test gets its own folder, and Dispose deletes it
    /// with everything staged inside.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("norrofen-clip-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private string MakeFile(string name, string text)
    {
        // Source files go in a files folder, apart from the in and out staging folders the
        // assertions check.
        string path = Path.Combine(Directory.CreateDirectory(Path.Combine(_root, "files")).FullName, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task TextTravelsBothWays()
    {
        await using var pair = new ClipPair(_root);
        await pair.StartAsync();

        pair.ManagerClip.Copy(ClipboardSnapshot.OfText("관리자에서"));
        await Poll.Until(() => pair.AgentClip.Content.Text == "관리자에서");
        pair.AgentClip.Copy(ClipboardSnapshot.OfText("from agent"));
        await Poll.Until(() => pair.ManagerClip.Content.Text == "from agent");
    }

    [Fact]
    public async Task FilesCopiedOnAgentAreFetchedToManager()
    {
        await using var pair = new ClipPair(_root);
        await pair.StartAsync();

        pair.AgentClip.Copy(ClipboardSnapshot.OfFiles([MakeFile("a.txt", "agent file")]));
        await Poll.Until(() => pair.ManagerClip.Content.Kind == ClipboardContentKind.Files);
        string fetched = Assert.Single(pair.ManagerClip.Content.Files);
        Assert.Equal(("a.txt", "agent file"), (Path.GetFileName(fetched), File.ReadAllText(fetched)));
        // The fetched file lands in the Manager's staging folder under in, not at the agent's
        // source path.
        Assert.StartsWith(Path.Combine(_root, "in"), fetched);
    }

    [Fact]
    public async Task FilesPastedFromManagerAreUploadedToAgent()
    {
        await using var pair = new ClipPair(_root);
        await pair.StartAsync();

        // The assertions below run without polling, so the upload has finished by the time
        // PasteFilesAsync returns Ready.
        var outcome = await pair.Manager.PasteFilesAsync([MakeFile("b.txt", "manager file")]);
        Assert.True(outcome.Ready, outcome.Message);
        string put = Assert.Single(pair.AgentClip.Content.Files);
        Assert.Equal(("b.txt", "manager file"), (Path.GetFileName(put), File.ReadAllText(put)));
        Assert.StartsWith(Path.Combine(_root, "out"), put);
    }

    [Fact]
    public async Task TextOverTheLimitIsNotSentEitherWay()
    {
        // Both texts below are longer than 8 bytes in UTF-8, so neither side may send its text.
        await using var pair = new ClipPair(_root, new ClipboardLimits { MaxTextBytes = 8 });
        await pair.StartAsync();

        pair.AgentClip.Copy(ClipboardSnapshot.OfText("너무 긴 원격 텍스트"));
        await Poll.Until(() => pair.Notices.Any(n => n.Text.StartsWith("원격에서 복사한 텍스트가 너무 커서")));
        pair.ManagerClip.Copy(ClipboardSnapshot.OfText("too long local text"));
        await Poll.Until(() => pair.Notices.Any(n => n.Text.StartsWith("복사한 텍스트가 너무 커서")));

        // Each clipboard keeps its own text: nothing was sent, and the local content was not
        // removed.
        Assert.Equal("too long local text", pair.ManagerClip.Content.Text);
        Assert.Equal("너무 긴 원격 텍스트", pair.AgentClip.Content.Text);
    }

    [Fact]
    public async Task TextWhoseLocalWriteFailedIsStillSentWhenCopiedHere()
    {
        await using var pair = new ClipPair(_root);
        await pair.StartAsync();
        // The next write into the Manager's clipboard fails, so the agent's text never lands there
        // and a warning notice follows.
        pair.ManagerClip.FailWrites = 1;

        pair.AgentClip.Copy(ClipboardSnapshot.OfText("same"));
        await Poll.Until(() => pair.Notices.Any(n => n.Kind == ClipNoticeKind.Warning));
        pair.AgentClip.Copy(ClipboardSnapshot.OfText(string.Empty)); // emptied on the agent, which sends nothing
        pair.ManagerClip.Copy(ClipboardSnapshot.OfText("same"));
        // The Manager's copy of the same text still reaches the agent, even though that text came
        // from the agent and the write of it here failed.
        await Poll.Until(() => pair.AgentClip.Content.Text == "same");
    }
}
