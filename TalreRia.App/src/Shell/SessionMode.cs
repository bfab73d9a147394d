namespace TalreRia.App.Shell;

/// <summary>What a session does.</summary>
internal enum SessionMode { Sign, ToPdf }
