using System.Text.Json;
using Xunit;

namespace CeidgExplorer.Testy;

[Collection("Rejestry")]
public class WykazVatTesty
{
    static readonly CancellationToken Bez = CancellationToken.None;

    [Fact]
    public async Task PoNipach_PolaIStatusNumerSpozaWykazuPominiety()
    {
        // 6764527368 isn't on the list, so only one firm comes back.
        var firmy = await new KlientWykazVat().PoNipachAsync(new List<string> { "8067667324", "6764527368" }, Bez, null!);
        var f = Assert.Single(firmy);
        Assert.Equal(("VAT-8067667324", "Wykaz VAT", "VAT czynny", "022741713", "2015-03-02"),
                     (f.Id, f.Zrodlo, f.Status, f.Regon, f.DataRozpoczecia));
        // The postal code and the city come out of the one upper-case address string; the street
        // keeps the part before the comma.
        Assert.Equal(("00-896", "WARSZAWA"), (f.Kod, f.Miasto));
        Assert.StartsWith("UL. OGRODOWA 12", f.Ulica);
        Assert.Equal("Czynny", f.Szczegoly!.Value.GetProperty("statusVat").GetString());
    }

    [Fact]
    public async Task PoRegonach_SpolkaZAdresemSiedziby()
    {
        var firmy = await new KlientWykazVat().PoRegonachAsync(new List<string> { "255533368", "381833070" }, Bez, null!);
        Assert.Equal(2, firmy.Count);
        var spolka = firmy.Single(f => f.Regon == "255533368");
        Assert.Equal(("7625937962", "0000867446", "WARSZAWA"), (spolka.Nip, spolka.Krs, spolka.Miasto));
        Assert.Equal("VAT zwolniony", firmy.Single(f => f.Regon == "381833070").Status);
    }

    [Fact]
    public async Task PonadTrzydziesciNumerow_PaczkamiICale()
    {
        using var dane = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "firmy.json")));
        var naLiscie = dane.RootElement.GetProperty("firmy").EnumerateArray()
            .Where(f => f.GetProperty("statusVat").GetString() != "")
            .Select(f => f.GetProperty("nip").GetString()!).ToList();
        // More than 30 numbers, so one request can't hold them all and the batching is exercised.
        Assert.True(naLiscie.Count > 30);

        var firmy = await new KlientWykazVat().PoNipachAsync(naLiscie, Bez, null!);
        Assert.Equal(naLiscie.OrderBy(n => n), firmy.Select(f => f.Nip).OrderBy(n => n));
    }

    [Fact]
    public async Task ZlyNumer_BladApiZKomunikatemUslugi()
    {
        var blad = await Assert.ThrowsAsync<BladApi>(() =>
            new KlientWykazVat().PoNipachAsync(new List<string> { "525224848" }, Bez, null!));
        Assert.Equal(400, blad.Kod);
        Assert.Contains("WL-", blad.Message);
    }
}
