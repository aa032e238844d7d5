/*
 * Holds one complaint-ranking row as filled from the server. Summary builds a line of rank, name
 * and complaint count, and appends the top problem only when it is not blank.
 */
using GridTycoonLegacy.Core;

namespace GridTycoonLegacy.Core {
    public sealed class ComplaintRankingEntry {
        public int Rank { get; set; }
        public string Name { get; set; }
        public int Count { get; set; }
        public int Complainants { get; set; }
        public int ResponseRate { get; set; }
        public string TopProblem { get; set; }
        public string Summary {
            get {
                return Rank + ". " + Name + " · 被投诉 " + Count + " 次" + (string.IsNullOrWhiteSpace(TopProblem) ? string.Empty : " · " + TopProblem);
            }
        }
    }
}
