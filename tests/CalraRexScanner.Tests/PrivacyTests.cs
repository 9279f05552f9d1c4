using CalraRex.Scanner.Core.Platform;
using CalraRex.Scanner.Core.Privacy;
using Xunit;

namespace CalraRex.Scanner.Tests;

public class PrivacyTests
{
    [Theory]
    [InlineData(new[] { "--accessToken=abc" }, new[] { "--accessToken=<borrado>" })]
    [InlineData(new[] { "--session", "abc", "--width", "854" }, new[] { "--session", "<borrado>", "--width", "854" })]
    [InlineData(new[] { "-DmyAuthToken=abc" }, new[] { "-DmyAuthToken=<borrado>" })]
    [InlineData(new[] { "--uuid", "0123456789abcdef0123456789abcdef" }, new[] { "--uuid", "0123456789abcdef0123456789abcdef" })]
    [InlineData(new[] { "{\"t\":\"eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiIxMjM0NTY3ODkwIn0.abcdefghijk\"}" }, new[] { "{\"t\":\"<borrado>\"}" })]
    [InlineData(new[] { "/cache/0123456789abcdef0123456789abcdef" }, new[] { "/cache/0123456789abcdef0123456789abcdef" })]
    public void Redactor_removes_secrets_and_keeps_the_rest(string[] args, string[] expected) =>
        Assert.Equal(expected, CommandLineRedactor.Redact(args));

    private static readonly PathAnonymizer Anonymizer = PathAnonymizer.ForCurrentUser(new KnownFolders(
        @"C:\Users\Marcelo", @"C:\Users\Marcelo\AppData\Roaming", @"C:\Users\Marcelo\AppData\Local", @"C:\Users\Marcelo\AppData\Local\Temp",
        @"C:\Users\Marcelo\Downloads", @"C:\Users\Marcelo\Desktop", @"C:\Program Files", @"C:\Program Files (x86)", @"C:\ProgramData", @"C:\Windows"));

    [Theory]
    [InlineData(@"C:\Users\Marcelo\AppData\Roaming\.minecraft\mods", @"%APPDATA%\.minecraft\mods")]
    [InlineData(@"c:/users/marcelo/Desktop/x.jar", @"%DESKTOP%\x.jar")]
    [InlineData(@"D:\Juegos\Users\Ana\a.jar", @"D:\Juegos\Users\Ana\a.jar")]
    [InlineData(@"D:\Users\Ana\x\Marcelo.jar", @"%OTHERUSER%\x\%USERNAME%.jar")]
    public void Anonymizer_replaces_user_folders_longest_first(string path, string expected) =>
        Assert.Equal(expected, Anonymizer.Anonymize(path));

    [Fact]
    public void Anonymizer_replaces_paths_inside_text_keeping_their_separator() =>
        Assert.Equal("--gameDir %APPDATA%/.minecraft;%TEMP%\\n.dll",
            Anonymizer.AnonymizeText(@"--gameDir C:/Users/Marcelo/AppData/Roaming/.minecraft;C:\Users\Marcelo\AppData\Local\Temp\n.dll"));
}
