// A stand-in for the Board server: workspaces, their people, invites and role labels.
using System.Security.Cryptography;
using System.Text.Json;
using IXRAREL.Board.Shared.Contracts;

namespace IXRAREL.Board.Stubs.BoardServer;

public sealed partial class BoardStore
{
    public List<WorkspaceDto> GetWorkspaces(Guid userId) => Locked(() =>
        _workspaces.Where(w => w.Members.ContainsKey(userId)).Select(w => ToDto(w, userId)).ToList());

    public WorkspaceDto CreateWorkspace(Guid userId, CreateWorkspaceRequest request) => Locked(() =>
    {
        var workspace = new Workspace
        {
            Name = Required(request.Name, "Workspace name is required."),
            IsShared = request.IsShared,
            AccentHex = Accent(request.AccentHex)
        };
        workspace.Members[userId] = "Owner";
        _workspaces.Add(workspace);
        return ToDto(workspace, userId);
    });

    public WorkspaceDto UpdateWorkspace(Guid userId, Guid workspaceId, UpdateWorkspaceRequest request) => Locked(() =>
    {
        var workspace = Member(userId, workspaceId, CanManage);
        workspace.Name = Required(request.Name, "Workspace name is required.");
        workspace.IsShared = request.IsShared;
        workspace.AccentHex = Accent(request.AccentHex);
        return ToDto(workspace, userId);
    });

    /// <summary>Null image data removes the image.</summary>
    public WorkspaceDto SetWorkspaceImage(Guid userId, Guid workspaceId, string? imageData) => Locked(() =>
    {
        var workspace = Member(userId, workspaceId, CanManage);
        workspace.ImageData = imageData;
        return ToDto(workspace, userId);
    });

    public CollaborationCapabilitiesDto GetCapabilities(Guid userId, Guid workspaceId) => Locked(() =>
        Capabilities(Member(userId, workspaceId).Members[userId]));

    /// <summary>Invite codes are listed only to those who manage the workspace.</summary>
    public WorkspacePeopleDto GetPeople(Guid userId, Guid workspaceId) => Locked(() =>
    {
        var workspace = Member(userId, workspaceId);
        return new WorkspacePeopleDto(
            MemberDtos(workspace),
            _emailInvites.Where(i => i.WorkspaceId == workspaceId)
                .Select(i => new WorkspaceInviteDto(i.Id, i.WorkspaceId, i.Email, i.Role, i.Status, i.CreatedAtUtc, i.AcceptedAtUtc)).ToList(),
            CanManage(Capabilities(workspace.Members[userId]))
                ? _inviteCodes.Where(c => c.WorkspaceId == workspaceId).Select(ToDto).ToList()
                : null);
    });

    public void InviteByEmail(Guid userId, Guid workspaceId, InviteWorkspaceMemberRequest request) => Locked(() =>
    {
        var workspace = Member(userId, workspaceId, CanManage);
        var email = Required(request.Email, "Email is required.");
        var role = AssignableRole(request.Role);
        if (workspace.Members.Keys.Any(id => UserById(id).Email.Equals(email, StringComparison.OrdinalIgnoreCase)))
            throw new BoardException(409, "That person is already a member of this workspace.");
        if (_emailInvites.Any(i => i.WorkspaceId == workspaceId && i.Status == "Pending" && i.Email.Equals(email, StringComparison.OrdinalIgnoreCase)))
            throw new BoardException(409, "That email already has a pending invite.");
        _emailInvites.Add(new EmailInvite { WorkspaceId = workspaceId, Email = email, Role = role, CreatedAtUtc = Now });
    });

    public void RevokeInvite(Guid userId, Guid workspaceId, Guid inviteId) => Locked(() =>
    {
        Member(userId, workspaceId, CanManage);
        var invite = _emailInvites.FirstOrDefault(i => i.Id == inviteId && i.WorkspaceId == workspaceId) ?? throw NotFound("Invite");
        if (invite.Status != "Pending") throw new BoardException(409, "Only a pending invite can be revoked.");
        invite.Status = "Revoked";
    });

    public void ChangeMemberRole(Guid userId, Guid workspaceId, Guid memberId, UpdateWorkspaceMemberRoleRequest request) => Locked(() =>
    {
        var workspace = Member(userId, workspaceId, CanManage);
        var current = workspace.Members.GetValueOrDefault(memberId) ?? throw NotFound("Member");
        if (current == "Owner") throw new BoardException(409, "The owner's role cannot be changed; transfer ownership instead.");
        workspace.Members[memberId] = AssignableRole(request.Role);
    });

    public void RemoveMember(Guid userId, Guid workspaceId, Guid memberId) => Locked(() =>
    {
        var workspace = Member(userId, workspaceId, CanManage);
        var current = workspace.Members.GetValueOrDefault(memberId) ?? throw NotFound("Member");
        if (current == "Owner") throw new BoardException(409, "The workspace owner cannot be removed.");
        workspace.Members.Remove(memberId);
    });

    /// <summary>Only the create reply carries the whole code; elsewhere it is a preview.</summary>
    private WorkspaceInviteCodeDto ToDto(InviteCode c) => new(c.Id, c.WorkspaceId, c.Code[..4] + "…", c.Role,
        c.RevokedAtUtc is not null ? "Revoked" : c.ExpiresAtUtc <= Now ? "Expired" : c.UseCount >= c.MaxUses ? "UsedUp" : "Active",
        c.UseCount, c.MaxUses, c.CreatedAtUtc, c.ExpiresAtUtc, c.RevokedAtUtc);

    public WorkspaceInviteCodeCreatedDto CreateInviteCode(Guid userId, Guid workspaceId, CreateWorkspaceInviteCodeRequest request) => Locked(() =>
    {
        Member(userId, workspaceId, CanManage);
        var role = AssignableRole(request.Role);
        if (request.ExpiresInDays < 1 || request.MaxUses < 1) throw Invalid("Expiry and use limit must be at least 1.");
        // Letters and digits that cannot be misread for each other.
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var code = new InviteCode
        {
            WorkspaceId = workspaceId,
            Code = string.Concat(Enumerable.Range(0, 10).Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)])),
            Role = role,
            MaxUses = request.MaxUses,
            CreatedAtUtc = Now,
            ExpiresAtUtc = Now.AddDays(request.ExpiresInDays)
        };
        _inviteCodes.Add(code);
        return new WorkspaceInviteCodeCreatedDto(code.Code, ToDto(code));
    });

    public void RevokeInviteCode(Guid userId, Guid workspaceId, Guid codeId) => Locked(() =>
    {
        Member(userId, workspaceId, CanManage);
        var code = _inviteCodes.FirstOrDefault(c => c.Id == codeId && c.WorkspaceId == workspaceId) ?? throw NotFound("Invite code");
        code.RevokedAtUtc ??= Now;
    });

    /// <summary>A member who joins again gets the workspace back without using up the code.</summary>
    public WorkspaceDto JoinByCode(Guid userId, JoinWorkspaceByCodeRequest request) => Locked(() =>
    {
        var code = _inviteCodes.FirstOrDefault(c => c.Code.Equals(request.Code?.Trim(), StringComparison.OrdinalIgnoreCase))
                   ?? throw NotFound("Invite code");
        var workspace = _workspaces.First(w => w.Id == code.WorkspaceId);
        if (workspace.Members.ContainsKey(userId)) return ToDto(workspace, userId);
        switch (ToDto(code).Status)
        {
            case "Revoked": throw Invalid("This invite code has been revoked.");
            case "Expired": throw Invalid("This invite code has expired.");
            case "UsedUp": throw Invalid("This invite code has already been used up.");
        }

        code.UseCount++;
        workspace.Members[userId] = code.Role;
        return ToDto(workspace, userId);
    });

    public WorkspaceRoleLabelsDto GetRoleLabels(Guid userId, Guid workspaceId) => Locked(() => RoleLabelsDto(Member(userId, workspaceId)));

    public WorkspaceRoleLabelsDto UpdateRoleLabels(Guid userId, Guid workspaceId, UpdateWorkspaceRoleLabelsRequest request) => Locked(() =>
    {
        var workspace = Member(userId, workspaceId, CanManage);
        string[] labels = [request.Owner, request.Admin, request.Member, request.Viewer];
        workspace.RoleLabels = labels.Select(l => Required(l, "Every role needs a label.")).ToArray();
        return RoleLabelsDto(workspace);
    });

    public void TransferOwnership(Guid userId, Guid workspaceId, TransferWorkspaceOwnershipRequest request) => Locked(() =>
    {
        var workspace = Member(userId, workspaceId);
        if (workspace.Members[userId] != "Owner") throw new BoardException(403, "Only the owner can transfer ownership.");
        if (request.NewOwnerUserId == userId || !workspace.Members.ContainsKey(request.NewOwnerUserId))
            throw Invalid("Ownership can only go to another member of this workspace.");
        workspace.Members[request.NewOwnerUserId] = "Owner";
        workspace.Members[userId] = "Admin";
    });

    public byte[] ExportWorkspace(Guid userId, Guid workspaceId) => Locked(() =>
    {
        var workspace = Member(userId, workspaceId, CanManage);
        var export = new
        {
            Workspace = ToDto(workspace, userId),
            ExportedAtUtc = Now,
            Projects = _projects.Where(p => p.WorkspaceId == workspaceId).Select(p => new
            {
                Project = ToDto(p),
                Columns = _columns.Where(c => c.ProjectId == p.Id).OrderBy(c => c.SortOrder).Select(c => new
                {
                    Column = c.Name,
                    c.IsCompletionColumn,
                    Tasks = _tasks.Where(t => t.ColumnId == c.Id).OrderBy(t => t.SortOrder).Select(ToDto).ToList()
                }).ToList(),
                Notes = _notes.Where(n => n.ProjectId == p.Id).Select(ToDto).ToList(),
                Chat = _chat.Where(m => m.ProjectId == p.Id).Select(ToDto).ToList()
            }).ToList(),
            Chat = _chat.Where(m => m.WorkspaceId == workspaceId && m.ProjectId is null).Select(ToDto).ToList()
        };
        return JsonSerializer.SerializeToUtf8Bytes(export, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true });
    });
}
