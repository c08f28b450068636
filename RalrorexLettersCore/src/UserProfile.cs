using Ralrorex.Shared;

namespace Ralrorex.Letters.Core;

/// <summary>Stammdaten des eigenen Haushalts, erscheinen im Anschreiben als Absender.</summary>
public sealed class UserProfile : ObservableObject
{
    /// <summary>
    /// Setters turn null into an empty string, so the Length checks never see null.
    /// </summary>
    private string _name = string.Empty;
    /// <summary>Vor- und Nachname, unter den Anschreiben unterschrieben.</summary>
    public string Name { get => _name; set => Set(ref _name, value ?? string.Empty); }

    private string _street = string.Empty;
    /// <summary>Straße mit Hausnummer.</summary>
    public string Street { get => _street; set => Set(ref _street, value ?? string.Empty); }

    private string _postalCode = string.Empty;
    public string PostalCode { get => _postalCode; set => Set(ref _postalCode, value ?? string.Empty); }

    private string _city = string.Empty;
    public string City { get => _city; set => Set(ref _city, value ?? string.Empty); }

    private string _phone = string.Empty;
    /// <summary>Für Rückfragen der Behörde, freiwillig.</summary>
    public string Phone { get => _phone; set => Set(ref _phone, value ?? string.Empty); }

    private string _email = string.Empty;
    public string Email { get => _email; set => Set(ref _email, value ?? string.Empty); }

    /// <summary>Vollständig genug, um als Absender auf ein Anschreiben zu passen.</summary>
    public bool IsComplete => Name.Length > 0 && Street.Length > 0 && City.Length > 0;

    /// <summary>Absenderblock für den Kopf eines Anschreibens — fehlende Angaben bleiben als
    /// eckige Klammerfelder stehen, die man beim Absenden füllt, statt weggelassene Zeilen.</summary>
    public string SenderBlock()
    {
        // Name, street and the postal code and city line always appear. A blank or whitespace-only
        // value gets a bracket placeholder.
        var lines = new List<string>
        {
            Or(Name, "[Vorname Nachname]"),
            Or(Street, "[Straße Hausnummer]"),
            $"{Or(PostalCode, "[PLZ]")} {Or(City, "[Ort]")}",
        };
        // Phone and e-mail lines are left out when empty rather than given placeholders.
        if (Phone.Length > 0) lines.Add("Tel.: " + Phone);
        if (Email.Length > 0) lines.Add("E-Mail: " + Email);
        return string.Join('\n', lines);
    }

    /// <summary>
    /// Whitespace-only counts as missing, and other values are printed trimmed.
    /// </summary>
    private static string Or(string value, string placeholder) =>
        string.IsNullOrWhiteSpace(value) ? placeholder : value.Trim();
}

/// <summary>Lokale Einstellungen der App, in einer Datei gespeichert.</summary>
public sealed class LettersSettings : ObservableObject
{
    public int SchemaVersion { get; set; } = 1;

    /// <summary>Stammdaten des Absenders.</summary>
    public UserProfile Profile { get; set; } = new();

    /// <summary>
    /// The setter clamps to 0..30, so 45 becomes 30 and -1 becomes 0, which turns reminders off.
    /// </summary>
    private int _reminderDays = 3;

    /// <summary>Wie viele Tage vor einer Frist das Popup erscheint; 0 schaltet die Erinnerung aus.</summary>
    public int ReminderDays { get => _reminderDays; set => Set(ref _reminderDays, Math.Clamp(value, 0, 30)); }

    private bool _preferVisionOcr = true;

    /// <summary>Auch eingelesene Scans und Fotos an das KI-Sehen geben, wenn eines eingerichtet ist.
    /// Aus schaut nur noch textfähige PDFs an — gescannte Briefe bleiben ohne Lesehilfe unlesbar,
    /// die KI behandelt sie ohnehin nur wie ein Foto.</summary>
    public bool PreferVisionOcr { get => _preferVisionOcr; set => Set(ref _preferVisionOcr, value); }

    /// <summary>
    /// The fallback factory gives the defaults: 3 reminder days, with vision OCR on.
    /// </summary>
    public static LettersSettings Load(string file) => JsonFile.LoadOrDefault(file, () => new LettersSettings());

    public void Save(string file) => JsonFile.Save(file, this);
}
