using CommunityToolkit.Mvvm.ComponentModel;
using Guardian.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;

namespace Guardian.Models.NetworkDiscovery
{
    /// <summary>
    /// One device, pre-digested for display: every text, show/hide and edit-state value is a
    /// property, so the bindings stay simple.
    ///
    /// The raw discovery data is kept as it is (Info).
    /// </summary>
    public sealed partial class NetworkDevice : ObservableObject
    {
        /// <summary>
        /// The device categories offered when naming a device, with "Other" the neutral fallback.
        /// </summary>
        public static readonly IReadOnlyList<string> Categories = new[]
        {
            "Printer", "Phone or tablet", "Crew device", "Navigation equipment",
            "Ship system", "Network equipment", "Camera", "Television or media", "Other"
        };

        /// <summary>
        /// Switches the card into its edit state, which hides the standing action buttons until
        /// the edit ends.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowUnknownActions), nameof(ShowSuppressAction),
                                  nameof(ShowUnsuppressAction), nameof(ShowTrustedActions))]
        private bool isEditing;

        /// <summary>The edit text boxes are bound to these two rather than to the device, so
        /// Cancel writes nothing. Both are set in BeginEdit.</summary>
        [ObservableProperty]
        private string editName = string.Empty;

        [ObservableProperty]
        private string editCategory;

        /// <summary>Whatever writing the edit failed with, if anything.</summary>
        [ObservableProperty]
        private string editError;

        /// <summary>The category list the edit box offers. A device sorted into a category outside
        /// the fixed list gets that one prepended in BeginEdit.
        /// </summary>
        [ObservableProperty]
        private IReadOnlyList<string> editCategories = Categories;

        public NetworkDevice(ClientInfo info)
        {
            Info = info;
            // This takes the first non-blank MAC. It is null when the list is null or every entry
            // is blank, and that null disables Rename and makes LookupKey fall back to the
            // hostname.
            Mac = info.MacAddresses?.FirstOrDefault(static m => !string.IsNullOrWhiteSpace(m));
            // HasName is fixed here. Label and BeginEdit both branch on it.
            HasName = IsRealName(info.Hostname, info.Ip);
            Name = HasName ? info.Hostname.Trim() : "Unnamed device";
            HasVendor = !string.IsNullOrWhiteSpace(info.Vendor);
            Vendor = HasVendor ? info.Vendor.Trim() : "Unknown maker";
            // A blank reason counts as none, so BeginEdit never offers an empty category.
            Reason = string.IsNullOrWhiteSpace(info.ReasonTrusted) ? null : info.ReasonTrusted.Trim();
        }

        /// <summary>
        /// The figures the host published.
        /// </summary>
        public ClientInfo Info { get; }

        /// <summary>
        /// The device's own name, or "Unnamed device" when it published none.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The name to show: the real hostname when there is one, otherwise whichever addressing
        /// it published, e.g. "The device at 192.0.2.5" or "The device with MAC address
        /// 00:11:22:AA:BB:CC".
        /// </summary>
        public string Label
        {
            get
            {
                if (HasName)
                {
                    return Name;
                }
                if (Ip != null)
                {
                    return "The device at " + Ip;
                }
                // With neither an IP nor a MAC address, the label is plain "The device".
                return Mac != null ? "The device with MAC address " + MacText : "The device";
            }
        }

        public bool HasName { get; }
        public string Vendor { get; }
        public bool HasVendor { get; }
        /// <summary>
        /// A blank IP becomes null, so Label skips straight to the MAC address.
        /// </summary>
        public string Ip => string.IsNullOrWhiteSpace(Info.Ip) ? null : Info.Ip;

        /// <summary>
        /// The first published MAC address, or null. Kept raw.
        /// </summary>
        public string Mac { get; }

        /// <summary>
        /// Label reads this only when Mac is set. Mac itself stays raw so LookupKey matches the
        /// stored key.
        /// </summary>
        public string MacText => Guardian.Helpers.MacText.Format(Mac);

        /// <summary>
        /// The pre-sort category, or null when there is none.
        /// </summary>
        public string Reason { get; }

        public DateTime? FirstSeenUtc => Info.FirstSeenDate;
        /// <summary>
        /// This compares Type only, so a device with Trusted true but another Type still shows as
        /// Unknown.
        /// </summary>
        public bool IsTrusted => Info.Type == NodeType.Trusted;

        /// <summary>
        /// The Unknown side - everything that is not trusted.
        /// </summary>
        public bool IsUnknown => !IsTrusted;

        /// <summary>
        /// Unknown and suppressed.
        /// </summary>
        public bool IsSuppressed => IsUnknown && Info.Suppressed;

        /// <summary>
        /// The key a per-device setting is stored under: the MAC address, or the hostname when the
        /// device carries no usable MAC address. Null when there is nothing to key it by.
        /// </summary>
        public string LookupKey => Mac ?? (string.IsNullOrWhiteSpace(Info.Hostname) ? null : Info.Hostname);

        /// <summary>
        /// Whether Rename has anything to act on - a MAC address.
        /// </summary>
        public bool CanRename => Mac != null;

        /// <summary>
        /// The Unknown card's buttons.
        /// </summary>
        public bool ShowUnknownActions => IsUnknown && !IsEditing;

        /// <summary>
        /// Suppress stands in for Unsuppress until the device is suppressed; the two never both
        /// show.
        /// </summary>
        public bool ShowSuppressAction => ShowUnknownActions && !IsSuppressed;

        public bool ShowUnsuppressAction => ShowUnknownActions && IsSuppressed;

        /// <summary>
        /// The Trusted card's buttons.
        /// </summary>
        public bool ShowTrustedActions => IsTrusted && !IsEditing;

        public void BeginEdit()
        {
            // "Unnamed device" is not a hostname to edit in place, so the box starts from the
            // maker's name when there is one to go on.
            EditName = HasName ? Name : (CanRename && HasVendor) ? Vendor + " device" : string.Empty;

            // A device sorted into a category outside the fixed list keeps it on offer.
            EditCategories = Reason == null || Categories.Contains(Reason)
                ? Categories : Categories.Prepend(Reason).ToList();
            // A null Reason leaves no category selected.
            EditCategory = Reason;
            EditError = null;
            // This is set last, so the Show* notifications fire only after the edit fields are
            // filled.
            IsEditing = true;
        }

        public void EndEdit()
        {
            // EditName and EditCategory keep their values. The next BeginEdit overwrites them, so
            // stale text never shows.
            IsEditing = false;
            EditError = null;
        }

        /// <summary>Whether a hostname is worth showing as a device's name, as opposed to blank or
        /// an address the host couldn't resolve to a real one.</summary>
        public static bool IsRealName(string hostname, string ip)
        {
            if (string.IsNullOrWhiteSpace(hostname))
            {
                return false;
            }
            var name = hostname.Trim();
            if (string.Equals(name, ip?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Any parseable address is rejected, IPv4 or IPv6, even one that differs from ip.
            // TryParse also takes short forms such as "10", so a bare number counts as an address.
            return !IPAddress.TryParse(name, out _);
        }
    }
}
