using OrchardCore.Modules.Manifest;

[assembly: Module(
    Name = "Esia",
    Version = "1.0.0",
    Description = "Sign-in through ESIA"
)]

[assembly: Feature(
    Id = "Allabex.Orchard.EsiaAuthentication",
    Name = "ESIA Authentication",
    Description = "Authenticates users with their ESIA account"
)]
