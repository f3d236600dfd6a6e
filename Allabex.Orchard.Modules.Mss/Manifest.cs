using OrchardCore.Modules.Manifest;

[assembly: Module(
    Name = "Mss",
    Version = "1.0.0",
    Description = "Личный кабинет арендатора: профиль, договоры, счета, уведомления"
)]
