using TalreRia.Core;
using TalreRia.Core.Detection;

namespace TalreRia.Tests.Helpers;

/// <summary>The signer the tests sign as: Jan Kowalski for Acme Trading sp. z o.o.</summary>
internal static class TestProfile
{
    /// <summary>The profile; with <paramref name="image"/>, a signature PNG is written there and named in it.</summary>
    public static SignerProfile Acme(string? image = null) => new()
    {
        Company = "Acme Trading sp. z o.o.",
        CompanyNames = CompanyNames.Expand("Acme Trading sp. z o.o."),
        Signatory = new TeamMember { Name = "Jan Kowalski" },
        SignatureImagePath = image is null ? null : Signature(image),
    };

    /// <summary>Writes a 60×20 signature PNG, one dark stroke across the middle, and returns its path.</summary>
    public static string Signature(string path)
    {
        var rgba = new byte[60 * 20 * 4];
        for (int i = 0; i < rgba.Length; i += 4) rgba[i + 3] = (byte)(i / 4 / 60 == 10 ? 255 : 0);
        File.WriteAllBytes(path, new SignatureImage(60, 20, rgba).ToPng());
        return path;
    }

    /// <summary>A set-up profile folder: <paramref name="profile"/> (<see cref="Acme"/> by default) as profile.json, signature.png beside it.</summary>
    public static void SetUp(string home, SignerProfile? profile = null)
    {
        (profile ?? Acme()).Save(Path.Combine(home, "profile.json"));
        Signature(Path.Combine(home, "signature.png"));
    }
}
