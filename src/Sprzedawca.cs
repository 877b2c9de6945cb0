namespace CeidgExplorer;

/// <summary>
/// Dane sprzedawcy programu.
/// </summary>
public static class Sprzedawca
{
    public const string Nazwa = "PPHU Przykład Jan Kowalski";
    public const string Wlasciciel = "Jan Kowalski";
    public const string Nip = "0000000000";
    public const string Regon = "000000000";
    public const string Ulica = "ul. Przykładowa 1";
    public const string KodPocztowy = "00-001";
    public const string Miasto = "Przykładowo";
    public const string Telefon = "+48 000 000 000";
    /// <summary>Numer do linku wybierania (tel:) — bez spacji.</summary>
    public const string TelefonLink = "+48000000000";
    public const string Email = "kontakt@sprzedawca.example";

    /// <summary>Strona, na której jest cennik i przycisk zakupu.</summary>
    public const string Strona = "https://www.sprzedawca.example";

    /// <summary>Adres do wpisania w przeglądarce, gdy nie ma gdzie kliknąć.</summary>
    public static string AdresZakupu =>
        !string.IsNullOrEmpty(Strona) ? Strona : "https://sprzedawca.example";

    /// <summary>Czy wszystkie dane zostały uzupełnione w tej wersji programu.</summary>
    public static bool Uzupelniony => true;

    /// <summary>
    /// Street, then a comma, then postal code and city, all on one line.
    /// </summary>
    public static string AdresJednaLinia => Ulica + ", " + KodPocztowy + " " + Miasto;

    public static string Opis()
    {
        if (!Uzupelniony)
            return "Dane sprzedawcy nie zostały jeszcze uzupełnione w tej wersji programu. "
                 + "Kontakt i warunki zakupu znajdziesz na " + AdresZakupu + ".";
        // Each item is on its own line, with a blank line between the identification data and the
        // contact details.
        return Nazwa + "\n" + AdresJednaLinia + "\n" +
               "NIP " + Nip + "  ·  REGON " + Regon + "\n\n" +
               "Telefon: " + Telefon + "\n" +
               "E-mail (zamówienia, reklamacje, odstąpienie od umowy): " + Email + "\n" +
               "Cennik i zamówienia: " + Strona;
    }
}
