using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Guardian.Clients.GuardianServerService.Models.Gui;
using Guardian.Components;
using Guardian.Helpers;
using Guardian.Models.Settings;

namespace Guardian.Models.About
{
    /// <summary>
    /// Turns the facts one endpoint reported into the sections shown in its details window.
    ///
    /// Pure on purpose: every function takes the values it needs and returns strings and lists. The
    /// wording names a thing plainly and says clearly when something is unknown ("Unknown"), never
    /// "N/A" or "no data".
    /// </summary>
    public static class AboutFactsBuilder
    {
        /// <summary>A fact Guardian could not find out.</summary>
        public const string Unknown = "Unknown";

        // An empty list, not a fact Guardian could not find out.
        private const string None = "None";

        // Windows Security Center writes the vendor's own name into the product name it reports, the same
        // way for every vendor: this is ESET's part of it.
        private static readonly Regex VendorWord = new("\\bESET\\b[\\s\\-:]*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex Spaces = new(@"\s{2,}", RegexOptions.CultureInvariant);

        /// <summary>Whether the computer reports the server role, in any letter case.</summary>
        public static bool IsServer(GuiComputer computer)
            => string.Equals(computer.Role, "server", StringComparison.OrdinalIgnoreCase);

        public static List<AboutFactSection> Build(GuiComputer computer, GuiComputerFacts facts, TimeDisplay display)
        {
            // Missing facts are replaced with an empty record so every section still renders, with
            // each field reading "Unknown" rather than the builder throwing.
            var f = facts ?? new GuiComputerFacts();

            return new List<AboutFactSection>
            {
                new("Identity", Identity(computer, f)),
                new("Hardware", Hardware(f)),
                new("Windows", Windows(f, display)),
                new("Security", Security(computer, f, display)),

                // Named for the product, so a renamed product still calls its own section by its own
                // name.
                new(ProductNaming.ProductName(), Guardian(computer, f, display))
            };
        }

        private static List<AboutFact> Identity(GuiComputer computer, GuiComputerFacts f) => new()
        {
            new("Computer name", Text(f.Hostname ?? computer.Hostname)),

            Domain(f),

            new("Role", computer.Role?.ToLowerInvariant() switch
            {
                "server" => "Server",
                "client" => "Client",
                _ => Unknown
            }),

            new("Signed-in users", List(f.SignedInUsers, empty: "Nobody")),

            new("Service account", Text(f.ServiceAccount), hint: "The account the service on this computer runs as"),

            new("IPv4", List(f.Ipv4)),
            new("IPv6", List(f.Ipv6)),
            Macs(MacText.FormatAll(f.Macs))
        };

        private static AboutFact Macs(List<string> macs) => new(
            macs is { Count: > 1 } ? "MAC addresses" : "MAC address",
            List(macs), null, true);

        // What the computer is a member of; no domain stands for an unjoined computer, and a computer's
        // a member of either a workgroup or a domain. With no usable report at all the row keeps the
        // plain "Domain or workgroup" label and keeps the "Unknown" the endpoint reported.
        private static AboutFact Domain(GuiComputerFacts f)
        {
            var name = Text(f.DomainName);

            // The type is matched in any letter case. An unrecognised or missing type keeps the
            // neutral label but still shows whatever name was reported.
            return f.DomainType?.ToLowerInvariant() switch
            {
                "domain" => new("Domain", name),
                "workgroup" => new("Workgroup", name),
                "unjoined" => new("Domain or workgroup", "Not joined"),
                _ => new("Domain or workgroup", name)
            };
        }

        private static List<AboutFact> Hardware(GuiComputerFacts f)
        {
            var facts = new List<AboutFact>
            {
                new("Computer type", Join(" · ", f.Manufacturer, f.Model)),

                new("Processor", Join(" · ",
                    f.CpuModel,
                    f.LogicalCores is { } c ? $"{c} logical {(c == 1 ? "core" : "cores")}" : null,
                    f.BaseClockMhz is { } m ? $"{m} MHz" : null)),

                new("Memory",
                    !f.MemTotalBytes.HasValue
                        ? Unknown
                        : Bytes(f.MemTotalBytes.Value) + (f.MemFreeBytes.HasValue ? ", " + Bytes(f.MemFreeBytes.Value) + " free" : string.Empty))
            };

            // A null list means the endpoint did not report disks ("Unknown"); an empty list means
            // it reported none ("None").
            if (f.Disks is null)
            {
                facts.Add(new("Disks", Unknown));
            }
            else if (f.Disks.Count == 0)
            {
                facts.Add(new("Disks", None));
            }
            else
            {
                foreach (var disk in f.Disks)
                {
                    var media = disk.Media?.ToLowerInvariant() switch
                    {
                        "ssd" => "SSD",
                        "hdd" => "HDD",
                        _ => null
                    };

                    var size = disk.SizeBytes.HasValue ? Bytes(disk.SizeBytes.Value) : null;
                    string? hint = null;

                    // A disk with no size, or a size of zero, gets no percentage hint, though its
                    // media and any size still show.
                    if (disk.SizeBytes is > 0 && disk.FreeBytes is { } free)
                    {
                        // Rounded to a whole percent: 200 GB free of 500 GB reads "40% free". The
                        // size check above rules out a division by zero, and a free value larger
                        // than the size is shown as over 100% as it stands.
                        hint = $"{Math.Round(100.0 * free / disk.SizeBytes.Value):0}% free";
                    }

                    // A disk with neither known media nor size reads "Unknown", and one with no
                    // volume is labelled "Disk Unknown".
                    facts.Add(new("Disk " + Text(disk.Volume), Join(" ", media, size), hint));
                }
            }

            return facts;
        }

        private static List<AboutFact> Windows(GuiComputerFacts f, TimeDisplay display)
        {
            var version = Join(", ",
                string.IsNullOrWhiteSpace(f.OsVersion) ? null : "version " + f.OsVersion.Trim(),
                string.IsNullOrWhiteSpace(f.OsBuild) ? null : "build " + f.OsBuild.Trim());

            return new List<AboutFact>
            {
                new("Edition", Text(f.OsCaption), version == Unknown ? null : Capitalize(version)),
                new("Windows started", When(f.LastBootUtc, display)),
                new("Time zone", Text(f.TimeZone)),
                new(".NET runtime", Text(f.DotnetRuntime))
            };
        }

        private static List<AboutFact> Security(GuiComputer computer, GuiComputerFacts f, TimeDisplay display)
        {
            var status = UiStatusMap.From(computer.Status);

            // A neutral status adds no word, so with no engine either the value falls back to
            // "Unknown" through Join.
            var protection = Join(" · ",
                status == UiStatus.Neutral ? null : StatusWord(status),
                string.IsNullOrWhiteSpace(computer.Engine) ? null : "engine " + computer.Engine.Trim());

            // Values from the facts win over those on the computer record, here and for RMM,
            // version and last seen.
            var scan = f.LastScan ?? computer.LastScan;
            var update = f.LastUpdate ?? computer.LastUpdate;
            // Online is read from the same status as the protection word: only an OK status
            // counts, so warning and error computers are treated as not online for the update
            // wording.
            var online = UiStatusMap.From(computer.Status) == UiStatus.Ok;

            return new List<AboutFact>
            {
                new("Endpoint protection", protection, NullIfEmpty(Strip(computer.Why)),
                    valueStatus: status is UiStatus.Warn or UiStatus.Err ? status : UiStatus.Neutral),

                new("Security Center antivirus",
                    Products(f.AvProducts?.Select(p => (p.Name, AvState(p))), "Endpoint protection"),
                    hint: "What Windows Security Center reports"),

                new("Firewall", Products(f.FirewallProducts?.Select(p => (p.Name, NullIfEmpty(p.State))), "Endpoint protection firewall")),

                new("Windows Firewall", WindowsFirewall(f.WindowsFirewall)),

                Rmm(f.RmmEnabled ?? computer.RmmEnabled),

                new("Last scan", EndpointActivityText.Scan(scan, display) ?? Unknown, EndpointActivityText.ScanCounts(scan)),

                new("Last update", EndpointActivityText.Update(update, display, online) ?? Unknown,
                    EndpointActivityText.UpdateAttempt(update, display, online),
                    valueStatus: EndpointActivityText.UpdateStatus(update, online))
            };
        }

        private static AboutFact Rmm(bool? enabled) => enabled switch
        {
            true => new("Remote management access", "Allowed", "The service on this computer may read status and logs"),
            false => new("Remote management access", "Refused", "The path of the service on this computer is not in the protection policy", valueStatus: UiStatus.Warn),
            _ => new("Remote management access", Unknown)
        };

        private static List<AboutFact> Guardian(GuiComputer computer, GuiComputerFacts f, TimeDisplay display) => new()
        {
            new("Version", Text(f.GuardianVersion ?? computer.GuardianVersion), "Installed and updated by Patch Management"),
            new("First seen", f.FirstSeenUtc is { } first ? TimeText.Date(first) : Unknown),
            new("Last seen", When(f.LastSeenUtc ?? computer.LastSeenUtc, display)),
            new("Facts collected", When(f.CollectedAtUtc, display), hint: "The service on this computer sends them once an hour")
        };

        /// <summary>The same sections, as plain text for the clipboard.</summary>
        public static string ToClipboardText(string computerName, IEnumerable<AboutInfoLine> installation, IEnumerable<AboutFactSection> sections)
        {
            var text = new System.Text.StringBuilder();
            text.Append("Details of ").AppendLine(computerName);
            text.AppendLine();
            text.AppendLine("This installation");

            foreach (var line in installation)
            {
                text.Append("  ").Append(line.Label).Append(": ").AppendLine(line.Value);
            }

            foreach (var section in sections)
            {
                text.AppendLine();
                text.AppendLine(section.Title);

                foreach (var fact in section.Facts)
                {
                    // Any trailing colon on a label is removed so the copy never reads "Label::
                    // value".
                    text.Append("  ").Append(fact.Label.TrimEnd(':')).Append(": ").Append(fact.Value);

                    // Hints are copied in brackets after the value so the clipboard text keeps
                    // what the window shows beneath it.
                    if (!string.IsNullOrEmpty(fact.ShownHint))
                    {
                        text.Append(" (").Append(fact.ShownHint).Append(')');
                    }

                    text.AppendLine();
                }
            }

            return text.ToString();
        }

        public static string StatusWord(UiStatus status) => status switch
        {
            UiStatus.Ok => "Protected",
            UiStatus.Warn => "Needs attention",
            UiStatus.Err => "Not protected",
            _ => Unknown
        };

        /// <summary>"5 min ago" for a point on the clock, so a stale last seen is a number rather than a date.</summary>
        public static string Ago(DateTime? utc, DateTime nowUtc)
            => TimeText.Ago(utc, nowUtc) ?? "last seen unknown";

        /// <summary>
        /// The licence tier and the date it is valid until. An empty or unrecognised answer reads as
        /// "Unknown".
        /// </summary>
        public static string License(GuiLicense? license)
        {
            if (license is null)
            {
                return Unknown;
            }

            var tier = LicenseTierText.Display(license.Tier);

            string? validUntil = null;

            if (!string.IsNullOrWhiteSpace(license.ValidUntil))
            {
                var raw = license.ValidUntil.Trim();
                // A date that parses is shown in the app's date wording; one that does not is
                // still shown as the endpoint sent it, trimmed, instead of being dropped.
                validUntil = ParseDate(raw) is { } date ? TimeText.Date(date) : raw;
            }

            // Only when neither tier nor date is known does the licence read "Unknown"; either one
            // alone is enough to show.
            if (tier is null && validUntil is null)
            {
                return Unknown;
            }

            if (validUntil is null)
            {
                // tier cannot be null here, since the branch above returned when both were null.
                return tier!;
            }

            return tier is null ? "Valid until " + validUntil : $"{tier}, valid until {validUntil}";
        }

        // yyyyMMdd is how the endpoint derives the date; anything else is read the way a person would
        // write it before the raw string is shown at all.
        private static DateTime? ParseDate(string raw)
            => DateTime.TryParseExact(raw, new[] { "yyyyMMdd", "yyyy-MM-dd" },
                   CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var exact)
                ? exact
                : DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var loose)
                    ? loose
                    : null;

        private static string AvState(GuiAvProduct product)
        {
            var parts = new List<string>();

            if (!string.IsNullOrWhiteSpace(product.State))
            {
                parts.Add(product.State.Trim());
            }

            if (product.UpToDate is { } upToDate)
            {
                parts.Add(upToDate ? "up to date" : "out of date");
            }

            // Both parts are optional, so this may return an empty string; Products then shows the
            // name alone.
            return string.Join(", ", parts);
        }

        // Reads as a sentence either way: the list and the blank answers are "None" and "Unknown", an
        // empty product is still a product.
        private static string Products(IEnumerable<(string Name, string? Detail)>? products, string vendorProductName)
        {
            if (products is null)
            {
                return Unknown;
            }

            var named = products
                .Select(p =>
                {
                    // Any product whose name carries the vendor's word is shown under the
                    // product's own wording instead, whatever else the name says. A blank name
                    // still counts as a product, so the list is "None" only when the endpoint
                    // reported no entries at all.
                    var name = string.IsNullOrWhiteSpace(p.Name) ? "Unnamed product" : VendorWord.IsMatch(p.Name) ? vendorProductName : p.Name.Trim();
                    return string.IsNullOrWhiteSpace(p.Detail) ? name : $"{name} ({p.Detail!.Trim()})";
                })
                .ToList();

            // Products are joined with semicolons because a detail may itself hold commas, such as
            // "on, up to date".
            return named.Count == 0 ? None : string.Join("; ", named);
        }

        private static string WindowsFirewall(GuiWindowsFirewall? firewall)
        {
            if (firewall is null)
            {
                return Unknown;
            }

            var profiles = new[] { ("Domain", firewall.Domain), ("Private", firewall.Private), ("Public", firewall.Public) };

            // Checked in this order so that all-unknown profiles read "Unknown", a uniform state
            // reads as one phrase, and only a mix is spelled out profile by profile, for example
            // "On: Domain, Private; off: Public".
            if (profiles.All(p => p.Item2 is null))
            {
                return Unknown;
            }

            if (profiles.All(p => p.Item2 == true))
            {
                return "On, all profiles";
            }

            if (profiles.All(p => p.Item2 == false))
            {
                return "Off, all profiles";
            }

            var on = profiles.Where(p => p.Item2 == true).Select(p => p.Item1).ToList();
            var off = profiles.Where(p => p.Item2 == false).Select(p => p.Item1).ToList();
            var unknown = profiles.Where(p => p.Item2 is null).Select(p => p.Item1).ToList();

            var parts = new List<string>();

            if (on.Count > 0)
            {
                parts.Add("on: " + string.Join(", ", on));
            }

            if (off.Count > 0)
            {
                parts.Add("off: " + string.Join(", ", off));
            }

            if (unknown.Count > 0)
            {
                parts.Add("unknown: " + string.Join(", ", unknown));
            }

            return Capitalize(string.Join("; ", parts));
        }

        /// <summary>
        /// Removes the vendor's own name from text Windows itself wrote. Text that held nothing but the
        /// vendor's name becomes null.
        /// </summary>
        public static string? Strip(string? text)
        {
            // Text without the vendor's word is returned exactly as given, untrimmed and with its
            // letter case unchanged.
            if (string.IsNullOrEmpty(text) || !VendorWord.IsMatch(text))
            {
                return text;
            }

            // The vendor word and any spaces, hyphens or colons after it go first; double spaces
            // left behind collapse to one, and the result is capitalised because the removed word
            // may have begun the sentence.
            var stripped = Spaces.Replace(VendorWord.Replace(text, string.Empty), " ").Trim();

            // Null here, not an empty string, so NullIfEmpty and hint display treat the text as
            // absent.
            return stripped.Length == 0 ? null : Capitalize(stripped);
        }

        private static string When(DateTime? utc, TimeDisplay display)
            => utc is not null ? TimeText.DateTime(utc.Value, display) : Unknown;

        private static string Text(string? value) => string.IsNullOrWhiteSpace(value) ? Unknown : value.Trim();

        private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        // An empty list is not the same as a list Guardian could not report: "Nobody is signed in" is a
        // fact, "Unknown" says the endpoint did not answer.
        private static string List(List<string>? values, string empty = "None")
        {
            if (values is null)
            {
                return Unknown;
            }

            // Blank entries are dropped first, so a list holding only blanks reads as the empty
            // wording, not as an empty string.
            var clean = values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()).ToList();
            return clean.Count == 0 ? empty : string.Join(", ", clean);
        }

        private static string Join(string separator, params string?[] parts)
        {
            var clean = parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()).ToList();
            return clean.Count == 0 ? Unknown : string.Join(separator, clean);
        }

        private static string Capitalize(string text)
            => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

        /// <summary>Whole bytes a person can read: 512 GB, 1.8 TB, never "1374389535267 bytes".</summary>
        public static string Bytes(long bytes)
        {
            const double gb = 1073741824;
            var gigabytes = bytes / gb;

            if (gigabytes >= 1024)
            {
                // Binary units: 1 TB here is 1024 GB of 1073741824 bytes. Below 100 TB one decimal
                // is kept, so 1374389535267 bytes is 1280 GB and reads "1.3 TB"; from 100 TB up
                // the decimal is dropped.
                return (gigabytes / 1024).ToString(gigabytes / 1024 >= 100 ? "0" : "0.#", CultureInfo.InvariantCulture) + " TB";
            }

            if (gigabytes >= 1)
            {
                // 549755813888 bytes is exactly 512 GB and reads "512 GB"; 1.5 GB reads "1.5 GB".
                return gigabytes.ToString(gigabytes >= 100 ? "0" : "0.#", CultureInfo.InvariantCulture) + " GB";
            }

            // Anything under one GB falls back to whole megabytes, so zero and negative sizes read
            // as "0 MB" or a negative count rather than failing.
            var megabytes = bytes / 1048576.0;
            return megabytes.ToString("0", CultureInfo.InvariantCulture) + " MB";
        }
    }
}
