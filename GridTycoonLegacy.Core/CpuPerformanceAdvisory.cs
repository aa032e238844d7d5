using System.Text.RegularExpressions;

namespace GridTycoonLegacy.Core {
    /// <summary>
    /// Compares a desktop CPU with the game's reference, the desktop Core i5-10400, by its
    /// generation and tier: "reference" at or above it, "below" under it, and "unknown" for
    /// anything it cannot place (laptop parts, Xeon, other families).
    /// </summary>
    public static class CpuPerformanceAdvisory {
        private static readonly Regex IntelCore = new Regex("Core(?:\\(TM\\))?\\s+i([3579])-(\\d{4,5})(K|F|KF|KS)?(?:\\s|$)", RegexOptions.IgnoreCase);
        private static readonly Regex Ryzen = new Regex("Ryzen\\s+([3579])\\s+(\\d)\\d{3}(X|XT|X3D|G)?(?:\\s|$)", RegexOptions.IgnoreCase);

        /// <summary>
        /// Each generation counts twice a tier step: i5-10400 scores 2*10+5 = 25, as do an
        /// i7-9700 and an i3-12100; a Ryzen 5 3600 scores 2*3+5 = 11 on the Ryzen scale.
        /// </summary>
        public static string Level(string model) {
            Match match = IntelCore.Match(model ?? string.Empty);
            if (match.Success) {
                string number = match.Groups[2].Value;
                int generation = int.Parse(number.Length == 5 ? number.Substring(0, 2) : number.Substring(0, 1));
                return 2 * generation + int.Parse(match.Groups[1].Value) >= 25 ? "reference" : "below";
            }
            match = Ryzen.Match(model ?? string.Empty);
            if (match.Success) return 2 * int.Parse(match.Groups[2].Value) + int.Parse(match.Groups[1].Value) >= 11 ? "reference" : "below";
            return "unknown";
        }
    }
}
