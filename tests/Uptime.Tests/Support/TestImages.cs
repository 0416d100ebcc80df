namespace Uptime.Tests.Support;

/// <summary>A 1x1 PNG the tests publish, apply and decode.</summary>
public static class TestImages
{
    public static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

    /// <summary>Writes the PNG under the test folder and returns its path.</summary>
    public static string Write(string name)
    {
        var path = Path.Combine(TestEnvironment.Root, name);
        File.WriteAllBytes(path, Png);
        return path;
    }
}
