using System;
using System.Linq;

namespace Uncharted.Logic;

/// The game's console lines, read as they arrive: status texts for the button and the shader
/// preparation bar, whether the game was reached, and the bits a report needs. The shader
/// preparation's lines come straight out of run.py ("PREP percent count total phase [steps]|file"):
/// the progress, and what is happening right now.
public sealed class RunWatch {
    public bool Entered;

    /// The shader files that could not be saved before the game ended.
    public int ExitLeft;

    public bool Preparing, PrepShown, PrepBehind;
    public string GameTitle, Status, PrepText;

    /// The line that stopped the game (STOP:, a fatal log line, a crash report).
    public string LastProblem = "";

    public int PrepPercent;

    public bool StatusGold = true;

    public RunWatch(string gameTitle, bool preparing) {
        GameTitle = gameTitle;
        Preparing = preparing;
        PrepPercent = -1;
    }

    /// A preparation line: the percentage, two counts, the phase and the file in hand.
    private void Preparation(string line) {
        string[] rest = line.TrimEnd('\r', '\n').Split('|', 2);
        // The leading "PREP" word is dropped. What remains is percent, two counts, phase and an
        // optional step count.
        string[] counts = Py.Split(rest[0]).Skip(1).ToArray();
        string file = rest.Length > 1 ? rest[1].Trim() : "";
        // A malformed line is ignored and PrepPercent keeps its last value.
        if (counts.Length < 4 || !int.TryParse(counts[0], out int done) || !int.TryParse(counts[1], out int files) || !int.TryParse(counts[2], out int bytes) || !int.TryParse(counts[3], out int phase)) {
            return;
        }

        // A fifth number equal to 3 switches the wording to three steps.
        bool three = counts.Length > 4 && int.TryParse(counts[4], out int eff) && eff == 3;
        string StepText(int s) {
            return s switch
            {
                0 => "Starting…",
                1 => three ? "Step 1 of 3: reading the shaders" : "Step 1 of 2: reading the shaders",
                2 => three ? "Step 2 of 3: compiling them for your graphics card" : "Step 2 of 2: compiling them for your graphics card",
                3 => "Finishing…",
                4 => three ? "Step 3 of 3: saving the prepared shaders" : "Saving the prepared shaders",
                5 => three ? "Step 1 of 3: finding the shaders in your game files (only this once)" : "Step 1 of 2: finding the shaders in your game files (only this once)",
                6 => "Moving the shader cache into one file (only this once)",
                _ => ""
            };
        }

        PrepPercent = done;
        string bar = StepText(phase) + "   " + done + " %";
        if (phase == 5 && bytes != 0) {
            // Both counts are divided by 1024 and shown with one decimal: 2560 and 10240 show as
            // 2.5 / 10.0 GB.
            bar += "   (" + Py.Fixed(files / 1024.0, 1) + " / " + Py.Fixed(bytes / 1024.0, 1) + " GB)";
        } else if (phase is 1 or 2 or 4 or 6 && bytes != 0) {
            bar += "   (" + files + " / " + bytes + ")";
        }

        if (file.Length > 0) {
            bar += " · " + file;
        }

        PrepText = bar;
        Status = "Preparing shaders: " + done + " %" + (file.Length > 0 ? " · " + file : "");
    }

    /// Read one console line (with its line ending): whether to show it (false for the
    /// preparation lines, which arrive as status).
    public bool Line(string item) {
        // Status and PrepText only hold what this one line set, so the caller reads them after
        // every line.
        Status = PrepText = null;
        // Checked on the raw line, so a preparation line must start in the first column.
        if (item.StartsWith("PREP ")) {
            Preparation(item);
            PrepShown = true;
            return false;
        }

        string trimmed = item.Trim();
        // Lines that count as a problem. "failed" counts unless the line starts with "GPU [".
        if (trimmed.StartsWith("STOP:") || trimmed.StartsWith("ERROR") || trimmed.StartsWith("GPU crash: the") || trimmed.StartsWith("Fault:") || (trimmed.Contains("failed") && !trimmed.StartsWith("GPU [")) || trimmed.StartsWith("No eboot.bin") || trimmed.StartsWith("No big") || trimmed.StartsWith("Set BB_GAME_DIR") || trimmed.StartsWith("bb-probe.exe not found")) {
            // The first problem is kept. STOP: and GPU crash lines always replace it.
            if (LastProblem.Length == 0 || trimmed.StartsWith("STOP:") || trimmed.StartsWith("GPU crash")) {
                LastProblem = trimmed;
            }
        }

        if (item.Contains("Entering original x86-64 code")) {
            Entered = true;
            Status = "The game is running.";
            // With Preparing false, the preparation ran inside a normal launch, and its bar gives
            // way to a summary once the game is reached.
            if (PrepShown && !Preparing) {
                PrepShown = false;
                PrepText = PrepBehind ? GameTitle + ": prepared; the shaders are still being saved while you play." : GameTitle + ": shaders prepared.";
            }
        } else if (item.StartsWith("Preparation: ") && item.Contains("behind the game") && item.Contains("saved under")) {
            PrepBehind = true;
        } else if (item.StartsWith("Preparation: every shader file saved")) {
            if (PrepBehind) {
                PrepBehind = false;
                PrepText = GameTitle + ": shaders prepared.";
            }
        } else if (item.StartsWith("Preparation: ") && item.Contains("shader files could not be saved: no prepared marker")) {
            string[] p = Py.Split(item);
            // The count comes from the second word, at least 1; an unreadable count gives 1.
            ExitLeft = p.Length > 1 && int.TryParse(p[1], out int n) ? Math.Max(1, n) : 1;
        } else if (item.StartsWith("Shader cache at exit: ")) {
            string[] q = Py.Split(item);
            if (q.Contains("saving", StringComparer.Ordinal) || q[^1] == "left") {
                string w = q.FirstOrDefault(w => w.All(char.IsAsciiDigit)) ?? "";
                Status = "Saving the prepared shaders before the game ends: " + w + " left";
            } else if (item.Contains("left after")) {
                int at = item.IndexOf("writes pending, ", StringComparison.Ordinal);
                // 16 is the length of "writes pending, "; the word after it is the count, else 0.
                ExitLeft = at >= 0 && int.TryParse(Py.Split(item.Substring(at + 16)).FirstOrDefault(), out int n) ? n : 0;
            }
        } else if (item.StartsWith("Switching to ")) {
            // The next game of a collection starts with no pending saves.
            ExitLeft = 0;
            PrepBehind = false;
            Status = "Starting the next game of the collection…";
        }

        return true;
    }

    /// What the game's end means: a status text and a tone, or null to let the caller show its own.
    public (string text, string tone)? ExitStatus(int code, bool stopping, out bool crashed) {
        crashed = false;
        if (!stopping && code != 0) {
            crashed = true;
            return ("The game stopped: " + Cut(LastProblem.Length > 0 ? LastProblem : "see the Log page", 110), "error");
        }

        if (ExitLeft != 0) {
            return (ExitLeft + " shader files were not saved; they are built again when needed.", "muted");
        }

        if (Preparing && code == 0 && !stopping) {
            return ("Shaders prepared.", "gold");
        }

        if (Preparing && stopping) {
            return ("Preparation stopped; it continues next time.", "muted");
        }

        // Exit code 0 before the game was ever reached still counts as a crash.
        if (!stopping && !Entered) {
            crashed = true;
            return ("The game stopped: " + Cut(LastProblem.Length > 0 ? LastProblem : "see the Log page", 110), "error");
        }

        return null;
    }

    private static string Cut(string s, int n) {
        return s.Length <= n ? s : s.Substring(0, n);
    }
}
