// A stand-in for the Board server: the web host, its token sign-in and its error replies.
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace IXRAREL.Board.Stubs.BoardServer;

public static class BoardServerHost
{
    /// <param name="configureServices">Lets a test replace services, such as the clock.</param>
    public static WebApplication Build(string[] args, Action<IServiceCollection>? configureServices = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        configureServices?.Invoke(builder.Services);
        builder.Services.TryAddSingleton(TimeProvider.System);
        builder.Services.AddSingleton<BoardStore>();
        builder.Services.AddAuthentication(BoardTokenHandler.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, BoardTokenHandler>(BoardTokenHandler.SchemeName, null);
        builder.Services.AddAuthorization();
        builder.Services.AddSignalR();

        var app = builder.Build();
        // Refusals answer their status with {"error": "..."}, which the desktop shows as is.
        app.Use(async (context, next) =>
        {
            try
            {
                await next();
            }
            catch (BoardException ex)
            {
                context.Response.StatusCode = ex.Status;
                await context.Response.WriteAsJsonAsync(new { error = ex.Message });
            }
        });
        app.UseAuthentication();
        app.UseAuthorization();
        BoardRoutes.Map(app);
        app.MapHub<CollaborationHub>("/hubs/collaboration");
        return app;
    }

    public static Guid UserId(this ClaimsPrincipal user) => Guid.Parse(user.FindFirstValue(ClaimTypes.NameIdentifier)!);
}

/// <summary>
/// Accepts the bearer tokens this server hands out, from the Authorization header or, for the
/// hub's WebSocket, the access_token query value.
/// </summary>
public sealed class BoardTokenHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, BoardStore store)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "BoardToken";

    public static string? Token(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return header["Bearer ".Length..].Trim();
        var query = request.Query["access_token"].ToString();
        return string.IsNullOrEmpty(query) ? null : query;
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var token = Token(Request);
        if (token is null) return Task.FromResult(AuthenticateResult.NoResult());
        if (store.ResolveToken(token) is not { } userId) return Task.FromResult(AuthenticateResult.Fail("Unknown or expired token."));
        var identity = new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, userId.ToString())], SchemeName);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName)));
    }

    protected override async Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        Response.StatusCode = StatusCodes.Status401Unauthorized;
        await Response.WriteAsJsonAsync(new { error = "Your session has expired or was signed out. Sign in again." });
    }
}
