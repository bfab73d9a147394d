/*
 * Holds the App's interface texts as static members, most of which hand Localizer.Pick four
 * variants in one fixed order: English, Ukrainian, Russian, Polish. Most members with parameters
 * interpolate them into all four variants before Pick chooses, so every call formats each variant.
 * A few instead append an argument after Pick, which leaves it untranslated. The texts fall into
 * toast titles, list lead-ins that end in ": ", buttons, shell and installer wording, update
 * messages and preview texts. AllSendToNames is the one member that switches the language itself,
 * reading SendToName under each language code in turn.
 */
using TalreRia.Core;

namespace TalreRia.App;

/// <summary>
/// The App's own interface text. Like Core's <see cref="Localizer"/>, every member is resolved
/// through <see cref="Localizer.Pick"/> on each read and never cached, so a language change
/// (<c>Installer.ApplyLanguage</c>, the updater's stored messages) shows at once. Partial: each
/// window may keep its own texts in a file of its own.
/// </summary>
internal static partial class T
{
    /// <summary>
    /// The only text here not passed through Localizer.Pick, since the product name reads the same
    /// in every language. The other texts spell the name out literally rather than reading this
    /// property.
    /// </summary>
    public static string AppName => "TalreRia";

    // ----------------------------- Sign and convert -----------------------------

    public static string SelectFilesToSign => Localizer.Pick(
        "Select the PDF or Word files to sign.",
        "Оберіть PDF або документи Word, які потрібно підписати.",
        "Выберите PDF или документы Word, которые нужно подписать.",
        "Wybierz pliki PDF lub dokumenty Word do podpisania.");

    /// <summary>
    /// Names Word documents only, where SelectFilesToSign names both PDF and Word files; the text
    /// asks for documents to be saved as PDF.
    /// </summary>
    public static string SelectWordToConvert => Localizer.Pick(
        "Select the Word documents to save as PDF.",
        "Оберіть документи Word, які потрібно зберегти як PDF.",
        "Выберите документы Word, которые нужно сохранить в PDF.",
        "Wybierz dokumenty Word do zapisania jako PDF.");

    // ----------------------------- Toasts: titles -----------------------------

    public static string Signed => Localizer.Pick("Signed", "Підписано", "Подписано", "Podpisano");

    /// <summary>
    /// Toast titles such as this one carry no closing full stop and no trailing colon, unlike the
    /// list lead-ins further down.
    /// </summary>
    public static string CheckPlace => Localizer.Pick(
        "Check the signature place", "Перевірте місце підпису", "Проверьте место подписи", "Sprawdź miejsce podpisu");

    /// <summary>
    /// Same four-variant pattern as CheckPlace, but it names the document as a whole rather than
    /// the signature place.
    /// </summary>
    public static string CheckDocument => Localizer.Pick(
        "Check the document", "Перевірте документ", "Проверьте документ", "Sprawdź dokument");

    public static string AlreadySigned => Localizer.Pick("Already signed", "Уже підписано", "Уже подписано", "Już podpisano");

    public static string NotSigned => Localizer.Pick("Not signed", "Не підписано", "Не подписано", "Nie podpisano");

    /// <summary>
    /// An error title with no reason attached, and no parameter here takes one.
    /// </summary>
    public static string SignError => Localizer.Pick(
        "Could not sign", "Не вдалося підписати", "Не удалось подписать", "Nie udało się podpisać");

    /// <summary>
    /// Both numbers go into all four strings before Pick chooses one: SignedNofM(2, 5) gives
    /// "Signed 2 of 5" in English and "Підписано 2 з 5" in Ukrainian. No check ties signed to
    /// total, so 6 of 5 or a negative count is shown just as passed. The word order does not change
    /// with the count.
    /// </summary>
    public static string SignedNofM(int signed, int total) => Localizer.Pick(
        $"Signed {signed} of {total}",
        $"Підписано {signed} з {total}",
        $"Подписано {signed} из {total}",
        $"Podpisano {signed} z {total}");

    /// <summary>
    /// The single title for the PDF conversion; SavedAsPdfNofM is its counted form and PdfNotSaved
    /// its failure title.
    /// </summary>
    public static string SavedAsPdf => Localizer.Pick("Saved as PDF", "Збережено як PDF", "Сохранено в PDF", "Zapisano jako PDF");

    public static string PdfNotSaved => Localizer.Pick("PDF not saved", "PDF не збережено", "PDF не сохранён", "Nie zapisano PDF");

    /// <summary>
    /// Here the count follows a colon, unlike SignedNofM: SavedAsPdfNofM(3, 4) gives "Saved as PDF:
    /// 3 of 4" in English and "Zapisano jako PDF: 3 z 4" in Polish. Counts are shown as passed,
    /// with no check that saved is at most total.
    /// </summary>
    public static string SavedAsPdfNofM(int saved, int total) => Localizer.Pick(
        $"Saved as PDF: {saved} of {total}",
        $"Збережено як PDF: {saved} з {total}",
        $"Сохранено в PDF: {saved} из {total}",
        $"Zapisano jako PDF: {saved} z {total}");

    /// <summary>
    /// Title half of a pair with NotSetUpText, which holds the body telling what to fill in.
    /// </summary>
    public static string NotSetUpTitle => Localizer.Pick(
        "Signing is not set up yet",
        "Підпис ще не налаштовано",
        "Подпись ещё не настроена",
        "Podpis nie jest jeszcze skonfigurowany");

    /// <summary>
    /// Names the three entries the settings must hold: the person's name, the company and the
    /// signature image. These match the name, company and image fields SetupForm shows on its first
    /// page. OpenSettings is the button wording that goes with this message.
    /// </summary>
    public static string NotSetUpText => Localizer.Pick(
        "Enter your name, company and signature image in the TalreRia settings, then try again.",
        "Вкажіть у налаштуваннях TalreRia своє ім'я, компанію та зображення підпису, потім спробуйте знову.",
        "Укажите в настройках TalreRia своё имя, компанию и картинку подписи, затем попробуйте снова.",
        "Podaj w ustawieniach TalreRia swoje imię i nazwisko, firmę i obraz podpisu, a potem spróbuj ponownie.");

    // ----------------------------- Toasts: lines -----------------------------
    // A list lead-in ends with ": " so the file names follow it directly.

    public static string RedFlagsNotSigned => Localizer.Pick(
        "Red flags, not signed: ", "Є red flags, не підписано: ", "Есть red flags, не подписано: ", "Czerwone flagi, nie podpisano: ");

    /// <summary>
    /// Uses the same word for the preview as OpenPreview and MenuPreview in each language.
    /// </summary>
    public static string NeedPreview => Localizer.Pick(
        "Check in the preview: ", "Перевірте в перегляді: ", "Проверьте в превью: ", "Sprawdź w podglądzie: ");

    /// <summary>
    /// Lead-in for files signed with remarks; NoteLine is the per-file form that puts one remark on
    /// a line of its own.
    /// </summary>
    public static string SignedWithNotes => Localizer.Pick(
        "Signed, with notes: ", "Підписано, є зауваження: ", "Подписано, есть замечания: ", "Podpisano, z uwagami: ");

    /// <summary>
    /// List form of AlreadySigned; its Polish variant uses the plural "podpisane" where the title
    /// reads "podpisano".
    /// </summary>
    public static string AlreadySignedList => Localizer.Pick(
        "Already signed: ", "Уже підписано: ", "Уже подписано: ", "Już podpisane: ");

    /// <summary>
    /// The company is interpolated as given into each variant, so an empty company gives "No place
    /// for : " in English, with two spaces before the colon. Ukrainian and Russian put the company
    /// between two words ("Місця … немає"), so the name is not always the last thing before the
    /// colon.
    /// </summary>
    public static string NoPlaceList(string company) => Localizer.Pick(
        $"No place for {company}: ",
        $"Місця {company} немає: ",
        $"Места {company} нет: ",
        $"Brak miejsca dla {company}: ");

    public static string ColleagueSigns => Localizer.Pick(
        "A colleague signs: ", "Підписує колега: ", "Подписывает коллега: ", "Podpisuje współpracownik: ");

    public static string ErrorList => Localizer.Pick("Errors: ", "Помилки: ", "Ошибки: ", "Błędy: ");

    /// <summary>
    /// Unlike ErrorList, this lead-in speaks of saving, matching the PDF conversion texts such as
    /// PdfNotSaved rather than the signing ones.
    /// </summary>
    public static string FailedList => Localizer.Pick("Not saved: ", "Не збережено: ", "Не сохранено: ", "Nie zapisano: ");

    /// <summary>Appended to at most three names: " and 4 more".</summary>
    public static string AndMore(int count) => Localizer.Pick(
        $" and {count} more", $" і ще {count}", $" и ещё {count}", $" i jeszcze {count}");

    /// <summary>
    /// Ends with a full stop, so it reads as a sentence of its own rather than a lead-in;
    /// PdfsNextToDocs is its counterpart for the PDF conversion.
    /// </summary>
    public static string CopiesNextToOriginals => Localizer.Pick(
        "The signed copies are next to the originals.",
        "Підписані копії лежать поруч з оригіналами.",
        "Подписанные копии лежат рядом с оригиналами.",
        "Podpisane kopie są obok oryginałów.");

    public static string PdfsNextToDocs => Localizer.Pick(
        "The PDFs are next to the documents.",
        "PDF-файли лежать поруч із документами.",
        "PDF-файлы лежат рядом с документами.",
        "Pliki PDF są obok dokumentów.");

    /// <summary>The warning under a signed file's name, on a line of its own.</summary>
    public static string NoteLine(string note) => Localizer.Pick(
        "\nNote: ", "\nЗауваження: ", "\nЗамечание: ", "\nUwaga: ") + note;

    // ----------------------------- Toasts: buttons -----------------------------

    public static string OpenFolder => Localizer.Pick("Open folder", "Відкрити папку", "Открыть папку", "Otwórz folder");

    public static string OpenPdf => Localizer.Pick("Open PDF", "Відкрити PDF", "Открыть PDF", "Otwórz PDF");

    public static string OpenPreview => Localizer.Pick("Open preview", "Відкрити перегляд", "Открыть превью", "Otwórz podgląd");

    /// <summary>
    /// The count sits in parentheses, so no plural forms are needed: OpenPreviewN(3) gives "Open
    /// preview (3)" and "Otwórz podgląd (3)", and 1 or 0 read the same way.
    /// </summary>
    public static string OpenPreviewN(int count) => Localizer.Pick(
        $"Open preview ({count})", $"Відкрити перегляд ({count})", $"Открыть превью ({count})", $"Otwórz podgląd ({count})");

    /// <summary>
    /// Wording that answers the closing question of RedFlagsConfirm in each language ("Sign it
    /// anyway?", "Всё равно подписать?").
    /// </summary>
    public static string SignAnyway => Localizer.Pick("Sign anyway", "Усе одно підписати", "Всё равно подписать", "Podpisz mimo to");

    /// <summary>
    /// The word for settings matches the one NotSetUpText uses in each language, so button and
    /// message name the same place.
    /// </summary>
    public static string OpenSettings => Localizer.Pick(
        "Open settings", "Відкрити налаштування", "Открыть настройки", "Otwórz ustawienia");

    // ----------------------------- Explorer, shortcuts, install -----------------------------

    public static string MenuSign => Localizer.Pick(
        "Sign with TalreRia", "Підписати в TalreRia", "Подписать в TalreRia", "Podpisz w TalreRia");

    /// <summary>
    /// Carries the product name inside every variant, as MenuSign does, while MenuToPdf puts it in
    /// parentheses at the end.
    /// </summary>
    public static string MenuPreview => Localizer.Pick(
        "Open in the TalreRia preview", "Відкрити в перегляді TalreRia", "Открыть в превью TalreRia", "Otwórz w podglądzie TalreRia");

    public static string MenuToPdf => Localizer.Pick(
        "Save as PDF (TalreRia)", "Зберегти як PDF (TalreRia)", "Сохранить в PDF (TalreRia)", "Zapisz jako PDF (TalreRia)");

    /// <summary>The Send To shortcut's file name (without .lnk).</summary>
    public static string SendToName => Localizer.Pick(
        "TalreRia (sign)", "TalreRia (підписати)", "TalreRia (подписать)", "TalreRia (podpisz)");

    /// <summary><see cref="SendToName"/> in every language, so a language change can remove the old shortcut.</summary>
    public static IEnumerable<string> AllSendToNames => Localizer.Languages.Select(l =>
    {
        // Reads SendToName once per entry of Localizer.Languages, inside a Localizer.Use scope for
        // that language's code, so Pick returns that language's variant. Each scope is disposed
        // before the next language is taken. The ToList after the Select runs all of this at once
        // when the property is read. Enumerating the result later therefore switches no languages,
        // and it yields one name per language, duplicates included if two languages share a text.
        using (Localizer.Use(l.Code))
            return SendToName;
    }).ToList();

    /// <summary>
    /// Description paired with the Send To shortcut that SendToName names; unlike the name, it is a
    /// full verb phrase with the product at the end.
    /// </summary>
    public static string SendToDescription => Localizer.Pick(
        "Sign the selected documents with TalreRia",
        "Підписати вибрані документи в TalreRia",
        "Подписать выбранные документы в TalreRia",
        "Podpisz wybrane dokumenty w TalreRia");

    /// <summary>
    /// Lists what the settings window holds in the order of SetupForm's first-page fields:
    /// signatory, company, signature.
    /// </summary>
    public static string StartMenuDescription => Localizer.Pick(
        "TalreRia settings: signatory, company, signature",
        "Налаштування TalreRia: підписант, компанія, підпис",
        "Настройки TalreRia: подписант, компания, подпись",
        "Ustawienia TalreRia: podpisujący, firma, podpis");

    /// <summary>
    /// One sentence per language ending in the instruction to close the windows and try again, with
    /// no placeholder for the file or error involved.
    /// </summary>
    public static string InstallBusy => Localizer.Pick(
        "TalreRia is in use and could not be replaced: close its windows and try again.",
        "TalreRia зараз працює, і її не вдалося замінити: закрийте її вікна та спробуйте знову.",
        "TalreRia сейчас работает, и её не удалось заменить: закройте её окна и попробуйте снова.",
        "TalreRia jest w użyciu i nie można jej zastąpić: zamknij jej okna i spróbuj ponownie.");

    /// <summary>
    /// Only the branch chosen by purge is built and picked. With purge true the text names no
    /// folder and profileDirectory is not read. With purge false the directory is interpolated as
    /// given into each variant, so a path ending in a backslash shows that backslash before the
    /// full stop.
    /// </summary>
    public static string Uninstalled(bool purge, string profileDirectory) => purge
        ? Localizer.Pick(
            "TalreRia has been removed, together with its settings.",
            "TalreRia видалено разом із налаштуваннями.",
            "TalreRia удалена вместе с настройками.",
            "TalreRia została usunięta razem z ustawieniami.")
        : Localizer.Pick(
            $"TalreRia has been removed. Your settings stay in {profileDirectory}.",
            $"TalreRia видалено. Ваші налаштування залишилися в {profileDirectory}.",
            $"TalreRia удалена. Ваши настройки остались в {profileDirectory}.",
            $"TalreRia została usunięta. Twoje ustawienia pozostały w {profileDirectory}.");

    /// <summary>
    /// The reason is appended after Pick, so it stays exactly as passed whatever the language; only
    /// the lead-in up to ": " is translated.
    /// </summary>
    public static string ShortMenuNotRegistered(string reason) => Localizer.Pick(
        "The short Windows 11 menu is not registered: ",
        "Коротке меню Windows 11 не зареєстровано: ",
        "Короткое меню Windows 11 не зарегистрировано: ",
        "Krótkie menu Windows 11 nie zostało zarejestrowane: ") + reason;

    // ----------------------------- Updates -----------------------------

    public static string UpdNotHere => Localizer.Pick(
        "Updates are installed only by the installed copy of TalreRia; this one runs from elsewhere.",
        "Оновлення встановлює лише встановлена копія TalreRia, а ця запущена з іншого місця.",
        "Обновления ставит только установленная копия TalreRia, а эта запущена из другого места.",
        "Aktualizacje instaluje tylko zainstalowana kopia TalreRia, a ta jest uruchomiona z innego miejsca.");

    public static string UpdInProgress => Localizer.Pick(
        "An update is already in progress.", "Оновлення вже триває.", "Обновление уже идёт.", "Aktualizacja już trwa.");

    public static string UpdUnsigned => Localizer.Pick(
        "This copy of TalreRia is not signed, so an update cannot be verified.",
        "Ця копія TalreRia не підписана, тому оновлення не можна перевірити.",
        "Эта копия TalreRia не подписана, поэтому обновление нельзя проверить.",
        "Ta kopia TalreRia nie jest podpisana, więc nie można zweryfikować aktualizacji.");

    public static string UpdNoConnection => Localizer.Pick(
        "Could not reach the update server. Try again later.",
        "Не вдалося зв'язатися із сервером оновлень. Спробуйте пізніше.",
        "Не удалось связаться с сервером обновлений. Попробуйте позже.",
        "Nie udało się połączyć z serwerem aktualizacji. Spróbuj później.");

    /// <summary>
    /// The version is interpolated as given right after the product name in every variant; the
    /// Ukrainian and Russian variants follow it with a colon and a separate clause.
    /// </summary>
    public static string UpdUpToDate(string version) => Localizer.Pick(
        $"TalreRia {version} is up to date.",
        $"TalreRia {version}: це остання версія.",
        $"TalreRia {version}: это последняя версия.",
        $"TalreRia {version} jest aktualna.");

    /// <summary>
    /// Distinct from UpdNotVerified: this text names the signature check, while that one speaks of
    /// verification in general. Both say the version was not installed.
    /// </summary>
    public static string UpdBadSignature(string version) => Localizer.Pick(
        $"Version {version} was not installed: it did not pass the signature check.",
        $"Версію {version} не встановлено: вона не пройшла перевірку підпису.",
        $"Версия {version} не установлена: она не прошла проверку подписи.",
        $"Wersja {version} nie została zainstalowana: nie przeszła weryfikacji podpisu.");

    public static string UpdApplied(string version) => Localizer.Pick(
        $"TalreRia has been updated to version {version}.",
        $"TalreRia оновлено до версії {version}.",
        $"TalreRia обновлена до версии {version}.",
        $"TalreRia zaktualizowano do wersji {version}.");

    /// <summary>
    /// Says the update will be tried again later; no time is carried, so the text does not state
    /// when.
    /// </summary>
    public static string UpdDeferred(string version) => Localizer.Pick(
        $"The update to {version} was put off and will be tried again later.",
        $"Оновлення до {version} відкладено, його буде повторено пізніше.",
        $"Обновление до {version} отложено, оно будет повторено позже.",
        $"Aktualizacja do {version} została odłożona i zostanie ponowiona później.");

    public static string UpdNotDownloaded(string version) => Localizer.Pick(
        $"Version {version} could not be downloaded. Try again later.",
        $"Не вдалося завантажити версію {version}. Спробуйте пізніше.",
        $"Не удалось скачать версию {version}. Попробуйте позже.",
        $"Nie udało się pobrać wersji {version}. Spróbuj później.");

    public static string UpdNotVerified(string version) => Localizer.Pick(
        $"Version {version} did not pass verification and will not be installed.",
        $"Версія {version} не пройшла перевірку і не буде встановлена.",
        $"Версия {version} не прошла проверку и не будет установлена.",
        $"Wersja {version} nie przeszła weryfikacji i nie zostanie zainstalowana.");

    /// <summary>
    /// Asks the person to close the program and try again, as InstallBusy does for the install.
    /// </summary>
    public static string UpdNotReplaced(string version) => Localizer.Pick(
        $"Version {version} was downloaded but could not replace the installed copy. Close TalreRia and try again.",
        $"Версію {version} завантажено, але не вдалося замінити встановлену копію. Закрийте TalreRia і спробуйте знову.",
        $"Версия {version} скачана, но заменить установленную копию не удалось. Закройте TalreRia и попробуйте снова.",
        $"Wersja {version} została pobrana, ale nie udało się zastąpić zainstalowanej kopii. Zamknij TalreRia i spróbuj ponownie.");

    public static string Version(string version) => Localizer.Pick(
        $"Version {version}", $"Версія {version}", $"Версия {version}", $"Wersja {version}");

    /// <summary>
    /// Lower-case because LastChecked inserts it mid-sentence after "Last checked"; Yesterday
    /// follows the same rule.
    /// </summary>
    public static string Today => Localizer.Pick("today", "сьогодні", "сегодня", "dzisiaj");

    public static string Yesterday => Localizer.Pick("yesterday", "учора", "вчера", "wczoraj");

    /// <summary><paramref name="when"/> is <see cref="Today"/>, <see cref="Yesterday"/> or a date.</summary>
    public static string LastChecked(string when, string time) => Localizer.Pick(
        $"Last checked {when} at {time}.",
        $"Остання перевірка {when} о {time}.",
        $"Последняя проверка {when} в {time}.",
        $"Ostatnie sprawdzenie {when} o {time}.");

    // ----------------------------- Preview -----------------------------

    public static string FileNotFoundShort => Localizer.Pick(
        "The file was not found.", "Файл не знайдено.", "Файл не найден.", "Nie znaleziono pliku.");

    /// <summary>A title, or followed by ": " and the reason.</summary>
    public static string CouldNotOpenDocument => Localizer.Pick(
        "Could not open the document", "Не вдалося відкрити документ", "Не удалось открыть документ", "Nie udało się otworzyć dokumentu");

    /// <summary>
    /// The Ukrainian and Russian variants are the same words, since both languages write this
    /// phrase identically.
    /// </summary>
    public static string PdfPasswordTitle => Localizer.Pick("PDF password", "Пароль PDF", "Пароль PDF", "Hasło PDF");

    public static string OpenButton => Localizer.Pick("Open", "Відкрити", "Открыть", "Otwórz");

    /// <summary>
    /// The file name opens every variant, interpolated as given; each text ends in a colon before
    /// the password is entered.
    /// </summary>
    public static string IsPasswordProtected(string fileName) => Localizer.Pick(
        $"{fileName} is password-protected. Enter the password:",
        $"{fileName} захищено паролем. Введіть пароль:",
        $"{fileName} защищён паролем. Введите пароль:",
        $"{fileName} jest chroniony hasłem. Wpisz hasło:");

    /// <summary>
    /// Eyebrow texts are short labels without punctuation, set above a group, as SetupForm does
    /// through Theme.EyebrowLabel.
    /// </summary>
    public static string PlaceEyebrow => Localizer.Pick("Signature place", "Місце підпису", "Место подписи", "Miejsce podpisu");

    public static string SignatureEyebrow => Localizer.Pick("Signature", "Підпис", "Подпись", "Podpis");

    public static string CheckEyebrow => Localizer.Pick("Check", "Перевірка", "Проверка", "Kontrola");

    /// <summary>The file dialog's title when choosing another signature image.</summary>
    public static string EyebrowImage => Localizer.Pick("Signature image", "Зображення підпису", "Картинка подписи", "Obraz podpisu");

    public static string RememberPlace => Localizer.Pick("Remember the place", "Запам'ятати місце", "Запомнить место", "Zapamiętaj miejsce");

    /// <summary>
    /// Hint under RememberPlace; in the texts' words, the remembered place belongs to the
    /// counterparty, not to the single document.
    /// </summary>
    public static string RememberPlaceHint => Localizer.Pick(
        "Next time, documents from this counterparty are signed here",
        "Наступного разу документи цього контрагента буде підписано тут",
        "В следующий раз документы этого контрагента будут подписаны здесь",
        "Następnym razem dokumenty tego kontrahenta zostaną podpisane w tym miejscu");

    public static string AddDate => Localizer.Pick("Add date", "Додати дату", "Добавить дату", "Dodaj datę");

    public static string OtherSignature => Localizer.Pick("Other image…", "Інше зображення…", "Другая картинка…", "Inny obraz…");

    /// <summary>
    /// Names the keyboard controls in one sentence per language: arrows move the signature, Shift
    /// makes them faster, Del removes it, Ctrl+Z undoes. The key names are the same in all four
    /// variants.
    /// </summary>
    public static string DragHelp => Localizer.Pick(
        "Drag the signature onto the page. Arrows move it (with Shift, faster), Del removes it, Ctrl+Z undoes.",
        "Перетягніть підпис на сторінку. Стрілки зсувають його (із Shift — швидше), Del видаляє, Ctrl+Z скасовує.",
        "Перетащите подпись на страницу. Стрелки сдвигают её (с Shift — быстрее), Del удаляет, Ctrl+Z отменяет.",
        "Przeciągnij podpis na stronę. Strzałki go przesuwają (z Shift szybciej), Del usuwa, Ctrl+Z cofa.");

    public static string SaveCopy => Localizer.Pick(
        "Save the signed copy", "Зберегти підписану копію", "Сохранить подписанную копию", "Zapisz podpisaną kopię");

    /// <summary>
    /// The text speaks of closing without signing, whatever the member name says.
    /// </summary>
    public static string CloseWithoutChanges => Localizer.Pick(
        "Close without signing", "Закрити без підпису", "Закрыть без подписи", "Zamknij bez podpisu");

    /// <summary>Followed by the expected signers.</summary>
    public static string SignedByLine => Localizer.Pick("Signers: ", "Підписують: ", "Подписывают: ", "Podpisują: ");

    public static string DragThenSave => Localizer.Pick(
        "If the signature is not in its place, drag it there, then save the copy.",
        "Якщо підпис не на своєму місці, перетягніть його, потім збережіть копію.",
        "Если подпись не на своём месте, перетащите её, затем сохраните копию.",
        "Jeśli podpis nie jest na swoim miejscu, przeciągnij go, a potem zapisz kopię.");

    /// <summary>Appended to a flag the AI raised.</summary>
    public static string AiMark => Localizer.Pick(" (AI)", " (ШІ)", " (ИИ)", " (AI)");

    public static string AiChecking => Localizer.Pick(
        "AI check in progress…", "Триває ШІ-перевірка…", "Идёт ИИ-проверка…", "Trwa kontrola AI…");

    public static string AiNoRemarks => Localizer.Pick(
        "AI check: no remarks.", "ШІ-перевірка: зауважень немає.", "ИИ-проверка: замечаний нет.", "Kontrola AI: brak uwag.");

    /// <summary>
    /// As with ShortMenuNotRegistered, the reason is appended untranslated after the picked
    /// lead-in.
    /// </summary>
    public static string AiFailed(string reason) => Localizer.Pick(
        "The AI check did not work: ", "ШІ-перевірка не вдалася: ", "ИИ-проверка не удалась: ", "Kontrola AI nie powiodła się: ") + reason;

    /// <summary>
    /// PageOf(2, 7) gives "Page 2 of 7" and "Strona 2 z 7"; both numbers are shown exactly as
    /// passed.
    /// </summary>
    public static string PageOf(int page, int count) => Localizer.Pick(
        $"Page {page} of {count}", $"Сторінка {page} з {count}", $"Страница {page} из {count}", $"Strona {page} z {count}");

    /// <summary>
    /// An OpenFileDialog filter. The part before "|" is the description the dialog shows and is
    /// translated. The part after it is the pattern list, the same in all four, admitting .png,
    /// .jpg and .jpeg, which are the formats ImageLoader reads.
    /// </summary>
    public static string ImageFilter => Localizer.Pick(
        "Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
        "Зображення (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
        "Картинки (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
        "Obrazy (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg");

    /// <summary>
    /// Phrased as a yes/no question about keeping the chosen image as the signature beyond the
    /// current use.
    /// </summary>
    public static string MakeDefaultImage => Localizer.Pick(
        "Use this image as your signature from now on?",
        "Використовувати це зображення як ваш підпис і надалі?",
        "Использовать эту картинку как вашу подпись и дальше?",
        "Używać tego obrazu jako podpisu również w przyszłości?");

    /// <summary>
    /// SetupForm uses this as the caption of the message box whose body is the exception message
    /// from ImageLoader, so it is written as a title with no full stop.
    /// </summary>
    public static string ImageNotSuitable => Localizer.Pick(
        "This image cannot be used", "Це зображення не підходить", "Эта картинка не подходит", "Ten obraz się nie nadaje");

    public static string ChooseImageFirst => Localizer.Pick(
        "Choose a signature image first.",
        "Спочатку оберіть зображення підпису.",
        "Сначала выберите картинку подписи.",
        "Najpierw wybierz obraz podpisu.");

    public static string NothingOnDocument => Localizer.Pick(
        "There is nothing on the document yet: drag the signature onto it or add the date.",
        "На документі ще нічого немає: перетягніть на нього підпис або додайте дату.",
        "На документе пока ничего нет: перетащите на него подпись или добавьте дату.",
        "Na dokumencie nic jeszcze nie ma: przeciągnij na niego podpis lub dodaj datę.");

    /// <summary><paramref name="flags"/>: the critical flags, one per line.</summary>
    public static string RedFlagsConfirm(string flags) => Localizer.Pick(
        $"The document has red flags:\n\n{flags}\n\nSign it anyway?",
        $"У документі є red flags:\n\n{flags}\n\nУсе одно підписати?",
        $"В документе есть red flags:\n\n{flags}\n\nВсё равно подписать?",
        $"Dokument ma czerwone flagi:\n\n{flags}\n\nPodpisać mimo to?");

    public static string SignedNotRemembered(string reason) => Localizer.Pick(
        "Signed, but the place was not remembered: ",
        "Підписано, але місце не запам'ятано: ",
        "Подписано, но место не запомнено: ",
        "Podpisano, ale nie zapamiętano miejsca: ") + reason;

    // ----------------------------- Licence and privacy -----------------------------

    public static string LicenseAgreement => Localizer.Pick(
        "Licence agreement", "Ліцензійна угода", "Лицензионное соглашение", "Umowa licencyjna");

    public static string PrivacyPolicy => Localizer.Pick(
        "Privacy policy", "Політика конфіденційності", "Политика конфиденциальности", "Polityka prywatności");

    public static string OpenOnWebsite => Localizer.Pick("Open on the website", "Відкрити на сайті", "Открыть на сайте", "Otwórz na stronie");

    public static string Close => Localizer.Pick("Close", "Закрити", "Закрыть", "Zamknij");

    /// <summary>The texts exist in English and Russian (LegalForm.Read), so the addresses do too.</summary>
    public static string TermsUrl => Localizer.Pick(
        "https://jalvivio.example/tools/talreria/terms/",
        "https://jalvivio.example/tools/talreria/terms/",
        "https://jalvivio.example/tools/talreria/ru/terms/",
        "https://jalvivio.example/tools/talreria/terms/");

    /// <summary>
    /// Same layout as TermsUrl: the Russian variant has an address of its own, while the Ukrainian
    /// and Polish variants reuse the English one.
    /// </summary>
    public static string PrivacyUrl => Localizer.Pick(
        "https://jalvivio.example/tools/talreria/privacy/",
        "https://jalvivio.example/tools/talreria/privacy/",
        "https://jalvivio.example/tools/talreria/ru/privacy/",
        "https://jalvivio.example/tools/talreria/privacy/");
}
