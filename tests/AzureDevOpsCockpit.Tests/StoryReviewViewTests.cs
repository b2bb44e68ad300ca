/*
 * Tests the story review view end to end. Each test gets its own StandIn server, a database in a
 * fresh temp folder, and the view shown in a real window. Drafts are written straight into the
 * database, and the view picks them up on a one-second poll; Select waits for that before choosing
 * a row. Dialogs and message boxes are found among the window's owned windows. Outcomes are read
 * back from the database or from the server.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using AzureDevOpsCockpit.Api.Models;
using AzureDevOpsCockpit.Configuration;
using AzureDevOpsCockpit.Storage;
using AzureDevOpsCockpit.Stories;
using AzureDevOpsCockpit.UI;
using AzureDevOpsCockpit.UI.Controls;
using Xunit;

namespace AzureDevOpsCockpit.Tests;

public sealed class StoryReviewViewTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts with fresh server and
    /// database state.
    /// </summary>
    private readonly StandIn _ado = new();
    private readonly AppDatabase _db = new(Path.Combine(Directory.CreateTempSubdirectory("review").FullName, "cockpit.db"));
    private readonly AppSession _session;
    private readonly Window _window;
    private readonly StoryReviewView _view;

    public StoryReviewViewTests()
    {
        // StoryPollSeconds = 1 brings a newly saved draft into the grid well within Until's 5 s
        // limit.
        _session = new AppSession(new AppConfig { OrgUrl = _ado.OrgUrl, StoryPollSeconds = 1 }, _db, new TestAuth());
        _view = new StoryReviewView(_session);
        _window = new Window { Content = _view };
        // The window must be shown so that dialogs opened by the view appear in its OwnedWindows.
        _window.Show();
    }

    public void Dispose()
    {
        // The window closes before the database and server it uses are disposed.
        _window.Close();
        _db.Dispose();
        _ado.Dispose();
    }

    /// <summary>
    /// The defaults give a draft under feature 1 with 5 points in a project the server knows;
    /// passing another project makes approval fail.
    /// </summary>
    private StoryDraft Save(string title, string classification = "", string project = "Vessels")
    {
        var draft = new StoryDraft { FeatureId = 1, FeatureTitle = "Vessel tracking dashboard", Project = project, Title = title, StoryPoints = 5, Classification = classification };
        _db.UpsertDraft(draft);
        return draft;
    }

    private DataGrid Grid => _view.GetLogicalDescendants().OfType<DataGrid>().Single();
    private IEnumerable<StoryReviewView.DraftRow> Rows => ((IEnumerable<object>)Grid.ItemsSource!).Cast<StoryReviewView.DraftRow>();
    private static Button Find(Control root, string text) => root.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == text);
    private static void Click(Control root, string text) => Find(root, text).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    private void Click(string text) => Click(_view, text);
    /// <summary>
    /// Reads the draft back from the database, so the check sees what the view stored rather than
    /// the local object.
    /// </summary>
    private StoryDraftStatus StatusOf(StoryDraft d) => _db.GetDraft(d.Id)!.Status;

    private async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }

    /// <summary>Selects the draft the way a click on its row does; the timer adds it within a second.</summary>
    private async Task Select(StoryDraft d)
    {
        await Until(() => Rows.Any(r => r.Draft.Id == d.Id));
        // Setting SelectedItem takes the same path as a click on the row.
        Grid.SelectedItem = Rows.Single(r => r.Draft.Id == d.Id);
    }

    [AvaloniaFact]
    public async Task Approve_creates_the_child_story_in_Azure_DevOps_and_marks_the_draft_created()
    {
        var draft = Save("Vessel map legend", StoryClassification.FullStack);
        await Select(draft);
        Click("Approve");
        // Approval runs asynchronously, so the test polls for the Created status.
        await Until(() => StatusOf(draft) == StoryDraftStatus.Created);

        var id = _db.GetDraft(draft.Id)!.CreatedWorkItemId!.Value;
        var story = (await _session.Client.GetWorkItemAsync(_ado.OrgUrl, id, includeRelevantComments: false))!;
        // The FullStack code turns into the tags "FE; back-end". The story is created as a child
        // of feature 1 and keeps its 5 points.
        Assert.Equal(("User Story", "Vessel map legend", 1, 5.0, "FE; back-end"), (story.Type, story.Title, story.ParentId, story.StoryPoints, story.Tags));
        // Once the draft is created, Approve is disabled for it.
        Assert.False(Find(_view, "Approve").IsEnabled);
    }

    [AvaloniaFact]
    public async Task A_failed_approve_shows_the_message_and_leaves_the_draft_as_it_was()
    {
        // The server knows no project "Nowhere", so creating the story fails and the view reports
        // the error in a message box.
        var draft = Save("Lost story", project: "Nowhere");
        await Select(draft);
        Click("Approve");
        await Until(() => _window.OwnedWindows.OfType<MessageBoxWindow>().Any());
        // After the failure, the draft keeps Draft status and no work item id.
        Assert.Equal(StoryDraftStatus.Draft, StatusOf(draft));
        Assert.Null(_db.GetDraft(draft.Id)!.CreatedWorkItemId);
    }

    [AvaloniaFact]
    public async Task Reject_and_request_rework_change_the_status()
    {
        var rejected = Save("Sign out everywhere");
        var rework = Save("Role mapping from groups");
        await Select(rejected);
        Click("Reject");
        // Reject needs no wait, so its status is stored before the click returns.
        Assert.Equal(StoryDraftStatus.Rejected, StatusOf(rejected));
        // Edit is disabled for a rejected draft.
        Assert.False(Find(_view, "Edit…").IsEnabled);

        await Select(rework);
        Click("Request rework…");
        // Request rework opens a dialog whose only TextBox holds the feedback.
        var dialog = _window.OwnedWindows.OfType<StoryEditDialog>().Single();
        dialog.GetLogicalDescendants().OfType<TextBox>().Single().Text = "Split the group sync out.";
        Click(dialog, "Save");
        await Until(() => StatusOf(rework) == StoryDraftStatus.NeedsRework);
        Assert.Equal("Split the group sync out.", _db.GetDraft(rework.Id)!.ReworkFeedback);
    }

    [AvaloniaFact]
    public async Task Edit_takes_points_with_a_decimal_point_and_keeps_a_comma_open()
    {
        var draft = Save("Port call import");
        await Select(draft);
        Click("Edit…");
        var dialog = _window.OwnedWindows.OfType<StoryEditDialog>().Single();
        // The fourth TextBox is the story points field.
        var points = dialog.GetLogicalDescendants().OfType<TextBox>().ElementAt(3);
        // A comma is refused, so Save keeps the dialog open and the stored points stay at 5.
        points.Text = "1,3";
        Click(dialog, "Save");
        Assert.True(dialog.IsVisible);
        Assert.Equal(5, _db.GetDraft(draft.Id)!.StoryPoints);

        points.Text = "1.5";
        Click(dialog, "Save");
        await Until(() => _db.GetDraft(draft.Id)!.StoryPoints == 1.5);
    }

    [AvaloniaFact]
    public async Task A_draft_saved_later_appears_unseen_and_selecting_it_marks_it_seen()
    {
        Assert.Empty(Rows);
        var draft = Save("Export vessel list to CSV");
        // An unseen draft's title carries a "●" prefix.
        await Until(() => Rows.Any(r => r.Title == "● Export vessel list to CSV"));

        await Select(draft);
        // Selecting the draft marks it seen and drops the prefix, and the selection stays on that
        // row.
        Assert.True(_db.GetDraft(draft.Id)!.Seen);
        Assert.Equal("Export vessel list to CSV", Assert.Single(Rows).Title);
        Assert.Same(Rows.Single(), Grid.SelectedItem);
    }

    [AvaloniaFact]
    public async Task Comments_show_oldest_first_and_a_failed_load_opens_no_dialog()
    {
        // Loading comments for an item in an unknown project fails: a message box appears and no
        // comments dialog opens.
        var failed = CommentsDialog.ShowAsync(_window, _session, new AdoWorkItem { Id = 3, Project = "Nowhere" });
        await Until(() => _window.OwnedWindows.OfType<MessageBoxWindow>().Any());
        _window.OwnedWindows.Single().Close();
        await failed;
        Assert.Empty(_window.OwnedWindows);

        var shown = CommentsDialog.ShowAsync(_window, _session, new AdoWorkItem { Id = 3, Project = "Vessels", Title = "Filter vessels by flag state" });
        await Until(() => _window.OwnedWindows.OfType<CommentsDialog>().Any());
        var dialog = _window.OwnedWindows.OfType<CommentsDialog>().Single();
        // Only the author TextBlocks are kept, in display order, which must be oldest first.
        var authors = dialog.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).Where(t => t is "Priya Raman" or "Alex Morgan");
        Assert.Equal(["Priya Raman", "Alex Morgan", "Priya Raman"], authors);
        Click(dialog, "Close");
        await shown;
    }
}
