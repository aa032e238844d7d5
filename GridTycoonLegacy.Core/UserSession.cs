using System.Collections.Generic;

namespace GridTycoonLegacy.Core {
    public sealed class UserSession {
        public long UserId { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string Balance { get; set; }
        public string Logo { get; set; }
        public string AvatarUrl { get; set; }
        public string SessionToken { get; set; }
        public string SessionExpires { get; set; }
        public int DeviceLimit { get; set; }
        public int BoundDeviceCount { get; set; }
        public int UsageCount { get; set; }
        public List<string> PaidApplicationIds { get; set; } = new List<string>();
        public bool HardwareReportComplete { get; set; }
    }
}
