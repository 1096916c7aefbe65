using TalveLia.Core.OwnServer;
using Xunit;

namespace TalveLia.Core.Tests;

public class OwnServerTests
{
    [Theory]
    [InlineData(null, null, null)]
    [InlineData("host", "bad host", "Укажите адрес или IP сервера")]
    [InlineData("port", "0", "Порт SSH должен быть от 1 до 65535")]
    [InlineData("user", "a b", "Укажите имя пользователя SSH")]
    [InlineData("company", "  ", "Укажите название компании")]
    [InlineData("company", "x", "Название компании слишком длинное (до 100 символов)")]
    [InlineData("company", "ООО \"Рога\"", "Название компании не должно содержать кавычек \" и управляющих символов")]
    [InlineData("domain", "term.example.com", null)]
    [InlineData("domain", "10.0.0.1", "Укажите доменное имя сервера, например term.example.com")]
    [InlineData("email", "a@b", "Почта для Let's Encrypt указана неверно")]
    [InlineData("email", "ops@example.com", null)]
    [InlineData("password", "", "Введите пароль SSH")]
    [InlineData("key", "0", "Укажите приватный ключ")]
    [InlineData("key", "65537", "Файл ключа слишком большой (допустимо до 64 КиБ)")]
    [InlineData("key", "65536", null)]
    public void ValidateReportsFirstProblem(string? field, string? value, string? expected)
    {
        SshAuth auth = field switch
        {
            "password" => new SshAuth.Password([]),
            "key" => new SshAuth.Key(new byte[int.Parse(value!)], []),
            _ => new SshAuth.Password("pw".ToCharArray()),
        };
        using var request = new OwnServerRequest(
            field == "host" ? value! : "203.0.113.5", field == "port" ? int.Parse(value!) : 22,
            field == "user" ? value! : "root", auth,
            field == "company" ? (value == "x" ? new string('x', 101) : value!) : "ACME",
            field == "domain" ? OwnServerHttpsMode.Domain : OwnServerHttpsMode.Sslip,
            field == "domain" ? value! : "", field == "email" ? value! : "");
        Assert.Equal(expected, OwnServerValidation.Validate(request));
    }

    [Fact]
    public void InstallLineParserReadsGrammarOnlyFromStdout()
    {
        (string Line, bool Stdout, ParsedLine Expected)[] cases =
        [
            ("APLO-STEP 3/7 fetch Downloading\r\n", true, new ParsedLine.Event(new InstallEvent.Step(3, 7, "fetch", "Downloading"))),
            ("APLO-STEP 8/7 fetch", true, new ParsedLine.Event(new InstallEvent.Log("APLO-STEP 8/7 fetch"))),
            ("APLO-STEP 0/7 fetch", true, new ParsedLine.Event(new InstallEvent.Log("APLO-STEP 0/7 fetch"))),
            ("APLO-ERROR disk_full No space ", true, new ParsedLine.Event(new InstallEvent.Failed("disk_full", "No space"))),
            ("APLO-WARN dns  slow", true, new ParsedLine.Event(new InstallEvent.Log("Предупреждение (dns): slow"))),
            ("APLO-RESULT-FILE /tmp/r.json ", true, new ParsedLine.ResultFile("/tmp/r.json")),
            ("APLO-STEP 1/2 sudo", false, new ParsedLine.Event(new InstallEvent.Log("APLO-STEP 1/2 sudo"))),
            (new string('x', 2500), true, new ParsedLine.Event(new InstallEvent.Log(new string('x', InstallLineParser.MaxLine)))),
        ];
        foreach (var (line, stdout, expected) in cases) Assert.Equal(expected, InstallLineParser.Parse(line, stdout));
    }
}
