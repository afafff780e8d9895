using System.Runtime.CompilerServices;
using IXRAREL.Board.Desktop.Services;
using IXRAREL.Board.Shared.Contracts;
using IXRAREL.Board.Stubs.BoardServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

// The settings files and the one server are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IXRAREL.Board.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// Runs before any test touches ClientSettings: on Linux LocalApplicationData follows
    /// XDG_DATA_HOME, so the desktop's files land in a temporary folder.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "ixrarel-board-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
    }
}

/// <summary>Real time moved on by Offset, so a test can make tokens and codes expire.</summary>
public sealed class ShiftedClock : TimeProvider
{
    public TimeSpan Offset { get; set; }
    public override DateTimeOffset GetUtcNow() => System.GetUtcNow() + Offset;
}

/// <summary>The stand-in Board server, started once on a free loopback port.</summary>
public sealed class BoardServerFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public ShiftedClock Clock { get; } = new();
    public string BaseUrl { get; private set; } = "";

    public async Task InitializeAsync()
    {
        _app = BoardServerHost.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"],
            services => services.AddSingleton<TimeProvider>(Clock));
        await _app.StartAsync();
        BaseUrl = _app.Urls.First();
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
    }

    /// <summary>Registers a new account as the sign-in window does and signs a client in with it.</summary>
    public async Task<(BoardApiClient Api, AuthResponse Auth)> SignUpAsync(string name)
    {
        using var anonymous = new BoardApiClient(BaseUrl);
        var auth = await anonymous.RegisterAsync(new RegisterRequest($"{name}-{Guid.NewGuid():N}@example.test", "secret-pass", name));
        return (new BoardApiClient(BaseUrl, auth.Token), auth);
    }

    public async Task<CollaborationRealtimeClient> ConnectAsync(AuthResponse auth)
    {
        var realtime = new CollaborationRealtimeClient(BaseUrl, auth.Token);
        await realtime.StartAsync();
        return realtime;
    }
}

[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<BoardServerFixture>;

internal static class Wait
{
    /// <summary>A realtime event that may arrive a moment after the call that caused it.</summary>
    public static async Task<T> ForAsync<T>(TaskCompletionSource<T> source)
        => await source.Task.WaitAsync(TimeSpan.FromSeconds(10));
}

internal static class BoardSteps
{
    public static async Task<WorkspaceDto> OwnWorkspaceAsync(this BoardApiClient api) => (await api.GetWorkspacesAsync()).Single();

    /// <summary>A new account that joins the workspace with an invite code of that role.</summary>
    public static async Task<(BoardApiClient Api, AuthResponse Auth)> AddMemberAsync(this BoardServerFixture server, BoardApiClient owner, Guid workspaceId, string role, string name = "Member")
    {
        var code = await owner.CreateWorkspaceInviteCodeAsync(workspaceId, new CreateWorkspaceInviteCodeRequest(role));
        var member = await server.SignUpAsync(name);
        await member.Api.JoinWorkspaceByCodeAsync(code.Code);
        return member;
    }

    /// <summary>A project in the workspace with one task in its first column.</summary>
    public static async Task<(BoardSnapshotDto Board, TaskCardDto Task)> ProjectWithTaskAsync(this BoardApiClient api, Guid workspaceId, string title = "Write docs")
    {
        var project = await api.CreateProjectAsync(workspaceId, new CreateProjectRequest("Launch", "", "#7A2CFF"));
        var board = (await api.GetBoardAsync(project.Id))!;
        var task = await api.CreateTaskAsync(board.Columns[0].Id, new CreateTaskRequest(title, "", "Normal", null));
        return ((await api.GetBoardAsync(project.Id))!, task);
    }

    public static string TempFile(string name, byte[] bytes)
    {
        var folder = Path.Combine(Path.GetTempPath(), "ixrarel-board-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }
}
