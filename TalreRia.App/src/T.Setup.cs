using TalreRia.Core;

namespace TalreRia.App;

/// <summary>The texts of the setup and settings window and of the uninstall dialog.</summary>
internal static partial class T
{
    // ----------------------------- Setup and settings -----------------------------

    public static string SetupTitle => Localizer.Pick(
        "Set up TalreRia", "Налаштування TalreRia", "Установка TalreRia", "Konfiguracja TalreRia");

    /// <summary>
    /// SetupTitle, SettingsTitle, SetupIntro and SettingsIntro come in pairs for the one window the
    /// summary names. Each argument list follows the order every Pick call here uses: English,
    /// Ukrainian, Russian, Polish. A new text must keep that order.
    /// </summary>
    public static string SettingsTitle => Localizer.Pick(
        "TalreRia settings", "Параметри TalreRia", "Настройки TalreRia", "Ustawienia TalreRia");

    public static string SetupIntro => Localizer.Pick(
        "Tell TalreRia who signs and with what. Everything here can be changed later in the settings.",
        "Вкажіть, хто підписує і чим. Усе це можна змінити пізніше в параметрах.",
        "Укажите, кто подписывает и чем. Всё это можно изменить позже в настройках.",
        "Podaj, kto podpisuje i czym. Wszystko to można później zmienić w ustawieniach.");

    public static string SettingsIntro => Localizer.Pick(
        "Changes apply to the next document you sign.",
        "Зміни діють для наступного документа, який ви підпишете.",
        "Изменения действуют для следующего документа, который вы подпишете.",
        "Zmiany obowiązują od następnego podpisanego dokumentu.");

    public static string SetupPageSignatory => Localizer.Pick("Signatory", "Підписант", "Подписант", "Podpisujący");

    public static string SetupPageChecks => Localizer.Pick("Checks", "Перевірки", "Проверки", "Kontrole");

    public static string SetupPageProgram => Localizer.Pick("Program", "Програма", "Программа", "Program");

    public static string SetupName => Localizer.Pick(
        "Your name, as it appears on the documents",
        "Ваше ім'я, як воно написане в документах",
        "Ваше имя, как оно написано в документах",
        "Twoje imię i nazwisko, tak jak w dokumentach");

    /// <summary>
    /// The company given here is the one inserted into NoPlaceList in T.cs.
    /// </summary>
    public static string SetupCompany => Localizer.Pick("Company you sign for", "Компанія, від імені якої ви підписуєте", "Компания, от имени которой вы подписываете", "Firma, w imieniu której podpisujesz");

    public static string SetupCompanyHint => Localizer.Pick(
        "Its usual spellings (with and without the legal form) are recognised as well.",
        "Її звичні написання (з організаційно-правовою формою і без) теж розпізнаються.",
        "Её привычные написания (с организационно-правовой формой и без) тоже распознаются.",
        "Jej zwykłe zapisy (z formą prawną i bez) również są rozpoznawane.");


    public static string SetupChooseImage => Localizer.Pick("Choose image…", "Обрати зображення…", "Выбрать картинку…", "Wybierz obraz…");

    /// <summary>
    /// The formats named here, PNG and JPEG, match the patterns in ImageFilter in T.cs (*.png,
    /// *.jpg, *.jpeg). If one list changes, the other should change with it.
    /// </summary>
    public static string SetupImageHint => Localizer.Pick(
        "A PNG or JPEG of your signature on a white or transparent background.",
        "PNG або JPEG вашого підпису на білому чи прозорому тлі.",
        "PNG или JPEG вашей подписи на белом или прозрачном фоне.",
        "PNG lub JPEG podpisu na białym lub przezroczystym tle.");

    public static string SetupLanguage => Localizer.Pick("Language", "Мова", "Язык", "Język");

    public static string SetupRules => Localizer.Pick(
        "Check documents by rules", "Перевіряти документи за правилами", "Проверять документы по правилам", "Sprawdzaj dokumenty według reguł");

    public static string SetupRulesHint => Localizer.Pick(
        "Amounts, dates, bank accounts and parties are compared on this PC; suspicious documents are not signed.",
        "Суми, дати, рахунки й сторони звіряються на цьому ПК; підозрілі документи не підписуються.",
        "Суммы, даты, счета и стороны сверяются на этом ПК; подозрительные документы не подписываются.",
        "Kwoty, daty, konta i strony są porównywane na tym komputerze; podejrzane dokumenty nie są podpisywane.");

    /// <summary>
    /// The service name is left untranslated in all four texts, as it is in SetupAiHint,
    /// SetupAiPlacementHint and SetupKey.
    /// </summary>
    public static string SetupAi => Localizer.Pick(
        "AI review (Claude)", "ШІ-перевірка (Claude)", "ИИ-проверка (Claude)", "Kontrola AI (Claude)");

    public static string SetupAiHint => Localizer.Pick(
        "Sends each document to the Claude API for a second reading. Needs a key below.",
        "Надсилає кожен документ до Claude API для другого прочитання. Потрібен ключ нижче.",
        "Отправляет каждый документ в Claude API для второго прочтения. Нужен ключ ниже.",
        "Wysyła każdy dokument do Claude API do drugiego czytania. Wymaga klucza poniżej.");

    public static string SetupAiPlacement => Localizer.Pick(
        "AI finds the place when unsure", "ШІ шукає місце, коли є сумнів", "ИИ ищет место, когда есть сомнения", "AI szuka miejsca w razie wątpliwości");

    public static string SetupAiPlacementHint => Localizer.Pick(
        "When the rules find no clear place, the Claude API is asked where to sign.",
        "Коли правила не знаходять чіткого місця, Claude API підказує, де підписати.",
        "Когда правила не находят ясного места, Claude API подсказывает, где подписать.",
        "Gdy reguły nie znajdą jasnego miejsca, Claude API podpowiada, gdzie podpisać.");

    public static string SetupDates => Localizer.Pick("Fill in dates", "Заповнювати дати", "Заполнять даты", "Wpisuj daty");

    public static string SetupDatesHint => Localizer.Pick(
        "Today's date goes where a document asks for the date of signing.",
        "Сьогоднішня дата ставиться там, де документ просить дату підписання.",
        "Сегодняшняя дата ставится там, где документ просит дату подписания.",
        "Dzisiejsza data trafia tam, gdzie dokument wymaga daty podpisania.");

    /// <summary>
    /// SetupKeyStored and SetupKeyNone are two status lines for this field. Only one of them fits
    /// at a time, and both say the key is kept encrypted for the Windows account.
    /// </summary>
    public static string SetupKey => Localizer.Pick("Claude API key", "Ключ Claude API", "Ключ Claude API", "Klucz Claude API");

    public static string SetupKeyStored => Localizer.Pick(
        "A key is stored, encrypted for your Windows account. Type a new one to replace it.",
        "Ключ збережено в зашифрованому вигляді для вашого облікового запису Windows. Введіть новий, щоб замінити.",
        "Ключ сохранён в зашифрованном виде для вашей учётной записи Windows. Введите новый, чтобы заменить.",
        "Klucz jest zapisany, zaszyfrowany dla Twojego konta Windows. Wpisz nowy, aby go zastąpić.");

    public static string SetupKeyNone => Localizer.Pick(
        "No key stored. It is kept encrypted for your Windows account.",
        "Ключ не збережено. Він зберігається зашифрованим для вашого облікового запису Windows.",
        "Ключ не сохранён. Он хранится зашифрованным для вашей учётной записи Windows.",
        "Brak zapisanego klucza. Jest przechowywany zaszyfrowany dla Twojego konta Windows.");

    public static string SetupDeleteKey => Localizer.Pick("Delete key", "Видалити ключ", "Удалить ключ", "Usuń klucz");

    public static string SetupStats => Localizer.Pick(
        "Send usage statistics", "Надсилати статистику використання", "Отправлять статистику использования", "Wysyłaj statystyki użycia");

    public static string SetupStatsHint => Localizer.Pick(
        "Counts, timings and errors only: no file names, company names or document contents.",
        "Лише кількості, час і помилки: без назв файлів, компаній і вмісту документів.",
        "Только количества, время и ошибки: без имён файлов, компаний и содержимого документов.",
        "Tylko liczby, czasy i błędy: bez nazw plików, firm i treści dokumentów.");

    public static string SetupAutostart => Localizer.Pick(
        "Start with Windows", "Запускати разом з Windows", "Запускать вместе с Windows", "Uruchamiaj z systemem Windows");

    public static string SetupAutostartHint => Localizer.Pick(
        "Keeps TalreRia up to date in the background.",
        "Оновлює TalreRia у фоновому режимі.",
        "Обновляет TalreRia в фоновом режиме.",
        "Aktualizuje TalreRia w tle.");

    public static string SetupUpdates => Localizer.Pick("Updates", "Оновлення", "Обновления", "Aktualizacje");

    public static string SetupLegal => Localizer.Pick(
        "Licence and privacy", "Ліцензія та конфіденційність", "Лицензия и конфиденциальность", "Licencja i prywatność");

    public static string SetupAccept => Localizer.Pick(
        "I accept the licence agreement", "Я приймаю ліцензійну угоду", "Я принимаю лицензионное соглашение", "Akceptuję umowę licencyjną");

    public static string SetupSave => Localizer.Pick("Save", "Зберегти", "Сохранить", "Zapisz");

    public static string SetupInstall => Localizer.Pick("Install", "Встановити", "Установить", "Zainstaluj");

    public static string SetupCancel => Localizer.Pick("Cancel", "Скасувати", "Отмена", "Anuluj");

    /// <summary>
    /// SetupNameNeeded and SetupAcceptNeeded are whole sentences ending in a full stop. They are
    /// not list lead-ins, which end in ": " in T.cs.
    /// </summary>
    public static string SetupNameNeeded => Localizer.Pick(
        "Enter your name: it is what TalreRia looks for on the documents.",
        "Введіть своє ім'я: саме його TalreRia шукає в документах.",
        "Введите своё имя: именно его TalreRia ищет в документах.",
        "Wpisz imię i nazwisko: tego TalreRia szuka w dokumentach.");

    public static string SetupAcceptNeeded => Localizer.Pick(
        "To install TalreRia, accept the licence agreement.",
        "Щоб установити TalreRia, прийміть ліцензійну угоду.",
        "Чтобы установить TalreRia, примите лицензионное соглашение.",
        "Aby zainstalować TalreRia, zaakceptuj umowę licencyjną.");

    // ----------------------------- Uninstall -----------------------------

    public static string UninstallTitle => Localizer.Pick(
        "Uninstall TalreRia", "Видалення TalreRia", "Удаление TalreRia", "Odinstalowywanie TalreRia");

    /// <summary>
    /// The question lists what is always removed. UninstallPurge names the user data that is
    /// removed only when that box is chosen, and Uninstalled in T.cs reports either outcome.
    /// </summary>
    public static string UninstallQuestion => Localizer.Pick(
        "Remove TalreRia from this PC? Its menu entries, shortcuts and the program itself are removed; signed documents stay where they are.",
        "Видалити TalreRia з цього ПК? Буде видалено пункти меню, ярлики й саму програму; підписані документи залишаться на місці.",
        "Удалить TalreRia с этого ПК? Будут удалены пункты меню, ярлыки и сама программа; подписанные документы останутся на месте.",
        "Usunąć TalreRia z tego komputera? Zostaną usunięte pozycje menu, skróty i sam program; podpisane dokumenty pozostaną na miejscu.");

    public static string UninstallPurge => Localizer.Pick(
        "Also delete my settings, signature, history and logs",
        "Також видалити мої параметри, підпис, історію та журнали",
        "Также удалить мои настройки, подпись, историю и журналы",
        "Usuń też moje ustawienia, podpis, historię i dzienniki");

    public static string UninstallButton => Localizer.Pick("Uninstall", "Видалити", "Удалить", "Odinstaluj");
}
