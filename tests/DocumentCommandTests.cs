/*
 * Covers the commands and hooks that need only the document: each test opens a Session, sometimes
 * with the Linked strings or scripted answers. It runs a command or an edit and checks the V.AIR
 * strings and the console output. The watcher tests depend on Linked naming Tracked as the model,
 * so edits to it set model_dirty while edits to Untracked do not.
 */
using Rhino.Commands;
using Xunit;
using static ZenmeNo.Tests.Session;

namespace ZenmeNo.Tests;

/// <summary>The jobs that need no agent: AIRSite, AIRModel, AIRStatus, the model watcher, load and shutdown.</summary>
public class DocumentCommandTests
{
    [Fact]
    public void AIRSite_saves_the_anchor_and_the_flattened_north_direction()
    {
        // The north pick is 1000 mm along +X and 700 up; dropping the height leaves (1000, 0),
        // which normalizes to north (1, 0).
        using var session = new Session(answers: "1000,2000,0\n2000,2000,700\n");
        Assert.Equal(Result.Success, session.Host.Run("AIRSite"));
        Assert.Equal(new[] { "1000", "2000", "0", "1", "0" },
            new[] { "anchor_x", "anchor_y", "anchor_z", "north_x", "north_y" }.Select(session.Value));
        Assert.True(session.Host.Document.Modified);
    }

    [Fact]
    public void AIRSite_refuses_a_north_pick_straight_above_the_anchor()
    {
        // The pick differs only in height, so the flattened direction has zero length and nothing
        // is saved.
        using var session = new Session(answers: "1000,2000,0\n1000,2000,5000\n");
        Assert.Equal(Result.Failure, session.Host.Run("AIRSite"));
        Assert.Contains("TRUE NORTH direction is invalid", session.Output);
        Assert.Null(session.Value("anchor_x"));
    }

    [Fact]
    public void AIRModel_saves_the_picked_ids_and_marks_the_model_changed()
    {
        // Both ids come in one answer and are stored in order, joined by a semicolon.
        using var session = new Session(answers: $"{Tracked} {Untracked}\n");
        Assert.Equal(Result.Success, session.Host.Run("AIRModel"));
        Assert.Equal($"{Tracked};{Untracked}", session.Value("model_object_ids"));
        Assert.Equal("1", session.Value("model_dirty"));
    }

    [Fact]
    public void AIRModel_with_an_empty_answer_cancels_and_saves_nothing()
    {
        using var session = new Session(answers: "\n");
        Assert.Equal(Result.Cancel, session.Host.Run("AIRModel"));
        Assert.Null(session.Value("model_object_ids"));
    }

    /// <summary>
    /// An empty table reports nothing set, and Linked reports p1 with its one tracked object; live
    /// stays off because AIRLive never runs.
    /// </summary>
    [Theory]
    [InlineData("{}", "AIR · NOT SET UP", "site frame · NOT SET")]
    [InlineData(Linked, "AIR · p1 · MODEL ✓ · 1 objects", "site frame · READY")]
    public void AIRStatus_reports_the_link_the_model_and_the_site_frame(string strings, string status, string site)
    {
        using var session = new Session(strings);
        Assert.Equal(Result.Success, session.Host.Run("AIRStatus"));
        Assert.Contains(status, session.Output);
        Assert.Contains(site, session.Output);
        Assert.Contains("live · OFF", session.Output);
    }

    /// <summary>
    /// The second Move finds the flag already set, so MODEL CHANGED is printed only for the first
    /// edit.
    /// </summary>
    [Theory]
    [InlineData("Move " + Tracked + " 0,0,500")]
    [InlineData("Delete " + Tracked)]
    public void Editing_a_tracked_object_marks_the_model_changed_once(string edit)
    {
        using var session = new Session(Linked);
        Assert.Equal(Result.Success, session.Host.Run(edit));
        Assert.Equal("1", session.Value("model_dirty"));
        session.Host.Run($"Move {Tracked} 0,0,500");
        Assert.Single(session.Output.Split('\n'), line => line.Contains("MODEL CHANGED"));
    }

    [Fact]
    public void Moving_an_untracked_object_leaves_the_model_clean()
    {
        using var session = new Session(Linked);
        Assert.Equal(Result.Success, session.Host.Run($"Move {Untracked} 0,0,500"));
        Assert.Equal("0", session.Value("model_dirty"));
        Assert.DoesNotContain("MODEL CHANGED", session.Output);
    }

    /// <summary>
    /// Shutdown detaches the watcher, so the later Move leaves the flag at 0.
    /// </summary>
    [Fact]
    public void After_shutdown_the_watcher_no_longer_flags_edits()
    {
        using var session = new Session(Linked);
        session.Host.Shutdown();
        session.Host.Run($"Move {Tracked} 0,0,500");
        Assert.Equal("0", session.Value("model_dirty"));
    }
}
