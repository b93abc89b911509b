using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Obmelor.Audit.Abstractions;

namespace Obmelor.Server.Auth;

/// <summary>
/// The sign-in stand-in's endpoints. <c>POST /account/login</c> takes the form fields
/// <c>username</c>, <c>password</c> and optional <c>returnUrl</c>, sets the auth cookie and
/// redirects (local URLs only), or answers 401 (the login page's form is sent back to the page);
/// <c>POST /account/logout</c> clears the cookie. Each sign-in, failed or not, and each sign-out
/// is audited with the caller's IP address.
/// </summary>
public static class AccountEndpoints
{
    public static IEndpointRouteBuilder MapAccountEndpoints(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapPost("/account/login", async (HttpContext http, UserDirectory users, IAuditProvider audit) =>
        {
            var form = await http.Request.ReadFormAsync();
            var user = users.Verify(form["username"], form["password"]);
            await audit.LogAsync(AuditEvent.LoginAttempt(form["username"].ToString(), IpAddressOf(http), user is not null));
            // The login page's form always sends returnUrl: it gets the page back with the failure shown.
            if (user is null)
                return form.ContainsKey("returnUrl")
                    ? Results.LocalRedirect("/login?failed=true&ReturnUrl=" + Uri.EscapeDataString(form["returnUrl"].ToString()))
                    : Results.Unauthorized();

            var identity = new ClaimsIdentity(
                [new Claim(ClaimTypes.Name, user.Username), new Claim(ClaimTypes.Role, user.Role.ToString())],
                CookieAuthenticationDefaults.AuthenticationScheme);
            await http.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(identity));
            var returnUrl = form["returnUrl"].ToString();
            var local = returnUrl.StartsWith('/') && !returnUrl.StartsWith("//") && !returnUrl.StartsWith("/\\");
            return Results.Redirect(local ? returnUrl : "/");
        });

        endpoints.MapPost("/account/logout", async (HttpContext http, IAuditProvider audit) =>
        {
            if (http.User.Identity?.Name is { } username)
                await audit.LogAsync(AuditEvent.Logout(username, IpAddressOf(http)));
            await http.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            return Results.LocalRedirect("/");
        });
        return endpoints;
    }

    private static string IpAddressOf(HttpContext http) => http.Connection.RemoteIpAddress?.ToString() ?? string.Empty;
}
