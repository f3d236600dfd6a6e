// Example: prints a tenant of the MSS service by SNILS or OGRN (13 or 15 digits), its contracts,
// notifications and the operations of its first contract; with a phone and an e-mail also updates them.
// Usage: dotnet run --project examples/MssClientExample -- SNILS|OGRN [phone e-mail]
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Allabex.Orchard.Libs.MssDomainModels;
using Allabex.Orchard.Libs.MssServiceClient;
using Allabex.Orchard.Libs.MssServiceClient.Service;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace MssClientExample
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // The key may come alone or with a phone and an e-mail; any other argument count
            // prints the usage line and exits with code 2, while a tenant that is not found gives
            // 1.
            if (args.Length != 1 && args.Length != 3)
            {
                Console.WriteLine("Usage: MssClientExample SNILS|OGRN [phone e-mail]");
                return 2;
            }

            // Environment variables are added after the JSON file, so they override it; for
            // example, MssServiceConfig__Url replaces the Url key of the section handed to
            // AddMssServiceClient.
            var configuration = new ConfigurationBuilder()
                .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
                .AddEnvironmentVariables()
                .Build();
            var client = new ServiceCollection()
                .AddMssServiceClient(configuration.GetSection("MssServiceConfig"))
                .BuildServiceProvider()
                .GetRequiredService<IMssServiceClient>();

            string key = args[0];
            // A key of 13 or more characters that are all digits takes the OGRN calls, and
            // anything else takes the SNILS calls. For example, a 13-digit string goes by OGRN,
            // while an 11-digit key, or one written with dashes or spaces, goes by SNILS.
            bool byOgrn = key.Length >= 13 && key.All(char.IsDigit);
            var arendator = byOgrn ? await client.GetArendatorInfoByOgrn(key) : await client.GetArendatorInfoBySnils(key);
            if (arendator == null)
            {
                Console.WriteLine("Арендатор не найден: " + key);
                return 1;
            }

            Console.WriteLine($"Арендатор {arendator.Id} ({arendator.Type}): {arendator.FullName}");
            Console.WriteLine($"  СНИЛС {arendator.Snils}, ОГРН {arendator.Ogrn}, ИНН {arendator.Inn}, тел. {arendator.Phone}, e-mail {arendator.Email}");

            // On the SNILS path, this and the later calls pass the SNILS that the service returned
            // for the tenant, not the argument as typed.
            var contracts = byOgrn ? await client.GetContractsByOgrn(key) : await client.GetContractsBySnils(arendator.Snils);
            Console.WriteLine($"Договоры ({contracts.Count}):");
            foreach (Contract contract in contracts)
            {
                Console.WriteLine($"  {contract.Id} № {contract.Number} от {contract.Date:dd.MM.yyyy}, {contract.Status}, {contract.AboutObject}, долг {contract.DebtBase}, пени {contract.DebtPenalties}");
            }

            var notifications = byOgrn ? await client.GetNotificationsByOgrn(key) : await client.GetNotificationsBySnils(arendator.Snils);
            Console.WriteLine($"Уведомления ({notifications.Count}):");
            foreach (Notification notification in notifications)
            {
                Console.WriteLine($"  {notification.Sended:dd.MM.yyyy} {notification.Theme}");
            }

            // Operations are fetched only for the first contract, and only when there is one,
            // since contracts[0] would fail on an empty list.
            if (contracts.Count > 0)
            {
                var operations = await client.GetContractOperations(contracts[0].Id);
                Console.WriteLine($"Операции по договору {contracts[0].Number} ({operations.Count}):");
                foreach (ContractOperation operation in operations)
                {
                    // The last figure is the sum of the operation's five sums (SumA, SumP, SumS,
                    // SumPrc and SumRas).
                    Console.WriteLine($"  {operation.Date:dd.MM.yyyy} {operation.OperationType}: {operation.Note}, {operation.SumA + operation.SumP + operation.SumS + operation.SumPrc + operation.SumRas}");
                }
            }

            // With three arguments the phone and e-mail are sent. A false result only changes the
            // message: the program still exits with 0.
            if (args.Length == 3)
            {
                var info = new ArendatorAdditionalInfo { Phone = args[1], Email = args[2] };
                bool updated = byOgrn ? await client.UpdateArendatorAdditionalInfoByOgrn(key, info) : await client.UpdateArendatorAdditionalInfoBySnils(arendator.Snils, info);
                Console.WriteLine(updated ? $"Телефон и e-mail обновлены: {info.Phone}, {info.Email}" : "Обновление не выполнено");
            }

            return 0;
        }
    }
}
