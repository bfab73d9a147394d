using TalreRia.Update;

namespace TalreRia.App.Shell;

internal sealed record UpdateOutcome(UpdateResult Result, string Message, string? Version = null);
