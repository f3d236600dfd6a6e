/*
 * Tests the host's Mss pages end to end. MssHost builds its own EsiaHost, with a new certificate,
 * ESIA stub and host, and starts an Mss stub on a loopback port. The constructor points the host's
 * MssServiceConfig:Url at that stub through IConfiguration. It also replaces the ESIA users file
 * with people 11 to 14, whose SNILS or OGRN the pages use to find the tenant. Each test signs one
 * person in and reads HTML under /mss, taking contract ids from Detail links. The last test stops
 * the Mss stub and restarts it on the same address, so later tests still find it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Backend.Tests.Esia;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Backend.Tests.Mss;

/// <summary>
/// The ESIA tests' host (it loads this module too) with stubs/Mss on a free loopback port. People: 11 the ИП
/// (by SNILS), 12 the ООО (by OGRN), 13 the АО with 12 contracts and 11 notifications, 14 no tenant.
/// </summary>
public sealed class MssHost : IDisposable
{
    /// <summary>
    /// Its constructor signs in person 1 from the default users file before this host rewrites the
    /// file.
    /// </summary>
    public readonly EsiaHost Esia = new();
    /// <summary>
    /// Not readonly: the stopped-stub test assigns a new stub here.
    /// </summary>
    public WebApplication Mss = StartMss("http://127.0.0.1:0");
    /// <summary>
    /// Kept so a restarted stub binds the address the host was given.
    /// </summary>
    public readonly string Url;

    public MssHost()
    {
        Url = Mss.Urls.First();
        // Written into the running host's configuration; the tests rely on the Mss pages reading
        // it when they call out.
        Esia.Get<IConfiguration>()["MssServiceConfig:Url"] = Url;
        // Replaces the people the ESIA stub returns. Person 11 has a SNILS only, 13 an
        // organisation only, and 14 has both, yet no tenant.
        File.WriteAllText(Esia.UsersFile, """
            [{"oid":11,"lastName":"Смирнова","snils":"112-233-445 95","trusted":true},
             {"oid":12,"lastName":"Кузнецов","snils":"123-456-789 64","trusted":true,"orgs":[{"ogrn":"1027800001239"}]},
             {"oid":13,"lastName":"Волков","trusted":true,"orgs":[{"ogrn":"1027800004561"}]},
             {"oid":14,"lastName":"Иванов","snils":"111-222-333 44","trusted":true,"orgs":[{"ogrn":"1027700000001"}]}]
            """);
    }

    /// <summary>
    /// Static so a test can restart the stub on the saved address. Start returns once the stub is
    /// listening.
    /// </summary>
    public static WebApplication StartMss(string url)
    {
        var mss = MssStub.MssServer.Build(url);
        mss.Start();
        return mss;
    }

    public async Task<HttpClient> SignInAsync(int oid) => (await Esia.SignInAsync(oid)).Client;

    public void Dispose()
    {
        Esia.Dispose();
        Mss.DisposeAsync().AsTask().Wait();
    }
}

public class MssTests : IClassFixture<MssHost>
{
    private readonly MssHost _host;

    public MssTests(MssHost host)
    {
        _host = host;
    }

    /// <summary>
    /// Takes contract ids from links ending in Detail/&lt;digits&gt;" in page order, e.g.
    /// Detail/2002" gives "2002".
    /// </summary>
    private static string[] Ids(string page) => Regex.Matches(page, @"Detail/(\d+)""").Select(x => x.Groups[1].Value).ToArray();

    [Fact]
    public async Task MssLeadsToTheTenantsProfile()
    {
        var client = await _host.SignInAsync(11);
        // The sign-in client does not follow redirects, so /mss answers with its redirect and
        // Location is read.
        var location = (await client.GetAsync("/mss")).Headers.Location.OriginalString;
        var page = await client.GetStringAsync(location);

        Assert.Equal("/mss/Profile", location);
        Assert.Contains("<h1>ИП Смирнова А. В.</h1>", page);
        // The SNILS appears on the page as digits only, without the separators it has in the users
        // file.
        Assert.Contains("11223344595", page);
        Assert.Contains("40802810900000012345", page);
    }

    [Fact]
    public async Task ContractsComeTenAPageAndThePagerKeepsTheSearch()
    {
        var client = await _host.SignInAsync(13);
        var first = await client.GetStringAsync("/mss/Contracts?Options.Search=/2022");
        // The pager's page-2 link is taken from the HTML, and &amp; is turned back into & so it
        // can be requested.
        var link = Regex.Match(first, @"href=""(\?[^""]*page=2)""").Groups[1].Value.Replace("&amp;", "&");
        var second = await client.GetStringAsync("/mss/Contracts" + link);

        // Twelve contracts match, so page one holds ten and page two the remaining two.
        Assert.Equal(10, Ids(first).Length);
        // The link keeps the search, with the slash percent-encoded.
        Assert.Equal("?Options.Search=%2F2022&page=2", link);
        Assert.Equal(["6011", "6012"], Ids(second));
        // The search box on page two still shows the search.
        Assert.Contains("value=\"/2022\"", second);
    }

    [Fact]
    public async Task ContractsFilterByTypeAndStatusAndOfferAllValues()
    {
        var client = await _host.SignInAsync(12);
        var ended = await client.GetStringAsync("/mss/Contracts?Options.Status=Расторгнут");
        // Type, status and search combine; all three must match.
        var land = await client.GetStringAsync("/mss/Contracts?Options.Type=Аренда земельного участка&Options.Status=Действует&Options.Search=2");

        Assert.Equal(["3003", "3007"], Ids(ended));
        // The status list still offers every value while one status is filtered.
        Assert.Contains("<option>Действует</option>", ended);
        Assert.Equal(["3002", "3006"], Ids(land));
    }

    [Fact]
    public async Task DetailShowsTheContractWithItsOperationsButNoOtherTenantsContract()
    {
        var client = await _host.SignInAsync(11);
        var page = await client.GetStringAsync("/mss/Contracts/Detail/2002");

        Assert.Contains("Договор № 12/2019 от 15.03.2019", page);
        Assert.Contains("Платежное поручение № 12", page);
        Assert.Contains("<a href=\"/mss/contracts\">Договоры</a>\n / <a href=\"/mss/Contracts/Detail/2002\">Контракт</a>", page);
        // Contract 3001 belongs to person 12's tenant, so person 11 gets the not-found message.
        Assert.Contains("Контракт не найден", await client.GetStringAsync("/mss/Contracts/Detail/3001"));
    }

    [Fact]
    public async Task PrintBillGivesASlipForTheRentDebtAndOneForThePenalties()
    {
        var page = await (await _host.SignInAsync(12)).GetStringAsync("/mss/Contracts/PrintBill/3001");

        Assert.Contains("Реквизиты АРЕНДНАЯ ПЛАТА по договору № 101/2017", page);
        Assert.Contains("Реквизиты ПЕНИ по договору № 101/2017", page);
        // The tenant's name is HTML-encoded, so its quotes appear as &quot;.
        Assert.Contains("Общество с ограниченной ответственностью &quot;Северный ветер&quot;", page);
    }

    [Fact]
    public async Task PrintBillLeavesOutAZeroDebt()
    {
        var client = await _host.SignInAsync(12);
        // Contract 3005 has only penalties, and 3004 has no debt at all.
        var penaltiesOnly = await client.GetStringAsync("/mss/Contracts/PrintBill/3005");
        var none = await client.GetStringAsync("/mss/Contracts/PrintBill/3004");

        Assert.Contains("Реквизиты ПЕНИ", penaltiesOnly);
        Assert.DoesNotContain("АРЕНДНАЯ ПЛАТА", penaltiesOnly);
        Assert.Contains("Задолженности по договору нет", none);
        Assert.DoesNotContain("Реквизиты", none);
    }

    [Fact]
    public async Task NotificationsComeTenAPageWithTitleSearch()
    {
        var client = await _host.SignInAsync(13);
        var first = await client.GetStringAsync("/mss/Notifications?Options.Search=Начисление");
        var second = await client.GetStringAsync("/mss/Notifications?Options.Search=Начисление&page=2");

        Assert.Equal(10, Regex.Matches(first, "<h3>").Count);
        // The page-2 link keeps the search percent-encoded and escapes & in the HTML.
        Assert.Contains("?Options.Search=%D0%9D%D0%B0%D1%87%D0%B8%D1%81%D0%BB%D0%B5%D0%BD%D0%B8%D0%B5&amp;page=2", first);
        // Eleven notifications match, so page two holds one.
        Assert.Single(Regex.Matches(second, "<h3>"));
        Assert.Equal(5, Regex.Matches(await client.GetStringAsync("/mss/Notifications?Options.Search=пени"), "<h3>").Count);
    }

    [Fact]
    public async Task NoTenantIsRefusedAndAStoppedMssServerGivesTheErrorPage()
    {
        // Person 14 signs in but the stub knows no tenant for them.
        Assert.Contains("Арендатор не найден", await (await _host.SignInAsync(14)).GetStringAsync("/mss/Notifications"));

        // Signs in while the stub is still running.
        var client = await _host.SignInAsync(11);
        // Stops the stub, so the profile page's call to it fails.
        await _host.Mss.DisposeAsync();
        try
        {
            var response = await client.GetAsync("/mss/Profile");

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("<h1>Ошибка</h1>", await response.Content.ReadAsStringAsync());
        }
        finally
        {
            // Restarted in finally on the same address so later tests sharing the fixture still
            // reach it.
            _host.Mss = MssHost.StartMss(_host.Url);
        }
    }
}
