/*
 * A window for editing one task's assignees, labels, checklist and attachments through
 * BoardApiClient. Each edit that succeeds on the server sets Changed and calls ReloadAsync, which
 * rebuilds the checkboxes and checklist rows from fresh readiness data. Ticks and checklist edits
 * that are not yet saved carry across a reload. Closing is cancelled and sent to
 * RequestCloseAsync, which looks for unsaved work and asks whether to save it or discard it. Only
 * after that does it close for real, using the _forceClose flag.
 */
using System.Collections.ObjectModel;
using System.Windows;
using IXRAREL.Board.Desktop.Services;
using IXRAREL.Board.Shared.Contracts;
using Microsoft.Win32;
using System.Diagnostics;
namespace IXRAREL.Board.Desktop;
public partial class TaskReadinessWindow : Window
{
    private readonly BoardApiClient _api; private readonly TaskCardDto _task; private readonly ProjectDto _project;
    private readonly ObservableCollection<ChecklistRow> _checklist=new(); private readonly ObservableCollection<BoardAttachmentDto> _attachments=new();
    private readonly List<SelectionRow> _assignees=new(); private readonly List<LabelSelectionRow> _labels=new();
    /// <summary>
    /// Set to true after any server change succeeds, whether or not the reload after it succeeds,
    /// so the owner can tell the board may be stale.
    /// </summary>
    public bool Changed { get; private set; }
    /// <summary>
    /// Lets the next Closing pass through once RequestCloseAsync has settled what happens to
    /// unsaved work.
    /// </summary>
    private bool _forceClose;
    /// <summary>
    /// Stops a second close request from opening a second prompt while the first one, or its save,
    /// is still running.
    /// </summary>
    private bool _closePromptOpen;
    /// <summary>
    /// Data loads on Loaded, not here, so the awaited fetch runs after the window is shown. Its
    /// errors go to StatusText.
    /// </summary>
    public TaskReadinessWindow(BoardApiClient api,TaskCardDto task,ProjectDto project){InitializeComponent();_api=api;_task=task;_project=project;TaskTitleText.Text=task.Title;ChecklistList.ItemsSource=_checklist;AttachmentList.ItemsSource=_attachments;Loaded+=async(_,_)=>await ReloadAsync();Closing+=TaskReadinessWindow_Closing;}
    private async Task ReloadAsync()
    {
        try
        {
            // Cleared first, so every handler writes its success text only after awaiting this
            // method.
            StatusText.Text=string.Empty;
            var readiness=await _api.GetTaskReadinessAsync(_task.Id);
            // Unsaved ticks and checklist edits outlive the reload while the server still holds the
            // values they were made on; after a save it holds the saved ones, and those show.
            var ticks=AssigneeItems.Items.OfType<System.Windows.Controls.CheckBox>().Concat(LabelItems.Items.OfType<System.Windows.Controls.CheckBox>()).Select(b=>b.Tag switch{SelectionRow r=>(r.Id,Loaded:r.IsSelected,Ticked:b.IsChecked==true),LabelSelectionRow l=>(l.Label.Id,Loaded:l.IsSelected,Ticked:b.IsChecked==true),_=>default}).Where(t=>t.Loaded!=t.Ticked).ToDictionary(t=>t.Id,t=>t.Loaded);
            // Keyed by item Id, so the rows from before the fetch can be matched to the new ones.
            var edits=_checklist.ToDictionary(row=>row.Id);
            // A person shows as selected when their UserId is among the task's current assignees.
            _assignees.Clear(); foreach(var person in readiness.AvailableAssignees) _assignees.Add(new SelectionRow(person.UserId,person.DisplayName,readiness.Assignees.Any(x=>x.UserId==person.UserId)));
            AssigneeItems.Items.Clear(); foreach(var a in _assignees) AssigneeItems.Items.Add(new System.Windows.Controls.CheckBox{Content=a.Name,IsChecked=Tick(ticks,a.Id,a.IsSelected),Tag=a,Margin=new Thickness(0,0,0,7)});
            _labels.Clear(); foreach(var label in readiness.ProjectLabels) _labels.Add(new LabelSelectionRow(label,readiness.SelectedLabelIds.Contains(label.Id)));
            RebuildLabels(ticks);
            // A local edit is kept only if the server still has the exact text and completion the
            // row was loaded with. For example, editing "Buy" to "Buy milk" survives a reload
            // while the server still says "Buy".
            _checklist.Clear(); foreach(var item in readiness.Checklist){var row=new ChecklistRow(item);if(edits.TryGetValue(item.Id,out var old)&&old.OriginalText==item.Text&&old.OriginalIsCompleted==item.IsCompleted){row.Text=old.Text;row.IsCompleted=old.IsCompleted;}_checklist.Add(row);}
            _attachments.Clear(); foreach(var a in readiness.Attachments) _attachments.Add(a);
        }catch(Exception ex){StatusText.Text=ex.Message;}
    }
    /// <summary>
    /// Boxes are rebuilt from _labels, and Tick decides whether each one keeps a pending tick.
    /// </summary>
    private void RebuildLabels(Dictionary<Guid,bool> ticks){LabelItems.Items.Clear();foreach(var l in _labels)LabelItems.Items.Add(LabelBox(l,Tick(ticks,l.Label.Id,l.IsSelected)));}
    /// <summary>
    /// The accent value is shown in brackets after the label's name. Tag keeps the row so save and
    /// dirty checks can read its Id and loaded state.
    /// </summary>
    private static System.Windows.Controls.CheckBox LabelBox(LabelSelectionRow l,bool ticked)=>new(){Content=$"{l.Label.Name}  ({l.Label.AccentHex})",IsChecked=ticked,Tag=l,Margin=new Thickness(0,0,0,7)};
    /// <summary>
    /// The pending tick, the opposite of what was loaded, while the server still holds that loaded value.
    /// </summary>
    private static bool Tick(Dictionary<Guid,bool> ticks,Guid id,bool loaded)=>ticks.TryGetValue(id,out var was)&&was==loaded?!was:loaded;
    /// <summary>
    /// Sends the full set of ticked assignees, replacing the old list, not a list of differences.
    /// </summary>
    private async void SaveAssignees_Click(object sender,RoutedEventArgs e){try{var ids=new List<Guid>();foreach(var b in AssigneeItems.Items.OfType<System.Windows.Controls.CheckBox>())if(b.Tag is SelectionRow r&&b.IsChecked==true)ids.Add(r.Id);await _api.UpdateTaskAssigneesAsync(_task.Id,ids);Changed=true;await ReloadAsync();StatusText.Text="Assignees saved.";}catch(Exception ex){StatusText.Text=ex.Message;}}
    /// <summary>
    /// The accent is sent trimmed as typed, even if empty. Only the name is checked.
    /// </summary>
    private async void AddLabel_Click(object sender,RoutedEventArgs e){try{if(string.IsNullOrWhiteSpace(NewLabelNameBox.Text)){StatusText.Text="Enter a label name.";return;}await _api.CreateProjectLabelAsync(_project.Id,NewLabelNameBox.Text.Trim(),NewLabelAccentBox.Text.Trim());NewLabelNameBox.Clear();Changed=true;await ReloadAsync();}catch(Exception ex){StatusText.Text=ex.Message;}}
    private async void SaveLabels_Click(object sender,RoutedEventArgs e){try{var ids=new List<Guid>();foreach(var b in LabelItems.Items.OfType<System.Windows.Controls.CheckBox>())if(b.Tag is LabelSelectionRow r&&b.IsChecked==true)ids.Add(r.Label.Id);await _api.UpdateTaskLabelsAsync(_task.Id,ids);Changed=true;await ReloadAsync();StatusText.Text="Labels saved.";}catch(Exception ex){StatusText.Text=ex.Message;}}
    private async void AddChecklist_Click(object sender,RoutedEventArgs e){try{var text=NewChecklistBox.Text.Trim();if(string.IsNullOrWhiteSpace(text))return;await _api.AddChecklistItemAsync(_task.Id,text);NewChecklistBox.Clear();Changed=true;await ReloadAsync();}catch(Exception ex){StatusText.Text=ex.Message;}}
    /// <summary>
    /// Every row is sent, not just the changed ones. Each carries its list index i and a fresh UTC
    /// timestamp.
    /// </summary>
    private async void SaveChecklist_Click(object sender,RoutedEventArgs e){try{for(var i=0;i<_checklist.Count;i++){var row=_checklist[i];await _api.UpdateChecklistItemAsync(new TaskChecklistItemDto(row.Id,_task.Id,row.Text,row.IsCompleted,i,row.CreatedAtUtc,DateTimeOffset.UtcNow));}Changed=true;await ReloadAsync();StatusText.Text="Checklist saved.";}catch(Exception ex){StatusText.Text=ex.Message;}}
    /// <summary>
    /// Does nothing without a selected row, and asks for no confirmation.
    /// </summary>
    private async void DeleteChecklist_Click(object sender,RoutedEventArgs e){if(ChecklistList.SelectedItem is not ChecklistRow row)return;try{await _api.DeleteChecklistItemAsync(row.Id);Changed=true;await ReloadAsync();}catch(Exception ex){StatusText.Text=ex.Message;}}
    private async void UploadAttachment_Click(object sender,RoutedEventArgs e)
    {
        var dlg=new OpenFileDialog{Title="Attach file to task",Multiselect=false,Filter="All files|*.*"};
        // Anything but an OK result, including the dialog being closed, cancels the upload.
        if(dlg.ShowDialog(this) != true) return;
        try{await _api.UploadTaskAttachmentAsync(_task.Id,dlg.FileName);Changed=true;await ReloadAsync();}
        catch(Exception ex){StatusText.Text=ex.Message;}
    }
    private async void OpenAttachment_Click(object sender,RoutedEventArgs e)
    {
        if(AttachmentList.SelectedItem is not BoardAttachmentDto a) return;
        // The file is downloaded to a temporary path and opened with the shell's default program
        // for its type.
        try{var path=await _api.DownloadAttachmentToTempAsync(a);Process.Start(new ProcessStartInfo{FileName=path,UseShellExecute=true});}
        catch(Exception ex){StatusText.Text=ex.Message;}
    }
    private async void DeleteAttachment_Click(object sender,RoutedEventArgs e)
    {
        if(AttachmentList.SelectedItem is not BoardAttachmentDto a) return;
        try{await _api.DeleteAttachmentAsync(a.Id);Changed=true;await ReloadAsync();}
        catch(Exception ex){StatusText.Text=ex.Message;}
    }
    /// <summary>
    /// A box counts as changed when its tick differs from its loaded IsSelected. Checklist text is
    /// compared by ordinal, so a change of letter case counts. Any non-blank text left in either
    /// "new" box also counts.
    /// </summary>
    private bool HasUnsavedReadinessChanges()
    {
        foreach(var box in AssigneeItems.Items.OfType<System.Windows.Controls.CheckBox>())
            if(box.Tag is SelectionRow row && (box.IsChecked==true) != row.IsSelected) return true;
        foreach(var box in LabelItems.Items.OfType<System.Windows.Controls.CheckBox>())
            if(box.Tag is LabelSelectionRow row && (box.IsChecked==true) != row.IsSelected) return true;
        if(_checklist.Any(row=>!string.Equals(row.Text,row.OriginalText,StringComparison.Ordinal)||row.IsCompleted!=row.OriginalIsCompleted)) return true;
        return !string.IsNullOrWhiteSpace(NewLabelNameBox.Text) || !string.IsNullOrWhiteSpace(NewChecklistBox.Text);
    }
    /// <summary>
    /// Saves everything HasUnsavedReadinessChanges can find, in one pass. It returns false on the
    /// first failure, leaving the steps that already succeeded in place.
    /// </summary>
    private async Task<bool> SavePendingReadinessAsync()
    {
        try
        {
            var assigneeIds=new List<Guid>();
            foreach(var box in AssigneeItems.Items.OfType<System.Windows.Controls.CheckBox>())
                if(box.Tag is SelectionRow row && box.IsChecked==true) assigneeIds.Add(row.Id);
            var labelIds=new List<Guid>();
            foreach(var box in LabelItems.Items.OfType<System.Windows.Controls.CheckBox>())
                if(box.Tag is LabelSelectionRow row && box.IsChecked==true) labelIds.Add(row.Label.Id);
            if(!string.IsNullOrWhiteSpace(NewLabelNameBox.Text))
            {
                // An empty accent box falls back to a fixed default colour here, unlike
                // AddLabel_Click.
                var accent=string.IsNullOrWhiteSpace(NewLabelAccentBox.Text)?"#A735FF":NewLabelAccentBox.Text.Trim();
                var label=await _api.CreateProjectLabelAsync(_project.Id,NewLabelNameBox.Text.Trim(),accent);
                labelIds.Add(label.Id);
                // The created label stays as a ticked box and leaves the name box, so a retry after a
                // later failure sends it again without creating it twice.
                NewLabelNameBox.Clear();
                // Its loaded state is false and its tick is true, so until a reload it still
                // counts as an unsaved change.
                LabelItems.Items.Add(LabelBox(new LabelSelectionRow(label,false),true));
            }
            await _api.UpdateTaskAssigneesAsync(_task.Id,assigneeIds);
            // Distinct keeps any repeated id from being sent twice.
            await _api.UpdateTaskLabelsAsync(_task.Id,labelIds.Distinct().ToList());
            for(var i=0;i<_checklist.Count;i++)
            {
                var row=_checklist[i];
                await _api.UpdateChecklistItemAsync(new TaskChecklistItemDto(row.Id,_task.Id,row.Text,row.IsCompleted,i,row.CreatedAtUtc,DateTimeOffset.UtcNow));
            }
            // This is added after the existing rows are updated, so the loop above never sends it.
            if(!string.IsNullOrWhiteSpace(NewChecklistBox.Text))
                await _api.AddChecklistItemAsync(_task.Id,NewChecklistBox.Text.Trim());
            NewLabelNameBox.Clear();
            NewChecklistBox.Clear();
            Changed=true;
            // The reload brings the rows' original values in line with the server, so the dirty
            // check comes back clean.
            await ReloadAsync();
            StatusText.Text="Changes saved.";
            return true;
        }
        catch(Exception ex)
        {
            StatusText.Text=ex.Message;
            return false;
        }
    }
    private void TaskReadinessWindow_Closing(object? sender,System.ComponentModel.CancelEventArgs e)
    {
        if(_forceClose) return;
        // WPF does not allow Close to be called during Closing. The request is cancelled and
        // RequestCloseAsync is queued on the dispatcher, where it can show a modal prompt and
        // await saving.
        e.Cancel=true;
        _ = Dispatcher.InvokeAsync(RequestCloseAsync);
    }
    private async Task RequestCloseAsync()
    {
        if(_closePromptOpen) return;
        // Close raises Closing again, and _forceClose lets that second one through.
        if(!HasUnsavedReadinessChanges()){ _forceClose=true; Close(); return; }
        _closePromptOpen=true;
        try
        {
            var prompt=new UnsavedChangesDialog("Task migration details have unsaved changes. Save them before closing, or discard them?"){Owner=this};
            prompt.ShowDialog();
            if(prompt.Choice==UnsavedChangesChoice.Cancel) return;
            // Discard short-circuits to true without saving. Save closes the window only if every
            // save step succeeded, so a failure keeps the window open with its error shown.
            var saved=prompt.Choice!=UnsavedChangesChoice.Save || await SavePendingReadinessAsync();
            if(!saved) return;
            _forceClose=true;
            Close();
        }
        finally { _closePromptOpen=false; }
    }
    /// <summary>
    /// DragMove only works while the left button is down, so it is guarded by a check on that
    /// button.
    /// </summary>
    private void Close_Click(object sender,RoutedEventArgs e)=>Close();private void TitleBar_MouseLeftButtonDown(object sender,System.Windows.Input.MouseButtonEventArgs e){if(e.LeftButton==System.Windows.Input.MouseButtonState.Pressed)DragMove();}
    /// <summary>
    /// IsSelected is the server's state at load time, not the checkbox's current state.
    /// </summary>
    private sealed record SelectionRow(Guid Id,string Name,bool IsSelected);
    private sealed record LabelSelectionRow(TaskLabelDto Label,bool IsSelected);
    /// <summary>
    /// Keeps the loaded text and completion next to the editable values. The dirty check and reload
    /// use them to tell local edits from server changes.
    /// </summary>
    public sealed class ChecklistRow
    {
        public Guid Id{get;}public string Text{get;set;}public bool IsCompleted{get;set;}public DateTimeOffset CreatedAtUtc{get;}
        public string OriginalText{get;}public bool OriginalIsCompleted{get;}
        public ChecklistRow(TaskChecklistItemDto item){Id=item.Id;Text=item.Text;IsCompleted=item.IsCompleted;CreatedAtUtc=item.CreatedAtUtc;OriginalText=item.Text;OriginalIsCompleted=item.IsCompleted;}
        /// <summary>
        /// A tick mark for a completed item, or an empty box for an open one, followed by the text.
        /// </summary>
        public override string ToString()=>(IsCompleted?"✓":"□")+" "+Text;
    }
}
