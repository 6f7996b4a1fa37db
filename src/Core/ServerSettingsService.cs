using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BradaBex.Core
{
    /// <summary>Load / edit / safely save the curated per-server ini settings (Server Settings tab).
    /// Values keep their current key + section. Booleans are normalised to True/False. Save backs both
    /// inis up to IniBackups\settings-id-ts and only writes when the guard allows - takes effect next restart.</summary>
    public static class ServerSettingsService
    {
        /// <summary>Test seam: root folder for ini backups.</summary>
        public static Func<string> BackupRoot = () => Path.Combine(ManagerConfig.BaseDir, "IniBackups");

        /// <summary>
        /// Only a null profile is refused here; the write gate itself is enforced by Guard.Check
        /// inside Save and SaveRaw.
        /// </summary>
        public static bool CanWrite(ServerProfile p) => p != null;

        public static bool CanWriteArkAsm(PbServer s) => false;

        public static List<SettingValue> Load(ServerProfile p)
        {
            string gus = "", gameIni = "";
            // Read failures are swallowed so a missing or locked ini loads as empty text and every
            // setting falls back to its catalog default.
            try { if (File.Exists(p.GusIni)) gus = File.ReadAllText(p.GusIni); } catch { }
            try { if (File.Exists(p.GameIni)) gameIni = File.ReadAllText(p.GameIni); } catch { }
            var list = new List<SettingValue>();
            foreach (var def in ServerSettingsCatalog.All)
            {
                // Keys that count as secret never reach the editor, so Save has no edited value to
                // write for them.
                if (Ini.IsSecretKey(def.Key)) continue; // secrets are not edited here
                string text = def.File == IniFileKind.GameUserSettings ? gus : gameIni;
                // Current and Edited start equal, so a freshly loaded value is never dirty until
                // the user changes it.
                string cur = Ini.Get(text, def.IniSection, def.Key) ?? def.DefaultValue;
                list.Add(new SettingValue { Def = def, Current = cur, Edited = cur });
            }
            return list;
        }

        /// <summary>Apply edited values to GameUserSettings.ini / Game.ini (with backup). What ARK reads on restart.
        /// Returns ok, backup path, message.</summary>
        public static (bool ok, string backup, string message) Save(ServerProfile p, IEnumerable<SettingValue> values)
        {
            if (p == null) return (false, null, "No managed server profile.");
            Guard.Check(p); // ini-edit managed-action gate
            // Secret keys are filtered again here, so an edited value for one is dropped even if a
            // caller passes it in.
            var dirty = values.Where(v => v.IsDirty && !Ini.IsSecretKey(v.Def.Key)).ToList();
            if (dirty.Count == 0) return (true, null, "Nothing to save.");

            string gusPath = p.GusIni, gamePath = p.GameIni;
            string gus = File.Exists(gusPath) ? File.ReadAllText(gusPath) : "";
            string game = File.Exists(gamePath) ? File.ReadAllText(gamePath) : "";
            // These snapshots let the write step skip a file whose text ended up unchanged, so an
            // edit to only one file leaves the other untouched.
            string origGus = gus, origGame = game;   // unedited snapshots to detect changes
            // The folder name carries milliseconds, so two saves of the same server within a second
            // each keep their own backup.
            string dir = Path.Combine(BackupRoot(), $"settings-{p.Id}-{DateTime.Now:yyyyMMdd-HHmmss-fff}");
            Directory.CreateDirectory(dir);
            try
            {
                // The backup is taken before any edit, and a failed copy aborts the save before
                // either ini is touched.
                if (File.Exists(gusPath)) File.Copy(gusPath, Path.Combine(dir, "GameUserSettings.ini"), true);
                if (File.Exists(gamePath)) File.Copy(gamePath, Path.Combine(dir, "Game.ini"), true);
            }
            catch (Exception ex) { return (false, null, "Backup failed: " + SafeLog.Redact(ex.Message)); }

            foreach (var v in dirty)
            {
                string val = v.Edited ?? "";
                if (v.Def.Type == SettingType.Bool)
                    val = (val.Equals("true", StringComparison.OrdinalIgnoreCase) || val == "1" || val.Equals("True")) ? "True" : "False";
                if (v.Def.File == IniFileKind.GameUserSettings)
                    gus = Ini.Set(gus, v.Def.IniSection, v.Def.Key, val);
                else
                    game = Ini.Set(game, v.Def.IniSection, v.Def.Key, val);
                // The value is marked saved only after the disk write below, so after a failed
                // write the UI still shows it as dirty.
                v.Edited = val;
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(gusPath));
                Directory.CreateDirectory(Path.GetDirectoryName(gamePath));
                // Writing to a side file and then moving it over the target means a crash
                // mid-write leaves the old ini intact rather than a truncated one.
                if (!string.Equals(gus, origGus, StringComparison.Ordinal)) { var tgus = gusPath + ".arkxtmp"; File.WriteAllText(tgus, gus); File.Move(tgus, gusPath, true); }
                if (!string.Equals(game, origGame, StringComparison.Ordinal)) { var tgame = gamePath + ".arkxtmp"; File.WriteAllText(tgame, game); File.Move(tgame, gamePath, true); }
            }
            catch (Exception ex)
            {
                RestoreBackup(dir, gusPath, gamePath);
                return (false, dir, "Write failed (restored backup if possible): " + SafeLog.Redact(ex.Message));
            }
            foreach (var v in dirty) v.Current = v.Edited;
            SafeLog.Write($"[{p.Id}] Server settings saved ({dirty.Count} key(s)). Backup {dir}. Apply on next restart.");
            return (true, dir, $"Saved {dirty.Count} setting(s). Backup: {dir}. Changes apply on next restart.");
        }

        /// <summary>Advanced mode: write the whole GameUserSettings.ini / Game.ini.</summary>
        public static (bool ok, string backup, string message) SaveRaw(ServerProfile p, string gusText, string gameText)
        {
            if (p == null) return (false, null, "No managed server profile.");
            Guard.Check(p); // ini-edit managed-action gate
            string curGus = File.Exists(p.GusIni) ? File.ReadAllText(p.GusIni) : "";
            string curGame = File.Exists(p.GameIni) ? File.ReadAllText(p.GameIni) : ""; // restore masked values from the current managed ini
            // Masked placeholders in the edited text are replaced with the real values from the
            // current ini, so secrets survive a raw round trip.
            gusText = Ini.Unmask(gusText ?? "", curGus);
            gameText = Ini.Unmask(gameText ?? "", curGame);
            string dir = Path.Combine(BackupRoot(), $"settings-{p.Id}-{DateTime.Now:yyyyMMdd-HHmmss-fff}");
            Directory.CreateDirectory(dir);
            try
            {
                if (File.Exists(p.GusIni)) File.Copy(p.GusIni, Path.Combine(dir, "GameUserSettings.ini"), true);
                if (File.Exists(p.GameIni)) File.Copy(p.GameIni, Path.Combine(dir, "Game.ini"), true);
            }
            catch (Exception ex) { return (false, null, "Backup failed: " + SafeLog.Redact(ex.Message)); }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(p.GusIni));
                Directory.CreateDirectory(Path.GetDirectoryName(p.GameIni));
                // Both files are always rewritten here, even when unchanged; as in Save, a failure in
                // the second write restores the first from backup.
                File.WriteAllText(p.GusIni + ".arkxtmp", gusText); File.Move(p.GusIni + ".arkxtmp", p.GusIni, true);
                File.WriteAllText(p.GameIni + ".arkxtmp", gameText); File.Move(p.GameIni + ".arkxtmp", p.GameIni, true);
            }
            catch (Exception ex)
            {
                RestoreBackup(dir, p.GusIni, p.GameIni);
                return (false, dir, "Write failed (restored backup if possible): " + SafeLog.Redact(ex.Message));
            }
            SafeLog.Write($"[{p.Id}] Raw ini saved. Backup {dir}. Apply on next restart.");
            return (true, dir, "Raw ini saved. Backup: " + dir + ". Changes apply on next restart.");
        }

        static void RestoreBackup(string dir, string gusPath, string gamePath)
        {
            try
            {
                // Only files that existed at backup time are restored; an ini newly created by
                // this save stays in place after a rollback.
                string rg = Path.Combine(dir, "GameUserSettings.ini"), rgm = Path.Combine(dir, "Game.ini"); // roll back partial write from backup
                if (File.Exists(rg)) File.Copy(rg, gusPath, true);
                if (File.Exists(rgm)) File.Copy(rgm, gamePath, true);
            }
            catch { }
        }
    }
}
