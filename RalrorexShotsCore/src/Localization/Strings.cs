/*
 * Holds every user-facing text as a triple of English, Arabic and German, keyed by dotted names
 * such as "nav.review", and returns the one that matches a chosen language. The static Current
 * setting is state shared across the whole process. IsRightToLeft, Culture, the one-argument Get
 * and Format all read it each time they are called, so changing it affects every later lookup. Get
 * is the only path into the table: Format calls it to pick the text and then fills the
 * placeholders. Keys exposes the table's keys, letting callers enumerate or check them.
 */
using System.Collections.Generic;
using System.Globalization;
using Ralrorex.Shots.Core.Settings;

namespace Ralrorex.Shots.Core.Localization;

/// <summary>
/// Every string the app shows, in Arabic, English and German — like the phone app and the site.
/// Missing keys fall back to the key itself.
/// </summary>
public static class Strings
{
    /// <summary>The current language.</summary>
    public static UiLanguage Current { get; set; } = UiLanguage.Arabic;

    /// <summary>Right-to-left layout follows the language (Arabic).</summary>
    public static bool IsRightToLeft => Current == UiLanguage.Arabic;

    /// <summary>Dates and numbers follow the language ("1 mai 2025" is wrong Arabic).</summary>
    public static CultureInfo Culture => Current switch
    {
        UiLanguage.Arabic => CultureInfo.GetCultureInfo("ar-SY"),
        UiLanguage.German => CultureInfo.GetCultureInfo("de-DE"),
        _ => CultureInfo.GetCultureInfo("en-GB"),
    };

    /// <summary>
    /// Reads Current at the moment of the call and does not cache the result. A string fetched
    /// before the language changes keeps its old text, so anything already on screen has to call
    /// Get again to switch language.
    /// </summary>
    public static string Get(string key) => Get(key, Current);

    /// <summary>
    /// Looks up one text for an explicit language, whatever Current is set to. The table is built
    /// with the default comparer, so keys match exactly and are case-sensitive. For example,
    /// Get("nav.review", UiLanguage.German) returns "Wiederholen", while "Nav.review" finds no
    /// entry and is returned as it stands. A null key makes Dictionary.TryGetValue throw
    /// ArgumentNullException rather than fall back.
    /// </summary>
    public static string Get(string key, UiLanguage language)
    {
        // An unknown key is returned unchanged for every language instead of throwing. A typo or a
        // key not yet added therefore shows up in the interface as the raw dotted name, such as
        // "viewer.zoom", which is easy to spot.
        if (!Table.TryGetValue(key, out var entries))
            return key;
        // Only Arabic and German get their own column. Every other value falls to the default arm
        // and gets the English text, including English itself and any integer cast to UiLanguage
        // that has no named member. This matches Culture, whose default arm also gives en-GB.
        return language switch
        {
            UiLanguage.Arabic => entries.Ar,
            UiLanguage.German => entries.De,
            _ => entries.En,
        };
    }

    /// <summary>
    /// Fills the {0}, {1} placeholders of the text for the current language. The arguments are
    /// formatted with InvariantCulture, not with Culture. For example, Format("review.progress", 3,
    /// 10) in Arabic gives "3 من 10" with Western digits, and a number such as 2.5 keeps its dot in
    /// German. A string passed as an argument is inserted as it is, so a date already formatted
    /// with Culture keeps that form. If fewer arguments are passed than the text has placeholders,
    /// as in Format("review.progress", 3), string.Format throws FormatException; extra arguments
    /// are ignored. For a missing key, the key itself becomes the format string.
    /// </summary>
    public static string Format(string key, params object[] args)
        => string.Format(CultureInfo.InvariantCulture, Get(key), args);

    /// <summary>All keys of the table.</summary>
    public static IEnumerable<string> Keys => Table.Keys;

    /// <summary>
    /// The entries use indexer assignment rather than collection-initializer Add, so a key that
    /// appears twice does not throw: the later assignment replaces the earlier one. Before adding or
    /// renaming a key, check that it is not already used further down.
    /// </summary>
    internal static readonly Dictionary<string, (string En, string Ar, string De)> Table = new()
    {
        // —— Brand / chrome ——
        ["app.tagline"] = ("Study screenshots with notes — on the computer and the phone",
                           "لقطات دراستك مع ملاحظاتها — على الكمبيوتر والهاتف",
                           "Lern-Screenshots mit Notizen — am Computer und am Handy"),
        ["nav.shots"] = ("Shots", "اللقطات", "Shots"),
        ["nav.review"] = ("Review", "المراجعة", "Wiederholen"),
        ["nav.settings"] = ("Settings", "الإعدادات", "Einstellungen"),
        ["nav.about"] = ("About", "حول", "Info"),
        ["credit.by"] = ("by", "تطوير", "von"),
        ["update.available"] = ("Version {0} is available.", "الإصدار {0} متوفر.", "Version {0} ist verfügbar."),
        ["update.download"] = ("Download", "تحميل", "Herunterladen"),
        ["error.unexpected"] = ("Something went wrong: {0}", "حدث خطأ: {0}", "Etwas ist schiefgelaufen: {0}"),

        // —— Tray ——
        ["tray.capture"] = ("Take a shot", "خذ لقطة", "Shot aufnehmen"),
        ["tray.quick"] = ("Quick shot of the last area", "لقطة سريعة لآخر منطقة", "Schneller Shot des letzten Bereichs"),
        ["tray.open"] = ("Open Ralrorex Shot", "فتح Ralrorex Shot", "Ralrorex Shot öffnen"),
        ["tray.review"] = ("Review", "المراجعة", "Wiederholen"),
        ["tray.folder"] = ("Open the shots folder", "فتح مجلد اللقطات", "Shot-Ordner öffnen"),
        ["tray.quit"] = ("Quit", "إنهاء", "Beenden"),
        ["tray.running"] = ("Ralrorex Shot keeps running here. {0} takes a shot.",
                            "يبقى Ralrorex Shot يعمل هنا. {0} يأخذ لقطة.",
                            "Ralrorex Shot läuft hier weiter. {0} nimmt einen Shot auf."),

        // —— Shots and viewer ——
        ["shots.title"] = ("Shots", "اللقطات", "Shots"),
        ["shots.subtitle"] = ("Every shot with its notes. Click a shot to see it large, write notes and mark it easy, medium or hard.",
                              "كل لقطاتك مع ملاحظاتها. اضغط على لقطة لتراها كبيرة وتكتب ملاحظات وتقيّمها: سهل أو متوسط أو صعب.",
                              "Alle Shots mit ihren Notizen. Klicke auf einen Shot, um ihn groß zu sehen, Notizen zu schreiben und ihn als leicht, mittel oder schwer zu markieren."),
        ["shots.take"] = ("Take a shot", "خذ لقطة", "Shot aufnehmen"),
        ["shots.search"] = ("Search notes, titles, subjects…", "ابحث في الملاحظات والعناوين والمواد…", "Notizen, Titel, Fächer durchsuchen…"),
        ["shots.allSubjects"] = ("All subjects", "كل المواد", "Alle Fächer"),
        ["shots.empty"] = ("No shots yet. Press {0} while you study: the screen freezes, choose an area and press Enter.",
                           "لا توجد لقطات بعد. اضغط {0} أثناء الدراسة: تتجمد الشاشة، حدّد منطقة واضغط Enter.",
                           "Noch keine Shots. Drücke beim Lernen {0}: Der Bildschirm friert ein, wähle einen Bereich und drücke Enter."),
        ["shots.emptyFilter"] = ("Nothing matches this filter.", "لا شيء يطابق هذا الفلتر.", "Nichts passt zu diesem Filter."),
        ["shots.startReview"] = ("Review {0} due", "راجع {0} مستحقة", "{0} fällige wiederholen"),
        ["shots.count"] = ("{0} shots", "{0} لقطة", "{0} Shots"),
        ["shots.noTitle"] = ("Shot", "لقطة", "Shot"),
        ["shots.fromPhone"] = ("Picture is being downloaded…", "جارٍ تنزيل الصورة…", "Bild wird geladen…"),

        ["filter.all"] = ("All", "الكل", "Alle"),
        ["filter.due"] = ("Due", "مستحقة", "Fällig"),
        ["filter.new"] = ("New", "جديدة", "Neu"),
        ["filter.easy"] = ("Easy", "سهل", "Leicht"),
        ["filter.medium"] = ("Medium", "متوسط", "Mittel"),
        ["filter.hard"] = ("Hard", "صعب", "Schwer"),

        ["viewer.back"] = ("Back", "رجوع", "Zurück"),
        ["viewer.newer"] = ("Newer", "الأحدث", "Neuer"),
        ["viewer.older"] = ("Older", "الأقدم", "Älter"),
        ["viewer.size"] = ("Size", "الحجم", "Größe"),
        ["size.small"] = ("Small", "صغير", "Klein"),
        ["size.medium"] = ("Medium", "متوسط", "Mittel"),
        ["size.large"] = ("Large", "كبير", "Groß"),
        ["size.fit"] = ("Fit", "ملء", "Ganz"),
        ["viewer.notesPlace"] = ("Notes", "الملاحظات", "Notizen"),
        ["viewer.beside"] = ("Beside", "بجانب الصورة", "Daneben"),
        ["viewer.below"] = ("Below", "تحت الصورة", "Darunter"),
        ["viewer.title"] = ("Title", "العنوان", "Titel"),
        ["viewer.subject"] = ("Subject", "المادة", "Fach"),
        ["viewer.howHard"] = ("How hard is it?", "ما مدى صعوبتها؟", "Wie schwer ist es?"),
        ["viewer.next"] = ("Next review: {0}", "المراجعة القادمة: {0}", "Nächste Wiederholung: {0}"),
        ["viewer.today"] = ("today", "اليوم", "heute"),
        ["viewer.tomorrow"] = ("tomorrow", "غداً", "morgen"),
        ["viewer.inDays"] = ("in {0} days", "بعد {0} أيام", "in {0} Tagen"),
        ["viewer.reviewed"] = ("reviewed {0}×", "روجعت {0} مرة", "{0}× wiederholt"),
        ["viewer.captured"] = ("Captured {0}", "التُقطت {0}", "Aufgenommen {0}"),
        ["viewer.openFolder"] = ("Show in folder", "إظهار في المجلد", "Im Ordner zeigen"),
        ["viewer.copy"] = ("Copy picture", "نسخ الصورة", "Bild kopieren"),
        ["viewer.delete"] = ("Delete shot", "حذف اللقطة", "Shot löschen"),
        ["viewer.confirmDelete"] = ("Delete this shot and all its notes? The picture goes to the recycle bin.",
                                    "حذف هذه اللقطة وكل ملاحظاتها؟ تذهب الصورة إلى سلة المحذوفات.",
                                    "Diesen Shot mit allen Notizen löschen? Das Bild kommt in den Papierkorb."),
        ["viewer.zoomHint"] = ("Click the picture to open it full screen (Ctrl + mouse wheel zooms).",
                               "اضغط على الصورة لفتحها بملء الشاشة (Ctrl + عجلة الفأرة للتكبير).",
                               "Klicke auf das Bild für Vollbild (Strg + Mausrad zoomt)."),
        ["viewer.missing"] = ("The picture file is missing: {0}", "ملف الصورة غير موجود: {0}", "Die Bilddatei fehlt: {0}"),

        // —— Notes ——
        ["notes.title"] = ("Notes ({0})", "الملاحظات ({0})", "Notizen ({0})"),
        ["notes.none"] = ("No notes yet.", "لا توجد ملاحظات بعد.", "Noch keine Notizen."),
        ["notes.add"] = ("Add note", "إضافة ملاحظة", "Notiz hinzufügen"),
        ["notes.placeholder"] = ("Write a note… (Ctrl + Enter saves)", "اكتب ملاحظة… (Ctrl + Enter للحفظ)", "Notiz schreiben… (Strg + Enter speichert)"),
        ["notes.edit"] = ("Edit", "تعديل", "Bearbeiten"),
        ["notes.delete"] = ("Delete", "حذف", "Löschen"),
        ["notes.save"] = ("Save", "حفظ", "Speichern"),
        ["notes.cancel"] = ("Cancel", "إلغاء", "Abbrechen"),
        ["notes.confirmDelete"] = ("Delete this note?", "حذف هذه الملاحظة؟", "Diese Notiz löschen?"),

        // —— Review ——
        ["review.title"] = ("Review", "المراجعة", "Wiederholen"),
        ["review.subtitle"] = ("One shot at a time: think about it, show the notes (Space), then mark it 1 easy · 2 medium · 3 hard. Hard comes back tomorrow, easy much later.",
                               "لقطة واحدة في كل مرة: فكّر فيها، أظهر الملاحظات (Space)، ثم قيّمها 1 سهل · 2 متوسط · 3 صعب. الصعب يعود غداً والسهل بعد مدة أطول.",
                               "Ein Shot nach dem anderen: nachdenken, Notizen zeigen (Leertaste), dann 1 leicht · 2 mittel · 3 schwer. Schweres kommt morgen wieder, Leichtes viel später."),
        ["review.dueNow"] = ("Due now", "المستحقة الآن", "Jetzt fällig"),
        ["review.progress"] = ("{0} of {1}", "{0} من {1}", "{0} von {1}"),
        ["review.done"] = ("All done for now! No shots are due.", "انتهيت الآن! لا توجد لقطات مستحقة.", "Fertig für jetzt! Keine Shots sind fällig."),
        ["review.all"] = ("Review all", "راجع الكل", "Alle wiederholen"),
        ["review.showNotes"] = ("Show notes ({0}) · Space", "إظهار الملاحظات ({0}) · Space", "Notizen zeigen ({0}) · Leertaste"),
        ["review.hideNotes"] = ("Hide notes", "إخفاء الملاحظات", "Notizen verbergen"),
        ["review.open"] = ("Open shot", "فتح اللقطة", "Shot öffnen"),

        // —— Overlay ——
        ["overlay.capture"] = ("Shot", "لقطة", "Shot"),
        ["overlay.full"] = ("Full screen", "الشاشة كاملة", "Ganzer Bildschirm"),
        ["overlay.cancel"] = ("Cancel", "إلغاء", "Abbrechen"),
        ["overlay.subject"] = ("Subject", "المادة", "Fach"),
        ["overlay.hint"] = ("Drag a new area · Enter = shot · F = full screen · N = note · P / H / R / A = pen, marker, box, arrow · Esc = cancel",
                            "اسحب لتحديد منطقة جديدة · Enter = لقطة · F = الشاشة كاملة · N = ملاحظة · P / H / R / A = قلم، تظليل، مستطيل، سهم · Esc = إلغاء",
                            "Neuen Bereich ziehen · Enter = Shot · F = ganzer Bildschirm · N = Notiz · P / H / R / A = Stift, Marker, Rahmen, Pfeil · Esc = abbrechen"),
        ["overlay.note"] = ("Note (N)", "ملاحظة (N)", "Notiz (N)"),
        ["overlay.noteHint"] = ("Saved with the shot so you don't forget · Enter = save the shot · Shift+Enter = new line · Esc = back",
                                "تُحفظ مع اللقطة حتى لا تنسى · Enter = حفظ اللقطة · Shift+Enter = سطر جديد · Esc = رجوع",
                                "Wird mit dem Shot gespeichert, damit nichts vergessen wird · Enter = Shot speichern · Umschalt+Enter = neue Zeile · Esc = zurück"),
        ["overlay.tool.area"] = ("Area: move and resize (S)", "المنطقة: تحريك وتغيير الحجم (S)", "Bereich: verschieben und Größe ändern (S)"),
        ["overlay.tool.pen"] = ("Pen (P)", "قلم (P)", "Stift (P)"),
        ["overlay.tool.marker"] = ("Highlighter (H)", "قلم تظليل (H)", "Textmarker (H)"),
        ["overlay.tool.box"] = ("Box (R)", "مستطيل (R)", "Rahmen (R)"),
        ["overlay.tool.arrow"] = ("Arrow (A)", "سهم (A)", "Pfeil (A)"),
        ["overlay.tool.undo"] = ("Undo (Ctrl+Z)", "تراجع (Ctrl+Z)", "Rückgängig (Strg+Z)"),
        ["overlay.tool.color"] = ("Colour", "اللون", "Farbe"),
        ["capture.failed"] = ("The screen could not be captured: {0}", "تعذّر التقاط الشاشة: {0}", "Der Bildschirm konnte nicht aufgenommen werden: {0}"),
        ["toast.saved"] = ("Saved", "تم الحفظ", "Gespeichert"),
        ["toast.savedIn"] = ("Saved in {0}", "حُفظت في {0}", "Gespeichert in {0}"),
        ["toast.note"] = ("Quick note (Enter saves)…", "ملاحظة سريعة (Enter للحفظ)…", "Schnelle Notiz (Enter speichert)…"),
        ["toast.noteSaved"] = ("Note saved", "تم حفظ الملاحظة", "Notiz gespeichert"),

        // —— Settings ——
        ["settings.title"] = ("Settings", "الإعدادات", "Einstellungen"),
        ["settings.general"] = ("General", "عام", "Allgemein"),
        ["settings.language"] = ("Language", "اللغة", "Sprache"),
        ["settings.theme"] = ("Theme", "المظهر", "Design"),
        ["theme.dark"] = ("Dark", "داكن", "Dunkel"),
        ["theme.light"] = ("Light", "فاتح", "Hell"),
        ["theme.system"] = ("Like Windows", "مثل Windows", "Wie Windows"),
        ["settings.folder"] = ("Shots folder", "مجلد اللقطات", "Shot-Ordner"),
        ["settings.folderHint"] = ("Each subject gets its own sub-folder. Shots already taken stay where they are.",
                                   "كل مادة لها مجلد فرعي. اللقطات السابقة تبقى في مكانها.",
                                   "Jedes Fach bekommt einen Unterordner. Vorhandene Shots bleiben, wo sie sind."),
        ["settings.choose"] = ("Choose…", "اختيار…", "Auswählen…"),
        ["settings.open"] = ("Open", "فتح", "Öffnen"),
        ["settings.hotkeys"] = ("Shortcuts", "الاختصارات", "Tastenkürzel"),
        ["settings.captureKey"] = ("Choose an area (the last area is preselected)", "تحديد منطقة (آخر منطقة محددة مسبقاً)", "Bereich wählen (der letzte Bereich ist vorausgewählt)"),
        ["settings.quickKey"] = ("Quick shot of the last area", "لقطة سريعة لآخر منطقة", "Schneller Shot des letzten Bereichs"),
        ["settings.keyHint"] = ("Click a field and press the new keys.", "اضغط على الحقل ثم اضغط المفاتيح الجديدة.", "Ins Feld klicken und die neuen Tasten drücken."),
        ["settings.keyBusy"] = ("{0} is used by Windows or another program. Choose another shortcut.",
                                "{0} مستخدم من Windows أو برنامج آخر. اختر اختصاراً غيره.",
                                "{0} wird von Windows oder einem anderen Programm benutzt. Bitte ein anderes wählen."),
        ["settings.startup"] = ("Start with Windows and wait in the background", "التشغيل مع Windows والانتظار في الخلفية", "Mit Windows starten und im Hintergrund warten"),
        ["settings.toast"] = ("After a shot show a small preview with a quick note", "بعد اللقطة اعرض معاينة صغيرة مع ملاحظة سريعة", "Nach einem Shot eine kleine Vorschau mit schneller Notiz zeigen"),
        ["settings.updates"] = ("Look for new versions", "البحث عن إصدارات جديدة", "Nach neuen Versionen suchen"),

        // —— Phone connection (Tailscale — same as Ralrorex Note) ——
        ["settings.phone"] = ("Home server (for the iPhone)", "السيرفر المنزلي (للآيفون)", "Heimserver (fürs iPhone)"),
        ["settings.phoneHint"] = ("Your Ralrorex Shot server at home (reached through Tailscale), e.g. http://100.x.y.z:3090. Shots, notes and marks are then the same on the computer and the iPhone; offline they wait and are sent later. Leave the password empty if the server has none.",
                                  "سيرفر Ralrorex Shot في بيتك (عبر Tailscale)، مثلاً http://100.x.y.z:3090. تصبح اللقطات والملاحظات والتقييمات نفسها على الكمبيوتر والآيفون؛ وبدون اتصال تنتظر وتُرسل لاحقاً. اترك كلمة السر فارغة إذا لم يكن للسيرفر كلمة سر.",
                                  "Dein Ralrorex Shot-Server zu Hause (über Tailscale), z. B. http://100.x.y.z:3090. Shots, Notizen und Bewertungen sind dann am Computer und am iPhone gleich; offline warten sie und werden später gesendet. Passwort leer lassen, wenn der Server keins hat."),
        ["settings.server"] = ("Server address", "عنوان الخادم", "Serveradresse"),
        ["settings.password"] = ("Password", "كلمة المرور", "Passwort"),
        ["settings.connect"] = ("Test and connect", "اختبار الاتصال", "Testen und verbinden"),
        ["settings.disconnect"] = ("Disconnect", "قطع الاتصال", "Trennen"),
        ["settings.connected"] = ("Connected to {0}", "متصل بـ {0}", "Verbunden mit {0}"),
        ["settings.serverVersion"] = ("server version {0}", "إصدار السيرفر {0}", "Serverversion {0}"),
        ["settings.protocol"] = ("The server speaks sync protocol {0}, this app protocol 1: update the app or the server.",
                                 "السيرفر يستخدم بروتوكول المزامنة {0} وهذا البرنامج البروتوكول 1: حدّث البرنامج أو السيرفر.",
                                 "Der Server spricht Sync-Protokoll {0}, diese App Protokoll 1: App oder Server aktualisieren."),
        ["settings.notConnected"] = ("Not connected — shots stay on this computer.", "غير متصل — تبقى اللقطات على هذا الكمبيوتر.", "Nicht verbunden — Shots bleiben auf diesem Computer."),
        ["settings.wrong"] = ("Wrong password, or the server cannot be reached ({0}).", "كلمة السر خاطئة أو تعذر الوصول إلى السيرفر ({0}).", "Falsches Passwort oder Server nicht erreichbar ({0})."),
        ["settings.autoSync"] = ("Sync automatically", "مزامنة تلقائية", "Automatisch synchronisieren"),
        ["settings.syncNow"] = ("Sync now", "زامن الآن", "Jetzt synchronisieren"),
        ["settings.openSite"] = ("Open on the web", "فتح في المتصفح", "Im Browser öffnen"),
        ["sync.off"] = ("Only on this computer", "على هذا الكمبيوتر فقط", "Nur auf diesem Computer"),
        ["sync.working"] = ("Syncing…", "جارٍ المزامنة…", "Synchronisiere…"),
        ["sync.ok"] = ("Synced {0}", "تمت المزامنة {0}", "Synchronisiert {0}"),
        ["sync.offline"] = ("Server not reachable — {0} waiting", "الخادم غير متاح — {0} بالانتظار", "Server nicht erreichbar — {0} warten"),
        ["sync.login"] = ("Sign in again in the settings", "سجّل الدخول مجدداً من الإعدادات", "Bitte in den Einstellungen neu anmelden"),
        ["about.title"] = ("About Ralrorex Shot", "حول Ralrorex Shot", "Über Ralrorex Shot"),
        ["about.text"] = ("Ralrorex Shot waits in the background while you study. A shortcut freezes the screen with your last area already framed: Enter takes it, or drag a new area. Pictures are saved in your folder; review them here or on the phone with notes and easy / medium / hard marks.",
                          "ينتظر Ralrorex Shot في الخلفية أثناء دراستك. اختصار يجمّد الشاشة وآخر منطقة محددة جاهزة: Enter يأخذها، أو اسحب منطقة جديدة. تُحفظ الصور في مجلدك؛ وتراجعها هنا أو على الهاتف مع الملاحظات وتقييم سهل / متوسط / صعب.",
                          "Ralrorex Shot wartet beim Lernen im Hintergrund. Ein Tastenkürzel friert den Bildschirm mit deinem letzten Bereich ein: Enter nimmt ihn auf, oder zieh einen neuen Bereich. Bilder landen in deinem Ordner; wiederhole sie hier oder am Handy mit Notizen und leicht / mittel / schwer."),
        ["about.phone"] = ("iPhone (with Tailscale on): open the same address in Safari, sign in once, Share → “Add to Home Screen”.",
                           "الآيفون (مع تشغيل Tailscale): افتح نفس العنوان في Safari، سجّل الدخول مرة، ثم مشاركة ← «إضافة إلى الشاشة الرئيسية».",
                           "iPhone (mit Tailscale an): dieselbe Adresse in Safari öffnen, einmal anmelden, Teilen → „Zum Home-Bildschirm“."),
        ["about.version"] = ("Version {0}", "الإصدار {0}", "Version {0}"),
        ["about.log"] = ("Open the log", "فتح سجل الأحداث", "Protokoll öffnen"),
        ["about.data"] = ("Open the data folder", "فتح مجلد البيانات", "Datenordner öffnen"),

        // —— Note shots: text cards to study next to the screenshots; Ralrorex Note
        //    is where they are written (each save becomes a version there). ——
        ["nav.notes"] = ("Note shots", "ملاحظات شوت", "Note-Shots"),
        ["noteShots.title"] = ("Note shots", "ملاحظات شوت", "Note-Shots"),
        ["notes.subtitle"] = ("Text cards to study, next to your screenshots: written in Ralrorex Note with the “Note shot” button (they follow every edit) or on the phone. They are reviewed easy / medium / hard like shots and synced with your home server.",
                              "بطاقات نصية للدراسة بجانب لقطاتك: تكتبها في Ralrorex Note بزر «ملاحظة شوت» (وتتبع كل تعديل) أو على الهاتف. تُراجع سهل / متوسط / صعب مثل اللقطات وتتزامن مع سيرفرك المنزلي.",
                              "Textkarten zum Lernen neben deinen Screenshots: in Ralrorex Note mit der Schaltfläche „Note-Shot“ geschrieben (sie folgen jeder Änderung) oder am Handy. Sie werden wie Shots leicht / mittel / schwer wiederholt und mit deinem Heimserver abgeglichen."),
        ["notes.new"] = ("New note shot", "ملاحظة شوت جديدة", "Neuer Note-Shot"),
        ["notes.empty"] = ("No note shots yet. Open Ralrorex Note, write, and press “Note shot” — or click “New note shot”.",
                           "لا توجد ملاحظات شوت بعد. افتح Ralrorex Note واكتب واضغط «ملاحظة شوت» — أو اضغط «ملاحظة شوت جديدة».",
                           "Noch keine Note-Shots. Öffne Ralrorex Note, schreib und drück „Note-Shot“ — oder klick „Neuer Note-Shot“."),
        ["notes.search"] = ("Search the text, titles, subjects…", "ابحث في النص والعناوين والمواد…", "Text, Titel, Fächer durchsuchen…"),
        ["notes.openInNote"] = ("Edit in Ralrorex Note", "تحرير في Ralrorex Note", "In Ralrorex Note bearbeiten"),
        ["noteShots.edit"] = ("Edit here", "تعديل هنا", "Hier bearbeiten"),
        ["notes.save"] = ("Save", "حفظ", "Speichern"),
        ["notes.cancel"] = ("Cancel", "إلغاء", "Abbrechen"),
        ["notes.copy"] = ("Copy text", "نسخ النص", "Text kopieren"),
        ["notes.written"] = ("Written {0}", "كُتبت {0}", "Geschrieben {0}"),
        ["notes.linked"] = ("Linked with Ralrorex Note: {0}", "مرتبطة بـ Ralrorex Note: {0}", "Mit Ralrorex Note verknüpft: {0}"),
        ["notes.notLinked"] = ("Written on the phone or the web. “Edit in Ralrorex Note” links it with a note file.",
                               "كُتبت على الهاتف أو الويب. «تحرير في Ralrorex Note» يربطها بملف ملاحظة.",
                               "Am Handy oder im Web geschrieben. „In Ralrorex Note bearbeiten“ verknüpft ihn mit einer Notizdatei."),
        ["notes.words"] = ("{0} words", "{0} كلمة", "{0} Wörter"),
        ["noteShots.delete"] = ("Delete note shot", "حذف ملاحظة الشوت", "Note-Shot löschen"),
        ["noteShots.confirmDelete"] = ("Delete this note shot and its notes? The note file in Ralrorex Note stays.",
                                   "حذف ملاحظة الشوت هذه وملاحظاتها؟ ملف الملاحظة في Ralrorex Note يبقى.",
                                   "Diesen Note-Shot und seine Notizen löschen? Die Notizdatei in Ralrorex Note bleibt."),
        ["notes.noteOff"] = ("Turn on Note under Ralrorex → General to write note shots in Ralrorex Note.",
                             "فعّل Note من Ralrorex → General لكتابة ملاحظات شوت في Ralrorex Note.",
                             "Schalte Note unter Ralrorex → General ein, um Note-Shots in Ralrorex Note zu schreiben."),
        ["notes.badge"] = ("Note", "ملاحظة", "Notiz"),
        ["review.showText"] = ("Show the text · Space", "أظهر النص · Space", "Text zeigen · Leertaste"),
        ["review.hideText"] = ("Hide the text", "أخفِ النص", "Text verbergen"),

        // —— Lists: named groups of shots, any subject (a shot can be several) ——
        ["lists.title"] = ("Lists", "القوائم", "Listen"),
        ["lists.new"] = ("New list", "قائمة جديدة", "Neue Liste"),
        ["lists.name"] = ("Name of the list", "اسم القائمة", "Name der Liste"),
        ["lists.color"] = ("Colour", "اللون", "Farbe"),
        ["lists.save"] = ("Save", "حفظ", "Speichern"),
        ["lists.cancel"] = ("Cancel", "إلغاء", "Abbrechen"),
        ["lists.rename"] = ("Rename…", "إعادة تسمية…", "Umbenennen…"),
        ["lists.delete"] = ("Delete list", "حذف القائمة", "Liste löschen"),
        ["lists.confirmDelete"] = ("Delete the list “{0}”? The shots in it stay.", "حذف القائمة «{0}»؟ اللقطات التي فيها تبقى.", "Die Liste „{0}“ löschen? Die Shots darin bleiben."),
        ["lists.review"] = ("Review this list", "راجع هذه القائمة", "Diese Liste wiederholen"),
        ["lists.count"] = ("{0} shots · from any subject; a shot can be in several lists.", "{0} لقطة · من أي مادة؛ يمكن أن تكون اللقطة في أكثر من قائمة.", "{0} Shots · aus jedem Fach; ein Shot kann in mehreren Listen sein."),
        ["lists.empty"] = ("This list is empty. Right-click a shot → “Add to list”, or open a shot and switch the list on under “In lists”.",
                           "هذه القائمة فارغة. انقر بالزر الأيمن على لقطة ← «أضف إلى قائمة»، أو افتح لقطة وفعّل القائمة تحت «في القوائم».",
                           "Diese Liste ist leer. Rechtsklick auf einen Shot → „Zu Liste hinzufügen“, oder einen Shot öffnen und die Liste unter „In Listen“ einschalten."),
        ["lists.in"] = ("In lists", "في القوائم", "In Listen"),
        ["lists.addTo"] = ("Add to list", "أضف إلى قائمة", "Zu Liste hinzufügen"),
        ["lists.newEllipsis"] = ("New list…", "قائمة جديدة…", "Neue Liste…"),
        ["lists.open"] = ("Open", "فتح", "Öffnen"),
        ["sync.refused"] = ("{0} not sent (see tooltip)", "{0} لم تُرسل (انظر التلميح)", "{0} nicht gesendet (siehe Tooltip)"),

        // —— Highlights (Ctrl+Shift+H): the selection or the word at the cursor;
        //    again removes it ——
        ["notes.highlight"] = ("Highlight", "تظليل", "Markieren"),
        ["notes.highlightHint"] = ("Highlights the selected text or the word at the cursor; again removes it · Ctrl+Shift+H",
                                   "يظلّل النص المحدد أو الكلمة عند المؤشر، ومرة ثانية يزيل التظليل · Ctrl+Shift+H",
                                   "Markiert den ausgewählten Text oder das Wort am Cursor; nochmals entfernt es · Strg+Umschalt+H"),
        ["notes.subtitleApp"] = ("Text cards to study, next to your screenshots: written here, in Ralrorex Note or on the phone. Highlight important words with Ctrl+Shift+H. They are reviewed easy / medium / hard like shots and synced with your home server.",
                                 "بطاقات نصية للدراسة بجانب لقطاتك: تكتبها هنا أو في Ralrorex Note أو على الهاتف. ظلّل الكلمات المهمة بـ Ctrl+Shift+H. تُراجع سهل / متوسط / صعب مثل اللقطات وتتزامن مع سيرفرك المنزلي.",
                                 "Textkarten zum Lernen neben deinen Screenshots: hier, in Ralrorex Note oder am Handy geschrieben. Wichtige Wörter mit Strg+Umschalt+H markieren. Sie werden wie Shots leicht / mittel / schwer wiederholt und mit deinem Heimserver abgeglichen."),
        ["notes.emptyApp"] = ("No note shots yet. Click “New note shot” and write.",
                              "لا توجد ملاحظات شوت بعد. اضغط «ملاحظة شوت جديدة» واكتب.",
                              "Noch keine Note-Shots. Klick „Neuer Note-Shot“ und schreib."),
        ["notes.editText"] = ("Edit text", "تعديل النص", "Text bearbeiten"),
        ["notes.confirmDeleteApp"] = ("Delete this note shot and its notes?",
                                      "حذف ملاحظة الشوت هذه وملاحظاتها؟",
                                      "Diesen Note-Shot und seine Notizen löschen?"),
    };
}
