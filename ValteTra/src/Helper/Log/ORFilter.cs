/*
 * log4net filter that ORs its child filters. If any child accepts the event it returns Accept or
 * Deny according to AcceptOnMatch, otherwise Neutral so that later filters decide.
 */
using log4net.Core;
using log4net.Filter;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValteTra.Helper.Log
{
    public class ORFilter : FilterSkeleton
    {
        private readonly IList<IFilter> _filters = new List<IFilter>();

        private bool _acceptOnMatch;

        public override FilterDecision Decide(LoggingEvent loggingEvent)
        {
            if (loggingEvent == null)
            {
                throw new ArgumentNullException("loggingEvent");
            }

            // A child's Deny counts the same as Neutral here, and Any stops at the first child
            // that accepts.
            if (_filters.Any(f => f.Decide(loggingEvent) == FilterDecision.Accept))
            {
                return _acceptOnMatch ? FilterDecision.Accept : FilterDecision.Deny;
            }

            return FilterDecision.Neutral;
        }

        public IFilter Filter
        {
            // Each assignment appends a filter, which lets a configuration list several Filter
            // entries.
            set { _filters.Add(value); }
        }

        public bool AcceptOnMatch
        {
            get
            {
                return _acceptOnMatch;
            }

            set
            {
                _acceptOnMatch = value;
            }
        }
    }
}
