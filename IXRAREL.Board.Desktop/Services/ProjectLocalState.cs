/*
 * Holds per-machine data for each project: a chosen local folder and a flag for notes moved to
 * shared storage, kept as one JSON map, plus note files in a notes subfolder. The constructor
 * creates the folders and loads the map, and each setter changes the in-memory entry and rewrites
 * the whole map. Notes are read from disk on every call and rewritten in full, with an older
 * plain-text file imported once into the JSON list.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using System.Windows;

namespace IXRAREL.Board.Desktop.Services;

public sealed class ProjectLocalState
{
    private readonly string _statePath;
    private readonly string _notesDirectory;
    private Dictionary<Guid, ProjectLocalSettings> _projects = new();

    public ProjectLocalState()
    {
        Directory.CreateDirectory(ClientSettings.SettingsDirectory);
        _statePath = Path.Combine(ClientSettings.SettingsDirectory, "project-local.json");
        _notesDirectory = Path.Combine(ClientSettings.SettingsDirectory, "notes");
        Directory.CreateDirectory(_notesDirectory);
        Load();
    }

    /// <summary>
    /// An unknown project yields null without creating an entry.
    /// </summary>
    public string? GetFolder(Guid projectId) => _projects.TryGetValue(projectId, out var settings) ? settings.FolderPath : null;

    public void SetFolder(Guid projectId, string? folderPath)
    {
        GetOrCreateSettings(projectId).FolderPath = folderPath;
        Save();
    }

    public bool HasMigratedNotesToShared(Guid projectId) => _projects.TryGetValue(projectId, out var settings) && settings.SharedNotesMigrated;

    public void MarkNotesMigratedToShared(Guid projectId)
    {
        GetOrCreateSettings(projectId).SharedNotesMigrated = true;
        Save();
    }

    /// <summary>
    /// Stores a blank entry on first use, so setting one field keeps the other.
    /// </summary>
    private ProjectLocalSettings GetOrCreateSettings(Guid projectId)
    {
        if (_projects.TryGetValue(projectId, out var settings)) return settings;
        settings = new ProjectLocalSettings();
        _projects[projectId] = settings;
        return settings;
    }

    private sealed class ProjectLocalSettings
    {
        public string? FolderPath { get; set; }
        public bool SharedNotesMigrated { get; set; }
    }

    public bool ChooseFolder(Guid projectId, Window? owner)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Choose the local folder for this IXRAREL Board project",
            Multiselect = false
        };

        // Cancelling the picker returns false and leaves the stored folder unchanged.
        if (dialog.ShowDialog(owner) != true) return false;
        SetFolder(projectId, dialog.FolderName);
        return true;
    }

    public bool OpenOrChooseFolder(Guid projectId, Window? owner)
    {
        var folder = GetFolder(projectId);
        // A stored folder that no longer exists is treated as unset, so the picker is shown again.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            if (!ChooseFolder(projectId, owner)) return false;
            folder = GetFolder(projectId);
        }

        if (string.IsNullOrWhiteSpace(folder)) return false;
        // Shell execution opens the folder in the system file browser.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = folder,
            UseShellExecute = true
        });
        return true;
    }

    /// <summary>
    /// Reads the plain-text notes file; a missing file gives an empty string.
    /// </summary>
    public string LoadNotes(Guid projectId)
    {
        var path = GetLegacyNotesPath(projectId);
        return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
    }

    public void SaveNotes(Guid projectId, string text)
    {
        // Null text is written as an empty file.
        File.WriteAllText(GetLegacyNotesPath(projectId), text ?? string.Empty);
    }

    /// <summary>
    /// The JSON notes file wins over the plain text file. When only text exists and is non-blank,
    /// it becomes one "Imported note" and is saved as JSON, so the import happens once. Any read or
    /// parse failure returns an empty list, or throws for a change, which would save that list over
    /// the notes it could not read.
    /// </summary>
    public IReadOnlyList<ProjectNoteEntry> LoadNoteEntries(Guid projectId, bool forChange = false)
    {
        var path = GetNotesJsonPath(projectId);
        try
        {
            if (File.Exists(path))
            {
                // A file holding only JSON null gives an empty list.
                return JsonSerializer.Deserialize<List<ProjectNoteEntry>>(File.ReadAllText(path)) ?? [];
            }

            var legacy = LoadNotes(projectId);
            if (!string.IsNullOrWhiteSpace(legacy))
            {
                var imported = new List<ProjectNoteEntry>
                {
                    new()
                    {
                        Id = Guid.NewGuid(),
                        Title = "Imported note",
                        Content = legacy,
                        CreatedAtUtc = DateTimeOffset.UtcNow,
                        UpdatedAtUtc = DateTimeOffset.UtcNow
                    }
                };
                SaveNoteEntries(projectId, imported);
                return imported;
            }
        }
        catch when (!forChange)
        {
        }

        // Reached when there is no JSON file and the text file is missing or blank, or when a read
        // fails outside a change.
        return [];
    }

    public ProjectNoteEntry AddNote(Guid projectId, string title = "Untitled note")
    {
        var notes = LoadNoteEntries(projectId, forChange: true).ToList();
        var now = DateTimeOffset.UtcNow;
        var note = new ProjectNoteEntry
        {
            Id = Guid.NewGuid(),
            Title = title,
            Content = string.Empty,
            CreatedAtUtc = now,
            UpdatedAtUtc = now
        };
        // New notes go first, so the list stays newest-created first.
        notes.Insert(0, note);
        SaveNoteEntries(projectId, notes);
        return note;
    }

    /// <summary>
    /// Replaces the note with the same id, or inserts it at the front if none matches. Blank titles
    /// become "Untitled note", other titles are trimmed, null content becomes empty, and
    /// UpdatedAtUtc is set to now while CreatedAtUtc comes from the caller.
    /// </summary>
    public void UpdateNote(Guid projectId, ProjectNoteEntry updated)
    {
        var notes = LoadNoteEntries(projectId, forChange: true).ToList();
        var index = notes.FindIndex(note => note.Id == updated.Id);
        var normalized = new ProjectNoteEntry
        {
            Id = updated.Id,
            Title = string.IsNullOrWhiteSpace(updated.Title) ? "Untitled note" : updated.Title.Trim(),
            Content = updated.Content ?? string.Empty,
            CreatedAtUtc = updated.CreatedAtUtc,
            UpdatedAtUtc = DateTimeOffset.UtcNow
        };

        if (index < 0) notes.Insert(0, normalized);
        else notes[index] = normalized;
        SaveNoteEntries(projectId, notes);
    }

    public void DeleteNote(Guid projectId, Guid noteId)
    {
        // An unknown id leaves the list as it was, though the file is still rewritten.
        var notes = LoadNoteEntries(projectId, forChange: true).Where(note => note.Id != noteId).ToList();
        SaveNoteEntries(projectId, notes);
    }

    private void SaveNoteEntries(Guid projectId, IReadOnlyCollection<ProjectNoteEntry> notes)
    {
        var path = GetNotesJsonPath(projectId);
        File.WriteAllText(path, JsonSerializer.Serialize(notes, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// The N format writes the id as 32 hex digits without hyphens.
    /// </summary>
    private string GetLegacyNotesPath(Guid projectId) => Path.Combine(_notesDirectory, $"{projectId:N}.txt");

    private string GetNotesJsonPath(Guid projectId) => Path.Combine(_notesDirectory, $"{projectId:N}.notes.json");

    private void Load()
    {
        try
        {
            // A missing file keeps the empty map; an unreadable one resets it to empty.
            if (!File.Exists(_statePath)) return;
            _projects = JsonSerializer.Deserialize<Dictionary<Guid, ProjectLocalSettings>>(File.ReadAllText(_statePath)) ?? new Dictionary<Guid, ProjectLocalSettings>();
        }
        catch
        {
            _projects = new Dictionary<Guid, ProjectLocalSettings>();
        }
    }

    private void Save()
    {
        File.WriteAllText(_statePath, JsonSerializer.Serialize(_projects, new JsonSerializerOptions { WriteIndented = true }));
    }
}

public sealed class ProjectNoteEntry
{
    public Guid Id { get; set; }
    public string Title { get; set; } = "Untitled note";
    public string Content { get; set; } = string.Empty;
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
}
