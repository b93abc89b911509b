using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Obmelor.Module.Abstractions;
using Obmelor.Shared.Enums;

namespace Obmelor.Tests.Server;

[ApiController]
[Route("api/test/credentials")]
[Authorize(Policy = "perm:credentials.use")]
public sealed class CredentialsProbeController : ControllerBase
{
    [HttpGet]
    public IActionResult Get() => Ok(User.Identity!.Name);
}

public class SignInTests : IClassFixture<SignInTests.ProbeFactory>
{
    public sealed class ProbeFactory : ObmelorFactory
    {
        protected override void ConfigureServices(IServiceCollection services) =>
            services.AddControllers().AddApplicationPart(typeof(CredentialsProbeController).Assembly);
    }

    private readonly ProbeFactory _factory;

    public SignInTests(ProbeFactory factory) => _factory = factory;

    [Fact]
    public async Task Login_WithTheRightPassword_SetsTheCookie_AndAWrongOneIsRefused()
    {
        var client = _factory.CreateAnonymousClient();
        var bad = await client.PostAsync("/account/login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["username"] = "admin",
            ["password"] = "wrong"
        }));
        Assert.Equal(HttpStatusCode.Unauthorized, bad.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/test/credentials")).StatusCode);

        var good = await client.PostAsync("/account/login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["username"] = "admin",
            ["password"] = ObmelorFactory.PasswordOf("admin"),
            ["returnUrl"] = "//elsewhere.example"
        }));
        Assert.Equal(HttpStatusCode.Redirect, good.StatusCode);
        Assert.Equal("/", good.Headers.Location?.OriginalString);
        Assert.Equal("admin", await client.GetStringAsync("/api/test/credentials"));
    }

    [Theory]
    [InlineData(UserRole.Viewer, HttpStatusCode.Forbidden)]
    [InlineData(UserRole.Editor, HttpStatusCode.Forbidden)]
    [InlineData(UserRole.Operator, HttpStatusCode.OK)]
    [InlineData(UserRole.Admin, HttpStatusCode.OK)]
    public async Task Permission_IsHeldFromItsDefaultRoleUp(UserRole role, HttpStatusCode expected)
    {
        var client = await _factory.SignInAsync(role);

        Assert.Equal(expected, (await client.GetAsync("/api/test/credentials")).StatusCode);
    }

    [Fact]
    public async Task SecretCredential_ReadsBackForAUserHoldingCredentialsUse_AndIsRefusedOtherwise()
    {
        var host = _factory.Services.GetRequiredService<IModuleHost>();
        var name = "bios-" + Guid.NewGuid().ToString("N");

        var credential = await host.CreateSecretCredentialAsync(name, null, "s3cret", "admin");
        Assert.NotNull(credential);
        Assert.Null(await host.CreateSecretCredentialAsync(name, null, "other", "admin"));
        Assert.Contains(credential, await host.GetSecretCredentialsAsync());

        Assert.Equal("s3cret", await host.GetSecretCredentialValueAsync(credential.Id, "operator"));
        Assert.Null(await host.GetSecretCredentialValueAsync(Guid.NewGuid(), "operator"));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => host.GetSecretCredentialValueAsync(credential.Id, "viewer"));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => host.GetSecretCredentialValueAsync(credential.Id, null));
    }
}
