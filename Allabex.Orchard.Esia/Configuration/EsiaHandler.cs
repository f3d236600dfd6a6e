/*
 * Runs OAuth 2.0 sign-in against ESIA. Both the challenge and the token request carry parameters
 * built by GetSignedParameters, whose client_secret comes from IEsiaSignService. After the code
 * exchange, CreateTicketAsync takes the person's oid from the access token and loads that person
 * and their organizations with GetAsync. It refuses unconfirmed accounts and turns the name,
 * SNILS, INN and the OGRNs into claims. All endpoints and the client id come from EsiaOptions.
 */
using System.Buffers.Text;
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.Json;

using Allabex.Orchard.Esia.Exceptions;
using Allabex.Orchard.Esia.Services;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Allabex.Orchard.Esia.Configuration;

/// <summary>
/// OAuth 2.0 against ESIA: the client_secret of the authorization and token requests is the
/// signature of scope + timestamp + client_id + state.
/// </summary>
public class EsiaHandler : OAuthHandler<EsiaOptions>
{
    private readonly IEsiaSignService _esiaSignService;

    public EsiaHandler(IOptionsMonitor<EsiaOptions> options, ILoggerFactory logger, UrlEncoder encoder, IEsiaSignService esiaSignService)
        : base(options, logger, encoder)
    {
        _esiaSignService = esiaSignService;
    }

    protected override string BuildChallengeUrl(AuthenticationProperties properties, string redirectUri)
    {
        // The protected authentication properties travel as state and come back on the callback,
        // where the base handler unprotects them.
        var parameters = GetSignedParameters(Options.StateDataFormat.Protect(properties));
        parameters["redirect_uri"] = redirectUri;
        parameters["response_type"] = "code";
        parameters["access_type"] = "online";
        return QueryHelpers.AddQueryString(Options.AuthorizationEndpoint, parameters);
    }

    protected override async Task<OAuthTokenResponse> ExchangeCodeAsync(OAuthCodeExchangeContext context)
    {
        // The token request is signed with a fresh random state of its own, not with the state
        // sent in the challenge.
        var parameters = GetSignedParameters(Guid.NewGuid().ToString());
        parameters["code"] = context.Code;
        parameters["grant_type"] = "authorization_code";
        parameters["redirect_uri"] = context.RedirectUri;
        parameters["token_type"] = "Bearer";

        using var response = await Backchannel.PostAsync(Options.TokenEndpoint, new FormUrlEncodedContent(parameters), Context.RequestAborted);
        var body = await response.Content.ReadAsStringAsync(Context.RequestAborted);
        // On success the body is parsed as the token JSON; otherwise the raw body goes into the
        // failure message.
        return response.IsSuccessStatusCode
            ? OAuthTokenResponse.Success(JsonDocument.Parse(body))
            : OAuthTokenResponse.Failed(new AuthenticationFailureException("ESIA refused the code: " + body));
    }

    protected override async Task<AuthenticationTicket> CreateTicketAsync(ClaimsIdentity identity, AuthenticationProperties properties, OAuthTokenResponse tokens)
    {
        // The person's oid is the subject of the access token.
        var payload = JsonDocument.Parse(Base64Url.DecodeFromChars(tokens.AccessToken.Split('.')[1])).RootElement;
        // ToString gives the raw text whether the value is a JSON string or a number.
        var oid = payload.GetProperty("urn:esia:sbj_id").ToString();

        var person = await GetAsync($"{Options.UserInformationEndpoint}/{oid}", tokens.AccessToken);
        // GetBoolean throws if "trusted" is missing or not a boolean, so the sign-in then fails
        // with that exception.
        if (!person.GetProperty("trusted").GetBoolean())
        {
            throw new UntrustedUserException("The ESIA account is not confirmed");
        }

        var organizations = await GetAsync($"{Options.UserInformationEndpoint}/{oid}/orgs?embed=(elements)", tokens.AccessToken);

        void AddClaim(string type, string value)
        {
            // Empty or missing values add no claim at all rather than an empty one.
            if (!string.IsNullOrEmpty(value))
            {
                identity.AddClaim(new Claim(type, value, ClaimValueTypes.String, ClaimsIssuer));
            }
        }

        AddClaim(ClaimTypes.NameIdentifier, oid);
        // Missing name parts are dropped before joining: lastName "A", firstName "B" and no
        // middleName give "A B".
        AddClaim("esia_name", string.Join(" ", new[] { "lastName", "firstName", "middleName" }.Select(x => GetString(person, x)).Where(x => !string.IsNullOrEmpty(x))));
        AddClaim("esia_snils", GetString(person, "snils"));
        AddClaim("esia_inn", GetString(person, "inn"));
        // An organization without "ogrn" contributes an empty item between the commas.
        AddClaim("esia_ogrns", string.Join(",", organizations.GetProperty("elements").EnumerateArray().Select(x => GetString(x, "ogrn"))));

        return new AuthenticationTicket(new ClaimsPrincipal(identity), properties, Scheme.Name);
    }

    private Dictionary<string, string> GetSignedParameters(string state)
    {
        var scope = FormatScope();
        // The same timestamp string is both sent and signed, so the two always agree. It is UTC in
        // invariant culture with a fixed "+0000" suffix.
        var timestamp = DateTime.UtcNow.ToString("yyyy.MM.dd HH:mm:ss +0000", CultureInfo.InvariantCulture);
        return new Dictionary<string, string>
        {
            ["client_id"] = Options.ClientId,
            ["scope"] = scope,
            ["state"] = state,
            ["timestamp"] = timestamp,
            ["client_secret"] = _esiaSignService.Sign(scope + timestamp + Options.ClientId + state),
        };
    }

    private async Task<JsonElement> GetAsync(string address, string accessToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, address);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await Backchannel.SendAsync(request, Context.RequestAborted);
        // A non-success status throws here instead of returning a body.
        response.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync(Context.RequestAborted)).RootElement;
    }

    private static string GetString(JsonElement element, string name)
    {
        // Returns null when the property is absent.
        return element.TryGetProperty(name, out var value) ? value.GetString() : null;
    }
}
