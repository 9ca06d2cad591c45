namespace Janitor {
    // What removing an item really means, in plain words. Filled in before an
    // app can be ticked, and shown on the card. The checkbox is the thing you
    // risk tapping by accident; this is what tells you it would hurt.
    public class SafetyInfo {
        public SafetyLevel Level;
        public string What;        // what goes away
        public string Back;        // how to get it back, null if nothing comes back
        public bool ByUser;
        /// <summary>
        /// Shared instance that Safety falls back to. Changing its fields changes every app still
        /// on the default.
        /// </summary>
        public static readonly SafetyInfo Normal = new SafetyInfo { Level = SafetyLevel.Normal };
    }
}
