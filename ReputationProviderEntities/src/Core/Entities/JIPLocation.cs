/*
 * Geographic location of an IP address, held by the IP context object; coordinates and numeric
 * codes are doubles and read 0 when never set.
 */
namespace ReputationProvider.Entities.Core.Entities
{
    public class JIPLocation
    {
        public string CountryCode { get; set; }

        public string CountryName { get; set; }

        public string Region { get; set; }

        public string City { get; set; }

        public string PostalCode { get; set; }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public double DmaCode { get; set; }

        public double AreaCode { get; set; }

        public double MetroCode { get; set; }

    }
}
