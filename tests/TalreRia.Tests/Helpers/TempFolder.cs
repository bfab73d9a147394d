namespace TalreRia.Tests.Helpers;

/// <summary>A test's own temp folder, with a profile folder <see cref="Home"/> in it; deleted after the test.</summary>
public abstract class TempFolder : IDisposable
{
    protected readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "talreria-" + Guid.NewGuid().ToString("N"))).FullName;

    protected string Home => Path.Combine(_dir, "home");

    protected string P(string name) => Path.Combine(_dir, name);

    public virtual void Dispose() => Directory.Delete(_dir, true);
}
