/*
 * Holds the Pro switch: IsPro stays false until the license server confirms a key, either one
 * activated now through ActivateAsync or one kept in Settings and checked again in the background
 * when the class is first used. ActivateAsync, DeactivateAsync and the startup check all go
 * through Call, which turns every answer, unreadable reply or network failure into a LicenseResult
 * instead of throwing. Only an accepted answer writes or clears the stored key. SetPro raises
 * Changed on the UI thread, and only when the flag actually flips.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace Janitor
{
    public class ProFeature
    {
        public string Name { get; set; }
        public string Blurb { get; set; }
    }

    public class LicenseResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// The Pro edition. Only the licence server turns it on: a key kept from an earlier activation
    /// is checked with the server again at start, in the background.
    /// </summary>
    public static class Licensing
    {
        const string KeySetting = "licenseKey";
        /// <summary>
        /// Shared by every call. A request that runs past 15 seconds is cancelled, and Call reports
        /// that as an unreachable server.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        public static bool IsPro { get; private set; }

        /// <summary>Raised on the UI thread when IsPro changes.</summary>
        public static event Action Changed;

        public static readonly List<ProFeature> Features = new List<ProFeature>
        {
            new ProFeature { Name = "Batch uninstall", Blurb = "Tick several programs and remove them in one go." },
            new ProFeature { Name = "Leftover cleanup", Blurb = "Delete the folders, files, registry entries, services and tasks that uninstallers leave behind." },
            new ProFeature { Name = "Force remove", Blurb = "Remove a program whose own uninstaller is broken or missing." },
            new ProFeature { Name = "Update all", Blurb = "Update several apps at once through winget." },
            new ProFeature { Name = "Install monitor", Blurb = "Watch what a new program installs, so it can be removed without a trace later. Rolling out." },
        };

        static Licensing()
        {
            string key = StoredKey;
            // The check is not awaited, so IsPro reads false until the server answers. A refused
            // or unreachable check leaves the key stored but keeps Pro off.
            if (key.Length > 0) Task.Run(async () =>
            {
                var r = await Call("validate", key);
                if (r.Ok) SetPro(true);
            });
        }

        static string StoredKey { get { return Settings.Get(KeySetting) ?? ""; } }

        public static string EditionLabel { get { return (IsPro ? Edition.Pro : Edition.Free).ToString(); } }

        public static string MaskedKey
        {
            get
            {
                string k = StoredKey;
                // Keys of four characters or fewer are shown whole. A 12-character key shows as
                // eight dots and its last four characters.
                return k.Length <= 4 ? k : new string('•', k.Length - 4) + k.Substring(k.Length - 4);
            }
        }

        public static async Task<LicenseResult> ActivateAsync(string key)
        {
            key = (key ?? "").Trim();
            // An empty key never reaches the server and returns with Ok false.
            if (key.Length == 0) return new LicenseResult { Message = "Enter the license key from your purchase email first." };
            var r = await Call("activate", key);
            if (r.Ok)
            {
                // The key is stored before SetPro, so MaskedKey already shows it when Changed
                // handlers run.
                Settings.Set(KeySetting, key);
                SetPro(true);
            }
            return r;
        }

        public static async Task<LicenseResult> DeactivateAsync()
        {
            string key = StoredKey;
            // With no stored key this succeeds without any network call. If the server refuses,
            // the key stays stored and Pro stays on.
            var r = key.Length == 0 ? new LicenseResult { Ok = true, Message = "No license on this PC." } : await Call("deactivate", key);
            if (r.Ok)
            {
                Settings.Set(KeySetting, "");
                SetPro(false);
            }
            return r;
        }

        // Posts the key and this PC's name; the server answers { ok, message }.
        static async Task<LicenseResult> Call(string action, string key)
        {
            try
            {
                using (HttpResponseMessage resp = await Http.PostAsJsonAsync(AppInfo.Website + "/api/license/" + action,
                    new { key = key, machine = Environment.MachineName }))
                {
                    string body = await resp.Content.ReadAsStringAsync();
                    try
                    {
                        using (JsonDocument doc = JsonDocument.Parse(body))
                        {
                            JsonElement ok, msg;
                            // Only a JSON true counts as success. A missing field, false, or
                            // "true" as a string is a refusal, whatever the HTTP status.
                            bool yes = doc.RootElement.TryGetProperty("ok", out ok) && ok.ValueKind == JsonValueKind.True;
                            string text = doc.RootElement.TryGetProperty("message", out msg) ? msg.GetString() : null;
                            return new LicenseResult { Ok = yes, Message = text ?? (yes ? "Done." : "The license server refused this key.") };
                        }
                    }
                    catch (JsonException)
                    {
                        // A body that isn't JSON, such as an error page, lands here.
                        return new LicenseResult { Message = "The license server gave an answer SysRefiner can't read (HTTP " + (int)resp.StatusCode + "). Try again later." };
                    }
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                // Other exception types are not caught here and reach the caller.
                return new LicenseResult { Message = "Couldn't reach the license server. Check your internet connection and try again." };
            }
        }

        static void SetPro(bool on)
        {
            // Repeated validation or activation raises nothing, because Changed fires only on a
            // real change.
            if (IsPro == on) return;
            IsPro = on;
            Action raise = () => { var h = Changed; if (h != null) h(); };
            var app = Application.Current;
            // Without a running Application, as in tests, handlers run on the calling thread,
            // which may be a worker thread.
            if (app != null) app.Dispatcher.BeginInvoke(raise); else raise();
        }
    }
}
