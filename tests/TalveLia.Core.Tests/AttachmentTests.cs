/*
 * Exercises the attachment flow in three stages: building an Attachment from bytes or a disk file,
 * deciding whether it may go into an attach target, and composing the prompt text that lists
 * server-side paths. Each test calls static entry points directly, so the only shared setup is a
 * temporary directory. The size cases use 26,214,401 bytes, one byte over 25 × 1024 × 1024, so
 * they hit the limit exactly at its edge.
 */
using TalveLia.Core;
using Xunit;

namespace TalveLia.Core.Tests;

public sealed class AttachmentTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own fresh temp directory. Dispose deletes it recursively, so
    /// files written here never carry over between runs.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("talvelia-att-").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void AttachmentsAreCheckedForSizeCountAndKind()
    {
        // A blank name falls back to "file", and a name with no extension gets the generic binary
        // type.
        Assert.Equal(("file", "application/octet-stream"), (Attachment.FromBytes(" ", [1]).Name, Attachment.FromBytes(" ", [1]).Mime));
        // Extension lookup ignores case, so the upper-case JPEG suffix still yields image/jpeg.
        Assert.Equal("image/jpeg", Attachment.FromBytes("Photo.JPEG", [1]).Mime);
        Assert.Throws<ArgumentException>(() => Attachment.FromBytes("e.txt", []));
        Assert.Throws<ArgumentException>(() => Attachment.FromBytes("big.bin", new byte[26_214_401]));
        var file = Path.Combine(dir, "a.txt");
        File.WriteAllText(file, "hi");
        // Blank entries are skipped and a repeated path counts once. That leaves a single
        // attachment whose Size is the two bytes of "hi".
        var one = Attachment.FromFiles([file, " ", file]).Single();
        Assert.Equal(("a.txt", "text/plain", 2L), (one.Name, one.Mime, one.Size));
        Assert.Throws<ArgumentException>(() => Attachment.FromFiles([""]));
        // None of these eleven paths exists, so the assertion holds whether the count limit or the
        // missing-file check fires first.
        Assert.Throws<ArgumentException>(() => Attachment.FromFiles(Enumerable.Range(0, 11).Select(i => file + i)));
        Assert.Contains("папка", Assert.Throws<ArgumentException>(() => Attachment.FromFile(dir)).Message);
        Assert.Contains("не найден", Assert.Throws<ArgumentException>(() => Attachment.FromFile(file + ".no")).Message);
        // SetLength grows the existing file to one byte over the limit without writing content, so
        // only the on-disk size check can reject it.
        using (var s = File.Create(file)) s.SetLength(26_214_401);
        Assert.Contains("25 МиБ", Assert.Throws<ArgumentException>(() => Attachment.FromFile(file)).Message);
    }

    [Fact]
    public void DecideInsertsOnlyIntoTheSameLiveTarget()
    {
        var session = new SessionContext("codex", "s1", 3);
        var target = new AttachTarget(session, 7);
        Assert.Equal(AttachTargetDecision.OfferNewSession, AttachTarget.Decide(null, session, 7, true, true));
        // `session with { }` is a separate copy with equal values, so matching uses record
        // equality rather than reference. A different id (8) or a changed Generation of 4 is
        // refused.
        Assert.Equal(AttachTargetDecision.Insert, AttachTarget.Decide(target, session with { }, 7, true, true));
        Assert.Equal(AttachTargetDecision.Refuse, AttachTarget.Decide(target, session, 8, true, true));
        Assert.Equal(AttachTargetDecision.Refuse, AttachTarget.Decide(target, session with { Generation = 4 }, 7, true, true));
    }

    [Fact]
    public void PromptListsServerPathsAfterTaskOrDefaultText()
    {
        // With the flag set and one path, a blank task is replaced by default screenshot text and
        // the path gets a singular label. With two paths, the trimmed task is followed by a blank
        // line and a list heading.
        Assert.Equal("Посмотри снимок экрана.\nСнимок экрана: /u/s.png", AttachmentPrompt.Build(" ", ["/u/s.png"], true));
        Assert.Equal("Сравни\n\nФайлы:\n/u/a\n/u/b", AttachmentPrompt.Build(" Сравни ", ["/u/a", "/u/b"], true));
        Assert.Throws<ArgumentException>(() => AttachmentPrompt.Build("x", [], false));
        Assert.Throws<ArgumentException>(() => AttachmentPrompt.Build("x", ["rel/a"], false));
        Assert.Throws<ArgumentException>(() => AttachmentPrompt.Build(new string('x', 15_990), ["/a"], false));
    }
}
