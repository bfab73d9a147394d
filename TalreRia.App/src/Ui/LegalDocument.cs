/*
 * Lists the two legal documents the app names: Eula and Privacy.
 */
using TalreRia.Core;

namespace TalreRia.App.Ui;

internal enum LegalDocument { Eula, Privacy }
