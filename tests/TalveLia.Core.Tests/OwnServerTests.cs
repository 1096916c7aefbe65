/*
 * Checks two parts of the own-server install: OwnServerValidation reports the first problem in a
 * request, and InstallLineParser maps installer output lines to events, log lines or a result-file
 * path. Each validation row starts from a valid request and changes exactly one field. The parser
 * cases pair a raw line and its stream with the expected record.
 */
using TalveLia.Core.OwnServer;
using Xunit;

namespace TalveLia.Core.Tests;

public class OwnServerTests
{
    /// <summary>
    /// The first row changes nothing, so the defaults must validate cleanly; every other row names
    /// one field and the expected opening of the error message.
    /// </summary>
    [Theory]
    [InlineData(null, null, null)]
    [InlineData("host", "bad host", "Укажите адрес")]
    [InlineData("port", "0", "Порт SSH")]
    [InlineData("user", "a b", "Укажите имя")]
    [InlineData("company", "  ", "Укажите назв")]
    [InlineData("company", "long", "Название компании слишком")]
    [InlineData("company", "ООО \"Рога\"", "Название компании не")]
    [InlineData("domain", "term.example.com", null)]
    [InlineData("domain", "10.0.0.1", "Укажите домен")]
    [InlineData("email", "a@b", "Почта")]
    [InlineData("password", "", "Введите пароль")]
    [InlineData("key", "0", "Укажите приват")]
    [InlineData("key", "65537", "Файл ключа")]
    public void ValidateReportsFirstProblem(string? field, string? value, string? expected)
    {
        // The "password" row uses an empty password. The "key" row parses its value as the key
        // file's byte length, so "0" gives an empty key and "65537" a key the validator rejects
        // with the key-file message.
        SshAuth auth = field switch
        {
            "password" => new SshAuth.Password([]),
            "key" => new SshAuth.Key(new byte[int.Parse(value!)], []),
            _ => new SshAuth.Password(['p']),
        };
        // Or returns the row's value for the named field and the fallback otherwise; the "long"
        // marker becomes 101 'x' characters, which exercises the company-name length check.
        string Or(string name, string fallback) => field == name ? (value == "long" ? new string('x', 101) : value!) : fallback;
        // Only domain rows use Domain mode. Every other row uses Sslip with an empty domain and
        // email, so those blanks must pass in Sslip mode. The request is disposable, hence
        // `using`.
        using var request = new OwnServerRequest(Or("host", "203.0.113.5"), int.Parse(Or("port", "22")), Or("user", "root"), auth,
            Or("company", "ACME"), field == "domain" ? OwnServerHttpsMode.Domain : OwnServerHttpsMode.Sslip, Or("domain", ""), Or("email", ""));
        var error = OwnServerValidation.Validate(request);
        // A prefix match lets each row name only the start of the message.
        if (expected is null) Assert.Null(error); else Assert.StartsWith(expected, error);
    }

    [Fact]
    public void InstallLineParserReadsGrammarOnlyFromStdout()
    {
        // In the cases below, trailing CRLF and spaces are trimmed and a step past its total (8/7)
        // falls back to a plain log. A WARN line is reworded into a log, and grammar on stderr is
        // never parsed. A 2500-character line is cut to MaxLine.
        static ParsedLine Log(string line) => new ParsedLine.Event(new InstallEvent.Log(line));
        (string Line, bool Stdout, ParsedLine Expected)[] cases =
        [
            ("APLO-STEP 3/7 fetch Downloading\r\n", true, new ParsedLine.Event(new InstallEvent.Step(3, 7, "fetch", "Downloading"))),
            ("APLO-STEP 8/7 fetch", true, Log("APLO-STEP 8/7 fetch")),
            ("APLO-ERROR disk_full No space ", true, new ParsedLine.Event(new InstallEvent.Failed("disk_full", "No space"))),
            ("APLO-WARN dns  slow", true, Log("Предупреждение (dns): slow")),
            ("APLO-RESULT-FILE /tmp/r.json ", true, new ParsedLine.ResultFile("/tmp/r.json")),
            ("APLO-STEP 1/2 sudo", false, Log("APLO-STEP 1/2 sudo")),
            (new string('x', 2500), true, Log(new string('x', InstallLineParser.MaxLine))),
        ];
        // Record equality lets each parsed value be compared whole with its expected case.
        foreach (var (line, stdout, expected) in cases) Assert.Equal(expected, InstallLineParser.Parse(line, stdout));
    }
}
