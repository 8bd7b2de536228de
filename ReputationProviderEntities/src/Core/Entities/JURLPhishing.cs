/*
 * Brand and type text describing a phishing finding on a URL.
 */
using System;

namespace ReputationProvider.Entities.Core.Entities
{
    public class JURLPhishing
    {
        public string Brand { get; set; }

        public string Type { get; set; }
    }
}
