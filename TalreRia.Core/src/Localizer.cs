/*
 * Serves every user-facing message in one of four languages (English, Ukrainian, Russian, Polish),
 * chosen at the moment a property or method is read. Each message passes its four translations to
 * Pick, and Pick switches on Code. Code prefers a per-async-flow override set by Use and otherwise
 * falls back to the process-wide language, which Set assigns or which is detected from the UI
 * culture when the class is first used. Normalize and Detect reduce free-form codes and cultures
 * to the four supported codes, while Page, Money, Date and When format numbers and times to match
 * the same language. Nothing is cached, so a message read inside a Use scope comes out in that
 * scope's language.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace TalreRia.Core;

/// <summary>
/// Static and holds no per-message state; the language lives only in _current and Scoped.
/// </summary>
public static class Localizer
{
	// ===================== Response messages =====================

	public static string NotSignedPrefix => Pick(
		"Not signed: ",
		"Не підписано: ",
		"Не подписано: ",
		"Nie podpisano: ");

	/// <summary>
	/// Like NotSignedPrefix, this ends in a colon and a space so the caller can append the detail;
	/// it also asks the user to check the document.
	/// </summary>
	public static string NotSignedCheckPrefix => Pick(
		"Not signed, check the document: ",
		"Не підписано, перевірте документ: ",
		"Не подписано, проверьте документ: ",
		"Nie podpisano, sprawdź dokument: ");

	/// <summary>
	/// AlreadySigned builds on this prefix, so changing this wording changes that message too; both
	/// parts are picked under the same Code.
	/// </summary>
	public static string AlreadySignedPrefix => Pick(
		"Already signed: ",
		"Уже підписано: ",
		"Уже подписано: ",
		"Już podpisano: ");

	/// <summary>
	/// The path is appended unaltered after the translated text in every language.
	/// </summary>
	public static string FileNotFound(string path) => Pick(
		"File not found: ",
		"Файл не знайдено: ",
		"Файл не найден: ",
		"Nie znaleziono pliku: ") + path;

	// ----------------------------- PDF -----------------------------

	public static string PdfNoPages => Pick(
		"Could not read the PDF: it has no pages.",
		"Не вдалося прочитати PDF: у ньому немає сторінок.",
		"Не удалось прочитать PDF: в нём нет страниц.",
		"Nie udało się odczytać pliku PDF: nie ma w nim stron.");

	/// <summary>
	/// Says that a wrong password was given, as distinct from PdfPasswordProtected, which only
	/// states that a password exists.
	/// </summary>
	public static string PdfWrongPassword => Pick(
		"Wrong PDF password.",
		"Неправильний пароль PDF.",
		"Неверный пароль PDF.",
		"Nieprawidłowe hasło PDF.");

	public static string PdfPasswordProtected => Pick(
		"The PDF is password-protected.",
		"PDF захищено паролем.",
		"PDF защищён паролем.",
		"PDF jest chroniony hasłem.");

	/// <summary>
	/// Unlike PdfPasswordProtected, this tells the user how to go on: open the preview and type the
	/// password.
	/// </summary>
	public static string PdfNeedsPassword => Pick(
		"The PDF is password-protected: open the preview and enter the password.",
		"PDF захищено паролем: відкрийте перегляд і введіть пароль.",
		"PDF защищён паролем: откройте превью и введите пароль.",
		"PDF jest chroniony hasłem: otwórz podgląd i wpisz hasło.");

	/// <summary>
	/// reason is appended verbatim and untranslated; for example, reason "bad xref" gives "Could
	/// not read the PDF: bad xref" in English.
	/// </summary>
	public static string PdfUnreadable(string reason) => Pick(
		"Could not read the PDF: ",
		"Не вдалося прочитати PDF: ",
		"Не удалось прочитать PDF: ",
		"Nie udało się odczytać pliku PDF: ") + reason;

	public static string NotAPdf => Pick(
		"This is not a PDF file.",
		"Це не PDF-файл.",
		"Это не PDF-файл.",
		"To nie jest plik PDF.");

	public static string PdfCertificateEncryption => Pick(
		"This PDF is encrypted for a certificate: such files are not supported.",
		"Цей PDF зашифровано під сертифікат: такі файли не підтримуються.",
		"Этот PDF зашифрован под сертификат: такие файлы не поддерживаются.",
		"Ten PDF jest zaszyfrowany certyfikatem: takie pliki nie są obsługiwane.");

	/// <summary>
	/// The page number sits inside the interpolated text, and its position differs by language (in
	/// Polish it ends the phrase); reason follows after the colon.
	/// </summary>
	public static string PageNotParsed(int page, string reason) => Pick(
		$"Page {page} could not be read: ",
		$"Сторінку {page} не розібрано: ",
		$"Страница {page} не разобрана: ",
		$"Nie odczytano strony {page}: ") + reason;

	public static string HasDigitalSignature => Pick(
		"The PDF has a digital signature: the copy is saved by appending to the end of the file so that it stays valid.",
		"У PDF є цифровий підпис: копію збережено дописуванням у кінець файлу, щоб його не зламати.",
		"В PDF есть цифровая подпись: копия сохраняется дописыванием в конец файла, чтобы её не сломать.",
		"PDF ma podpis cyfrowy: kopia jest zapisywana przez dopisanie na końcu pliku, aby podpis pozostał ważny.");

	public static string ScanWithoutText => Pick(
		"The PDF has no text layer (a scan): the signature place cannot be found, use the preview.",
		"У PDF немає текстового шару (скан): місце підпису не визначити, потрібен перегляд.",
		"В PDF нет текстового слоя (скан): место подписи не определить, нужно превью.",
		"PDF nie ma warstwy tekstowej (skan): nie da się ustalić miejsca podpisu, użyj podglądu.");

	public static string ReviewFailed(string reason) => Pick(
		"The red-flag check did not run: ",
		"Перевірку на red flags не виконано: ",
		"Проверка red flags не выполнена: ",
		"Nie wykonano kontroli czerwonych flag: ") + reason;

	/// <summary>
	/// Starts with a full stop and a space, so it belongs after a sentence that has no final
	/// period: "Signed: a.pdf" + WarningAppend("x") gives "Signed: a.pdf. Note: x".
	/// </summary>
	public static string WarningAppend(string warning) => Pick(
		". Note: ",
		". Увага: ",
		". Внимание: ",
		". Uwaga: ") + warning;

	// ------------------------ The signing story ------------------------

	public static string ByTemplate(string? counterparty) => Pick(
		"Signed by the saved template",
		"Підпис за збереженим шаблоном",
		"Подпись по сохранённому шаблону",
		"Podpis według zapisanego szablonu")
		+ (counterparty != null ? " (" + counterparty + ")" : "");

	/// <summary>
	/// For example, PlaceOf("ACME", 3, "next to the line") gives "Place of ACME: p. 3, next to the
	/// line" in English. Page adds the localized page abbreviation, and description is inserted as
	/// given, so it must already be in the current language.
	/// </summary>
	public static string PlaceOf(string company, int page, string description) => Pick(
		"Place of ",
		"Місце ",
		"Место ",
		"Miejsce ")
		+ company + ": " + Page(page) + ", " + description;

	/// <summary>
	/// Page(page) is evaluated in all four arguments; each call reads the same Code, so all four
	/// carry that language's abbreviation, and only the matching sentence is returned.
	/// </summary>
	public static string NotSureOfPlace(int page) => Pick(
		"Not sure about the signature place (" + Page(page) + "): check it in the preview",
		"Не впевнений у місці підпису (" + Page(page) + "): перевірте в перегляді",
		"Не уверен в месте подписи (" + Page(page) + "): проверьте в превью",
		"Niepewne miejsce podpisu (" + Page(page) + "): sprawdź w podglądzie");

	/// <summary>
	/// Two Pick calls surround the company and the page list. Pages [1, 4] for ACME give "Places of
	/// ACME: p. 1, 4 (agreement and appendices)"; an empty list leaves just "p. " before the
	/// suffix.
	/// </summary>
	public static string PlacesWithAppendices(string company, IEnumerable<int> pages) => Pick(
		"Places of ",
		"Місця ",
		"Места ",
		"Miejsca ") + company + ": " + Pages(pages) + Pick(
		" (agreement and appendices)",
		" (договір і додатки)",
		" (договор и приложения)",
		" (umowa i załączniki)");

	/// <summary>
	/// count is inserted as digits with no plural agreement. The Ukrainian, Russian and Polish
	/// forms place it after a colon, so the noun's form does not depend on the number.
	/// </summary>
	public static string SimilarPlaces(string company, int count) => Pick(
		$"Found {count} similar places of {company}: choose one in the preview",
		$"Схожих місць {company}: {count}. Оберіть у перегляді",
		$"Похожих мест {company}: {count}. Выберите в превью",
		$"Podobnych miejsc {company}: {count}. Wybierz w podglądzie");

	/// <summary>
	/// English example: "Already signed: the place of ACME on p. 2 already has a signature".
	/// </summary>
	public static string AlreadySigned(string company, int page) => AlreadySignedPrefix + Pick(
		$"the place of {company} on {Page(page)} already has a signature",
		$"у місці {company} на {Page(page)} уже є підпис",
		$"в месте {company} на {Page(page)} стоит подпись",
		$"miejsce {company} na {Page(page)} ma już podpis");

	/// <summary>
	/// NotSignedPrefix followed by a clause naming who signs instead; name is inserted as given.
	/// </summary>
	public static string SignedByColleague(string name) => NotSignedPrefix + Pick(
		"this document is signed by " + name,
		"цей документ підписує " + name,
		"этот документ подписывает " + name,
		"ten dokument podpisuje " + name);

	public static string WhosePlaceUnknown => Pick(
		"Could not tell whose signature place this is: check it in the preview",
		"Не зрозуміло, чиє це місце для підпису: перевірте в перегляді",
		"Не понял, чьё это место для подписи: проверьте в превью",
		"Nie wiadomo, czyje to miejsce podpisu: sprawdź w podglądzie");

	/// <summary>
	/// A bare noun phrase with no prefix or punctuation, so it can be inserted inside another
	/// message.
	/// </summary>
	public static string OtherParty => Pick(
		"the other party",
		"інша сторона",
		"другая сторона",
		"druga strona");

	/// <summary>
	/// signers is inserted as one string, so several names must be joined before the call.
	/// </summary>
	public static string NoPlaceFor(string company, string signers) => NotSignedPrefix + Pick(
		"no place for " + company + ", signed by " + signers,
		"місця " + company + " немає, підписує " + signers,
		"места " + company + " нет, подписывает " + signers,
		"brak miejsca dla " + company + ", podpisuje " + signers);

	public static string ScanPlaceByHand => Pick(
		"A scan without text: put the signature in the preview",
		"Скан без тексту: поставте підпис у перегляді",
		"Скан без текста: поставьте подпись в превью",
		"Skan bez tekstu: umieść podpis w podglądzie");

	public static string NoPlaceFound => Pick(
		"No signature place found: put the signature in the preview",
		"Місце для підпису не знайдено: поставте підпис у перегляді",
		"Место для подписи не найдено: поставьте подпись в превью",
		"Nie znaleziono miejsca podpisu: umieść podpis w podglądzie");

	/// <summary>
	/// Opens with a space and a parenthesis and closes the parenthesis after reason, so it is
	/// appended to another message rather than shown alone.
	/// </summary>
	public static string AiPlacementFailed(string reason) => Pick(
		" (the AI hint did not work: ",
		" (ШІ-підказка місця не спрацювала: ",
		" (ИИ-подсказка места не сработала: ",
		" (podpowiedź AI nie zadziałała: ")
		+ reason + ")";

	/// <summary>
	/// The page is rendered through Page, so the abbreviation follows the language.
	/// </summary>
	public static string PlaceChosenByAi(int page) => Pick(
		"Place chosen by the AI assistant: ",
		"Місце обрав ШІ-помічник: ",
		"Место выбрано ИИ-помощником: ",
		"Miejsce wybrane przez asystenta AI: ")
		+ Page(page);

	public static string AiReviewFailed(string reason) => Pick(
		"The AI check did not run: ",
		"ШІ-перевірку не виконано: ",
		"ИИ-проверка не выполнена: ",
		"Nie wykonano kontroli AI: ") + reason;

	/// <summary>
	/// The translations sit on two lines but keep the same en, uk, ru, pl argument order used
	/// everywhere.
	/// </summary>
	public static string AiDeclined => Pick(
		"The AI did not check this document.", "ШІ не став перевіряти цей документ.",
		"ИИ не стал проверять этот документ.", "AI nie sprawdziło tego dokumentu.");

	public static string NothingToPlace => Pick(
		"Nothing to place: no signature and no date.",
		"Нічого ставити: немає ні підпису, ні дати.",
		"Нечего ставить: нет ни подписи, ни даты.",
		"Nie ma czego wstawić: brak podpisu i daty.");

	public static string NoSignatureImage => Pick(
		"No signature image: choose one in the TalreRia settings.",
		"Немає зображення підпису: оберіть його в налаштуваннях TalreRia.",
		"Нет картинки подписи: выберите её в настройках TalreRia.",
		"Brak obrazu podpisu: wybierz go w ustawieniach TalreRia.");

	public static string SaveCopyFailed(string reason) => Pick(
		"Could not save the signed copy: ",
		"Не вдалося зберегти підписану копію: ",
		"Не удалось сохранить подписанную копию: ",
		"Nie udało się zapisać podpisanej kopii: ") + reason;

	public static string SignedFile(string name) => Pick(
		"Signed: ",
		"Підписано: ",
		"Подписано: ",
		"Podpisano: ") + name;

	public static string NoTemplateKeys => Pick(
		"Nothing to recognise such documents by (counterparty details or the program that made the PDF).",
		"Не знайшов, за чим упізнати такі документи (реквізити контрагента чи програма, що створила PDF).",
		"Не нашёл, по чему узнать такие документы (реквизиты контрагента или программу-источник).",
		"Brak danych, po których można rozpoznać takie dokumenty (dane kontrahenta lub program, który utworzył PDF).");

	public static string NoTemplateAnchor => Pick(
		"No text near the signature to tie the template to.",
		"Поруч із підписом немає тексту, до якого можна прив'язати шаблон.",
		"Не нашёл текст рядом с подписью, к которому можно привязать шаблон.",
		"Obok podpisu nie ma tekstu, do którego można przypiąć szablon.");

	public static string ImageNotPng => Pick(
		"The signature file is not a PNG.",
		"Файл підпису не PNG.",
		"Файл подписи не PNG.",
		"Plik podpisu nie jest PNG.");

	public static string ImageBroken => Pick(
		"The picture is damaged or in an unknown format.",
		"Зображення пошкоджене або має невідомий формат.",
		"Картинка повреждена или в неизвестном формате.",
		"Obraz jest uszkodzony lub ma nieznany format.");

	public static string ImageInterlaced => Pick(
		"Interlaced PNG is not supported: save the picture again without interlacing.",
		"PNG із черезрядковою розгорткою не підтримується: збережіть зображення ще раз без interlace.",
		"PNG с чересстрочной развёрткой не поддерживается: пересохраните картинку без interlace.",
		"PNG z przeplotem nie jest obsługiwany: zapisz obraz ponownie bez przeplotu.");

	public static string ImageEmpty => Pick(
		"The signature picture has no dark lines (it is empty or white).",
		"На зображенні підпису немає темних ліній (воно порожнє або біле).",
		"На картинке подписи нет тёмных линий (она пустая или белая).",
		"Na obrazie podpisu nie ma ciemnych linii (jest pusty lub biały).");

	// ----------------------- Words inside explanations -----------------------

	public static string WhereAtLine => Pick("next to the line",      "біля лінії",            "у линии",              "przy linii");
	/// <summary>
	/// These are short location words for the where argument of the Reason methods. They carry no
	/// trailing punctuation, because the English Reason forms add ": " and the Ukrainian and
	/// Russian forms continue the phrase with a verb.
	/// </summary>
	public static string WhereAbove  => Pick("above the place",       "над місцем",           "над местом",           "nad miejscem");
	public static string WhereBelow  => Pick("below the place",       "під місцем",           "под местом",           "pod miejscem");
	public static string WhereFieldName   => Pick("field name",       "назва поля",           "имя поля",             "nazwa pola");
	public static string WhereBlockAbove  => Pick("in the block above","у блоці над місцем",    "в блоке над местом",   "w bloku nad miejscem");

	/// <summary>
	/// In English and Polish, where is followed by a colon; in Ukrainian and Russian it runs
	/// straight into "вказано"/"указан". English example: "next to the line: signatory X".
	/// </summary>
	public static string ReasonSignatory(string where, string name) => Pick(
		where + ": signatory " + name,
		where + " вказано підписанта " + name,
		where + " указан подписант " + name,
		where + ": podpisujący " + name);

	public static string ReasonColleague(string where, string name) => Pick(
		where + ": " + name + " (colleague)",
		where + " вказано " + name + " (колега)",
		where + " указан " + name + " (коллега)",
		where + ": " + name + " (współpracownik)");

	public static string ReasonOtherPerson(string where, string name) => Pick(
		where + ": another person, " + name,
		where + " вказано іншу людину: " + name,
		where + " указан другой человек: " + name,
		where + ": inna osoba, " + name);

	public static string ReasonOurCompany(string where, string evidence) => Pick(
		where + ": our company (" + evidence + ")",
		where + " наша компанія (" + evidence + ")",
		where + " наша компания (" + evidence + ")",
		where + ": nasza firma (" + evidence + ")");

	/// <summary>
	/// word is wrapped in each language's own quotation marks, the same pairs that Quote uses.
	/// </summary>
	public static string ReasonOurRole(string where, string word) => Pick(
		where + ": our role “" + word + "”",
		where + " наша роль «" + word + "»",
		where + " наша роль «" + word + "»",
		where + ": nasza rola „" + word + "”");

	public static string ReasonOtherRole(string where, string word) => Pick(
		where + ": the other party's role “" + word + "”",
		where + " роль іншої сторони «" + word + "»",
		where + " роль другой стороны «" + word + "»",
		where + ": rola drugiej strony „" + word + "”");

	/// <summary>
	/// company goes at the end, after the colon, in every language.
	/// </summary>
	public static string ReasonOnBehalfOf(string company) => Pick(
		"on behalf of another company: ",
		"від імені іншої компанії: ",
		"от имени другой компании: ",
		"w imieniu innej firmy: ") + company;

	public static string ReasonOccupied => Pick(
		"there is already a signature (picture) in the place",
		"на місці вже є підпис (зображення)",
		"на месте уже есть подпись (картинка)",
		"w tym miejscu jest już podpis (obraz)");

	public static string ReasonCoversText => Pick(
		"the signature would cover text",
		"підпис зачіпає текст",
		"подпись задевает текст",
		"podpis zachodzi na tekst");

	/// <summary>
	/// Labels for kinds of signature slot: plain phrases with no punctuation, re-read at each use
	/// like every other message.
	/// </summary>
	public static string SlotUnderscore => Pick("line ____",       "лінія ____",        "линия ____",        "linia ____");
	public static string SlotDrawnLine  => Pick("drawn line",      "намальована лінія", "нарисованная линия","narysowana linia");
	public static string SlotCaption    => Pick("under the caption","під написом",      "под надписью",      "pod napisem");
	public static string SlotField      => Pick("signature field", "поле підпису",      "поле подписи",      "pole podpisu");

	/// <summary>
	/// Short nouns naming a kind of company detail; passed as evidence to ReasonOurCompany, one
	/// lands in parentheses, e.g. "next to the line: our company (tax number)".
	/// </summary>
	public static string EvidenceName    => Pick("company name",     "назва компанії",   "название компании", "nazwa firmy");
	public static string EvidenceTaxId   => Pick("tax number",       "податковий номер", "налоговый номер",   "numer podatkowy");
	public static string EvidenceAccount => Pick("bank account",     "рахунок",          "счёт",              "rachunek");
	public static string EvidenceAddress => Pick("address",          "адреса",           "адрес",             "adres");

	public static string FlagJavaScript => Pick(
		"The PDF contains JavaScript: ordinary invoices do not.",
		"У PDF вбудовано JavaScript: звичайні інвойси його не містять.",
		"В PDF встроен JavaScript: обычные инвойсы его не содержат.",
		"PDF zawiera JavaScript: zwykłe faktury go nie mają.");

	public static string FlagLaunch => Pick(
		"The PDF tries to start a program when opened (Launch action).",
		"PDF намагається запустити програму під час відкриття (дія Launch).",
		"PDF пытается запустить программу при открытии (действие Launch).",
		"PDF próbuje uruchomić program przy otwarciu (akcja Launch).");

	public static string FlagAttachments => Pick(
		"Files are attached to the PDF: check what they are.",
		"До PDF вкладено файли: перевірте, що це за вкладення.",
		"В PDF вложены файлы: проверьте, что это за вложения.",
		"Do PDF dołączono pliki: sprawdź, co to za załączniki.");

	public static string FlagInvisibleText => Pick(
		"Invisible text: the document has words that are not shown on the page.",
		"Невидимий текст: у документі є слова, яких не видно на сторінці.",
		"Невидимый текст: в документе есть слова, которых не видно на странице.",
		"Niewidoczny tekst: dokument zawiera słowa, których nie widać na stronie.");

	public static string FlagWhiteText => Pick(
		"White text on a white background: the document has words that cannot be seen.",
		"Білий текст на білому тлі: у документі є слова, яких не видно.",
		"Белый текст на белом фоне: в документе есть слова, которых не видно.",
		"Biały tekst na białym tle: dokument zawiera słowa, których nie widać.");

	/// <summary>
	/// The 2-point figure is only part of the text; no threshold is checked here.
	/// </summary>
	public static string FlagTinyText => Pick(
		"Microscopic text: words smaller than 2 points.",
		"Мікроскопічний текст: слова розміром менше 2 пунктів.",
		"Микроскопический текст: слова размером меньше 2 пунктов.",
		"Mikroskopijny tekst: słowa mniejsze niż 2 punkty.");

	public static string FlagOffPageText => Pick(
		"Text beyond the page edge: it is not visible on screen or in print.",
		"Текст за краєм сторінки: його не видно ні на екрані, ні під час друку.",
		"Текст за краем страницы: его не видно при просмотре и печати.",
		"Tekst poza krawędzią strony: nie widać go na ekranie ani na wydruku.");

	/// <summary>
	/// All four interpolated strings are built before Pick chooses one, so Money runs once per
	/// language, each time with the Culture of the current Code. With Code "en", net 100, VAT 23
	/// and gross 123.5 give "net 100 + VAT 23 ≠ gross 123.5".
	/// </summary>
	public static string FlagTotals(decimal net, decimal vat, decimal gross) => Pick(
		$"Totals do not add up: net {Money(net)} + VAT {Money(vat)} ≠ gross {Money(gross)}.",
		$"Суми не сходяться: нетто {Money(net)} + ПДВ {Money(vat)} ≠ брутто {Money(gross)}.",
		$"Суммы не сходятся: нетто {Money(net)} + НДС {Money(vat)} ≠ брутто {Money(gross)}.",
		$"Kwoty się nie zgadzają: netto {Money(net)} + VAT {Money(vat)} ≠ brutto {Money(gross)}.");

	public static string FlagAmountInWords(decimal words, decimal total) => Pick(
		$"The amount in words ({Money(words)}) differs from the amount in figures ({Money(total)}).",
		$"Сума прописом ({Money(words)}) не дорівнює сумі цифрами ({Money(total)}).",
		$"Сумма прописью ({Money(words)}) не равна сумме цифрами ({Money(total)}).",
		$"Kwota słownie ({Money(words)}) różni się od kwoty cyframi ({Money(total)}).");

	/// <summary>
	/// Dates go through Date, so the separator follows the language: slashes for English, dots for
	/// the others.
	/// </summary>
	public static string FlagDueBeforeIssue(DateOnly due, DateOnly issue) => Pick(
		$"Due date {Date(due)} is before the issue date {Date(issue)}: probably left over from an older document.",
		$"Термін оплати {Date(due)} раніше дати виставлення {Date(issue)}: схоже, залишився з минулого документа.",
		$"Срок оплаты {Date(due)} раньше даты выставления {Date(issue)}: похоже, остался от прошлого документа.",
		$"Termin płatności {Date(due)} jest wcześniejszy niż data wystawienia {Date(issue)}: prawdopodobnie pozostał z poprzedniego dokumentu.");

	public static string FlagFutureIssueDate(DateOnly issue) => Pick(
		"Issue date " + Date(issue) + " is in the future.",
		"Дата виставлення " + Date(issue) + " у майбутньому.",
		"Дата выставления " + Date(issue) + " в будущем.",
		"Data wystawienia " + Date(issue) + " jest w przyszłości.");

	public static string FlagUnknownOwnIban(string iban, string company) => Pick(
		$"Account {iban} in the block of {company} is not one of your accounts.",
		$"Рахунок {iban} у блоці {company} не з переліку ваших рахунків.",
		$"Счёт {iban} в блоке {company} не из списка ваших счетов.",
		$"Rachunek {iban} w bloku {company} nie jest na liście Twoich rachunków.");

	/// <summary>
	/// When converts to the machine's local time and adds hours and minutes.
	/// </summary>
	public static string FlagSameFile(DateTimeOffset when) => Pick(
		"This very file was already signed on " + When(when) + ".",
		"Цей самий файл уже підписували " + When(when) + ".",
		"Этот же файл уже подписывали " + When(when) + ".",
		"Ten sam plik był już podpisany " + When(when) + ".");

	/// <summary>
	/// The Slavic forms are genitive, matching the "для"/"dla" that FlagDuplicateNumber puts before
	/// its counterparty argument.
	/// </summary>
	public static string ThisCounterparty => Pick(
		"this counterparty", "цього контрагента", "этого контрагента", "tego kontrahenta");

	/// <summary>
	/// The timestamp is shown as a local calendar date without a time: when.LocalDateTime is cut to
	/// DateOnly, so an instant near midnight can show a different day depending on the machine's
	/// time zone.
	/// </summary>
	public static string FlagDuplicateNumber(string number, string counterparty, DateTimeOffset when) => Pick(
		$"Document No. {number} for {counterparty} was already signed on {Date(DateOnly.FromDateTime(when.LocalDateTime))}.",
		$"Документ № {number} для {counterparty} уже підписано {Date(DateOnly.FromDateTime(when.LocalDateTime))}.",
		$"Документ № {number} для {counterparty} уже подписан {Date(DateOnly.FromDateTime(when.LocalDateTime))}.",
		$"Dokument nr {number} dla {counterparty} został już podpisany {Date(DateOnly.FromDateTime(when.LocalDateTime))}.");

	public static string FlagCounterpartyIbanChanged(string counterparty, string before, string now) => Pick(
		$"Bank details of {counterparty} changed: before {before}, now {now}. Confirm the change with the counterparty through a contact you already know.",
		$"Реквізити {counterparty} змінилися: раніше {before}, тепер {now}. Підтвердьте зміну рахунку в контрагента через відомий вам контакт.",
		$"Реквизиты {counterparty} изменились: раньше {before}, теперь {now}. Подтвердите смену счёта у контрагента по известному вам контакту.",
		$"Dane bankowe {counterparty} się zmieniły: wcześniej {before}, teraz {now}. Potwierdź zmianę u kontrahenta przez znany Ci kontakt.");

	public static string FlagOwnIbanChanged(string counterparty, string before, string now) => Pick(
		$"Earlier documents for {counterparty} had account {before}, now {now}.",
		$"У минулих документах для {counterparty} був рахунок {before}, зараз {now}.",
		$"В прошлых документах для {counterparty} был счёт {before}, сейчас {now}.",
		$"We wcześniejszych dokumentach dla {counterparty} był rachunek {before}, teraz {now}.");

	/// <summary>
	/// usual is only formatted here; no comparison between total and usual happens in this method.
	/// </summary>
	public static string FlagUnusualAmount(decimal total, string counterparty, decimal usual) => Pick(
		$"Amount {Money(total)} is much higher than usual for {counterparty} (usually about {Money(usual)}).",
		$"Сума {Money(total)} значно вища за звичайну для {counterparty} (зазвичай близько {Money(usual)}).",
		$"Сумма {Money(total)} намного выше обычной для {counterparty} (обычно около {Money(usual)}).",
		$"Kwota {Money(total)} jest znacznie wyższa niż zwykle dla {counterparty} (zwykle około {Money(usual)}).");

	// ------------- Conversion of Word documents to PDF -------------

	public static string NotAWordFile(string name) => Pick(name + ": this is not a Word document (or the file is damaged).",
		name + ": це не документ Word (або файл пошкоджено).",
		name + ": это не документ Word (или файл повреждён).",
		name + ": to nie jest dokument Word (albo plik jest uszkodzony).");

	public static string WordPasswordProtected(string name) => Pick(name + " is password-protected: remove the password in Word and try again.",
		name + " захищено паролем: зніміть пароль у Word і спробуйте знову.",
		name + " защищён паролем: снимите пароль в Word и попробуйте снова.",
		name + " jest chroniony hasłem: usuń hasło w Wordzie i spróbuj ponownie.");

	public static string OldWordFormat(string name, string extension) => Pick(
		name + ": the old " + extension + " format opens only in Word or LibreOffice, and neither is installed. Save the file as .docx (Word → Save As) or install LibreOffice.",
		name + ": старий формат " + extension + " відкривають лише Word або LibreOffice, а їх на комп'ютері немає. Збережіть файл як .docx (Word → «Зберегти як») або встановіть LibreOffice.",
		name + ": старый формат " + extension + " открывают только Word или LibreOffice, а их на компьютере нет. Сохраните файл как .docx (Word → «Сохранить как») или установите LibreOffice.",
		name + ": stary format " + extension + " otwiera tylko Word lub LibreOffice, a żaden z nich nie jest zainstalowany. Zapisz plik jako .docx (Word → Zapisz jako) lub zainstaluj LibreOffice.");

	/// <summary>
	/// A null reason ends the sentence with a full stop; otherwise a colon and the reason follow,
	/// and the reason supplies its own ending.
	/// </summary>
	public static string ConversionFailed(string name, string? reason) => Pick(
		"Could not convert " + name + " to PDF",
		"Не вдалося перетворити " + name + " на PDF",
		"Не удалось перевести " + name + " в PDF",
		"Nie udało się przekonwertować " + name + " do PDF")
		+ (reason != null ? ": " + reason : ".");

	/// <summary>
	/// Gives the current language's name in English whatever Code is, unlike the native names in
	/// Languages; for example, Code "pl" yields "Polish".
	/// </summary>
	public static string LanguageNameForAi => Pick(
		"English",
		"Ukrainian",
		"Russian",
		"Polish");

	// ===================== Language itself =====================

	public static string Code => Scoped.Value ?? _current!;

	/// <summary>
	/// Maps the code to a full culture for number formatting. Any unknown code falls back to en-GB,
	/// matching Pick's English fallback.
	/// </summary>
	public static CultureInfo Culture => CultureInfo.GetCultureInfo(Code switch
	{
		"uk" => "uk-UA",
		"ru" => "ru-RU",
		"pl" => "pl-PL",
		_    => "en-GB",
	});

	/// <summary>
	/// Sets the process-wide language used by every flow that has no Use scope. A code that
	/// Normalize rejects, including null or blank, falls back to the UI culture through Detect
	/// rather than to English, so _current stays non-null.
	/// </summary>
	public static void Set(string? code) => _current = Normalize(code) ?? Detect();

	/// <summary>
	/// Overrides the language for the current async flow until the returned object is disposed.
	/// Unlike Set, a null or unsupported code falls to "en", not to Detect. Because Scoped is an
	/// AsyncLocal, the override follows awaits and tasks started inside the scope but leaves other
	/// flows and _current untouched.
	/// </summary>
	public static IDisposable Use(string? code)
	{
		// Captured so that Dispose can reinstate an outer scope; nested scopes unwind one level at
		// a time when disposed in reverse order, as using statements do.
		string? previous = Scoped.Value;
		Scoped.Value = Normalize(code) ?? "en";
		return new Restore(previous);
	}

	/// <summary>
	/// Holds the value seen before the scope; disposing twice just writes the same value again.
	/// </summary>
	private sealed class Restore(string? previous) : IDisposable
	{
		public void Dispose() => Scoped.Value = previous;
	}

	public static string? Normalize(string? code)
	{
		// Trims and lowercases with the invariant culture, so "UK", " uk " and "Uk" all compare
		// equal.
		code = code?.Trim().ToLowerInvariant();
		if (string.IsNullOrEmpty(code))
			return null;
		// Strips a region suffix: "pl-PL" or "uk_UA" become "pl" and "uk". A longer code with no
		// separator at index 2, such as "english", stays whole and later yields null.
		if (code.Length > 2 && (code[2] == '-' || code[2] == '_'))
			code = code.Substring(0, 2);
		// Only the four supported codes pass, and "ua" maps to "uk". Everything else returns null,
		// so Set and Use can apply their own different fallbacks.
		return code switch
		{
			"en" => "en",
			"uk" => "uk",
			"ru" => "ru",
			"pl" => "pl",
			"ua" => "uk",
			_    => null,
		};
	}


	/// <summary>
	/// Reads the current thread's UI culture; it also runs during type initialization to seed
	/// _current.
	/// </summary>
	public static string Detect() => Detect(CultureInfo.CurrentUICulture);

	/// <summary>
	/// Belarusian and Kazakh map to Russian; every other language, including the invariant
	/// culture's "iv", gives English.
	/// </summary>
	public static string Detect(CultureInfo culture) => culture.TwoLetterISOLanguageName switch
	{
		"uk"           => "uk",
		"ru" or "be" or "kk" => "ru",
		"pl"           => "pl",
		_              => "en",
	};

	// ===================== Low-level helpers =====================

	public static string Pick(string en, string uk, string ru, string pl) => Code switch
	{
		"uk" => uk,
		"ru" => ru,
		"pl" => pl,
		_    => en,
	};

	/// <summary>
	/// Wraps s in the current language's quotation marks; Ukrainian and Russian share guillemets.
	/// </summary>
	public static string Quote(string s) => Pick("“" + s + "”", "«" + s + "»", "«" + s + "»", "„" + s + "”");

	/// <summary>
	/// Appends n with default integer formatting and no group separators: Page(12) in Ukrainian is
	/// "стор. 12".
	/// </summary>
	public static string Page(int n) => Pick("p. ", "стор. ", "стр. ", "s. ") + n;

	/// <summary>
	/// One abbreviation covers the whole list, which is joined by a comma and a space.
	/// </summary>
	public static string Pages(IEnumerable<int> pages) => Pick("p. ", "стор. ", "стр. ", "s. ") + string.Join(", ", pages);

	// `Money` group separator and decimal comma travel with the language.
	public static string Money(decimal v) => v.ToString("#,0.##", Culture);

	/// <summary>
	/// The custom pattern is formatted with the invariant culture, so the '/' in the English
	/// pattern stays a slash instead of becoming the culture's date separator.
	/// </summary>
	public static string Date(DateOnly d) => d.ToString(Code == "en" ? "dd/MM/yyyy" : "dd.MM.yyyy", CultureInfo.InvariantCulture);

	// When() converts the timestamp to local time.
	public static string When(DateTimeOffset t)
	{
		// LocalDateTime uses the machine's time zone, so the same instant prints differently on
		// machines in different zones; the 24-hour clock is used in all languages.
		return t.LocalDateTime.ToString(Code == "en" ? "dd/MM/yyyy HH:mm" : "dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Codes offered for selection, each with its native name; every code here is one that
	/// Normalize accepts.
	/// </summary>
	public static readonly IReadOnlyList<(string Code, string Name)> Languages =
	[
		("en", "English"),
		("uk", "Українська"),
		("ru", "Русский"),
		("pl", "Polski"),
	];

	/// <summary>
	/// Process-wide fallback language, seeded from the UI culture when the class is first used and
	/// replaced by Set. Detect reads no other static field, so the order of static initializers
	/// does not matter here.
	/// </summary>
	private static string? _current = Detect();

	/// <summary>
	/// Per-async-flow override that Code reads first; null means no Use scope is active.
	/// </summary>
	private static readonly AsyncLocal<string?> Scoped = new();
}
