namespace GridTycoonLegacy.Core {
    public sealed class SavedSettings {
        public bool RememberLogin { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public UserSession Session { get; set; }
    }
}
