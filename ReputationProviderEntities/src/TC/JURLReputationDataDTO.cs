/*
 * URL reputation verdict with URL classification, severity, confidence and risk, all set by its
 * one constructor.
 */
using ReputationProvider.Entities.Core;
using ReputationProvider.Entities.TC.Enum;

namespace ReputationProvider.Entities.TC
{
    public class JURLReputationDataDTO : JRepObject, System.IEquatable<JReputationDataDTO>
    {
        public URLClassification Classification { get; set; }

        public Severity Severity { get; set; }

        public Confidence Confidence { get; set; }

        public double Risk { get; set; }

        public JURLReputationDataDTO(URLClassification classification, Severity severity, Confidence confidence, double risk)
        {
            this.Classification = classification;
            this.Severity = severity;
            this.Confidence = confidence;
            this.Risk = risk;
        }

        /// <summary>
        /// Checks against a file verdict, JReputationDataDTO: null gives false, else severity,
        /// confidence and exact risk must match; classification is left out.
        /// </summary>
        public bool Equals(JReputationDataDTO other)
        {
            return other != null
                && this.Severity == other.Severity
                && this.Confidence == other.Confidence
                && this.Risk == other.Risk;
        }
    }
}
