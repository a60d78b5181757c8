/*
 * Publishes a Rhino document's named views and chosen model objects to an HTTP server, with
 * positions in a local east-north-up frame in meters. PublishProject checks the site frame, asks
 * for a project name, checks server health, creates the project and stores its id, name and server
 * in document state, then calls SyncViews and, if a model source is stored, UpdateModel. Every
 * coordinate passes through the site frame that TrySiteFrame rebuilds from stored anchor and north
 * values. All HTTP calls share one client and block until they finish, except PostJsonAsync. Live
 * mode runs the same checks and then hands off to ZenmeNoNativeLive.
 */
namespace ZenmeNo {
  using Rhino;
  using Rhino.Commands;
  using Rhino.DocObjects;
  using Rhino.Display;
  using Rhino.Geometry;
  using Rhino.Input;
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.IO;
  using System.Linq;
  using System.Net.Http;
  using System.Text;
  using System.Text.Json;
  using System.Threading.Tasks;

  /// <summary>Native Rhino publishing of projects, views and models to the ZenmeNo server.</summary>
  internal static class ZenmeNoNative {
    /// <summary>
    /// One client serves every request, so its 15 second timeout also covers the GLB upload. The
    /// synchronous callers block their thread until a response arrives or the timeout ends.
    /// </summary>
    private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Links the current document to a ZenmeNo project and publishes its views and model.</summary>
    internal static Result PublishProject(RhinoDoc doc) {
      // The site frame is checked first, so a document without SITE setup fails before any prompt
      // or network call.
      if (!TrySiteFrame(doc, out _, out var error)) { RhinoApp.WriteLine("AIR · " + error); return Result.Failure; }
      // The default name falls back in order: the stored project_name, then the stored project id,
      // then the file name without extension (or doc.Name for unsaved documents), and finally
      // "project".
      string projectName = ZenmeNoState.Get(doc, "project_name"); if (string.IsNullOrWhiteSpace(projectName)) { projectName = ZenmeNoState.ProjectId(doc); }
      if (string.IsNullOrWhiteSpace(projectName)) { projectName = string.IsNullOrWhiteSpace(doc.Path) ? (doc.Name ?? "project") : Path.GetFileNameWithoutExtension(doc.Path); }
      if (string.IsNullOrWhiteSpace(projectName)) { projectName = "project"; }
      Result nameResult = RhinoGet.GetString("AIR project name", true, ref projectName); if (nameResult != Result.Success || string.IsNullOrWhiteSpace(projectName)) { return nameResult; }
      // The project id is the sanitized name; for example "My Site #2" becomes "My_Site__2".
      string projectId = SafeId(projectName); string server = ZenmeNoState.ServerUrl(doc);
      if (!ServerOk(server, out error)) { RhinoApp.WriteLine("AIR · server unavailable · " + error); return Result.Failure; }
      bool model = false;
      // The project is created on the server before anything is saved to the document, so a failed
      // request leaves the document's existing link unchanged.
      try { PutJson(server + "/api/projects/" + Uri.EscapeDataString(projectId), new Dictionary<string, object?> { ["name"] = projectName }); }
      catch (Exception ex) { RhinoApp.WriteLine("AIR · project creation failed · " + ex.Message); return Result.Failure; }
      // Setting Modified makes Rhino treat the new link as a change to save.
      ZenmeNoState.Set(doc, "project_id", projectId); ZenmeNoState.Set(doc, "project_name", projectName); ZenmeNoState.Set(doc, "server_url", server); doc.Modified = true;
      int views = SyncViews(doc, quiet: true);
      // The model is uploaded only when model source ids are already stored; views are synced
      // either way.
      if (ZenmeNoState.ModelIds(doc).Count > 0) { model = UpdateModel(doc, quiet: true); }
      else { RhinoApp.WriteLine("AIR · MODEL SOURCE not set yet · run AIRModel once, then AIRUpdate."); }
      RhinoApp.WriteLine($"AIR · PROJECT READY · {projectName} ({projectId})");
      RhinoApp.WriteLine($"AIR · Saved Views · {views}/{doc.NamedViews.Count}");
      RhinoApp.WriteLine("AIR · Model · " + (model ? "uploaded" : "not uploaded"));
      return Result.Success;
    }

    /// <summary>
    /// Sends every non-null named view in one PUT and returns how many were sent. It returns 0 when
    /// the document has no project link, no valid frame, or the request fails. With quiet set, only
    /// the frame and count messages are hidden; a failed request is still reported.
    /// </summary>
    internal static int SyncViews(RhinoDoc doc, bool quiet = false) {
      string projectId = ZenmeNoState.ProjectId(doc); if (string.IsNullOrWhiteSpace(projectId)) { return 0; }
      if (!TrySiteFrame(doc, out ZenmeNoSiteFrame frame, out var error)) { if (!quiet) { RhinoApp.WriteLine("AIR · " + error); } return 0; }
      string server = ZenmeNoState.ServerUrl(doc); string document = string.IsNullOrWhiteSpace(doc.Path) ? doc.Name ?? "Untitled.3dm" : Path.GetFileName(doc.Path);
      var payloadViews = new List<Dictionary<string, object?>>();
      // View ids come from SafeId, so names that differ only in characters it replaces end up with
      // the same id.
      for (int i = 0; i < doc.NamedViews.Count; i++) { ViewInfo view = doc.NamedViews[i]; if (view is null) { continue; } payloadViews.Add(new Dictionary<string, object?> { ["id"] = SafeId(view.Name), ["payload"] = ViewPayload(doc, view.Name, view.Viewport, frame, "Rhino 8") }); }
      try { PutJson(server + "/api/projects/" + Uri.EscapeDataString(projectId) + "/views", new Dictionary<string, object?> { ["source"] = "rhino", ["source_document"] = document, ["views"] = payloadViews }); }
      catch (Exception ex) { RhinoApp.WriteLine("AIR · view sync failed · " + ex.Message); return 0; }
      if (!quiet) { RhinoApp.WriteLine($"AIR · SHARED VIEWS · {payloadViews.Count}/{doc.NamedViews.Count}"); }
      return payloadViews.Count;
    }

    /// <summary>
    /// Resolves the stored model ids to live objects and skips any that are missing or deleted. It
    /// exports them to a temporary GLB, uploads it, and clears the dirty flag only after the upload
    /// succeeds. The finally block deletes the temporary file whether the export or upload worked
    /// or not.
    /// </summary>
    internal static bool UpdateModel(RhinoDoc doc, bool quiet = false) {
      string projectId = ZenmeNoState.ProjectId(doc); if (string.IsNullOrWhiteSpace(projectId)) { RhinoApp.WriteLine("AIR · no project link · run AIR first."); return false; }
      if (!TrySiteFrame(doc, out ZenmeNoSiteFrame frame, out var error)) { RhinoApp.WriteLine("AIR · " + error); return false; }
      // The Cast after the null filter only changes the element type for the array.
      RhinoObject[] originals = ZenmeNoState.ModelIds(doc).Select(id => doc.Objects.FindId(id)).Where(obj => obj is not null && !obj.IsDeleted).Cast<RhinoObject>().ToArray();
      if (originals.Length == 0) { RhinoApp.WriteLine("AIR · saved MODEL SOURCE is empty or missing · run AIRModel."); return false; }
      string server = ZenmeNoState.ServerUrl(doc); if (!ServerOk(server, out error)) { RhinoApp.WriteLine("AIR · server unavailable · " + error); return false; }
      string? tempPath = null;
      try {
        tempPath = ExportModelGlb(doc, projectId, frame, originals);
        byte[] data = File.ReadAllBytes(tempPath);
        PutBytes(server + "/api/projects/" + Uri.EscapeDataString(projectId) + "/model.glb", data, "model/gltf-binary");
        ZenmeNoState.Set(doc, ZenmeNoState.ModelDirtyKey, "0"); doc.Modified = true;
        // Size in MB is bytes / 1048576; for example 3145728 bytes prints as 3.0 MB.
        if (!quiet) { RhinoApp.WriteLine("AIR · MODEL UPDATED"); RhinoApp.WriteLine($"AIR · {originals.Length} objects · {data.Length / 1048576.0:0.0} MB"); }
        return true;
      }
      catch (Exception ex) { RhinoApp.WriteLine("AIR · MODEL UPDATE failed · " + ex.Message); return false; }
      finally { if (!string.IsNullOrWhiteSpace(tempPath)) { try { File.Delete(tempPath); } catch { } } }
    }

    internal static bool StartLive(RhinoDoc doc) {
      if (string.IsNullOrWhiteSpace(ZenmeNoState.ProjectId(doc))) { RhinoApp.WriteLine("AIR · LIVE requires a linked project."); return false; }
      // HasSiteFrame only checks that a frame exists; it does not parse it as TrySiteFrame does.
      if (!ZenmeNoState.HasSiteFrame(doc)) { RhinoApp.WriteLine("AIR · LIVE requires SITE setup."); return false; }
      string server = ZenmeNoState.ServerUrl(doc); if (!ServerOk(server, out var error)) { RhinoApp.WriteLine("AIR · LIVE server unavailable · " + error); return false; }
      return ZenmeNoNativeLive.Start(doc);
    }

    internal static bool StopLive() => ZenmeNoNativeLive.Stop();
    internal static bool ToggleLive(RhinoDoc doc) => ZenmeNoNativeLive.IsRunning ? StopLive() : StartLive(doc);

    /// <summary>
    /// Builds the payload for the active viewport. Unlike SyncViews, it throws instead of returning
    /// a count, so callers must catch.
    /// </summary>
    internal static Dictionary<string, object?> CurrentViewPayload(RhinoDoc doc) {
      RhinoView activeView = doc.Views.ActiveView ?? throw new InvalidOperationException("No active Rhino view");
      RhinoViewport viewport = activeView.ActiveViewport;
      ViewportInfo info = new ViewportInfo(viewport);
      if (!TrySiteFrame(doc, out ZenmeNoSiteFrame frame, out var error)) { throw new InvalidOperationException(error); }
      // The live camera target is preferred, and the ViewportInfo copy's target is used when it is
      // invalid.
      Point3d target = viewport.CameraTarget.IsValid ? viewport.CameraTarget : info.TargetPoint;
      return ViewPayload(doc, "LIVE", info, frame, "Rhino 8 LIVE", target);
    }

    /// <summary>
    /// Positions are converted to meters with the model's unit scale; for example, millimeters give
    /// 0.001. Direction and up vectors are unit-length components and are not scaled. The target is
    /// the override, then the viewport target, then the site anchor.
    /// </summary>
    private static Dictionary<string, object?> ViewPayload(RhinoDoc doc, string name, ViewportInfo vp, ZenmeNoSiteFrame frame, string app, Point3d? targetOverride = null) {
      double unitScale = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
      Point3d target = targetOverride is { IsValid: true } ? targetOverride.Value : vp.TargetPoint.IsValid ? vp.TargetPoint : frame.Anchor;
      if (!vp.GetFrustum(out double left, out double right, out double bottom, out double top, out double near, out double far)) { throw new InvalidOperationException("Could not read Rhino viewport frustum"); }
      double[] camera = PointEnu(vp.CameraLocation, frame, unitScale);
      double[] targetEnu = PointEnu(target, frame, unitScale);
      double[] direction = Normalized(VecComponents(vp.CameraDirection, frame));
      double[] up = Normalized(VecComponents(vp.CameraUp, frame));
      // The field of view is the angle between the frustum edges at the near plane. For example,
      // left -1, right 1 and near 1 give 45 - (-45) = 90 degrees. It is 0 when near is 1e-12 or
      // less.
      double fovX = near > 1e-12 ? RadiansToDegrees(Math.Atan2(right, near) - Math.Atan2(left, near)) : 0.0;
      double fovY = near > 1e-12 ? RadiansToDegrees(Math.Atan2(top, near) - Math.Atan2(bottom, near)) : 0.0;
      // Aspect is width over height, or 1.0 when the height is effectively zero.
      double height = top - bottom; double aspect = Math.Abs(height) > 1e-12 ? (right - left) / height : 1.0;
      string projection = vp.IsParallelProjection ? "parallel" : vp.IsTwoPointPerspectiveProjection ? "two_point" : "perspective";
      // Longitude and latitude are sent as null, and north_rhino has its Z component forced to 0.
      return new Dictionary<string, object?> {
        ["version"] = 1,
        ["source"] = new Dictionary<string, object?> { ["app"] = app, ["document"] = string.IsNullOrWhiteSpace(doc.Path) ? doc.Name ?? "Untitled" : Path.GetFileName(doc.Path), ["model_unit"] = doc.ModelUnitSystem.ToString() },
        ["site"] = new Dictionary<string, object?> { ["longitude"] = null, ["latitude"] = null, ["anchor_rhino"] = new[] { frame.Anchor.X, frame.Anchor.Y, frame.Anchor.Z }, ["north_rhino"] = new[] { frame.North.X, frame.North.Y, 0.0 }, ["model_heading_deg"] = 0.0, ["model_z_offset_m"] = 0.0, ["rhino_glb_axis_correction_deg"] = 90.0, ["model_frame"] = "ENU" },
        ["view"] = new Dictionary<string, object?> { ["name"] = name, ["camera_enu_m"] = camera, ["target_enu_m"] = targetEnu, ["direction_enu"] = direction, ["up_enu"] = up, ["projection"] = projection, ["frustum_m"] = new Dictionary<string, object?> { ["left"] = left * unitScale, ["right"] = right * unitScale, ["bottom"] = bottom * unitScale, ["top"] = top * unitScale, ["near"] = near * unitScale, ["far"] = far * unitScale }, ["frustum_left_right_symmetric"] = vp.IsFrustumLeftRightSymmetric, ["frustum_top_bottom_symmetric"] = vp.IsFrustumTopBottomSymmetric, ["screen_aspect"] = vp.ScreenPortAspect, ["fov_x_deg"] = fovX, ["fov_y_deg"] = fovY, ["aspect"] = aspect, ["lens_35mm"] = vp.Camera35mmLensLength }
      };
    }

    /// <summary>Reads the persisted ZenmeNo SITE frame from the document state.</summary>
    internal static bool TrySiteFrame(RhinoDoc doc, out ZenmeNoSiteFrame frame, out string error) {
      // A default frame is assigned first so the out parameters are always set, even when the
      // method fails.
      frame = new ZenmeNoSiteFrame(Point3d.Origin, Vector3d.YAxis, Vector3d.XAxis, Vector3d.ZAxis); error = string.Empty;
      try {
        // ReadDouble throws on a missing key or an unparsable value; the catch below turns that
        // into the error text.
        Point3d anchor = new Point3d(ReadDouble(doc, "anchor_x"), ReadDouble(doc, "anchor_y"), ReadDouble(doc, "anchor_z"));
        // A zero or missing horizontal north makes Unitize fail.
        Vector3d north = new Vector3d(ReadDouble(doc, "north_x"), ReadDouble(doc, "north_y"), 0.0); if (!north.Unitize()) { throw new InvalidOperationException("Invalid TRUE NORTH vector"); }
        // East is north turned -90 degrees about Z. For example, north (0,1,0) gives east (1,0,0),
        // which with up Z forms a right-handed east-north-up frame.
        Vector3d east = new Vector3d(north.Y, -north.X, 0.0); if (!east.Unitize()) { throw new InvalidOperationException("Invalid EAST vector"); }
        frame = new ZenmeNoSiteFrame(anchor, north, east, Vector3d.ZAxis); return true;
      }
      catch (Exception ex) { error = "SITE frame is not ready · " + ex.Message; return false; }
    }

    /// <summary>
    /// Copies each source object through the Rhino-to-ENU transform, selects only the copies, and
    /// exports the selection to a uniquely named .glb file. The finally block deletes the copies,
    /// restores the previous selection and resets the Modified flag, so the document ends up as it
    /// started.
    /// </summary>
    private static string ExportModelGlb(RhinoDoc doc, string projectId, ZenmeNoSiteFrame frame, IReadOnlyCollection<RhinoObject> originals) {
      string directory = Path.Combine(Path.GetTempPath(), "ZenmeNo", "exports"); Directory.CreateDirectory(directory);
      string path = Path.Combine(directory, SafeId(projectId) + "_" + Guid.NewGuid().ToString("N") + ".glb");
      Guid[] previouslySelected = doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id).ToArray();
      // The Modified state is recorded so the temporary copies do not leave the document marked as
      // changed.
      List<Guid> temporary = new List<Guid>(); bool wasModified = doc.Modified; Transform rhinoToEnu = RhinoToEnuTransform(frame);
      // The model watcher stays suppressed until the method returns, so adding and deleting the
      // copies does not count as model edits.
      using var suppress = ZenmeNoModelWatcher.Suppress();
      try {
        doc.Objects.UnselectAll();
        foreach (RhinoObject original in originals) {
          // Transform with false keeps the original and returns the copy's id. Guid.Empty means
          // the copy failed, and that object is skipped.
          Guid copyId = doc.Objects.Transform(original.Id, rhinoToEnu, false);
          if (copyId != Guid.Empty) { temporary.Add(copyId); doc.Objects.Select(copyId, true); }
        }
        if (temporary.Count == 0) { throw new InvalidOperationException("Could not create temporary export geometry"); }
        if (!doc.ExportSelected(path) || !File.Exists(path)) { throw new InvalidOperationException("Rhino GLB export failed"); }
        return path;
      }
      finally {
        doc.Objects.UnselectAll();
        foreach (Guid id in temporary) { try { doc.Objects.Delete(id, true); } catch { } }
        foreach (Guid id in previouslySelected) { try { doc.Objects.Select(id, true); } catch { } }
        doc.Modified = wasModified; doc.Views.Redraw();
      }
    }

    /// <summary>
    /// The rows are the east, north and up axes, and each translation is minus the dot product of
    /// that axis with the anchor, so the anchor maps to the origin. For example, with anchor
    /// (10,5,0), east X and north Y, the point (12,5,0) maps to (2,0,0). There is no unit scaling,
    /// so the GLB keeps model units.
    /// </summary>
    private static Transform RhinoToEnuTransform(ZenmeNoSiteFrame frame) => new Transform {
      M00 = frame.East.X, M01 = frame.East.Y, M02 = frame.East.Z, M03 = -(frame.East.X * frame.Anchor.X + frame.East.Y * frame.Anchor.Y + frame.East.Z * frame.Anchor.Z),
      M10 = frame.North.X, M11 = frame.North.Y, M12 = frame.North.Z, M13 = -(frame.North.X * frame.Anchor.X + frame.North.Y * frame.Anchor.Y + frame.North.Z * frame.Anchor.Z),
      M20 = frame.Up.X, M21 = frame.Up.Y, M22 = frame.Up.Z, M23 = -(frame.Up.X * frame.Anchor.X + frame.Up.Y * frame.Anchor.Y + frame.Up.Z * frame.Anchor.Z), M30 = 0, M31 = 0, M32 = 0, M33 = 1
    };

    /// <summary>
    /// Subtracts the anchor, projects onto the frame axes, then scales to meters.
    /// </summary>
    private static double[] PointEnu(Point3d point, ZenmeNoSiteFrame frame, double scale) { var value = VecComponents(point - frame.Anchor, frame); return new[] { value[0] * scale, value[1] * scale, value[2] * scale }; }
    /// <summary>
    /// Vector3d.Multiply on two vectors is the dot product, giving the east, north and up
    /// components.
    /// </summary>
    private static double[] VecComponents(Vector3d vector, ZenmeNoSiteFrame frame) => new[] { Vector3d.Multiply(vector, frame.East), Vector3d.Multiply(vector, frame.North), Vector3d.Multiply(vector, frame.Up) };
    private static double[] Normalized(double[] values) { double length = Math.Sqrt(values.Sum(v => v * v)); if (length <= 1e-12) { throw new InvalidOperationException("Zero-length camera vector"); } return values.Select(v => v / length).ToArray(); }
    /// <summary>
    /// Invariant culture means values such as "1.5" parse the same whatever the system locale.
    /// </summary>
    private static double ReadDouble(RhinoDoc doc, string key) => double.Parse(ZenmeNoState.Get(doc, key) ?? throw new InvalidOperationException("Missing " + key), CultureInfo.InvariantCulture);
    private static double RadiansToDegrees(double value) => value * 180.0 / Math.PI;
    /// <summary>
    /// Keeps letters, digits, '-', '.', '_' and Hangul syllables, and turns every other character
    /// into '_'. Leading and trailing separators are then trimmed, and an empty result becomes
    /// "project"; for example "..." becomes "project".
    /// </summary>
    internal static string SafeId(string value) { string result = new string((value ?? string.Empty).Trim().Select(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '.' || ch == '_' || (ch >= 0xAC00 && ch <= 0xD7A3) ? ch : '_').ToArray()).Trim('.', '_', '-'); return string.IsNullOrWhiteSpace(result) ? "project" : result; }
    /// <summary>
    /// Any exception, including a non-success status from EnsureSuccessStatusCode, becomes the
    /// error text instead of being thrown.
    /// </summary>
    private static bool ServerOk(string server, out string error) { try { using var response = Client.GetAsync(server.TrimEnd('/') + "/api/health").GetAwaiter().GetResult(); response.EnsureSuccessStatusCode(); error = string.Empty; return true; } catch (Exception ex) { error = ex.Message; return false; } }
    private static void PutJson(string url, object payload) { using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"); using var response = Client.PutAsync(url, content).GetAwaiter().GetResult(); response.EnsureSuccessStatusCode(); }
    private static void PutBytes(string url, byte[] data, string mediaType) { using var content = new ByteArrayContent(data); content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mediaType); using var response = Client.PutAsync(url, content).GetAwaiter().GetResult(); response.EnsureSuccessStatusCode(); }
    /// <summary>
    /// ConfigureAwait(false) means the continuation after the request does not return to the
    /// caller's synchronization context.
    /// </summary>
    internal static async Task PostJsonAsync(string url, string json) { using var content = new StringContent(json, Encoding.UTF8, "application/json"); using var response = await Client.PostAsync(url, content).ConfigureAwait(false); response.EnsureSuccessStatusCode(); }
  }
}
