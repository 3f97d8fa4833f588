using System.Collections.Generic;

namespace HSPI_IxneTec
{
    /// <summary>
    /// One Pushover destination: a recipient is a user key (optionally narrowed
    /// to one device of that user) and the delivery options Pushover wants with it.
    /// </summary>
    public class Recipient
    {
        /// <summary>
        /// Every string property here starts as an empty string rather than null, so a new
        /// recipient can be read without null checks. A caller can still assign null.
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string UserKey { get; set; } = string.Empty;
        /// <summary>Blank means send to all of the user's devices.</summary>
        public string Device { get; set; } = string.Empty;
        /// <summary>Pushover priority: -2 lowest, 0 normal, 2 emergency.</summary>
        public int Priority { get; set; }
        /// <summary>Blank means the default sound.</summary>
        public string Sound { get; set; } = string.Empty;
        public bool Html { get; set; }
        public bool Monospace { get; set; }
        /// <summary>Emergency retry interval in seconds, used for priority 2.</summary>
        public int Retry { get; set; } = 60;
        /// <summary>Emergency expiry in seconds, used for priority 2.</summary>
        public int Expire { get; set; } = 3600;
        /// <summary>
        /// Ttl has no initialiser and starts at 0, while Retry and Expire start at 60 and 3600.
        /// With those defaults, an emergency message is retried every minute for an hour.
        /// </summary>
        public int Ttl { get; set; }
        public string Url { get; set; } = string.Empty;
        public string UrlTitle { get; set; } = string.Empty;
        /// <summary>
        /// Off while the destination still exists but nothing is sent to it. Turning it off is
        /// not deleting: the key and the sound choice survive, and switching it on again puts it
        /// straight back in rotation.
        /// </summary>
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// The device names known for this key - what the device list offers, so a name can be
        /// picked rather than typed.
        /// </summary>
        public List<string> KnownDevices { get; set; } = new List<string>();
    }
}
