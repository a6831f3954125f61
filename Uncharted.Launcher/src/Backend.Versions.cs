/*
 * Runs the versions page: it loads the release list from GitHub once, lists kept backups, and
 * changes the installed version or installs an update by handing over to a separate switcher or
 * installer process. Each step that moves or deletes program files first takes the installation's
 * "switch" lease through ClaimUpdate, which also refuses while a game runs. ReleaseUpdate gives
 * the lease back on every failure, while a successful handover closes the launcher still holding
 * it. A version change is confirmed in two steps: AskChange stores pendingChange and asks, and the
 * versions.confirm reply runs ChangeVersion with it.
 */
using System.Text.Json.Nodes;
using Uncharted.Logic;

namespace Uncharted.Launcher;

/// The port's versions: the list of releases, kept backups, changing version and updates.
public sealed partial class Backend
{
    /// <summary>
    /// The raw release list from GitHub, set only by a successful load and kept for the rest of the
    /// run.
    /// </summary>
    JsonArray? releases;
    bool releasesLoading;
    bool updating;
    /// <summary>
    /// Size of the versions folder in MiB, measured once and cached; it becomes 0 after a removal
    /// and null after a failed one, so it is measured again.
    /// </summary>
    long? backupsMb;
    (string version, string? zip, string? page, string notes)? updateOffer;
    (string name, string? url, string? page, string? backup)? pendingChange;
    /// <summary>
    /// Held from ClaimUpdate until ReleaseUpdate, or until the process closes for a handover.
    /// </summary>
    Instances.Lease? switchLease;

    string Installed => Versions.InstalledRelease(paths.PortDir, version);

    /// <summary>
    /// UNCHARTED_OFFLINE=1 turns off both the release list and the update check.
    /// </summary>
    bool Offline => Environment.GetEnvironmentVariable("UNCHARTED_OFFLINE") == "1";

    void RegisterVersions()
    {
        On("versions.load", _ =>
        {
            // The page first gets what is already known, kept backups and any loaded list, before
            // any network call.
            SendVersions(null);
            // A request while a load is running or after a success only resends what is known.
            if (releases != null || releasesLoading || Offline) return;
            releasesLoading = true;
            try
            {
                // The handler already runs on a task, so waiting on the result blocks that task,
                // not the window.
                JsonNode? list = Versions.GithubJson((string?)Tables.Launcher["releases_list_api"]).GetAwaiter().GetResult();
                releases = list as JsonArray ?? throw new IOException("unexpected answer from GitHub");
                releasesLoading = false;
                SendVersions(null);
            }
            catch (IOException e)
            {
                releasesLoading = false;
                SendVersions(("Could not load the list of versions: " + e.Message, "muted"));
            }
            finally { releasesLoading = false; }
        });
        On("versions.change", m =>
        {
            string name = (string?)m["name"] ?? "";
            bool tests;
            // Whether test builds count decides which releases ReleaseChoices lists, here and in
            // SendVersions.
            lock (gate) tests = ls.On("show_test_builds");
            if (name.Length == 0 || name == Installed)
            {
                SendVersions(("Choose another version in the list first.", "muted"));
                return;
            }
            // A name may come from the release list, from a kept backup, or both; when there is a
            // backup, ChangeVersion uses it instead of downloading.
            ReleaseChoice? choice = releases != null
                ? Versions.ReleaseChoices(releases, tests, null, null).FirstOrDefault(c => c.Name == name)
                : null;
            string? backup = Versions.VersionBackups(paths.VersionsDir)
                .FirstOrDefault(b => Versions.ReleaseName(b.Path) == name).Path;
            // A name found in neither place is dropped without a message.
            if (choice == null && backup == null) return;
            AskChange(name, choice?.Url, choice?.Page, backup);
        });
        On("versions.back", m =>
        {
            // The backup path comes as path, or as ctx when this is the reply to OfferRollback's
            // question.
            string path = (string?)m["path"] ?? (string?)m["ctx"] ?? "";
            string? id = (string?)m["id"];
            if (id == "no") return;
            if (id == "log") { Go("log"); return; }
            // The path is matched against the kept backups ignoring case, so only a listed backup
            // can be switched to.
            var (backupVersion, backupPath) = Versions.VersionBackups(paths.VersionsDir)
                .FirstOrDefault(x => string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase));
            if (backupPath == null) return;
            // yes goes straight to the change; any other reply asks first through AskChange.
            if (id == "yes") ChangeVersion(backupVersion, null, null, backupPath);
            else AskChange(backupVersion, null, null, backupPath);
        });
        On("versions.repair", RepairCommand);
        On("versions.confirm", m =>
        {
            if ((string?)m["id"] != "yes" || pendingChange is not { } change) return;
            pendingChange = null;
            ChangeVersion(change.name, change.url, change.page, change.backup);
        });
        On("versions.remove", m =>
        {
            if (Versions.SwitchStuck(installation))
            {
                SendVersions((Versions.StuckText, "error"));
                return;
            }
            if (updating || (string?)m["id"] == "no" || RefusePlayerFolders(new[] { paths.VersionsDir })) return;
            // Shifting right by 20 turns bytes into whole MiB, rounding down: 157286400 bytes give
            // 150.
            backupsMb ??= Versions.FolderSize(paths.VersionsDir) >> 20;
            // The first call only asks; the button's reply comes back through this same command
            // with id yes.
            if ((string?)m["id"] != "yes")
            {
                Ask("Remove backups", $"Delete the kept versions? This frees {backupsMb} MB. The installed " +
                    "version stays as it is; going back to another one then needs a download.", "versions.remove",
                    new[] { ("yes", "Remove", true), ("no", "Cancel", false) });
                return;
            }
            // ClaimUpdate refuses while a game runs or another switch holds the lease, so backups
            // are never removed under either.
            if (!ClaimUpdate()) return;
            try
            {
                Versions.RemoveBackups(paths.VersionsDir);
                ReleaseUpdate();
                SendVersions(($"Backups removed: {backupsMb} MB freed.", "muted"));
                backupsMb = 0;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                ReleaseUpdate();
                backupsMb = null;
                SendVersions(("Could not remove the backups: " + e.Message, "error"));
            }
        });
        On("noop", _ => { });
        On("update.check", m => CheckUpdate((bool?)m["manual"] ?? false));
        On("update.install", m =>
        {
            if (updateOffer is not { } offer || (string?)m["id"] == "no") return;
            if ((string?)m["id"] != "yes")
            {
                if (GameBusy) { Toast("Close the game before updating.", "info"); return; }
                // A build that is not frozen, or an offer without a zip, opens the release page
                // instead of installing.
                if (!paths.Frozen || offer.zip == null) { OpenUrl(offer.page!); return; }
                Ask("Update", "Install version " + offer.version + " now? The launcher closes, installs it " +
                    "and opens again. Saves and settings are kept.", "update.install",
                    new[] { ("yes", "Install", true), ("no", "Cancel", false) });
                return;
            }
            InstallUpdate(offer.version, offer.zip, offer.page);
        });
        On("update.notes", _ =>
        {
            if (updateOffer is not { } offer) return;
            // Empty release notes open the release page instead of the notes card.
            if (offer.notes.Length > 0) SendNotes(new() { (offer.version, offer.notes) }, false);
            else OpenUrl(offer.page!);
        });
    }

    /// Undoes a version change that stopped halfway, on the player's request.
    void RepairCommand(JsonNode m)
    {
        // The switch lease is held during the repair so no change can start alongside it, and
        // finally gives it back even when the repair throws.
        if (!ClaimUpdate()) return;
        string? text;
        try { text = Versions.RepairInterrupted(installation); }
        finally { ReleaseUpdate(); }
        // A result that contains "could not" is shown as an error.
        SendVersions(text == null ? ("There was nothing to repair.", "muted")
            : (text, text.Contains("could not") ? "error" : "gold"));
    }

    void AskChange(string name, string? url, string? page, string? backup)
    {
        if (GameBusy) { Toast("Close the game before changing the version.", "info"); return; }
        if (updating) return;
        if (Versions.SwitchStuck(installation))
        {
            SendVersions((Versions.StuckText, "error"));
            return;
        }
        // A build that is not frozen only opens the release page, or the general releases page
        // when the release has none.
        if (!paths.Frozen)
        {
            OpenUrl((page ?? (string?)Tables.Launcher["releases_page"])!);
            return;
        }
        // A player folder inside the program files or the versions folder stops the change here,
        // before any question is asked.
        if (RefusePlayerFolders(Versions.ProgramFiles.Select(n => Path.Combine(paths.PortDir, n)).Append(paths.VersionsDir)))
            return;
        string text = $"Change to version {name}? The launcher closes, changes the version and opens again. " +
            $"Saves, settings and the shader cache are kept. Version {Installed} is kept in the versions " +
            "folder, so you can come back to it.\n\nThis version may prepare its shaders once more.";
        // A target older than Versions.FirstSwitch gets an extra line in the question.
        if (Py.CompareTuples(Py.VersionTuple(name), Versions.FirstSwitch) < 0)
            text += "\n\nVersion " + name + " has no version choice: its Update button brings you back to the newest version.";
        // Kept until the versions.confirm reply; a newer AskChange replaces it.
        pendingChange = (name, url, page, backup);
        Ask("Change version", text, "versions.confirm",
            new[] { ("yes", "Change version", true), ("no", "Cancel", false) });
    }

    /// A folder the player chose lies where a version change moves files or Remove
    /// backups deletes them: the player is asked to move it first.
    bool RefusePlayerFolders(IEnumerable<string> roots)
    {
        List<string> inside;
        lock (gate) inside = Versions.FoldersInside(ls.S, roots);
        if (inside.Count == 0) return false;
        // Only the first folder found is named in the message.
        Ask("Version", "This folder is inside the port's program files or its versions folder, which a " +
            "version change moves and Remove backups deletes: " + inside[0] + ". Move it somewhere else and " +
            "choose it again in the launcher first.", "noop", new[] { ("ok", "OK", true) });
        return true;
    }

    void ChangeVersion(string name, string? url, string? page, string? backup)
    {
        // The checks of AskChange are made again here, because the confirm reply can come well
        // after the question.
        if (!paths.Frozen) return;
        if (RefusePlayerFolders(Versions.ProgramFiles.Select(n => Path.Combine(paths.PortDir, n)).Append(paths.VersionsDir)))
            return;
        if (Versions.SwitchStuck(installation))
        {
            SendVersions((Versions.StuckText, "error"));
            return;
        }
        if (!ClaimUpdate()) return;
        SendVersions(((backup != null ? "Getting" : "Downloading") + " version " + name + "…", "gold"));
        try
        {
            // A kept backup is used as it is; otherwise the release is downloaded into the update
            // folder, and its progress percent is shown.
            string source = backup ?? Versions.DownloadRelease(url, paths.UpdateDir,
                p => SendVersions(($"Downloading version {name}… {p}%", "gold")), null, null).GetAwaiter().GetResult();
            // HandOver starts the switcher with this process's id and closes the launcher, so on
            // success the switch lease is not given back here.
            HandOver(() => Versions.StartSwitcher(Environment.ProcessPath, paths.UpdateDir, paths.PortDir,
                source, Installed, Environment.ProcessId));
        }
        catch (Exception e)
        {
            // A failure removes the partly filled update folder and gives the lease back.
            Versions.RemoveTree(paths.UpdateDir, true);
            ReleaseUpdate();
            SendVersions(("Could not change the version: " + e.Message, "error"));
        }
    }

    bool ClaimUpdate()
    {
        lock (gate)
        {
            if (updating) return false;
            // Also refuses while a game runs, whether in this launcher or in another launcher of
            // the installation.
            if (run != null || starting || Instances.Held("game", installation))
            {
                Toast("Close the game first.", "info");
                return false;
            }
            // The switch lease also keeps the startup cleanup of the update folder from running
            // during a change.
            var lease = Instances.Claim("switch", installation);
            if (lease == null)
            {
                Toast("A version change or an update is already in progress.", "info");
                return false;
            }
            switchLease = lease;
            updating = true;
            return true;
        }
    }

    void ReleaseUpdate()
    {
        lock (gate)
        {
            switchLease?.Dispose();
            switchLease = null;
            updating = false;
        }
    }

    /// Starts the switcher or the installer, waits for it to take the switch role, then closes.
    void HandOver(Func<System.Diagnostics.Process> start)
    {
        using EventWaitHandle? ready = Instances.ReadySignal("switch", installation);
        // The ready signal exists before the process starts, so its answer cannot be missed;
        // disposing the Process object only frees the handle and does not stop the process.
        start().Dispose();
        // Waits at most 15 seconds; the launcher closes either way.
        if (ready != null && !ready.WaitOne(15000))
            Log.Write("the switcher or installer did not say it holds the switch role: closing anyway");
        RequestClose();
    }

    void SendVersions((string text, string kind)? note)
    {
        bool tests;
        lock (gate) tests = ls.On("show_test_builds");
        string installed = Installed;
        var list = new JsonArray();
        if (releases != null)
            foreach (ReleaseChoice c in Versions.ReleaseChoices(releases, tests, null, null))
                list.Add(new JsonObject { ["name"] = c.Name, ["test"] = c.Test, ["installed"] = c.Name == installed });
        var kept = new JsonArray();
        // Kept backups leave out the installed version and its backup folder, and at most
        // Versions.KeepBackups are listed.
        foreach (var (v, path) in Versions.VersionBackups(paths.VersionsDir)
            .Where(b => b.Version != installed && b.Version != Versions.BackupFolderName(installed))
            .Take(Versions.KeepBackups))
            kept.Add(new JsonObject { ["version"] = v, ["path"] = path });
        // Remove backups is offered when a backup is listed or when the versions folder holds
        // anything at all.
        bool removable = kept.Count > 0 || !Versions.FolderEmpty(paths.VersionsDir);
        if (removable) backupsMb ??= Versions.FolderSize(paths.VersionsDir) >> 20;
        // A stuck switch hides Remove and shows its own text whenever no other note is given.
        bool stuck = Versions.SwitchStuck(installation);
        Send(new JsonObject
        {
            ["t"] = "versions",
            ["installed"] = installed,
            ["list"] = list,
            ["loading"] = releasesLoading,
            ["kept"] = kept,
            ["removable"] = removable && !stuck,
            ["mb"] = removable ? backupsMb : null,
            ["note"] = note?.text ?? (stuck ? Versions.StuckText : null),
            ["kind"] = note?.kind ?? (stuck ? "error" : null),
            ["updating"] = updating,
            ["stuck"] = stuck,
        });
    }

    void CheckUpdate(bool manual)
    {
        if (Offline) return;
        try
        {
            JsonObject latest = Versions.GithubJson((string?)Tables.Launcher["releases_api"]).GetAwaiter().GetResult() as JsonObject
                ?? throw new IOException("unexpected answer from GitHub");
            string tag = (string?)latest["tag_name"] ?? "";
            // The tag is turned into dotted numbers through Py.VersionTuple, and that form is both
            // compared and shown.
            string v = string.Join('.', Py.VersionTuple(tag));
            // On systems other than Windows, an update is offered only when the release has a
            // Linux asset.
            if ((OperatingSystem.IsWindows() || Versions.HasLinuxAsset(latest)) &&
                Py.CompareTuples(Py.VersionTuple(v), Py.VersionTuple(version)) > 0)
            {
                updateOffer = (v, Versions.ReleaseZip(latest),
                    (string?)latest["html_url"] ?? (string?)Tables.Launcher["releases_page"],
                    (string?)latest["body"] ?? "");
                Send(new JsonObject { ["t"] = "update", ["version"] = v });
            }
            else if (manual) Toast("You have the latest version (" + version + ").", "gold");
        }
        catch (IOException e)
        {
            // A check made at startup fails silently; only a manual check reports the error.
            if (manual) Toast("Could not check for updates: " + e.Message, "error");
        }
    }

    void InstallUpdate(string v, string? url, string? page)
    {
        if (!ClaimUpdate()) return;
        try
        {
            string dir = Versions.DownloadRelease(url, paths.UpdateDir,
                p => Send(new JsonObject { ["t"] = "update", ["version"] = v, ["progress"] = p }), null, null)
                .GetAwaiter().GetResult();
            HandOver(() => Versions.StartInstall(dir, paths.PortDir, Environment.ProcessId));
        }
        catch (Exception e)
        {
            Versions.RemoveTree(paths.UpdateDir, true);
            ReleaseUpdate();
            // The update message is resent without progress after a failure.
            Send(new JsonObject { ["t"] = "update", ["version"] = v });
            Toast("Update failed: " + e.Message, "error");
        }
    }

    /// The game stopped before it ran: the player may go back to the version used before.
    void OfferRollback()
    {
        // The first backup that is not the installed version or its own backup folder, as the
        // kept list leaves them out. Frozen builds only.
        var (before, path) = Versions.VersionBackups(paths.VersionsDir)
            .FirstOrDefault(x => x.Version != Installed && x.Version != Versions.BackupFolderName(Installed));
        // Only frozen builds with a backup that differs from the installed version are offered a
        // way back.
        if (path == null || !paths.Frozen) return;
        Ask("The game didn't start", $"Version {Installed} stopped before the game ran. Go back to {before}, " +
            "the version you used before? Your saves and settings stay as they are.", "versions.back",
            new[] { ("yes", "Back to " + before, true), ("log", "Open the log", false), ("no", "Not now", false) },
            path);
    }
}
