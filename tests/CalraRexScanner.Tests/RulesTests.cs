using System.Security.Cryptography;
using System.Text;
using CalraRex.Scanner.Core.Detection;
using CalraRex.Scanner.Core.Logging;
using CalraRex.Scanner.Core.Model;
using CalraRex.Scanner.Core.Update;
using Xunit;

namespace CalraRex.Scanner.Tests;

public class RulesTests
{
    [Theory]
    [InlineData(new[] { 60, 50 }, 80)]
    [InlineData(new[] { 70 }, 70)]
    [InlineData(new[] { 33, 33, 33 }, 69)]   // 100 - ceil(67^3 / 100^2) = 100 - 31
    [InlineData(new[] { 0, -5, 150 }, 100)]
    [InlineData(new int[0], 0)]
    public void Confidence_combines_weights_rounding_doubt_up(int[] weights, int expected) =>
        Assert.Equal(expected, ConfidenceCalculator.Combine(weights));

    [Theory]
    [InlineData(100, Severity.Info, FindingLevel.Informativo)]
    [InlineData(90, Severity.High, FindingLevel.Evidencia)]
    [InlineData(95, Severity.Medium, FindingLevel.Fuerte)]
    [InlineData(75, Severity.Critical, FindingLevel.Fuerte)]
    [InlineData(74, Severity.Critical, FindingLevel.Sospechoso)]
    public void Level_follows_confidence_and_severity(int confidence, Severity severity, FindingLevel expected) =>
        Assert.Equal(expected, ConfidenceCalculator.Level(confidence, severity));

    private const string Rule = """{"id":"r","target":"mod","indicators":[{"field":"name","op":"exists","weight":50}]}""";

    [Theory]
    [InlineData("""{"schema":2,"version":"1"}""", "Esquema")]
    [InlineData("""{"schema":1,"version":""}""", "versión")]
    [InlineData("""{"schema":1,"version":"1","rules":[""" + Rule + "," + Rule + "]}", "repetido")]
    [InlineData("""{"schema":1,"version":"1","rules":[{"id":"x","target":"gpu","indicators":[{"field":"name","op":"exists"}]}]}""", "objetivo desconocido")]
    [InlineData("""{"schema":1,"version":"1","rules":[{"id":"x","target":"mod","indicators":[]}]}""", "sin indicadores")]
    [InlineData("""{"schema":1,"version":"1","rules":[{"id":"x","target":"mod","min_confidence":0,"indicators":[{"field":"name","op":"exists"}]}]}""", "min_confidence")]
    [InlineData("""{"schema":1,"version":"1","rules":[{"id":"x","target":"mod","indicators":[{"field":"signer","op":"exists"}]}]}""", "no tiene el campo")]
    [InlineData("""{"schema":1,"version":"1","rules":[{"id":"x","target":"mod","indicators":[{"field":"name","op":"in"}]}]}""", "sin valores")]
    [InlineData("""{"schema":1,"version":"1","rules":[{"id":"x","target":"mod","indicators":[{"field":"name","op":"regex","pattern":"("}]}]}""", "")]
    [InlineData("""{"schema":1,"version":"1","benign_modules":[{"match":[{"field":"exists","op":"is","is":true}]}]}""", "no tiene el campo")]
    public void Invalid_rule_packs_are_refused(string json, string message)
    {
        var ex = Assert.ThrowsAny<ArgumentException>(() => Parse(json));
        Assert.Contains(message, ex.Message);
    }

    private static RulePack Parse(string json)
    {
        try { return RulePack.Parse(Encoding.UTF8.GetBytes(json)); }
        catch (InvalidDataException e) { throw new ArgumentException(e.Message, e); }
    }

    /// <summary>El paquete de fábrica con otra versión, firmado con la clave del backend de sustitución.</summary>
    internal static (byte[] Pack, byte[] Signature) SignedPack(string version)
    {
        var pack = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(EmbeddedRules.DefaultPackBytes())
            .Replace("\"version\": \"1.0.0\"", $"\"version\": \"{version}\""));
        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "rules-signing-key.pem")));
        return (pack, key.SignData(pack, HashAlgorithmName.SHA256));
    }

    [Theory]
    [InlineData("1.2.0", true, "1.2.0")]
    [InlineData("1.2.0", false, "1.0.0")]
    [InlineData("0.9.0", true, "1.0.0")]
    public void LoadBest_prefers_a_newer_cached_pack_only_when_it_verifies(string version, bool validSignature, string expected)
    {
        using var world = new TestWorld();
        var (pack, signature) = SignedPack(version);
        if (!validSignature) signature[5] ^= 0xFF;
        File.WriteAllBytes(Path.Combine(world.Root, "rules.json"), pack);
        File.WriteAllText(Path.Combine(world.Root, "rules.sig"), Convert.ToBase64String(signature));

        var rules = new RuleStore(world.Root, RuleStore.TryCreateVerifier(NullLog.Instance), NullLog.Instance).LoadBest();

        Assert.Equal(expected, rules.Pack.Version);
        Assert.Equal(expected == version ? "downloaded" : "embedded", rules.Source);
    }

    [Theory]
    [InlineData("1.10.0", "1.9.0", 1)]
    [InlineData("1.2", "1.2.0", 0)]
    [InlineData("1.0.0", "1.0.1", -1)]
    public void Versions_compare_part_by_part_as_numbers(string a, string b, int sign) =>
        Assert.Equal(sign, Math.Sign(VersionCompare.Compare(a, b)));
}
