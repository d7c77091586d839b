using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;

namespace Cynoria.Core
{
    /// <summary>
    /// Windows / driver health. READ ONLY.
    ///
    /// Asks the Windows Update engine what is still missing, drivers first.
    /// Searching is not pushing; we only listen here, we change nothing.
    ///
    /// The honest conditions:
    ///   - The full catalogue is Microsoft Update; plain Windows Update only sees
    ///     Microsoft's own updates. So when Microsoft Update is wanted we ask for
    ///     it, and if we cannot reach it we fall back to the default site.
    ///   - A Search() goes out to Microsoft's service over the network.
    /// </summary>
    public static class WindowsUpdate
    {
        /// <summary>Service ID of Microsoft Update.</summary>
        private const string MicrosoftUpdateService = "7971f918-a847-4430-9279-4a52d1efe18d";

        private const string Query = "IsInstalled=0 and IsHidden=0";

        /// <summary>What Windows Update knows that is still missing.</summary>
        public static UpdateReport Search(bool askMicrosoftUpdate)
        {
            var sw = Stopwatch.StartNew();
            var items = new List<UpdateItem>();
            var warnings = new List<string>();

            string searchError = null;

            try
            {
                Type session = Type.GetTypeFromProgID("Microsoft.Update.Session");
                // If the ProgID is not registered, the result is an empty report with an error,
                // not an exception.
                if (session == null)
                {
                    searchError = "this Windows has no update engine we can talk to";
                    return new UpdateReport(items, warnings, searchError, sw.ElapsedMilliseconds);
                }

                dynamic searcher = ((dynamic)Activator.CreateInstance(session)).CreateUpdateSearcher();

                dynamic result = null;

                // Microsoft Update first: drivers our plain site under-reports.
                if (askMicrosoftUpdate)
                {
                    try
                    {
                        // ServerSelection 3 makes the searcher honour ServiceID. If Search throws
                        // here, result stays null and the default-site search below runs on the
                        // same searcher object.
                        searcher.ServerSelection = 3; // ssOthers — not the default site
                        searcher.ServiceID = MicrosoftUpdateService;
                        result = searcher.Search(Query);
                    }
                    catch
                    {
                        // Cannot reach Microsoft Update. We fall back to the default site.
                        result = null;
                    }
                }

                if (result == null)
                {
                    try
                    {
                        // The searcher is put back on the default site first, or it would ask
                        // Microsoft Update again. Only this search failing ends with a report
                        // carrying searchError and no items.
                        searcher.ServerSelection = 0; // ssDefault
                        result = searcher.Search(Query);
                    }
                    catch (Exception ex)
                    {
                        // The machine cannot be asked. Say so.
                        searchError = ex.Message;
                        return new UpdateReport(items, warnings, searchError, sw.ElapsedMilliseconds);
                    }
                }

                // Updates.Count and Item(i) are read through dynamic COM calls. The indexes run
                // 0..Count-1.
                int count = (int)result.Updates.Count;
                for (int i = 0; i < count; i++)
                {
                    dynamic u = result.Updates.Item(i);
                    string title = (string)u.Title ?? "";

                    bool isDriver = false;
                    string kind = "Update";

                    // Every update carries categories; driver updates are tagged Driver.
                    try
                    {
                        dynamic cats = u.Categories;
                        int n = (int)cats.Count;
                        for (int c = 0; c < n; c++)
                        {
                            string name = (string)cats.Item(c).Name ?? "";
                            if (name.Length == 0) continue;

                            // This is a substring match, case-insensitive, so any category whose
                            // name contains "Driver" marks the item as a driver.
                            if (name.IndexOf("Driver", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                isDriver = true;
                                kind = "Driver";
                            }
                            else if (kind == "Update" && !name.Equals("Updates", StringComparison.OrdinalIgnoreCase))
                            {
                                // A name is taken only while kind is still "Update". So the first
                                // non-generic category wins and later ones are ignored, unless a
                                // Driver category turns up, which always overrides.
                                kind = name; // the first real category is the sharpest name we hold
                            }
                        }
                    }
                    catch
                    {
                        // categories unreadable on this update
                    }

                    double mb = 0;
                    try
                    {
                        // Bytes to MiB. For example, 52428800 bytes gives 50.0. If the size cannot
                        // be read, the value is 0 and not an error.
                        mb = (long)u.MaxDownloadSize / (1024.0 * 1024.0);
                    }
                    catch
                    {
                        mb = 0;
                    }

                    string severity = "";
                    try
                    {
                        // This is often empty for non-security updates. A throw here leaves "" so
                        // the item is still listed.
                        severity = (string)u.MsrcSeverity ?? "";
                    }
                    catch { }

                    string kb = "";
                    try
                    {
                        dynamic kbs = u.KBArticleIDs;
                        var list = new List<string>();
                        int n = (int)kbs.Count;
                        for (int k = 0; k < n; k++)
                        {
                            // Each ID is prefixed, so the IDs 5034441 and 890830 become "KB5034441
                            // KB890830". If there are none, kb stays "".
                            list.Add("KB" + kbs.Item(k));
                        }
                        kb = String.Join(" ", list);
                    }
                    catch { }

                    // An item is added even when categories, size, severity or KB could not be
                    // read. Those fields then keep their defaults.
                    items.Add(new UpdateItem(title, kind, severity, kb, mb, isDriver));
                }

                // Drivers up top — that is why we opened this door.
                items = items
                    .OrderByDescending(x => x.IsDriver)
                    .ThenBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
            }
            catch (Exception ex)
            {
                // Any failure outside the inner handlers, such as COM creation or reading results,
                // ends up here. Items gathered so far are kept but are not sorted.
                searchError = ex.Message;
            }

            sw.Stop();
            return new UpdateReport(items, warnings, searchError, sw.ElapsedMilliseconds);
        }

        /// <summary>Installed devices that are not OK (e.g. a Bluetooth adapter sitting
        /// there as an error). Read-only. One JSON call is enough; never the old wmic.</summary>
        public static List<string> ProblemDevices()
        {
            var lines = new List<string>();
            try
            {
                // Get-PnpDevice needs no special rights to *list* (only to remove), and
                // JSON out of it parses reliably — a table would not.
                var psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments =
                        "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command " +
                        "\"Get-PnpDevice -PresentOnly | Where-Object { $_.Status -ne 'OK' } | " +
                        "Select-Object -First 25 -Property FriendlyName,Status,Class | ConvertTo-Json -Compress\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };

                using (var p = Process.Start(psi))
                {
                    // If no process was created, an empty list is returned.
                    if (p == null) return lines;

                    string json = p.StandardOutput.ReadToEnd();
                    // Read all of stdout before waiting. If we waited first, a child that fills
                    // the pipe buffer would block and never exit. The 25000 ms timeout only counts
                    // after the stream has closed.
                    if (!p.WaitForExit(25000))
                    {
                        // Kill(true) also ends child processes. Even if the kill fails, we return
                        // empty rather than wait longer.
                        try { p.Kill(true); } catch { }
                        return lines;
                    }
                    if (String.IsNullOrWhiteSpace(json)) return lines;

                    // Microsoft's own names, kept byte-for-byte. None are retyped.
                    using (var doc = JsonDocument.Parse(json))
                    {
                        if (doc.RootElement.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var e in doc.RootElement.EnumerateArray()) AddDevice(lines, e);
                        }
                        else if (doc.RootElement.ValueKind == JsonValueKind.Object)
                        {
                            // ConvertTo-Json does NOT wrap a lone object in brackets.
                            AddDevice(lines, doc.RootElement);
                        }
                    }
                }
            }
            catch
            {
                // optional detail — the update list is the real answer
            }
            return lines;
        }

        private static void AddDevice(List<string> into, JsonElement e)
        {
            string name = Prop(e, "FriendlyName") ?? "(no name)";
            string status = Prop(e, "Status") ?? "";
            string cls = Prop(e, "Class") ?? "";
            // This gives "name  -  status  (class)". The class part is left out when it is empty.
            into.Add(name + "  -  " + status + (cls.Length > 0 ? "  (" + cls + ")" : ""));
        }

        private static string Prop(JsonElement e, string name)
        {
            // Null is returned when the property is missing or not a JSON string, including null.
            // Callers then supply their own default.
            if (!e.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String) return null;
            return v.GetString();
        }

        /// <summary>Open the real Windows Update surface. It does the pushing; we show.</summary>
        public static (bool ok, string detail) OpenWindowsUpdate()
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "ms-settings:windowsupdate",
                    UseShellExecute = true,
                });
                // Success only means the launch did not throw. Nothing is checked about what the
                // settings page then does.
                return (true, "Windows Update is open. Windows itself does the work from there.");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }
    }
}
