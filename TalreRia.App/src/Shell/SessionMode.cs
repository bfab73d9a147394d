namespace TalreRia.App.Shell;

/// <summary>セッションで行う操作。</summary>
internal enum SessionMode { Sign, ToPdf }
