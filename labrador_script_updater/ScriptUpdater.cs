/*
 * Downloads a server-supplied list of MibScripts and fetches each named file into an app-data
 * folder. It runs as a BackgroundWorker DoWork handler. Cancellation is checked before each entry,
 * progress is reported after each entry, and currentScript holds the entry being processed.
 */
using System;
using System.IO;
using System.Net;
using teldefen;
using System.ComponentModel;
namespace labrador_script_updater {

	public class ScriptUpdater {
		public string currentScript = "";

		public ScriptUpdater () { }

		public void update (object sender, DoWorkEventArgs evt) {
			BackgroundWorker worker = null;
			if ( sender != null) worker = sender as BackgroundWorker;
			LabLogger.logMessage ("Updating MibScripts", System.Diagnostics.EventLogEntryType.Information);
			teldefen.LabradorSettings settings = teldefen.LabradorSettings.load ();
			string dir = teldefen.LabradorSettings.getAppDataDir () + "/mibScripts";
			if (!Directory.Exists (dir))
				Directory.CreateDirectory (dir);
			// The single trailing separator makes the prefix check below reject sibling folders
			// such as "mibScriptsOld".
			string baseDir = Path.GetFullPath (dir).TrimEnd (Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			
			WebClient client = new WebClient ();
			string list;
			string[] scripts;
			try {
				list = client.DownloadString (settings.server + "labrador/mibScripts2/list.php");
				// Trimming drops a trailing newline, so the split yields no empty final entry.
				list = list.Trim ();
				scripts = list.Split ('\n');
			} catch (Exception) {
				teldefen.LabLogger.logMessage ("Failed to download the list of MibScripts", System.Diagnostics.EventLogEntryType.Error);
				// If the list download fails, no scripts are fetched and evt.Cancel stays unset.
				return;
			}
			int i = 0;
			foreach (string script in scripts) {
				currentScript = script;
				if (worker != null && worker.CancellationPending) {
					evt.Cancel = true;
					break;
				}
				if (!script.Trim ().Equals ("")) {
					try {
						string target = Path.GetFullPath (Path.Combine (dir, script));
						// An entry such as "../x" resolves outside baseDir, so it is logged and
						// skipped.
						if (target.StartsWith (baseDir, StringComparison.Ordinal))
							client.DownloadFile (settings.server + "labrador/mibScripts2/" + script, target);
						else
							teldefen.LabLogger.logMessage ("Skipped the MibScript:[" + script + "], its path lies outside " + baseDir, System.Diagnostics.EventLogEntryType.Error);
					} catch (Exception e) {
						teldefen.LabLogger.logMessage ("Failed to download the MibScript:[" + settings.server + "labrador/mibScripts2/" + script + "]\n" + e.Message + "\n" + e.GetType () + "\n" + e.StackTrace, System.Diagnostics.EventLogEntryType.Error);
					}
				}
				i++;
				// Blank, skipped and failed entries also count, so 3 of 4 entries gives 75.
				int progress = i * 100 / scripts.Length;
				if (worker != null)
					worker.ReportProgress (progress);				
			}
		}
	}
}
