using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;

namespace Obmelor.Server.Auth;

/// <summary>
/// The sign-in stand-in's endpoints. <c>POST /account/login</c> takes the form fields
/// <c>username</c>, <c>password</c> and optional <c>returnUrl</c>, sets the auth cookie and
/// redirects (local URLs only), or answers 401; <c>POST /account/logout</c> clears the cookie.
/// </summary>
public static class AccountEndpoints
{
    public static IEndpointRouteBuilder MapAccountEndpoints(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapPost("/account/login", async (HttpContext http, UserDirectory users) =>
        {
            var form = await http.Request.ReadFormAsync();
            var user = users.Verify(form["username"], form["password"]);
            if (user is null)
                return Results.Unauthorized();

            var identity = new ClaimsIdentity(
                [new Claim(ClaimTypes.Name, user.Username), new Claim(ClaimTypes.Role, user.Role.ToString())],
                CookieAuthenticationDefaults.AuthenticationScheme);
            await http.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(identity));
            var returnUrl = form["returnUrl"].ToString();
            var local = returnUrl.StartsWith('/') && !returnUrl.StartsWith("//") && !returnUrl.StartsWith("/\\");
            return Results.Redirect(local ? returnUrl : "/");
        });

        endpoints.MapPost("/account/logout", async (HttpContext http) =>
        {
            await http.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            return Results.LocalRedirect("/");
        });
        return endpoints;
    }
}
