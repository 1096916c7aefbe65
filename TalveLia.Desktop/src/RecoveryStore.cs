/*
 * Keeps the state of one unfinished upload in a JSON file under the application data directory, so
 * it survives a restart. Save writes the state, Load reads and checks it, and Delete removes it.
 * Load returns null when no file exists and throws InvalidDataException when required fields are
 * missing or malformed.
 */
using System.IO;
using System.Text.Json;
using TalveLia.Core;

namespace TalveLia.Desktop;

public sealed record UploadRecoveryState(string Server, SessionContext Session, CompletionRecovery Completion);

/// <summary>Сведения о незавершённой загрузке сохраняются между запусками процесса.</summary>
public static class RecoveryStore
{
    private static string FilePath => Path.Combine(SecretStore.DataDirectory, "pending-upload.json");

    public static UploadRecoveryState? Load()
    {
        if (!File.Exists(FilePath)) return null;
        var value = JsonSerializer.Deserialize<UploadRecoveryState>(File.ReadAllText(FilePath));
        if (value?.Session is null || value.Completion is null)
            throw new InvalidDataException("Повреждены сведения о загрузке.");
        // The returned values are discarded; only the calls themselves matter here, before the
        // state is handed back.
        _ = ServerProfile.Parse(value.Server);
        _ = ServerProfile.Segment(value.Session.Cli);
        _ = ServerProfile.Segment(value.Session.SessionId);
        var completion = value.Completion;
        _ = ServerProfile.Segment(completion.UploadId);
        // Example: a 64-character hex hash with Size 1048576 passes, while a Size of 0 or anything
        // above 26214400 bytes (25 MiB) is rejected.
        if (completion.Sha256 is not { Length: 64 } || !completion.Sha256.All(char.IsAsciiHexDigit) || completion.Size is < 1 or > 25L * 1024 * 1024)
            throw new InvalidDataException("Повреждены сведения о загрузке.");
        return value;
    }

    public static void Save(UploadRecoveryState recovery)
    {
        Directory.CreateDirectory(SecretStore.DataDirectory);
        var tmp = FilePath + ".tmp";
        // Writing to a .tmp file first and then moving it over the target with overwrite means an
        // interrupted write leaves the previous file untouched.
        File.WriteAllText(tmp, JsonSerializer.Serialize(recovery));
        File.Move(tmp, FilePath, true);
    }

    public static void Delete()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }
}
