using TalreRia.Core;

namespace TalreRia.App;

/// <summary>
/// The texts of the program's own start-up and error path (Program, ErrorLog), resolved on each
/// read like <see cref="T"/>.
/// </summary>
internal static class UiStrings
{
    /// <summary>
    /// Localizer.Pick gets its four texts in the order English, Ukrainian, Russian, Polish, the
    /// same order in every member. The command is inserted as typed.
    /// </summary>
    public static string UnknownCommand(string command) => Localizer.Pick(
        $"Unknown command or file: {command}\n\nTalreRia sign <files>, topdf <files>, preview <file>, settings, setup, uninstall, update.",
        $"Невідома команда або файл: {command}\n\nTalreRia sign <файли>, topdf <файли>, preview <файл>, settings, setup, uninstall, update.",
        $"Неизвестная команда или файл: {command}\n\nTalreRia sign <файлы>, topdf <файлы>, preview <файл>, settings, setup, uninstall, update.",
        $"Nieznane polecenie lub plik: {command}\n\nTalreRia sign <pliki>, topdf <pliki>, preview <plik>, settings, setup, uninstall, update.");

    public static string UnexpectedError(string message, string logPath) => Localizer.Pick(
        $"Something went wrong: {message}\n\nThe details are in {logPath}.",
        $"Щось пішло не так: {message}\n\nПодробиці — у файлі {logPath}.",
        $"Что-то пошло не так: {message}\n\nПодробности — в файле {logPath}.",
        $"Coś poszło nie tak: {message}\n\nSzczegóły są w pliku {logPath}.");

    /// <summary>
    /// A property, not a field, so each read picks the text for the language current at that
    /// moment.
    /// </summary>
    public static string ErrorTitle => Localizer.Pick("TalreRia: error", "TalreRia: помилка", "TalreRia: ошибка", "TalreRia: błąd");
}
