/*
 * Lists the four kinds a toast can be: Success, Warning, Error, Info.
 */
using TalreRia.Core;

namespace TalreRia.App.Ui;

public enum ToastKind { Success, Warning, Error, Info }
