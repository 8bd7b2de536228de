/*
 * File reputation verdict made of a classification, a severity, a confidence and a numeric risk,
 * carried on a JRepObject so it also keeps provider and status fields. Two constructors fill the
 * verdict, one without severity, and Equals compares only the four verdict values.
 */
using Newtonsoft.Json;
using ReputationProvider.Entities.Core;

namespace ReputationProvider.Entities.TC.Enum
{
    public class JReputationDataDTO : JRepObject, System.IEquatable<JReputationDataDTO>
    {
        public FileClassification Classification { get; set; }

        public Severity Severity { get; set; }

        public Confidence Confidence { get; set; }

        public double Risk { get; set; }

        public JReputationDataDTO()
        {
        }

        public JReputationDataDTO(FileClassification classification, Severity severity, Confidence confidence, double risk)
        {
            this.Classification = classification;
            this.Severity = severity;
            this.Confidence = confidence;
            this.Risk = risk;
        }

        /// <summary>
        /// Severity is not passed, so it stays at its default, Severity.None (0).
        /// </summary>
        public JReputationDataDTO(FileClassification classification, Confidence confidence, double risk)
        {
            this.Classification = classification;
            this.Confidence = confidence;
            this.Risk = risk;
        }

        /// <summary>
        /// Returns false for null; otherwise compares the four verdict fields, with risk compared
        /// exactly as a double, and ignores the inherited provider, status and JSON content.
        /// </summary>
        public bool Equals(JReputationDataDTO other)
        {
            return other != null
                && this.Classification == other.Classification
                && this.Severity == other.Severity
                && this.Confidence == other.Confidence
                && this.Risk == other.Risk;
        }
    }
}
