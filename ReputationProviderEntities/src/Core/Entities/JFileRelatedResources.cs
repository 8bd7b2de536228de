/*
 * Holds the similar-file results of a file reputation reply: a found count and a list of
 * JFilesSimilarDetail entries.
 */
using System.Collections.Generic;

namespace ReputationProvider.Entities.Core.Entities
{
    /// <summary>
    /// The count is set separately from the list, so it can differ from the list's length.
    /// </summary>
    public class JFileRelatedResources
    {
        /// <summary>
        /// "file_relationship": {
        ///    "similar_file_found": 21,
        ///    "similar_files": []
        /// </summary>
        public int SimilarFilesFound { get; set; }

        // list of results
        public List<FR.Entities.JFilesSimilarDetail> SimilarFilesDetails { get; set; }
    }
}
