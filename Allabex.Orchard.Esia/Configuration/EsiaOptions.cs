using Microsoft.AspNetCore.Authentication.OAuth;

namespace Allabex.Orchard.Esia.Configuration;

/// <summary>
/// Options of the "Esia" scheme. UserInformationEndpoint is the address of the persons
/// ("/rs/prns"); a person is read at /{oid} and the person's organisations at /{oid}/orgs.
/// </summary>
public class EsiaOptions : OAuthOptions
{
    public EsiaOptions()
    {
        CallbackPath = "/signin-esia";
        UsePkce = false;
    }
}
