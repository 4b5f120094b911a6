using System;
using System.Collections.Generic;

namespace Zennerix.Core.Insight
{
    public sealed record MethodRow(string Item, string Method,
        int Tries, int Success, int Error, int NoEffect);

    public sealed record ItemRow(string Item, string LastMethod,
        int NotDone, int Impossible, DateTime? Snooze);

    public sealed record ChangeFail(string Task, string Result,
        int Count, DateTime Last);

    public sealed record Suggestion(string Level, string Area, string Text);

    public sealed record Unfinished(string Title, DateTime At, string Mode, List<string> Lines);

    /// <summary>
    /// Holds the results for the range From to To and computes nothing itself.
    /// </summary>
    public sealed class Analysis
    {
        public DateTime From { get; set; }
        public DateTime To { get; set; }

        public int Events { get; set; }
        /// <summary>
        /// Totals is a value tuple returned by copy, so one count cannot be set through the
        /// property; assign a whole new tuple instead.
        /// </summary>
        public (int Ok, int No, int Impossible, int Wait, int Err) Totals { get; set; }

        /// <summary>
        /// These lists are get-only and start empty, so they are never null; fill them in place
        /// rather than replacing them.
        /// </summary>
        public List<FuncStat> Funcs { get; } = new();
        public List<LoopRow> Loops { get; } = new();
        public List<ErrorGroup> Errors { get; } = new();
        public List<MethodRow> Methods { get; } = new();
        public List<ItemRow> Items { get; } = new();

        // id empty when there is no session.
        public string SessionId { get; set; } = "";
        public string SessionConclusion { get; set; } = "";
        public List<string> Done { get; } = new();
        public List<string> NotDone { get; } = new();
        public List<string> HowTo { get; } = new();
        public List<ChangeFail> ChangeFails { get; } = new();
        public List<string> OneClick { get; } = new();
        public List<Suggestion> Suggestions { get; } = new();
        public List<RunEvent> Recent { get; } = new();
        public List<Unfinished> Unfinished { get; } = new();
    }
}
