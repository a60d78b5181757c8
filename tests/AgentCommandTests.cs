using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text.Json.Nodes;
using Rhino.Commands;
using SharpGLTF.Schema2;
using Xunit;
using static ZenmeNo.Tests.Session;

namespace ZenmeNo.Tests;

/// <summary>The jobs that reach the agent stand-in: AIR, AIRUpdate, AIRLive.</summary>
public class AgentCommandTests
{
    [Fact]
    public void AIR_links_the_chosen_cached_project_sets_the_site_syncs_the_views_and_starts_live()
    {
        // The answers pick the second cached project (p1), then the anchor and a north point 1000
        // mm along +X, so north_x is stored as 1.
        using var agent = new Agent("""{"projects":[{"id":"p0","name":"First"},{"id":"p1","name":"Second","project_code":"S-2"}]}""");
        using var session = new Session(answers: "2\n1000,2000,0\n2000,2000,0\n");
        Assert.Equal(Result.Success, session.Host.Run("AIR"));
        Assert.Equal("p1", session.Value("project_id"));
        Assert.Equal(new[] { "1000", "1" }, new[] { session.Value("anchor_x"), session.Value("north_x") });
        var views = JsonNode.Parse(File.ReadAllText(agent.Project("views.json")))!["views"]!.AsArray();
        Assert.Equal(new[] { "Street", "Aerial" }, views.Select(v => (string)v!["id"]!));
        // With north along +X, Rhino -Y is east, so Street's offset from the anchor, (0, -5000,
        // 1500) mm, becomes (5, 0, 1.5) m, and Aerial's (10000, 0, 20000) mm becomes (0, 10, 20)
        // m.
        Assert.Equal(new[] { 5, 0, 1.5 }, Camera(views[0]!["payload"]));
        Assert.Equal(new[] { 0.0, 10, 20 }, Camera(views[1]!["payload"]));
        Assert.Contains("AIR · LIVE ON · native", session.Output);
    }

    [Fact]
    public void AIR_with_an_empty_project_cache_links_nothing()
    {
        using var agent = new Agent();
        using var session = new Session();
        // With no projects.json to choose from, the command returns Nothing and stores no
        // project_id.
        Assert.Equal(Result.Nothing, session.Host.Run("AIR"));
        Assert.Null(session.Value("project_id"));
    }

    [Fact]
    public void AIRUpdate_uploads_the_model_in_the_site_frame_and_clears_the_changed_flag()
    {
        using var agent = new Agent();
        using var session = new Session(Linked.Replace("\"model_dirty\": \"0\"", "\"model_dirty\": \"1\""));
        Assert.Equal(Result.Success, session.Host.Run("AIRUpdate"));
        // The first Tracked vertex lies (1000, 0, 0) from the anchor, which is 1000 north, so it
        // lands at (0, 0, -1000).
        var positions = ModelRoot.Load(agent.Project("model.glb")).LogicalMeshes.Single().Primitives.Single()
            .GetVertexAccessor("POSITION").AsVector3Array();
        // Anchor at the origin, north (+X in Rhino) along ENU +Y, then glTF's Y up: (e, n, u) -> (e, u, -n).
        Assert.Equal(new[] { new Vector3(0, 0, -1000), new Vector3(1000, 500, 0), Vector3.Zero }, positions);
        Assert.Equal("0", session.Value("model_dirty"));
        Assert.True(File.Exists(agent.Project("views.json")));
    }

    [Fact]
    public void AIRUpdate_without_a_linked_project_sends_nothing()
    {
        using var agent = new Agent();
        using var session = new Session();
        // The missing projects folder shows that nothing reached the agent.
        Assert.Equal(Result.Nothing, session.Host.Run("AIRUpdate"));
        Assert.Contains("run AIR once", session.Output);
        Assert.False(Directory.Exists(Path.Combine(agent.Data, "projects")));
    }

    [Fact]
    public void AIRLive_streams_the_active_camera_and_a_heartbeat_until_toggled_off()
    {
        using var agent = new Agent();
        using var session = new Session(Linked);
        Assert.Equal(Result.Success, session.Host.Run("AIRLive"));
        var live = agent.Project("live-view.json");
        // The first idle passes must write the Street camera and a heartbeat.
        Assert.True(Until(() => Camera(live) is [5, 0, 1.5] && File.Exists(agent.Project("heartbeat.json")), session.Host.RaiseIdle));
        // Switching the named view changes the active camera, so later passes must post Aerial's
        // position.
        session.Host.Run("NamedView Aerial");
        Assert.True(Until(() => Camera(live) is [0, 10, 20], session.Host.RaiseIdle));
        Assert.Equal(Result.Success, session.Host.Run("AIRLive"));
        Assert.Contains("AIR · LIVE OFF", session.Output);
    }

    [Fact]
    public void AIRLive_turned_off_and_on_while_a_camera_post_is_in_flight_sends_the_view_again()
    {
        // A server of the test's own that holds every camera post until released.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        // Binding port 0 lets the system choose a free port, which is read and then released for
        // HttpListener.
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        var posts = 0;
        using var release = new SemaphoreSlim(0);
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await server.GetContextAsync();
                _ = Task.Run(async () =>
                {
                    // Only /live-view posts are counted and held; other requests are answered at
                    // once.
                    if (context.Request.Url!.AbsolutePath.EndsWith("/live-view"))
                    {
                        Interlocked.Increment(ref posts);
                        await release.WaitAsync();
                    }
                    context.Response.Close();
                });
            }
        });
        using var agent = new Agent();
        // Replacing Linked's single opening brace adds a server_url key that sends live posts
        // here.
        using var session = new Session(Linked.Replace("{", $"{{ \"server_url\": \"http://127.0.0.1:{port}\","));
        session.Host.Run("AIRLive");
        Assert.True(Until(() => Volatile.Read(ref posts) == 1, session.Host.RaiseIdle));
        // Off, then on again, while the first post is still held.
        session.Host.Run("AIRLive");
        session.Host.Run("AIRLive");
        // The first session's post ends before the second session's first idle pass.
        release.Release(100);
        Thread.Sleep(500);
        // The restarted session must post the unchanged view again, bringing the count to two.
        Assert.True(Until(() => Volatile.Read(ref posts) == 2, session.Host.RaiseIdle));
    }
}
