/*
 * Id and name pair for one URL filter category, listed by the URL context.
 */
namespace ReputationProvider.Entities.Core.Entities
{
    public class JURLFilterCategory
    {
        public int ID { get; set; }

        public string Name { get; set; }
    }
}
