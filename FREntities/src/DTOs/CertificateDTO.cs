/*
 * Holds a certificate's signer, thumbprint and category. They are set one by one after the
 * parameterless constructor, or all at once by the three-argument constructor.
 */
using FR.Entities.Enum;

namespace FR.Entities.DTOs
{
    public class CertificateDTO
    {
        public string Signer { get; set; }
        public string Thumbprint { get; set; }
        public CertificateCategory CertificateCategoryId { get; set; }

        public CertificateDTO()
        {
            
        }

        public CertificateDTO(string Signer, string Thumbprint, CertificateCategory CertificateCategoryId)
        {
            this.Signer = Signer;
            this.Thumbprint = Thumbprint;
            this.CertificateCategoryId = CertificateCategoryId;
        }
    }
}
