/*
 * Tests the Mss service client library against the Mss stub. xUnit creates the class for each
 * test, so every test gets its own stub on a free loopback port and stops it in Dispose. Client
 * builds a new service provider from an in-memory configuration section through
 * AddMssServiceClient, so each call gives a client with its own address, license key and cache
 * lifetimes. StubPassword changes the password the stub accepts. Afterwards the client's calls
 * fail, which shows whether an answer came from a cache or from the stub.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Allabex.Orchard.Libs.MssDomainModels;
using Allabex.Orchard.Libs.MssServiceClient;
using Allabex.Orchard.Libs.MssServiceClient.Service;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace Backend.Tests.MssClient
{
    /// <summary>Each test gets its own stubs/Mss on a free loopback port.</summary>
    public class MssServiceClientTests : IDisposable
    {
        /// <summary>
        /// The SNILS is in digits only; the lookup test also passes it with separators.
        /// </summary>
        const string Snils = "11223344595", Ogrn = "1027800001239";
        readonly string url;
        readonly WebApplication stub;

        public MssServiceClientTests()
        {
            // Port 0 gets a free port from the system. The listener is stopped at once so the stub
            // can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            stub = MssStub.MssServer.Build(url);
            stub.StartAsync().GetAwaiter().GetResult();
        }

        public void Dispose() => stub.DisposeAsync().AsTask().GetAwaiter().GetResult();

        IMssServiceClient Client(long memoryMinutes = 5, long diskMinutes = 0, string address = null, string licenseKey = "test-key")
        {
            // As the tests use them, a lifetime of 0 turns that cache off and an empty Url or
            // LicenseKey must be refused.
            var section = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["Url"] = address ?? url, ["UserName"] = "mss", ["Password"] = "mss-stub", ["LicenseKey"] = licenseKey,
                ["DbServer"] = "localhost", ["DbName"] = "mss",
                ["HttpMemoryCacheLifeTimeMinutes"] = memoryMinutes.ToString(), ["DiskCacheLifeTimeMinutes"] = diskMinutes.ToString()
            }).Build();
            // A new provider per call, so clients never share a memory cache. An invalid section
            // makes this resolve throw OptionsValidationException.
            return new ServiceCollection().AddMssServiceClient(section).BuildServiceProvider().GetRequiredService<IMssServiceClient>();
        }

        /// <summary>
        /// The tests rely on the stub checking the password from its configuration on each request,
        /// so a change here makes later calls fail.
        /// </summary>
        void StubPassword(string password) => stub.Configuration["Mss:Password"] = password;

        [Fact]
        public async Task TenantBySnilsAndOgrn()
        {
            var client = Client();
            // The lookup accepts a SNILS with separators.
            var person = await client.GetArendatorInfoBySnils("112-233-445 95");
            Assert.Equal((1001L, ArendatorType.IP, "781012345650"), (person.Id, person.Type, person.Inn));
            Assert.Equal("Паспорт 4010 123456", person.IdentificationDocument);
            var company = await client.GetArendatorInfoByOgrn(Ogrn);
            Assert.Equal((ArendatorType.UR, "781201001", "044030999", true), (company.Type, company.Kpp, company.BankDetails.Bik, company.HasActiveAgreement));
            // An unknown SNILS gives null rather than an exception.
            Assert.Null(await client.GetArendatorInfoBySnils("00000000000"));
            // blank: no call at all, so an address nobody listens on does no harm
            Assert.Null(await Client(address: "http://127.0.0.1:9").GetArendatorInfoBySnils(" "));
        }

        [Fact]
        public async Task ContractsOrderedAndKeptOnDisk()
        {
            // Memory cache off and disk cache on, so this answer is written to disk.
            var contracts = await Client(memoryMinutes: 0, diskMinutes: 60).GetContractsBySnils(Snils);
            // Contracts are expected in id order, 2001 to 2005.
            Assert.Equal(new long[] { 2001, 2002, 2003, 2004, 2005 }, contracts.Select(c => c.Id));
            Assert.Equal((15400m, 812.35m), (contracts[1].DebtBase, contracts[1].DebtPenalties));
            Assert.Equal(7, (await Client().GetContractsByOgrn(Ogrn)).Count);

            StubPassword("changed");
            // After the password change, a new client with disk caching still returns the same
            // contracts, so the answer came from disk.
            var cached = await Client(memoryMinutes: 0, diskMinutes: 60).GetContractsBySnils(Snils);
            Assert.Equal(contracts.Select(c => c.Id), cached.Select(c => c.Id));
            // With both caches off the call reaches the stub, fails, and gives an empty list.
            Assert.Empty(await Client(memoryMinutes: 0, diskMinutes: 0).GetContractsBySnils(Snils));
        }

        [Fact]
        public async Task NotificationsBySnilsAndOgrn()
        {
            var client = Client();
            var notifications = await client.GetNotificationsBySnils(Snils);
            Assert.Equal(new long[] { 4001, 4002, 4003 }, notifications.Select(n => n.Id));
            Assert.Equal("Задолженность по арендной плате", notifications[1].Theme);
            Assert.Equal(new long[] { 4004, 4005 }, (await client.GetNotificationsByOgrn(Ogrn)).Select(n => n.Id));
        }

        [Fact]
        public async Task OperationsOfContract()
        {
            var operations = await Client().GetContractOperations(3001);
            Assert.Equal(new long[] { 5007, 5008, 5009 }, operations.Select(o => o.Id));
            // Every operation returned belongs to the contract asked for.
            Assert.All(operations, o => Assert.Equal(3001, o.ContractId));
            Assert.Equal((45210.70m, 10000m), (operations[1].SumP, operations[2].SumS));
        }

        [Fact]
        public async Task UpdateAdditionalInfo()
        {
            var client = Client();
            // Person and company are not read before the updates, so the reads below cannot come
            // from a cache.
            Assert.True(await client.UpdateArendatorAdditionalInfoBySnils(Snils, new ArendatorAdditionalInfo { Phone = "+7 900 000-00-01", Email = "почта@пример.рф" }));
            Assert.True(await client.UpdateArendatorAdditionalInfoByOgrn(Ogrn, new ArendatorAdditionalInfo { Phone = "+7 900 000-00-02", Email = "b@example.ru" }));
            // Updating an unknown SNILS returns false.
            Assert.False(await client.UpdateArendatorAdditionalInfoBySnils("00000000000", new ArendatorAdditionalInfo { Phone = "1", Email = "c@example.ru" }));
            var person = await client.GetArendatorInfoBySnils(Snils);
            var company = await client.GetArendatorInfoByOgrn(Ogrn);
            Assert.Equal(("+7 900 000-00-01", "почта@пример.рф"), (person.Phone, person.Email));
            Assert.Equal(("+7 900 000-00-02", "b@example.ru"), (company.Phone, company.Email));
        }

        [Fact]
        public void RefusedWithoutUrlOrLicenseKey()
        {
            Assert.Throws<OptionsValidationException>(() => Client(address: ""));
            Assert.Throws<OptionsValidationException>(() => Client(licenseKey: ""));
        }

        [Fact]
        public async Task RepeatedCallServedFromMemoryCache()
        {
            var client = Client();
            Assert.NotNull(await client.GetArendatorInfoByOgrn(Ogrn));
            StubPassword("changed");
            // Same client after the password change: 1002 can only come from its memory cache.
            Assert.Equal(1002, (await client.GetArendatorInfoByOgrn(Ogrn)).Id);
        }

        [Fact]
        public async Task ErrorAnswerNotCached()
        {
            var client = Client();
            var onDisk = Client(memoryMinutes: 0, diskMinutes: 60);
            StubPassword("changed");
            // The failed calls give null and empty lists, and none of them may be cached.
            Assert.Null(await client.GetArendatorInfoByOgrn(Ogrn));
            Assert.Empty(await onDisk.GetContractsByOgrn(Ogrn));
            Assert.Empty(await onDisk.GetNotificationsByOgrn(Ogrn));
            StubPassword("mss-stub");
            // With the password restored, the same clients reach the stub again, so nothing from
            // the failed calls was kept.
            Assert.Equal(1002, (await client.GetArendatorInfoByOgrn(Ogrn)).Id);
            Assert.Equal(7, (await onDisk.GetContractsByOgrn(Ogrn)).Count);
            Assert.Equal(2, (await onDisk.GetNotificationsByOgrn(Ogrn)).Count);
        }

        [Fact]
        public async Task DatesAreYyyyMMdd()
        {
            var contracts = await Client().GetContractsByOgrn(Ogrn);
            var cancelled = contracts.First(c => c.Id == 3003);
            // The stub's dates are read in yyyyMMdd form. A contract without a cancellation date
            // gives null.
            Assert.Equal((new DateTime(2015, 4, 2), new DateTime(2019, 3, 1)), (cancelled.Date.Value, cancelled.DateCancel.Value));
            Assert.Null(contracts.First(c => c.Id == 3001).DateCancel);
        }
    }
}
